/*
 * Dashboard tile with a tinted icon badge on the left and three stacked text lines: caption, a
 * large value and a sub-line. SetValues replaces the three texts and repaints. Changing GlyphId or
 * ToneColor directly does not repaint, so the caller must invalidate. The text column starts at x
 * 54 and is Width - 60 wide, so it scales with the tile's width.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Welraro.UsbScanner
{
    internal sealed class StatTile : Control
    {
        /// <summary>
        /// Value starts as a dash, so a tile drawn before SetValues shows a placeholder instead of
        /// empty space.
        /// </summary>
        public string Caption = "", Value = "—", Sub = "", GlyphId = "shield";
        public Color ToneColor = Theme.Teal;

        public StatTile()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent; Size = new Size(250, 74);
            TabStop = false;
        }

        public void SetValues(string caption, string value, string sub)
        {
            Caption = caption; Value = value; Sub = sub; Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Theme.Prepare(e.Graphics);
            // The badge fill is ToneColor at alpha 26 out of 255, a faint tint of the same colour
            // used for the glyph.
            Theme.FillRound(e.Graphics, new RectangleF(8, 7, 36, 36), 10, Color.FromArgb(26, ToneColor));
            Glyph.Draw(e.Graphics, GlyphId, new RectangleF(16, 15, 20, 20), ToneColor, 1.7f);
            Theme.Text(e.Graphics, Caption, Theme.F(7.8f), Theme.Muted, new RectangleF(54, 6, Width - 60, 17), StringAlignment.Near, StringAlignment.Center);
            Theme.Text(e.Graphics, Value, Theme.F(16f, FontStyle.Bold), Theme.Ink, new RectangleF(54, 21, Width - 60, 29), StringAlignment.Near, StringAlignment.Center);
            Theme.Text(e.Graphics, Sub, Theme.F(7.5f), Theme.Faint, new RectangleF(54, 49, Width - 60, 17), StringAlignment.Near, StringAlignment.Center);
        }
    }
}
