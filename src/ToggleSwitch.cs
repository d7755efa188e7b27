/*
 * Focusable on/off switch. A left-button release inside the control, or the Space key, flips the
 * state, repaints and raises CheckedChanged. Setting Checked in code repaints only when the value
 * actually changes and never raises CheckedChanged, so an owner can set the initial state without
 * its handler running. The knob slides between the left and right ends according to the state, and
 * a faint ring is drawn while the switch has focus.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Welraro.UsbScanner
{
    internal sealed class ToggleSwitch : Control
    {
        private bool _checked, _hover;
        public event EventHandler CheckedChanged;

        public ToggleSwitch()
        {
            // Selectable together with TabStop lets the switch take focus, which OnKeyDown needs
            // to receive Space.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent; Size = new Size(46, 24); Cursor = Cursors.Hand;
            TabStop = true; AccessibleRole = AccessibleRole.CheckButton;
        }

        public bool Checked
        {
            get { return _checked; }
            set { if (_checked == value) return; _checked = value; Invalidate(); }
        }

        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = false; Invalidate(); }
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Releasing outside the bounds after pressing inside does not toggle.
            if (e.Button == MouseButtons.Left && ClientRectangle.Contains(e.Location))
            {
                _checked = !_checked; Invalidate();
                if (CheckedChanged != null) CheckedChanged(this, EventArgs.Empty);
            }
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Space)
            {
                // Handled stops Space from being processed further once the switch has toggled.
                e.Handled = true;
                _checked = !_checked; Invalidate();
                if (CheckedChanged != null) CheckedChanged(this, EventArgs.Empty);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Theme.Prepare(e.Graphics);
            // The track uses the accent colour when on; when off, it is a slightly darker grey
            // while hovered.
            Color track = _checked ? Theme.Accent : _hover ? Color.FromArgb(200, 216, 212) : Color.FromArgb(214, 228, 225);
            var outer = new RectangleF(1, 1, Width - 2, Height - 2);
            Theme.FillRound(e.Graphics, outer, outer.Height / 2, track);
            // The knob diameter is Height - 8. At the default 46×24 that is 16, with x = 4 when
            // off and 46 - 16 - 4 = 26 when on.
            float d = Height - 8;
            float x = _checked ? Width - d - 4 : 4;
            // The shadow is the same circle shifted one pixel right and down, drawn before the
            // white knob so it shows only at those edges.
            using (var shadow = new SolidBrush(Color.FromArgb(28, 20, 50, 45))) e.Graphics.FillEllipse(shadow, x + 1, 5, d, d);
            using (var white = new SolidBrush(Color.White)) e.Graphics.FillEllipse(white, x, 4, d, d);
            if (Focused) Theme.StrokeRound(e.Graphics, new RectangleF(1, 1, Width - 2, Height - 2), (Height - 2) / 2f, Color.FromArgb(85, Theme.Accent), 1);
        }
    }
}
