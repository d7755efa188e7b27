/*
 * Drives the program's real classes end to end, one test per job: startup and tray, scanning and
 * cancelling, quarantine, user signature files, history and CSV, HTML reports, the self-test,
 * start at login and auto-scan. Each test instance creates two temp folders. _data receives the
 * program's own files, because the constructor points XDG_DATA_HOME at it. _folder holds the
 * samples being scanned. Dispose restores the variable and deletes both folders. Private members
 * of MainForm are reached by reflection, through Field and GetMethod.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Welraro.UsbScanner.Tests
{
    /// <summary>
    /// One short test per job, through the classes as the program joins them. They share one
    /// class, so they run one at a time, with the program's data folder moved to a temp folder:
    /// Mono reads XDG_DATA_HOME for LocalApplicationData on every call.
    /// </summary>
    public class JobTests : IDisposable
    {
        private readonly TempFolder _data = new TempFolder();
        private readonly TempFolder _folder = new TempFolder();
        /// <summary>
        /// This is captured at field initialisation, before the constructor overwrites the
        /// variable.
        /// </summary>
        private readonly string _previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

        public JobTests()
        {
            // A form would otherwise put its own synchronization context on xunit's thread, and
            // xunit's continuations would then wait for a message loop that never runs.
            WindowsFormsSynchronizationContext.AutoInstall = false;
            // Program data such as the quarantine, VirusDb, history and settings then lands under
            // _data and is deleted with it.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _data.Path);
        }

        public void Dispose()
        {
            // A null previous value removes the variable again instead of leaving it set to the
            // temp path.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previousDataHome);
            _data.Dispose();
            _folder.Dispose();
        }

        /// <summary>
        /// A double-extension program and an autorun.inf that opens an .exe at the root (both
        /// High), a WScript.Shell script (Medium), and the same script four folders down.
        /// </summary>
        private string MakeSamples()
        {
            const string script = "Set s = CreateObject(\"WScript.Shell\")\r\ns.Run \"notepad\"\r\n";
            _folder.Write("photo.jpg.exe", "not a program");
            _folder.Write("autorun.inf", "[autorun]\r\nopen=setup.exe\r\n");
            _folder.Write("run.vbs", script);
            // The deep copy is four folder levels below the root. A quick scan does not report it,
            // but a full scan does.
            _folder.Write(Path.Combine("a", "b", "c", "d", "deep.vbs"), script);
            return _folder.Path;
        }

        private static ScanReport QuickScan(SignatureDatabase database, string folder)
        {
            return new Scanner(database, ScanOptions.Quick(), null).Scan(ScanTarget.FromFolder(folder));
        }

        private static object Field(object owner, string name)
        {
            // GetField returns null for a wrong name, so a misspelt field surfaces here as a
            // NullReferenceException.
            return owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        [Fact]
        public void Start_OpensOnTheFolderAndPageAndTheHeaderCanBePressed()
        {
            string root = MakeSamples();
            using (MainForm form = new MainForm(root, false, false, "history"))
            {
                form.Show();
                // The "history" argument opens the history page rather than the scan page, while
                // the folder still becomes the selected target.
                Assert.Equal(root, ((ScanTarget)Field(form, "_selectedTarget")).RootPath);
                Assert.True(((Panel)Field(form, "_historyPage")).Visible);
                Assert.False(((Panel)Field(form, "_scanPage")).Visible);
                // Pressing the header runs the drag code through user32's stand-in.
                typeof(MainForm).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(form, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 300, 20, 0) });
            }
            // Building the form created the Quarantine and VirusDb folders under the redirected
            // data home.
            string dataRoot = Path.Combine(Path.Combine(_data.Path, "Welraro"), "UsbVirusScanner");
            Assert.True(Directory.Exists(Path.Combine(dataRoot, "Quarantine")));
            Assert.True(Directory.Exists(Path.Combine(dataRoot, "VirusDb")));
        }

        /// <summary>
        /// Whether the window server shows the form: Mono's Form.Visible stays false for a hidden
        /// form whose recreated window the server maps again.
        /// </summary>
        private static bool OnScreen(Form form)
        {
            // Hwnd is Mono's internal window record, loaded from the same assembly as Form.
            // ObjectFromHandle maps a handle to it.
            Type hwnd = typeof(Form).Assembly.GetType("System.Windows.Forms.Hwnd");
            object window = hwnd.GetMethod("ObjectFromHandle", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { form.Handle });
            return (bool)hwnd.GetProperty("Visible", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window);
        }

        [Fact]
        public void Tray_HideLeavesNoWindowASecondLaunchShowsItAndExitCloses()
        {
            using (MainForm form = new MainForm(_folder.Path, false, false))
            {
                form.Show();
                // After HideToTray, the form must be hidden, out of the taskbar and not mapped by
                // the window server.
                typeof(MainForm).GetMethod("HideToTray", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null);
                Assert.False(form.Visible);
                Assert.False(form.ShowInTaskbar);
                Assert.False(OnScreen(form));

                // Sending Program.ShowMessageId straight to WndProc brings the hidden form back,
                // as the test's second-launch case expects.
                Message show = Message.Create(form.Handle, Program.ShowMessageId, IntPtr.Zero, IntPtr.Zero);
                typeof(MainForm).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { show });
                Assert.True(form.Visible);
                Assert.True(form.ShowInTaskbar);
                Assert.True(OnScreen(form));

                // RequestExit must dispose the form, not just hide it.
                typeof(MainForm).GetMethod("RequestExit", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null);
                Assert.True(form.IsDisposed);
            }
        }

        [Fact]
        public void ScanFolder_QuickReportsEachSampleHighFirst_FullGoesDeeper()
        {
            string root = MakeSamples();
            ScanReport quick = QuickScan(new SignatureDatabase(), root);
            Assert.True(quick.Completed);
            Assert.Null(quick.Error);
            // The expected order is the two High findings first, the autorun rule before the
            // double extension, then the Medium script. The deep.vbs copy is absent from this
            // list.
            Assert.Equal(new[] { "Worm.Autorun.USB", "Suspicious.DoubleExtension", "Trojan.Script.WScriptRun" }, quick.Threats.Select(t => t.ThreatName));
            Assert.Equal(new[] { RiskLevel.High, RiskLevel.High, RiskLevel.Medium }, quick.Threats.Select(t => t.Risk).ToArray());

            ScanReport full = new Scanner(new SignatureDatabase(), ScanOptions.Full(), null).Scan(ScanTarget.FromFolder(root));
            // Four threats is the quick scan's three plus deep.vbs.
            Assert.Equal(4, full.ThreatCount);
            Assert.Contains(full.Threats, t => t.FileName == "deep.vbs");
        }

        [Fact]
        public void StopScan_CancelDuringTheScanGivesACancelledReport()
        {
            string root = MakeSamples();
            Scanner scanner = null;
            // The progress callback cancels the scan on its first call. The variable is declared
            // first so that the delegate can refer to it.
            scanner = new Scanner(new SignatureDatabase(), ScanOptions.Full(), delegate { scanner.Cancel(); });
            ScanReport report = scanner.Scan(ScanTarget.FromFolder(root));
            Assert.True(report.Cancelled);
            Assert.False(report.Completed);
            // The expected count of 1 means one threat is recorded before the cancel takes effect.
            // IsRunning must be false once Scan returns, even when cancelled.
            Assert.Equal(1, report.ThreatCount);
            Assert.False(scanner.IsRunning);

            // A click on the target's card during a scan is raised once and leaves the stop
            // button enabled.
            using (MainForm form = new MainForm(root, false, false))
            {
                form.Show();
                // The parameter types pick the StartScan overload that takes a bool.
                typeof(MainForm).GetMethod("StartScan", BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(bool) }, null).Invoke(form, new object[] { false });
                Control card = ((List<DriveCard>)Field(form, "_driveCards")).Single();
                int clicks = 0;
                card.Click += delegate { clicks++; };
                MethodInfo wndProc = typeof(Control).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance);
                // In the lParam of a mouse message, the low word holds x and the high word y, so
                // this packs the point (10, 10).
                IntPtr point = (IntPtr)((10 << 16) | 10);
                // 0x0201 and 0x0202 are the Win32 left-button down and up messages, and wParam 1
                // marks the left button as held. One press must produce exactly one Click.
                wndProc.Invoke(card, new object[] { Message.Create(card.Handle, 0x0201, (IntPtr)1, point) });
                wndProc.Invoke(card, new object[] { Message.Create(card.Handle, 0x0202, IntPtr.Zero, point) });
                Assert.Equal(1, clicks);
                Assert.True(((Control)Field(form, "_scanButton")).Enabled);
            }
        }

        [Fact]
        public void Quarantine_AThreatFromAScanLeavesItsPathAndIsListed()
        {
            ScanReport report = QuickScan(new SignatureDatabase(), MakeSamples());
            Threat threat = report.Threats.Single(t => t.ThreatName == "Suspicious.DoubleExtension");
            QuarantineStore store = new QuarantineStore(Path.Combine(_data.Path, "q"));
            string error;
            // While the index cannot be written, the file stays where it was and the error says so.
            string blocked = Directory.CreateDirectory(Path.Combine(store.RootPath, "index.dat.tmp")).FullName;
            Assert.Null(store.Add(threat, out error));
            Assert.Contains("隔离索引", error);
            Assert.True(File.Exists(threat.FilePath));
            Assert.Equal(0, store.Count);
            // With the blocking folder gone, the same Add succeeds.
            Directory.Delete(blocked);

            QuarantineEntry entry = store.Add(threat, out error);

            Assert.Null(error);
            Assert.False(File.Exists(threat.FilePath));
            QuarantineEntry listed = Assert.Single(store.GetEntries());
            Assert.Equal("Suspicious.DoubleExtension", listed.ThreatName);
            Assert.Equal(RiskLevel.High, listed.Risk);
            // A SHA-256 digest is 32 bytes, which is 64 hex characters.
            Assert.Equal(64, threat.Sha256.Length);
            Assert.Equal(threat.Sha256, listed.Sha256);
            // The stored file still hashes to the original SHA-256, so quarantining keeps its
            // bytes.
            Assert.Equal(threat.Sha256, Scanner.ComputeSha256(entry.StoredPath(store.RootPath)));
        }

        [Fact]
        public void QuarantineRestoreAndDelete_BackInPlaceRenamedElsewhereAndGone()
        {
            string root = Path.Combine(_data.Path, "q");
            QuarantineStore store = new QuarantineStore(root);
            string error, restored;
            // Each file leads to a different outcome: restored in place, restored under a new
            // name, restored to another folder, and deleted.
            string[] paths = { _folder.Write("free.exe", "a"), _folder.Write("taken.exe", "b"), _folder.Write(Path.Combine("gone", "lost.exe"), "c"), _folder.Write("drop.exe", "d") };
            foreach (string path in paths) Assert.NotNull(store.AddFile(path, "Test." + Path.GetFileNameWithoutExtension(path), RiskLevel.High, "U盘", null, out error));
            // Non-recursive Delete works here because quarantining lost.exe already emptied the
            // folder.
            Directory.Delete(Path.Combine(_folder.Path, "gone"));

            // A new store on the same folder reads the same entries.
            store = new QuarantineStore(root);
            // The entry names come from the file names without extension, for example Test.free
            // for free.exe.
            Dictionary<string, QuarantineEntry> entries = store.GetEntries().ToDictionary(e => e.ThreatName);
            Assert.Equal(4, entries.Count);

            Assert.True(store.Restore(entries["Test.free"], out restored, out error));
            Assert.Equal(paths[0], restored);
            Assert.Equal("a", File.ReadAllText(paths[0]));

            // Occupying the old path forces Restore to choose a new name that contains
            // taken.restored-.
            File.WriteAllText(paths[1], "new file at the old path");
            Assert.True(store.Restore(entries["Test.taken"], out restored, out error));
            Assert.Contains("taken.restored-", restored);
            Assert.Equal("b", File.ReadAllText(restored));

            // The original folder no longer exists, so Restore fails and RestoreTo must be given a
            // folder instead. The file keeps its name there.
            Assert.False(store.Restore(entries["Test.lost"], out restored, out error));
            Assert.Contains("原路径不可用", error);
            string elsewhere = Directory.CreateDirectory(Path.Combine(_folder.Path, "elsewhere")).FullName;
            Assert.True(store.RestoreTo(entries["Test.lost"], elsewhere, out restored, out error));
            Assert.Equal("c", File.ReadAllText(Path.Combine(elsewhere, "lost.exe")));

            string stored = entries["Test.drop"].StoredPath(root);
            // The same blocking folder makes Delete fail while the index cannot be written. After
            // it is removed, the stored file is gone.
            string blocked = Directory.CreateDirectory(Path.Combine(root, "index.dat.tmp")).FullName;
            Assert.False(store.Delete(entries["Test.drop"], out error));
            Directory.Delete(blocked);
            Assert.True(store.Delete(entries["Test.drop"], out error));
            Assert.False(File.Exists(stored));
            // A count of 0 in a fresh store shows that the three restores and the delete all
            // removed their entries from the index on disk.
            Assert.Equal(0, new QuarantineStore(root).Count);
        }

        [Fact]
        public void ImportSignatureFile_EachLineFindsItsFileAndLoadsAgainAtStart()
        {
            string known = _folder.Write("invoice.bat", "@echo hello");
            _folder.Write("free-game.com", "hello");
            _folder.Write("notes.txt", "this stealer grabs the token");
            string vdb = Path.Combine(AppPaths.VirusDbDir, "import_test.vdb");
            Directory.CreateDirectory(AppPaths.VirusDbDir);
            // The # line is not a rule. The three rule lines are a hash rule, a name rule with a
            // wildcard pattern, and a text rule that takes an extension and ;-separated words.
            File.WriteAllText(vdb, "# update\r\nhash|" + Scanner.ComputeSha256(known) + "|Trojan.BAT.Known|critical|known sample\r\n" +
                "name|free-*.com|Suspicious.FreeGame|high|lure\r\ntext|txt|stealer;token|Trojan.Text.Stealer|medium|stealer note\r\n");

            // ImportVirusDb loads the copy into the running database; the next start loads the folder.
            SignatureDatabase database = new SignatureDatabase();
            Assert.Equal(3, database.LoadExternal(vdb));
            Assert.Equal(3, database.ExternalCount);
            // CreateWithUserDatabase must find the file just written to VirusDbDir and also load 3
            // rules.
            Assert.Equal(3, SignatureDatabase.CreateWithUserDatabase().ExternalCount);

            ScanReport report = QuickScan(database, _folder.Path);
            // The order follows the rules' risk: critical, then high, then medium.
            Assert.Equal(new[] { "Trojan.BAT.Known", "Suspicious.FreeGame", "Trojan.Text.Stealer" }, report.Threats.Select(t => t.ThreatName));
        }

        [Fact]
        public void History_NewestFirstAtMostSixtySurvivesReloadAndExportsCsv()
        {
            string path = AppPaths.History;
            HistoryStore history = new HistoryStore(path);
            ScanReport report = QuickScan(new SignatureDatabase(), MakeSamples());
            report.Target.DisplayName = "U盘, \"备份\"";
            // The loop adds 61 reports with file counts 0 to 60. Only 60 are kept, newest first,
            // so the report with a count of 0 is dropped.
            for (int i = 0; i <= 60; i++)
            {
                report.FilesScanned = i;
                history.Add(report);
            }

            List<ScanRecord> records = new HistoryStore(path).GetRecords();
            Assert.Equal(60, records.Count);
            Assert.Equal(60, records[0].Files);
            Assert.Equal(1, records[59].Files);
            // The sample report has three threats, two of them High.
            Assert.Equal(3, records[0].Threats);
            Assert.Equal(2, records[0].High);
            Assert.Equal("快速扫描", records[0].Mode);
            Assert.True(records[0].Completed);

            string csv = Path.Combine(_data.Path, "history.csv");
            string error;
            Assert.True(history.ExportCsv(csv, out error));
            // These are the UTF-8 byte order mark bytes.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, File.ReadAllBytes(csv).Take(3));
            string[] lines = File.ReadAllLines(csv, Encoding.UTF8);
            // 61 lines are one header line plus the 60 records.
            Assert.Equal(61, lines.Length);
            // The display name contains a comma and quotes. The field is therefore wrapped in
            // quotes and each inner quote is doubled.
            Assert.Contains(",\"U盘, \"\"备份\"\"\",快速扫描,60,", lines[1]);
            Assert.EndsWith(",已完成", lines[1]);
        }

        [Fact]
        public void ExportReport_EncodesTheFileNameAndShowsTheRisk()
        {
            // The file is detected through its double extension, and its name contains characters
            // HTML must escape.
            _folder.Write("a<b&c.jpg.exe", "x");
            ScanReport report = QuickScan(new SignatureDatabase(), _folder.Path);
            string html = Path.Combine(_data.Path, "report.html");
            ReportWriter.WriteHtml(report, html);

            string page = File.ReadAllText(html, Encoding.UTF8);
            Assert.Contains("a&lt;b&amp;c.jpg.exe", page);
            // No raw copy of the name may remain anywhere on the page.
            Assert.DoesNotContain("a<b", page);
            Assert.Contains(">高危<", page);
        }

        [Fact]
        public void SelfTest_PassesWithoutChangingTheDatabaseOrLeavingItsFolder()
        {
            // This counts the self-test's temp folders by prefix before and after the run.
            Func<int> folders = delegate { return Directory.GetDirectories(Path.GetTempPath(), "UsbScannerSelfTest_*").Length; };
            int before = folders();
            SignatureDatabase database = new SignatureDatabase();
            int rules = database.TotalRuleCount;

            Assert.StartsWith("自检通过", SelfTest.Run(database));
            Assert.Equal(before, folders());
            // An unchanged rule count shows that the external-hash check loaded into its scratch
            // database.
            Assert.Equal(rules, database.TotalRuleCount);
        }

        [Fact]
        public void StartAtLogin_SetEnabledTurnsTheEntryOnAndOff()
        {
            bool previous = StartupManager.IsEnabled();
            string error;
            try
            {
                Assert.True(StartupManager.SetEnabled(true, out error));
                Assert.True(StartupManager.IsEnabled());
                Assert.True(StartupManager.SetEnabled(false, out error));
                Assert.False(StartupManager.IsEnabled());
            }
            finally
            {
                // Whatever the asserts do, the login entry is put back to the state it had before
                // the test.
                StartupManager.SetEnabled(previous, out error);
            }
        }

        [Fact]
        public void AutoScanOnInsert_SettingSurvivesAReloadAndTheWindowShowsTheFindings()
        {
            try
            {
                AppSettings.AutoScanOnInsert = false;
                AppSettings.Save();
                // Setting true in memory before Load shows that Load really reads the saved false
                // value.
                AppSettings.AutoScanOnInsert = true;
                AppSettings.Load();
                Assert.False(AppSettings.AutoScanOnInsert);
            }
            finally
            {
                // Only the in-memory value is reset. The saved settings file sits under _data.
                AppSettings.AutoScanOnInsert = true;
            }

            ScanTarget target = ScanTarget.FromFolder(MakeSamples());
            Scanner scanner = new Scanner(new SignatureDatabase(), ScanOptions.Quick(), null);
            // The scan has already finished before the window starts polling the scanner.
            scanner.Scan(target);
            using (AutoScanWindow window = new AutoScanWindow(scanner, target))
            {
                window.Show();
                Label title = null;
                // The window polls the scanner on its timer; the loop pumps messages for it.
                for (int i = 0; i < 150 && title == null; i++)
                {
                    // The loop waits at most 150 × 20 ms, which is about three seconds.
                    Application.DoEvents();
                    Thread.Sleep(20);
                    // The title must report the three findings from the sample folder.
                    title = window.Controls.OfType<Label>().FirstOrDefault(l => l.Visible && l.Text == "发现 3 个风险");
                }
                Assert.NotNull(title);
                window.CloseForExit();
            }
        }
    }
}
