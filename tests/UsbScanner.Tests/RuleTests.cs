/*
 * Unit tests that fix the exact outputs of the scanner's parts: name and content rules, the
 * built-in name, autorun and shortcut checks, loading an external signature file, merging
 * detections into a threat, report counts, archive scanning, quarantine index recovery and size
 * and duration formatting. Each test builds its own database, store or report, so tests share no
 * state. Tests that touch the disk work inside a TempFolder, which deletes its folder on dispose.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Xunit;

namespace Welraro.UsbScanner.Tests
{
    /// <summary>
    /// The rules, branches and error paths that the jobs rest on, grouped by part.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// Keeps detections in their original order, so Assert.Equal checks both which rules fired
        /// and the order they fired in.
        /// </summary>
        private static string[] Names(List<Detection> detections)
        {
            return detections.Select(d => d.Name).ToArray();
        }

        [Fact]
        public void NamePattern_WildcardMatchesGlobsIgnoringCase()
        {
            // A match ignores case and must cover the whole name. '*' spans any run, including an
            // empty one, so autorun* matches autorun. '?' stands for exactly one character, so
            // setp.exe fails set?p.exe. *.exe rejects setup.exe.txt because the pattern must reach
            // the end of the name.
            Assert.True(new NamePatternRule("*.pdf.exe", "X", RiskLevel.High, "").Matches("Report.PDF.exe"));
            Assert.True(new NamePatternRule("a*b*c", "X", RiskLevel.High, "").Matches("axxbxbyc"));
            Assert.True(new NamePatternRule("autorun*", "X", RiskLevel.High, "").Matches("autorun"));
            Assert.True(new NamePatternRule("set?p.exe", "X", RiskLevel.High, "").Matches("setup.exe"));
            Assert.False(new NamePatternRule("set?p.exe", "X", RiskLevel.High, "").Matches("setp.exe"));
            Assert.False(new NamePatternRule("*.exe", "X", RiskLevel.High, "").Matches("setup.exe.txt"));
            // An empty pattern matches nothing rather than everything.
            Assert.False(new NamePatternRule("", "X", RiskLevel.High, "").Matches("a"));
        }

        [Fact]
        public void ContentRule_ExtensionAllOfAndAnyOfMustAllHold()
        {
            // The rule fires only when the extension is listed, every allOf word occurs and at
            // least one anyOf word occurs, all ignoring case. So 'one four' fails for lacking
            // 'two', and 'one two' fails for lacking both 'three' and 'four'. A '*' extension list
            // accepts any extension, and a null anyOf list sets no condition.
            ContentRule rule = new ContentRule("X", RiskLevel.High, "", new[] { ".vbs" }, new[] { "one", "two" }, new[] { "three", "four" });
            Assert.True(rule.Matches(".VBS", "ONE two four"));
            Assert.False(rule.Matches(".js", "one two four"));
            Assert.False(rule.Matches(".vbs", "one four"));
            Assert.False(rule.Matches(".vbs", "one two"));
            Assert.True(new ContentRule("X", RiskLevel.High, "", new[] { "*" }, new[] { "one" }, null).Matches(".bin", "one"));
        }

        [Fact]
        public void AnalyzeName_RootOnlyChecksAndAttributes()
        {
            SignatureDatabase database = new SignatureDatabase();
            // Depth 0 is the scan root: the system-file name check fires there and gives nothing
            // at depth 1.
            Assert.Equal(new[] { "Suspicious.SystemFileOnUsb" }, Names(database.AnalyzeName("svchost.exe", "x", 0, FileAttributes.Normal)));
            Assert.Empty(database.AnalyzeName("svchost.exe", "x", 1, FileAttributes.Normal));
            // A hidden .exe with a non-ASCII name at the root gives two detections, the lure-name
            // one first.
            Assert.Equal(new[] { "Suspicious.LureName", "Suspicious.HiddenExecutable" }, Names(database.AnalyzeName("照片.exe", "x", 0, FileAttributes.Hidden)));
            // autorun.inf is matched without regard to case, still at depth 3, when it carries the
            // System attribute.
            Assert.Equal(new[] { "Suspicious.HiddenAutorun" }, Names(database.AnalyzeName("AUTORUN.INF", "x", 3, FileAttributes.System)));
        }

        [Fact]
        public void AnalyzeAutorun_Branches()
        {
            SignatureDatabase database = new SignatureDatabase();
            // Text without an [autorun] header reports nothing, and a header with no launch key is
            // clean too.
            Assert.Empty(database.AnalyzeAutorun("open=setup.exe"));
            Assert.Empty(database.AnalyzeAutorun("[autorun]\r\nlabel=USB"));
            // The header matches whatever its case. An empty open= value is skipped, so the check
            // falls through to shellexecute, names the target in the description and reports the
            // worm. An open= pointing at a document gives only Suspicious.Autorun.
            List<Detection> fallthrough = database.AnalyzeAutorun("[AutoRun]\r\nopen=\r\nshellexecute=\"run.vbs\"");
            Assert.Equal(new[] { "Worm.Autorun.USB" }, Names(fallthrough));
            Assert.Contains("run.vbs", fallthrough[0].Description);
            Assert.Equal(new[] { "Suspicious.Autorun" }, Names(database.AnalyzeAutorun("[autorun]\nopen=readme.html")));
        }

        [Fact]
        public void AnalyzeShortcut_NeedsBothAHostAndASuspiciousArgument()
        {
            SignatureDatabase database = new SignatureDatabase();
            // Only the pair is flagged: a command host, matched without regard to case, plus a
            // suspicious argument. The host alone or a bare batch path is not.
            Assert.Equal(new[] { "Trojan.LNK.Launcher" }, Names(database.AnalyzeShortcut("C:\\Windows\\System32\\CMD.EXE /c start x.vbs")));
            Assert.Empty(database.AnalyzeShortcut("C:\\Windows\\System32\\cmd.exe"));
            Assert.Empty(database.AnalyzeShortcut("D:\\docs\\report.bat"));
        }

        [Fact]
        public void LoadExternal_RiskLabelsPipesShortLinesAndDuplicates()
        {
            using (TempFolder folder = new TempFolder())
            {
                string hashA = new string('a', 64), hashB = new string('b', 64);
                // Three of these lines count. The upper-case copy of hashA and the *.Y rule repeat
                // earlier keys without regard to case, and the first entry wins. The 63-digit
                // hash, the four-field name line and the five-field text line are skipped. That
                // leaves Trojan.A, Trojan.B and the first *.y rule.
                string vdb = folder.Write("update.vdb",
                    "hash|" + hashA + "|Trojan.A|严重|drops a|b\n" +
                    "hash|" + hashA.ToUpperInvariant() + "|Trojan.Again|low|same hash\n" +
                    "hash|" + hashB + "|Trojan.B|whatever|unknown label\n" +
                    "hash|" + new string('c', 63) + "|Trojan.Short|high|63 digits\n" +
                    "name|*.x|Only.Four|high\n" +
                    "text|.ps1|evil|Five.Fields|high\n" +
                    "name|*.y|Named|LOW|d\nname|*.Y|named|high|same rule\n");
                SignatureDatabase database = new SignatureDatabase();

                Assert.Equal(3, database.LoadExternal(vdb));
                HashSignature a, b;
                Assert.True(database.LookupHash(hashA, out a));
                Assert.Equal("Trojan.A", a.Name);
                // The non-ASCII label maps to Critical and the unknown label falls back to Medium.
                // The description keeps its inner pipe, so fields after the fourth are joined back
                // together.
                Assert.Equal(RiskLevel.Critical, a.Risk);
                Assert.Equal("drops a|b", a.Description);
                Assert.True(database.LookupHash(hashB, out b));
                Assert.Equal(RiskLevel.Medium, b.Risk);
                // The first *.y rule survives, so its LOW label wins over the duplicate's high.
                // The four-field *.x rule was never added.
                Assert.Equal(RiskLevel.Low, database.AnalyzeName("file.y", "x", 1, FileAttributes.Normal).Single().Risk);
                Assert.Empty(database.AnalyzeName("file.x", "x", 1, FileAttributes.Normal));
            }
        }

        [Fact]
        public void Threat_DropsDuplicateNamesAndLeadsWithTheHighestRisk()
        {
            // Names are deduplicated without regard to case and the first one is kept. The
            // Critical duplicate is therefore dropped, and the threat's risk is High, the highest
            // of the two that remain.
            List<Detection> detections = new List<Detection>
            {
                new Detection("Suspicious.Autorun", RiskLevel.Medium, "first", "a"),
                new Detection("suspicious.autorun", RiskLevel.Critical, "duplicate", "a"),
                new Detection("Worm.Autorun.USB", RiskLevel.High, "second", "b"),
            };
            // The highest-risk detection leads. The technical name appends "+1" for the one other
            // detection, and the descriptions are joined lead first with a full-width semicolon.
            Threat threat = new Threat("autorun.inf", detections, null, "U盘");
            Assert.Equal(2, threat.Detections.Count);
            Assert.Equal(RiskLevel.High, threat.Risk);
            Assert.Equal("Worm.Autorun.USB", threat.ThreatName);
            Assert.Equal("Worm.Autorun.USB  +1", threat.TechnicalName);
            Assert.Equal("second；first", threat.Description);

            // With no detections, the risk is Info, a generic name is used and the action starts
            // as Pending.
            Threat empty = new Threat("a.txt", new List<Detection>(), null, "");
            Assert.Equal(RiskLevel.Info, empty.Risk);
            Assert.Equal("Suspicious.File", empty.ThreatName);
            Assert.Equal(ThreatAction.Pending, empty.Action);
        }

        [Fact]
        public void ScanReport_SelectedCountTakesOnlyPendingSelections()
        {
            // SelectedCount needs Selected and a Pending action, so the quarantined third threat
            // drops the count from 3 to 2.
            ScanReport report = new ScanReport();
            for (int i = 0; i < 3; i++)
            {
                Threat t = new Threat("f" + i + ".exe", new List<Detection>(), null, "");
                t.Selected = true;
                report.Threats.Add(t);
            }
            report.Threats[2].Action = ThreatAction.Quarantined;
            Assert.Equal(2, report.SelectedCount);
        }

        [Fact]
        public void Scan_ZipWithASuspiciousEntryIsReportedAtTheEntrysRisk()
        {
            using (TempFolder folder = new TempFolder())
            {
                // The entry is not a real program, so the hit comes from its double-extension name
                // alone. The archive is reported as one threat carrying the entry's High risk.
                using (ZipArchive zip = ZipFile.Open(Path.Combine(folder.Path, "photos.zip"), ZipArchiveMode.Create))
                using (StreamWriter writer = new StreamWriter(zip.CreateEntry("album/holiday.jpg.exe").Open()))
                    writer.Write("not a program");

                ScanReport report = new Scanner(new SignatureDatabase(), ScanOptions.Quick(), null).Scan(ScanTarget.FromFolder(folder.Path));
                Threat threat = Assert.Single(report.Threats);
                Assert.Equal("Archive.SuspiciousEntry", threat.ThreatName);
                Assert.Equal(RiskLevel.High, threat.Risk);
                Assert.Contains("holiday.jpg.exe", threat.Description);
            }
        }

        [Fact]
        public void Scan_MissingFolderGivesAnErrorAndNotCompleted()
        {
            // A random folder name that does not exist. The scan reports Error and Completed false
            // instead of throwing.
            ScanTarget target = ScanTarget.FromFolder(Path.Combine(Path.GetTempPath(), "UsbScannerTests_missing_" + Guid.NewGuid().ToString("N")));
            ScanReport report = new Scanner(new SignatureDatabase(), ScanOptions.Quick(), null).Scan(target);
            Assert.NotNull(report.Error);
            Assert.False(report.Completed);
        }

        [Fact]
        public void QuarantineIndex_DamagedHeaderIsRejectedAndTruncatedIndexIsKeptAside()
        {
            using (TempFolder folder = new TempFolder())
            {
                string root = Path.Combine(folder.Path, "q");
                QuarantineStore store = new QuarantineStore(root);
                string error;
                // Two entries give the index two records, so cutting the tail damages only the
                // second one.
                store.AddFile(folder.Write("a.exe", "a"), "Test.A", RiskLevel.High, "", null, out error);
                store.AddFile(folder.Write("b.exe", "b"), "Test.B", RiskLevel.High, "", null, out error);
                string index = Path.Combine(root, "index.dat");
                byte[] bytes = File.ReadAllBytes(index);

                // Dropping 4 bytes breaks the last record. The store loads the one intact record
                // and sets the damaged file aside as index.dat.bad.
                File.WriteAllBytes(index, bytes.Take(bytes.Length - 4).ToArray());
                Assert.Equal(1, new QuarantineStore(root).Count);
                Assert.True(File.Exists(index + ".bad"));

                // The array still holds the full index. Flipping its first byte spoils the header,
                // so the whole index is rejected.
                bytes[0] ^= 0xFF;
                File.WriteAllBytes(index, bytes);
                Assert.Equal(0, new QuarantineStore(root).Count);
            }
        }

        [Fact]
        public void FormatSizeAndDuration_Boundaries()
        {
            CultureInfo previous = Thread.CurrentThread.CurrentCulture;
            // The invariant culture fixes ',' as the group separator and '.' as the decimal point
            // for the asserts below.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                // Below 1024 the count is shown whole with grouping. From KB up, three significant
                // digits are kept: 1024 gives 1.00, 15360/1024 gives 15.0 and 153600/1024 gives
                // 150.
                Assert.Equal("0 B", Theme.FormatSize(0));
                Assert.Equal("1,023 B", Theme.FormatSize(1023));
                Assert.Equal("1.00 KB", Theme.FormatSize(1024));
                Assert.Equal("15.0 KB", Theme.FormatSize(15360));
                Assert.Equal("150 KB", Theme.FormatSize(153600));
                Assert.Equal("1.00 MB", Theme.FormatSize(1024L * 1024));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = previous;
            }
            // Under one second has its own phrase, and below a minute only seconds are shown.
            // Minutes do not roll up into hours: 5405 s gives 90 min 5 s.
            Assert.Equal("不足 1 秒", Theme.FormatDuration(TimeSpan.FromMilliseconds(999)));
            Assert.Equal("59 秒", Theme.FormatDuration(TimeSpan.FromSeconds(59)));
            Assert.Equal("1 分 0 秒", Theme.FormatDuration(TimeSpan.FromSeconds(60)));
            Assert.Equal("90 分 5 秒", Theme.FormatDuration(TimeSpan.FromSeconds(5405)));
        }
    }
}
