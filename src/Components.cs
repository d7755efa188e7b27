/*
 * Builds custom-painted WinForms pieces for a scanner UI: two fixed-column header strips, a card
 * that renders one Detection, and a borderless modal dialog that presents one Threat. The dialog
 * stacks one DetectionItem per detection in a scrolling panel and picks advice text from the
 * threat's risk. It closes with DialogResult.OK only through the quarantine button, which is
 * enabled only for a pending threat; every other exit returns Cancel. The dialog draws its own
 * title band, moves the window by dragging that band through Win32 calls, and clips itself to a
 * rounded region whenever it resizes.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Welraro.UsbScanner
{
    /// <summary>
    /// Header strip whose column labels sit at fixed pixel offsets that do not scale with Width;
    /// only the bottom divider follows the control's width.
    /// </summary>
    internal sealed class QuarantineHeader : Control
    {
        public QuarantineHeader()
        {
            // UserPaint with AllPaintingInWmPaint skips the separate background erase so all
            // drawing happens in OnPaint, double buffering avoids flicker, and ResizeRedraw
            // repaints on resize so the divider spans the new width.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Height = 26; BackColor = Theme.CardAlt; TabStop = false;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Theme.Prepare(e.Graphics);
            // The background is filled explicitly because AllPaintingInWmPaint leaves no separate
            // erase step.
            using (SolidBrush brush = new SolidBrush(Theme.CardAlt)) e.Graphics.FillRectangle(brush, ClientRectangle);
            // Height - 1 is the last visible pixel row, so the line sits on the bottom edge
            // instead of just outside it.
            using (Pen pen = new Pen(Theme.Border)) e.Graphics.DrawLine(pen, 0, Height - 1, Width, Height - 1);
            Font f = Theme.F(7.8f, FontStyle.Bold);
            Color c = Theme.Faint;
            // Each label fills the full height and is vertically centred; this column starts at
            // x=52 and spans 360 px, ending at 412, which leaves a 14 px gap before the next
            // column at 426.
            Theme.Text(e.Graphics, "文件 / 原路径", f, c, new RectangleF(52, 0, 360, Height), StringAlignment.Near, StringAlignment.Center);
            Theme.Text(e.Graphics, "检测结果", f, c, new RectangleF(426, 0, 180, Height), StringAlignment.Near, StringAlignment.Center);
            Theme.Text(e.Graphics, "隔离时间", f, c, new RectangleF(615, 0, 90, Height), StringAlignment.Near, StringAlignment.Center);
            Theme.Text(e.Graphics, "大小", f, c, new RectangleF(708, 0, 54, Height), StringAlignment.Near, StringAlignment.Center);
            Theme.Text(e.Graphics, "操作", f, c, new RectangleF(766, 0, 50, Height), StringAlignment.Near, StringAlignment.Center);
        }
    }

    /// <summary>
    /// Same drawing scheme as the quarantine header, with seven fixed columns instead of five.
    /// </summary>
    internal sealed class HistoryHeader : Control
    {
        public HistoryHeader()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Height = 26; BackColor = Theme.CardAlt; TabStop = false;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Theme.Prepare(e.Graphics);
            using (SolidBrush brush = new SolidBrush(Theme.CardAlt)) e.Graphics.FillRectangle(brush, ClientRectangle);
            using (Pen pen = new Pen(Theme.Border)) e.Graphics.DrawLine(pen, 0, Height - 1, Width, Height - 1);
            Font f = Theme.F(7.8f, FontStyle.Bold);
            Color c = Theme.Faint;
            Theme.Text(e.Graphics, "时间", f, c, new RectangleF(52, 0, 80, Height), StringAlignment.Near, StringAlignment.Center);
            Theme.Text(e.Graphics, "扫描对象 / 模式", f, c, new RectangleF(148, 0, 218, Height), StringAlignment.Near, StringAlignment.Center);
            Theme.Text(e.Graphics, "文件数", f, c, new RectangleF(378, 0, 90, Height), StringAlignment.Near, StringAlignment.Center);
            Theme.Text(e.Graphics, "数据量", f, c, new RectangleF(478, 0, 84, Height), StringAlignment.Near, StringAlignment.Center);
            Theme.Text(e.Graphics, "结果", f, c, new RectangleF(570, 0, 84, Height), StringAlignment.Near, StringAlignment.Center);
            Theme.Text(e.Graphics, "耗时", f, c, new RectangleF(664, 0, 66, Height), StringAlignment.Near, StringAlignment.Center);
            Theme.Text(e.Graphics, "状态", f, c, new RectangleF(742, 0, 60, Height), StringAlignment.Near, StringAlignment.Center);
        }
    }

    internal sealed class DetectionItem : Control
    {
        /// <summary>
        /// Public field; assigning it directly does not repaint, while Bind also calls Invalidate.
        /// </summary>
        public Detection Detection;
        public DetectionItem() { SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); BackColor = Theme.CardAlt; Height = 72; }
        public void Bind(Detection detection) { Detection = detection; Invalidate(); }
        protected override void OnPaint(PaintEventArgs e)
        {
            // Until Bind supplies a detection there is nothing to draw, so painting stops here.
            if (Detection == null) return;
            Theme.Prepare(e.Graphics);
            // The half-pixel inset and the Width - 1 size keep the 1 px rounded stroke inside the
            // client area.
            Theme.FillRound(e.Graphics, new RectangleF(.5f, .5f, Width - 1, Height - 1), 8, Theme.CardAlt);
            Theme.StrokeRound(e.Graphics, new RectangleF(.5f, .5f, Width - 1, Height - 1), 8, Theme.Border, 1f);
            RectangleF badge = new RectangleF(10, 9, 44, 18);
            // The badge radius of 9 is half its 18 px height, which gives fully rounded ends;
            // fill, text and text colour all follow the detection's risk level.
            Theme.FillRound(e.Graphics, badge, 9, Theme.RiskSoft(Detection.Risk));
            Theme.Text(e.Graphics, Theme.RiskText(Detection.Risk), Theme.F(7, FontStyle.Bold), Theme.RiskColor(Detection.Risk), badge, StringAlignment.Center, StringAlignment.Center);
            // Name lines are Width - 150 wide so they stop before the right-aligned engine text at
            // Width - 92. At the dialog's 549 px width, the names span 62..461 and the engine text
            // spans 457..537.
            Theme.Text(e.Graphics, Detection.DisplayName, Theme.F(8.9f, FontStyle.Bold), Theme.Ink, new RectangleF(62, 7, Width - 150, 19), StringAlignment.Near, StringAlignment.Center);
            Theme.Text(e.Graphics, Detection.Name, Theme.F(7), Theme.Faint, new RectangleF(62, 26, Width - 150, 15), StringAlignment.Near, StringAlignment.Center);
            Theme.Text(e.Graphics, Detection.Engine, Theme.F(7.2f), Theme.Faint, new RectangleF(Width - 92, 7, 80, 18), StringAlignment.Far, StringAlignment.Center);
            // The description wraps inside a 26 px box from y=43 to 69, within the 72 px card
            // height.
            Theme.Wrap(e.Graphics, Detection.Description, Theme.F(7.4f), Theme.Muted, new RectangleF(62, 43, Width - 76, 26));
        }
    }

    internal sealed class ThreatDetailDialog : Form
    {
        /// <summary>
        /// Message and hit-test codes DragWindow sends so Windows treats a press in the custom
        /// header as a press on a title bar.
        /// </summary>
        private const int WmNclButtonDown = 0xA1; private const int HtCaption = 2;
        private readonly Threat _threat;
        private readonly CaptionButton _close;
        private readonly RoundButton _quarantineButton;
        private readonly TextLink _openFolder;
        private readonly Panel _detections;
        private readonly Label _pathLabel;

        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool ReleaseCapture();
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);
        /// <summary>
        /// Adds the drop-shadow class style, because a borderless form has no system frame to cast
        /// one.
        /// </summary>
        protected override CreateParams CreateParams { get { const int csshadow = 0x00020000; CreateParams p = base.CreateParams; p.ClassStyle |= csshadow; return p; } }

        /// <summary>
        /// threat may be null; each use below checks it and falls back to a placeholder title, Info
        /// risk, an empty path, blank metadata and a disabled quarantine button.
        /// </summary>
        public ThreatDetailDialog(Threat threat)
        {
            _threat = threat;
            Text = "风险详情 - 优盘病毒查杀工具";
            FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.CenterParent; ClientSize = new Size(620, 540); ShowInTaskbar = false;
            BackColor = Theme.White; DoubleBuffered = true; KeyPreview = true; Font = Theme.F(9);
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);

            Label title = new Label(); title.Text = threat == null ? "风险详情" : threat.FileName; title.Font = Theme.F(12, FontStyle.Bold); title.ForeColor = Theme.Ink; title.BackColor = Theme.White; title.SetBounds(24, 78, 490, 24); title.AutoEllipsis = true; Controls.Add(title);
            RiskPill pill = new RiskPill(); pill.Risk = threat == null ? RiskLevel.Info : threat.Risk; pill.SetBounds(522, 78, 54, 22); Controls.Add(pill);
            _pathLabel = new Label(); _pathLabel.AutoSize = false; _pathLabel.AutoEllipsis = true; _pathLabel.BackColor = Theme.CardSoft; _pathLabel.ForeColor = Theme.Muted; _pathLabel.Font = Theme.F(8); _pathLabel.TextAlign = ContentAlignment.MiddleLeft; _pathLabel.SetBounds(24, 108, 500, 38); _pathLabel.Text = threat == null ? "" : threat.FilePath; _pathLabel.Padding = new Padding(8, 0, 8, 0); Controls.Add(_pathLabel);
            // With a null threat the path label is empty; Clipboard.SetText rejects an empty
            // string, and that exception, like any clipboard failure, is absorbed by the catch.
            TextLink copy = new TextLink(); copy.Text = "复制路径"; copy.Font = Theme.F(7.8f); copy.LinkColor = Theme.Teal; copy.HoverColor = Theme.TealDark; copy.SetBounds(528, 115, 68, 24); copy.Click += delegate { try { Clipboard.SetText(_pathLabel.Text); } catch { } }; Controls.Add(copy);
            // The metadata line is filled only when a threat exists, and an empty source label is
            // shown with a fallback word.
            Label meta = new Label(); meta.AutoSize = false; meta.BackColor = Theme.White; meta.ForeColor = Theme.Faint; meta.Font = Theme.F(7.5f); meta.SetBounds(24, 153, 572, 20); if (threat != null) meta.Text = "大小 " + Theme.FormatSize(threat.FileSize) + "　修改时间 " + threat.Modified.ToString("yyyy-MM-dd HH:mm") + "　来源 " + (string.IsNullOrEmpty(threat.SourceLabel) ? "未知" : threat.SourceLabel); Controls.Add(meta);
            Label detectionTitle = new Label(); detectionTitle.Text = "检测依据"; detectionTitle.Font = Theme.F(9.2f, FontStyle.Bold); detectionTitle.ForeColor = Theme.Ink; detectionTitle.BackColor = Theme.White; detectionTitle.SetBounds(24, 183, 160, 20); Controls.Add(detectionTitle);
            Label engine = new Label(); engine.Text = "本地特征库 " + SignatureDatabase.Version; engine.Font = Theme.F(7.2f); engine.ForeColor = Theme.Faint; engine.TextAlign = ContentAlignment.MiddleRight; engine.BackColor = Theme.White; engine.SetBounds(380, 183, 216, 20); Controls.Add(engine);
            // AutoScroll lets this 190 px panel scroll when the stacked detection cards grow
            // taller than it.
            _detections = new Panel(); _detections.SetBounds(24, 207, 572, 190); _detections.BackColor = Theme.White; _detections.AutoScroll = true; Controls.Add(_detections);
            if (threat != null && threat.Detections.Count > 0)
            {
                // Cards are 72 px tall on a 78 px step, leaving 6 px gaps. Two cards end at y=150,
                // but three end at 228, past 190, so scrolling starts at the third. The 549 px
                // card width leaves room for a vertical scrollbar inside the 572 px panel.
                int y = 0;
                for (int i = 0; i < threat.Detections.Count; i++)
                {
                    DetectionItem item = new DetectionItem(); item.Bind(threat.Detections[i]); item.SetBounds(0, y, 549, 72); _detections.Controls.Add(item); y += 78;
                }
            }
            CardPanel advice = new CardPanel(); advice.FillColor = Theme.TealSoft; advice.BorderColor = Theme.TealSoft2; advice.Radius = 9; advice.SetBounds(24, 407, 572, 58); Controls.Add(advice);
            Label adviceTitle = new Label(); adviceTitle.Text = "处理建议"; adviceTitle.Font = Theme.F(8.2f, FontStyle.Bold); adviceTitle.ForeColor = Theme.TealDark; adviceTitle.BackColor = Theme.TealSoft; adviceTitle.SetBounds(12, 8, 70, 18); advice.Controls.Add(adviceTitle);
            // A risk of Low or below selects the hint-level advice; higher risks and a null threat
            // get the advice to quarantine first.
            Label adviceText = new Label(); adviceText.Text = threat != null && threat.Risk <= RiskLevel.Low ? "该文件仅命中提示级特征，通常是测试样本或低风险配置。若来源可信，可忽略；否则建议隔离后进一步确认。" : "建议先将文件移入隔离区，确认来源和用途后再决定是否还原。不要直接运行来源不明的 U 盘程序。"; adviceText.Font = Theme.F(7.8f); adviceText.ForeColor = Theme.Muted; adviceText.BackColor = Theme.TealSoft; adviceText.SetBounds(12, 25, 548, 28); advice.Controls.Add(adviceText);
            // Explorer is launched with /select and the quoted path only when the file still
            // exists; launch failures are swallowed.
            _openFolder = new TextLink(); _openFolder.Text = "打开所在位置"; _openFolder.Font = Theme.F(8.2f); _openFolder.LinkColor = Theme.Muted; _openFolder.HoverColor = Theme.Teal; _openFolder.SetBounds(24, 488, 100, 24); _openFolder.Click += delegate { try { if (threat != null && System.IO.File.Exists(threat.FilePath)) System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + threat.FilePath + "\""); } catch { } }; Controls.Add(_openFolder);
            // Returns Cancel, the same result as Escape and the caption close button.
            RoundButton close = new RoundButton(); close.Text = "关闭"; close.Font = Theme.F(8.8f, FontStyle.Bold); close.NormalFill = Color.FromArgb(241, 247, 245); close.HoverFill = Color.FromArgb(231, 241, 238); close.PressedFill = Color.FromArgb(220, 235, 231); close.TextColor = Theme.Muted; close.BorderColor = Theme.Border; close.Radius = 9; close.SetBounds(380, 482, 92, 38); close.Click += delegate { DialogResult = DialogResult.Cancel; Close(); }; Controls.Add(close);
            // Enabled only for a Pending threat, and the caption reads as already quarantined for
            // a Quarantined one. Clicking returns OK and closes the dialog without quarantining
            // anything itself, so the caller acts on the result.
            _quarantineButton = new RoundButton(); _quarantineButton.Text = threat != null && threat.Action == ThreatAction.Quarantined ? "已隔离" : "隔离此文件"; _quarantineButton.Font = Theme.F(8.8f, FontStyle.Bold); _quarantineButton.NormalFill = Theme.Teal; _quarantineButton.HoverFill = Color.FromArgb(4, 108, 105); _quarantineButton.PressedFill = Theme.TealDark; _quarantineButton.Radius = 9; _quarantineButton.SetBounds(482, 482, 114, 38); _quarantineButton.Enabled = threat != null && threat.Action == ThreatAction.Pending; _quarantineButton.Click += delegate { DialogResult = DialogResult.OK; Close(); }; Controls.Add(_quarantineButton);
            _close = new CaptionButton(); _close.GlyphId = "close"; _close.IsClose = true; _close.SetBounds(574, 14, 34, 28); _close.Click += delegate { DialogResult = DialogResult.Cancel; Close(); }; Controls.Add(_close);
            MouseDown += DragWindow;
            // KeyPreview, set above, lets the form see Escape even while a child control has
            // focus.
            KeyDown += delegate(object sender, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); } };
            Paint += PaintChrome;
        }

        /// <summary>
        /// Only a left-button press inside the 62 px header starts a move. Releasing mouse capture
        /// before sending the caption message hands the drag over to the system's window-move
        /// handling.
        /// </summary>
        private void DragWindow(object sender, MouseEventArgs e) { if (e.Button == MouseButtons.Left && e.Y < 62) { ReleaseCapture(); SendMessage(Handle, WmNclButtonDown, HtCaption, 0); } }
        private void PaintChrome(object sender, PaintEventArgs e)
        {
            Theme.Prepare(e.Graphics);
            // The gradient band covers exactly the 62 px area that DragWindow treats as draggable.
            using (LinearGradientBrush brush = new LinearGradientBrush(new Rectangle(0, 0, Width, 62), Theme.HeaderTop, Theme.HeaderBottom, LinearGradientMode.Horizontal)) e.Graphics.FillRectangle(brush, 0, 0, Width, 62);
            // The 2 px accent line starts at y=61, so it overlaps the band's last row and extends
            // one pixel below it.
            using (SolidBrush line = new SolidBrush(Theme.Accent)) e.Graphics.FillRectangle(line, 0, 61, Width, 2);
            Theme.FillRound(e.Graphics, new RectangleF(22, 15, 34, 34), 9, Color.FromArgb(40, 255, 255, 255));
            Glyph.Draw(e.Graphics, "warning", new RectangleF(30, 23, 18, 18), Color.FromArgb(255, 218, 177), 1.7f);
            Theme.Text(e.Graphics, "风险详情", Theme.F(13.5f, FontStyle.Bold), Color.White, new RectangleF(68, 12, 300, 22), StringAlignment.Near, StringAlignment.Center);
            Theme.Text(e.Graphics, "查看检测依据，再决定如何处理", Theme.F(7.8f), Color.FromArgb(178, 219, 214), new RectangleF(68, 33, 400, 18), StringAlignment.Near, StringAlignment.Center);
            // This separator at y=468 sits between the advice card, which ends at 465, and the
            // footer controls, which start at 482.
            using (Pen pen = new Pen(Theme.Border)) e.Graphics.DrawLine(pen, 24, 468, 596, 468);
        }

        /// <summary>
        /// A Region has a fixed shape and does not follow the form's size, so the rounded 14 px
        /// outline is rebuilt from the new Width and Height on every resize.
        /// </summary>
        protected override void OnResize(EventArgs e) { base.OnResize(e); using (GraphicsPath p = Theme.Round(new RectangleF(0, 0, Width, Height), 14)) Region = new Region(p); }
    }
}
