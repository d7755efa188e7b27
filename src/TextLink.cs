using System;
using System.Drawing;
using System.Windows.Forms;

namespace Welraro.UsbScanner
{
    /// <summary>
    /// Text-only link. Click comes from the standard control click, once per press. Changing Text
    /// or Enabled repaints it; a disabled link is drawn faint and gives no click.
    /// </summary>
    internal sealed class TextLink : Control
    {
        private bool _hover;
        public Color LinkColor = Theme.Teal;
        public Color HoverColor = Theme.TealDark;

        public TextLink()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent; Size = new Size(80, 24); Cursor = Cursors.Hand;
            TabStop = false;
        }

        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = false; Invalidate(); }
        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }
        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); _hover = false; Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Theme.Prepare(e.Graphics);
            // The disabled colour is the same grey ThreatRow uses for handled rows.
            Color color = !Enabled ? Color.FromArgb(183, 201, 198) : _hover ? HoverColor : LinkColor;
            Theme.Text(e.Graphics, Text, Font, color, new RectangleF(0, 0, Width, Height), StringAlignment.Near, StringAlignment.Center);
        }
    }
}
