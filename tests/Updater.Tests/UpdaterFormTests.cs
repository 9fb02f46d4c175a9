/*
 * Checks the form's progress labels: the file count shows as current/total, and the byte percent
 * shows 0% for a zero total, 99% for 999 of 1000 (fractions drop), and 100% when more bytes than
 * the total arrive.
 */
using Xunit;

namespace CalmeNix.Tests
{
    public class UpdaterFormTests
    {
        [Fact]
        public void ProgressTextsFollowTheirRules()
        {
            UiThread.Run(() =>
            {
                using (UpdaterForm form = new UpdaterForm(null))
                {
                    // An empty path leaves only the count on the label.
                    form.SetFileProgress(3, 10, "");
                    Assert.Equal("3/10", form.Controls.Find("fileProgressLabel", true)[0].Text);

                    string Percent(long current, long total)
                    {
                        form.SetBytesProgress(current, total);
                        return form.Controls.Find("percentLabel", true)[0].Text;
                    }
                    Assert.Equal("0%", Percent(5, 0));
                    Assert.Equal("99%", Percent(999, 1000));
                    Assert.Equal("100%", Percent(1500, 1000));
                }
            });
        }
    }
}
