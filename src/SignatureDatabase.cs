/*
 * Holds the scanner's detection data and turns file names, file text, autorun.inf text and
 * shortcut text into lists of Detection results. The constructor fills in-memory sets of
 * extensions and names, adds one built-in hash entry and a fixed list of content rules, and then
 * merges an optional pipe-separated external file. CreateWithUserDatabase also merges every .vdb
 * and .txt file from a folder, followed by a per-user file. The extension checks say whether a
 * file should be hashed with SHA-256 or have its text analyzed. LookupHash and the Analyze methods
 * then produce the results, and each Analyze method returns a new list in which AddDetection keeps
 * only the first detection with a given name. All state lives in instance fields, and these change
 * only during construction and through AddHash, AddRule and the Load methods.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Welraro.UsbScanner
{
    /// <summary>
    /// 病毒特征库 Ver1.0.
    /// 提供四类能力：
    ///   1. 已知病毒样本的 SHA-256 精准识别（内置样本 + 用户导入样本库）
    ///   2. 伪装命名 / 双扩展名 / 隐藏属性 等名称特征
    ///   3. autorun.inf / 快捷方式 / 脚本 中的可执行体关联
    ///   4. 高风险脚本内容特征（下载执行、Base64 解码执行、持久化等）
    /// 内置样本均为无害的自检占位，用于验证引擎工作是否正常；
    /// 真实样本通过“导入病毒库”按 SHA-256 扩展，不会内置任何真实恶意载荷。
    /// </summary>
    internal sealed class SignatureDatabase
    {
        public const string Version = "2026.11.15";                // 病毒库版本
        public const string VersionFull = "2026.11.15.1";          // 完整版本号

        /// <summary>
        /// Maps a 64-character SHA-256 string to its signature. The key comparer ignores case, so
        /// lower-case and upper-case hex both find the same entry.
        /// </summary>
        private readonly Dictionary<string, HashSignature> _hashes =
            new Dictionary<string, HashSignature>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Content rules are checked in insertion order: first the built-in list, then any text
        /// rules loaded from external files.
        /// </summary>
        private readonly List<ContentRule> _contentRules = new List<ContentRule>();
        /// <summary>
        /// Stores bare extensions without a dot. AnalyzeName looks up the inner extension here
        /// after stripping its dot, for example "jpg" from "photo.jpg.exe".
        /// </summary>
        private readonly HashSet<string> _doubleExtensionBases = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Stores full file names with their extension. A name listed twice in BuildSets is stored
        /// once, so the count reflects distinct names.
        /// </summary>
        private readonly HashSet<string> _rootSystemNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Stores bare names without an extension. Lookups compare whole names exactly (ignoring
        /// case), not substrings.
        /// </summary>
        private readonly HashSet<string> _lureNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The three extension sets below store entries with a leading dot. This matches the form
        /// returned by Path.GetExtension.
        /// </summary>
        private readonly HashSet<string> _executableExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _contentExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _hashExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Filled only from "name" lines in external files. Each entry is tried against the file
        /// name in AnalyzeName.
        /// </summary>
        private readonly List<NamePatternRule> _userNameRules = new List<NamePatternRule>();

        /// <summary>
        /// LoadExternal adds to this counter each time it loads entries, including when it is
        /// called through LoadExternalDirectory.
        /// </summary>
        public int ExternalCount { get; private set; }
        public int HashCount { get { return _hashes.Count; } }
        public int NameRuleCount
        {
            // The sum of the four name collections plus a fixed 1. Entries added by the Load
            // methods raise this value.
            get { return _doubleExtensionBases.Count + _rootSystemNames.Count + _lureNames.Count + _userNameRules.Count + 1; }
        }
        /// <summary>
        /// The content rule count plus a fixed 4. External "text" rules raise it, because they are
        /// appended to _contentRules.
        /// </summary>
        public int BehaviorRuleCount { get { return _contentRules.Count + 4; } }
        public int TotalRuleCount { get { return HashCount + NameRuleCount + BehaviorRuleCount; } }

        /// <summary>
        /// Builds the database with only the built-in data and no external file.
        /// </summary>
        public SignatureDatabase() : this(null) { }

        public SignatureDatabase(string externalPath)
        {
            // The built-in sets, hashes and rules are built first. An external file can then add
            // to them, but it cannot replace a built-in hash, because AddHash keeps the first
            // entry for each key.
            BuildSets();
            BuildHashes();
            BuildContentRules();
            // A null or empty path, or one that does not exist on disk, skips loading without
            // error.
            if (!string.IsNullOrEmpty(externalPath) && File.Exists(externalPath))
            {
                ExternalCount = LoadExternal(externalPath);
            }
        }

        #region 构建特征集

        /// <summary>
        /// Fills the six lookup sets from literal arrays. HashSet.Add ignores repeats, so duplicate
        /// literals have no effect.
        /// </summary>
        private void BuildSets()
        {
            // 常见文档 / 说明 / 程序扩展名：用于识别双扩展名伪装
            string[] bases = {
                "jpg","jpeg","png","gif","bmp","webp","psd","tif","tiff","heic","raw",
                "doc","docx","xls","xlsx","ppt","pptx","pdf","txt","rtf","csv","xml","html","htm","epub","mobi","wps","et","dps",
                "mp3","mp4","avi","mkv","mov","wmv","flac","wav","ogg","amr","flv","swf",
                "zip","rar","7z","tar","gz","iso","img","vhd","apk","exe","py","java","class","jar","msi","msp","cpl","ocx","drv","vxd","sys","bin"
            };
            foreach (string b in bases) _doubleExtensionBases.Add(b);

            // Windows 核心系统程序：正常不会出现在 U 盘根目录
            string[] system = {
                "svchost.exe","lsass.exe","winlogon.exe","services.exe","csrss.exe","smss.exe",
                "spoolsv.exe","taskhost.exe","taskhostw.exe","rundll32.exe","regsvr32.exe",
                "cmd.exe","powershell.exe","wscript.exe","cscript.exe","mshta.exe",
                "explorer.exe","wininit.exe","userinit.exe","logonui.exe","dwm.exe","sihost.exe",
                "ctfmon.exe","conhost.exe","dllhost.exe","fontdrvhost.exe","searchindexer.exe",
                "audiodg.exe","wudfhost.exe","consent.exe","wusa.exe",
                "lsm.exe","spoolss.exe","winlogon.exe","ntoskrnl.exe","hal.dll"
            };
            foreach (string s in system) _rootSystemNames.Add(s);

            // 常见诱导性命名
            string[] lures = {
                "照片","我的照片","相册","图片","视频","电影","重要文件","重要资料","资料","文件","文档",
                "备份","优盘","U盘","优盘文件","U盘文件","新建文件夹","简历","合同","发票","订单","成绩单",
                "通讯录","照片集","我的文档","我的视频","我的音乐","学习资料","工作资料","客户资料",
                "财务报表","工资表","名单","通讯录备份","手机照片","微信文件","QQ文件","截图","录像",
                "视频文件","图片文件","U盘备份","优盘备份","新文件夹","未命名","说明","安装","驱动",
                "工具","破解","激活","报价单","对账单","投标文件","项目资料","身份证","银行卡",
                "密码","私密照片","公司资料"
            };
            foreach (string s in lures) _lureNames.Add(s);

            // 可执行文件的扩展名
            string[] exec = {".exe",".scr",".com",".pif",".bat",".cmd",".vbs",".vbe",".js",".jse",".wsf",".wsh",".hta",".lnk",".ps1",".reg"};
            foreach (string e in exec) _executableExtensions.Add(e);

            // 参与文本行为分析的文件类型
            string[] content = {".exe",".dll",".sys",".scr",".com",".bat",".cmd",".vbs",".vbe",".js",".jse",".wsf",".wsh",".hta",".ps1",".inf",".reg",".lnk",".zip",".txt",".doc",".xls",".ppt",".docm",".xlsm",".pptm",".docx",".xlsx",".pptx"};
            foreach (string e in content) _contentExtensions.Add(e);

            // 需要计算 SHA-256 的文件类型（包含文档宏与压缩包）
            string[] hashable = {".exe",".dll",".sys",".scr",".com",".bat",".cmd",".vbs",".vbe",".js",".jse",".wsf",".wsh",".hta",".ps1",".lnk",".zip",".docm",".xlsm",".pptm"};
            foreach (string e in hashable) _hashExtensions.Add(e);
        }

        /// <summary>
        /// Registers the only built-in hash signature. Other hashes come from external "hash"
        /// lines.
        /// </summary>
        private void BuildHashes()
        {
            // 内置：EICAR 测试文件（无害，标准反病毒自检文件）
            AddHash(new HashSignature(
                "275a021bbfb6489e54d471899f7db9d1663fc695ec2fe2a2c4538aabf651fd0f",
                "Test.EICAR", RiskLevel.Info,
                "EICAR 标准反病毒测试文件（无害），用于验证查毒引擎是否正常工作。"));
        }

        /// <summary>
        /// Normalizes the key by trimming it and upper-casing it. The key must then be exactly 64
        /// characters, or the entry is silently dropped. If the key is already present, the
        /// existing signature is kept, so the first registration of a hash wins. Null signatures
        /// and empty hashes are ignored.
        /// </summary>
        public void AddHash(HashSignature signature)
        {
            if (signature == null || string.IsNullOrEmpty(signature.Hash)) return;
            string key = signature.Hash.Trim().ToUpperInvariant();
            if (key.Length != 64) return;
            if (!_hashes.ContainsKey(key)) _hashes[key] = signature;
        }

        /// <summary>
        /// Each rule takes a name, a risk level, a message, the extensions it applies to and two
        /// token arrays; the second array is null in several rules. ContentRule.Matches decides the
        /// match from the extension and text passed to AnalyzeContent. The rule names here are all
        /// distinct, so every rule can appear in a single result list.
        /// </summary>
        private void BuildContentRules()
        {
            // ===== VBScript / JScript 蠕虫与下载器 =====
            AddRule(new ContentRule("Worm.VBS.USBSpread", RiskLevel.High,
                "脚本会枚举磁盘并复制自身，符合 U 盘蠕虫的传播行为。",
                new[] { ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh" },
                new[] { "createobject", "scripting.filesystemobject" },
                new[] { "copyfile", "copyfolder", "drives" }));

            AddRule(new ContentRule("Worm.VBS.AutorunWriter", RiskLevel.High,
                "脚本试图创建或改写 autorun.inf，常见于 U 盘自动运行型病毒。",
                new[] { ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh" },
                new[] { "autorun.inf" },
                new[] { "write", "create", "open", ".run" }));

            AddRule(new ContentRule("Trojan.PowerShell.Downloader", RiskLevel.High,
                "PowerShell 脚本包含下载与执行指令，可能从网络获取恶意程序。",
                new[] { ".ps1", ".txt", ".bat", ".cmd", ".vbs", ".js", ".hta" },
                new[] { "invoke-expression" },
                new[] { "downloadstring", "downloadfile", "net.webclient" }));

            AddRule(new ContentRule("HackTool.PowerShell.Encoded", RiskLevel.High,
                "PowerShell 使用编码命令隐藏真实脚本内容，常见于无文件攻击。",
                new[] { ".ps1", ".txt", ".bat", ".cmd", ".lnk" },
                new[] { "powershell" },
                new[] { "-encodedcommand", "-enc ", "frombase64string" }));

            AddRule(new ContentRule("Trojan.Script.WScriptRun", RiskLevel.Medium,
                "脚本通过 WScript.Shell 启动外部程序，若来源不明应谨慎处理。",
                new[] { ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh", ".hta" },
                new[] { "createobject", "wscript.shell" },
                new[] { ".run", "run " }));

            AddRule(new ContentRule("Trojan.HTA.Launcher", RiskLevel.High,
                "HTA 程序包含脚本启动逻辑，常被用作 U 盘钓鱼或下载器。",
                new[] { ".hta" },
                new[] { "wscript.shell" },
                new[] { "run", "exec" }));

            AddRule(new ContentRule("Worm.BAT.USBSpread", RiskLevel.Medium,
                "批处理同时使用隐藏属性与复制命令，可能试图隐藏并传播文件。",
                new[] { ".bat", ".cmd" },
                new[] { "attrib" },
                new[] { "+s +h", "+h +s", "copy " }));

            AddRule(new ContentRule("Trojan.BAT.Downloader", RiskLevel.High,
                "批处理包含下载或远程执行命令，可能下载未知程序。",
                new[] { ".bat", ".cmd" },
                new[] { "powershell" },
                new[] { "downloadstring", "downloadfile", "invoke-webrequest", "bitsadmin" }));

            AddRule(new ContentRule("Document.Macro.AutoExec", RiskLevel.Medium,
                "宏文档包含自动执行入口和外部对象调用，打开前请确认来源。",
                new[] { ".doc", ".xls", ".ppt", ".docm", ".xlsm", ".pptm" },
                new[] { "createobject" },
                new[] { "autoopen", "auto_open", "document_open", "workbook_open" }));

            AddRule(new ContentRule("Persistence.Registry.Run", RiskLevel.Medium,
                "注册表文件写入启动项，可能让程序随 Windows 自动运行。",
                new[] { ".reg" },
                new[] { "currentversion\\run" },
                null));

            AddRule(new ContentRule("Suspicious.Base64.Payload", RiskLevel.Medium,
                "文件中存在超长 Base64 数据并伴随解码执行行为。",
                new[] { ".vbs", ".js", ".ps1", ".bat", ".cmd", ".hta", ".txt" },
                new[] { "frombase64string" },
                new[] { "execute", "run", "eval" }));

            AddRule(new ContentRule("Worm.VBS.OutlookSpread", RiskLevel.High,
                "脚本试图通过 Outlook 自动发送带附件邮件，符合邮件蠕虫行为。",
                new[] { ".vbs", ".vbe", ".js", ".jse" },
                new[] { "outlook.application", "createitem" },
                new[] { ".send", "recipients" }));

            AddRule(new ContentRule("Trojan.JS.Downloader", RiskLevel.High,
                "JScript/HTA 通过 XMLHTTP 与 ADODB.Stream 下载并保存文件。",
                new[] { ".js", ".jse", ".hta" },
                new[] { "msxml2.xmlhttp", "adodb.stream" },
                new[] { "savetofile", ".open" }));

            AddRule(new ContentRule("Trojan.VBS.Downloader", RiskLevel.High,
                "VBScript 使用网络组件下载文件并写入本地磁盘。",
                new[] { ".vbs", ".vbe" },
                new[] { "msxml2.xmlhttp", "adodb.stream" },
                null));

            AddRule(new ContentRule("Worm.BAT.AutorunWriter", RiskLevel.High,
                "批处理同时生成 autorun.inf 并复制文件，可能用于制作 U 盘传播链。",
                new[] { ".bat", ".cmd" },
                new[] { "autorun.inf", "copy" },
                new[] { "attrib", "echo" }));

            AddRule(new ContentRule("Worm.BAT.LNKSpread", RiskLevel.Medium,
                "批处理批量复制快捷方式，可能试图伪造 U 盘文件入口。",
                new[] { ".bat", ".cmd" },
                new[] { ".lnk", "copy" },
                new[] { "for %%", "for /r" }));

            AddRule(new ContentRule("HackTool.PowerShell.Hidden", RiskLevel.High,
                "PowerShell 以隐藏窗口并绕过执行策略运行，常用于投放恶意载荷。",
                new[] { ".ps1", ".bat", ".cmd", ".txt", ".lnk" },
                new[] { "-windowstyle hidden", "-executionpolicy bypass" },
                null));

            AddRule(new ContentRule("HackTool.PowerShell.AmsiBypass", RiskLevel.High,
                "脚本包含绕过 AMSI 安全扫描的已知代码片段。",
                new[] { ".ps1", ".txt", ".bat", ".cmd" },
                new[] { "amsi" },
                new[] { "amsiutils", "amsiinitfailed", "amsi.dll" }));

            AddRule(new ContentRule("HackTool.WMI.Exec", RiskLevel.Medium,
                "脚本通过 WMI 创建进程，可能用于隐蔽执行命令。",
                new[] { ".vbs", ".js", ".ps1", ".bat", ".cmd" },
                new[] { "win32_process" },
                new[] { "create", "call" }));

            AddRule(new ContentRule("Persistence.Schtasks", RiskLevel.Medium,
                "脚本使用计划任务建立持久化，可能让程序长期自动运行。",
                new[] { ".bat", ".cmd", ".ps1", ".vbs", ".js" },
                new[] { "schtasks" },
                new[] { "/create", "/change" }));

            AddRule(new ContentRule("Suspicious.Regsvr32.Scrobj", RiskLevel.High,
                "regsvr32 调用 scrobj.dll 加载远程脚本，属于常见的无文件执行方式。",
                new[] { ".bat", ".cmd", ".ps1", ".vbs", ".js", ".txt", ".lnk" },
                new[] { "regsvr32", "scrobj.dll" },
                new[] { "http://", "https://" }));

            AddRule(new ContentRule("Suspicious.Rundll32.Script", RiskLevel.High,
                "rundll32 被用于执行脚本或远程内容，请确认来源。",
                new[] { ".bat", ".cmd", ".ps1", ".vbs", ".js", ".lnk" },
                new[] { "rundll32" },
                new[] { "javascript:", "http://", "https://" }));

            AddRule(new ContentRule("HackTool.Certutil.Decode", RiskLevel.Medium,
                "certutil 被用于解码文件，常被攻击者用来还原载荷。",
                new[] { ".bat", ".cmd", ".ps1", ".txt" },
                new[] { "certutil" },
                new[] { "-decode", "-urlcache" }));

            AddRule(new ContentRule("HackTool.BitsAdmin.Transfer", RiskLevel.Medium,
                "bitsadmin 被用于后台下载文件，可能绕过常规网络监控。",
                new[] { ".bat", ".cmd", ".ps1" },
                new[] { "bitsadmin" },
                new[] { "/transfer", "/addfile" }));

            AddRule(new ContentRule("Suspicious.Mshta.Remote", RiskLevel.High,
                "mshta 正在加载远程内容，可能执行远程脚本。",
                new[] { ".bat", ".cmd", ".ps1", ".vbs", ".js", ".lnk", ".hta" },
                new[] { "mshta" },
                new[] { "http://", "https://" }));

            AddRule(new ContentRule("Document.Macro.Shell", RiskLevel.High,
                "宏文档打开时调用 WScript.Shell，可能执行系统命令。",
                new[] { ".doc", ".xls", ".ppt", ".docm", ".xlsm", ".pptm" },
                new[] { "autoopen", "wscript.shell" },
                null));

            AddRule(new ContentRule("Worm.VBS.FileCopy", RiskLevel.Medium,
                "脚本复制可执行文件或快捷方式，可能用于 U 盘传播。",
                new[] { ".vbs", ".vbe", ".js" },
                new[] { "scripting.filesystemobject", "copyfile" },
                new[] { ".exe", ".lnk", ".vbs" }));

            AddRule(new ContentRule("Suspicious.PowerShell.IEXDownload", RiskLevel.High,
                "PowerShell 使用 IEX 执行从网络下载的内容。",
                new[] { ".ps1", ".txt", ".bat", ".cmd" },
                new[] { "iex", "downloadstring" },
                null));

            AddRule(new ContentRule("Suspicious.Script.ChrObfuscation", RiskLevel.Medium,
                "脚本大量使用 Chr 拼接并动态执行，可能存在混淆行为。",
                new[] { ".vbs", ".vbe", ".js", ".jse" },
                new[] { "chr(" },
                new[] { "execute", "eval" }));
        }

        /// <summary>
        /// Appends without checking for duplicates. A later rule with the same name as an earlier
        /// one can still match, but AddDetection reports only the first one per scan.
        /// </summary>
        public void AddRule(ContentRule rule)
        {
            if (rule != null) _contentRules.Add(rule);
        }

        #endregion

        #region 基础判定

        /// <summary>
        /// Extensions must include the leading dot; case is ignored. A null extension becomes "",
        /// which is in none of the sets, so all three checks return false.
        /// </summary>
        public bool IsContentCandidate(string extension) { return _contentExtensions.Contains(extension ?? ""); }
        public bool IsHashCandidate(string extension) { return _hashExtensions.Contains(extension ?? ""); }
        public bool IsExecutable(string extension) { return _executableExtensions.Contains(extension ?? ""); }

        /// <summary>
        /// Removes any directory and the last extension, then tests the bare name against the lure
        /// list. For example, "照片.exe" gives "照片", which returns true. Unlike AnalyzeName, this
        /// does not check whether the file is executable or where it sits.
        /// </summary>
        public bool IsDangerousName(string name)
        {
            string bareName = Path.GetFileNameWithoutExtension(name ?? "");
            return _lureNames.Contains(bareName);
        }

        /// <summary>
        /// The out value is null whenever the result is false. The hash string goes to the
        /// dictionary without trimming; only case differences are tolerated, through the comparer.
        /// </summary>
        public bool LookupHash(string sha256, out HashSignature signature)
        {
            signature = null;
            if (string.IsNullOrEmpty(sha256)) return false;
            return _hashes.TryGetValue(sha256, out signature);
        }

        #endregion

        #region 文件名分析

        /// <summary>
        /// Checks one file name against the name and attribute heuristics, then against the user
        /// name patterns. Depth 0 means the file is in the drive's root folder. The name must not
        /// be null, because the result of Path.GetExtension is lower-cased directly.
        /// </summary>
        public List<Detection> AnalyzeName(string name, string path, int depth, FileAttributes attributes)
        {
            List<Detection> found = new List<Detection>();
            // A name without an extension gives an empty ext. An empty ext is not executable, so
            // the checks that require an executable are skipped.
            string ext = Path.GetExtension(name).ToLowerInvariant();
            bool atRoot = depth == 0;
            bool isExecutable = IsExecutable(ext);

            // 1) Windows 系统程序伪装：U 盘根目录的系统程序基本都是病毒
            if (atRoot && _rootSystemNames.Contains(name))
            {
                AddDetection(found, new Detection("Suspicious.SystemFileOnUsb", RiskLevel.High,
                    "U 盘根目录出现与 Windows 系统程序同名的文件，正常系统文件不会存放在这里。", "名称特征"));
            }

            // 2) 双扩展名伪装：图片/文档 . 可执行扩展名
            string barePart = Path.GetFileNameWithoutExtension(name);
            // The last extension is removed first, and the next one is taken, for example
            // "photo.jpg.exe" gives barePart "photo.jpg" and innerExt "jpg". That fires because
            // ".exe" is executable and "jpg" is in the base set. A name with a single extension,
            // like "photo.exe", has an empty innerExt and does not fire.
            string innerExt = Path.GetExtension(barePart).TrimStart('.').ToLowerInvariant();
            if (isExecutable && !string.IsNullOrEmpty(innerExt) && _doubleExtensionBases.Contains(innerExt))
            {
                AddDetection(found, new Detection("Suspicious.DoubleExtension", RiskLevel.High,
                    "文件使用「" + innerExt + " + " + ext.TrimStart('.') + "」双扩展名伪装成图片或文档，实际会被当作程序执行。", "名称特征"));
            }

            // 3) 诱导名称
            if (atRoot)
            {
                // Requires an exact match on the name before the last extension. "照片.exe" fires,
                // but "照片.jpg.exe" does not, because its barePart is "照片.jpg".
                if (isExecutable && _lureNames.Contains(barePart))
                {
                    AddDetection(found, new Detection("Suspicious.LureName", RiskLevel.Medium,
                        "U 盘根目录出现使用「" + barePart + "」等诱导性名称的程序文件，可能是诱骗点击的病毒。", "名称特征"));
                }
            }

            // 4) 带隐藏或系统属性的可执行文件
            if (isExecutable && (attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0)
            {
                AddDetection(found, new Detection("Suspicious.HiddenExecutable", RiskLevel.Medium,
                    "可执行文件同时带有隐藏或系统属性，可能是被刻意隐藏的病毒程序。", "属性特征"));
            }

            // 5) autorun.inf 被隐藏（很多病毒会隐藏 autorun.inf 以免被发现）
            if (string.Equals(name, "autorun.inf", StringComparison.OrdinalIgnoreCase) &&
                (attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0)
            {
                AddDetection(found, new Detection("Suspicious.HiddenAutorun", RiskLevel.Medium,
                    "autorun.inf 被设置为隐藏或系统属性，可能试图掩盖自动运行配置。", "属性特征"));
            }

            // User patterns run last, with the source label for the user database. If a user
            // rule's name equals a built-in detection already in the list, AddDetection drops it.
            for (int i = 0; i < _userNameRules.Count; i++)
            {
                if (_userNameRules[i].Matches(name))
                {
                    AddDetection(found, new Detection(_userNameRules[i].Name, _userNameRules[i].Risk,
                        _userNameRules[i].Description, "用户病毒库"));
                }
            }
            return found;
        }

        #endregion

        #region 文本内容分析

        /// <summary>
        /// Null or empty text returns an empty list before any rule runs. Otherwise the two fixed
        /// marker strings are searched first, ignoring case, and then every content rule is tried
        /// in order.
        /// </summary>
        public List<Detection> AnalyzeContent(string extension, string text)
        {
            List<Detection> found = new List<Detection>();
            if (string.IsNullOrEmpty(text)) return found;

            // EICAR 标准测试串
            if (text.IndexOf("EICAR-STANDARD-ANTIVIRUS-TEST-FILE", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                AddDetection(found, new Detection("Test.EICAR", RiskLevel.Info,
                    "EICAR 标准反病毒测试文件（无害），说明引擎能够识别常见测试特征。", "特征库"));
            }

            // 本工具的自检样本
            if (text.IndexOf("WELRARO-USB-SCANNER-SAFE-TEST-SAMPLE", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                AddDetection(found, new Detection("Test.SafeSample", RiskLevel.Info,
                    "本工具生成的无害自检样本，仅用于验证扫描流程，不包含恶意代码。", "自检"));
            }

            for (int i = 0; i < _contentRules.Count; i++)
            {
                if (_contentRules[i].Matches(extension, text))
                {
                    AddDetection(found, new Detection(_contentRules[i].Name, _contentRules[i].Risk,
                        _contentRules[i].Description, "行为特征"));
                }
            }
            return found;
        }

        /// <summary>
        /// Parses only files whose text contains "[autorun]" somewhere, ignoring case. Without it,
        /// the result is empty even if an open= line exists.
        /// </summary>
        public List<Detection> AnalyzeAutorun(string text)
        {
            List<Detection> found = new List<Detection>();
            if (string.IsNullOrEmpty(text)) return found;

            // Searches run on a lower-cased copy. Invariant lower-casing maps each character one
            // to one, so indices found here are used to cut the value from the original text and
            // keep its case.
            string lower = text.ToLowerInvariant();
            if (lower.IndexOf("[autorun]", StringComparison.Ordinal) < 0) return found;

            string target = "";
            string[] prefixes = { "open=", "shellexecute=", "command=" };
            // Tries the keys in the order open=, shellexecute=, command=, taking the first
            // occurrence of each. The first key with a non-empty value wins. For example,
            // "[autorun]\r\nopen=\"setup.exe\"" gives the target setup.exe.
            foreach (string pre in prefixes)
            {
                int index = lower.IndexOf(pre, StringComparison.Ordinal);
                if (index >= 0)
                {
                    int valueStart = index + pre.Length;
                    // The value runs to the next CR or LF, or to the end of the text when there is
                    // no line break.
                    int valueEnd = lower.IndexOfAny(new[] { '\r', '\n' }, valueStart);
                    if (valueEnd < 0) valueEnd = lower.Length;
                    // Whitespace is trimmed first, then surrounding double quotes, so "  \"a.exe\"
                    // " becomes a.exe. Math.Max keeps the length from going negative.
                    target = text.Substring(valueStart, Math.Max(0, valueEnd - valueStart)).Trim().Trim('"');
                    if (target.Length > 0) break;
                }
            }

            // A target that mentions an executable extension anywhere gives the High result. Any
            // other non-empty target, such as readme.txt, gives the Medium result. An empty target
            // gives no result.
            bool runsProgram = ContainsExecutableReference(target);
            if (runsProgram)
            {
                AddDetection(found, new Detection("Worm.Autorun.USB", RiskLevel.High,
                    "autorun.inf 指向可执行文件（" + TrimForDisplay(target, 80) + "），插入 U 盘时可能诱导系统自动运行。", "Autorun 分析"));
            }
            else if (target.Length > 0)
            {
                AddDetection(found, new Detection("Suspicious.Autorun", RiskLevel.Medium,
                    "U 盘包含 autorun.inf 自动运行配置，请确认其指向的内容是否可信。", "Autorun 分析"));
            }
            return found;
        }

        /// <summary>
        /// Works on text read from a .lnk file and needs both signs at once. One is a command host
        /// or script host name; the other is an argument or target marker. For example, text
        /// containing "cmd.exe" and "/c " fires, while "cmd.exe" alone does not.
        /// </summary>
        public List<Detection> AnalyzeShortcut(string text)
        {
            List<Detection> found = new List<Detection>();
            if (string.IsNullOrEmpty(text)) return found;

            string lower = text.ToLowerInvariant();
            bool points = lower.IndexOf("cmd.exe", StringComparison.Ordinal) >= 0 ||
                          lower.IndexOf("powershell", StringComparison.Ordinal) >= 0 ||
                          lower.IndexOf("wscript", StringComparison.Ordinal) >= 0 ||
                          lower.IndexOf("cscript", StringComparison.Ordinal) >= 0 ||
                          lower.IndexOf("mshta", StringComparison.Ordinal) >= 0 ||
                          lower.IndexOf("rundll32", StringComparison.Ordinal) >= 0 ||
                          lower.IndexOf("regsvr32", StringComparison.Ordinal) >= 0;
            // All markers are plain substring searches on the lower-cased text. "-enc" therefore
            // also matches "-encodedcommand", and the "/c " and "/k " markers need the trailing
            // space.
            bool suspiciousArgs = lower.IndexOf("/c ", StringComparison.Ordinal) >= 0 ||
                                  lower.IndexOf("/k ", StringComparison.Ordinal) >= 0 ||
                                  lower.IndexOf("-enc", StringComparison.Ordinal) >= 0 ||
                                  lower.IndexOf("-windowstyle hidden", StringComparison.Ordinal) >= 0 ||
                                  lower.IndexOf("http://", StringComparison.Ordinal) >= 0 ||
                                  lower.IndexOf("https://", StringComparison.Ordinal) >= 0 ||
                                  lower.IndexOf(".vbs", StringComparison.Ordinal) >= 0 ||
                                  lower.IndexOf(".js", StringComparison.Ordinal) >= 0 ||
                                  lower.IndexOf(".bat", StringComparison.Ordinal) >= 0 ||
                                  lower.IndexOf(".cmd", StringComparison.Ordinal) >= 0;

            if (points && suspiciousArgs)
            {
                AddDetection(found, new Detection("Trojan.LNK.Launcher", RiskLevel.High,
                    "快捷方式指向命令行、脚本宿主或远程地址，点击后可能执行隐藏命令。", "快捷方式分析"));
            }
            return found;
        }

        #endregion

        #region 外部病毒库

        /// <summary>
        /// Builds a database from the built-in data, then loads the virus database folder, then the
        /// per-user file. Because the first hash loaded wins, a hash already present in the folder
        /// files keeps its folder entry.
        /// </summary>
        public static SignatureDatabase CreateWithUserDatabase()
        {
            SignatureDatabase database = new SignatureDatabase();
            database.LoadExternalDirectory(AppPaths.VirusDbDir);
            if (File.Exists(AppPaths.UserVirusDb))
            {
                database.LoadExternal(AppPaths.UserVirusDb);
            }
            return database;
        }

        /// <summary>
        /// Returns the total number of entries added across all files. Any exception, such as an
        /// access error, ends the loop; entries loaded before it remain, and their count is
        /// returned.
        /// </summary>
        public int LoadExternalDirectory(string directory)
        {
            int count = 0;
            try
            {
                if (!Directory.Exists(directory)) return 0;
                List<string> files = new List<string>();
                files.AddRange(Directory.GetFiles(directory, "*.vdb"));
                files.AddRange(Directory.GetFiles(directory, "*.txt"));
                // Both file types are merged and sorted by name, ignoring case. Load order is
                // therefore alphabetical whatever the extension, and this order decides which
                // file's hash entry is kept.
                files.Sort(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < files.Count; i++)
                {
                    count += LoadExternal(files[i]);
                }
            }
            catch
            {
            }
            return count;
        }

        /// <summary>
        /// Reads UTF-8 lines of the form kind|field|... . Blank lines, lines starting with '#' and
        /// lines with fewer than five fields are skipped. Errors such as a missing file are
        /// swallowed; entries parsed before the error stay and are counted.
        /// </summary>
        public int LoadExternal(string path)
        {
            int count = 0;
            try
            {
                string[] lines = File.ReadAllLines(path, Encoding.UTF8);
                foreach (string raw in lines)
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                    string[] parts = line.Split('|');
                    if (parts.Length < 5) continue;
                    // The kind is matched without regard to case, so "HASH" and "hash" behave the
                    // same. Any unknown kind is ignored.
                    string kind = parts[0].Trim().ToLowerInvariant();
                    if (kind == "hash")
                    {
                        // Format: hash|sha256|name|risk|description. The hash must be exactly 64
                        // characters after trimming, and one already known is skipped without
                        // being counted, so reloading a file adds no hash twice.
                        string sha = parts[1].Trim();
                        HashSignature existing;
                        if (sha.Length == 64 && !LookupHash(sha, out existing))
                        {
                            RiskLevel risk = ParseRisk(parts[3].Trim());
                            // Joins fields 4 onward with '|', so a description may contain pipe
                            // characters. For example, "a|b" stays "a|b".
                            string description = JoinParts(parts, 4);
                            AddHash(new HashSignature(sha, parts[2].Trim(), risk, description));
                            count++;
                        }
                    }
                    else if (kind == "name")
                    {
                        // Format: name|pattern|name|risk|description. Patterns must be 1 to 260
                        // characters long; any other length skips the line.
                        string pattern = parts[1].Trim();
                        if (pattern.Length == 0 || pattern.Length > 260) continue;
                        string virusName = parts[2].Trim();
                        RiskLevel risk = ParseRisk(parts[3].Trim());
                        string description = JoinParts(parts, 4);
                        bool duplicate = false;
                        // A rule is a duplicate only when both the pattern and the virus name
                        // match, ignoring case. The same pattern under a different name is added
                        // as a separate rule.
                        for (int i = 0; i < _userNameRules.Count; i++)
                        {
                            if (string.Equals(_userNameRules[i].Pattern, pattern, StringComparison.OrdinalIgnoreCase) &&
                                string.Equals(_userNameRules[i].Name, virusName, StringComparison.OrdinalIgnoreCase))
                            {
                                duplicate = true;
                                break;
                            }
                        }
                        if (!duplicate)
                        {
                            _userNameRules.Add(new NamePatternRule(pattern, virusName, risk, description));
                            count++;
                        }
                    }
                    else if (kind == "text" && parts.Length >= 6)
                    {
                        // Format: text|extensions|tokens|name|risk|description, with at least six
                        // fields. Extensions are comma-separated and tokens semicolon-separated,
                        // and a line with an empty list of either is skipped. These rules are
                        // appended without a duplicate check, so loading the same file twice adds
                        // them twice.
                        string[] extensions = SplitList(parts[1], ',');
                        string[] tokens = SplitList(parts[2], ';');
                        if (extensions.Length == 0 || tokens.Length == 0) continue;
                        string virusName = parts[3].Trim();
                        RiskLevel risk = ParseRisk(parts[4].Trim());
                        string description = JoinParts(parts, 5);
                        AddRule(new ContentRule(virusName, risk, description, extensions, tokens, null));
                        count++;
                    }
                }
            }
            catch
            {
            }
            ExternalCount += count;
            return count;
        }

        /// <summary>
        /// Trims the items and drops empty ones. For comma lists only, each item gets a leading dot
        /// unless it already has one or is "*". For example, "vbs, .js,*" becomes ".vbs", ".js",
        /// "*". A null or empty value gives an empty array.
        /// </summary>
        private static string[] SplitList(string value, char separator)
        {
            if (string.IsNullOrEmpty(value)) return new string[0];
            string[] parts = value.Split(separator);
            List<string> values = new List<string>();
            for (int i = 0; i < parts.Length; i++)
            {
                string item = parts[i].Trim();
                if (item.Length == 0) continue;
                if (separator == ',' && !item.StartsWith(".", StringComparison.Ordinal) &&
                    !string.Equals(item, "*", StringComparison.Ordinal))
                {
                    item = "." + item;
                }
                values.Add(item);
            }
            return values.ToArray();
        }

        /// <summary>
        /// Re-joins the trimmed fields from start to the end with '|'. When start is past the last
        /// field, a fixed default description is returned instead.
        /// </summary>
        private static string JoinParts(string[] parts, int start)
        {
            if (parts.Length <= start) return "用户导入的病毒库特征。";
            StringBuilder builder = new StringBuilder();
            for (int i = start; i < parts.Length; i++)
            {
                if (i > start) builder.Append('|');
                builder.Append(parts[i].Trim());
            }
            return builder.ToString();
        }

        /// <summary>
        /// Accepts the English words (in any case) or the Chinese labels. Anything else, including
        /// an empty string, falls back to Medium; for example, "HIGH" gives High and "urgent" gives
        /// Medium.
        /// </summary>
        private static RiskLevel ParseRisk(string value)
        {
            string lower = (value ?? "").ToLowerInvariant();
            if (lower == "critical" || lower == "严重") return RiskLevel.Critical;
            if (lower == "high" || lower == "高危") return RiskLevel.High;
            if (lower == "medium" || lower == "中危") return RiskLevel.Medium;
            if (lower == "low" || lower == "低危") return RiskLevel.Low;
            return RiskLevel.Medium;
        }

        #endregion

        #region 辅助工具

        /// <summary>
        /// Looks for any listed extension anywhere in the value, not just at its end. "setup.exe
        /// /s" therefore counts, as does a path with arguments after it.
        /// </summary>
        private static bool ContainsExecutableReference(string value)
        {
            if (string.IsNullOrEmpty(value)) return false;
            string lower = value.ToLowerInvariant();
            string[] exts = { ".exe", ".scr", ".com", ".pif", ".bat", ".cmd", ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh", ".hta", ".lnk" };
            for (int i = 0; i < exts.Length; i++)
            {
                if (lower.IndexOf(exts[i], StringComparison.Ordinal) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Cuts text longer than max to max characters and adds an ellipsis. With max 80, a
        /// 100-character target shows 80 characters plus "…".
        /// </summary>
        private static string TrimForDisplay(string text, int max)
        {
            if (string.IsNullOrEmpty(text)) return "";
            if (text.Length <= max) return text;
            return text.Substring(0, max) + "…";
        }

        /// <summary>
        /// Keeps the first detection for each name, ignoring case, and discards later ones. Each
        /// Analyze method therefore reports a given name at most once, and the order of its checks
        /// decides which description survives.
        /// </summary>
        private static void AddDetection(List<Detection> list, Detection detection)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (string.Equals(list[i].Name, detection.Name, StringComparison.OrdinalIgnoreCase)) return;
            }
            list.Add(detection);
        }

        #endregion
    }
}
