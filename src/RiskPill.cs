/*
 * Rounded badge control that shows a RiskLevel's label and colours. Setting Risk repaints at once.
 * The pill fills the whole control with corner radius Height / 2, so the default 54×22 gets radius
 * 11, a full capsule.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Welraro.UsbScanner
{
    internal sealed class RiskPill : Control
    {
        private RiskLevel _risk;
        public RiskLevel Risk { get { return _risk; } set { _risk = value; Invalidate(); } }

        public RiskPill()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent; Size = new Size(54, 22);
            TabStop = false;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Theme.Prepare(e.Graphics);
            var r = new RectangleF(0, 0, Width, Height);
            // The radius is computed from the current Height at each paint, so the capsule shape
            // holds after a resize.
            Theme.FillRound(e.Graphics, r, Height / 2f, Theme.RiskSoft(_risk));
            Theme.Text(e.Graphics, Theme.RiskText(_risk), Theme.F(8f, FontStyle.Bold), Theme.RiskColor(_risk), r, StringAlignment.Center, StringAlignment.Center);
        }
    }
}
