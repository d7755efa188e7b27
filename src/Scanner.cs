/*
 * Scans a directory tree for suspicious files in two phases that share one progress object and one
 * report. Scan resets all per-run state, then BuildIndex walks the tree with an explicit stack to
 * build a flat list of files. ScanFiles then runs ScanFile on each entry, merging name, content,
 * hash and ZIP checks from the signature database into a Threat when anything matches. Cancel only
 * sets a volatile flag, which the loops poll between directories, files and archive entries. The
 * report is completed in a finally block, so one is returned for a missing root, for cancellation
 * and for exceptions alike.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace Welraro.UsbScanner
{
    /// <summary>
    /// 优盘扫描引擎。
    /// </summary>
    internal sealed class Scanner
    {
        private readonly SignatureDatabase _database;
        private readonly ScanOptions _options;
        private readonly Action<Threat> _onThreat;
        /// <summary>
        /// Written by Cancel and polled by the scanning loops. Being volatile, a write made on
        /// another thread is seen at the next poll.
        /// </summary>
        private volatile bool _cancelled;
        /// <summary>
        /// Replaced at the start of each Scan. The Report property returns this object, which is
        /// still being filled while a scan runs.
        /// </summary>
        private ScanReport _report;

        /// <summary>
        /// Flat file list produced by the indexing phase. It is cleared at the start of each Scan
        /// and consumed in order by ScanFiles.
        /// </summary>
        private readonly List<FileCandidate> _files = new List<FileCandidate>();
        /// <summary>
        /// A new instance is created at the start of each Scan. Code that polls progress should
        /// read the Progress property again after a scan starts, rather than keep an older
        /// reference.
        /// </summary>
        private ScanProgress _progress = new ScanProgress();

        /// <summary>
        /// onThreat may be null. When it is set, it is called synchronously on the scanning thread
        /// for each threat as soon as that threat is recorded.
        /// </summary>
        public Scanner(SignatureDatabase database, ScanOptions options, Action<Threat> onThreat)
        {
            _database = database;
            _options = options;
            _onThreat = onThreat;
        }

        public ScanProgress Progress { get { return _progress; } }
        public ScanReport Report { get { return _report; } }
        public bool IsRunning { get; private set; }

        /// <summary>
        /// Only requests a stop. Scan returns after its next flag check, with Cancelled set and
        /// Completed false in the report.
        /// </summary>
        public void Cancel()
        {
            _cancelled = true;
        }

        /// <summary>
        /// Pending directory on the indexing stack, with its depth below the scan root; the root
        /// itself has depth 0.
        /// </summary>
        private struct DirItem
        {
            public string Path;
            public int Depth;
            public DirItem(string path, int depth) { Path = path; Depth = depth; }
        }

        /// <summary>
        /// Runs one full scan of target.RootPath and returns the report, which is also kept in
        /// Report. IsRunning is true from the first line until the finally block clears it. Each
        /// call first clears the file list, the progress and the report.
        /// </summary>
        public ScanReport Scan(ScanTarget target)
        {
            IsRunning = true;
            _cancelled = false;
            _files.Clear();
            _progress = new ScanProgress();
            _progress.StartedAt = DateTime.Now;
            _progress.Phase = "正在建立文件索引";
            _progress.Indexing = true;

            _report = new ScanReport();
            _report.Target = target;
            _report.Options = _options;
            _report.StartedAt = DateTime.Now;

            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                // A root that no longer exists is reported as an error text rather than thrown.
                // The finally block still stamps the report and marks progress completed.
                if (!Directory.Exists(target.RootPath))
                {
                    _report.Error = "扫描目录不存在或已被拔出。";
                    return _report;
                }

                BuildIndex(target.RootPath);
                // Indexing stopped by cancellation skips the scan phase. Reaching the file limit
                // is not an error, so scanning continues with the partial index.
                if (_cancelled || _report.Error != null)
                    return _report;

                _progress.Phase = "正在扫描";
                _progress.Indexing = false;

                ScanFiles(target);
            }
            catch (Exception ex)
            {
                // Any exception escaping either phase becomes the report's error text, which makes
                // Completed false.
                _report.Error = "扫描过程中出现异常：" + ex.Message;
            }
            finally
            {
                sw.Stop();
                // Copies the final counters into the report and sets its status, whether the scan
                // finished, was cancelled or failed. Completed requires no cancellation and no
                // error; LimitReached alone leaves it true. Threats are sorted before progress is
                // marked completed.
                _report.FinishedAt = DateTime.Now;
                _report.FilesScanned = _progress.FilesScanned;
                _report.Directories = _progress.Directories;
                _report.Skipped = _progress.Skipped;
                _report.TotalFiles = _progress.TotalFiles;
                _report.BytesScanned = _progress.BytesScanned;
                _report.Cancelled = _cancelled;
                _report.Completed = !_cancelled && _report.Error == null;
                _report.LimitReached = _progress.LimitReached;
                _report.Threats.Sort(CompareThreats);

                _progress.Completed = true;
                _progress.Cancelled = _cancelled;
                // Phase priority is cancellation first, then error. A clean run with zero threats
                // is then given the more specific no-risk message.
                _progress.Phase = _cancelled ? "扫描已停止" :
                    (_report.Error == null ? "扫描完成" : "扫描异常");
                if (_report.Threats.Count == 0 && _report.Error == null && !_cancelled)
                    _progress.Phase = "扫描完成，未发现风险";
                IsRunning = false;
            }
            return _report;
        }

        /// <summary>
        /// Sort order: higher numeric Risk first, because b is compared against a, then file path
        /// ignoring case. Example: a threat whose Risk casts to 3 comes before one with 2 whatever
        /// their paths; with equal risk, C:\a sorts before C:\B.
        /// </summary>
        private static int CompareThreats(Threat a, Threat b)
        {
            int r = ((int)b.Risk).CompareTo((int)a.Risk);
            if (r != 0) return r;
            return string.Compare(a.FilePath, b.FilePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Depth-first walk from root: the most recently pushed subdirectory is visited next. A
        /// popped directory is dropped if its attributes cannot be read (counted as skipped), if it
        /// is a reparse point, or if it is excluded. Excluded directories are never expanded, so
        /// nothing below them is indexed. The whole walk stops on cancellation or at the file
        /// limit.
        /// </summary>
        private void BuildIndex(string root)
        {
            Stack<DirItem> stack = new Stack<DirItem>();
            stack.Push(new DirItem(root, 0));
            int dirCount = 0;

            while (stack.Count > 0)
            {
                if (_cancelled) return;
                DirItem item = stack.Pop();

                DirectoryInfo dir = new DirectoryInfo(item.Path);
                FileAttributes attr;
                try { attr = dir.Attributes; }
                catch { _progress.Skipped++; continue; }
                if ((attr & FileAttributes.ReparsePoint) != 0) continue; // 跳过符号链接/联接
                if (IsExcluded(item.Path)) continue;

                dirCount++;
                _progress.Directories = dirCount;
                // Every 16th directory (dirCount 16, 32, and so on) publishes the current path and
                // the running file count, which keeps progress writes infrequent.
                if ((dirCount & 0x0F) == 0)
                {
                    _progress.CurrentPath = item.Path;
                    _progress.TotalFiles = _files.Count;
                }

                try
                {
                    // A failure to list one directory's files counts once as skipped. Files
                    // already added from that directory stay in the index.
                    foreach (string fp in Directory.EnumerateFiles(item.Path))
                    {
                        if (_cancelled) return;
                        if (IsExcluded(fp)) continue;
                        // Checked before each add, so at most MaxFiles files are indexed. Reaching
                        // the cap returns at once, which leaves directories still on the stack
                        // unvisited.
                        if (_files.Count >= _options.MaxFiles)
                        {
                            _progress.LimitReached = true;
                            return;
                        }
                        // Files take their directory's depth, so files directly in the root have
                        // depth 0. This depth is later passed to the name analysis.
                        _files.Add(new FileCandidate { Path = fp, Depth = item.Depth });
                    }
                }
                catch { _progress.Skipped++; }

                // Subdirectories are expanded when Deep is set or the current depth is below
                // MaxDepth. Example: with MaxDepth 2, depths 0 and 1 are expanded. Directories at
                // depth 2 then have their files indexed, but their children are never pushed.
                if (_options.Deep || item.Depth < _options.MaxDepth)
                {
                    try
                    {
                        foreach (string dp in Directory.EnumerateDirectories(item.Path))
                        {
                            if (_cancelled) return;
                            string name = Path.GetFileName(dp);
                            // These two system folders are skipped by name at every level of the
                            // tree.
                            if (string.Equals(name, "System Volume Information", StringComparison.OrdinalIgnoreCase)) continue;
                            if (string.Equals(name, "$RECYCLE.BIN", StringComparison.OrdinalIgnoreCase)) continue;

                            // 跳过符号联接
                            try
                            {
                                // Reparse points are filtered here before pushing. A subdirectory
                                // whose attributes cannot be read is dropped silently, without
                                // counting as skipped; errors listing subdirectories are also
                                // ignored.
                                FileAttributes fa = File.GetAttributes(dp);
                                if ((fa & FileAttributes.ReparsePoint) != 0) continue;
                            }
                            catch { continue; }

                            stack.Push(new DirItem(dp, item.Depth + 1));
                        }
                    }
                    catch { }
                    _progress.TotalFiles = _files.Count;
                }
            }
            // Final count, reached only when the walk ends without cancellation or the file limit.
            _progress.TotalFiles = _files.Count;
        }

        // 排除项按完整路径比较；同时判断路径本身和其下级内容
        private bool IsExcluded(string path)
        {
            // With no exclusion list, or a path that cannot be resolved, nothing is excluded.
            // Exclusion entries are resolved with Path.GetFullPath, so a relative entry is taken
            // relative to the process's current directory. An entry that fails to resolve is
            // ignored.
            if (_options.ExcludedPaths == null) return false;
            string fullPath;
            try { fullPath = Path.GetFullPath(path); }
            catch { return false; }

            for (int i = 0; i < _options.ExcludedPaths.Count; i++)
            {
                string ex = _options.ExcludedPaths[i];
                if (string.IsNullOrEmpty(ex)) continue;
                try
                {
                    // The added backslash makes the prefix test match whole path segments only.
                    // Example: E:\tmp becomes E:\tmp\, which matches E:\tmp\a.exe by prefix and
                    // E:\tmp itself by the equality test, but not E:\tmpx\a.exe.
                    string exFull = Path.GetFullPath(ex).TrimEnd('\\') + "\\";
                    if (fullPath.StartsWith(exFull, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(fullPath.TrimEnd('\\'), exFull.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// Scans the index in order. An exception from ScanFile counts as skipped, but the file
        /// still counts as scanned, because FilesScanned is set to i + 1 after every attempt.
        /// TotalFiles is republished whenever i is a multiple of 32, starting with the first file.
        /// </summary>
        private void ScanFiles(ScanTarget target)
        {
            for (int i = 0; i < _files.Count; i++)
            {
                if (_cancelled) break;
                FileCandidate c = _files[i];
                _progress.CurrentPath = c.Path;
                try
                {
                    ScanFile(c, target);
                }
                catch
                {
                    _progress.Skipped++;
                }
                _progress.FilesScanned = i + 1;

                if ((i & 0x1F) == 0)
                    _progress.TotalFiles = _files.Count;
            }

            // The clamp and final total keep progress from reporting more files scanned than were
            // indexed.
            _progress.FilesScanned = Math.Min(_progress.FilesScanned, _files.Count);
            _progress.TotalFiles = _files.Count;
        }

        /// <summary>
        /// Runs every check on one file and records a Threat when any detection results. Name
        /// analysis always runs. Content analysis runs on the file prefix, the SHA-256 lookup runs
        /// for hash candidates within the size limit, and ZIP inspection runs last. Results are
        /// merged with AddAll, so a name found by two checks appears once. Exceptions from opening
        /// or reading the prefix propagate to ScanFiles and are counted there as skipped.
        /// </summary>
        private void ScanFile(FileCandidate candidate, ScanTarget target)
        {
            FileInfo fi = new FileInfo(candidate.Path);
            // The file may have been removed since it was indexed.
            if (!fi.Exists)
            {
                _progress.Skipped++;
                return;
            }

            FileAttributes attr;
            long size;
            DateTime modified;
            try
            {
                attr = fi.Attributes;
                size = fi.Length;
                modified = fi.LastWriteTime;
            }
            catch
            {
                _progress.Skipped++;
                return;
            }
            // The full file size is added even when only a prefix is read, or nothing at all.
            _progress.BytesScanned += size;

            string ext = Path.GetExtension(candidate.Path).ToLowerInvariant();
            string name = fi.Name;
            List<Detection> detections = _database.AnalyzeName(name, candidate.Path, candidate.Depth, attr);

            // 文件内容分析：需要读取文件头
            byte[] content = null;
            string text = null;
            bool isAutorun = string.Equals(name, "autorun.inf", StringComparison.OrdinalIgnoreCase);
            bool isLnk = string.Equals(ext, ".lnk", StringComparison.OrdinalIgnoreCase);

            // autorun.inf is read even if its extension is not a content candidate. Empty files
            // are never read, so content stays null for them.
            bool needContent = _database.IsContentCandidate(ext) || isAutorun;
            if (needContent && size > 0)
            {
                // Reads at most MaxContentBytes. Example: with a limit of 1,048,576, a 5 MB script
                // contributes only its first 1,048,576 bytes, while a 300 byte file is read whole.
                int readLimit = (int)Math.Min(size, _options.MaxContentBytes);
                content = ReadPrefix(candidate.Path, readLimit);
                if (content != null && content.Length > 0)
                {
                    text = DecodeText(content);
                    // Exactly one content analyzer runs: autorun.inf first, then .lnk, otherwise
                    // the extension-based one. A .lnk file only gets here if .lnk is itself a
                    // content candidate, since only candidates are read.
                    if (isAutorun)
                        AddAll(detections, _database.AnalyzeAutorun(text));
                    else if (isLnk)
                        AddAll(detections, _database.AnalyzeShortcut(text));
                    else
                        AddAll(detections, _database.AnalyzeContent(ext, text));
                }
            }

            // 已知病毒哈希
            string sha256 = null;
            // Files larger than MaxHashBytes are never hashed, whether or not their content was
            // read.
            bool needHash = _database.IsHashCandidate(ext) && size <= _options.MaxHashBytes;
            if (needHash)
            {
                try
                {
                    // When the prefix read already covers the whole file, those bytes are hashed
                    // directly; otherwise the file is read a second time as a stream.
                    if (content != null && content.Length == size)
                    {
                        using (SHA256 sha = SHA256.Create())
                            sha256 = ToHex(sha.ComputeHash(content));
                    }
                    else
                    {
                        sha256 = HashFile(candidate.Path);
                    }

                    HashSignature matched;
                    // A match adds one detection built from the stored signature and labelled as
                    // coming from the hash check. Hashing or lookup failures are swallowed, which
                    // can leave sha256 null on the threat.
                    if (_database.LookupHash(sha256, out matched))
                    {
                        AddAll(detections, new List<Detection>
                        {
                            new Detection(matched.Name, matched.Risk, matched.Description, "哈希特征")
                        });
                    }
                }
                catch { }
            }

            // 压缩包内部分析
            if (_options.ScanArchives && string.Equals(ext, ".zip", StringComparison.OrdinalIgnoreCase)
                && content != null && size <= 64L * 1024 * 1024)
            {
                // Runs only when archive scanning is on, the extension is .zip, the file is at
                // most 64 MiB, and its prefix was actually read. The last condition means .zip
                // must be a content candidate and the file must be non-empty.
                AddAll(detections, InspectArchive(candidate.Path));
            }

            if (detections.Count == 0) return;

            // The threat records the target's display name. Its other fields come from values
            // captured above rather than being read from disk again.
            Threat threat = new Threat(candidate.Path, detections, fi, target.DisplayName);
            threat.RelativePath = MakeRelativePath(target.RootPath, candidate.Path);
            threat.Sha256 = sha256;
            threat.Modified = modified;
            threat.Attributes = attr;
            threat.FileSize = size;

            // ThreatCount is updated right after the add, so the progress count matches the
            // report.
            _report.Threats.Add(threat);
            _progress.ThreatCount = _report.Threats.Count;

            if (_onThreat != null)
            {
                // Exceptions thrown by the callback are swallowed, so a failing handler cannot
                // abort the scan.
                try { _onThreat(threat); } catch { }
            }
        }

        /// <summary>
        /// Checks ZIP entries by name and, for small content candidates, by decompressed content.
        /// It returns at most one summary detection, for the first suspicious entry found. Limits
        /// are 80 named entries and 48 MiB of decompressed bytes in total, checked before each
        /// entry, so the entry that crosses the byte budget still finishes. A corrupt or unreadable
        /// archive yields an empty list.
        /// </summary>
        private List<Detection> InspectArchive(string path)
        {
            List<Detection> found = new List<Detection>();
            try
            {
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete))
                using (ZipArchive zip = new ZipArchive(fs, ZipArchiveMode.Read))
                {
                    int inspected = 0;
                    long bytesRead = 0;
                    for (int i = 0; i < zip.Entries.Count && inspected < 80 && bytesRead < 48L * 1024 * 1024; i++)
                    {
                        if (_cancelled) break;
                        ZipArchiveEntry entry = zip.Entries[i];
                        // Entries with an empty Name are folder entries; they are skipped and do
                        // not count toward the 80.
                        if (string.IsNullOrEmpty(entry.Name)) continue;
                        inspected++;

                        string entryName = entry.Name;
                        string entryExt = Path.GetExtension(entryName).ToLowerInvariant();

                        // Entry names are analyzed as if they lay one level below the root, with
                        // normal attributes and the archive's own path.
                        List<Detection> entryDet = _database.AnalyzeName(entryName, path, 1, FileAttributes.Normal);
                        List<Detection> collected = new List<Detection>();
                        AddAll(collected, entryDet);

                        // entry.Length is the uncompressed size the archive declares. The read
                        // loop also stops once 4 MiB has been buffered, so an entry whose real
                        // data is larger is cut short.
                        if (entry.Length > 0 && entry.Length <= 4L * 1024 * 1024 && _database.IsContentCandidate(entryExt))
                        {
                            try
                            {
                                using (Stream s = entry.Open())
                                using (MemoryStream ms = new MemoryStream())
                                {
                                    byte[] buf = new byte[32768];
                                    int r;
                                    while ((r = s.Read(buf, 0, buf.Length)) > 0)
                                    {
                                        ms.Write(buf, 0, r);
                                        bytesRead += r;
                                        if (ms.Length >= 4L * 1024 * 1024) break;
                                    }
                                    string entryText = DecodeText(ms.ToArray());
                                    AddAll(collected, _database.AnalyzeContent(entryExt, entryText));
                                }
                            }
                            catch { }
                        }

                        if (collected.Count > 0)
                        {
                            // The summary risk is the highest entry risk, but never below Medium.
                            // Example: detections all rated below Medium give a Medium summary,
                            // while one rated above Medium raises the summary to that level.
                            // Detection names are joined with the full-width semicolon.
                            RiskLevel risk = RiskLevel.Medium;
                            string names = "";
                            for (int k = 0; k < collected.Count; k++)
                            {
                                if (collected[k].Risk > risk) risk = collected[k].Risk;
                                if (k > 0) names += "；";
                                names += collected[k].Name;
                            }
                            AddAll(found, new List<Detection>
                            {
                                new Detection("Archive.SuspiciousEntry", risk,
                                    "ZIP 压缩包内发现可疑文件「" + entryName + "」（" + names + "），解压或运行前请谨慎。",
                                    "压缩包分析")
                            });
                            break; // 一条即可
                        }
                    }
                }
            }
            catch { }
            return found;
        }

        /// <summary>
        /// Returns path relative to root when it lies beneath it, otherwise just the file name.
        /// Example: root E:\ and path E:\docs\a.exe give docs\a.exe, while root E:\scan and path
        /// F:\b.exe give b.exe. Errors while resolving either path also fall back to the file name.
        /// </summary>
        internal static string MakeRelativePath(string root, string path)
        {
            try
            {
                string r = Path.GetFullPath(root).TrimEnd('\\') + "\\";
                string p = Path.GetFullPath(path);
                if (p.StartsWith(r, StringComparison.OrdinalIgnoreCase))
                    return p.Substring(r.Length);
            }
            catch { }
            return Path.GetFileName(path);
        }

        /// <summary>
        /// Appends each source detection whose Name is not already in target, compared
        /// case-insensitively; the first one seen wins. Because target grows during the loop,
        /// duplicates within source are dropped too. A null source adds nothing.
        /// </summary>
        private static void AddAll(List<Detection> target, List<Detection> source)
        {
            if (source == null) return;
            for (int i = 0; i < source.Count; i++)
            {
                bool dup = false;
                for (int j = 0; j < target.Count; j++)
                {
                    if (string.Equals(target[j].Name, source[i].Name, StringComparison.OrdinalIgnoreCase))
                    {
                        dup = true;
                        break;
                    }
                }
                if (!dup) target.Add(source[i]);
            }
        }

        private sealed class FileCandidate
        {
            public string Path;
            public int Depth;
        }

        /// <summary>
        /// Reads up to limit bytes from the start of the file. The length is recomputed from the
        /// open stream, because the file may have shrunk since its size was read. Read is repeated
        /// because one call may return fewer bytes than asked, and a trimmed copy is returned if
        /// the end comes early. Open and read exceptions propagate to the caller.
        /// </summary>
        private static byte[] ReadPrefix(string path, int limit)
        {
            if (limit <= 0) return new byte[0];
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete))
            {
                int len = (int)Math.Min(limit, fs.Length);
                byte[] buf = new byte[len];
                int read = 0;
                while (read < len)
                {
                    int r = fs.Read(buf, read, len - read);
                    if (r <= 0) break;
                    read += r;
                }
                if (read == len) return buf;
                byte[] trimmed = new byte[read];
                Array.Copy(buf, trimmed, read);
                return trimmed;
            }
        }

        /// <summary>
        /// Builds one searchable string from two decodings of the same bytes, joined by a newline:
        /// one character per byte, then UTF-16 little endian. An ASCII keyword stored as single
        /// bytes is contiguous in the first half, and one stored as UTF-16 is contiguous in the
        /// second. Example: bytes 52 00 55 00 4E 00 give R, NUL, U, NUL, N, NUL first and RUN
        /// second. Null or empty input returns an empty string.
        /// </summary>
        internal static string DecodeText(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0) return "";
            // Latin-1 保留全部字节值，ASCII 关键字在其中连续存在
            string latin;
            // If that code page cannot be obtained, ASCII is used instead. ASCII turns bytes above
            // 127 into question marks, but ASCII keywords still survive intact.
            try { latin = Encoding.GetEncoding(28591).GetString(bytes); }
            catch { latin = Encoding.ASCII.GetString(bytes); }

            string unicode;
            try { unicode = Encoding.Unicode.GetString(bytes); }
            catch { unicode = ""; }

            return latin + "\n" + unicode;
        }

        /// <summary>
        /// Streams the whole file through SHA-256 and returns lowercase hex. Any exception
        /// propagates to the caller.
        /// </summary>
        private static string HashFile(string path)
        {
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete))
            using (SHA256 sha = SHA256.Create())
            {
                return ToHex(sha.ComputeHash(fs));
            }
        }

        /// <summary>
        /// Returns an empty string instead of throwing when the file cannot be opened or read.
        /// </summary>
        internal static string ComputeSha256(string path)
        {
            try { return HashFile(path); }
            catch { return ""; }
        }

        /// <summary>
        /// Two lowercase hex digits per byte, so a 32-byte SHA-256 digest becomes 64 characters.
        /// Null input gives an empty string.
        /// </summary>
        internal static string ToHex(byte[] bytes)
        {
            if (bytes == null) return "";
            StringBuilder sb = new StringBuilder(bytes.Length * 2);
            for (int i = 0; i < bytes.Length; i++) sb.Append(bytes[i].ToString("x2"));
            return sb.ToString();
        }
    }
}
