/*
 * Lays out the updater window and exposes internal methods that push status, progress, release
 * notes and log lines into it. The layout is a four-row table: a header, a progress panel, a split
 * area with notes on one side and the log on the other, and a footer. Each setter can be called
 * from any thread. Off the UI thread, it re-posts itself with the same arguments through
 * BeginInvoke and returns at once. On the UI thread, it writes to its control. The close button
 * starts disabled, and only AllowClose enables it.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace CalmeNix
{
    public partial class UpdaterForm
    {
        private System.ComponentModel.IContainer components = null;
        private TableLayoutPanel rootLayoutPanel;
        private Panel headerPanel;
        private Label titleLabel;
        private Label subtitleLabel;
        private Panel progressPanel;
        private Label statusCaptionLabel;
        private Label statusLabel;
        private Label progressCaptionLabel;
        private Label fileProgressLabel;
        private Label percentLabel;
        private ProgressBar bytesProgressBar;
        private SplitContainer contentSplitContainer;
        private GroupBox notesGroupBox;
        private WebBrowser markdownBrowser;
        private GroupBox logGroupBox;
        private RichTextBox logTextBox;
        private Panel footerPanel;
        private Label footerHintLabel;
        private Button closeButton;

        /// <summary>
        /// 推送状态文本。
        /// </summary>
        internal void SetStatus(string text)
        {
            // BeginInvoke queues the call without waiting, so a worker thread calling this is
            // never blocked by the UI.
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string>(SetStatus), text);
                return;
            }
            statusLabel.Text = text;
        }

        /// <summary>
        /// 推送文件级进度。
        /// </summary>
        internal void SetFileProgress(int current, int total, string text)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<int, int, string>(SetFileProgress), current, total, text);
                return;
            }
            // Trim drops the trailing separator when text is empty, e.g. (3, 10, "") gives "3/10"
            // rather than "3/10  ".
            fileProgressLabel.Text = string.Format("{0}/{1}  {2}", current, total, text).Trim();
        }

        /// <summary>
        /// 推送字节级进度。
        /// </summary>
        internal void SetBytesProgress(long current, long total)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<long, long>(SetBytesProgress), current, total);
                return;
            }
            int percent = 0;
            if (total > 0)
                percent = (int)Math.Min(100, Math.Max(0, current * 100 / total));
            bytesProgressBar.Value = percent;
            percentLabel.Text = string.Format("{0}%", percent);
        }

        /// <summary>
        /// 推送 Markdown 正文渲染结果。
        /// </summary>
        internal void SetMarkdownHtml(string html)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string>(SetMarkdownHtml), html);
                return;
            }
            // A null input renders as an empty page instead of being passed to the browser.
            markdownBrowser.DocumentText = html ?? string.Empty;
        }

        /// <summary>
        /// 追加一行运行日志。
        /// </summary>
        internal void AppendLog(string text)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string>(AppendLog), text);
                return;
            }
            // Each line gets a local-time HH:mm:ss prefix and its own newline.
            logTextBox.AppendText(string.Format("[{0:HH:mm:ss}] {1}{2}", DateTime.Now, text, Environment.NewLine));
            // Moving the caret to the end before ScrollToCaret keeps the newest line in view.
            logTextBox.SelectionStart = logTextBox.TextLength;
            logTextBox.ScrollToCaret();
        }

        /// <summary>
        /// 更新任务结束后允许用户关闭窗口。
        /// </summary>
        internal void AllowClose()
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(AllowClose));
                return;
            }
            closeButton.Enabled = true;
        }

        protected override void Dispose(bool disposing)
        {
            // components is only disposed when non-null.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Layout is suspended for every container while properties are set and resumed at the end,
        /// so the form lays out once. The root rows are 92, 112 and 56 pixels fixed, plus one 100%
        /// row for the notes and log split.
        /// </summary>
        private void InitializeComponent()
        {
            this.rootLayoutPanel = new TableLayoutPanel();
            this.headerPanel = new Panel();
            this.subtitleLabel = new Label();
            this.titleLabel = new Label();
            this.progressPanel = new Panel();
            this.percentLabel = new Label();
            this.bytesProgressBar = new ProgressBar();
            this.fileProgressLabel = new Label();
            this.progressCaptionLabel = new Label();
            this.statusLabel = new Label();
            this.statusCaptionLabel = new Label();
            this.contentSplitContainer = new SplitContainer();
            this.notesGroupBox = new GroupBox();
            this.markdownBrowser = new WebBrowser();
            this.logGroupBox = new GroupBox();
            this.logTextBox = new RichTextBox();
            this.footerPanel = new Panel();
            this.footerHintLabel = new Label();
            this.closeButton = new Button();
            this.rootLayoutPanel.SuspendLayout();
            this.headerPanel.SuspendLayout();
            this.progressPanel.SuspendLayout();
            ((ISupportInitialize)this.contentSplitContainer).BeginInit();
            this.contentSplitContainer.Panel1.SuspendLayout();
            this.contentSplitContainer.Panel2.SuspendLayout();
            this.contentSplitContainer.SuspendLayout();
            this.notesGroupBox.SuspendLayout();
            this.logGroupBox.SuspendLayout();
            this.footerPanel.SuspendLayout();
            this.SuspendLayout();

            // 根布局面板
            this.rootLayoutPanel.BackColor = Color.FromArgb(245, 247, 250);
            this.rootLayoutPanel.ColumnCount = 1;
            this.rootLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.rootLayoutPanel.Controls.Add(this.headerPanel, 0, 0);
            this.rootLayoutPanel.Controls.Add(this.progressPanel, 0, 1);
            this.rootLayoutPanel.Controls.Add(this.contentSplitContainer, 0, 2);
            this.rootLayoutPanel.Controls.Add(this.footerPanel, 0, 3);
            this.rootLayoutPanel.Dock = DockStyle.Fill;
            this.rootLayoutPanel.Location = new Point(0, 0);
            this.rootLayoutPanel.Margin = new Padding(0);
            this.rootLayoutPanel.Name = "rootLayoutPanel";
            this.rootLayoutPanel.Padding = new Padding(16);
            this.rootLayoutPanel.RowCount = 4;
            this.rootLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 92F));
            this.rootLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 112F));
            this.rootLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            this.rootLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 56F));
            this.rootLayoutPanel.Size = new Size(984, 661);
            this.rootLayoutPanel.TabIndex = 0;

            // 顶部标题区
            this.headerPanel.BackColor = Color.FromArgb(32, 91, 176);
            this.headerPanel.Controls.Add(this.subtitleLabel);
            this.headerPanel.Controls.Add(this.titleLabel);
            this.headerPanel.Dock = DockStyle.Fill;
            this.headerPanel.Location = new Point(16, 16);
            this.headerPanel.Margin = new Padding(0, 0, 0, 12);
            this.headerPanel.Name = "headerPanel";
            this.headerPanel.Padding = new Padding(20, 16, 20, 16);
            this.headerPanel.Size = new Size(952, 80);
            this.headerPanel.TabIndex = 0;

            this.subtitleLabel.AutoSize = true;
            this.subtitleLabel.Font = new Font("Microsoft YaHei UI", 9.5F);
            this.subtitleLabel.ForeColor = Color.FromArgb(220, 232, 252);
            this.subtitleLabel.Location = new Point(24, 47);
            this.subtitleLabel.Name = "subtitleLabel";
            this.subtitleLabel.Size = new Size(217, 19);
            this.subtitleLabel.TabIndex = 1;
            this.subtitleLabel.Text = "Preparing update environment...";

            this.titleLabel.AutoSize = true;
            this.titleLabel.Font = new Font("Microsoft YaHei UI", 18F, FontStyle.Bold);
            this.titleLabel.ForeColor = Color.White;
            this.titleLabel.Location = new Point(22, 13);
            this.titleLabel.Name = "titleLabel";
            this.titleLabel.Size = new Size(216, 31);
            this.titleLabel.TabIndex = 0;
            this.titleLabel.Text = "LanveTia Updater";

            // 进度信息区
            this.progressPanel.BackColor = Color.White;
            this.progressPanel.Controls.Add(this.percentLabel);
            this.progressPanel.Controls.Add(this.bytesProgressBar);
            this.progressPanel.Controls.Add(this.fileProgressLabel);
            this.progressPanel.Controls.Add(this.progressCaptionLabel);
            this.progressPanel.Controls.Add(this.statusLabel);
            this.progressPanel.Controls.Add(this.statusCaptionLabel);
            this.progressPanel.Dock = DockStyle.Fill;
            this.progressPanel.Location = new Point(16, 108);
            this.progressPanel.Margin = new Padding(0, 0, 0, 12);
            this.progressPanel.Name = "progressPanel";
            this.progressPanel.Padding = new Padding(20, 16, 20, 16);
            this.progressPanel.Size = new Size(952, 100);
            this.progressPanel.TabIndex = 1;

            this.percentLabel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.percentLabel.Font = new Font("Microsoft YaHei UI", 10F, FontStyle.Bold);
            this.percentLabel.ForeColor = Color.FromArgb(32, 91, 176);
            this.percentLabel.Location = new Point(840, 55);
            this.percentLabel.Name = "percentLabel";
            this.percentLabel.Size = new Size(88, 20);
            this.percentLabel.TabIndex = 5;
            this.percentLabel.Text = "0%";
            this.percentLabel.TextAlign = ContentAlignment.MiddleRight;

            this.bytesProgressBar.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.bytesProgressBar.Location = new Point(24, 57);
            this.bytesProgressBar.Margin = new Padding(3, 2, 3, 2);
            this.bytesProgressBar.Name = "bytesProgressBar";
            this.bytesProgressBar.Size = new Size(800, 18);
            this.bytesProgressBar.Style = ProgressBarStyle.Continuous;
            this.bytesProgressBar.TabIndex = 4;

            this.fileProgressLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.fileProgressLabel.Font = new Font("Microsoft YaHei UI", 10F);
            this.fileProgressLabel.ForeColor = Color.FromArgb(48, 49, 51);
            this.fileProgressLabel.Location = new Point(150, 29);
            this.fileProgressLabel.Name = "fileProgressLabel";
            this.fileProgressLabel.Size = new Size(778, 20);
            this.fileProgressLabel.TabIndex = 3;
            this.fileProgressLabel.Text = "0 / 0";

            this.progressCaptionLabel.AutoSize = true;
            this.progressCaptionLabel.Font = new Font("Microsoft YaHei UI", 10F, FontStyle.Bold);
            this.progressCaptionLabel.ForeColor = Color.FromArgb(96, 98, 102);
            this.progressCaptionLabel.Location = new Point(24, 29);
            this.progressCaptionLabel.Name = "progressCaptionLabel";
            this.progressCaptionLabel.Size = new Size(121, 20);
            this.progressCaptionLabel.TabIndex = 2;
            this.progressCaptionLabel.Text = "Current task:";

            this.statusLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.statusLabel.Font = new Font("Microsoft YaHei UI", 12F, FontStyle.Bold);
            this.statusLabel.ForeColor = Color.FromArgb(48, 49, 51);
            this.statusLabel.Location = new Point(150, 6);
            this.statusLabel.Name = "statusLabel";
            // 28 rather than 24 keeps the 12pt bold line visible where a fallback font is taller.
            this.statusLabel.Size = new Size(778, 28);
            this.statusLabel.TabIndex = 1;
            this.statusLabel.Text = "Preparing update";

            this.statusCaptionLabel.AutoSize = true;
            this.statusCaptionLabel.Font = new Font("Microsoft YaHei UI", 10F, FontStyle.Bold);
            this.statusCaptionLabel.ForeColor = Color.FromArgb(96, 98, 102);
            this.statusCaptionLabel.Location = new Point(24, 7);
            this.statusCaptionLabel.Name = "statusCaptionLabel";
            this.statusCaptionLabel.Size = new Size(64, 20);
            this.statusCaptionLabel.TabIndex = 0;
            this.statusCaptionLabel.Text = "Status:";

            // 上下分栏区
            this.contentSplitContainer.Dock = DockStyle.Fill;
            this.contentSplitContainer.Location = new Point(16, 220);
            this.contentSplitContainer.Margin = new Padding(0, 0, 0, 12);
            this.contentSplitContainer.Name = "contentSplitContainer";
            this.contentSplitContainer.Panel1.Controls.Add(this.notesGroupBox);
            this.contentSplitContainer.Panel2.Controls.Add(this.logGroupBox);
            this.contentSplitContainer.Size = new Size(952, 357);
            this.contentSplitContainer.SplitterDistance = 512;
            this.contentSplitContainer.SplitterWidth = 10;
            this.contentSplitContainer.TabIndex = 2;

            // Markdown 正文渲染区
            this.notesGroupBox.Controls.Add(this.markdownBrowser);
            this.notesGroupBox.Dock = DockStyle.Fill;
            this.notesGroupBox.Font = new Font("Microsoft YaHei UI", 10F, FontStyle.Bold);
            this.notesGroupBox.Location = new Point(0, 0);
            this.notesGroupBox.Name = "notesGroupBox";
            this.notesGroupBox.Padding = new Padding(10, 8, 10, 10);
            this.notesGroupBox.Size = new Size(512, 357);
            this.notesGroupBox.TabIndex = 0;
            this.notesGroupBox.TabStop = false;
            this.notesGroupBox.Text = "Release notes";

            this.markdownBrowser.Dock = DockStyle.Fill;
            this.markdownBrowser.Location = new Point(10, 26);
            this.markdownBrowser.Margin = new Padding(3, 2, 3, 2);
            this.markdownBrowser.MinimumSize = new Size(17, 14);
            this.markdownBrowser.Name = "markdownBrowser";
            this.markdownBrowser.Size = new Size(492, 321);
            this.markdownBrowser.TabIndex = 0;

            // 运行日志区
            this.logGroupBox.Controls.Add(this.logTextBox);
            this.logGroupBox.Dock = DockStyle.Fill;
            this.logGroupBox.Font = new Font("Microsoft YaHei UI", 10F, FontStyle.Bold);
            this.logGroupBox.Location = new Point(0, 0);
            this.logGroupBox.Name = "logGroupBox";
            this.logGroupBox.Padding = new Padding(10, 8, 10, 10);
            this.logGroupBox.Size = new Size(430, 357);
            this.logGroupBox.TabIndex = 0;
            this.logGroupBox.TabStop = false;
            this.logGroupBox.Text = "Runtime log";

            this.logTextBox.BackColor = Color.FromArgb(28, 33, 40);
            this.logTextBox.BorderStyle = BorderStyle.None;
            this.logTextBox.Dock = DockStyle.Fill;
            this.logTextBox.Font = new Font("Consolas", 9.75F);
            this.logTextBox.ForeColor = Color.FromArgb(229, 231, 235);
            this.logTextBox.Location = new Point(10, 26);
            this.logTextBox.Name = "logTextBox";
            this.logTextBox.ReadOnly = true;
            this.logTextBox.Size = new Size(410, 321);
            this.logTextBox.TabIndex = 0;
            this.logTextBox.Text = "";

            // 底栏按钮
            this.footerPanel.BackColor = Color.Transparent;
            this.footerPanel.Controls.Add(this.footerHintLabel);
            this.footerPanel.Controls.Add(this.closeButton);
            this.footerPanel.Dock = DockStyle.Fill;
            this.footerPanel.Location = new Point(16, 589);
            this.footerPanel.Margin = new Padding(0);
            this.footerPanel.Name = "footerPanel";
            this.footerPanel.Size = new Size(952, 56);
            this.footerPanel.TabIndex = 3;

            this.footerHintLabel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            this.footerHintLabel.Font = new Font("Microsoft YaHei UI", 9.5F);
            this.footerHintLabel.ForeColor = Color.FromArgb(96, 98, 102);
            this.footerHintLabel.Location = new Point(4, 11);
            this.footerHintLabel.Name = "footerHintLabel";
            this.footerHintLabel.Size = new Size(620, 34);
            this.footerHintLabel.TabIndex = 0;
            this.footerHintLabel.Text = "Please keep this window open until the update is complete.";
            this.footerHintLabel.TextAlign = ContentAlignment.MiddleLeft;

            this.closeButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.closeButton.BackColor = Color.FromArgb(32, 91, 176);
            this.closeButton.Enabled = false;
            this.closeButton.FlatAppearance.BorderSize = 0;
            this.closeButton.FlatStyle = FlatStyle.Flat;
            this.closeButton.Font = new Font("Microsoft YaHei UI", 9.5F, FontStyle.Bold);
            this.closeButton.ForeColor = Color.White;
            this.closeButton.Location = new Point(808, 9);
            this.closeButton.Margin = new Padding(3, 2, 3, 2);
            this.closeButton.Name = "closeButton";
            this.closeButton.Size = new Size(120, 36);
            this.closeButton.TabIndex = 1;
            this.closeButton.Text = "Close";
            this.closeButton.UseVisualStyleBackColor = false;

            // 窗口基础参数
            this.AutoScaleDimensions = new SizeF(7F, 17F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.FromArgb(245, 247, 250);
            this.ClientSize = new Size(984, 661);
            this.Controls.Add(this.rootLayoutPanel);
            this.Font = new Font("Microsoft YaHei UI", 9F);
            this.Margin = new Padding(3, 2, 3, 2);
            this.MinimumSize = new Size(1000, 700);
            this.Name = "UpdaterForm";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "LanveTia Updater";
            this.rootLayoutPanel.ResumeLayout(false);
            this.headerPanel.ResumeLayout(false);
            this.headerPanel.PerformLayout();
            this.progressPanel.ResumeLayout(false);
            this.progressPanel.PerformLayout();
            this.contentSplitContainer.Panel1.ResumeLayout(false);
            this.contentSplitContainer.Panel2.ResumeLayout(false);
            ((ISupportInitialize)this.contentSplitContainer).EndInit();
            this.contentSplitContainer.ResumeLayout(false);
            this.notesGroupBox.ResumeLayout(false);
            this.logGroupBox.ResumeLayout(false);
            this.footerPanel.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
