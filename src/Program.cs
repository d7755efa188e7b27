using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Welraro.UsbScanner
{
    internal static class Program
    {
        [DllImport("user32.dll")]
        private static extern int RegisterWindowMessage(string message);

        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        private static readonly IntPtr HwndBroadcast = new IntPtr(0xFFFF);

        /// <summary>
        /// A second launch broadcasts this message and exits; MainForm.WndProc answers it by
        /// showing the resident window from the tray.
        /// </summary>
        public static readonly int ShowMessageId = RegisterWindowMessage("Welraro.UsbScanner.ShowMainWindow");

        /// <summary>
        /// Switches: a folder path to scan, --scan to start at once, --minimized to start in the
        /// tray (the start-at-login entry passes it) and --page=NAME to open a page.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            bool created;
            using (Mutex mutex = new Mutex(true, "Welraro.UsbScanner." + Environment.UserName, out created))
            {
                if (!created)
                {
                    PostMessage(HwndBroadcast, ShowMessageId, IntPtr.Zero, IntPtr.Zero);
                    return;
                }

                string folder = null, page = null;
                bool scan = false, minimized = false;
                foreach (string arg in args)
                {
                    if (arg == "--scan") scan = true;
                    else if (arg == "--minimized") minimized = true;
                    else if (arg.StartsWith("--page=", StringComparison.Ordinal)) page = arg.Substring(7);
                    else folder = arg;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm(folder, scan, minimized, page));
            }
        }
    }
}
