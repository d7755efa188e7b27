using System;
using System.IO;
using System.Text;

namespace Welraro.UsbScanner
{
    /// <summary>
    /// Where the program keeps its data: %LocalAppData%\Welraro\UsbVirusScanner, as the about page
    /// shows it. The paths are worked out on each call.
    /// </summary>
    internal static class AppPaths
    {
        public static string Root
        {
            get { return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Welraro"), "UsbVirusScanner"); }
        }

        /// <summary>QuarantineStore keeps its .qtn files and index.dat here.</summary>
        public static string Quarantine { get { return Path.Combine(Root, "Quarantine"); } }

        /// <summary>Imported .vdb files; every *.vdb and *.txt here is loaded at start.</summary>
        public static string VirusDbDir { get { return Path.Combine(Root, "VirusDb"); } }

        /// <summary>
        /// One user signature file, loaded after VirusDbDir. It lies outside that folder, so it is
        /// never loaded twice.
        /// </summary>
        public static string UserVirusDb { get { return Path.Combine(Root, "user.vdb"); } }

        public static string History { get { return Path.Combine(Root, "history.dat"); } }

        /// <summary>
        /// Creates Root and the folders under it. A failure is ignored; the stores try again when
        /// they write.
        /// </summary>
        public static void Ensure()
        {
            try
            {
                Directory.CreateDirectory(Quarantine);
                Directory.CreateDirectory(VirusDbDir);
            }
            catch { }
        }
    }

    /// <summary>
    /// User settings kept as key=value lines in settings.ini under AppPaths.Root.
    /// </summary>
    internal static class AppSettings
    {
        /// <summary>
        /// On by default: the window's header advertises 插入自动扫描.
        /// </summary>
        public static bool AutoScanOnInsert = true;

        private static string FilePath { get { return Path.Combine(AppPaths.Root, "settings.ini"); } }

        /// <summary>
        /// A missing or unreadable file, or a value that is not true or false, keeps the current
        /// value.
        /// </summary>
        public static void Load()
        {
            try
            {
                if (!File.Exists(FilePath)) return;
                foreach (string line in File.ReadAllLines(FilePath, Encoding.UTF8))
                {
                    int eq = line.IndexOf('=');
                    bool value;
                    if (eq > 0 && string.Equals(line.Substring(0, eq).Trim(), "AutoScanOnInsert", StringComparison.OrdinalIgnoreCase)
                        && bool.TryParse(line.Substring(eq + 1).Trim(), out value))
                    {
                        AutoScanOnInsert = value;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes settings.ini.tmp and then swaps it in, so a failed write leaves the previous file.
        /// </summary>
        public static void Save()
        {
            try
            {
                Directory.CreateDirectory(AppPaths.Root);
                string tempPath = FilePath + ".tmp";
                File.WriteAllText(tempPath, "AutoScanOnInsert=" + (AutoScanOnInsert ? "true" : "false") + "\r\n", Encoding.UTF8);
                if (File.Exists(FilePath)) File.Delete(FilePath);
                File.Move(tempPath, FilePath);
            }
            catch { }
        }
    }
}
