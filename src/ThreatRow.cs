/*
 * Draws one Threat as a 54-pixel result row with a checkbox and a details link. A left click on
 * the checkbox area flips Threat.Selected, but only while the threat's Action is Pending, and then
 * raises CheckedChanged. Every other left click on the row raises OpenDetail. The row writes
 * Selected straight into the bound Threat, so an owner reads the selection from the Threat
 * objects, not from the rows. Threats that are no longer pending are drawn in muted colours with a
 * greyed tick.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Welraro.UsbScanner
{
    internal sealed class ThreatRow : Control
    {
        /// <summary>
        /// _linkHover is true while the pointer's x is within the details link range 786–848; only
        /// X is tested.
        /// </summary>
        private bool _hover, _linkHover;
        public Threat Threat;
        public event EventHandler CheckedChanged;
        public event EventHandler OpenDetail;

        public ThreatRow()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // The hand cursor covers the whole row because a click anywhere outside the checkbox
            // opens the details.
            BackColor = Color.Transparent; Height = 54; Cursor = Cursors.Hand; TabStop = false;
        }

        public void Bind(Threat threat)
        {
            Threat = threat;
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
            _hover = false; _linkHover = false;
            Invalidate();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            bool link = e.X >= 786 && e.X <= 848;
            // The row repaints only when the pointer crosses the link boundary.
            if (link != _linkHover) { _linkHover = link; Invalidate(); }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Non-left releases, and releases with no threat bound, are ignored.
            if (e.Button != MouseButtons.Left || Threat == null) return;
            // The hit box, x 10–31 and y 20–42, is slightly larger than the painted 15-pixel box
            // at 13,19, so clicks just outside its edge still count.
            if (e.X >= 10 && e.X <= 31 && e.Y >= 20 && e.Y <= 42)
            {
                if (Threat.Action == ThreatAction.Pending)
                {
                    Threat.Selected = !Threat.Selected;
                    Invalidate();
                    if (CheckedChanged != null) CheckedChanged(this, EventArgs.Empty);
                }
                // A click in the checkbox area never opens the details, even when the threat is
                // not pending and the click changes nothing.
                return;
            }
            // Clicks on the details link and on the rest of the row both go through this same
            // event.
            if (OpenDetail != null) OpenDetail(this, EventArgs.Empty);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (Threat == null) return;
            Theme.Prepare(e.Graphics);
            if (_hover) using (var hover = new SolidBrush(Theme.RowHover)) e.Graphics.FillRectangle(hover, ClientRectangle);
            using (var line = new Pen(Color.FromArgb(233, 242, 240), 1))
                e.Graphics.DrawLine(line, 12, Height - 1, Width - 12, Height - 1);

            bool pending = Threat.Action == ThreatAction.Pending;
            var checkRect = new RectangleF(13, 19, 15, 15);
            // The filled check appears only for a Pending threat. A threat that is Selected but
            // already handled falls to the grey branch.
            if (Threat.Selected && pending)
            {
                Theme.FillRound(e.Graphics, checkRect, 4, Theme.Accent);
                Glyph.Draw(e.Graphics, "check", new RectangleF(15.4f, 21.4f, 10, 10), Color.White, 2.2f);
            }
            else
            {
                var borderColor = pending ? Theme.BorderStrong : Color.FromArgb(226, 236, 234);
                using (var path = Theme.Round(checkRect, 4))
                using (var pen = new Pen(borderColor, 1.2f))
                    e.Graphics.DrawPath(pen, path);
                // Handled threats show a faint tick inside a light grey border, so the box reads
                // as done rather than unchecked.
                if (!pending) Glyph.Draw(e.Graphics, "check", new RectangleF(15.8f, 21.8f, 9.2f, 9.2f), Color.FromArgb(183, 201, 198), 1.8f);
            }

            Theme.FillRound(e.Graphics, new RectangleF(34, 17, 19, 19), 5, Theme.RiskSoft(Threat.Risk));
            Glyph.Draw(e.Graphics, "file", new RectangleF(38, 21, 11, 11), Theme.RiskColor(Threat.Risk), 1.4f);
            Color name = pending ? Theme.Ink : Theme.Faint, sub = pending ? Theme.Muted : Color.FromArgb(139, 157, 154);
            Theme.Text(e.Graphics, Threat.FileName, Theme.F(9.9f, FontStyle.Bold), name, new RectangleF(60, 5, 370, 23), StringAlignment.Near, StringAlignment.Center);
            // An empty RelativePath falls back to FileName.
            string source = string.IsNullOrEmpty(Threat.RelativePath) ? Threat.FileName : Threat.RelativePath;
            // When the source equals FileName, ignoring case, the file sits at the scan root. It
            // then shows "根目录 · " followed by SourceLabel, or "扫描对象" if that is empty. For
            // example, RelativePath "a.exe" with FileName "A.EXE" takes this branch.
            if (string.Equals(source, Threat.FileName, StringComparison.OrdinalIgnoreCase)) source = "根目录 · " + (string.IsNullOrEmpty(Threat.SourceLabel) ? "扫描对象" : Threat.SourceLabel);
            Theme.Text(e.Graphics, source, Theme.F(8.6f), sub, new RectangleF(60, 28, 376, 19), StringAlignment.Near, StringAlignment.Center);
            Theme.Text(e.Graphics, Threat.FriendlyName, Theme.F(9.6f, FontStyle.Bold), pending ? Theme.TealDark : Theme.Muted, new RectangleF(442, 5, 188, 23), StringAlignment.Near, StringAlignment.Center);
            string cat = string.IsNullOrEmpty(Threat.Category) ? "本地规则" : Threat.Category;
            // Counts only the detections beyond the first: three detections append " · 另有 2 项".
            if (Threat.Detections.Count > 1) cat += " · 另有 " + (Threat.Detections.Count - 1) + " 项";
            Theme.Text(e.Graphics, cat, Theme.F(8.5f), Theme.Muted, new RectangleF(442, 28, 188, 19), StringAlignment.Near, StringAlignment.Center);

            Color tone = Theme.RiskColor(Threat.Risk), bg = Theme.RiskSoft(Threat.Risk);
            var pill = new RectangleF(642, 17, 54, 22);
            Theme.FillRound(e.Graphics, pill, 11, bg);
            Theme.Text(e.Graphics, Threat.RiskText, Theme.F(8.7f, FontStyle.Bold), tone, pill, StringAlignment.Center, StringAlignment.Center);
            // Quarantined is shown in the success colour, Failed in danger, Ignored in faint, and
            // every other action in muted.
            Color stateColor = Theme.Muted;
            if (Threat.Action == ThreatAction.Quarantined) stateColor = Theme.Success;
            else if (Threat.Action == ThreatAction.Failed) stateColor = Theme.Danger;
            else if (Threat.Action == ThreatAction.Ignored) stateColor = Theme.Faint;
            Theme.Text(e.Graphics, Threat.StateText, Theme.F(8.8f, FontStyle.Bold), stateColor, new RectangleF(708, 0, 64, Height), StringAlignment.Near, StringAlignment.Center);
            Theme.Text(e.Graphics, "详情  ›", Theme.F(8.8f, FontStyle.Bold), _linkHover ? Theme.TealDark : Theme.Teal, new RectangleF(786, 0, 58, Height), StringAlignment.Near, StringAlignment.Center);
        }
    }
}
