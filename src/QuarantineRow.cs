/*
 * Draws one QuarantineEntry as a 58-pixel row with two text actions, restore and delete.
 * OnMouseMove maps the pointer's x to a hot zone, which sets the cursor and the action label
 * colours. OnMouseUp with the left button in the same x ranges raises RestoreRequested or
 * DeleteRequested with the row as sender, so handlers reach the entry through the sender's Entry
 * field. The row never changes the entry itself.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Welraro.UsbScanner
{
    internal sealed class QuarantineRow : Control
    {
        private bool _hover;
        /// <summary>
        /// 0 means no action is hovered, 1 the restore label (x 766–806), 2 the delete label (x
        /// 814–846).
        /// </summary>
        private int _hot;
        public QuarantineEntry Entry;
        public event EventHandler RestoreRequested;
        public event EventHandler DeleteRequested;

        public QuarantineRow()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent; Height = 58; Cursor = Cursors.Default;
            TabStop = false;
        }

        public void Bind(QuarantineEntry entry)
        {
            Entry = entry;
            Invalidate();
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            _hover = true;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            _hover = false;
            // Clearing the hot zone and cursor here resets the label colours when the pointer
            // leaves directly from a label.
            _hot = 0;
            Cursor = Cursors.Default;
            Invalidate();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int hot = 0;
            // Only X is tested, so each zone spans the full row height. Points from 807 to 813
            // belong to neither zone.
            if (e.X >= 766 && e.X <= 806) hot = 1;
            else if (e.X >= 814 && e.X <= 846) hot = 2;
            // The row repaints only when the zone changes, not on every mouse move.
            if (hot != _hot) { _hot = hot; Cursor = hot == 0 ? Cursors.Default : Cursors.Hand; Invalidate(); }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Right and middle releases are ignored, and a left release outside both zones does
            // nothing.
            if (e.Button != MouseButtons.Left) return;
            // The zone is chosen from the position at release, not at press.
            if (e.X >= 766 && e.X <= 806)
            {
                if (RestoreRequested != null) RestoreRequested(this, EventArgs.Empty);
            }
            else if (e.X >= 814 && e.X <= 846)
            {
                if (DeleteRequested != null) DeleteRequested(this, EventArgs.Empty);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // With no entry bound, the row draws nothing.
            if (Entry == null) return;
            Theme.Prepare(e.Graphics);
            if (_hover) using (var hover = new SolidBrush(Theme.RowHover)) e.Graphics.FillRectangle(hover, ClientRectangle);
            using (var line = new Pen(Color.FromArgb(237, 244, 242), 1))
                e.Graphics.DrawLine(line, 12, Height - 1, Width - 12, Height - 1);

            Theme.FillRound(e.Graphics, new RectangleF(12, 13, 30, 30), 8, Theme.TealSoft);
            Glyph.Draw(e.Graphics, "quarantine", new RectangleF(18, 19, 18, 18), Theme.Teal, 1.7f);
            // The title is only the last path segment, e.g. "E:\docs\a.exe" gives "a.exe". The
            // full path is drawn on the line below.
            Theme.Text(e.Graphics, Path.GetFileName(Entry.OriginalPath), Theme.F(9.2f, FontStyle.Bold), Theme.Ink, new RectangleF(52, 8, 350, 19), StringAlignment.Near, StringAlignment.Center);
            Theme.Text(e.Graphics, Entry.OriginalPath, Theme.F(7.7f), Theme.Muted, new RectangleF(52, 28, 360, 17), StringAlignment.Near, StringAlignment.Center);
            Theme.Text(e.Graphics, DetectionText.Friendly(Entry.ThreatName), Theme.F(8.2f, FontStyle.Bold), Theme.TealDark, new RectangleF(426, 8, 180, 19), StringAlignment.Near, StringAlignment.Center);
            // The text tone, pill fill and pill label all come from Entry.Risk, so the three
            // always match.
            Color tone = Theme.RiskColor(Entry.Risk);
            Theme.FillRound(e.Graphics, new RectangleF(426, 30, 46, 17), 8.5f, Theme.RiskSoft(Entry.Risk));
            Theme.Text(e.Graphics, Theme.RiskText(Entry.Risk), Theme.F(7.4f, FontStyle.Bold), tone, new RectangleF(426, 30, 46, 17), StringAlignment.Center, StringAlignment.Center);
            Theme.Text(e.Graphics, Entry.QuarantinedAt.ToString("yyyy-MM-dd HH:mm"), Theme.F(7.7f), Theme.Muted, new RectangleF(615, 0, 96, Height), StringAlignment.Near, StringAlignment.Center);
            Theme.Text(e.Graphics, Theme.FormatSize(Entry.Size), Theme.F(7.7f), Theme.Muted, new RectangleF(708, 0, 58, Height), StringAlignment.Near, StringAlignment.Center);
            // The restore label darkens when _hot is 1; the delete label turns to the danger
            // colour when _hot is 2.
            Theme.Text(e.Graphics, "还原", Theme.F(8.2f, FontStyle.Bold), _hot == 1 ? Theme.TealDark : Theme.Teal, new RectangleF(766, 0, 42, Height), StringAlignment.Near, StringAlignment.Center);
            Theme.Text(e.Graphics, "删除", Theme.F(8f), _hot == 2 ? Theme.Danger : Theme.Faint, new RectangleF(814, 0, 34, Height), StringAlignment.Near, StringAlignment.Center);
        }
    }
}
