/*
 * Shows a borderless, always-on-top window that follows one Scanner run over a ScanTarget and then
 * switches in place to a result view. A 180 ms timer polls the scanner's Progress on the UI thread
 * and updates the status text, the StepBar and the counters. When the scanner reports it has
 * stopped and has a Report, or when a caller passes one to ApplyReport, ShowResult hides the scan
 * controls, shows the result controls and picks one of three header and colour sets: incomplete,
 * risks found or clean. PaintChrome draws the header from fields that ShowResult rewrites, so
 * ShowResult ends by invalidating the form. Closing is refused while the scanner runs unless
 * CloseForExit set the force flag, and OpenDrive asks for confirmation on a risky report before
 * starting Explorer on the target root.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Media;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Welraro.UsbScanner
{
    internal sealed class AutoScanWindow : Form
    {
        /// <summary>
        /// Used only by DragWindow: releasing the mouse capture and then sending a non-client
        /// button-down message lets Windows run its own window-drag loop, which a form with no
        /// border would otherwise lack.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool ReleaseCapture();
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);
        private const int WmNclButtonDown = 0xA1;
        private const int HtCaption = 0x2;

        private readonly Scanner _scanner;
        private readonly ScanTarget _target;
        private readonly Timer _timer;
        private readonly IconTile _targetTile;
        private readonly Label _targetName;
        private readonly Label _targetPath;
        private readonly Label _status;
        private readonly StepBar _progress;
        private readonly Label _stats;
        private readonly Label _note;
        private readonly TextLink _stopLink;
        private readonly Label _footer;
        private readonly IconTile _resultTile;
        private readonly Label _resultTitle;
        private readonly Label _resultSub;
        private readonly Label _resultStats;
        private readonly Label _resultNote;
        private readonly RoundButton _viewButton;
        private readonly RoundButton _openButton;
        private readonly RoundButton _closeButton;
        private readonly CaptionButton _captionClose;
        /// <summary>
        /// Set only by ShowResult. It stays null until a result is shown, and OpenDrive treats a
        /// null report as not risky.
        /// </summary>
        private ScanReport _report;
        /// <summary>
        /// Changes once, from false to true, in ShowResult. After that a second report is ignored
        /// and timer ticks no longer touch the scan labels.
        /// </summary>
        private bool _resultMode;
        /// <summary>
        /// Set only by CloseForExit. It lets FormClosing skip the check for a running scan.
        /// </summary>
        private bool _forceClose;
        /// <summary>
        /// These header values are painted by PaintChrome rather than held by controls, so any
        /// change needs an Invalidate to appear.
        /// </summary>
        private string _headerTitle;
        private string _headerSub;
        private string _headerGlyph;
        private Color _headerTop;
        private Color _headerBottom;

        /// <summary>
        /// Raised by the view button just before the window closes, so handlers run while the form
        /// is still open.
        /// </summary>
        public event EventHandler ViewRequested;

        protected override CreateParams CreateParams
        {
            // ORs one extra class-style bit onto the base value and keeps the other bits Form
            // already requests.
            get { CreateParams p = base.CreateParams; p.ClassStyle |= 0x20000; return p; }
        }

        public AutoScanWindow(Scanner scanner, ScanTarget target)
        {
            // Header for the scanning state. ShowResult replaces these values when a result
            // arrives.
            _headerTitle = "正在检测 U 盘";
            _headerSub = "检测完成前请先不要打开 U 盘";
            _headerGlyph = "shield";
            _headerTop = Theme.HeaderTop;
            _headerBottom = Theme.HeaderBottom;

            _scanner = scanner;
            _target = target;
            Text = "U盘检测 - 优盘病毒查杀工具";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(600, 360);
            ShowInTaskbar = true;
            TopMost = true;
            BackColor = Theme.White;
            DoubleBuffered = true;
            KeyPreview = true;
            Font = Theme.F(9f);
            // With user painting and double buffering the header gradient in PaintChrome draws
            // without flicker. ResizeRedraw repaints the whole client area on every size change.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);

            // The scan-phase controls and the result controls share the area below the 72 px
            // header. The result set starts hidden, and ShowResult swaps the two sets, so only one
            // set is visible at a time.
            _targetTile = new IconTile();
            _targetTile.GlyphId = target.IsFolder ? "folder" : "usb";
            _targetTile.FillColor = Theme.TealSoft;
            _targetTile.GlyphColor = Theme.Teal;
            _targetTile.SetBounds(24, 90, 42, 42);
            Controls.Add(_targetTile);

            _targetName = MakeLabel(target.DisplayName, Theme.F(12.5f, FontStyle.Bold), Theme.Ink, new Rectangle(80, 86, 440, 25));
            Controls.Add(_targetName);

            _targetPath = MakeLabel(target.RootPath, Theme.F(8f), Theme.Muted, new Rectangle(80, 111, 480, 18));
            Controls.Add(_targetPath);

            _status = MakeLabel("正在建立文件索引…", Theme.F(9f, FontStyle.Bold), Theme.TealDark, new Rectangle(24, 148, 552, 22));
            Controls.Add(_status);

            _progress = new StepBar();
            _progress.SetBounds(24, 174, 552, 6);
            Controls.Add(_progress);

            _stats = MakeLabel("已扫描 0 个文件 · 发现 0 个风险", Theme.F(8.2f), Theme.Muted, new Rectangle(24, 188, 552, 20));
            Controls.Add(_stats);

            _note = MakeWrapLabel("正在只读检查 U 盘中的文件，不会修改或运行任何内容。检测完成前请先不要打开 U 盘。", Theme.F(8f), Theme.Muted, new Rectangle(24, 218, 552, 42));
            Controls.Add(_note);

            _footer = MakeLabel("只读扫描 · 本地特征 · 检测完成后可打开 U 盘", Theme.F(7.4f), Theme.Faint, new Rectangle(24, 316, 400, 20));
            Controls.Add(_footer);

            _stopLink = new TextLink();
            _stopLink.Text = "停止扫描";
            _stopLink.Font = Theme.F(8.2f);
            _stopLink.LinkColor = Theme.Danger;
            _stopLink.HoverColor = Color.FromArgb(150, 40, 43);
            _stopLink.SetBounds(496, 306, 80, 24);
            // Ignores clicks when no scan is running, and disables itself so Cancel is requested
            // only once. The window does not switch views here; the next timer tick sees the
            // stopped scanner and its report.
            _stopLink.Click += delegate
            {
                if (_scanner == null || !_scanner.IsRunning) return;
                _stopLink.Enabled = false;
                _status.Text = "正在停止扫描…";
                _scanner.Cancel();
            };
            Controls.Add(_stopLink);

            _resultTile = new IconTile();
            _resultTile.GlyphId = "shield-check";
            _resultTile.FillColor = Theme.SuccessSoft;
            _resultTile.GlyphColor = Theme.Success;
            _resultTile.SetBounds(24, 88, 48, 48);
            _resultTile.Visible = false;
            Controls.Add(_resultTile);

            _resultTitle = MakeLabel("检测完成", Theme.F(15f, FontStyle.Bold), Theme.Ink, new Rectangle(84, 84, 470, 28));
            _resultTitle.Visible = false;
            Controls.Add(_resultTitle);

            _resultSub = MakeLabel("", Theme.F(8.8f), Theme.Muted, new Rectangle(84, 114, 470, 20));
            _resultSub.Visible = false;
            Controls.Add(_resultSub);

            _resultStats = MakeLabel("", Theme.F(8.4f), Theme.Muted, new Rectangle(24, 156, 552, 22));
            _resultStats.Visible = false;
            Controls.Add(_resultStats);

            _resultNote = MakeWrapLabel("", Theme.F(8f), Theme.Muted, new Rectangle(24, 190, 552, 48));
            _resultNote.Visible = false;
            Controls.Add(_resultNote);

            // These bounds match the layout used when risks are found. ShowResult sets the button
            // bounds again for each outcome.
            _viewButton = new RoundButton();
            _viewButton.Text = "查看结果";
            _viewButton.Font = Theme.F(8.8f, FontStyle.Bold);
            _viewButton.Radius = 9;
            _viewButton.SetBounds(24, 288, 138, 40);
            _viewButton.Visible = false;
            // The event fires before Close so handlers can act first. Close still passes through
            // FormClosing, which blocks it only while the scanner is running.
            _viewButton.Click += delegate
            {
                if (ViewRequested != null) ViewRequested(this, EventArgs.Empty);
                Close();
            };
            Controls.Add(_viewButton);

            _openButton = new RoundButton();
            _openButton.Text = "打开 U 盘";
            _openButton.Font = Theme.F(8.8f, FontStyle.Bold);
            _openButton.Radius = 9;
            _openButton.SetBounds(174, 288, 126, 40);
            _openButton.Visible = false;
            _openButton.Click += delegate { OpenDrive(); };
            Controls.Add(_openButton);

            _closeButton = new RoundButton();
            _closeButton.Text = "关闭";
            _closeButton.Font = Theme.F(8.6f, FontStyle.Bold);
            _closeButton.Radius = 9;
            _closeButton.NormalFill = Color.FromArgb(241, 247, 245);
            _closeButton.HoverFill = Theme.TealSoft;
            _closeButton.PressedFill = Theme.TealSoft2;
            _closeButton.TextColor = Theme.Muted;
            _closeButton.BorderColor = Theme.Border;
            _closeButton.SetBounds(312, 288, 82, 40);
            _closeButton.Visible = false;
            _closeButton.Click += delegate { Close(); };
            Controls.Add(_closeButton);

            _captionClose = new CaptionButton();
            _captionClose.GlyphId = "close";
            _captionClose.IsClose = true;
            _captionClose.SetBounds(558, 12, 32, 28);
            // The caption close button goes through the same FormClosing check, so during a scan
            // it only shows a warning.
            _captionClose.Click += delegate { Close(); };
            Controls.Add(_captionClose);

            // A WinForms Timer ticks on the UI thread, so the labels can be updated without
            // marshalling. Progress is read fresh on each tick.
            _timer = new Timer();
            _timer.Interval = 180;
            _timer.Tick += Timer_Tick;
            _timer.Start();

            Shown += delegate { Activate(); };
            FormClosing += AutoScanWindow_FormClosing;
            // Only presses on the form's own surface start a drag; clicks that land on child
            // controls go to those controls.
            MouseDown += DragWindow;
            Paint += PaintChrome;
        }

        /// <summary>
        /// Lets a caller push a report directly. A null report is ignored, and because ShowResult
        /// runs only once, the first report to arrive wins, whether it comes from here or from the
        /// timer.
        /// </summary>
        public void ApplyReport(ScanReport report)
        {
            if (report == null) return;
            ShowResult(report);
        }

        /// <summary>
        /// Bypasses the running-scan guard, so the window closes even mid-scan. The scanner is not
        /// cancelled here.
        /// </summary>
        public void CloseForExit()
        {
            _forceClose = true;
            Close();
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            if (_resultMode) return;
            // With no scanner there is nothing to poll. The timer stops and the window stays in
            // the scanning view until ApplyReport supplies a result.
            if (_scanner == null) { _timer.Stop(); return; }
            ScanProgress p = _scanner.Progress;
            if (p != null)
            {
                // While the index is being built the total is still growing, so the bar is
                // indeterminate and the counter shows the files found so far.
                if (p.Indexing)
                {
                    _progress.SetIndeterminate();
                    _status.Text = "正在建立文件索引…";
                    _stats.Text = "已发现 " + p.TotalFiles.ToString("N0") + " 个文件 · 正在准备检测";
                }
                else
                {
                    int total = p.TotalFiles;
                    int done = p.FilesScanned;
                    // For example, 37 of 120 files gives 3700 / 120 = 30.83, which rounds to 31. A
                    // total of 0 yields 0 instead of dividing by zero. Math.Round rounds halves to
                    // even, so 1 of 8 (12.5) shows 12.
                    int percent = total <= 0 ? 0 : (int)Math.Round(done * 100.0 / total);
                    _progress.SetValue(percent);
                    _status.Text = "正在检测 U 盘…";
                    _stats.Text = "已扫描 " + done.ToString("N0") + " / " + total.ToString("N0") + " 个文件 · 发现 " + p.ThreatCount + " 个风险";
                }
            }
            // Runs after the progress update in the same tick, so the final counts are written and
            // then replaced by the result view. Both conditions must hold: a stopped scanner that
            // has no report yet keeps polling.
            if (!_scanner.IsRunning && _scanner.Report != null)
                ShowResult(_scanner.Report);
        }

        private void ShowResult(ScanReport report)
        {
            // Guards against a second call and against a null report. The timer is stopped right
            // after the flag is set, so no further ticks arrive.
            if (_resultMode || report == null) return;
            _resultMode = true;
            _report = report;
            _timer.Stop();

            _targetTile.Visible = false;
            _targetName.Visible = false;
            _targetPath.Visible = false;
            _status.Visible = false;
            _progress.Visible = false;
            _stats.Visible = false;
            _note.Visible = false;
            _footer.Visible = false;
            _stopLink.Visible = false;

            _resultTile.Visible = true;
            _resultTitle.Visible = true;
            _resultSub.Visible = true;
            _resultStats.Visible = true;
            _resultNote.Visible = true;
            _viewButton.Visible = true;
            _openButton.Visible = true;
            _closeButton.Visible = true;

            // A null Threats list counts as zero risks.
            int threatCount = report.Threats == null ? 0 : report.Threats.Count;
            int high = report.CountAtLeast(RiskLevel.High);
            // The incomplete state takes precedence. A cancelled scan that already found risks
            // still shows the "stopped" header, not the risk header.
            bool incomplete = report.Cancelled || !report.Completed;
            if (incomplete)
            {
                _headerTitle = "检测已停止";
                _headerSub = "检测未完成，请谨慎打开 U 盘";
                _headerGlyph = "warning";
                _headerTop = Color.FromArgb(126, 91, 25);
                _headerBottom = Color.FromArgb(83, 57, 13);
                _resultTile.GlyphId = "warning";
                _resultTile.FillColor = Theme.WarningSoft;
                _resultTile.GlyphColor = Theme.Warning;
                _resultTitle.Text = "检测未完成";
                _resultTitle.ForeColor = Theme.Warning;
                _resultSub.Text = "扫描被停止或未完整完成，结果只覆盖已检查的文件。";
                _resultNote.Text = "未完成检测的 U 盘可能存在未知风险。建议重新插入并完成检测后再打开。";
            }
            else if (threatCount > 0)
            {
                _headerTitle = "检测完成，发现风险";
                _headerSub = "建议先查看结果并隔离风险文件";
                _headerGlyph = "warning";
                _headerTop = Color.FromArgb(126, 47, 48);
                _headerBottom = Color.FromArgb(77, 27, 28);
                _resultTile.GlyphId = "warning";
                _resultTile.FillColor = Theme.DangerSoft;
                _resultTile.GlyphColor = Theme.Danger;
                _resultTitle.Text = "发现 " + threatCount + " 个风险";
                _resultTitle.ForeColor = Theme.Danger;
                _resultSub.Text = "其中包括 " + high + " 个高危文件，建议先查看并隔离。";
                _resultNote.Text = "直接打开 U 盘可能执行到伪装程序。建议点击「查看结果」处理风险文件后，再决定是否打开。";
            }
            else
            {
                _headerTitle = "检测完成，未发现风险";
                _headerSub = "可以打开 U 盘";
                _headerGlyph = "shield-check";
                _headerTop = Color.FromArgb(9, 92, 78);
                _headerBottom = Color.FromArgb(4, 58, 47);
                _resultTile.GlyphId = "shield-check";
                _resultTile.FillColor = Theme.SuccessSoft;
                _resultTile.GlyphColor = Theme.Success;
                _resultTitle.Text = "未发现已知风险";
                _resultTitle.ForeColor = Theme.Success;
                _resultSub.Text = "本次检测未命中病毒特征或可疑行为，可以继续打开 U 盘。";
                _resultNote.Text = "仍建议保持 Windows 安全防护开启；如文件来源不明，请不要直接运行可执行文件。";
            }
            // Built the same way for all three outcomes. The high-risk count comes from
            // CountAtLeast(RiskLevel.High), not from the total threat count.
            _resultStats.Text = "目标：" + report.Target.DisplayName + "　扫描文件 " + report.FilesScanned.ToString("N0") + " 个　高危 " + high + " 个　用时 " + Theme.FormatDuration(report.Duration);

            // The view button appears for incomplete or risky results, and the open button is then
            // styled as a warning. For a clean result the view button is hidden, open and close
            // move left, and open takes the primary teal style.
            bool showViewButton = incomplete || threatCount > 0;
            if (showViewButton)
            {
                _viewButton.SetBounds(24, 288, 138, 40);
                _openButton.SetBounds(174, 288, 126, 40);
                _closeButton.SetBounds(312, 288, 82, 40);
                _viewButton.NormalFill = Theme.Teal;
                _viewButton.HoverFill = Color.FromArgb(4, 108, 105);
                _viewButton.PressedFill = Theme.TealDark;
                _openButton.NormalFill = Theme.WarningSoft;
                _openButton.HoverFill = Color.FromArgb(252, 236, 205);
                _openButton.PressedFill = Color.FromArgb(246, 224, 183);
                _openButton.TextColor = Theme.Warning;
                _openButton.BorderColor = Color.FromArgb(235, 208, 160);
            }
            else
            {
                _viewButton.Visible = false;
                _openButton.SetBounds(24, 288, 150, 40);
                _closeButton.SetBounds(186, 288, 86, 40);
                _openButton.NormalFill = Theme.Teal;
                _openButton.HoverFill = Color.FromArgb(4, 108, 105);
                _openButton.PressedFill = Theme.TealDark;
            }
            // Needed because the header colours, glyph and text live in fields that only
            // PaintChrome reads.
            Invalidate();
        }

        private void OpenDrive()
        {
            // Uses the same conditions as ShowResult: cancelled, not completed, or at least one
            // threat. A null report skips the confirmation.
            bool risky = _report != null && (_report.Cancelled || !_report.Completed || (_report.Threats != null && _report.Threats.Count > 0));
            if (risky)
            {
                int n = _report == null || _report.Threats == null ? 0 : _report.Threats.Count;
                // Checks the incomplete case before the threat count, matching the precedence in
                // ShowResult.
                string message = _report != null && (_report.Cancelled || !_report.Completed)
                    ? "检测未完成，U 盘可能仍存在未知风险。\r\n\r\n是否仍然打开？"
                    : "检测发现 " + n + " 个风险文件。\r\n\r\n直接打开 U 盘可能运行到伪装程序，是否仍要打开？";
                DialogResult r = MessageBox.Show(this, message, "打开 U 盘", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (r != DialogResult.Yes) return;
            }
            // The root path is quoted so a path containing spaces reaches Explorer as one
            // argument. If the start fails, the error is shown and the window stays open; only a
            // successful start closes it.
            try { Process.Start("explorer.exe", "\"" + _target.RootPath + "\""); }
            catch (Exception ex) { MessageBox.Show(this, "无法打开 U 盘：" + ex.Message, "打开 U 盘", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            Close();
        }

        private void AutoScanWindow_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (_forceClose) return;
            // While scanning, the close is cancelled and the status label is turned into a
            // warning. The warning colour stays on that label, and a failure to play the sound is
            // ignored.
            if (_scanner != null && _scanner.IsRunning)
            {
                e.Cancel = true;
                _status.Text = "检测完成前请不要关闭窗口，可点击「停止扫描」。";
                _status.ForeColor = Theme.Warning;
                try { SystemSounds.Exclamation.Play(); } catch { }
            }
        }

        private void DragWindow(object sender, MouseEventArgs e)
        {
            // Only a left press in the top 70 px starts a drag, which roughly covers the 72 px
            // painted header.
            if (e.Button == MouseButtons.Left && e.Y < 70)
            {
                ReleaseCapture();
                SendMessage(Handle, WmNclButtonDown, HtCaption, 0);
            }
        }

        private void PaintChrome(object sender, PaintEventArgs e)
        {
            Theme.Prepare(e.Graphics);
            // The gradient covers the full width and the top 72 px. The one-pixel accent line at y
            // = 71 is drawn over its last row.
            using (LinearGradientBrush b = new LinearGradientBrush(new Rectangle(0, 0, Width, 72), _headerTop, _headerBottom, LinearGradientMode.Horizontal))
                e.Graphics.FillRectangle(b, 0, 0, Width, 72);
            using (SolidBrush accent = new SolidBrush(Theme.AccentLight))
                e.Graphics.FillRectangle(accent, 0, 71, Width, 1);
            // A translucent white rounded square sits behind the header glyph, and the glyph is
            // drawn inset inside it.
            Theme.FillRound(e.Graphics, new RectangleF(22, 16, 38, 38), 10, Color.FromArgb(42, 255, 255, 255));
            Glyph.Draw(e.Graphics, _headerGlyph, new RectangleF(31, 25, 20, 20), Color.FromArgb(224, 247, 243), 1.8f);
            Theme.Text(e.Graphics, _headerTitle, Theme.F(14f, FontStyle.Bold), Color.White, new RectangleF(70, 12, 470, 26), StringAlignment.Near, StringAlignment.Center);
            Theme.Text(e.Graphics, _headerSub, Theme.F(8.2f), Color.FromArgb(211, 236, 231), new RectangleF(71, 38, 470, 19), StringAlignment.Near, StringAlignment.Center);
            // This divider sits just above the button row at y = 288 and is drawn in both views,
            // even though the scanning view has no buttons.
            using (Pen p = new Pen(Theme.Border, 1)) e.Graphics.DrawLine(p, 24, 282, 576, 282);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Clips the window to a rectangle with 12 px rounded corners. The region is rebuilt on
            // every resize so it always matches the current size; pixels outside it are neither
            // drawn nor clickable.
            using (GraphicsPath path = Theme.Round(new RectangleF(0, 0, Width, Height), 12))
                Region = new Region(path);
        }

        private Label MakeLabel(string text, Font font, Color color, Rectangle bounds)
        {
            // Single-line label with an ellipsis, so a long drive name or path is cut off instead
            // of overflowing its fixed bounds. The white background matches the form.
            return new Label { Text = text, Font = font, ForeColor = color, BackColor = Theme.White, AutoSize = false, Bounds = bounds, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
        }

        private Label MakeWrapLabel(string text, Font font, Color color, Rectangle bounds)
        {
            // Variant for multi-line notes: the text wraps from the top-left and has no ellipsis.
            return new Label { Text = text, Font = font, ForeColor = color, BackColor = Theme.White, AutoSize = false, Bounds = bounds, TextAlign = ContentAlignment.TopLeft };
        }

        protected override void Dispose(bool disposing)
        {
            // The timer is not registered with a components container, so it is disposed here
            // explicitly.
            if (disposing && _timer != null) _timer.Dispose();
            base.Dispose(disposing);
        }
    }
}
