/*
 * Owner-drawn WinForms controls for a scanner window: caption and sidebar buttons, icon tiles,
 * drive or folder cards, radio-style mode options, an animated progress bar, an empty-state
 * placeholder and a results column header. Each constructor turns on user painting with double
 * buffering and a transparent-capable background, and each OnPaint draws the whole control through
 * the shared Theme helpers and Glyph.Draw. The clickable controls keep a hover flag from mouse
 * enter and leave, and a Selected setter that calls Invalidate, so every state change leads to a
 * repaint. They also raise Click themselves on a left-button release. The caller that sets
 * Selected decides which sibling is selected.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Welraro.UsbScanner
{
    /// <summary>
    /// Window caption button. IsClose switches the hover fill to Theme.Danger and turns the glyph
    /// white while hovered.
    /// </summary>
    internal sealed class CaptionButton : Control
    {
        /// <summary>
        /// Set by mouse enter and leave, and read only by OnPaint.
        /// </summary>
        private bool _hover;
        public bool IsClose;
        /// <summary>
        /// Passed unchanged to Glyph.Draw as the icon to draw.
        /// </summary>
        public string GlyphId = "close";

        public CaptionButton()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // OnMouseUp raises Click, so the base class must not raise it a second time.
            SetStyle(ControlStyles.StandardClick, false);
            BackColor = Color.Transparent;
            // With this default size, the 14-px glyph box lands at ((38-14)/2, (28-14)/2) = (12,
            // 7), which centres it.
            Size = new Size(38, 28);
            Cursor = Cursors.Hand;
            TabStop = false;
        }

        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = false; Invalidate(); }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // A press inside and a release outside the bounds does not click. Only the left button
            // counts.
            if (e.Button == MouseButtons.Left && ClientRectangle.Contains(e.Location)) OnClick(EventArgs.Empty);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Theme.Prepare(e.Graphics);
            if (_hover)
            {
                Color background = IsClose ? Theme.Danger : Color.FromArgb(22, 105, 102);
                Theme.FillRound(e.Graphics, new RectangleF(0, 0, Width, Height), 7, background);
            }
            // The glyph is white only when the button is both the close button and hovered.
            Glyph.Draw(e.Graphics, GlyphId, new RectangleF((Width - 14) / 2f, (Height - 14) / 2f, 14, 14),
                IsClose && _hover ? Color.White : Color.FromArgb(211, 235, 232), 1.7f);
        }
    }

    /// <summary>
    /// Sidebar navigation entry with hover and selected backgrounds, an icon, a label and an
    /// optional count badge on the right.
    /// </summary>
    internal sealed class NavButton : Control
    {
        private bool _hover;
        private bool _selected;
        /// <summary>
        /// Kept at zero or above by the BadgeCount setter, and zero hides the badge.
        /// </summary>
        private int _badge;
        public string GlyphId = "shield";

        public int BadgeCount
        {
            get { return _badge; }
            // Negative input clamps to 0, so for example -3 simply hides the badge.
            set { _badge = Math.Max(0, value); Invalidate(); }
        }

        public bool Selected
        {
            get { return _selected; }
            set { _selected = value; Invalidate(); }
        }

        public NavButton()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // OnMouseUp raises Click, so the base class must not raise it a second time.
            SetStyle(ControlStyles.StandardClick, false);
            BackColor = Color.Transparent;
            // Used for unselected text only. The selected state draws with a bold font built in
            // OnPaint.
            Font = Theme.F(9.8f);
            Cursor = Cursors.Hand;
            Size = new Size(176, 42);
            // Unlike the other controls here, this one takes keyboard focus and reports itself as
            // a push button to accessibility clients.
            TabStop = true;
            AccessibleRole = AccessibleRole.PushButton;
        }

        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = false; Invalidate(); }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button == MouseButtons.Left && ClientRectangle.Contains(e.Location)) OnClick(EventArgs.Empty);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Theme.Prepare(e.Graphics);
            RectangleF bounds = new RectangleF(0, 0, Width, Height);
            if (_selected)
            {
                Theme.FillRound(e.Graphics, bounds, 10, Theme.SidebarSelected);
                // Accent strip 3 px wide on the left edge, inset 10 px top and bottom, so a 42-px
                // button gets a 22-px strip.
                using (var accent = new SolidBrush(Theme.AccentLight)) e.Graphics.FillRectangle(accent, 0, 10, 3, Height - 20);
            }
            else if (_hover)
            {
                Theme.FillRound(e.Graphics, bounds, 10, Theme.SidebarHover);
            }

            Color glyph = _selected ? Color.FromArgb(152, 235, 224) : Color.FromArgb(157, 196, 191);
            Color text = _selected ? Color.White : Color.FromArgb(204, 226, 222);
            Glyph.Draw(e.Graphics, GlyphId, new RectangleF(14, 10, 22, 22), glyph, 1.75f);
            // The text box starts at x = 46, to the right of the 22-px glyph at x = 14. It ends 36
            // px before the right edge (46 + Width - 82), which leaves room for the badge.
            Theme.Text(e.Graphics, Text, _selected ? Theme.F(9.8f, FontStyle.Bold) : Font, text,
                new RectangleF(46, 0, Width - 82, Height), StringAlignment.Near, StringAlignment.Center);

            if (_badge > 0)
            {
                // Counts above 99 collapse to "99+" so the pill stays short.
                string value = _badge > 99 ? "99+" : _badge.ToString();
                var measured = TextRenderer.MeasureText(value, Theme.F(7.3f, FontStyle.Bold), new Size(100, 20), TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                // Pill width is the measured text plus 10 px, at least 18. A single digit
                // measuring 7 px gives 18, not 17.
                float badgeWidth = Math.Max(18, measured.Width + 10);
                // Right-aligned 12 px from the edge and vertically centred. With the default
                // height, (42-17)/2 = 12.5.
                RectangleF badge = new RectangleF(Width - badgeWidth - 12, (Height - 17) / 2f, badgeWidth, 17);
                // A radius of half the 17-px height makes the badge a full pill.
                Theme.FillRound(e.Graphics, badge, 8.5f, Color.FromArgb(236, 248, 245));
                Theme.Text(e.Graphics, value, Theme.F(7.3f, FontStyle.Bold), Theme.TealDark, badge, StringAlignment.Center, StringAlignment.Center);
            }
        }
    }

    /// <summary>
    /// Static rounded square with a centred glyph and no mouse handling. Its public fields are read
    /// at paint time, and assigning them does not call Invalidate.
    /// </summary>
    internal sealed class IconTile : Control
    {
        public string GlyphId = "shield";
        public Color FillColor = Theme.TealSoft;
        public Color GlyphColor = Theme.Teal;
        public int Radius = 10;
        public float GlyphStroke = 1.8f;

        public IconTile()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            Size = new Size(38, 38);
            TabStop = false;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Theme.Prepare(e.Graphics);
            Theme.FillRound(e.Graphics, new RectangleF(0, 0, Width, Height), Radius, FillColor);
            // The glyph fills the middle 56% with a 22% margin on each side. A 38-px tile gives a
            // 21.28-px glyph at 8.36.
            Glyph.Draw(e.Graphics, GlyphId, new RectangleF(Width * 0.22f, Height * 0.22f, Width * 0.56f, Height * 0.56f), GlyphColor, GlyphStroke);
        }
    }

    /// <summary>
    /// Clickable card for one ScanTarget, showing either a removable drive or a chosen folder. The
    /// folder variant has its own icon, subtitle and note in place of the usage bar.
    /// </summary>
    internal sealed class DriveCard : Control
    {
        private bool _hover;
        private bool _selected;
        /// <summary>
        /// Read on each paint. Assigning it does not repaint by itself.
        /// </summary>
        public ScanTarget Target;

        public bool Selected
        {
            get { return _selected; }
            set { _selected = value; Invalidate(); }
        }

        public DriveCard()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // OnMouseUp raises Click, so the base class must not raise it a second time.
            SetStyle(ControlStyles.StandardClick, false);
            BackColor = Color.Transparent;
            Size = new Size(198, 78);
            Cursor = Cursors.Hand;
            TabStop = false;
        }

        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = false; Invalidate(); }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button == MouseButtons.Left && ClientRectangle.Contains(e.Location)) OnClick(EventArgs.Empty);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // A card without a target draws nothing at all, not even its background.
            if (Target == null) return;
            Theme.Prepare(e.Graphics);
            Color bg = _selected ? Color.FromArgb(240, 251, 248) : (_hover ? Theme.RowHover : Color.White);
            Color border = _selected ? Theme.Accent : (_hover ? Theme.BorderStrong : Theme.Border);
            // The half-pixel offset and the size reduced by 1 keep the border stroke inside the
            // client area, so the right and bottom edges are not clipped.
            RectangleF bounds = new RectangleF(0.5f, 0.5f, Width - 1, Height - 1);
            Theme.FillRound(e.Graphics, bounds, 11, bg);
            Theme.StrokeRound(e.Graphics, bounds, 11, border, _selected ? 1.6f : 1);

            var icon = new RectangleF(10, 12, 34, 34);
            Color iconFill = _selected ? Theme.Teal : Theme.TealSoft;
            Color iconGlyph = _selected ? Color.White : Theme.Teal;
            Theme.FillRound(e.Graphics, icon, 9, iconFill);
            // The 20-px glyph sits 7 px inside the 34-px icon square at (10, 12), which centres it
            // at (17, 19).
            Glyph.Draw(e.Graphics, Target.IsFolder ? "folder" : "usb", new RectangleF(17, 19, 20, 20), iconGlyph, 1.8f);

            string label = Target.VolumeLabel;
            // Falls back to a fixed label, chosen by IsFolder, when VolumeLabel is null or empty.
            if (string.IsNullOrEmpty(label)) label = Target.IsFolder ? "指定文件夹" : "可移动磁盘";
            Theme.Text(e.Graphics, label, Theme.F(9.8f, FontStyle.Bold), Theme.Ink,
                new RectangleF(52, 7, Width - 80, 19), StringAlignment.Near, StringAlignment.Center);
            // For drives the subtitle joins DriveLetter and FileSystem with a middle dot.
            string subtitle = Target.IsFolder ? "指定文件夹扫描" : Target.DriveLetter + " · " + Target.FileSystem;
            Theme.Text(e.Graphics, subtitle, Theme.F(7.8f), Theme.Muted,
                new RectangleF(52, 25, Width - 62, 15), StringAlignment.Near, StringAlignment.Center);

            if (!Target.IsFolder)
            {
                var barBack = new RectangleF(52, 47, Width - 64, 4);
                Theme.FillRound(e.Graphics, barBack, 2, Color.FromArgb(228, 239, 236));
                // The usage fill is drawn only when UsedRatio is above 0, with at least 3 px so
                // tiny usage stays visible. On a 198-px card the track is 134 px, so 0.5 gives 67
                // px and 0.01 gives 3 px. A ratio of 0.9 or more turns orange.
                if (Target.UsedRatio > 0)
                {
                    float width = Math.Max(3, (float)(barBack.Width * Target.UsedRatio));
                    Color color = Target.UsedRatio >= 0.9 ? Theme.Orange : Theme.Accent;
                    Theme.FillRound(e.Graphics, new RectangleF(barBack.X, barBack.Y, width, barBack.Height), 2, color);
                }
                // Free space is shown through Theme.FormatSize under the usage bar.
                Theme.Text(e.Graphics, "剩余 " + Theme.FormatSize(Target.FreeSpace), Theme.F(7.5f), Theme.Faint,
                    new RectangleF(52, 54, Width - 64, 15), StringAlignment.Near, StringAlignment.Center);
            }
            else
            {
                Theme.Text(e.Graphics, "只读扫描，不修改文件", Theme.F(7.5f), Theme.Faint,
                    new RectangleF(52, 48, Width - 64, 16), StringAlignment.Near, StringAlignment.Center);
            }

            // A selected card gets a 13-px accent circle in the top-right corner with a 9-px check
            // glyph inside it.
            if (_selected)
            {
                using (var badge = new SolidBrush(Theme.Accent)) e.Graphics.FillEllipse(badge, Width - 22, 9, 13, 13);
                Glyph.Draw(e.Graphics, "check", new RectangleF(Width - 20, 11, 9, 9), Color.White, 2);
            }
        }
    }

    /// <summary>
    /// Radio-style option card with a ring, a title and a subtitle. Like the other cards, its owner
    /// sets Selected.
    /// </summary>
    internal sealed class ModeOption : Control
    {
        private bool _hover;
        private bool _selected;
        public bool Selected
        {
            get { return _selected; }
            set { _selected = value; Invalidate(); }
        }
        /// <summary>
        /// Plain fields read at paint time. Changing them does not call Invalidate.
        /// </summary>
        public string Title = "";
        public string Subtitle = "";

        public ModeOption()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // OnMouseUp raises Click, so the base class must not raise it a second time.
            SetStyle(ControlStyles.StandardClick, false);
            BackColor = Color.Transparent;
            Size = new Size(158, 54);
            Cursor = Cursors.Hand;
            TabStop = false;
        }

        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = false; Invalidate(); }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button == MouseButtons.Left && ClientRectangle.Contains(e.Location)) OnClick(EventArgs.Empty);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Theme.Prepare(e.Graphics);
            Color bg = _selected ? Theme.TealSoft : (_hover ? Theme.RowHover : Color.White);
            Color border = _selected ? Theme.Accent : (_hover ? Theme.BorderStrong : Theme.Border);
            RectangleF bounds = new RectangleF(0.5f, 0.5f, Width - 1, Height - 1);
            Theme.FillRound(e.Graphics, bounds, 10, bg);
            Theme.StrokeRound(e.Graphics, bounds, 10, border, _selected ? 1.5f : 1);

            // The ring is centred at (18, 18) with radius 7. When selected, a dot of radius 4
            // fills its middle.
            float ringX = 18, ringY = 18;
            using (var pen = new Pen(_selected ? Theme.Accent : Theme.BorderStrong, 1.4f)) e.Graphics.DrawEllipse(pen, ringX - 7, ringY - 7, 14, 14);
            if (_selected)
            {
                using (var dot = new SolidBrush(Theme.Accent)) e.Graphics.FillEllipse(dot, ringX - 4, ringY - 4, 8, 8);
            }

            // Text starts at x = 32, just right of the ring.
            Theme.Text(e.Graphics, Title, Theme.F(9.7f, FontStyle.Bold), _selected ? Theme.TealDark : Theme.Ink,
                new RectangleF(32, 7, Width - 40, 19), StringAlignment.Near, StringAlignment.Center);
            Theme.Text(e.Graphics, Subtitle, Theme.F(7.5f), Theme.Muted,
                new RectangleF(32, 26, Width - 38, 18), StringAlignment.Near, StringAlignment.Center);
        }
    }

    /// <summary>
    /// Thin rounded progress bar with two modes: a determinate fill from 0 to 100 percent, and an
    /// indeterminate band that sweeps left to right on a timer.
    /// </summary>
    internal sealed class StepBar : Control
    {
        /// <summary>
        /// Runs only in indeterminate mode. SetValue and Reset stop it.
        /// </summary>
        private readonly Timer _timer;
        private bool _indeterminate;
        private int _value;
        /// <summary>
        /// Sweep position as a fraction in [0, 1), advanced by each timer tick.
        /// </summary>
        private float _phase;

        public StepBar()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            Height = 5;
            TabStop = false;
            // A 33-ms interval gives about 30 frames per second. At 0.028 per tick, one sweep
            // takes about 36 ticks, roughly 1.2 s.
            _timer = new Timer { Interval = 33 };
            // Wraps by subtracting 1 rather than resetting, so the small overshoot carries into
            // the next sweep.
            _timer.Tick += delegate { _phase += 0.028f; if (_phase > 1) _phase -= 1; Invalidate(); };
        }

        /// <summary>
        /// Keeps the last determinate percent even while indeterminate, because SetIndeterminate
        /// leaves _value alone.
        /// </summary>
        public int Value { get { return _value; } }

        public void SetValue(int value)
        {
            // Clamps to 0..100, so 150 becomes 100 and -5 becomes 0. It also leaves indeterminate
            // mode and stops the animation.
            _value = Math.Max(0, Math.Min(100, value));
            _indeterminate = false; _timer.Stop(); Invalidate();
        }

        public void SetIndeterminate()
        {
            // Each call restarts the sweep from the left edge.
            _indeterminate = true; _phase = 0; _timer.Start(); Invalidate();
        }

        public void Reset()
        {
            // Clears both modes, so OnPaint draws only the empty track.
            _indeterminate = false; _value = 0; _timer.Stop(); Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Theme.Prepare(e.Graphics);
            // The track is at least 4 px tall even if Height is smaller. A radius of half its
            // height gives rounded ends.
            var track = new RectangleF(0, 0, Width, Math.Max(4, Height));
            Theme.FillRound(e.Graphics, track, track.Height / 2, Color.FromArgb(226, 239, 236));
            // Clipping to the rounded track keeps the band and the fill from spilling past the
            // rounded ends.
            using (GraphicsPath clip = Theme.Round(track, track.Height / 2))
            {
                // The current clip is saved so the finally block can restore it even if drawing
                // throws.
                Region old = e.Graphics.Clip;
                try
                {
                    e.Graphics.SetClip(clip, CombineMode.Intersect);
                    if (_indeterminate)
                    {
                        // The band is at least 60 px wide, or 24% of the width if that is wider. x
                        // runs from -band at phase 0, fully left of the bar, to Width at phase 1.
                        // For Width 400, band is 96, and phase 0.5 gives x = 496 × 0.5 - 96 = 152.
                        float band = Math.Max(60, Width * 0.24f);
                        float x = (Width + band) * _phase - band;
                            // The gradient rectangle matches the band, so the colour blend is laid
                            // out across the band itself and not across the whole bar.
                            using (var brush = new LinearGradientBrush(new RectangleF(x, 0, Math.Max(2, band), Math.Max(2, Height)),
                                Color.FromArgb(0, Theme.Accent), Color.FromArgb(0, Theme.Accent), LinearGradientMode.Horizontal))
                            {
                                // InterpolationColors replaces the constructor's two colours. Both
                                // ends are fully transparent so the band fades in and out.
                                var blend = new ColorBlend();
                                blend.Colors = new[] { Color.FromArgb(0, Theme.Accent), Theme.Accent, Theme.Teal, Color.FromArgb(0, Theme.Teal) };
                                blend.Positions = new[] { 0f, 0.25f, 0.78f, 1f };
                                brush.InterpolationColors = blend;
                                e.Graphics.FillRectangle(brush, x, 0, band, Height);
                            }
                    }
                    else if (_value > 0)
                    {
                        // Fill width is proportional to the percent, with a 4-px minimum. For
                        // Width 400, a value of 1 gives 4 px and 50 gives 200 px.
                        float width = Math.Max(4, Width * _value / 100f);
                        using (var brush = new LinearGradientBrush(new RectangleF(0, 0, Math.Max(2, width), Math.Max(2, Height)), Theme.Accent, Theme.Teal, LinearGradientMode.Horizontal))
                            e.Graphics.FillRectangle(brush, 0, 0, width, Height);
                    }
                }
                finally
                {
                    e.Graphics.Clip = old; old.Dispose();
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The animation timer is released together with the control.
            if (disposing) _timer.Dispose();
            base.Dispose(disposing);
        }
    }
    /// <summary>
    /// Centred placeholder made of a tinted disc with a glyph, a bold title and a muted subtitle,
    /// scaled down for short areas.
    /// </summary>
    internal sealed class EmptyState : Control
    {
        public string GlyphId = "shield";
        public string Title = "";
        public string Subtitle = "";
        public Color ToneColor = Theme.Teal;

        public EmptyState()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            TabStop = false;
        }

        /// <summary>
        /// Sets all four display values and repaints once. Assigning the fields directly does not
        /// repaint.
        /// </summary>
        public void SetState(string glyph, string title, string subtitle, Color tone)
        {
            GlyphId = glyph; Title = title; Subtitle = subtitle; ToneColor = tone; Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Theme.Prepare(e.Graphics);
            // Areas under 110 px tall use the compact layout: a 30-px disc, a 64-px group and
            // smaller fonts.
            bool compact = Height < 110;
            float discSize = compact ? 30f : 40f;
            float groupHeight = compact ? 64f : 88f;
            // Centres the group vertically, but never less than 6 px from the top. Height 200
            // gives (200 - 88)/2 = 56, and a compact height of 80 gives 8.
            float top = Math.Max(6, (Height - groupHeight) / 2);
            float centerX = Width / 2f;
            float discX = centerX - discSize / 2;
            // The disc uses the tone colour at alpha 28. A radius of half its size makes it a
            // circle.
            Theme.FillRound(e.Graphics, new RectangleF(discX, top, discSize, discSize), discSize / 2, Color.FromArgb(28, ToneColor));
            // The glyph covers the middle half of the disc.
            Glyph.Draw(e.Graphics, GlyphId, new RectangleF(centerX - discSize * 0.25f, top + discSize * 0.25f, discSize * 0.5f, discSize * 0.5f), ToneColor, 1.7f);
            Theme.Text(e.Graphics, Title, Theme.F(compact ? 9.2f : 10, FontStyle.Bold), Theme.Ink,
                new RectangleF(20, top + discSize + 6, Width - 40, compact ? 18 : 20), StringAlignment.Center, StringAlignment.Center);
            Theme.Text(e.Graphics, Subtitle, Theme.F(compact ? 7.6f : 8.2f), Theme.Muted,
                new RectangleF(20, top + discSize + (compact ? 23 : 26), Width - 40, 18), StringAlignment.Center, StringAlignment.Center);
        }
    }

    /// <summary>
    /// Opaque header strip naming the result columns, with a bottom border line.
    /// </summary>
    internal sealed class ResultHeader : Control
    {
        public ResultHeader()
        {
            // Without the transparent-background style, this control fills its own CardAlt
            // background.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Height = 28;
            BackColor = Theme.CardAlt;
            TabStop = false;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Theme.Prepare(e.Graphics);
            using (var brush = new SolidBrush(Theme.CardAlt)) e.Graphics.FillRectangle(brush, ClientRectangle);
            // 1-px separator along the bottom edge.
            using (var pen = new Pen(Theme.Border)) e.Graphics.DrawLine(pen, 0, Height - 1, Width, Height - 1);
            Font headerFont = Theme.F(8.4f, FontStyle.Bold);
            Color color = Color.FromArgb(91, 115, 111);
            // Column headings sit at fixed pixel offsets and widths that do not follow Width.
            Theme.Text(e.Graphics, "文件", headerFont, color, new RectangleF(60, 0, 372, Height), StringAlignment.Near, StringAlignment.Center);
            Theme.Text(e.Graphics, "检测结果", headerFont, color, new RectangleF(442, 0, 190, Height), StringAlignment.Near, StringAlignment.Center);
            Theme.Text(e.Graphics, "级别", headerFont, color, new RectangleF(642, 0, 58, Height), StringAlignment.Near, StringAlignment.Center);
            Theme.Text(e.Graphics, "状态", headerFont, color, new RectangleF(708, 0, 64, Height), StringAlignment.Near, StringAlignment.Center);
            Theme.Text(e.Graphics, "操作", headerFont, color, new RectangleF(786, 0, 54, Height), StringAlignment.Near, StringAlignment.Center);
        }
    }
}
