/*
 * Draws named vector icons onto a GDI+ Graphics, each defined in a 24 by 24 unit design square.
 * Draw saves the graphics state, maps the design square onto the caller's rectangle, and creates
 * one round-capped pen and one solid brush in the requested colour. A switch on the id then picks
 * the shapes, and any id it does not know gets a plain circle. The sparkle icon uses the FillStar
 * helper for its shapes. The saved state is restored at the end, so the caller's transform and
 * smoothing mode are unchanged.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Welraro.UsbScanner
{
    /// <summary>
    /// 矢量字形图标：在一个 24x24 的设计画布上绘制线条/填充图形，
    /// 绘制时整体缩放到任意尺寸。
    /// </summary>
    internal static class Glyph
    {
        /// <summary>
        /// Renders the icon for id into box. Every shape is drawn under the scale transform, so the
        /// pen width is scaled along with the geometry: width is in design units, not pixels. On a
        /// 48 by 48 box the scale is 2, so width 1.5 strokes about 3 pixels wide. A box that is not
        /// square stretches the icon unevenly, because x and y are scaled separately.
        /// </summary>
        public static void Draw(Graphics g, string id, RectangleF box, Color color, float width)
        {
            // A zero or negative size would give a zero or negative scale factor, so such boxes
            // draw nothing and leave the Graphics untouched.
            if (box.Width <= 0 || box.Height <= 0)
            {
                return;
            }

            // Restoring in the finally block undoes the smoothing mode and both transforms below
            // even if a drawing call throws. Without it, drawing several icons in a row on the
            // same Graphics would stack each offset and scale onto the last.
            GraphicsState state = g.Save();
            try
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // Translate then scale means a design point (x, y) lands at (box.X + x * box.Width
                // / 24, box.Y + y * box.Height / 24). Example: box (100, 50, 48, 48) maps the
                // design centre (12, 12) to (124, 74).
                g.TranslateTransform(box.X, box.Y);
                g.ScaleTransform(box.Width / 24f, box.Height / 24f);

                // One pen and one brush serve every icon, both in the same colour. Outlines use
                // the pen and solid parts use the brush, and both are disposed when the switch
                // ends.
                using (Pen pen = new Pen(color, width))
                using (SolidBrush brush = new SolidBrush(color))
                {
                    // Round caps and joins soften the ends of open strokes such as ticks and
                    // arrows, and the corners of outlines, which matters most at larger pen
                    // widths.
                    pen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                    pen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                    pen.LineJoin = System.Drawing.Drawing2D.LineJoin.Round;

                    // Each case works only in design coordinates. A null id reaches the default
                    // branch like any other unknown id.
                    switch (id)
                    {
                        // Outline with a point at the top (12, 2.6), straight upper sides, and two
                        // Bézier curves meeting at a point at the bottom (12, 21.6). CloseFigure
                        // joins (3.8, 5.5) back to the start, which forms the upper left edge.
                        case "shield":
                            using (GraphicsPath path = new GraphicsPath())
                            {
                                path.AddLine(12f, 2.6f, 20.2f, 5.5f);
                                path.AddLine(20.2f, 5.5f, 20.2f, 11.5f);
                                path.AddBezier(20.2f, 11.5f, 20.2f, 16.7f, 16.4f, 19.9f, 12f, 21.6f);
                                path.AddBezier(12f, 21.6f, 7.6f, 19.9f, 3.8f, 16.7f, 3.8f, 11.5f);
                                path.AddLine(3.8f, 11.5f, 3.8f, 5.5f);
                                path.CloseFigure();
                                g.DrawPath(pen, path);
                            }
                            break;
                        // Same outline as the shield case, then a two-segment tick whose corner is
                        // at (11, 14.8).
                        case "shield-check":
                            using (GraphicsPath path = new GraphicsPath())
                            {
                                path.AddLine(12f, 2.6f, 20.2f, 5.5f);
                                path.AddLine(20.2f, 5.5f, 20.2f, 11.5f);
                                path.AddBezier(20.2f, 11.5f, 20.2f, 16.7f, 16.4f, 19.9f, 12f, 21.6f);
                                path.AddBezier(12f, 21.6f, 7.6f, 19.9f, 3.8f, 16.7f, 3.8f, 11.5f);
                                path.AddLine(3.8f, 11.5f, 3.8f, 5.5f);
                                path.CloseFigure();
                                g.DrawPath(pen, path);
                            }
                            g.DrawLine(pen, 8.2f, 12.1f, 11f, 14.8f);
                            g.DrawLine(pen, 11f, 14.8f, 15.9f, 9.4f);
                            break;
                        // Open circle of radius 7 centred at (11, 11). GDI+ measures angles
                        // clockwise from the positive x axis with y growing downwards, so starting
                        // at 130 degrees and sweeping 280 leaves an 80 degree gap between 50 and
                        // 130 degrees, at the bottom. The corner formed by lines meeting at (16.8,
                        // 8) and the three short vertical bars are drawn separately.
                        case "scan":
                            using (GraphicsPath path = new GraphicsPath())
                            {
                                path.AddArc(4f, 4f, 14f, 14f, 130f, 280f);
                                g.DrawPath(pen, path);
                            }
                            g.DrawLine(pen, 16.8f, 2.8f, 16.8f, 8f);
                            g.DrawLine(pen, 16.8f, 8f, 11.6f, 8f);
                            g.DrawLine(pen, 9.5f, 9.5f, 9.5f, 14.5f);
                            g.DrawLine(pen, 12f, 9.5f, 12f, 14.5f);
                            g.DrawLine(pen, 14.5f, 9.5f, 14.5f, 14.5f);
                            break;
                        // Trident shape: a vertical trunk, a filled triangle with its apex at (12,
                        // 2.8), a left branch ending in a circle, a right branch ending in a
                        // filled square, and a filled dot at the foot of the trunk.
                        case "usb":
                            g.DrawLine(pen, 12f, 16.8f, 12f, 6.2f);
                            using (GraphicsPath path = new GraphicsPath())
                            {
                                path.AddLine(12f, 2.8f, 15.2f, 6.5f);
                                path.AddLine(15.2f, 6.5f, 8.8f, 6.5f);
                                path.CloseFigure();
                                g.FillPath(brush, path);
                            }
                            g.DrawLine(pen, 12f, 12.2f, 8.1f, 9.7f);
                            g.DrawLine(pen, 8.1f, 9.7f, 8.1f, 8.1f);
                            g.DrawEllipse(pen, 6.6f, 4.9f, 3f, 3f);
                            g.DrawLine(pen, 12f, 14.2f, 16f, 11.6f);
                            g.DrawLine(pen, 16f, 11.6f, 16f, 10.3f);
                            g.FillRectangle(brush, 14.6f, 7.2f, 3.4f, 3.4f);
                            g.FillEllipse(brush, 10.8f, 15.3f, 2.4f, 2.4f);
                            break;
                        // Rounded body built by Theme.Round; the path it returns is disposed by
                        // this using block. A divider at y 14.2, a filled dot below it and a short
                        // line near the top are drawn over the body.
                        case "drive":
                            using (GraphicsPath path = Theme.Round(new RectangleF(2.8f, 5.4f, 18.4f, 13.2f), 2.8f))
                            {
                                g.DrawPath(pen, path);
                            }
                            g.DrawLine(pen, 2.8f, 14.2f, 21.2f, 14.2f);
                            g.FillEllipse(brush, 16.2f, 15.7f, 2.2f, 2.2f);
                            g.DrawLine(pen, 6.2f, 9.3f, 12.6f, 9.3f);
                            break;
                        // Closed outline with a tab at the upper left, where the top edge steps
                        // down from y 6.3 to 8.8 between x 9.1 and 11.2.
                        case "folder":
                            using (GraphicsPath path = new GraphicsPath())
                            {
                                path.AddLine(3.2f, 6.3f, 9.1f, 6.3f);
                                path.AddLine(9.1f, 6.3f, 11.2f, 8.8f);
                                path.AddLine(11.2f, 8.8f, 20.8f, 8.8f);
                                path.AddLine(20.8f, 8.8f, 20.8f, 19.2f);
                                path.AddLine(20.8f, 19.2f, 3.2f, 19.2f);
                                path.CloseFigure();
                                g.DrawPath(pen, path);
                            }
                            break;
                        // Rounded square with an X whose strokes cross at its centre (12, 12).
                        case "quarantine":
                            using (GraphicsPath path = Theme.Round(new RectangleF(3.2f, 3.2f, 17.6f, 17.6f), 3.2f))
                            {
                                g.DrawPath(pen, path);
                            }
                            g.DrawLine(pen, 8.2f, 8.2f, 15.8f, 15.8f);
                            g.DrawLine(pen, 15.8f, 8.2f, 8.2f, 15.8f);
                            break;
                        // Circle of radius 8.8 with two hands meeting at (12, 12.2): one goes
                        // straight up and one goes down to the right.
                        case "history":
                            g.DrawEllipse(pen, 3.2f, 3.2f, 17.6f, 17.6f);
                            g.DrawLine(pen, 12f, 7.2f, 12f, 12.2f);
                            g.DrawLine(pen, 12f, 12.2f, 15.8f, 14.4f);
                            break;
                        // Circle with a filled dot above a vertical stroke.
                        case "info":
                            g.DrawEllipse(pen, 3.2f, 3.2f, 17.6f, 17.6f);
                            g.FillEllipse(brush, 11.1f, 7.1f, 1.8f, 1.8f);
                            g.DrawLine(pen, 12f, 10.8f, 12f, 16.6f);
                            break;
                        // Arc of radius 8 centred at (12, 12) running clockwise from 35 to 320
                        // degrees, which leaves a gap on the right. The filled right triangle with
                        // its corner at (17.4, 8.2) sits at the upper end of that gap.
                        case "refresh":
                            g.DrawArc(pen, 4f, 4f, 16f, 16f, 35f, 285f);
                            using (GraphicsPath arrowHead = new GraphicsPath())
                            {
                                arrowHead.AddLine(17.4f, 2.2f, 17.4f, 8.2f);
                                arrowHead.AddLine(17.4f, 8.2f, 11.7f, 8.2f);
                                arrowHead.CloseFigure();
                                g.FillPath(brush, arrowHead);
                            }
                            break;
                        // Lens circle centred near (9.9, 9.9), with the handle starting just
                        // outside its lower right edge and running to (20.4, 20.4).
                        case "search":
                            g.DrawEllipse(pen, 3.8f, 3.8f, 12.2f, 12.2f);
                            g.DrawLine(pen, 15f, 15f, 20.4f, 20.4f);
                            break;
                        // Two-segment tick whose lowest point is at (9.5, 17.8).
                        case "check":
                            g.DrawLine(pen, 4f, 12.4f, 9.5f, 17.8f);
                            g.DrawLine(pen, 9.5f, 17.8f, 20f, 6.2f);
                            break;
                        // Two diagonals crossing at the centre, spanning 6 to 18 on both axes.
                        case "close":
                            g.DrawLine(pen, 6f, 6f, 18f, 18f);
                            g.DrawLine(pen, 18f, 6f, 6f, 18f);
                            break;
                        // Single horizontal stroke at mid-height.
                        case "minimize":
                            g.DrawLine(pen, 5.6f, 12f, 18.4f, 12f);
                            break;
                        // Closed triangle with a vertical stroke and a filled dot inside it.
                        case "warning":
                            using (GraphicsPath path = new GraphicsPath())
                            {
                                path.AddLine(12f, 3f, 21.4f, 19.8f);
                                path.AddLine(21.4f, 19.8f, 2.6f, 19.8f);
                                path.CloseFigure();
                                g.DrawPath(pen, path);
                            }
                            g.DrawLine(pen, 12f, 9f, 12f, 13.6f);
                            g.FillEllipse(brush, 11.1f, 16.1f, 1.8f, 1.8f);
                            break;
                        // Lid line, a handle drawn as three segments above it, a rounded body
                        // whose top edge sits on the lid line, and two inner vertical strokes.
                        case "trash":
                            g.DrawLine(pen, 4.6f, 6.8f, 19.4f, 6.8f);
                            g.DrawLine(pen, 9.6f, 6.8f, 9.6f, 4.2f);
                            g.DrawLine(pen, 9.6f, 4.2f, 14.4f, 4.2f);
                            g.DrawLine(pen, 14.4f, 4.2f, 14.4f, 6.8f);
                            using (GraphicsPath path = Theme.Round(new RectangleF(6.2f, 6.8f, 11.6f, 13.6f), 2.2f))
                            {
                                g.DrawPath(pen, path);
                            }
                            g.DrawLine(pen, 10f, 10.3f, 10f, 16.8f);
                            g.DrawLine(pen, 14f, 10.3f, 14f, 16.8f);
                            break;
                        // Arc of radius 8.3 running clockwise from 145 degrees for 300 degrees, so
                        // it ends at 85 degrees. A filled right triangle with its corner at (4.2,
                        // 8.4) sits at the upper left.
                        case "restore":
                            g.DrawArc(pen, 3.6f, 4.2f, 16.6f, 16.6f, 145f, 300f);
                            using (GraphicsPath arrowHead2 = new GraphicsPath())
                            {
                                arrowHead2.AddLine(4.2f, 2.6f, 4.2f, 8.4f);
                                arrowHead2.AddLine(4.2f, 8.4f, 9.9f, 8.4f);
                                arrowHead2.CloseFigure();
                                g.FillPath(brush, arrowHead2);
                            }
                            break;
                        // Arrow pointing down into an open tray. The shaft runs from y 3.4 to 14,
                        // the two head lines meet at (12, 14.1), and the tray is three segments
                        // along the bottom.
                        case "export":
                            g.DrawLine(pen, 12f, 3.4f, 12f, 14f);
                            g.DrawLine(pen, 7.8f, 9.9f, 12f, 14.1f);
                            g.DrawLine(pen, 16.2f, 9.9f, 12f, 14.1f);
                            g.DrawLine(pen, 4.4f, 16.6f, 4.4f, 19.6f);
                            g.DrawLine(pen, 4.4f, 19.6f, 19.6f, 19.6f);
                            g.DrawLine(pen, 19.6f, 19.6f, 19.6f, 16.6f);
                            break;
                        // Filled triangle pointing right, with its tip at (18.2, 12).
                        case "play":
                            using (GraphicsPath path = new GraphicsPath())
                            {
                                path.AddLine(8.2f, 5.2f, 18.2f, 12f);
                                path.AddLine(18.2f, 12f, 8.2f, 18.8f);
                                path.CloseFigure();
                                g.FillPath(brush, path);
                            }
                            break;
                        // Filled rounded square, 11.6 units wide and centred on the canvas.
                        case "stop":
                            using (GraphicsPath path = Theme.Round(new RectangleF(6.2f, 6.2f, 11.6f, 11.6f), 1.8f))
                            {
                                g.FillPath(brush, path);
                            }
                            break;
                        // Cylinder: a full ellipse for the top, two side lines, and two half
                        // ellipses for the bottom rim and a middle band. The range 0 to 180
                        // degrees clockwise is the lower half here, because y grows downwards.
                        case "database":
                            g.DrawEllipse(pen, 4f, 3.2f, 16f, 4.2f);
                            g.DrawLine(pen, 4f, 5.2f, 4f, 18.6f);
                            g.DrawLine(pen, 20f, 5.2f, 20f, 18.6f);
                            g.DrawArc(pen, 4f, 16.6f, 16f, 4.2f, 0f, 180f);
                            g.DrawArc(pen, 4f, 11.9f, 16f, 4.2f, 0f, 180f);
                            break;
                        // Rounded body below y 10.2 with a filled dot in it. Above it is the upper
                        // half of a 9.2 unit circle, drawn from 180 to 360 degrees, as the
                        // shackle.
                        case "lock":
                            using (GraphicsPath path = Theme.Round(new RectangleF(4.6f, 10.2f, 14.8f, 10.6f), 2.4f))
                            {
                                g.DrawPath(pen, path);
                            }
                            g.DrawArc(pen, 7.4f, 3.8f, 9.2f, 9.2f, 180f, 180f);
                            g.FillEllipse(brush, 11.1f, 14.2f, 1.8f, 1.8f);
                            break;
                        // Page with a cut corner: the outline runs along the top to (13.4, 2.8),
                        // diagonally to (18.6, 8), then down. The two lines after it draw the
                        // folded flap.
                        case "file":
                            using (GraphicsPath path = new GraphicsPath())
                            {
                                path.AddLine(5.2f, 2.8f, 13.4f, 2.8f);
                                path.AddLine(13.4f, 2.8f, 18.6f, 8f);
                                path.AddLine(18.6f, 8f, 18.6f, 21.2f);
                                path.AddLine(18.6f, 21.2f, 5.2f, 21.2f);
                                path.CloseFigure();
                                g.DrawPath(pen, path);
                            }
                            g.DrawLine(pen, 13.2f, 2.8f, 13.2f, 8.2f);
                            g.DrawLine(pen, 13.2f, 8.2f, 18.6f, 8.2f);
                            break;
                        // Circle of radius 8.4 with hands meeting exactly at the centre (12, 12).
                        case "clock":
                            g.DrawEllipse(pen, 3.6f, 3.6f, 16.8f, 16.8f);
                            g.DrawLine(pen, 12f, 7.4f, 12f, 12f);
                            g.DrawLine(pen, 12f, 12f, 15.2f, 14f);
                            break;
                        // Shaft ending at x 19.2 and two head strokes meeting at (19.4, 12).
                        case "arrow":
                            g.DrawLine(pen, 4f, 12f, 19.2f, 12f);
                            g.DrawLine(pen, 14.2f, 6.8f, 19.4f, 12f);
                            g.DrawLine(pen, 19.4f, 12f, 14.2f, 17.2f);
                            break;
                        // Rounded body with a zipper drawn down its middle, followed by a pull-tab
                        // rectangle.
                        case "zip":
                            using (GraphicsPath path = Theme.Round(new RectangleF(5f, 3f, 14f, 18f), 2.2f))
                            {
                                g.DrawPath(pen, path);
                            }
                            // Five teeth at y 6.2, 8.6, 11.0, 13.4 and 15.8 alternate. Even i
                            // draws a short line; odd i fills a small bar starting 0.4 above y.
                            // The last tooth sits just above the pull-tab rectangle at y 16.5.
                            for (int i = 0; i < 5; i++)
                            {
                                float y = 6.2f + i * 2.4f;
                                if (i % 2 == 0)
                                {
                                    g.DrawLine(pen, 10.8f, y, 13.2f, y);
                                }
                                else
                                {
                                    g.FillRectangle(brush, 10.6f, y - 0.4f, 2.8f, 1.5f);
                                }
                            }
                            g.DrawRectangle(pen, 10.2f, 16.5f, 3.6f, 2.5f);
                            break;
                        // Two four-pointed stars, a large one near the centre and a small one at
                        // the lower right. In each, the inner radius is well under half the outer
                        // radius, which gives thin points.
                        case "sparkle":
                            FillStar(g, brush, 11.8f, 10.8f, 8.8f, 3.3f);
                            FillStar(g, brush, 19.2f, 18.8f, 3.8f, 1.4f);
                            break;
                        // Filled circle of diameter 8 in the middle of the design square.
                        case "dot":
                            g.FillEllipse(brush, 8f, 8f, 8f, 8f);
                            break;
                        // Fallback for unknown or null ids: a plain circle, so a misspelled id
                        // still draws something visible instead of nothing.
                        default:
                            g.DrawEllipse(pen, 4f, 4f, 16f, 16f);
                            break;
                    }
                }
            }
            finally
            {
                g.Restore(state);
            }
        }

        /// <summary>
        /// Fills an eight-vertex polygon that alternates outer and inner radii around (cx, cy),
        /// which gives a four-pointed star. Vertices are 45 degrees apart starting at 90 degrees.
        /// The sine term is subtracted because screen y grows downwards, so i = 0 is the top tip.
        /// Example for the large sparkle (11.8, 10.8, outer 8.8, inner 3.3): i = 0 gives (11.8,
        /// 2.0), i = 1 about (9.47, 8.47), and i = 2 gives (3.0, 10.8).
        /// </summary>
        private static void FillStar(Graphics g, Brush brush, float cx, float cy, float outer, float inner)
        {
            PointF[] points = new PointF[8];
            for (int i = 0; i < 8; i++)
            {
                double angle = Math.PI / 2 + i * Math.PI / 4;
                float r = i % 2 == 0 ? outer : inner;
                points[i] = new PointF(
                    (float)(cx + Math.Cos(angle) * r),
                    (float)(cy - Math.Sin(angle) * r));
            }
            g.FillPolygon(brush, points);
        }
    }
}
