using System.Drawing;
using System.Windows.Forms;

namespace Welraro.UsbScanner
{
    /// <summary>
    /// The tones MainForm passes to SetStatus.
    /// </summary>
    internal enum BadgeTone
    {
        Neutral,
        Success,
        Warning,
        Error,
        Working
    }

    /// <summary>
    /// Status pill at the top right of the scan page. Only SetState changes it, and it repaints.
    /// </summary>
    internal sealed class StatusBadge : Control
    {
        private BadgeTone _tone;
        private string _text = "";

        public StatusBadge()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent; Size = new Size(132, 26);
            TabStop = false;
        }

        public void SetState(BadgeTone tone, string text)
        {
            _tone = tone; _text = text; Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Theme.Prepare(e.Graphics);
            Color tone, soft;
            switch (_tone)
            {
                case BadgeTone.Success: tone = Theme.Success; soft = Theme.SuccessSoft; break;
                case BadgeTone.Warning: tone = Theme.Warning; soft = Theme.WarningSoft; break;
                case BadgeTone.Error: tone = Theme.Danger; soft = Theme.DangerSoft; break;
                case BadgeTone.Working: tone = Theme.Accent; soft = Theme.TealSoft; break;
                default: tone = Theme.Teal; soft = Theme.TealSoft; break;
            }
            // A radius of half the height gives fully round ends. The 7 px dot sits 12 px in from
            // the left, and the text starts after it.
            Theme.FillRound(e.Graphics, new RectangleF(0, 0, Width, Height), Height / 2f, soft);
            using (var dot = new SolidBrush(tone)) e.Graphics.FillEllipse(dot, 12, (Height - 7) / 2f, 7, 7);
            Theme.Text(e.Graphics, _text, Theme.F(8.2f, FontStyle.Bold), tone, new RectangleF(25, 0, Width - 33, Height), StringAlignment.Near, StringAlignment.Center);
        }
    }
}
