/*
 * Shared drawing helpers for a WinForms UI. They provide a fixed color palette, one UI font family
 * resolved on first use, a dictionary cache of Font objects keyed by size and style,
 * rounded-rectangle paths with fill and stroke wrappers, and single-line and wrapped text drawn
 * through TextRenderer. They also turn byte counts, durations, Windows versions and risk levels
 * into Chinese display text and colors. Res caches embedded-resource images by name and draws the
 * logo clipped to the same rounded shape that Theme builds. Cached fonts and images are shared by
 * every caller, and nothing here disposes them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace Welraro.UsbScanner
{
    internal static class Theme
    {
        /// <summary>
        /// Opaque RGB palette; each "Soft" color is the pale background paired with its stronger
        /// color, the same pairing RiskColor and RiskSoft use.
        /// </summary>
        public static readonly Color Bg = Color.FromArgb(244, 249, 248);
        public static readonly Color BgDeep = Color.FromArgb(235, 245, 243);
        public static readonly Color Sidebar = Color.FromArgb(5, 60, 59);
        public static readonly Color SidebarDeep = Color.FromArgb(4, 49, 48);
        public static readonly Color SidebarHover = Color.FromArgb(12, 77, 75);
        public static readonly Color SidebarSelected = Color.FromArgb(17, 91, 88);
        public static readonly Color HeaderTop = Color.FromArgb(7, 91, 89);
        public static readonly Color HeaderBottom = Color.FromArgb(2, 57, 56);
        public static readonly Color White = Color.White;
        public static readonly Color Card = Color.White;
        public static readonly Color CardAlt = Color.FromArgb(249, 252, 251);
        public static readonly Color CardSoft = Color.FromArgb(242, 249, 247);
        public static readonly Color Border = Color.FromArgb(222, 236, 233);
        public static readonly Color BorderStrong = Color.FromArgb(198, 220, 216);
        public static readonly Color Ink = Color.FromArgb(19, 43, 42);
        public static readonly Color Muted = Color.FromArgb(61, 88, 85);
        public static readonly Color Faint = Color.FromArgb(102, 126, 122);
        public static readonly Color Teal = Color.FromArgb(1, 86, 86);
        public static readonly Color TealDark = Color.FromArgb(1, 62, 62);
        public static readonly Color TealDeep = Color.FromArgb(1, 43, 43);
        public static readonly Color Accent = Color.FromArgb(13, 145, 135);
        public static readonly Color AccentLight = Color.FromArgb(48, 181, 169);
        public static readonly Color Mint = Color.FromArgb(146, 226, 216);
        public static readonly Color TealSoft = Color.FromArgb(228, 244, 241);
        public static readonly Color TealSoft2 = Color.FromArgb(208, 236, 231);
        public static readonly Color RowHover = Color.FromArgb(245, 251, 250);
        public static readonly Color Success = Color.FromArgb(20, 132, 91);
        public static readonly Color SuccessSoft = Color.FromArgb(229, 247, 239);
        public static readonly Color Warning = Color.FromArgb(173, 108, 17);
        public static readonly Color WarningSoft = Color.FromArgb(255, 247, 226);
        public static readonly Color Orange = Color.FromArgb(216, 125, 34);
        public static readonly Color Danger = Color.FromArgb(190, 53, 57);
        public static readonly Color DangerHover = Color.FromArgb(207, 72, 74);
        public static readonly Color DangerSoft = Color.FromArgb(253, 236, 236);
        public static readonly Color Blue = Color.FromArgb(53, 115, 180);
        public static readonly Color BlueSoft = Color.FromArgb(232, 241, 252);
        public static readonly Color Purple = Color.FromArgb(112, 78, 168);
        public static readonly Color Slate = Color.FromArgb(89, 112, 118);

        /// <summary>
        /// Null until FontFamilyName is first read, then holds the resolved family name for the
        /// rest of the process.
        /// </summary>
        private static string _fontFamily;
        /// <summary>
        /// Keyed by size with up to two decimals plus the style's integer value, so sizes that
        /// differ only past the second decimal share one Font.
        /// </summary>
        private static readonly Dictionary<string, Font> FontCache = new Dictionary<string, Font>();
        /// <summary>
        /// Created on first read of Mono and reused afterwards.
        /// </summary>
        private static Font _mono;

        public static string FontFamilyName
        {
            get
            {
                if (_fontFamily == null)
                {
                    _fontFamily = ResolveFontFamily();
                }
                return _fontFamily;
            }
        }

        public static Font F(float size)
        {
            return F(size, FontStyle.Regular);
        }

        public static Font F(float size, FontStyle style)
        {
            // Example: F(9.2f, FontStyle.Bold) gives key "9.2|1", and Bold|Italic would give
            // "9.2|3".
            string key = size.ToString("0.##") + "|" + ((int)style);
            Font existing;
            // The same instance goes back to every caller, so callers must not dispose it or later
            // users of that key would get a disposed font.
            if (FontCache.TryGetValue(key, out existing)) return existing;

            // Point units keep sizes typographic rather than pixel-based, so on-screen size
            // follows the display DPI.
            Font font = new Font(FontFamilyName, size, style, GraphicsUnit.Point);
            FontCache[key] = font;
            return font;
        }

        /// <summary>
        /// Named text styles; every read goes through the cache, so repeated reads return the same
        /// Font instance.
        /// </summary>
        public static Font H1 { get { return F(21.0f, FontStyle.Bold); } }
        public static Font H2 { get { return F(12.5f, FontStyle.Bold); } }
        public static Font H3 { get { return F(10.2f, FontStyle.Bold); } }
        public static Font Body { get { return F(9.2f); } }
        public static Font BodyBold { get { return F(9.2f, FontStyle.Bold); } }
        public static Font Small { get { return F(8.4f); } }
        public static Font SmallBold { get { return F(8.4f, FontStyle.Bold); } }
        public static Font Tiny { get { return F(7.8f); } }
        public static Font TinyBold { get { return F(7.8f, FontStyle.Bold); } }
        public static Font Mono
        {
            get
            {
                // Falls back to the regular 8pt UI font only if constructing Consolas throws.
                if (_mono == null)
                {
                    try { _mono = new Font("Consolas", 8.0f, FontStyle.Regular, GraphicsUnit.Point); }
                    catch { _mono = F(8.0f); }
                }
                return _mono;
            }
        }

        /// <summary>
        /// GDI+ substitutes a default family for an unknown name instead of failing, so each
        /// candidate is probed and kept only if the created font really reports that family name.
        /// </summary>
        private static string ResolveFontFamily()
        {
            // Tried in order; the first installed name wins, so the YaHei faces take priority when
            // present.
            string[] preferred = new string[] { "Microsoft YaHei UI", "Microsoft YaHei", "Segoe UI", "Tahoma", "Microsoft Sans Serif" };
            for (int i = 0; i < preferred.Length; i++)
            {
                try
                {
                    // The probe font is disposed right after the check, and any exception just
                    // moves on to the next candidate.
                    using (Font probe = new Font(preferred[i], 9.0f))
                    {
                        if (string.Equals(probe.FontFamily.Name, preferred[i], StringComparison.OrdinalIgnoreCase))
                            return preferred[i];
                    }
                }
                catch { }
            }
            // Used when no candidate matches, including when every probe throws.
            return "Microsoft Sans Serif";
        }

        /// <summary>
        /// Returns the horizontal DPI divided by 96, e.g. 144 DPI gives 1.5. A null control, a
        /// non-positive DPI or a failure creating the Graphics all yield 1.0.
        /// </summary>
        public static float Scale(Control control)
        {
            if (control == null) return 1.0f;
            try
            {
                using (Graphics graphics = control.CreateGraphics())
                    return graphics.DpiX <= 0.0f ? 1.0f : graphics.DpiX / 96.0f;
            }
            catch { return 1.0f; }
        }

        /// <summary>
        /// Smoothing and interpolation affect the shapes and images drawn afterwards; the text hint
        /// only affects Graphics text calls, not the TextRenderer calls in Text and Wrap.
        /// </summary>
        public static void Prepare(Graphics g)
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        }

        /// <summary>
        /// Builds a closed rounded-rectangle path that the caller must dispose. The radius is
        /// clamped to half the shorter side, so a 40x20 box asked for radius 16 gets r = 10 and
        /// fully round ends.
        /// </summary>
        public static System.Drawing.Drawing2D.GraphicsPath Round(RectangleF bounds, float radius)
        {
            System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath();
            // Zero or negative sizes skip the arcs and produce a plain rectangle path.
            if (bounds.Width <= 0 || bounds.Height <= 0)
            {
                path.AddRectangle(bounds);
                return path;
            }
            float r = Math.Min(radius, Math.Min(bounds.Width, bounds.Height) / 2.0f);
            // Radii of half a pixel or less give a plain rectangle, since such corners would not
            // be visibly rounded.
            if (r <= 0.5f)
            {
                path.AddRectangle(bounds);
                return path;
            }
            float d = r * 2.0f;
            // Arcs run clockwise: top-left 180 to 270 degrees, top-right, bottom-right, then
            // bottom-left; GraphicsPath joins consecutive arcs with straight segments that form
            // the edges.
            path.AddArc(bounds.X, bounds.Y, d, d, 180.0f, 90.0f);
            path.AddArc(bounds.Right - d, bounds.Y, d, d, 270.0f, 90.0f);
            path.AddArc(bounds.Right - d, bounds.Bottom - d, d, d, 0.0f, 90.0f);
            path.AddArc(bounds.X, bounds.Bottom - d, d, d, 90.0f, 90.0f);
            path.CloseFigure();
            return path;
        }

        public static void FillRound(Graphics g, RectangleF bounds, float radius, Color color)
        {
            using (System.Drawing.Drawing2D.GraphicsPath path = Round(bounds, radius))
            using (SolidBrush brush = new SolidBrush(color))
            {
                g.FillPath(brush, path);
            }
        }

        public static void StrokeRound(Graphics g, RectangleF bounds, float radius, Color color, float width)
        {
            // The rectangle is inset by half the pen width so the stroke lies inside bounds, e.g.
            // width 2 on (0,0,100,40) strokes the path (1,1,98,38).
            if (bounds.Width <= 1 || bounds.Height <= 1) return;
            RectangleF rect = new RectangleF(bounds.X + width / 2.0f, bounds.Y + width / 2.0f, bounds.Width - width, bounds.Height - width);
            using (System.Drawing.Drawing2D.GraphicsPath path = Round(rect, radius))
            using (Pen pen = new Pen(color, width))
            {
                g.DrawPath(pen, path);
            }
        }

        public static void Text(Graphics g, string text, Font font, Color color, RectangleF bounds, StringAlignment align, StringAlignment valign)
        {
            // Empty text or bounds of a pixel or less draw nothing. With no alignment flag set,
            // TextRenderer defaults to left and top, which covers StringAlignment.Near.
            if (string.IsNullOrEmpty(text) || bounds.Width <= 1 || bounds.Height <= 1) return;
            // Single line with an ellipsis at the end when it overflows; NoPrefix keeps '&'
            // literal instead of turning it into a mnemonic underline.
            TextFormatFlags flags = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
            if (align == StringAlignment.Center) flags |= TextFormatFlags.HorizontalCenter;
            else if (align == StringAlignment.Far) flags |= TextFormatFlags.Right;
            if (valign == StringAlignment.Center) flags |= TextFormatFlags.VerticalCenter;
            else if (valign == StringAlignment.Far) flags |= TextFormatFlags.Bottom;

            // X and Y are rounded, while width and height are rounded up with a minimum of 1, e.g.
            // (10.4, 5.6, 80.2, 19.1) becomes (10, 6, 81, 20).
            Rectangle rect = new Rectangle((int)Math.Round(bounds.X), (int)Math.Round(bounds.Y), Math.Max(1, (int)Math.Ceiling(bounds.Width)), Math.Max(1, (int)Math.Ceiling(bounds.Height)));
            TextRenderer.DrawText(g, text, font, rect, color, flags);
        }

        public static void Wrap(Graphics g, string text, Font font, Color color, RectangleF bounds)
        {
            if (string.IsNullOrEmpty(text) || bounds.Width <= 1 || bounds.Height <= 1) return;
            // Wraps at word boundaries like a text box; lines past the bottom of the rectangle are
            // cut off with no ellipsis.
            TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;
            Rectangle rect = new Rectangle((int)Math.Round(bounds.X), (int)Math.Round(bounds.Y), Math.Max(1, (int)Math.Ceiling(bounds.Width)), Math.Max(1, (int)Math.Ceiling(bounds.Height)));
            TextRenderer.DrawText(g, text, font, rect, color, flags);
        }

        public static int MeasureHeight(string text, Font font, int width)
        {
            // A null text is measured as empty. The height is measured at the given width, with
            // the proposed height capped at 2000 pixels.
            return TextRenderer.MeasureText(text ?? "", font, new Size(width, 2000), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height;
        }

        public static string FormatSize(long bytes)
        {
            // Zero and negative counts both print as "0 B".
            if (bytes <= 0) return "0 B";
            string[] units = new string[] { "B", "KB", "MB", "GB", "TB", "PB" };
            double value = bytes;
            int unit = 0;
            // Divides by 1024 until the value drops below 1024 or PB is reached, so very large
            // counts can show more than 1024 PB.
            while (value >= 1024.0 && unit < units.Length - 1)
            {
                value /= 1024.0;
                unit++;
            }
            // Below 1024 bytes the whole number is printed with group separators, e.g. 1023 gives
            // "1,023 B".
            if (unit == 0) return ((long)value).ToString("N0") + " B";
            // Precision shrinks as the number grows: 1536 gives "1.50 KB", 15360 gives "15.0 KB"
            // and 157286400 gives "150 MB".
            string format = value >= 100.0 ? "N0" : (value >= 10.0 ? "N1" : "N2");
            return value.ToString(format) + " " + units[unit];
        }

        public static string FormatDuration(TimeSpan span)
        {
            // Spans under one second, including negative ones, use the fixed under-a-second label.
            if (span.TotalSeconds < 1) return "不足 1 秒";
            // Rounds whole seconds, so 59.6 seconds prints as 60 seconds rather than switching to
            // the minutes form.
            if (span.TotalMinutes < 1) return ((int)Math.Round(span.TotalSeconds)) + " 秒";
            // Whole minutes plus the seconds component, e.g. 90.6 seconds gives 1 minute 30
            // seconds.
            return ((int)span.TotalMinutes) + " 分 " + span.Seconds + " 秒";
        }

        public static string WindowsName()
        {
            // The result depends on the version Environment.OSVersion reports to this process.
            Version version = Environment.OSVersion.Version;
            if (version.Major == 6 && version.Minor == 1) return "Windows 7";
            if (version.Major == 6 && version.Minor == 2) return "Windows 8";
            if (version.Major == 6 && version.Minor == 3) return "Windows 8.1";
            // Windows 10 and 11 both report major version 10, so build 22000 and above is labelled
            // Windows 11.
            if (version.Major == 10) return version.Build >= 22000 ? "Windows 11" : "Windows 10";
            // Versions not listed print as numbers, e.g. 6.0 becomes "Windows 6.0".
            return "Windows " + version.Major + "." + version.Minor;
        }

        public static string RiskText(RiskLevel risk)
        {
            // Any value not listed, including undefined enum values, gets the default label.
            switch (risk)
            {
                case RiskLevel.Critical: return "严重";
                case RiskLevel.High: return "高危";
                case RiskLevel.Medium: return "中危";
                case RiskLevel.Low: return "低危";
                default: return "提示";
            }
        }

        public static Color RiskColor(RiskLevel risk)
        {
            switch (risk)
            {
                // Critical uses a deeper red than Danger so that it stands apart from High.
                case RiskLevel.Critical: return Color.FromArgb(154, 33, 41);
                case RiskLevel.High: return Danger;
                case RiskLevel.Medium: return Orange;
                case RiskLevel.Low: return Blue;
                default: return Slate;
            }
        }

        /// <summary>
        /// Pale backgrounds matching RiskColor case by case, for badges behind the risk text.
        /// </summary>
        public static Color RiskSoft(RiskLevel risk)
        {
            switch (risk)
            {
                case RiskLevel.Critical: return Color.FromArgb(250, 231, 233);
                case RiskLevel.High: return DangerSoft;
                case RiskLevel.Medium: return Color.FromArgb(255, 244, 229);
                case RiskLevel.Low: return BlueSoft;
                default: return Color.FromArgb(240, 245, 245);
            }
        }
    }

    internal static class Res
    {
        /// <summary>
        /// Stores null for names that failed to load, so a missing resource is looked up only once.
        /// </summary>
        private static readonly Dictionary<string, Image> Images = new Dictionary<string, Image>();

        public static Image Image(string name)
        {
            Image existing;
            // A cached null is returned as null without another attempt.
            if (Images.TryGetValue(name, out existing)) return existing;
            try
            {
                System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
                // The stream is not disposed: GDI+ reads from it for as long as the cached image
                // lives.
                Stream stream = assembly.GetManifestResourceStream(name);
                // A missing resource returns a null stream, and the image stays null.
                if (stream != null) existing = System.Drawing.Image.FromStream(stream);
            }
            catch { }
            // Stored even when null, which records the failed lookup.
            Images[name] = existing;
            return existing;
        }

        /// <summary>
        /// Not cached: each call builds a new Icon, and returns null when the resource is missing
        /// or loading fails.
        /// </summary>
        public static Icon AppIcon()
        {
            try
            {
                System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
                using (Stream stream = assembly.GetManifestResourceStream("Welraro.UsbScanner.app.ico"))
                {
                    if (stream != null) return new Icon(stream);
                }
            }
            catch { }
            return null;
        }

        public static void DrawLogo(Graphics g, RectangleF box)
        {
            // With no logo image, a rounded accent square fills the box instead. The corner radius
            // is 24% of the width, e.g. 9.6 for a 40-pixel box.
            Image image = Image("Welraro.UsbScanner.logo.png");
            if (image == null)
            {
                Theme.FillRound(g, box, box.Width * 0.24f, Theme.Accent);
                return;
            }

            // Saving and restoring around the clip leaves the caller's clip region and state
            // unchanged, even if drawing throws.
            System.Drawing.Drawing2D.GraphicsState state = g.Save();
            try
            {
                using (System.Drawing.Drawing2D.GraphicsPath clip = Theme.Round(box, box.Width * 0.24f))
                {
                    g.SetClip(clip);
                    g.DrawImage(image, box);
                }
            }
            finally { g.Restore(state); }
        }
    }
}
