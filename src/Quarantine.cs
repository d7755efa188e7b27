/*
 * Moves flagged files into a quarantine directory under generated .qtn names and keeps a list of
 * QuarantineEntry records mirrored to a binary index file in that directory. The constructor loads
 * the index. AddFile moves the file in, records its metadata and saves the index, moving the file
 * back if that save fails. Restore and RestoreTo copy the stored file out, delete it, drop the
 * entry and save; Delete removes the stored file and its entry. Each change to the list is
 * followed by Save, which rewrites the whole index in the field order Load reads. Public
 * operations report most failures through an out error string with a null or false result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Welraro.UsbScanner
{
    /// <summary>隔离记录。</summary>
    internal sealed class QuarantineEntry
    {
        /// <summary>
        /// Built by AddFile as a yyyyMMddHHmmss local timestamp, an underscore and the first 8 hex
        /// digits of a new Guid, so two files quarantined in the same second still get different
        /// ids.
        /// </summary>
        public string Id;
        public string OriginalPath;       // 原始完整路径
        /// <summary>
        /// Always Id plus ".qtn" for entries created here; resolved against the store root by
        /// StoredPath.
        /// </summary>
        public string StoredName;         // 隔离区内的存储文件名
        public string ThreatName;
        public RiskLevel Risk;
        /// <summary>
        /// Length of the stored file read after the move, or 0 if it could not be read.
        /// </summary>
        public long Size;
        public string Sha256;
        /// <summary>
        /// Local time; GetEntries sorts newest first on this value.
        /// </summary>
        public DateTime QuarantinedAt;
        public string SourceLabel;        // U 盘标识

        public string StoredPath(string root)
        {
            return Path.Combine(root, StoredName);
        }
    }

    /// <summary>
    /// 隔离区：把检出的文件移动到隔离目录，
    /// 文件被改名为 .qtn 文件，并去掉只读属性，防止被直接运行。
    /// </summary>
    internal sealed class QuarantineStore
    {
        private readonly string _root;
        private readonly string _indexPath;
        /// <summary>
        /// Entries are matched by reference in List.Remove, since QuarantineEntry does not override
        /// Equals, so callers must pass back the objects returned by GetEntries or AddFile.
        /// </summary>
        private readonly List<QuarantineEntry> _entries = new List<QuarantineEntry>();
        /// <summary>
        /// First Int32 of the index; Load treats a file that does not start with it as empty.
        /// </summary>
        private const int Magic = 0x4C535131;

        public QuarantineStore(string root)
        {
            _root = root;
            _indexPath = Path.Combine(root, "index.dat");
            // A failure here is ignored; AddFile tries again and reports the error.
            try { Directory.CreateDirectory(root); } catch { }
            Load();
        }

        public string RootPath { get { return _root; } }

        public int Count { get { return _entries.Count; } }

        public long TotalSize
        {
            get
            {
                long total = 0;
                for (int i = 0; i < _entries.Count; i++) total += _entries[i].Size;
                return total;
            }
        }

        public List<QuarantineEntry> GetEntries()
        {
            // Copying the list lets callers sort or remove without touching the store's list, but
            // the entry objects are shared.
            List<QuarantineEntry> copy = new List<QuarantineEntry>(_entries);
            copy.Sort(delegate(QuarantineEntry a, QuarantineEntry b)
            {
                // Comparing b to a gives descending order, newest first.
                return b.QuarantinedAt.CompareTo(a.QuarantinedAt);
            });
            return copy;
        }

        /// <summary>移入隔离区</summary>
        public QuarantineEntry Add(Threat threat, out string error)
        {
            error = null;
            if (threat == null)
            {
                error = "风险记录为空。";
                return null;
            }
            return AddFile(threat.FilePath, threat.ThreatName, threat.Risk,
                threat.SourceLabel, threat.Sha256, out error);
        }

        public QuarantineEntry AddFile(string sourcePath, string threatName, RiskLevel risk,
            string sourceLabel, string sha256, out string error)
        {
            error = null;
            // File.Exists is false for a null or empty path, so those cases end here too.
            if (!File.Exists(sourcePath))
            {
                error = "文件不存在，可能已被移动或删除。";
                return null;
            }

            try { Directory.CreateDirectory(_root); }
            catch (Exception ex)
            {
                error = "无法创建隔离目录：" + ex.Message;
                return null;
            }

            string id = DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + "_" +
                Guid.NewGuid().ToString("N").Substring(0, 8);
            string storedName = id + ".qtn";
            string storedPath = Path.Combine(_root, storedName);

            // The hash is taken from the original location before the move unless the caller
            // already supplied one.
            string digest = string.IsNullOrEmpty(sha256) ? Scanner.ComputeSha256(sourcePath) : sha256;

            // 去掉只读属性后移动文件
            try
            {
                // Clearing read-only lets the copy-then-delete fallback remove the source; a
                // failure here is ignored and the move is still tried.
                try
                {
                    FileAttributes attr = File.GetAttributes(sourcePath);
                    if ((attr & FileAttributes.ReadOnly) != 0)
                        File.SetAttributes(sourcePath, attr & ~FileAttributes.ReadOnly);
                }
                catch { }

                try
                {
                    // Any exception from Move falls back to copy-then-delete.
                    File.Move(sourcePath, storedPath);
                }
                catch
                {
                    // 移动失败时改为复制后删除
                    File.Copy(sourcePath, storedPath, false);
                    try { File.Delete(sourcePath); }
                    catch
                    {
                        // If the source cannot be deleted, the new copy is removed so the file is
                        // not left in two places, and the exception is rethrown.
                        try { File.Delete(storedPath); } catch { }
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                error = "无法移动到隔离区：" + ex.Message;
                // storedPath is deleted only while the source still exists, so the only remaining
                // copy of the file is never removed here.
                try { if (File.Exists(storedPath) && File.Exists(sourcePath)) File.Delete(storedPath); } catch { }
                return null;
            }

            long size = 0;
            try { size = new FileInfo(storedPath).Length; } catch { }

            QuarantineEntry entry = new QuarantineEntry();
            entry.Id = id;
            entry.OriginalPath = sourcePath;
            entry.StoredName = storedName;
            // Entries with no threat name get "Suspicious.File".
            entry.ThreatName = string.IsNullOrEmpty(threatName) ? "Suspicious.File" : threatName;
            entry.Risk = risk;
            entry.Size = size;
            entry.Sha256 = digest;
            entry.QuarantinedAt = DateTime.Now;
            entry.SourceLabel = sourceLabel;

            // The entry must be in the list before Save, because Save writes the list as it is.
            _entries.Add(entry);
            try { Save(); }
            catch (Exception ex)
            {
                // Without an index entry the stored file would be lost to the list, so it goes
                // back to where it came from.
                _entries.Remove(entry);
                // If this move back fails, the file stays in the root with no index entry.
                try { File.Move(storedPath, sourcePath); } catch { }
                error = "无法写入隔离索引：" + ex.Message;
                return null;
            }
            return entry;
        }

        /// <summary>从隔离区还原（仅当原路径可用时）</summary>
        public bool Restore(QuarantineEntry entry, out string restoredPath, out string error)
        {
            restoredPath = null;
            error = null;
            if (entry == null)
            {
                error = "隔离记录为空。";
                return false;
            }
            string storedPath = entry.StoredPath(_root);
            if (!File.Exists(storedPath))
            {
                error = "隔离文件已丢失，无法还原。";
                return false;
            }

            string original = entry.OriginalPath;
            // Restore only checks that the original folder exists and never creates it; a root
            // path gives a null directory name, which Directory.Exists treats as missing.
            if (string.IsNullOrEmpty(original) || !Directory.Exists(Path.GetDirectoryName(original)))
            {
                error = "原路径不可用（U 盘可能未插入）。";
                return false;
            }
            // An existing file at the original path is kept, and the restored copy gets a suffixed
            // name instead.
            if (File.Exists(original))
                original = AppendRestoreSuffix(original);

            if (!RestoreInternal(entry, storedPath, original, out error))
                return false;
            restoredPath = original;
            return true;
        }

        /// <summary>还原到指定位置</summary>
        public bool RestoreTo(QuarantineEntry entry, string destinationPath,
            out string restoredPath, out string error)
        {
            restoredPath = null;
            error = null;
            if (entry == null || string.IsNullOrEmpty(destinationPath))
            {
                error = "还原路径为空。";
                return false;
            }
            string storedPath = entry.StoredPath(_root);
            if (!File.Exists(storedPath))
            {
                error = "隔离文件已丢失，无法还原。";
                return false;
            }

            // A directory destination gets the original file name appended, so the result is
            // always a file path.
            if (Directory.Exists(destinationPath))
                destinationPath = Path.Combine(destinationPath, Path.GetFileName(entry.OriginalPath));
            if (File.Exists(destinationPath))
                destinationPath = AppendRestoreSuffix(destinationPath);

            if (!RestoreInternal(entry, storedPath, destinationPath, out error))
                return false;
            restoredPath = destinationPath;
            return true;
        }

        private bool RestoreInternal(QuarantineEntry entry, string source, string destination, out string error)
        {
            error = null;
            try
            {
                // Missing destination folders are created first. Copy runs before Delete, so a
                // failed copy leaves the stored file and its entry unchanged.
                string dir = Path.GetDirectoryName(destination);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                // Overwrite is false; a name clash left after the suffix step makes the restore
                // fail with an error.
                File.Copy(source, destination, false);
                File.Delete(source);
                _entries.Remove(entry);
                Save();
                return true;
            }
            catch (Exception ex)
            {
                error = "还原失败：" + ex.Message;
                return false;
            }
        }

        /// <summary>永久删除隔离的文件</summary>
        public bool Delete(QuarantineEntry entry, out string error)
        {
            error = null;
            if (entry == null)
            {
                error = "隔离记录为空。";
                return false;
            }
            try
            {
                string storedPath = entry.StoredPath(_root);
                // A stored file that is already gone does not stop the entry from being removed.
                if (File.Exists(storedPath)) File.Delete(storedPath);
                _entries.Remove(entry);
                Save();
                return true;
            }
            catch (Exception ex)
            {
                error = "删除失败：" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Example: a folder path ending in "b.exe" becomes "b.restored-" plus the 14-digit local
        /// time plus ".exe" in the same folder.
        /// </summary>
        private static string AppendRestoreSuffix(string path)
        {
            string dir = Path.GetDirectoryName(path);
            string name = Path.GetFileNameWithoutExtension(path);
            string ext = Path.GetExtension(path);
            string stamp = DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            return Path.Combine(dir, name + ".restored-" + stamp + ext);
        }

        private void Load()
        {
            _entries.Clear();
            // A missing index means an empty store.
            if (!File.Exists(_indexPath)) return;
            try
            {
                using (FileStream fs = new FileStream(_indexPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (BinaryReader reader = new BinaryReader(fs, Encoding.UTF8))
                {
                    int magic = reader.ReadInt32();
                    // A wrong magic or version returns with an empty list and, unlike a read
                    // error, makes no .bad backup.
                    if (magic != Magic) return;
                    int version = reader.ReadInt32();
                    if (version != 1) return;
                    int count = reader.ReadInt32();
                    // Counts outside 0 to 100000 are treated as a bad header and load nothing.
                    if (count < 0 || count > 100000) return;
                    for (int i = 0; i < count; i++)
                    {
                        QuarantineEntry e = new QuarantineEntry();
                        e.Id = reader.ReadString();
                        e.OriginalPath = reader.ReadString();
                        e.StoredName = reader.ReadString();
                        e.ThreatName = reader.ReadString();
                        e.Risk = (RiskLevel)reader.ReadInt32();
                        e.Size = reader.ReadInt64();
                        e.Sha256 = reader.ReadString();
                        // ToBinary and FromBinary keep the DateTime Kind, so local times stay
                        // local.
                        e.QuarantinedAt = DateTime.FromBinary(reader.ReadInt64());
                        e.SourceLabel = reader.ReadString();
                        _entries.Add(e);
                    }
                }
            }
            catch
            {
                // 索引损坏：备份损坏的索引文件，隔离文件保留不动
                try { File.Copy(_indexPath, _indexPath + ".bad", true); } catch { }
            }
        }

        /// <summary>
        /// Writes to index.dat.tmp and then swaps it in, so a failed write throws and leaves the
        /// previous index untouched. The field order must match Load exactly.
        /// </summary>
        private void Save()
        {
            // Exceptions from Save propagate; AddFile rolls back on them, while RestoreInternal
            // and Delete turn them into error strings.
            Directory.CreateDirectory(_root);
            string tempPath = _indexPath + ".tmp";
            // FileMode.Create truncates a temp file left from an earlier failed save.
            using (FileStream fs = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
            using (BinaryWriter writer = new BinaryWriter(fs, Encoding.UTF8))
            {
                writer.Write(Magic);
                writer.Write(1);
                writer.Write(_entries.Count);
                for (int i = 0; i < _entries.Count; i++)
                {
                    QuarantineEntry e = _entries[i];
                    // Null strings are written as empty strings, so they come back as "" after a
                    // reload.
                    writer.Write(e.Id ?? "");
                    writer.Write(e.OriginalPath ?? "");
                    writer.Write(e.StoredName ?? "");
                    writer.Write(e.ThreatName ?? "");
                    writer.Write((int)e.Risk);
                    writer.Write(e.Size);
                    writer.Write(e.Sha256 ?? "");
                    writer.Write(e.QuarantinedAt.ToBinary());
                    writer.Write(e.SourceLabel ?? "");
                }
            }
            // File.Move does not overwrite, so the old index is deleted first.
            if (File.Exists(_indexPath)) File.Delete(_indexPath);
            File.Move(tempPath, _indexPath);
        }
    }
}
