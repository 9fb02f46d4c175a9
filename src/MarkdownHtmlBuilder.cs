/*
 * Renders the release notes carried in a startup instruction's JSON payload as a standalone HTML
 * page. Build writes the head and inline style, then handles the "app" section followed by the
 * "data_package" section. For each section, GetChangeLogs finds the array of entries and
 * AppendLogs writes a version/date heading per entry. ConvertMarkdownToHtml then renders each
 * entry's text from a small line-based markdown subset. Everything is static with no shared state,
 * and version, date and markdown text from the payload are HTML-encoded before they are inserted.
 */
using System;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace CalmeNix
{
    internal static class MarkdownHtmlBuilder
    {
        /// <summary>
        /// Expects a non-null instruction; a null Payload or empty sections give a page with only
        /// the top heading.
        /// </summary>
        internal static string Build(StartupInstruction instruction)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("<html><head><meta http-equiv=\"X-UA-Compatible\" content=\"IE=edge\" /><meta charset=\"utf-8\" />");
            builder.Append("<style>body{font-family:'Microsoft YaHei UI';padding:16px;color:#303133;}h1,h2,h3{margin:12px 0 8px;}p{margin:8px 0;}ul{padding-left:24px;}pre{padding:12px;background:#1f2d3d;color:#f8f8f2;border-radius:4px;overflow:auto;}blockquote{padding:8px 12px;border-left:4px solid #dcdfe6;background:#f5f7fa;}</style>");
            builder.Append("</head><body>");
            builder.AppendFormat("<h1>{0}</h1>", HtmlEncode(UpdaterLocale.Text("更新日志", "Release Notes")));

            // Application notes always come before data package notes; the order of these two
            // calls fixes the page order.
            AppendLogs(builder, UpdaterLocale.Text("主程序更新日志", "Application Update Notes"), GetChangeLogs(instruction.Payload, "app"));
            AppendLogs(builder, UpdaterLocale.Text("数据包更新日志", "Data Package Update Notes"), GetChangeLogs(instruction.Payload, "data_package"));

            builder.Append("</body></html>");
            return builder.ToString();
        }

        /// <summary>
        /// Accepts two shapes: {"app": {"change_logs": [...]}} or {"app": [...]}; a null payload, a
        /// missing section, or a section of any other type returns null.
        /// </summary>
        private static JArray GetChangeLogs(JObject payload, string sectionName)
        {
            if (payload == null || string.IsNullOrWhiteSpace(sectionName))
            {
                return null;
            }

            JToken token = payload[sectionName];
            JObject sectionObject = token as JObject;
            if (sectionObject != null)
            {
                return sectionObject["change_logs"] as JArray;
            }

            return token as JArray;
        }

        /// <summary>
        /// A null or empty array writes nothing at all, not even the section heading.
        /// </summary>
        private static void AppendLogs(StringBuilder builder, string title, JArray logs)
        {
            if (logs == null || logs.Count == 0)
            {
                return;
            }

            builder.AppendFormat("<h2>{0}</h2>", title);
            foreach (JToken item in logs)
            {
                string version = "--";
                string date = "--";
                string markdown = string.Empty;
                // Object entries supply fields; a bare string entry becomes the markdown under a
                // "--" heading, and a JSON null entry leaves markdown empty, so the "no details"
                // paragraph is shown.
                JObject obj = item as JObject;
                if (obj != null)
                {
                    version = (string)obj["version"] ?? "--";
                    date = (string)obj["release_date"] ?? "--";
                    // "markdown" wins over "summary" when both exist; missing keys cast to null
                    // and fall through.
                    markdown = (string)obj["markdown"] ?? (string)obj["summary"] ?? string.Empty;
                }
                else if (item != null && item.Type != JTokenType.Null)
                {
                    markdown = item.ToString();
                }

                builder.AppendFormat("<h3>{0} <small>{1}</small></h3>", HtmlEncode(version), HtmlEncode(date));
                builder.Append(ConvertMarkdownToHtml(markdown));
            }
        }

        /// <summary>
        /// Handles fenced code, "- " lists, "#"/"##"/"###" headings, "&gt;" quotes and plain
        /// paragraphs, one line at a time; inline markup is encoded literally, e.g. "- a\n-
        /// b\ntext" gives
        /// &lt;ul&gt;&lt;li&gt;a&lt;/li&gt;&lt;li&gt;b&lt;/li&gt;&lt;/ul&gt;&lt;p&gt;text&lt;/p&gt;.
        /// </summary>
        private static string ConvertMarkdownToHtml(string markdown)
        {
            if (string.IsNullOrWhiteSpace(markdown))
            {
                return string.Format("<p>{0}</p>", HtmlEncode(UpdaterLocale.Text("暂无内容", "No details available.")));
            }

            StringBuilder builder = new StringBuilder();
            bool inList = false;
            bool inCode = false;
            // Removing carriage returns lets CRLF and LF text split into the same lines.
            string[] lines = markdown.Replace("\r", "").Split('\n');
            foreach (string text in lines)
            {
                string trimmed = text.Trim();
                // The fence is matched on the trimmed line, so indented fences count and anything
                // after the backticks, such as a language tag, is dropped.
                if (trimmed.StartsWith("```"))
                {
                    if (!inCode)
                    {
                        builder.Append("<pre><code>");
                    }
                    else
                    {
                        builder.Append("</code></pre>");
                    }
                    inCode = !inCode;
                    continue;
                }
                if (inCode)
                {
                    // Code lines keep their untrimmed text so indentation survives, and the
                    // newline is put back because the split removed it.
                    builder.Append(HtmlEncode(text));
                    builder.Append('\n');
                    continue;
                }
                if (trimmed.StartsWith("- "))
                {
                    if (!inList)
                    {
                        builder.Append("<ul>");
                        inList = true;
                    }
                    builder.AppendFormat("<li>{0}</li>", HtmlEncode(trimmed.Substring(2)));
                }
                else
                {
                    // Any non-item line, blank ones included, closes an open list, so a blank line
                    // between items yields two separate lists.
                    if (inList)
                    {
                        builder.Append("</ul>");
                        inList = false;
                    }
                    // Headings need a space after the hashes; "#Title" falls through to a plain
                    // paragraph.
                    if (trimmed.StartsWith("# "))
                    {
                        builder.AppendFormat("<h1>{0}</h1>", HtmlEncode(trimmed.Substring(2)));
                    }
                    else if (trimmed.StartsWith("## "))
                    {
                        builder.AppendFormat("<h2>{0}</h2>", HtmlEncode(trimmed.Substring(3)));
                    }
                    else if (trimmed.StartsWith("### "))
                    {
                        builder.AppendFormat("<h3>{0}</h3>", HtmlEncode(trimmed.Substring(4)));
                    }
                    else if (trimmed.StartsWith(">"))
                    {
                        // All leading ">" and spaces are stripped, so "> > quote" becomes "quote"
                        // in a single blockquote.
                        builder.AppendFormat("<blockquote>{0}</blockquote>", HtmlEncode(trimmed.TrimStart('>', ' ')));
                    }
                    else if (!string.IsNullOrWhiteSpace(trimmed))
                    {
                        builder.AppendFormat("<p>{0}</p>", HtmlEncode(trimmed));
                    }
                }
            }

            // Closes a list or code block that is still open when the text ends.
            if (inList)
            {
                builder.Append("</ul>");
            }
            if (inCode)
            {
                builder.Append("</code></pre>");
            }

            return builder.ToString();
        }

        private static string HtmlEncode(string text)
        {
            // Null is treated as an empty string, so callers can pass missing values directly.
            return WebUtility.HtmlEncode(text ?? string.Empty);
        }
    }
}
