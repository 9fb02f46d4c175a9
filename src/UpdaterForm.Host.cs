/*
 * Builds the updater window for one instruction path and starts the update run once the window is
 * on screen. The constructor sets the icon and localized texts, then creates an UpdateRunner that
 * is given this form. When the form is first shown, it passes the stored path to the runner's
 * RunAsync. The close button only closes the window; it stays disabled until AllowClose enables
 * it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CalmeNix
{
    public partial class UpdaterForm
    {
        private readonly string instructionPath;
        private readonly UpdateRunner runner;

        public UpdaterForm(string instructionPath)
        {
            this.instructionPath = instructionPath;
            InitializeComponent();
            // If no associated icon can be extracted, the designer's default icon is kept.
            Icon exeIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            if (exeIcon != null)
            {
                Icon = (Icon)exeIcon.Clone();
            }
            // Must run after InitializeComponent, because it overwrites the designer's English
            // placeholder texts on controls that exist only from that point.
            ApplyLocalizedText();
            runner = new UpdateRunner(this);
            Shown += UpdaterForm_Shown;
            closeButton.Click += CloseButton_Click;
        }

        /// <summary>
        /// Starting the run on Shown rather than in the constructor lets the window appear before
        /// any update work begins.
        /// </summary>
        private async void UpdaterForm_Shown(object sender, EventArgs e)
        {
            await runner.RunAsync(instructionPath);
        }

        private void CloseButton_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void ApplyLocalizedText()
        {
            Text = UpdaterLocale.UpdaterTitle;
            // The header title repeats the window caption chosen just above.
            titleLabel.Text = Text;
            subtitleLabel.Text = UpdaterLocale.Text(
                "正在准备更新环境，请勿关闭此窗口。",
                "Preparing the update environment. Please keep this window open.");
            statusCaptionLabel.Text = UpdaterLocale.Text("当前状态：", "Status:");
            progressCaptionLabel.Text = UpdaterLocale.Text("当前任务：", "Current task:");
            notesGroupBox.Text = UpdaterLocale.Text("更新日志", "Release Notes");
            logGroupBox.Text = UpdaterLocale.Text("运行日志", "Runtime Log");
            footerHintLabel.Text = UpdaterLocale.Text(
                "更新过程中请勿关闭程序或断开网络。",
                "Do not close the program or disconnect the network during the update.");
            closeButton.Text = UpdaterLocale.Text("关闭", "Close");
            statusLabel.Text = UpdaterLocale.Text("准备检查更新", "Preparing update check");
            // Resets the counters to "0/0" and "0%" so no stale designer text shows before the
            // first progress report.
            fileProgressLabel.Text = "0/0";
            percentLabel.Text = "0%";
        }
    }
}
