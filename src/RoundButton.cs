using System;
using System.Drawing;
using System.Windows.Forms;

namespace Welraro.UsbScanner
{
    /// <summary>
    /// Rounded push button. The defaults are the primary teal style. The fields are public and do
    /// not repaint by themselves; callers change them together with Text or Visible, which do.
    /// Click comes from the standard control click, once per press.
    /// </summary>
    internal sealed class RoundButton : Control
    {
        private bool _hover, _pressed;
        /// <summary>
        /// A Glyph id drawn before the text, or null for text only.
        /// </summary>
        public string IconId;
        public int Radius = 10;
        public Color NormalFill = Theme.Teal;
        public Color HoverFill = Color.FromArgb(4, 108, 105);
        public Color PressedFill = Theme.TealDark;
        public Color TextColor = Color.White;
        /// <summary>
        /// Color.Empty draws no border.
        /// </summary>
        public Color BorderColor = Color.Empty;

        public RoundButton()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent; Size = new Size(120, 38); Cursor = Cursors.Hand;
            TabStop = false;
        }

        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = false; _pressed = false; Invalidate(); }
        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if (e.Button == MouseButtons.Left) { _pressed = true; Invalidate(); } }
        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); _pressed = false; Invalidate(); }
        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }
        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); _hover = false; _pressed = false; Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Theme.Prepare(e.Graphics);
            Color fill = !Enabled ? Color.FromArgb(228, 238, 236) : _pressed ? PressedFill : _hover ? HoverFill : NormalFill;
            Color text = Enabled ? TextColor : Color.FromArgb(150, 170, 166);
            // The half-pixel inset keeps a 1 px border on whole pixels inside the client area.
            RectangleF bounds = new RectangleF(0.5f, 0.5f, Width - 1, Height - 1);
            Theme.FillRound(e.Graphics, bounds, Radius, fill);
            if (!BorderColor.IsEmpty) Theme.StrokeRound(e.Graphics, bounds, Radius, BorderColor, 1);

            if (string.IsNullOrEmpty(IconId))
            {
                Theme.Text(e.Graphics, Text, Font, text, new RectangleF(0, 0, Width, Height), StringAlignment.Center, StringAlignment.Center);
                return;
            }
            // The 16 px icon, an 8 px gap and the text are centred as one group.
            int textWidth = TextRenderer.MeasureText(Text ?? "", Font, new Size(Width, Height), TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.SingleLine).Width;
            float x = Math.Max(8, (Width - 24 - textWidth) / 2f);
            Glyph.Draw(e.Graphics, IconId, new RectangleF(x, (Height - 16) / 2f, 16, 16), text, 1.8f);
            Theme.Text(e.Graphics, Text, Font, text, new RectangleF(x + 24, 0, Width - x - 24, Height), StringAlignment.Near, StringAlignment.Center);
        }
    }
}
