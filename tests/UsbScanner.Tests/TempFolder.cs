using System;
using System.IO;

namespace Welraro.UsbScanner.Tests
{
    /// <summary>
    /// A fresh folder under the system temp path, removed on Dispose.
    /// </summary>
    internal sealed class TempFolder : IDisposable
    {
        public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "UsbScannerTests_" + Guid.NewGuid().ToString("N"));

        public TempFolder() { Directory.CreateDirectory(Path); }

        /// <summary>Writes text to a path relative to the folder, creating its folders.</summary>
        public string Write(string relative, string text)
        {
            string full = System.IO.Path.Combine(Path, relative);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full));
            File.WriteAllText(full, text);
            return full;
        }

        public void Dispose()
        {
            try { Directory.Delete(Path, true); } catch { }
        }
    }
}
