/*
 * Runs a fixed set of engine checks against harmless samples written into a fresh temp folder, and
 * turns the outcome into message-box text. Each check adds its name to either the passed or the
 * failed list through Check. The checks cover the name, autorun, content and hash rules of the
 * given database, a quick scan of the folder, a user database loaded into a scratch copy, and a
 * quarantine and restore round trip. An exception adds one failed line and skips the checks after
 * it. The finally block then deletes the folder whatever happened.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Welraro.UsbScanner
{
    /// <summary>
    /// 引擎自检：在临时目录中生成无害样本，验证各类检测与隔离流程，结束后删除临时目录。
    /// The database passed in is only read; the external-hash check loads into a scratch copy.
    /// </summary>
    internal static class SelfTest
    {
        /// <summary>
        /// The content check on selftest.txt passes only if this marker in the file yields a
        /// Test.SafeSample detection.
        /// </summary>
        private const string SafeMarker = "WELRARO-USB-SCANNER-SAFE-TEST-SAMPLE";
        /// <summary>
        /// The standard EICAR test string. It is hashed in memory and never written to disk.
        /// </summary>
        private const string Eicar = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";

        /// <summary>
        /// Returns the text for the message box: 自检通过 or 自检未通过 first, then one line per
        /// check.
        /// </summary>
        public static string Run(SignatureDatabase database)
        {
            List<string> passed = new List<string>();
            List<string> failed = new List<string>();
            // The "N" format gives 32 hex digits with no hyphens, and the first 8 are kept. The
            // UsbScannerSelfTest_ prefix is what the job test counts to prove that the folder is
            // removed again.
            string temp = Path.Combine(Path.GetTempPath(), "UsbScannerSelfTest_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            try
            {
                Directory.CreateDirectory(temp);
                string doubleExt = Path.Combine(temp, "自检照片.jpg.exe");
                string autorun = Path.Combine(temp, "autorun.inf");
                string safe = Path.Combine(temp, "selftest.txt");
                string external = Path.Combine(temp, "external.bat");
                // The file's contents do not matter here, because only its name is analysed below.
                File.WriteAllText(doubleExt, "self-test placeholder, not a program");
                File.WriteAllText(autorun, "[autorun]\r\nopen=selftest.exe\r\n");
                File.WriteAllText(safe, "Self-test sample: " + SafeMarker);
                File.WriteAllText(external, "@echo self-test");

                // The size is passed as 0 and the attributes as Normal, so the detection rests on
                // the file name alone.
                Check(passed, failed, "名称规则：双扩展名伪装",
                    Has(database.AnalyzeName(Path.GetFileName(doubleExt), doubleExt, 0, FileAttributes.Normal), "Suspicious.DoubleExtension"));
                Check(passed, failed, "Autorun 分析：指向程序的 autorun.inf",
                    Has(database.AnalyzeAutorun(File.ReadAllText(autorun)), "Worm.Autorun.USB"));
                Check(passed, failed, "内容特征：无害自检样本",
                    Has(database.AnalyzeContent(".txt", File.ReadAllText(safe)), "Test.SafeSample"));

                HashSignature signature;
                string eicarHash;
                // The EICAR bytes are hashed in memory and hex-encoded with the same Scanner.ToHex
                // that Scanner uses, so the string has the form LookupHash keys on.
                using (SHA256 sha = SHA256.Create()) eicarHash = Scanner.ToHex(sha.ComputeHash(Encoding.ASCII.GetBytes(Eicar)));
                Check(passed, failed, "哈希匹配：EICAR 测试串",
                    database.LookupHash(eicarHash, out signature) && signature.Name == "Test.EICAR");

                // The scan covers the whole temp folder. It must finish without an error and
                // report all three detections that the single-rule checks above found.
                ScanReport report = new Scanner(database, ScanOptions.Quick(), null).Scan(ScanTarget.FromFolder(temp));
                Check(passed, failed, "扫描流程：快速扫描临时目录",
                    report.Error == null && report.Completed && HasThreat(report, "Suspicious.DoubleExtension")
                    && HasThreat(report, "Worm.Autorun.USB") && HasThreat(report, "Test.SafeSample"));

                // The line written below follows the pipe-separated hash rule format: kind,
                // SHA-256, name, risk and description.
                string externalHash = Scanner.ComputeSha256(external);
                string vdb = Path.Combine(temp, "selftest.vdb");
                File.WriteAllText(vdb, "hash|" + externalHash + "|Test.ExternalHash|low|自检外部哈希样本\r\n", Encoding.UTF8);
                // Loading into a new database leaves the caller's rule count unchanged.
                // LoadExternal must report exactly 1 loaded rule.
                SignatureDatabase scratch = new SignatureDatabase();
                Check(passed, failed, "用户病毒库：导入哈希特征",
                    scratch.LoadExternal(vdb) == 1 && scratch.LookupHash(externalHash, out signature) && signature.Name == "Test.ExternalHash");

                QuarantineStore store = new QuarantineStore(Path.Combine(temp, "quarantine"));
                string error, restored;
                // The store lives inside the temp folder, so the delete in the finally block
                // removes it too.
                QuarantineEntry entry = store.AddFile(safe, "Test.Quarantine", RiskLevel.Info, "引擎自检", null, out error);
                // A move counts only if the original path is empty and the stored copy exists.
                bool moved = entry != null && !File.Exists(safe) && File.Exists(entry.StoredPath(store.RootPath));
                // Because of short-circuiting, Restore runs only after a confirmed move. The file
                // must come back at exactly its old path and leave the store empty.
                Check(passed, failed, "隔离区：隔离与还原",
                    moved && store.Restore(entry, out restored, out error) && restored == safe && File.Exists(safe) && store.Count == 0);
            }
            catch (Exception ex)
            {
                // Checks that had not run when the exception was thrown appear in neither list.
                failed.Add("自检过程出现异常：" + ex.Message);
            }
            finally
            {
                // A failed delete is ignored so that the report is still returned.
                try { if (Directory.Exists(temp)) Directory.Delete(temp, true); } catch { }
            }

            StringBuilder sb = new StringBuilder();
            if (failed.Count == 0) sb.Append("自检通过：" + passed.Count + " 项检查全部正常。");
            else sb.Append("自检未通过：" + failed.Count + " 项检查失败。");
            // Failed lines come before passed ones, so problems are listed first under the header.
            foreach (string line in failed) sb.Append("\r\n× " + line);
            foreach (string line in passed) sb.Append("\r\n√ " + line);
            return sb.ToString();
        }

        private static void Check(List<string> passed, List<string> failed, string name, bool ok)
        {
            (ok ? passed : failed).Add(name);
        }

        private static bool Has(List<Detection> detections, string name)
        {
            return detections.Exists(delegate(Detection d) { return d.Name == name; });
        }

        private static bool HasThreat(ScanReport report, string name)
        {
            return report.Threats.Exists(delegate(Threat t) { return Has(t.Detections, name); });
        }
    }
}
