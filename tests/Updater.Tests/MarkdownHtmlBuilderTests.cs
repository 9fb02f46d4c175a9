/*
 * Checks the release-notes HTML built from an instruction payload: the app section must come
 * before the data package section, and markdown headings, lists, paragraphs, code blocks and
 * quotes must convert with HTML escaping. Entries given as bare strings, or as objects with
 * missing fields, must get placeholder text. An instruction with no payload gives only the top
 * heading.
 */
using System.Net;
using Newtonsoft.Json;
using Xunit;

namespace CalmeNix.Tests
{
    public class MarkdownHtmlBuilderTests
    {
        [Fact]
        public void BuildsTheReleaseNotesPageFromThePayload()
        {
            // The data package list mixes a bare markdown string and an object with an empty
            // summary, covering both entry shapes.
            const string json = @"{ ""payload"": {
                ""data_package"": [ ""- <b>words</b>"", { ""version"": ""2.0"", ""summary"": """" } ],
                ""app"": { ""change_logs"": [ { ""version"": ""1.1"", ""release_date"": ""2026-12-01"",
                    ""markdown"": ""# Big\n## Mid\n### Small\n- one\n- two\ntext & more\n```\n  a < b\n```\n> > quoted"" } ] } } }";
            string html = MarkdownHtmlBuilder.Build(JsonConvert.DeserializeObject<StartupInstruction>(json));

            int app = html.IndexOf(UpdaterLocale.Text("主程序更新日志", "Application Update Notes"));
            int data = html.IndexOf(UpdaterLocale.Text("数据包更新日志", "Data Package Update Notes"));
            Assert.True(app > 0 && data > app);
            Assert.Contains("<h3>1.1 <small>2026-12-01</small></h3><h1>Big</h1><h2>Mid</h2><h3>Small</h3><ul><li>one</li><li>two</li></ul><p>text &amp; more</p><pre><code>  a &lt; b\n</code></pre><blockquote>quoted</blockquote>", html);
            // A bare string entry gets "--" for its version and date, and its text is escaped
            // rather than passed through as HTML.
            Assert.Contains("<h3>-- <small>--</small></h3><ul><li>&lt;b&gt;words&lt;/b&gt;</li></ul>", html);
            Assert.Contains("<h3>2.0 <small>--</small></h3><p>" + WebUtility.HtmlEncode(UpdaterLocale.Text("暂无内容", "No details available.")) + "</p>", html);

            string bare = MarkdownHtmlBuilder.Build(new StartupInstruction());
            Assert.EndsWith("<h1>" + WebUtility.HtmlEncode(UpdaterLocale.Text("更新日志", "Release Notes")) + "</h1></body></html>", bare);
        }
    }
}
