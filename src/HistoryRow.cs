/*
 * Draws one ScanRecord as a 50-pixel row in a scan history list. Bind stores the record and
 * repaints. Mouse enter and leave set a hover flag, and OnPaint reads it to tint the row
 * background. Nothing is drawn until a record is bound. Every column sits at a fixed x offset up
 * to 796, so resizing the row moves only the bottom divider, which follows Width.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Welraro.UsbScanner
{
    internal sealed class HistoryRow : Control
    {
        /// <summary>
        /// Set by OnMouseEnter and cleared by OnMouseLeave; only OnPaint reads it.
        /// </summary>
        private bool _hover;
        /// <summary>
        /// Assigning this field directly does not repaint the row; Bind assigns it and also calls
        /// Invalidate.
        /// </summary>
        public ScanRecord Record;

        public HistoryRow()
        {
            // With UserPaint, AllPaintingInWmPaint and OptimizedDoubleBuffer, all drawing happens
            // in OnPaint into a back buffer. SupportsTransparentBackColor is needed for the
            // Transparent BackColor set on the next line.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent; Height = 50;
            TabStop = false;
        }

        public void Bind(ScanRecord record)
        {
            Record = record;
            Invalidate();
        }

        protected override void OnMouseEnter(System.EventArgs e)
        {
            base.OnMouseEnter(e);
            _hover = true;
            Invalidate();
        }

        protected override void OnMouseLeave(System.EventArgs e)
        {
            base.OnMouseLeave(e);
            _hover = false;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // With no record bound, the row draws nothing, not even the divider line.
            if (Record == null) return;
            Theme.Prepare(e.Graphics);
            if (_hover) using (var hover = new SolidBrush(Theme.RowHover)) e.Graphics.FillRectangle(hover, ClientRectangle);
            using (var line = new Pen(Color.FromArgb(237, 244, 242), 1))
                e.Graphics.DrawLine(line, 12, Height - 1, Width - 12, Height - 1);
            Theme.FillRound(e.Graphics, new RectangleF(12, 12, 28, 28), 8, Theme.TealSoft);
            // Any record with Threats above zero gets the orange warning glyph; zero gets the
            // shield-check in the success colour.
            Glyph.Draw(e.Graphics, Record.Threats > 0 ? "warning" : "shield-check", new RectangleF(18, 18, 16, 16), Record.Threats > 0 ? Theme.Orange : Theme.Success, 1.6f);
            Theme.Text(e.Graphics, Record.StartedAt.ToString("MM-dd HH:mm"), Theme.F(8.8f, FontStyle.Bold), Theme.Ink, new RectangleF(52, 7, 84, 19), StringAlignment.Near, StringAlignment.Center);
            Theme.Text(e.Graphics, Record.StartedAt.ToString("yyyy"), Theme.F(7.5f), Theme.Faint, new RectangleF(52, 27, 84, 16), StringAlignment.Near, StringAlignment.Center);
            Theme.Text(e.Graphics, Record.Target, Theme.F(8.8f, FontStyle.Bold), Theme.Ink, new RectangleF(148, 7, 218, 19), StringAlignment.Near, StringAlignment.Center);
            Theme.Text(e.Graphics, Record.Mode, Theme.F(7.5f), Theme.Muted, new RectangleF(148, 27, 218, 16), StringAlignment.Near, StringAlignment.Center);
            // The "N0" format adds group separators for the current culture, e.g. 12345 becomes
            // "12,345" under en-US.
            Theme.Text(e.Graphics, Record.Files.ToString("N0") + " 个文件", Theme.F(8.2f), Theme.Muted, new RectangleF(378, 0, 100, Height), StringAlignment.Near, StringAlignment.Center);
            Theme.Text(e.Graphics, Theme.FormatSize(Record.Bytes), Theme.F(7.7f), Theme.Faint, new RectangleF(478, 0, 84, Height), StringAlignment.Near, StringAlignment.Center);
            Color risk = Record.Threats > 0 ? Theme.Danger : Theme.Success;
            Theme.Text(e.Graphics, Record.Threats > 0 ? Record.Threats + " 个风险" : "无风险", Theme.F(8.4f, FontStyle.Bold), risk, new RectangleF(570, 0, 88, Height), StringAlignment.Near, StringAlignment.Center);
            // Zero or negative seconds shows "不足 1 秒" (under one second); 7 shows "7 秒".
            Theme.Text(e.Graphics, Record.Seconds <= 0 ? "不足 1 秒" : Record.Seconds + " 秒", Theme.F(7.7f), Theme.Muted, new RectangleF(664, 0, 66, Height), StringAlignment.Near, StringAlignment.Center);
            // Cancelled takes precedence over Completed. A record that is neither shows "异常" in
            // danger colours. The next two lines repeat the same precedence, so the text, text
            // colour and pill fill always agree.
            string state = Record.Cancelled ? "已停止" : Record.Completed ? "已完成" : "异常";
            Color stateColor = Record.Cancelled ? Theme.Warning : Record.Completed ? Theme.Success : Theme.Danger;
            Theme.FillRound(e.Graphics, new RectangleF(742, 15, 54, 19), 9.5f, Record.Cancelled ? Theme.WarningSoft : Record.Completed ? Theme.SuccessSoft : Theme.DangerSoft);
            Theme.Text(e.Graphics, state, Theme.F(7.1f, FontStyle.Bold), stateColor, new RectangleF(742, 15, 54, 19), StringAlignment.Center, StringAlignment.Center);
        }
    }
}
