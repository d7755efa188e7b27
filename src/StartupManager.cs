using System;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Welraro.UsbScanner
{
    /// <summary>
    /// Start at login for the current user, through the Run key under HKEY_CURRENT_USER.
    /// </summary>
    internal static class StartupManager
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ValueName = "WelraroUsbScanner";

        /// <summary>
        /// A key that cannot be read counts as not enabled.
        /// </summary>
        public static bool IsEnabled()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey, false))
                {
                    return key != null && key.GetValue(ValueName) != null;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The entry starts the program with --minimized, so it goes straight to the tray.
        /// </summary>
        public static bool SetEnabled(bool enabled, out string error)
        {
            error = null;
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    if (enabled) key.SetValue(ValueName, "\"" + Application.ExecutablePath + "\" --minimized");
                    else key.DeleteValue(ValueName, false);
                }
                return true;
            }
            catch (Exception ex)
            {
                error = "无法修改开机启动设置：" + ex.Message;
                return false;
            }
        }
    }
}
