using System.Drawing;
using System.Windows.Forms;

namespace Welraro.UsbScanner
{
    /// <summary>
    /// Rounded card that holds child controls. Its background is transparent, so the corners show
    /// the page or the card behind it. The fields do not repaint by themselves; callers set them
    /// before the card is shown.
    /// </summary>
    internal sealed class CardPanel : Panel
    {
        public Color FillColor = Theme.Card;
        public Color BorderColor = Theme.Border;
        public int Radius = 12;

        public CardPanel()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Theme.Prepare(e.Graphics);
            // The half-pixel inset keeps the 1 px border on whole pixels inside the client area.
            RectangleF bounds = new RectangleF(0.5f, 0.5f, Width - 1, Height - 1);
            Theme.FillRound(e.Graphics, bounds, Radius, FillColor);
            Theme.StrokeRound(e.Graphics, bounds, Radius, BorderColor, 1);
        }
    }
}
