/*
 * Data types shared by the scanner, the UI, the history and the report. Enums rank risk and track
 * what the user did with each threat. ScanTarget describes a drive or a folder. Detection and
 * Threat merge one file's engine hits into a single result whose Risk, name and category come from
 * its highest-risk detection. ScanOptions presets bound a scan, and ScanReport gathers the threats
 * and recomputes its counts from them on each call. Three rule types match by exact hash, by
 * wildcard file name and by text snippets in content.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace Welraro.UsbScanner
{
    /// <summary>
    /// 风险级别。Values rise with severity, so levels compare with &lt; and &gt;=; the quarantine
    /// index stores them as int.
    /// </summary>
    internal enum RiskLevel
    {
        /// <summary>
        /// Info is 0, the default value. A Threat built with no detections gets it explicitly, and
        /// ReportWriter styles it with class r0.
        /// </summary>
        Info,
        Low,
        Medium,
        High,
        Critical
    }

    /// <summary>
    /// 用户对风险文件的处理状态。Pending comes first, so a new Threat is pending.
    /// </summary>
    internal enum ThreatAction
    {
        /// <summary>
        /// Being 0, Pending is what a freshly constructed Threat holds in Action, and StateText
        /// shows it as "待处理".
        /// </summary>
        Pending,
        Quarantined,
        Ignored,
        Failed
    }

    /// <summary>
    /// 扫描目标：可移动磁盘或任意本地文件夹。
    /// </summary>
    internal sealed class ScanTarget
    {
        public string RootPath;
        public string DisplayName;
        public string DriveLetter;
        public string VolumeLabel;
        public string FileSystem;
        public bool IsRemovable;
        public bool IsFolder;
        public long TotalSize;
        public long FreeSpace;

        /// <summary>
        /// Returns the used fraction clamped to 0..1. For example, TotalSize 100 and FreeSpace 25
        /// give (100-25)/100 = 0.75. Folders, and drives whose size query failed, have TotalSize 0
        /// and return 0.
        /// </summary>
        public double UsedRatio
        {
            get
            {
                if (TotalSize <= 0)
                {
                    return 0;
                }
                return Math.Max(0, Math.Min(1, (double)(TotalSize - FreeSpace) / TotalSize));
            }
        }

        /// <summary>
        /// Any target with TotalSize 0 or less shows the folder caption, including a removable
        /// drive whose size could not be read.
        /// </summary>
        public string CapacityText
        {
            get
            {
                if (TotalSize <= 0)
                {
                    return "指定文件夹";
                }
                return Theme.FormatSize(TotalSize) + " · 剩余 " + Theme.FormatSize(FreeSpace);
            }
        }

        public static ScanTarget FromDrive(DriveInfo drive)
        {
            ScanTarget target = new ScanTarget();
            target.RootPath = drive.RootDirectory.FullName;
            // DriveInfo.Name is like "E:\", so the first two characters upper-cased give "E:".
            target.DriveLetter = drive.Name.Substring(0, 2).ToUpperInvariant();
            target.VolumeLabel = string.IsNullOrEmpty(drive.VolumeLabel) ? "可移动磁盘" : drive.VolumeLabel;
            target.DisplayName = target.VolumeLabel + " (" + target.DriveLetter + ")";
            target.FileSystem = string.IsNullOrEmpty(drive.DriveFormat) ? "未知格式" : drive.DriveFormat;
            target.IsRemovable = true;
            target.IsFolder = false;
            // Reading the sizes can throw, for example when the drive is not ready. Both then fall
            // back to 0, which UsedRatio and CapacityText treat as unknown.
            try
            {
                target.TotalSize = drive.TotalSize;
                target.FreeSpace = drive.TotalFreeSpace;
            }
            catch
            {
                target.TotalSize = 0;
                target.FreeSpace = 0;
            }
            return target;
        }

        /// <summary>
        /// Path.GetFullPath turns a relative path into an absolute one, and its exceptions for an
        /// invalid path are not caught here. Sizes stay 0, so the target shows as a folder.
        /// </summary>
        public static ScanTarget FromFolder(string folder)
        {
            string fullPath = Path.GetFullPath(folder);
            DirectoryInfo info = new DirectoryInfo(fullPath);
            ScanTarget target = new ScanTarget();
            target.RootPath = fullPath;
            target.DriveLetter = "文件夹";
            // When DirectoryInfo.Name is empty, the full path is used as the label.
            target.VolumeLabel = string.IsNullOrEmpty(info.Name) ? fullPath : info.Name;
            target.DisplayName = target.VolumeLabel;
            target.FileSystem = "指定文件夹";
            target.IsRemovable = false;
            target.IsFolder = true;
            return target;
        }
    }

    /// <summary>
    /// 将检测到的技术名称转换为面向普通用户的简明风险描述。
    /// </summary>
    internal static class DetectionText
    {
        /// <summary>
        /// Maps a technical detection name to short Chinese text. Null or empty gives a generic
        /// label, and known names use the table below. Any other name falls back to its last
        /// dot-separated part.
        /// </summary>
        public static string Friendly(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return "可疑文件";
            }

            switch (name)
            {
                case "Worm.Autorun.USB": return "U盘自动运行配置";
                case "Suspicious.Autorun": return "自动运行配置";
                case "Worm.VBS.USBSpread": return "U盘蠕虫脚本";
                case "Worm.VBS.AutorunWriter": return "自动运行写入脚本";
                case "Trojan.PowerShell.Downloader": return "PowerShell 下载器";
                case "HackTool.PowerShell.Encoded": return "隐藏 PowerShell 命令";
                case "Trojan.Script.WScriptRun": return "脚本启动器";
                case "Trojan.HTA.Launcher": return "HTA 启动器";
                case "Worm.BAT.USBSpread": return "批处理传播脚本";
                case "Trojan.BAT.Downloader": return "批处理下载器";
                case "Document.Macro.AutoExec": return "宏自动执行";
                case "Persistence.Registry.Run": return "开机启动项";
                case "Suspicious.Base64.Payload": return "编码载荷";
                case "Suspicious.SystemFileOnUsb": return "系统文件同名伪装";
                case "Suspicious.DoubleExtension": return "双扩展名伪装";
                case "Suspicious.LureName": return "诱导性文件名";
                case "Suspicious.HiddenExecutable": return "隐藏可执行文件";
                case "Suspicious.HiddenAutorun": return "隐藏自动运行配置";
                case "Trojan.LNK.Launcher": return "可疑快捷方式";
                case "Archive.SuspiciousEntry": return "压缩包内可疑文件";
                case "Test.EICAR": return "EICAR 测试文件";
                case "Test.SafeSample": return "无害自检样本";
                case "Test.ExternalHash": return "外部哈希样本";
                case "Test.Quarantine": return "隔离测试样本";
            }

            // "Worm.Foo.Bar" gives "Bar". A name with no dot, or ending in a dot such as "Foo.",
            // is returned whole.
            int dot = name.LastIndexOf('.');
            if (dot >= 0 && dot < name.Length - 1)
            {
                return name.Substring(dot + 1);
            }
            return name;
        }
    }

    /// <summary>
    /// 单个检测结果的标准化描述。
    /// </summary>
    internal sealed class Detection
    {
        public string Name;
        public string DisplayName;
        public string Description;
        public RiskLevel Risk;
        public string Engine;

        public Detection(string name, RiskLevel risk, string description, string engine)
        {
            Name = name;
            // DisplayName is computed once here, so changing Name afterwards does not update it.
            DisplayName = DetectionText.Friendly(name);
            Risk = risk;
            Description = description;
            Engine = engine;
        }
    }

    /// <summary>
    /// 发现的可疑文件信息。
    /// </summary>
    internal sealed class Threat
    {
        public string FilePath;
        public string RelativePath;
        public string FileName;
        public string DirectoryName;
        public string Extension;
        public long FileSize;
        public DateTime Modified;
        public FileAttributes Attributes;
        public string Sha256;
        public string SourceLabel;
        public RiskLevel Risk;
        public string ThreatName;
        public string Category;
        public string Description;
        public bool Selected;
        public ThreatAction Action;
        public string ActionNote;
        public List<Detection> Detections = new List<Detection>();

        /// <summary>
        /// Merges a file's detections into one result. The list must not be null. Duplicates by
        /// name are dropped and the rest are sorted from highest risk down. The summary fields are
        /// then taken from the first entry, and the descriptions are joined.
        /// </summary>
        public Threat(string path, List<Detection> detections, FileInfo file, string sourceLabel)
        {
            FilePath = path;
            RelativePath = Path.GetFileName(path);
            FileName = Path.GetFileName(path);
            DirectoryName = Path.GetDirectoryName(path);
            Extension = Path.GetExtension(path);
            // A null file, or a failure while reading its metadata, leaves FileSize 0, Modified at
            // DateTime.MinValue and Attributes at 0.
            if (file != null)
            {
                try
                {
                    FileSize = file.Length;
                    Modified = file.LastWriteTime;
                    Attributes = file.Attributes;
                }
                catch
                {
                }
            }
            SourceLabel = sourceLabel;

            for (int i = 0; i < detections.Count; i++)
            {
                // Names compare case-insensitively and the first occurrence wins, even if a later
                // copy has a higher risk. Given "Test.EICAR" at Low and then "test.eicar" at High,
                // only the Low one is kept.
                bool duplicate = false;
                for (int j = 0; j < Detections.Count; j++)
                {
                    if (string.Equals(Detections[j].Name, detections[i].Name, StringComparison.OrdinalIgnoreCase))
                    {
                        duplicate = true;
                        break;
                    }
                }
                if (!duplicate)
                {
                    Detections.Add(detections[i]);
                }
            }

            // Comparing b to a gives descending order. List.Sort is not stable, so detections of
            // equal risk may come out in any order.
            Detections.Sort(delegate(Detection a, Detection b)
            {
                return b.Risk.CompareTo(a.Risk);
            });

            // After sorting, index 0 holds the highest risk, so it decides Risk, ThreatName and
            // Category for the whole file.
            if (Detections.Count > 0)
            {
                Risk = Detections[0].Risk;
                ThreatName = Detections[0].Name;
                Category = Detections[0].Engine;
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < Detections.Count; i++)
                {
                    if (i > 0)
                    {
                        // Descriptions are joined with a full-width semicolon, in the sorted
                        // order.
                        sb.Append("；");
                    }
                    sb.Append(Detections[i].Description);
                }
                Description = sb.ToString();
            }
            else
            {
                // With an empty list the threat still exists at Info level with a generic name and
                // text, and FriendlyName falls back the same way.
                Risk = RiskLevel.Info;
                ThreatName = "Suspicious.File";
                Category = "启发式";
                Description = "文件存在可疑特征，建议进一步确认。";
            }
        }

        public string RiskText
        {
            get { return Theme.RiskText(Risk); }
        }

        public string FriendlyName
        {
            get
            {
                return Detections.Count > 0 ? Detections[0].DisplayName : "可疑文件";
            }
        }

        /// <summary>
        /// One detection gives its name. Three give the top name plus a count of the others, for
        /// example "Worm.Autorun.USB  +2".
        /// </summary>
        public string TechnicalName
        {
            get
            {
                if (Detections.Count == 0)
                {
                    return ThreatName;
                }
                if (Detections.Count == 1)
                {
                    return Detections[0].Name;
                }
                return Detections[0].Name + "  +" + (Detections.Count - 1);
            }
        }

        /// <summary>
        /// Same shape as TechnicalName but built from the friendly names, for example "U盘自动运行配置
        /// +2".
        /// </summary>
        public string DetectionSummary
        {
            get
            {
                if (Detections.Count == 0)
                {
                    return ThreatName;
                }
                if (Detections.Count == 1)
                {
                    return Detections[0].DisplayName;
                }
                return Detections[0].DisplayName + "  +" + (Detections.Count - 1);
            }
        }

        public string StateText
        {
            get
            {
                switch (Action)
                {
                    case ThreatAction.Quarantined: return "已隔离";
                    case ThreatAction.Ignored: return "已忽略";
                    case ThreatAction.Failed: return "隔离失败";
                    default: return "待处理";
                }
            }
        }
    }

    /// <summary>
    /// 扫描参数。
    /// </summary>
    internal sealed class ScanOptions
    {
        /// <summary>
        /// Quick() sets the same values as the field defaults. Full() lifts the depth and
        /// file-count limits. Neither preset touches MaxHashBytes, ScanArchives or Heuristic, so
        /// those keep their defaults.
        /// </summary>
        public bool Deep;
        public bool ScanArchives = true;
        public bool Heuristic = true;
        public int MaxDepth = 3;
        public int MaxFiles = 15000;
        public int MaxContentBytes = 8 * 1024 * 1024;
        public long MaxHashBytes = 64L * 1024 * 1024;
        public List<string> ExcludedPaths = new List<string>();

        public static ScanOptions Quick()
        {
            return new ScanOptions
            {
                Deep = false,
                MaxDepth = 3,
                MaxFiles = 15000,
                MaxContentBytes = 8 * 1024 * 1024
            };
        }

        public static ScanOptions Full()
        {
            return new ScanOptions
            {
                Deep = true,
                MaxDepth = int.MaxValue,
                MaxFiles = 400000,
                MaxContentBytes = 8 * 1024 * 1024
            };
        }

        public string ModeText
        {
            get { return Deep ? "全面扫描" : "快速扫描"; }
        }
    }

    /// <summary>
    /// 实时进度快照。
    /// </summary>
    internal sealed class ScanProgress
    {
        public bool Indexing;
        public int TotalFiles;
        public int FilesScanned;
        public int Directories;
        public int Skipped;
        public int ThreatCount;
        public long BytesScanned;
        public string Phase = "就绪";
        public string CurrentPath = "";
        public bool Completed;
        public bool Cancelled;
        public bool LimitReached;
        public DateTime StartedAt;
    }

    /// <summary>
    /// 扫描完成后返回的报告。
    /// </summary>
    internal sealed class ScanReport
    {
        public ScanTarget Target;
        public ScanOptions Options;
        public DateTime StartedAt;
        public DateTime FinishedAt;
        public int FilesScanned;
        public int Directories;
        public int Skipped;
        public int TotalFiles;
        public long BytesScanned;
        public bool Cancelled;
        public bool Completed;
        public bool LimitReached;
        public string Error;
        public List<Threat> Threats = new List<Threat>();

        /// <summary>
        /// FinishedAt left at DateTime.MinValue means the scan has not finished, so the time is
        /// measured to now and grows on each read.
        /// </summary>
        public TimeSpan Duration
        {
            get
            {
                DateTime end = FinishedAt == DateTime.MinValue ? DateTime.Now : FinishedAt;
                return end - StartedAt;
            }
        }

        public int ThreatCount { get { return Threats.Count; } }

        /// <summary>
        /// The comparison is inclusive and relies on the rising enum order: CountAtLeast(High)
        /// counts both High and Critical threats.
        /// </summary>
        public int CountAtLeast(RiskLevel risk)
        {
            int count = 0;
            for (int i = 0; i < Threats.Count; i++)
            {
                if (Threats[i].Risk >= risk)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Only threats still Pending count. A quarantined or ignored threat whose Selected flag is
        /// still true is left out.
        /// </summary>
        public int SelectedCount
        {
            get
            {
                int count = 0;
                for (int i = 0; i < Threats.Count; i++)
                {
                    if (Threats[i].Selected && Threats[i].Action == ThreatAction.Pending)
                    {
                        count++;
                    }
                }
                return count;
            }
        }
    }

    /// <summary>
    /// 精确哈希规则。
    /// </summary>
    internal sealed class HashSignature
    {
        public string Hash;
        public string Name;
        public RiskLevel Risk;
        public string Description;

        public HashSignature(string hash, string name, RiskLevel risk, string description)
        {
            // The hash is stored exactly as passed, with no case change or trimming here.
            Hash = hash;
            Name = name;
            Risk = risk;
            Description = description;
        }
    }

    /// <summary>
    /// 文件名规则。
    /// </summary>
    internal sealed class NamePatternRule
    {
        public string Pattern;
        public string Name;
        public RiskLevel Risk;
        public string Description;

        public NamePatternRule(string pattern, string name, RiskLevel risk, string description)
        {
            Pattern = pattern;
            Name = name;
            Risk = risk;
            Description = description;
        }

        /// <summary>
        /// A null or empty pattern or name never matches. Otherwise the match is a case-insensitive
        /// wildcard match against the whole name, where '*' matches any run of characters and '?'
        /// matches exactly one.
        /// </summary>
        public bool Matches(string fileName)
        {
            if (string.IsNullOrEmpty(Pattern) || string.IsNullOrEmpty(fileName))
            {
                return false;
            }
            return Wildcard(Pattern, fileName);
        }

        /// <summary>
        /// Greedy matching with backtracking to the most recent '*'. star holds that star's
        /// position in the pattern and match holds where its matched text ends. On a mismatch the
        /// star takes one more character and matching resumes after it. Tracing "*.exe" against
        /// "a.exe": the star is recorded, "." fails against "a", the star absorbs "a", and ".exe"
        /// then matches.
        /// </summary>
        private static bool Wildcard(string pattern, string text)
        {
            int p = 0;
            int t = 0;
            int star = -1;
            int match = 0;
            while (t < text.Length)
            {
                if (p < pattern.Length && (pattern[p] == '?' || char.ToLowerInvariant(pattern[p]) == char.ToLowerInvariant(text[t])))
                {
                    p++;
                    t++;
                }
                else if (p < pattern.Length && pattern[p] == '*')
                {
                    star = p;
                    match = t;
                    p++;
                }
                else if (star >= 0)
                {
                    // This is the backtrack step: the last star claims one more character of text
                    // and the pattern restarts just after that star.
                    p = star + 1;
                    match++;
                    t = match;
                }
                else
                {
                    return false;
                }
            }
            // Trailing stars can match nothing. Pattern "abc*" against "abc" ends with "*" unread,
            // and this loop consumes it so the match succeeds.
            while (p < pattern.Length && pattern[p] == '*')
            {
                p++;
            }
            return p == pattern.Length;
        }
    }

    /// <summary>
    /// 内容片段规则。
    /// </summary>
    internal sealed class ContentRule
    {
        public string Name;
        public RiskLevel Risk;
        public string Description;
        public string[] Extensions;
        public string[] AllOf;
        public string[] AnyOf;

        public ContentRule(string name, RiskLevel risk, string description, string[] extensions, string[] allOf, string[] anyOf)
        {
            Name = name;
            Risk = risk;
            Description = description;
            Extensions = extensions;
            AllOf = allOf;
            AnyOf = anyOf;
        }

        /// <summary>
        /// The extension test passes when the list is null or empty, or when an entry is "*" or
        /// equals the extension, ignoring case. The extension is compared exactly as passed, so
        /// ".vbs" and "vbs" do not match each other. Every AllOf string must then appear, and at
        /// least one AnyOf string must appear when AnyOf has entries.
        /// </summary>
        public bool Matches(string extension, string text)
        {
            bool extOk = Extensions == null || Extensions.Length == 0;
            if (!extOk)
            {
                for (int i = 0; i < Extensions.Length; i++)
                {
                    if (string.Equals(Extensions[i], "*", StringComparison.Ordinal)
                        || string.Equals(Extensions[i], extension, StringComparison.OrdinalIgnoreCase))
                    {
                        extOk = true;
                        break;
                    }
                }
            }
            if (!extOk)
            {
                return false;
            }
            if (AllOf != null)
            {
                for (int i = 0; i < AllOf.Length; i++)
                {
                    // This is a case-insensitive substring search over the whole text, with no
                    // word boundaries, so "run" also matches inside "autorun". text must be
                    // non-null once AllOf or AnyOf has entries.
                    if (text.IndexOf(AllOf[i], StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        return false;
                    }
                }
            }
            if (AnyOf != null && AnyOf.Length > 0)
            {
                bool hit = false;
                for (int i = 0; i < AnyOf.Length; i++)
                {
                    if (text.IndexOf(AnyOf[i], StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        hit = true;
                        break;
                    }
                }
                // An AnyOf list that is null or empty adds no condition, so a rule with only AllOf
                // matches on those strings alone.
                if (!hit)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
