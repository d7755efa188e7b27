/*
 * Runs the main window of a removable-drive scanner: a borderless form with five pages (scan,
 * quarantine, signature database, history, about), a painted header and sidebar, and a tray icon
 * that keeps it alive when the window is closed. Device-change messages are debounced into
 * RefreshDrives, which rebuilds the drive cards, picks the selected target and can start a quick
 * automatic scan of a newly inserted drive. StartScan runs a Scanner on a background thread. Found
 * threats and the final report come back to the UI thread through BeginInvoke, while a timer polls
 * progress. The _busy flag, set in StartScan and cleared in ScanFinished, blocks every action that
 * would change the target, mode or database while a scan runs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Welraro.UsbScanner
{
    /// <summary>
    /// The form owns all page controls directly and refreshes each page from the quarantine,
    /// history and signature stores when the page is shown or after an action changes that store.
    /// </summary>
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// The layout uses fixed pixel coordinates for a 1120 x 740 client area. The page host
        /// fills what is left after the 76-pixel header and the 204-pixel sidebar: 916 x 664.
        /// </summary>
        private const int DesignWidth = 1120;
        private const int DesignHeight = 740;
        private const int HeaderHeight = 76;
        private const int SidebarWidth = 204;

        /// <summary>
        /// ReleaseCapture and SendMessage are used together in OnMouseDown so that dragging the
        /// painted header moves the borderless window.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        /// <summary>
        /// These are passed to SendMessage so that a press on the header is handled as if it were a
        /// press on a real title bar.
        /// </summary>
        private const int WmNclButtonDown = 0x00A1;
        private const int HtCaption = 2;
        /// <summary>
        /// Each time this message arrives, WndProc restarts _deviceTimer, so a burst of device
        /// notifications ends in a single drive refresh.
        /// </summary>
        private const int WmDeviceChange = 0x0219;

        /// <summary>
        /// One signature database is shared by every scan, by the rule counts shown on the database
        /// and about pages and in the header, and by imports that add rules at run time.
        /// </summary>
        private readonly SignatureDatabase _database;
        private readonly QuarantineStore _quarantine;
        private readonly HistoryStore _history;
        /// <summary>
        /// Set in StartScan and cleared in ScanFinished, so it is non-null only while a scan is
        /// running; the progress timer, cancel and the auto-scan window all read it.
        /// </summary>
        private Scanner _scanner;
        /// <summary>
        /// The last finished report. Export reads it, and MarkThreatRestored edits its threats
        /// after a restore. It is cleared when a new scan starts.
        /// </summary>
        private ScanReport _report;
        /// <summary>
        /// Ready removable drives from the last refresh, sorted by drive letter.
        /// </summary>
        private readonly List<ScanTarget> _drives;
        private readonly List<DriveCard> _driveCards;
        /// <summary>
        /// Threats shown on the scan page. It grows as live callbacks arrive, and ScanFinished then
        /// replaces it with the report's list. Selection and action counts are always taken from
        /// this list, never from the rows.
        /// </summary>
        private readonly List<Threat> _liveThreats;
        /// <summary>
        /// Row controls for _liveThreats, in the same order, capped at 200 rows. Threats past the
        /// cap are counted but not drawn.
        /// </summary>
        private readonly List<ThreatRow> _threatRows;
        private readonly List<QuarantineRow> _quarantineRows;
        private readonly List<HistoryRow> _historyRows;
        /// <summary>
        /// Five navigation buttons. Index i selects page i in ShowPage: 0 scan, 1 quarantine, 2
        /// database, 3 history, 4 about.
        /// </summary>
        private readonly NavButton[] _nav;
        private readonly ToolTip _toolTip;

        private AutoScanWindow _autoScanWindow;
        private Panel _pageHost;
        private Panel _scanPage;
        private Panel _quarantinePage;
        private Panel _databasePage;
        private Panel _historyPage;
        private Panel _aboutPage;

        private CardPanel _deviceCard;
        private CardPanel _scanCard;
        private CardPanel _resultCard;
        private StatusBadge _statusBadge;
        private TextLink _refreshLink;
        private TextLink _folderLink;
        private Label _deviceHint;
        private EmptyState _noDriveState;
        private IconTile _targetTile;
        private Label _targetName;
        private Label _targetPath;
        private Label _targetMeta;
        private ModeOption _quickOption;
        private ModeOption _deepOption;
        private RoundButton _scanButton;
        private Label _scanStatus;
        private StepBar _progressBar;
        private Label _resultTitle;
        private Label _resultSubtitle;
        private Label _resultFooter;
        private TextLink _selectAllLink;
        private TextLink _ignoreLink;
        private TextLink _exportLink;
        private RoundButton _quarantineButton;
        private ResultHeader _resultHeader;
        private Panel _threatList;
        private EmptyState _resultEmpty;

        private StatTile _qCountTile;
        private StatTile _qSizeTile;
        private StatTile _qDateTile;
        private Label _qCountLabel;
        private TextLink _qOpenLink;
        private Panel _qList;
        private EmptyState _qEmpty;
        private QuarantineHeader _qHeader;

        private Label _dbVersion;
        private Label _dbTotal;
        private Label _dbName;
        private Label _dbBehavior;
        private Label _dbHash;
        private Label _dbExternal;
        private Label _dbRowName;
        private Label _dbRowBehavior;
        private Label _dbRowArchive;
        private Label _dbRowHash;
        private Label _dbRowExternal;
        private RoundButton _dbImportButton;
        private TextLink _dbOpenLink;

        private StatTile _hCountTile;
        private StatTile _hThreatTile;
        private StatTile _hLastTile;
        private Label _hCountLabel;
        private TextLink _hExportLink;
        private Panel _hList;
        private EmptyState _hEmpty;
        private HistoryHeader _hHeader;

        private Label _aboutDbValue;
        private Label _aboutRuleValue;
        private Label _aboutHashValue;
        private Label _aboutEngineValue;
        private Label _aboutExternalValue;
        private Label _aboutOsValue;
        /// <summary>
        /// Sidebar toggles placed over the painted startup panel. Their y positions (486 and 522)
        /// line up with the captions drawn by DrawSidebarStartup.
        /// </summary>
        private ToggleSwitch _sidebarStartupToggle;
        private ToggleSwitch _autoScanToggle;
        /// <summary>
        /// Set while code changes the startup toggle, so that StartupToggle_CheckedChanged does not
        /// treat the change as a user click and write the setting again.
        /// </summary>
        private bool _updatingStartup;
        /// <summary>
        /// Same guard for the auto-scan toggle, checked in its CheckedChanged handler.
        /// </summary>
        private bool _updatingAutoScan;
        /// <summary>
        /// Mirrors AppSettings.AutoScanOnInsert. RefreshDrives and StartAutoScan read it before
        /// starting an unattended scan.
        /// </summary>
        private bool _autoScanEnabled;
        /// <summary>
        /// False until the first drive refresh. That first pass only records the drives already
        /// present, so they are not treated as new insertions.
        /// </summary>
        private bool _driveScanInitialized;
        /// <summary>
        /// Set when a refresh is requested during a scan. ScanFinished then runs the refresh
        /// afterwards so that an insertion or removal is not lost.
        /// </summary>
        private bool _deviceRefreshPending;
        /// <summary>
        /// Root paths seen by the previous refresh, compared case-insensitively. A root missing
        /// from this set is treated as newly inserted.
        /// </summary>
        private readonly HashSet<string> _knownDriveRoots;

        private CaptionButton _minButton;
        private CaptionButton _closeButton;

        private NotifyIcon _trayIcon;
        private ContextMenuStrip _trayMenu;
        private ToolStripMenuItem _trayShowItem;
        private ToolStripMenuItem _trayScanItem;
        private ToolStripMenuItem _trayStartupItem;
        private ToolStripMenuItem _trayAutoScanItem;
        private ToolStripMenuItem _trayExitItem;
        /// <summary>
        /// Once true, FormClosing lets the window close instead of hiding it, and HideToTray and
        /// ShowFromTray do nothing.
        /// </summary>
        private bool _allowExit;
        /// <summary>
        /// Ensures the "still running in the tray" balloon appears at most once per process.
        /// </summary>
        private bool _trayHintShown;
        /// <summary>
        /// True when launched minimized. It suppresses the tray balloon for that first hide, and
        /// HideToTray clears it afterwards.
        /// </summary>
        private bool _startupLaunch;

        /// <summary>
        /// The drive or folder the scan button acts on. The worker thread reads it when it starts,
        /// so it is not changed while _busy is set.
        /// </summary>
        private ScanTarget _selectedTarget;
        /// <summary>
        /// The folder picked by the user or passed at launch. It stays listed as an extra card, and
        /// can be reselected, while its directory exists.
        /// </summary>
        private ScanTarget _customTarget;
        /// <summary>
        /// True from StartScan until ScanFinished. Refreshing, choosing a folder, changing mode,
        /// selecting a target and importing are all refused or deferred while it is set.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Prevents a second cancel request and makes the progress tick show the stopping text.
        /// </summary>
        private bool _cancelRequested;
        /// <summary>
        /// False means quick scan and true means full scan. SetScanMode changes it only while idle,
        /// and automatic scans force it to quick.
        /// </summary>
        private bool _deepSelected;
        /// <summary>
        /// Polls Scanner.Progress every 220 ms during a scan. It stops itself once _busy clears or
        /// _scanner is null.
        /// </summary>
        private System.Windows.Forms.Timer _uiTimer;
        /// <summary>
        /// One-shot debounce timer. Each device-change message restarts its 1200 ms countdown.
        /// </summary>
        private System.Windows.Forms.Timer _deviceTimer;

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // Adds a window class style bit to the base creation parameters. It is set here
                // because class styles apply only when the window handle is created.
                cp.ClassStyle |= 0x00020000;
                return cp;
            }
        }

        /// <summary>
        /// All public constructors chain to the four-argument one with defaults: no folder, no
        /// auto-scan, shown normally, scan page.
        /// </summary>
        public MainForm()
            : this(null, false, false, null)
        {
        }

        public MainForm(string initialFolder, bool autoScan)
            : this(initialFolder, autoScan, false, null)
        {
        }

        public MainForm(string initialFolder, bool autoScan, bool startMinimized)
            : this(initialFolder, autoScan, startMinimized, null)
        {
        }

        /// <summary>
        /// The order matters. The stores and database must exist before BuildInterface (the
        /// database page reads rule counts), and the controls must exist before the first
        /// RefreshDrives and page refreshes write into them.
        /// </summary>
        public MainForm(string initialFolder, bool autoScan, bool startMinimized, string initialPage)
        {
            _drives = new List<ScanTarget>();
            _driveCards = new List<DriveCard>();
            _liveThreats = new List<Threat>();
            _threatRows = new List<ThreatRow>();
            _quarantineRows = new List<QuarantineRow>();
            _historyRows = new List<HistoryRow>();
            _nav = new NavButton[5];
            _toolTip = new ToolTip();
            _knownDriveRoots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Creates the data directories and loads settings before the auto-scan flag is read
            // and the quarantine and history stores are opened under those paths.
            AppPaths.Ensure();
            AppSettings.Load();
            _autoScanEnabled = AppSettings.AutoScanOnInsert;
            // The database is loaded together with any user-imported rule files, so the counts
            // shown at startup already include them.
            _database = SignatureDatabase.CreateWithUserDatabase();
            _quarantine = new QuarantineStore(AppPaths.Quarantine);
            _history = new HistoryStore(AppPaths.History);

            Text = "优盘病毒查杀工具";
            ClientSize = new Size(DesignWidth, DesignHeight);
            // With no system border, the form supplies its own caption buttons, header drag
            // (OnMouseDown) and rounded outline (OnResize).
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = true;
            ShowIcon = true;
            Icon = Res.AppIcon();
            BackColor = Theme.Bg;
            DoubleBuffered = true;
            // KeyPreview lets MainForm_KeyDown see F5, Ctrl+O, Escape and F1 before the focused
            // child control does.
            KeyPreview = true;
            // Scaling is turned off because every control is placed with absolute pixel bounds
            // that match the painted header and sidebar.
            AutoScaleMode = AutoScaleMode.None;
            Font = Theme.F(9f);
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);

            _toolTip.AutoPopDelay = 12000;
            _toolTip.InitialDelay = 450;
            _toolTip.ReshowDelay = 100;
            _toolTip.ShowAlways = true;

            // BuildInterface creates every label the refresh calls below write to, so it has to
            // run first.
            BuildInterface();
            // The first refresh runs with announce false. It only records the current drives (no
            // auto-scan) and selects the first one, if any.
            RefreshDrives(false);
            RefreshQuarantinePage();
            RefreshDatabasePage();
            RefreshHistoryPage();
            RefreshAboutPage();
            // The scan page is shown first, and any requested page then replaces it. Each ShowPage
            // call also refreshes the page it shows.
            ShowPage(0);

            if (!string.IsNullOrEmpty(initialPage))
            {
                // The name is trimmed and lower-cased, so " History " and "log" both open the
                // history page. Unknown names leave the scan page showing.
                string page = initialPage.Trim().ToLowerInvariant();
                if (page == "quarantine")
                {
                    ShowPage(1);
                }
                else if (page == "database" || page == "virusdb")
                {
                    ShowPage(2);
                }
                else if (page == "history" || page == "log")
                {
                    ShowPage(3);
                }
                else if (page == "about" || page == "help")
                {
                    ShowPage(4);
                }
            }

            SetStatus(BadgeTone.Neutral, "后台常驻");

            // Created after the first drive refresh. That is harmless because RefreshDrives does
            // not touch the timers.
            _uiTimer = new System.Windows.Forms.Timer();
            _uiTimer.Interval = 220;
            _uiTimer.Tick += UiTimer_Tick;

            _deviceTimer = new System.Windows.Forms.Timer();
            _deviceTimer.Interval = 1200;
            // Stopping first makes the timer one-shot: one refresh 1.2 s after the last device
            // message, run with announce true so that new drives can trigger an auto-scan.
            _deviceTimer.Tick += delegate
            {
                _deviceTimer.Stop();
                RefreshDrives(true);
            };

            // Any failure while reading the launch folder is swallowed, and the form starts with
            // the drive selection instead.
            if (!string.IsNullOrEmpty(initialFolder) && System.IO.Directory.Exists(initialFolder))
            {
                try
                {
                    _customTarget = ScanTarget.FromFolder(initialFolder);
                    _selectedTarget = _customTarget;
                    // Re-running the refresh adds the folder card and keeps it selected, because
                    // the selected root now matches _customTarget.
                    RefreshDrives(false);
                    _deviceHint.Text = "当前：文件夹「" + _customTarget.VolumeLabel + "」";
                    UpdateTargetCard();
                }
                catch
                {
                }
            }

            if (autoScan)
            {
                // The scan is posted from Shown with BeginInvoke so that it starts after the
                // window has appeared and the Shown handlers have returned. Its confirmation boxes
                // then have a visible owner.
                Shown += delegate
                {
                    BeginInvoke((Action)delegate
                    {
                        StartScan();
                    });
                };
            }

            _startupLaunch = startMinimized;
            if (startMinimized)
            {
                // Hiding is also posted after Shown, because Hide() before the first show would be
                // undone by Application.Run showing the form. When auto-scan is also requested,
                // the scan handler was attached first and runs first.
                Shown += delegate
                {
                    BeginInvoke((Action)delegate
                    {
                        HideToTray();
                    });
                };
            }

            // The closing handler turns an ordinary close into hide-to-tray unless _allowExit is
            // set.
            FormClosing += MainForm_FormClosing;
            KeyDown += MainForm_KeyDown;
        }

        /// <summary>
        /// Builds the page host and the five pages, then the navigation, caption buttons, tray icon
        /// and sidebar toggles. Layout is suspended so that the hundreds of Controls.Add calls do
        /// not each trigger a layout pass.
        /// </summary>
        private void BuildInterface()
        {
            SuspendLayout();

            _pageHost = new Panel();
            // 204 + 916 = 1120 fills the design width, and the height 740 - 76 = 664 leaves the
            // header uncovered.
            _pageHost.SetBounds(SidebarWidth, HeaderHeight, 916, DesignHeight - HeaderHeight);
            _pageHost.BackColor = Theme.Bg;
            Controls.Add(_pageHost);

            _scanPage = CreatePage();
            _quarantinePage = CreatePage();
            _databasePage = CreatePage();
            _historyPage = CreatePage();
            _aboutPage = CreatePage();

            BuildScanPage();
            BuildQuarantinePage();
            BuildDatabasePage();
            BuildHistoryPage();
            BuildAboutPage();
            BuildNav();
            BuildWindowButtons();
            BuildTrayIcon();

            // Added to the form itself rather than to a page, so it stays visible on every page
            // and sits over the sidebar panel drawn in OnPaint.
            _sidebarStartupToggle = new ToggleSwitch();
            _sidebarStartupToggle.SetBounds(128, 486, 46, 24);
            _toolTip.SetToolTip(_sidebarStartupToggle, "登录 Windows 后自动启动本工具（仅当前用户）");
            _sidebarStartupToggle.CheckedChanged += StartupToggle_CheckedChanged;
            Controls.Add(_sidebarStartupToggle);

            _autoScanToggle = new ToggleSwitch();
            _autoScanToggle.SetBounds(128, 522, 46, 24);
            _autoScanToggle.Checked = _autoScanEnabled;
            _toolTip.SetToolTip(_autoScanToggle, "检测到新插入的 U 盘后自动执行快速扫描");
            _autoScanToggle.CheckedChanged += delegate
            {
                // Ignores changes made by ApplyAutoScan itself, which would otherwise call back
                // into ApplyAutoScan and save the setting a second time.
                if (_updatingAutoScan) return;
                ApplyAutoScan(_autoScanToggle.Checked);
            };
            Controls.Add(_autoScanToggle);

            ResumeLayout(false);
        }

        /// <summary>
        /// Each page fills the host and starts hidden. ShowPage makes exactly one page visible at a
        /// time.
        /// </summary>
        private Panel CreatePage()
        {
            Panel page = new Panel();
            page.Dock = DockStyle.Fill;
            page.BackColor = Theme.Bg;
            page.Visible = false;
            _pageHost.Controls.Add(page);
            return page;
        }

        /// <summary>
        /// Single-line label: fixed size, vertically centred, trimmed with an ellipsis when the
        /// text is too long.
        /// </summary>
        private Label MakeLabel(string text, Font font, Color color, Rectangle bounds, Color back)
        {
            return new Label { Text = text, Font = font, ForeColor = color, BackColor = back, AutoSize = false, Bounds = bounds, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
        }

        /// <summary>
        /// Multi-line variant: top-left aligned with no ellipsis, so that text containing \r\n or
        /// long sentences wraps inside the given bounds.
        /// </summary>
        private Label MakeWrapLabel(string text, Font font, Color color, Rectangle bounds, Color back)
        {
            return new Label { Text = text, Font = font, ForeColor = color, BackColor = back, AutoSize = false, Bounds = bounds, TextAlign = ContentAlignment.TopLeft };
        }

        /// <summary>
        /// Every page shares this header: a title at y 12 and a muted subtitle at y 43, both at x
        /// 24.
        /// </summary>
        private void BuildPageHeader(Panel page, string title, string subtitle)
        {
            Label t = MakeLabel(title, Theme.H1, Theme.Ink, new Rectangle(24, 12, 460, 32), Theme.Bg);
            t.TextAlign = ContentAlignment.MiddleLeft;
            page.Controls.Add(t);
            Label s = MakeLabel(subtitle, Theme.F(8.8f), Theme.Muted, new Rectangle(24, 43, 600, 18), Theme.Bg);
            page.Controls.Add(s);
        }

        private void BuildScanPage()
        {
            BuildPageHeader(_scanPage, "查杀中心", "三步完成：① 选择设备\u3000" + "② 选择模式\u3000" + "③ 处理风险。扫描全程只读。");

            _statusBadge = new StatusBadge();
            // The status badge sits at the top right of the scan page, and SetStatus updates it
            // from every flow.
            _statusBadge.SetBounds(736, 13, 132, 26);
            _scanPage.Controls.Add(_statusBadge);

            BuildDeviceCard();
            BuildScanControlCard();
            BuildResultCard();
        }

        /// <summary>
        /// Step one card: a hint line, refresh and folder links, and up to four drive cards that
        /// RefreshDrives adds at y 36 over the empty-state panel.
        /// </summary>
        private void BuildDeviceCard()
        {
            _deviceCard = new CardPanel();
            _deviceCard.SetBounds(24, 62, 868, 122);
            _scanPage.Controls.Add(_deviceCard);

            Label title = MakeLabel("①  选择扫描对象", Theme.F(10.2f, FontStyle.Bold), Theme.TealDark, new Rectangle(18, 8, 150, 24), Theme.Card);
            _deviceCard.Controls.Add(title);

            _deviceHint = MakeLabel("", Theme.F(8.2f), Theme.Muted, new Rectangle(174, 8, 420, 24), Theme.Card);
            _deviceCard.Controls.Add(_deviceHint);

            _refreshLink = new TextLink();
            _refreshLink.Text = "刷新设备";
            _refreshLink.Font = Theme.F(8.4f);
            _refreshLink.LinkColor = Theme.Muted;
            _refreshLink.HoverColor = Theme.Teal;
            _refreshLink.SetBounds(622, 8, 68, 24);
            // A manual refresh passes announce true, so a drive inserted since the last refresh
            // can also start an automatic scan from here.
            _refreshLink.Click += delegate { RefreshDrives(true); };
            _deviceCard.Controls.Add(_refreshLink);

            _folderLink = new TextLink();
            _folderLink.Text = "扫描指定文件夹";
            _folderLink.Font = Theme.F(8.4f, FontStyle.Bold);
            _folderLink.LinkColor = Theme.Teal;
            _folderLink.HoverColor = Theme.TealDark;
            _folderLink.SetBounds(700, 8, 150, 24);
            _folderLink.Click += delegate { ChooseFolder(); };
            _deviceCard.Controls.Add(_folderLink);

            _noDriveState = new EmptyState();
            // Shown only when RefreshDrives finds no drives and no custom folder. Drive cards are
            // brought to the front over it otherwise.
            _noDriveState.SetState("usb", "未检测到可移动磁盘", "插入 U 盘后会自动刷新，也可点击右上角扫描指定文件夹", Theme.Faint);
            _noDriveState.SetBounds(18, 34, 832, 80);
            _deviceCard.Controls.Add(_noDriveState);
        }

        /// <summary>
        /// Step two card: target summary on the left, mode choice in the middle, and the start/stop
        /// button with its status line on the right, plus a 4-pixel progress strip along the
        /// bottom.
        /// </summary>
        private void BuildScanControlCard()
        {
            _scanCard = new CardPanel();
            _scanCard.SetBounds(24, 194, 868, 112);
            _scanPage.Controls.Add(_scanCard);

            _targetTile = new IconTile();
            _targetTile.GlyphId = "usb";
            _targetTile.FillColor = Theme.TealSoft;
            _targetTile.GlyphColor = Theme.Teal;
            _targetTile.SetBounds(18, 19, 36, 36);
            _scanCard.Controls.Add(_targetTile);

            _targetName = MakeLabel("未选择扫描对象", Theme.F(11.2f, FontStyle.Bold), Theme.Ink, new Rectangle(64, 11, 214, 24), Theme.Card);
            _scanCard.Controls.Add(_targetName);

            _targetPath = MakeLabel("请插入 U 盘，或扫描指定文件夹", Theme.F(7.8f), Theme.Muted, new Rectangle(64, 35, 214, 17), Theme.Card);
            _scanCard.Controls.Add(_targetPath);

            _targetMeta = MakeLabel("", Theme.F(7.5f), Theme.Faint, new Rectangle(64, 54, 214, 16), Theme.Card);
            _scanCard.Controls.Add(_targetMeta);

            Panel divider = new Panel();
            divider.BackColor = Theme.Border;
            divider.SetBounds(290, 14, 1, 84);
            _scanCard.Controls.Add(divider);

            Label modeTitle = MakeLabel("②  选择扫描模式", Theme.F(9f, FontStyle.Bold), Theme.TealDark, new Rectangle(306, 5, 180, 20), Theme.Card);
            _scanCard.Controls.Add(modeTitle);

            _quickOption = new ModeOption();
            _quickOption.Title = "快速扫描";
            _quickOption.Subtitle = "根目录与 3 层内 · 推荐";
            // The quick option starts selected, which matches the default false value of
            // _deepSelected.
            _quickOption.Selected = true;
            _quickOption.SetBounds(306, 25, 158, 58);
            _quickOption.Click += delegate { SetScanMode(false); };
            _scanCard.Controls.Add(_quickOption);

            _deepOption = new ModeOption();
            _deepOption.Title = "全面扫描";
            _deepOption.Subtitle = "全部文件 · 耗时较长";
            _deepOption.SetBounds(472, 25, 158, 58);
            _deepOption.Click += delegate { SetScanMode(true); };
            _scanCard.Controls.Add(_deepOption);

            _scanButton = new RoundButton();
            _scanButton.Text = "开始扫描";
            _scanButton.IconId = "play";
            _scanButton.Font = Theme.F(10.2f, FontStyle.Bold);
            _scanButton.SetBounds(690, 18, 160, 54);
            // One button both starts and stops, because ScanButton_Click checks _busy.
            _scanButton.Click += delegate { ScanButton_Click(); };
            _scanCard.Controls.Add(_scanButton);

            _scanStatus = MakeLabel("就绪 · 未开始扫描", Theme.F(8f), Theme.Faint, new Rectangle(670, 78, 196, 18), Theme.Card);
            _scanStatus.TextAlign = ContentAlignment.MiddleCenter;
            _scanCard.Controls.Add(_scanStatus);

            // During indexing StartScan puts this bar in its indeterminate state. The progress
            // tick then sets it to a percentage.
            _progressBar = new StepBar();
            _progressBar.SetBounds(18, 103, 832, 4);
            _scanCard.Controls.Add(_progressBar);
        }

        /// <summary>
        /// Step three card: action links and the quarantine button in the header, a column header,
        /// a scrolling list of threat rows, and a footer with counts.
        /// </summary>
        private void BuildResultCard()
        {
            _resultCard = new CardPanel();
            _resultCard.SetBounds(24, 318, 868, 330);
            _scanPage.Controls.Add(_resultCard);

            _resultTitle = MakeLabel("③  处理扫描结果", Theme.F(10.5f, FontStyle.Bold), Theme.TealDark, new Rectangle(18, 6, 150, 26), Theme.Card);
            _resultCard.Controls.Add(_resultTitle);

            _resultSubtitle = MakeLabel("尚未开始扫描", Theme.F(8.2f), Theme.Faint, new Rectangle(170, 9, 350, 22), Theme.Card);
            _resultCard.Controls.Add(_resultSubtitle);

            _exportLink = new TextLink();
            _exportLink.Text = "导出报告";
            _exportLink.Font = Theme.F(8.2f);
            _exportLink.LinkColor = Theme.Muted;
            _exportLink.HoverColor = Theme.Teal;
            _exportLink.SetBounds(530, 8, 70, 25);
            // The export, ignore, select-all and quarantine controls all start disabled.
            // ScanFinished and UpdateResultSummary enable them once there are results or a
            // selection.
            _exportLink.Enabled = false;
            _exportLink.Click += delegate { ExportReport(); };
            _resultCard.Controls.Add(_exportLink);

            _ignoreLink = new TextLink();
            _ignoreLink.Text = "忽略";
            _ignoreLink.Font = Theme.F(8.2f);
            _ignoreLink.LinkColor = Theme.Muted;
            _ignoreLink.HoverColor = Theme.Teal;
            _ignoreLink.SetBounds(602, 8, 46, 25);
            _ignoreLink.Enabled = false;
            _ignoreLink.Click += delegate { IgnoreSelected(); };
            _resultCard.Controls.Add(_ignoreLink);

            _selectAllLink = new TextLink();
            _selectAllLink.Text = "全选";
            _selectAllLink.Font = Theme.F(8.2f);
            _selectAllLink.LinkColor = Theme.Muted;
            _selectAllLink.HoverColor = Theme.Teal;
            _selectAllLink.SetBounds(650, 8, 46, 25);
            _selectAllLink.Enabled = false;
            _selectAllLink.Click += delegate { ToggleSelectAll(); };
            _resultCard.Controls.Add(_selectAllLink);

            _quarantineButton = new RoundButton();
            _quarantineButton.Text = "隔离选中";
            _quarantineButton.Font = Theme.F(8.4f, FontStyle.Bold);
            _quarantineButton.Radius = 8;
            _quarantineButton.SetBounds(704, 6, 146, 30);
            _quarantineButton.Enabled = false;
            _quarantineButton.Click += delegate { QuarantineSelected(); };
            _resultCard.Controls.Add(_quarantineButton);

            Panel div1 = new Panel();
            div1.BackColor = Theme.Border;
            div1.SetBounds(0, 42, 868, 1);
            _resultCard.Controls.Add(div1);

            _resultHeader = new ResultHeader();
            _resultHeader.SetBounds(0, 43, 868, 28);
            _resultCard.Controls.Add(_resultHeader);

            _threatList = new Panel();
            // A scrolling container for ThreatRow controls. AddThreatRow sets AutoScrollMinSize so
            // the scroll range follows the number of rows.
            _threatList.SetBounds(0, 71, 868, 216);
            _threatList.BackColor = Theme.White;
            _threatList.AutoScroll = true;
            _resultCard.Controls.Add(_threatList);

            _resultEmpty = new EmptyState();
            _resultEmpty.SetState("search", "尚未开始扫描", "选择上方设备，点击「开始扫描」", Theme.Faint);
            // The empty state is 850 wide, the same width as the rows. StartScan and ScanFinished
            // reuse it for "scanning", "no risk", "stopped" and error messages.
            _resultEmpty.SetBounds(0, 0, 850, 214);
            _threatList.Controls.Add(_resultEmpty);

            Panel div2 = new Panel();
            div2.BackColor = Theme.Border;
            div2.SetBounds(0, 288, 868, 1);
            _resultCard.Controls.Add(div2);

            _resultFooter = MakeLabel("共 0 个风险 · 已选择 0 个", Theme.F(8.6f), Theme.Muted, new Rectangle(18, 295, 560, 26), Theme.Card);
            _resultCard.Controls.Add(_resultFooter);

            Label tip = MakeLabel("勾选文件后，可隔离或忽略", Theme.F(8.2f), Theme.Faint, new Rectangle(600, 295, 250, 26), Theme.Card);
            tip.TextAlign = ContentAlignment.MiddleRight;
            _resultCard.Controls.Add(tip);
        }

        private void BuildQuarantinePage()
        {
            // The quarantine page shows three stat tiles and a list of up to 100 entries.
            // RefreshQuarantinePage fills all of them.
            BuildPageHeader(_quarantinePage, "隔离区", "风险文件已被改名保存，不会被执行；确认安全后可还原。");

            CardPanel stats = new CardPanel();
            stats.SetBounds(24, 64, 868, 94);
            _quarantinePage.Controls.Add(stats);

            // The tiles are 248 wide, placed at x 10, 258 and 506, which leaves the right end of
            // the card for the open-folder link.
            _qCountTile = new StatTile();
            _qCountTile.GlyphId = "quarantine";
            _qCountTile.ToneColor = Theme.Teal;
            _qCountTile.SetBounds(10, 10, 248, 74);
            stats.Controls.Add(_qCountTile);

            _qSizeTile = new StatTile();
            _qSizeTile.GlyphId = "database";
            _qSizeTile.ToneColor = Theme.Blue;
            _qSizeTile.SetBounds(258, 10, 248, 74);
            stats.Controls.Add(_qSizeTile);

            _qDateTile = new StatTile();
            _qDateTile.GlyphId = "clock";
            _qDateTile.ToneColor = Theme.Orange;
            _qDateTile.SetBounds(506, 10, 248, 74);
            stats.Controls.Add(_qDateTile);

            _qOpenLink = new TextLink();
            _qOpenLink.Text = "打开隔离目录";
            _qOpenLink.Font = Theme.F(7.7f, FontStyle.Bold);
            _qOpenLink.LinkColor = Theme.Teal;
            _qOpenLink.HoverColor = Theme.TealDark;
            _qOpenLink.SetBounds(760, 36, 96, 22);
            stats.Controls.Add(_qOpenLink);
            _qOpenLink.Click += delegate { OpenQuarantineFolder(); };

            CardPanel list = new CardPanel();
            list.SetBounds(24, 170, 868, 470);
            _quarantinePage.Controls.Add(list);

            Label t = MakeLabel("隔离文件", Theme.F(10.5f, FontStyle.Bold), Theme.Ink, new Rectangle(18, 8, 100, 24), Theme.Card);
            list.Controls.Add(t);
            _qCountLabel = MakeLabel("0 个文件", Theme.F(7.6f), Theme.Faint, new Rectangle(108, 11, 240, 20), Theme.Card);
            list.Controls.Add(_qCountLabel);
            Label hint = MakeLabel("还原前请先确认文件来源，必要时使用专业杀毒软件复核", Theme.F(7.1f), Theme.Faint, new Rectangle(430, 11, 420, 20), Theme.Card);
            hint.TextAlign = ContentAlignment.MiddleRight;
            list.Controls.Add(hint);

            Panel div1 = new Panel();
            div1.BackColor = Theme.Border;
            div1.SetBounds(0, 40, 868, 1);
            list.Controls.Add(div1);

            _qHeader = new QuarantineHeader();
            _qHeader.SetBounds(0, 41, 868, 26);
            list.Controls.Add(_qHeader);

            // The entry list. RefreshQuarantinePage adds 58-pixel rows and sets the scroll range.
            _qList = new Panel();
            _qList.SetBounds(0, 67, 868, 350);
            _qList.BackColor = Theme.White;
            _qList.AutoScroll = true;
            list.Controls.Add(_qList);

            _qEmpty = new EmptyState();
            _qEmpty.SetState("quarantine", "隔离区是空的", "在扫描结果中勾选风险文件并点击「隔离选中」", Theme.Faint);
            _qEmpty.SetBounds(0, 0, 850, 348);
            _qList.Controls.Add(_qEmpty);

            Panel div2 = new Panel();
            div2.BackColor = Theme.Border;
            div2.SetBounds(0, 420, 868, 1);
            list.Controls.Add(div2);

            Label note = MakeLabel("隔离区只保存在本机，不会上传；删除隔离文件后无法恢复。", Theme.F(7.2f), Theme.Faint, new Rectangle(18, 428, 820, 30), Theme.Card);
            list.Controls.Add(note);
        }

        private void BuildDatabasePage()
        {
            // The database page: a summary card with four metric values, a breakdown card with
            // five rows, and an offline update card describing the import format.
            BuildPageHeader(_databasePage, "病毒库", "本地离线特征库，可导入 .vdb 更新包；不联网、不上传。");

            CardPanel summary = new CardPanel();
            summary.SetBounds(24, 64, 868, 180);
            _databasePage.Controls.Add(summary);

            IconTile tile = new IconTile();
            tile.GlyphId = "database";
            tile.FillColor = Theme.TealSoft;
            tile.GlyphColor = Theme.Teal;
            tile.SetBounds(22, 22, 48, 48);
            summary.Controls.Add(tile);

            Label name = MakeLabel("本地病毒库", Theme.F(12.5f, FontStyle.Bold), Theme.Ink, new Rectangle(88, 20, 320, 26), Theme.Card);
            summary.Controls.Add(name);
            // Kept in a field so that RefreshDatabasePage can rewrite the version text after an
            // import.
            _dbVersion = MakeLabel(SignatureDatabase.Version + " · 已启用", Theme.F(9f, FontStyle.Bold), Theme.Accent, new Rectangle(88, 46, 320, 20), Theme.Card);
            summary.Controls.Add(_dbVersion);

            Label text = MakeWrapLabel("名称、行为、快捷方式、压缩包与 SHA256 哈希在本机完成比对。扫描只读，不会运行或修改文件。", Theme.F(8f), Theme.Muted, new Rectangle(22, 84, 560, 42), Theme.Card);
            summary.Controls.Add(text);

            _dbImportButton = new RoundButton();
            _dbImportButton.Text = "＋ 导入病毒库";
            _dbImportButton.Font = Theme.F(9.2f, FontStyle.Bold);
            _dbImportButton.Radius = 9;
            _dbImportButton.SetBounds(678, 22, 166, 42);
            _dbImportButton.Click += delegate { ImportVirusDb(); };
            summary.Controls.Add(_dbImportButton);

            _dbOpenLink = new TextLink();
            _dbOpenLink.Text = "打开病毒库目录";
            _dbOpenLink.Font = Theme.F(8.2f);
            _dbOpenLink.LinkColor = Theme.Teal;
            _dbOpenLink.HoverColor = Theme.TealDark;
            _dbOpenLink.SetBounds(698, 72, 146, 24);
            _dbOpenLink.Click += delegate { OpenVirusDbFolder(); };
            summary.Controls.Add(_dbOpenLink);

            // Each call returns only the value label. The metrics start at x 22 and are 196 pixels
            // apart.
            _dbTotal = AddDbMetric(summary, "总特征", 22);
            _dbName = AddDbMetric(summary, "名称与伪装", 218);
            _dbBehavior = AddDbMetric(summary, "行为与脚本", 414);
            _dbHash = AddDbMetric(summary, "哈希匹配", 610);

            CardPanel rules = new CardPanel();
            rules.SetBounds(24, 256, 510, 384);
            _databasePage.Controls.Add(rules);

            Label rt = MakeLabel("特征构成", Theme.F(10.5f, FontStyle.Bold), Theme.Ink, new Rectangle(18, 12, 180, 24), Theme.Card);
            rules.Controls.Add(rt);
            Label hint = MakeLabel("覆盖 U 盘常见传播与伪装方式", Theme.F(7.8f), Theme.Faint, new Rectangle(210, 15, 280, 20), Theme.Card);
            hint.TextAlign = ContentAlignment.MiddleRight;
            rules.Controls.Add(hint);

            // Rows are 56 pixels apart (52, 108, 164, 220, 276). Each returned label is the
            // right-aligned count that RefreshDatabasePage fills.
            _dbRowName = AddDbRow(rules, "名称与属性", 52, "双扩展名、系统文件同名、诱导名称、隐藏属性");
            _dbRowBehavior = AddDbRow(rules, "行为与脚本", 108, "Autorun、VBS/JS、PowerShell、批处理、快捷方式");
            _dbRowArchive = AddDbRow(rules, "压缩包检查", 164, "ZIP 内文件名与内容特征，不解压执行");
            _dbRowHash = AddDbRow(rules, "哈希匹配", 220, "SHA256 已知样本与用户导入哈希");
            _dbRowExternal = AddDbRow(rules, "用户病毒库", 276, "从本地 .vdb 文件加载，启动时自动读取");

            Label note = MakeWrapLabel("说明：本工具是离线辅助查毒工具，检测能力以本地规则为限，不能替代 Windows Defender 等专业杀毒软件。", Theme.F(7.4f), Theme.Faint, new Rectangle(18, 336, 472, 36), Theme.Card);
            rules.Controls.Add(note);

            CardPanel update = new CardPanel();
            update.SetBounds(546, 256, 346, 384);
            _databasePage.Controls.Add(update);

            Label ut = MakeLabel("离线更新", Theme.F(10.5f, FontStyle.Bold), Theme.Ink, new Rectangle(18, 12, 150, 24), Theme.Card);
            update.Controls.Add(ut);
            Label uh = MakeLabel("无需联网", Theme.F(7.8f), Theme.Faint, new Rectangle(210, 15, 118, 20), Theme.Card);
            uh.TextAlign = ContentAlignment.MiddleRight;
            update.Controls.Add(uh);

            Label utext = MakeWrapLabel("将 .vdb 更新包导入后立即生效，下一次扫描会使用新增特征。文件仅保存在本机。", Theme.F(7.8f), Theme.Muted, new Rectangle(18, 44, 310, 48), Theme.Card);
            update.Controls.Add(utext);

            CardPanel fmt = new CardPanel();
            fmt.FillColor = Theme.CardSoft;
            fmt.BorderColor = Theme.Border;
            fmt.Radius = 9;
            fmt.SetBounds(18, 102, 310, 204);
            update.Controls.Add(fmt);

            Label fmtTitle = MakeLabel("更新包格式（每行一条）", Theme.F(7.8f, FontStyle.Bold), Theme.TealDark, new Rectangle(12, 10, 280, 18), Theme.CardSoft);
            fmt.Controls.Add(fmtTitle);
            // Shows the line formats accepted by an import, in a monospaced font. The blank lines
            // between them are part of the displayed text.
            Label fmtCode = MakeWrapLabel("hash|SHA256|名称|high|说明\r\n\r\n" +
                "name|*.jpg.exe|名称|high|说明\r\n\r\n" +
                "text|.ps1,.bat|关键字1;关键字2|名称|high|说明\r\n\r\n" +
                "级别：critical / high / medium / low", Theme.Mono, Theme.Muted, new Rectangle(12, 32, 286, 164), Theme.CardSoft);
            fmt.Controls.Add(fmtCode);

            // Set once here, and rewritten by RefreshDatabasePage after each import.
            _dbExternal = MakeLabel("已加载用户特征：" + _database.ExternalCount + " 条", Theme.F(7.8f), Theme.Muted, new Rectangle(18, 318, 310, 20), Theme.Card);
            update.Controls.Add(_dbExternal);

            Label safe = MakeLabel("导入包不会被执行，只读取文本规则。", Theme.F(7.4f), Theme.Faint, new Rectangle(18, 342, 310, 20), Theme.Card);
            update.Controls.Add(safe);
        }

        /// <summary>
        /// Adds a caption at y 126 and a large value at y 142, and returns the value label, which
        /// starts as an em dash until the page is refreshed.
        /// </summary>
        private Label AddDbMetric(CardPanel parent, string caption, int x)
        {
            Label cap = MakeLabel(caption, Theme.F(7.6f), Theme.Muted, new Rectangle(x, 126, 180, 18), Theme.Card);
            parent.Controls.Add(cap);

            Label value = MakeLabel("—", Theme.F(15.5f, FontStyle.Bold), Theme.Ink, new Rectangle(x, 142, 180, 28), Theme.Card);
            parent.Controls.Add(value);
            return value;
        }

        /// <summary>
        /// Adds a title, a right-aligned value at x 340, a description 20 pixels lower and a faint
        /// divider 44 pixels below the title, and returns the value label.
        /// </summary>
        private Label AddDbRow(CardPanel card, string title, int y, string description)
        {
            Label t = MakeLabel(title, Theme.F(8.8f, FontStyle.Bold), Theme.Ink, new Rectangle(18, y, 150, 20), Theme.Card);
            card.Controls.Add(t);
            Label val = MakeLabel("—", Theme.F(8.4f, FontStyle.Bold), Theme.TealDark, new Rectangle(340, y, 152, 20), Theme.Card);
            val.TextAlign = ContentAlignment.MiddleRight;
            card.Controls.Add(val);
            Label d = MakeLabel(description, Theme.F(7.6f), Theme.Muted, new Rectangle(18, y + 20, 474, 18), Theme.Card);
            card.Controls.Add(d);
            Panel div = new Panel();
            div.BackColor = Color.FromArgb(238, 245, 243);
            div.SetBounds(18, y + 44, 474, 1);
            card.Controls.Add(div);
            return val;
        }

        private void BuildHistoryPage()
        {
            // The history page mirrors the quarantine layout: three tiles, an export link, and a
            // list of up to 100 rows filled by RefreshHistoryPage.
            BuildPageHeader(_historyPage, "查杀记录", "仅保留本机最近 60 次扫描记录，不采集文件内容。");

            CardPanel stats = new CardPanel();
            stats.SetBounds(24, 64, 868, 94);
            _historyPage.Controls.Add(stats);

            _hCountTile = new StatTile();
            _hCountTile.GlyphId = "history";
            _hCountTile.ToneColor = Theme.Teal;
            _hCountTile.SetBounds(10, 10, 248, 74);
            stats.Controls.Add(_hCountTile);

            _hThreatTile = new StatTile();
            _hThreatTile.GlyphId = "warning";
            _hThreatTile.ToneColor = Theme.Danger;
            _hThreatTile.SetBounds(258, 10, 248, 74);
            stats.Controls.Add(_hThreatTile);

            _hLastTile = new StatTile();
            _hLastTile.GlyphId = "clock";
            _hLastTile.ToneColor = Theme.Blue;
            _hLastTile.SetBounds(506, 10, 248, 74);
            stats.Controls.Add(_hLastTile);

            _hExportLink = new TextLink();
            _hExportLink.Text = "导出记录";
            _hExportLink.Font = Theme.F(7.7f, FontStyle.Bold);
            _hExportLink.LinkColor = Theme.Teal;
            _hExportLink.HoverColor = Theme.TealDark;
            _hExportLink.SetBounds(770, 36, 76, 22);
            stats.Controls.Add(_hExportLink);
            _hExportLink.Click += delegate { ExportHistory(); };

            CardPanel list = new CardPanel();
            list.SetBounds(24, 170, 868, 470);
            _historyPage.Controls.Add(list);

            Label t = MakeLabel("最近扫描", Theme.F(10.5f, FontStyle.Bold), Theme.Ink, new Rectangle(18, 8, 100, 24), Theme.Card);
            list.Controls.Add(t);
            _hCountLabel = MakeLabel("0 条记录", Theme.F(7.6f), Theme.Faint, new Rectangle(106, 11, 240, 20), Theme.Card);
            list.Controls.Add(_hCountLabel);
            Label hint = MakeLabel("仅保存摘要，可导出 CSV 留档", Theme.F(7.8f), Theme.Faint, new Rectangle(480, 11, 370, 20), Theme.Card);
            hint.TextAlign = ContentAlignment.MiddleRight;
            list.Controls.Add(hint);

            Panel div1 = new Panel();
            div1.BackColor = Theme.Border;
            div1.SetBounds(0, 40, 868, 1);
            list.Controls.Add(div1);

            _hHeader = new HistoryHeader();
            _hHeader.SetBounds(0, 41, 868, 26);
            list.Controls.Add(_hHeader);

            _hList = new Panel();
            _hList.SetBounds(0, 67, 868, 350);
            _hList.BackColor = Theme.White;
            _hList.AutoScroll = true;
            list.Controls.Add(_hList);

            _hEmpty = new EmptyState();
            _hEmpty.SetState("history", "暂无扫描记录", "完成一次扫描后，摘要会保存在这里", Theme.Faint);
            _hEmpty.SetBounds(0, 0, 850, 348);
            _hList.Controls.Add(_hEmpty);

            Panel div2 = new Panel();
            div2.BackColor = Theme.Border;
            div2.SetBounds(0, 420, 868, 1);
            list.Controls.Add(div2);

            Label note = MakeLabel("提示：记录只保存在本机。导出 CSV 可用于留档或向管理员反馈。", Theme.F(7.2f), Theme.Faint, new Rectangle(18, 428, 820, 30), Theme.Card);
            list.Controls.Add(note);
        }

        private void BuildAboutPage()
        {
            // The about page has a brand card on the left, and engine-info and usage-limit cards
            // on the right. RefreshAboutPage fills the engine rows.
            BuildPageHeader(_aboutPage, "帮助与关于", "了解检测能力、使用边界与本地数据位置。");

            CardPanel brand = new CardPanel();
            brand.SetBounds(24, 64, 360, 552);
            _aboutPage.Controls.Add(brand);

            PictureBox logo = new PictureBox();
            // The logo is loaded from an embedded resource by name and stretched into a 64 x 64
            // box.
            logo.Image = Res.Image("Welraro.UsbScanner.logo.png");
            logo.SizeMode = PictureBoxSizeMode.StretchImage;
            logo.BackColor = Theme.Card;
            logo.SetBounds(28, 26, 64, 64);
            brand.Controls.Add(logo);

            Label name = MakeLabel("优盘病毒查杀工具", Theme.F(13.5f, FontStyle.Bold), Theme.Ink, new Rectangle(106, 26, 230, 26), Theme.Card);
            brand.Controls.Add(name);
            Label ver = MakeLabel("Ver 1.0.0.0", Theme.F(8f, FontStyle.Bold), Theme.Accent, new Rectangle(106, 52, 200, 18), Theme.Card);
            brand.Controls.Add(ver);
            Label corp = MakeLabel("示例科技有限公司", Theme.F(7.6f), Theme.Muted, new Rectangle(106, 70, 220, 18), Theme.Card);
            brand.Controls.Add(corp);

            Label desc = MakeWrapLabel("面向 U 盘、移动硬盘等可移动设备的本地查毒工具。通过文件名伪装、Autorun 配置、脚本行为、快捷方式与已知哈希进行只读检查。", Theme.F(8.2f), Theme.Muted, new Rectangle(28, 108, 304, 80), Theme.Card);
            brand.Controls.Add(desc);

            Label verTitle = MakeLabel("版本信息", Theme.F(7.8f, FontStyle.Bold), Theme.Faint, new Rectangle(28, 198, 100, 18), Theme.Card);
            brand.Controls.Add(verTitle);
            Label verInfo = MakeWrapLabel("程序版本：1.0.0.0\r\n病毒库版本：" + SignatureDatabase.Version + "\r\n运行环境：" + Theme.WindowsName() + "\r\n运行方式：本地单文件，不联网", Theme.F(8.1f), Theme.Muted, new Rectangle(28, 220, 304, 84), Theme.Card);
            brand.Controls.Add(verInfo);

            Label dataTitle = MakeLabel("本地数据", Theme.F(7.8f, FontStyle.Bold), Theme.Faint, new Rectangle(28, 308, 100, 18), Theme.Card);
            brand.Controls.Add(dataTitle);
            // A literal path text shown to the user. The button below opens AppPaths.Root itself,
            // not this string.
            Label dataPath = MakeWrapLabel("%LocalAppData%\\Welraro\\UsbVirusScanner", Theme.Mono, Theme.Muted, new Rectangle(28, 330, 304, 40), Theme.Card);
            brand.Controls.Add(dataPath);

            Label promise = MakeLabel("安全承诺", Theme.F(7.8f, FontStyle.Bold), Theme.Faint, new Rectangle(28, 378, 100, 18), Theme.Card);
            brand.Controls.Add(promise);
            Label p = MakeWrapLabel("• 扫描过程只读，不修改、不运行文件\r\n• 不联网、不上传文件与扫描结果\r\n• 隔离文件改名保存，可随时还原", Theme.F(8.1f), Theme.Muted, new Rectangle(28, 398, 304, 72), Theme.Card);
            brand.Controls.Add(p);

            RoundButton openData = new RoundButton();
            openData.Text = "打开数据目录";
            openData.Font = Theme.F(8.4f, FontStyle.Bold);
            openData.NormalFill = Color.FromArgb(241, 247, 245);
            openData.HoverFill = Theme.TealSoft;
            openData.PressedFill = Theme.TealSoft2;
            openData.TextColor = Theme.TealDark;
            openData.BorderColor = Theme.Border;
            openData.Radius = 8;
            openData.SetBounds(28, 486, 148, 36);
            openData.Click += delegate
            {
                // Any failure to start Explorer is silently ignored.
                try { System.Diagnostics.Process.Start("explorer.exe", AppPaths.Root); } catch { }
            };
            brand.Controls.Add(openData);

            RoundButton selfTest = new RoundButton();
            selfTest.Text = "运行引擎自检";
            selfTest.Font = Theme.F(8.4f, FontStyle.Bold);
            selfTest.NormalFill = Color.FromArgb(241, 247, 245);
            selfTest.HoverFill = Theme.TealSoft;
            selfTest.PressedFill = Theme.TealSoft2;
            selfTest.TextColor = Theme.TealDark;
            selfTest.BorderColor = Theme.Border;
            selfTest.Radius = 8;
            selfTest.SetBounds(184, 486, 148, 36);
            // Runs the built-in self test on the shared database and reports the result in a
            // message box (see RunSelfTest).
            selfTest.Click += delegate { RunSelfTest(); };
            brand.Controls.Add(selfTest);

            Label copy = MakeLabel("版权：示例科技有限公司\u2000\u2000\u2000\u2000", Theme.F(7.5f), Theme.Faint, new Rectangle(28, 526, 300, 18), Theme.Card);
            brand.Controls.Add(copy);

            CardPanel engine = new CardPanel();
            engine.SetBounds(400, 64, 492, 250);
            _aboutPage.Controls.Add(engine);

            Label et = MakeLabel("检测引擎", Theme.F(10.5f, FontStyle.Bold), Theme.Ink, new Rectangle(18, 12, 180, 24), Theme.Card);
            engine.Controls.Add(et);
            Label eh = MakeLabel("本地规则 · 无需联网", Theme.F(7.2f), Theme.Faint, new Rectangle(330, 15, 144, 18), Theme.Card);
            eh.TextAlign = ContentAlignment.MiddleRight;
            engine.Controls.Add(eh);

            // Six caption/value rows, 32 pixels apart from y 52. RefreshAboutPage writes their
            // values.
            _aboutDbValue = AddInfoRow(engine, "病毒库版本", 18, 52);
            _aboutRuleValue = AddInfoRow(engine, "特征规则", 18, 84);
            _aboutHashValue = AddInfoRow(engine, "哈希样本", 18, 116);
            _aboutEngineValue = AddInfoRow(engine, "检测方式", 18, 148);
            _aboutExternalValue = AddInfoRow(engine, "用户病毒库", 18, 180);
            _aboutOsValue = AddInfoRow(engine, "系统环境", 18, 212);

            CardPanel limits = new CardPanel();
            limits.SetBounds(400, 326, 492, 290);
            _aboutPage.Controls.Add(limits);

            Label lt = MakeLabel("使用边界与安全建议", Theme.F(10.5f, FontStyle.Bold), Theme.Ink, new Rectangle(18, 12, 240, 24), Theme.Card);
            limits.Controls.Add(lt);

            Label body = MakeWrapLabel(
                "1. 本工具是离线辅助查毒工具，不是完整杀毒引擎，不能替代 Windows Defender 或其他专业安全软件。\r\n" +
                "2. 检测基于名称、路径、内容特征与哈希，可能产生误报或漏报，隔离前请确认文件来源。\r\n" +
                "3. 不要直接运行 U 盘根目录中名称诱导、双扩展名或隐藏的可执行文件。\r\n" +
                "4. 隔离文件已改名保存，不会被执行。确认安全后再还原；必要时使用专业杀毒软件复核。",
                Theme.F(8f), Theme.Muted, new Rectangle(18, 46, 456, 176), Theme.Card);
            limits.Controls.Add(body);

            CardPanel warn = new CardPanel();
            warn.FillColor = Theme.WarningSoft;
            warn.BorderColor = Color.FromArgb(243, 225, 189);
            warn.Radius = 8;
            warn.SetBounds(18, 228, 456, 46);
            limits.Controls.Add(warn);

            Label warnText = MakeWrapLabel("发现风险不代表文件一定是病毒；请结合文件来源、用途与专业杀毒软件复核后再处理。", Theme.F(7.2f), Theme.Warning, new Rectangle(12, 7, 432, 32), Theme.WarningSoft);
            warn.Controls.Add(warnText);

            _aboutPage.Visible = false;
        }

        /// <summary>
        /// Caption on the left, bold value right-aligned 142 pixels further right, and returns the
        /// value label.
        /// </summary>
        private Label AddInfoRow(CardPanel card, string caption, int x, int y)
        {
            Label c = MakeLabel(caption, Theme.F(7.4f), Theme.Muted, new Rectangle(x, y, 130, 24), Theme.Card);
            card.Controls.Add(c);
            Label v = MakeLabel("—", Theme.F(8.2f, FontStyle.Bold), Theme.Ink, new Rectangle(x + 142, y, 312, 24), Theme.Card);
            v.TextAlign = ContentAlignment.MiddleRight;
            card.Controls.Add(v);
            return v;
        }

        /// <summary>
        /// Five buttons stacked 48 pixels apart from y 112, so the last one sits at y 304, above
        /// the sidebar panels painted from y 360.
        /// </summary>
        private void BuildNav()
        {
            string[] captions = new string[] { "扫描查毒", "隔离区", "病毒库", "查杀记录", "帮助与关于" };
            string[] glyphs = new string[] { "shield", "quarantine", "database", "history", "info" };
            for (int i = 0; i < 5; i++)
            {
                NavButton nav = new NavButton();
                nav.Text = captions[i];
                nav.GlyphId = glyphs[i];
                nav.SetBounds(14, 112 + i * 48, 176, 42);
                // The loop index is copied into a variable declared inside the loop. A C# for-loop
                // variable is shared by all iterations, so a lambda capturing i directly would see
                // 5 and call ShowPage(5).
                int page = i;
                nav.Click += delegate { ShowPage(page); };
                Controls.Add(nav);
                _nav[i] = nav;
            }
        }

        private void BuildWindowButtons()
        {
            _minButton = new CaptionButton();
            _minButton.GlyphId = "minimize";
            _minButton.SetBounds(1028, 13, 38, 28);
            // Both caption buttons only hide to the tray. The program exits only through the tray
            // menu's exit item or a system-initiated close.
            _minButton.Click += delegate { HideToTray(); };
            Controls.Add(_minButton);

            _closeButton = new CaptionButton();
            _closeButton.GlyphId = "close";
            _closeButton.IsClose = true;
            _closeButton.SetBounds(1070, 13, 38, 28);
            _closeButton.Click += delegate { HideToTray(); };
            Controls.Add(_closeButton);
        }

        private void BuildTrayIcon()
        {
            // Tray menu: open, scan the current target, startup toggle, auto-scan toggle and exit.
            // The check states are refreshed each time the menu opens.
            _trayMenu = new ContextMenuStrip();
            _trayMenu.ShowImageMargin = false;
            _trayMenu.Font = Theme.F(9f);

            _trayShowItem = new ToolStripMenuItem("打开主界面");
            _trayShowItem.Font = Theme.F(9f, FontStyle.Bold);
            _trayShowItem.Click += delegate { ShowFromTray(); };
            _trayMenu.Items.Add(_trayShowItem);

            _trayScanItem = new ToolStripMenuItem("扫描当前设备");
            _trayScanItem.Click += delegate
            {
                // The window is shown first so that the scan's progress and any dialog are
                // visible. The scan is skipped while busy or when no target is selected.
                ShowFromTray();
                if (!_busy && _selectedTarget != null)
                {
                    StartScan();
                }
            };
            _trayMenu.Items.Add(_trayScanItem);

            _trayStartupItem = new ToolStripMenuItem("开机启动");
            _trayStartupItem.Click += delegate
            {
                // The toggle direction comes from the registered startup state, not from a cached
                // flag, and the check mark is read back afterwards, so a failed change leaves it
                // showing the real state.
                bool want = !StartupManager.IsEnabled();
                ApplyStartup(want, false);
                _trayStartupItem.Checked = StartupManager.IsEnabled();
            };
            _trayMenu.Items.Add(_trayStartupItem);

            _trayAutoScanItem = new ToolStripMenuItem("插入U盘自动扫描");
            _trayAutoScanItem.Click += delegate
            {
                // Inverts the current flag. ApplyAutoScan saves the setting and syncs the sidebar
                // toggle and this item.
                ApplyAutoScan(!_autoScanEnabled);
            };
            _trayMenu.Items.Add(_trayAutoScanItem);

            _trayMenu.Items.Add(new ToolStripSeparator());

            _trayExitItem = new ToolStripMenuItem("退出程序");
            _trayExitItem.Click += delegate { RequestExit(); };
            _trayMenu.Items.Add(_trayExitItem);

            _trayMenu.Opening += delegate
            {
                // The menu is rebuilt to current state just before it opens, because scans,
                // startup and auto-scan can change while it is closed.
                _trayScanItem.Enabled = !_busy && _selectedTarget != null;
                _trayStartupItem.Checked = StartupManager.IsEnabled();
                _trayAutoScanItem.Checked = _autoScanEnabled;
            };

            _trayIcon = new NotifyIcon();
            Icon trayIcon = Res.AppIcon();
            // Falls back to the stock application icon if the embedded icon is null.
            _trayIcon.Icon = trayIcon != null ? trayIcon : SystemIcons.Application;
            _trayIcon.Text = "优盘病毒查杀工具 · 常驻后台";
            _trayIcon.Visible = true;
            _trayIcon.ContextMenuStrip = _trayMenu;
            // The icon stays visible even while the window is shown. Only RequestExit and Dispose
            // hide it.
            _trayIcon.DoubleClick += delegate { ShowFromTray(); };
        }

        private void HideToTray()
        {
            // Once exit has begun, or after disposal, hiding would act on a closing window, so the
            // call does nothing.
            if (_allowExit || IsDisposed)
            {
                return;
            }

            // Removing the taskbar button before hiding leaves the tray icon as the only way back.
            ShowInTaskbar = false;
            Hide();

            if (_trayIcon != null)
            {
                _trayIcon.Visible = true;
                // The balloon appears on the first user-initiated hide only. A startup launch
                // skips it because _startupLaunch is still true at that point.
                if (!_trayHintShown && !_startupLaunch)
                {
                    _trayHintShown = true;
                    try
                    {
                        _trayIcon.ShowBalloonTip(3000, "优盘病毒查杀工具", "程序已缩到右下角通知区域，仍在后台运行。\r\n双击图标打开，右键图标退出。", ToolTipIcon.Info);
                    }
                    catch
                    {
                    }
                }
                // Cleared after the first hide, so that a later hide in a startup-launched session
                // can still show the balloon once.
                _startupLaunch = false;
            }
        }

        private void ShowFromTray()
        {
            if (_allowExit || IsDisposed)
            {
                return;
            }

            // Reverses HideToTray. It restores the taskbar button and calls base.Show only when
            // hidden, then un-minimizes and brings the window forward.
            ShowInTaskbar = true;
            if (!Visible)
            {
                base.Show();
            }

            WindowState = FormWindowState.Normal;
            Activate();
            BringToFront();
        }

        /// <summary>
        /// The only user path that actually exits. During a scan it asks for confirmation first,
        /// then cancels the scanner and stops the progress timer before closing.
        /// </summary>
        private void RequestExit()
        {
            if (_busy)
            {
                ShowFromTray();
                DialogResult r = MessageBox.Show(this, "扫描正在进行。退出将立即停止扫描，已发现的结果不会保存。\r\n\r\n是否退出？", "退出程序", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (r != DialogResult.Yes)
                {
                    return;
                }
                // Cancel is only requested. The background thread is a background thread, so it
                // does not keep the process alive while it finishes.
                if (_scanner != null)
                {
                    _scanner.Cancel();
                }
                if (_uiTimer != null)
                {
                    _uiTimer.Stop();
                }
            }

            // Must be set before Close, otherwise MainForm_FormClosing would cancel the close and
            // hide the window again.
            _allowExit = true;
            if (_autoScanWindow != null)
            {
                _autoScanWindow.CloseForExit();
                _autoScanWindow = null;
            }
            // The tray icon is hidden and disposed here, so that it disappears from the
            // notification area at once instead of lingering until the process ends.
            if (_trayIcon != null)
            {
                _trayIcon.Visible = false;
                _trayIcon.Dispose();
                _trayIcon = null;
            }
            Close();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Theme.Prepare(e.Graphics);

            // The horizontal gradient spans the full width and the 76-pixel header height.
            using (LinearGradientBrush headerBrush = new LinearGradientBrush(new Rectangle(0, 0, Width, HeaderHeight), Theme.HeaderTop, Theme.HeaderBottom, LinearGradientMode.Horizontal))
            {
                e.Graphics.FillRectangle(headerBrush, 0, 0, Width, HeaderHeight);
            }

            using (SolidBrush accent = new SolidBrush(Theme.Accent))
            {
                // A 2-pixel accent line at y 74 fills the last two rows of the header.
                e.Graphics.FillRectangle(accent, 0, 74, Width, 2);
            }

            Res.DrawLogo(e.Graphics, new RectangleF(20, 15, 44, 44));
            Theme.Text(e.Graphics, "优盘病毒查杀工具", Theme.F(17, FontStyle.Bold), Color.White, new RectangleF(76, 12, 620, 30), StringAlignment.Near, StringAlignment.Center);
            Theme.Text(e.Graphics, "常驻后台 · 插入自动扫描 · 只读", Theme.F(8.6f), Color.FromArgb(198, 231, 226), new RectangleF(78, 42, 500, 18), StringAlignment.Near, StringAlignment.Center);

            using (Pen vDiv = new Pen(Color.FromArgb(48, 255, 255, 255), 1))
            {
                e.Graphics.DrawLine(vDiv, 806, 16, 806, 60);
            }
            Glyph.Draw(e.Graphics, "database", new RectangleF(826, 17, 20, 20), Color.FromArgb(164, 230, 221), 1.7f);
            Theme.Text(e.Graphics, "本地病毒库", Theme.F(8.2f, FontStyle.Bold), Color.FromArgb(205, 233, 229), new RectangleF(852, 6, 150, 18), StringAlignment.Near, StringAlignment.Center);
            Theme.Text(e.Graphics, SignatureDatabase.Version, Theme.F(10.8f, FontStyle.Bold), Color.White, new RectangleF(852, 23, 150, 21), StringAlignment.Near, StringAlignment.Center);
            // Rule counts are read on each paint, so RefreshDatabasePage only has to call
            // Invalidate after an import for the header to update.
            Theme.Text(e.Graphics, _database.TotalRuleCount + " 条特征 · 已启用", Theme.F(8.2f), Color.FromArgb(214, 240, 236), new RectangleF(852, 44, 168, 18), StringAlignment.Near, StringAlignment.Center);

            using (SolidBrush sidebar = new SolidBrush(Theme.Sidebar))
            {
                // The sidebar fills the full height below the header. The 1-pixel darker strip
                // painted next marks its right edge at x 203.
                e.Graphics.FillRectangle(sidebar, 0, HeaderHeight, SidebarWidth, Height - HeaderHeight);
            }

            using (SolidBrush topShade = new SolidBrush(Theme.SidebarDeep))
            {
                e.Graphics.FillRectangle(topShade, SidebarWidth - 1, HeaderHeight, 1, Height - HeaderHeight);
            }

            Theme.Text(e.Graphics, "工作区", Theme.F(7.8f, FontStyle.Bold), Color.FromArgb(128, 170, 165), new RectangleF(20, 91, 100, 18), StringAlignment.Near, StringAlignment.Center);

            // The three panels are drawn at y 360, 478 and 562, below the last navigation button.
            DrawSidebarTip(e.Graphics);
            DrawSidebarStartup(e.Graphics);
            DrawSidebarDatabase(e.Graphics);

            Theme.Text(e.Graphics, "版权：示例科技有限公司\u2000\u2000\u2000\u2000", Theme.F(7.3f), Color.FromArgb(122, 162, 157), new RectangleF(14, 714, 180, 18), StringAlignment.Near, StringAlignment.Center);

            using (Pen header = new Pen(Theme.Border, 1))
            {
                e.Graphics.DrawLine(header, SidebarWidth, HeaderHeight, Width, HeaderHeight);
            }
        }

        /// <summary>
        /// Static usage tips drawn in a rounded dark panel.
        /// </summary>
        private void DrawSidebarTip(Graphics g)
        {
            RectangleF r = new RectangleF(14, 360, 176, 112);
            Theme.FillRound(g, r, 12, Color.FromArgb(13, 74, 72));
            Glyph.Draw(g, "shield-check", new RectangleF(28, 375, 22, 22), Theme.Mint, 1.7f);
            Theme.Text(g, "使用建议", Theme.F(8.8f, FontStyle.Bold), Color.White, new RectangleF(58, 372, 114, 24), StringAlignment.Near, StringAlignment.Center);
            Theme.Text(g, "① 插入 U 盘先扫描", Theme.F(8f), Color.FromArgb(191, 224, 219), new RectangleF(26, 403, 150, 19), StringAlignment.Near, StringAlignment.Center);
            Theme.Text(g, "② 不运行陌生 .exe", Theme.F(8f), Color.FromArgb(191, 224, 219), new RectangleF(26, 424, 150, 19), StringAlignment.Near, StringAlignment.Center);
            Theme.Text(g, "③ 隔离文件可还原", Theme.F(8f), Color.FromArgb(191, 224, 219), new RectangleF(26, 445, 150, 19), StringAlignment.Near, StringAlignment.Center);
        }

        /// <summary>
        /// Draws only the captions and panel. The two toggle controls added in BuildInterface sit
        /// on top at x 128, on the same rows.
        /// </summary>
        private void DrawSidebarStartup(Graphics g)
        {
            RectangleF r = new RectangleF(14, 478, 176, 78);
            Theme.FillRound(g, r, 10, Color.FromArgb(9, 74, 72));
            Theme.StrokeRound(g, r, 10, Color.FromArgb(24, 96, 92), 1f);
            Theme.Text(g, "开机启动", Theme.F(8.4f, FontStyle.Bold), Color.FromArgb(218, 237, 233), new RectangleF(20, 480, 100, 22), StringAlignment.Near, StringAlignment.Center);
            Theme.Text(g, "重启后仍常驻", Theme.F(7.2f), Color.FromArgb(153, 195, 189), new RectangleF(20, 501, 100, 16), StringAlignment.Near, StringAlignment.Center);
            Theme.Text(g, "插入自动扫描", Theme.F(8.4f, FontStyle.Bold), Color.FromArgb(218, 237, 233), new RectangleF(20, 518, 104, 22), StringAlignment.Near, StringAlignment.Center);
            Theme.Text(g, "U盘插入后自动快扫", Theme.F(7.2f), Color.FromArgb(166, 205, 199), new RectangleF(20, 539, 108, 16), StringAlignment.Near, StringAlignment.Center);
        }

        /// <summary>
        /// Shows the database version and the current total rule count, so this panel updates on
        /// the same invalidation as the header.
        /// </summary>
        private void DrawSidebarDatabase(Graphics g)
        {
            RectangleF r = new RectangleF(14, 562, 176, 142);
            Theme.FillRound(g, r, 12, Color.FromArgb(9, 71, 69));
            Glyph.Draw(g, "database", new RectangleF(28, 576, 20, 20), Color.FromArgb(160, 226, 217), 1.7f);
            Theme.Text(g, "本地病毒库", Theme.F(8f, FontStyle.Bold), Color.FromArgb(190, 222, 218), new RectangleF(54, 572, 120, 20), StringAlignment.Near, StringAlignment.Center);
            Theme.Text(g, SignatureDatabase.Version, Theme.F(12f, FontStyle.Bold), Color.White, new RectangleF(28, 595, 146, 24), StringAlignment.Near, StringAlignment.Center);
            Theme.Text(g, _database.TotalRuleCount + " 条特征规则", Theme.F(8f), Color.FromArgb(199, 231, 226), new RectangleF(28, 620, 146, 20), StringAlignment.Near, StringAlignment.Center);
            using (Pen div = new Pen(Color.FromArgb(42, 255, 255, 255), 1))
            {
                g.DrawLine(div, 28, 645, 176, 645);
            }
            using (SolidBrush dot = new SolidBrush(Theme.AccentLight))
            {
                g.FillEllipse(dot, 28, 660, 7, 7);
            }
            Theme.Text(g, "常驻后台 · 不联网", Theme.F(8f), Color.FromArgb(209, 235, 231), new RectangleF(40, 653, 132, 19), StringAlignment.Near, StringAlignment.Center);
            Theme.Text(g, "不上传任何文件", Theme.F(7.6f), Color.FromArgb(157, 198, 192), new RectangleF(28, 675, 140, 18), StringAlignment.Near, StringAlignment.Center);
        }

        /// <summary>
        /// Rebuilds the window region as a rectangle with 12-pixel rounded corners on every resize,
        /// because a borderless form is otherwise square.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            using (GraphicsPath path = Theme.Round(new RectangleF(0, 0, Width, Height), 12))
            {
                Region = new Region(path);
            }
        }

        /// <summary>
        /// Makes the painted header act as a title bar for the borderless window.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Only a left press above y 76 moves the window. Releasing the mouse capture and
            // sending a non-client button-down on the caption area hands the drag to Windows' own
            // move loop.
            if (e.Button == MouseButtons.Left && e.Y < HeaderHeight)
            {
                ReleaseCapture();
                SendMessage(Handle, WmNclButtonDown, HtCaption, 0);
            }
        }

        /// <summary>
        /// Base handling runs first, and the two custom cases are then checked for the message.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            // Restarting rather than only starting the timer is the debounce: a run of device
            // messages postpones the refresh until 1.2 s after the last one.
            if (m.Msg == WmDeviceChange && _deviceTimer != null)
            {
                _deviceTimer.Stop();
                _deviceTimer.Start();
            }

            // A message with Program.ShowMessageId brings the window back from the tray.
            if (m.Msg == Program.ShowMessageId)
            {
                ShowFromTray();
            }
        }

        /// <summary>
        /// Shows page index and hides the other four. Invalid indexes hide all pages. Every page
        /// except the scan page is refreshed from its store each time it is shown.
        /// </summary>
        private void ShowPage(int index)
        {
            Panel[] pages = new Panel[] { _scanPage, _quarantinePage, _databasePage, _historyPage, _aboutPage };
            for (int i = 0; i < pages.Length; i++)
            {
                pages[i].Visible = (i == index);
                if (_nav[i] != null)
                {
                    _nav[i].Selected = (i == index);
                }
            }

            // The scan page is not refreshed here, because it is kept current by the scan and
            // drive events.
            if (index == 1)
            {
                RefreshQuarantinePage();
            }
            if (index == 2)
            {
                RefreshDatabasePage();
            }
            if (index == 3)
            {
                RefreshHistoryPage();
            }
            if (index == 4)
            {
                RefreshAboutPage();
            }
        }

        /// <summary>
        /// Rescans the ready removable drives, works out which ones are new, chooses the selected
        /// target, rebuilds up to four cards and updates the hint and status. With announce true,
        /// it can also start an auto-scan for the first new drive.
        /// </summary>
        private void RefreshDrives(bool announce)
        {
            // Drive cards and the selection cannot change while the worker is reading
            // _selectedTarget, so the refresh is recorded and run later by ScanFinished.
            if (_busy)
            {
                _deviceRefreshPending = true;
                return;
            }

            // The previous selection is kept by root path, so that it can be matched against the
            // newly built ScanTarget objects.
            string selectedRoot = _selectedTarget == null ? null : _selectedTarget.RootPath;
            // Read before _driveScanInitialized is set below, so the very first call reports no
            // insertions.
            bool firstRefresh = !_driveScanInitialized;
            List<ScanTarget> inserted = new List<ScanTarget>();

            // Each drive is checked in its own try block, so one drive that throws while being
            // queried is skipped without losing the rest.
            _drives.Clear();
            try
            {
                DriveInfo[] all = DriveInfo.GetDrives();
                for (int i = 0; i < all.Length; i++)
                {
                    try
                    {
                        // Only removable drives that report ready are listed. An empty card reader
                        // slot, for example, is skipped.
                        if (all[i].DriveType != DriveType.Removable || !all[i].IsReady)
                        {
                            continue;
                        }
                        _drives.Add(ScanTarget.FromDrive(all[i]));
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            // Sorting by drive letter gives a stable card order and decides which drive becomes
            // the default selection.
            _drives.Sort(delegate(ScanTarget a, ScanTarget b) { return string.Compare(a.DriveLetter, b.DriveLetter, StringComparison.OrdinalIgnoreCase); });

            // For example, if the known roots were E:\ and F:\ and the drives are now E:\ and G:\,
            // only G:\ is added to inserted.
            for (int i = 0; i < _drives.Count; i++)
            {
                if (!firstRefresh && !_knownDriveRoots.Contains(_drives[i].RootPath))
                {
                    inserted.Add(_drives[i]);
                }
            }

            // The known set is replaced with the current roots, so a removed drive that is plugged
            // in again counts as inserted again.
            _knownDriveRoots.Clear();
            for (int i = 0; i < _drives.Count; i++)
            {
                _knownDriveRoots.Add(_drives[i].RootPath);
            }
            _driveScanInitialized = true;

            // Selection order: the previously selected drive if it is still present, then the
            // custom folder if it was the previous selection and still exists, then the first
            // drive, then the custom folder. Null means nothing is scannable.
            ScanTarget chosen = null;
            if (!string.IsNullOrEmpty(selectedRoot))
            {
                for (int i = 0; i < _drives.Count; i++)
                {
                    if (SamePath(_drives[i].RootPath, selectedRoot))
                    {
                        chosen = _drives[i];
                        break;
                    }
                }
                if (chosen == null && _customTarget != null && SamePath(_customTarget.RootPath, selectedRoot) && System.IO.Directory.Exists(_customTarget.RootPath))
                {
                    chosen = _customTarget;
                }
            }
            if (chosen == null && _drives.Count > 0)
            {
                chosen = _drives[0];
            }
            if (chosen == null && _customTarget != null && System.IO.Directory.Exists(_customTarget.RootPath))
            {
                chosen = _customTarget;
            }
            _selectedTarget = chosen;

            List<ScanTarget> visible = new List<ScanTarget>();
            for (int i = 0; i < _drives.Count; i++)
            {
                visible.Add(_drives[i]);
            }
            // The folder card is added only while fewer than four drives are listed, because at
            // most four cards fit across the 868-pixel card.
            if (_customTarget != null && System.IO.Directory.Exists(_customTarget.RootPath) && visible.Count < 4)
            {
                visible.Add(_customTarget);
            }

            // All old cards are removed and disposed, then rebuilt, so every card's Target and
            // Selected state matches this refresh.
            for (int i = _driveCards.Count - 1; i >= 0; i--)
            {
                _driveCards[i].Parent.Controls.Remove(_driveCards[i]);
                _driveCards[i].Dispose();
            }
            _driveCards.Clear();

            for (int i = 0; i < visible.Count && i < 4; i++)
            {
                ScanTarget target = visible[i];
                DriveCard card = new DriveCard();
                card.Target = target;
                card.Selected = (_selectedTarget != null && SamePath(target.RootPath, _selectedTarget.RootPath));
                // Cards are 198 wide and 208 apart. The fourth card starts at x 642 and ends at x
                // 840, inside the card's 850-pixel content area.
                card.SetBounds(18 + i * 208, 36, 198, 78);
                // The target is captured per iteration, because the variable is declared inside
                // the loop body.
                card.Click += delegate { SelectTarget(target); };
                _toolTip.SetToolTip(card, target.RootPath);
                _deviceCard.Controls.Add(card);
                card.BringToFront();
                _driveCards.Add(card);
            }

            // The empty state is shown only when no cards exist. Otherwise it goes to the back so
            // the cards cover it.
            _noDriveState.Visible = (visible.Count == 0);
            if (visible.Count > 0)
            {
                _noDriveState.SendToBack();
            }

            if (_selectedTarget == null)
            {
                _deviceHint.Text = _drives.Count == 0 ? "未检测到可移动设备，请插入 U 盘" : "已检测到 " + _drives.Count + " 个可移动设备，请选择";
            }
            else if (_selectedTarget.IsFolder)
            {
                _deviceHint.Text = "当前：文件夹「" + _selectedTarget.VolumeLabel + "」";
            }
            else
            {
                _deviceHint.Text = "当前：" + _selectedTarget.DisplayName + " · 可移动设备";
            }

            UpdateTargetCard();
            // Announced refreshes report whether any drive is present. Silent ones report "waiting
            // for device" when nothing is selected and the idle status otherwise. Neither changes
            // the badge during a scan.
            if (announce && !_busy)
            {
                if (_drives.Count > 0)
                {
                    SetStatus(BadgeTone.Success, "设备已更新");
                }
                else
                {
                    SetStatus(BadgeTone.Warning, "等待设备");
                }
            }
            else if (!_busy)
            {
                SetStatus(_selectedTarget == null ? BadgeTone.Warning : BadgeTone.Neutral, _selectedTarget == null ? "等待设备" : "后台常驻");
            }

            // Only refreshes caused by device messages, F5 or the refresh link can auto-scan, and
            // only the first inserted drive (lowest letter) is scanned.
            if (announce && _autoScanEnabled && inserted.Count > 0 && !_busy)
            {
                StartAutoScan(inserted[0]);
            }
        }

        /// <summary>
        /// Starts an unattended quick scan of target and opens a small progress window bound to the
        /// new Scanner. It returns quietly if auto-scan is off, a scan is running, or the target's
        /// root is gone.
        /// </summary>
        private void StartAutoScan(ScanTarget target)
        {
            if (!_autoScanEnabled || _busy || target == null)
            {
                return;
            }
            if (!System.IO.Directory.Exists(target.RootPath))
            {
                return;
            }

            // A window left from an earlier auto-scan is closed, so that only one such window
            // exists, bound to the current scanner.
            if (_autoScanWindow != null && !_autoScanWindow.IsDisposed)
            {
                _autoScanWindow.CloseForExit();
                _autoScanWindow = null;
            }

            // The target is selected and quick mode forced before StartScan, because StartScan
            // reads both.
            SelectTarget(target);
            SetScanMode(false);
            ShowPage(0);

            // When the main window is hidden, the balloon is the first sign that a scan has
            // started.
            if (!Visible && _trayIcon != null)
            {
                try
                {
                    _trayIcon.ShowBalloonTip(2500, "检测到可移动设备", target.DisplayName + " 已插入，正在自动执行快速扫描…", ToolTipIcon.Info);
                }
                catch
                {
                }
            }

            // With automatic true, StartScan skips the full-scan confirmation and shows no message
            // boxes. If it returns without starting, _scanner stays null.
            StartScan(true);
            if (_scanner == null)
            {
                return;
            }

            // The auto-scan window receives the live scanner. ScanFinished later passes it the
            // final report through ApplyReport.
            _autoScanWindow = new AutoScanWindow(_scanner, target);
            _autoScanWindow.ViewRequested += delegate
            {
                ShowFromTray();
                ShowPage(0);
            };
            // The field is cleared when the user closes this window, so ScanFinished falls back to
            // the tray balloon for the result.
            _autoScanWindow.FormClosed += delegate
            {
                _autoScanWindow = null;
            };
            // With the main window hidden, the auto-scan window gets its own taskbar button, so it
            // is not left without one.
            _autoScanWindow.ShowInTaskbar = !Visible;
            _autoScanWindow.Show();
            _autoScanWindow.Activate();
        }

        /// <summary>
        /// A card click during a scan is ignored, because the worker reads _selectedTarget and
        /// the stop button must stay enabled.
        /// </summary>
        private void SelectTarget(ScanTarget target)
        {
            if (_busy)
            {
                return;
            }
            _selectedTarget = target;
            for (int i = 0; i < _driveCards.Count; i++)
            {
                _driveCards[i].Selected = SamePath(_driveCards[i].Target.RootPath, target.RootPath);
            }
            _deviceHint.Text = target.IsFolder ? "当前：文件夹「" + target.VolumeLabel + "」" : "当前：" + target.DisplayName + " · 可移动设备";
            UpdateTargetCard();
            SetStatus(BadgeTone.Neutral, "后台常驻");
        }

        /// <summary>
        /// Mirrors _selectedTarget into the step-two card. With no target it shows a placeholder
        /// and disables the scan button.
        /// </summary>
        private void UpdateTargetCard()
        {
            if (_selectedTarget == null)
            {
                _targetTile.GlyphId = "search";
                _targetTile.GlyphColor = Theme.Faint;
                _targetTile.FillColor = Color.FromArgb(242, 247, 246);
                _targetName.Text = "未选择扫描对象";
                _targetPath.Text = "请插入 U 盘，或扫描指定文件夹";
                _targetMeta.Text = "";
                _scanButton.Enabled = false;
                return;
            }

            _targetTile.GlyphId = _selectedTarget.IsFolder ? "folder" : "usb";
            _targetTile.GlyphColor = Theme.Teal;
            _targetTile.FillColor = Theme.TealSoft;
            _targetName.Text = _selectedTarget.DisplayName;
            _targetPath.Text = _selectedTarget.RootPath;
            if (_selectedTarget.IsFolder)
            {
                _targetMeta.Text = "指定文件夹 · 只读扫描";
            }
            else
            {
                // For drives the meta line shows file system, free space and total size. Folders
                // show a fixed read-only note instead.
                _targetMeta.Text = _selectedTarget.FileSystem + " · 可用 " + Theme.FormatSize(_selectedTarget.FreeSpace) + " / " + Theme.FormatSize(_selectedTarget.TotalSize);
            }
            // The button is enabled only when idle. During a scan StartScan has already turned it
            // into the stop button and enables it itself.
            _scanButton.Enabled = !_busy;
        }

        /// <summary>
        /// Opens a folder picker, makes the chosen folder the custom and selected target, and
        /// rebuilds the cards so it appears among them. It does nothing during a scan.
        /// </summary>
        private void ChooseFolder()
        {
            if (_busy)
            {
                return;
            }

            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = "选择要扫描的文件夹（只读检查，不会修改文件）";
                dialog.ShowNewFolderButton = false;
                // The picker opens at the current target if its root exists. An empty string is
                // passed when nothing is selected, and that does not exist as a directory.
                if (System.IO.Directory.Exists(_selectedTarget == null ? "" : _selectedTarget.RootPath))
                {
                    dialog.SelectedPath = _selectedTarget.RootPath;
                }

                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    try
                    {
                        // If ScanTarget.FromFolder throws, the previous custom folder and
                        // selection are kept and a warning is shown.
                        _customTarget = ScanTarget.FromFolder(dialog.SelectedPath);
                        _selectedTarget = _customTarget;
                        RefreshDrives(false);
                        _deviceHint.Text = "当前：文件夹「" + _customTarget.VolumeLabel + "」";
                        UpdateTargetCard();
                        SetStatus(BadgeTone.Neutral, "已选择文件夹");
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(this, "无法打开该文件夹：\r\n" + ex.Message, "选择文件夹", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
            }
        }

        /// <summary>
        /// Stores the mode and updates both option tiles so exactly one is selected. It is ignored
        /// during a scan, because the running scan has already fixed its options.
        /// </summary>
        private void SetScanMode(bool deep)
        {
            if (_busy)
            {
                return;
            }
            _deepSelected = deep;
            _quickOption.Selected = !deep;
            _deepOption.Selected = deep;
        }

        /// <summary>
        /// The same button starts a scan when idle and requests cancellation while busy.
        /// </summary>
        private void ScanButton_Click()
        {
            if (_busy)
            {
                RequestCancel();
            }
            else
            {
                StartScan();
            }
        }

        private void StartScan()
        {
            StartScan(false);
        }

        /// <summary>
        /// Validates the target, prepares the UI for a running scan, sets _busy, and starts the
        /// worker thread and the progress timer. With automatic true, failures return silently
        /// instead of showing dialogs.
        /// </summary>
        private void StartScan(bool automatic)
        {
            if (_selectedTarget == null)
            {
                if (automatic)
                {
                    return;
                }
                MessageBox.Show(this, "请先插入 U 盘或选择要扫描的文件夹。", "未选择扫描对象", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // A drive unplugged since the last refresh fails here. The refresh then removes its
            // card and picks another target.
            if (!System.IO.Directory.Exists(_selectedTarget.RootPath))
            {
                if (automatic)
                {
                    RefreshDrives(false);
                    return;
                }
                MessageBox.Show(this, "扫描路径不存在或设备已被拔出，请重新选择。", "路径不可用", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                RefreshDrives(false);
                return;
            }
            // Only a user-started full scan asks for confirmation. Automatic scans are always
            // quick, because StartAutoScan sets quick mode first.
            if (_deepSelected && !automatic)
            {
                DialogResult r = MessageBox.Show(this, "全面扫描会检查全部文件，U 盘容量较大时可能需要较长时间。\r\n\r\n扫描使用只读方式，不会修改或运行任何文件。是否继续？", "全面扫描", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (r != DialogResult.Yes)
                {
                    return;
                }
            }

            // The application data root is excluded, so that a scan of a folder containing it does
            // not report the quarantined files kept there.
            ScanOptions options = _deepSelected ? ScanOptions.Full() : ScanOptions.Quick();
            options.ExcludedPaths.Add(AppPaths.Root);

            // The previous report and rows are dropped before the scan begins, so that export and
            // restore matching cannot act on stale results mid-scan.
            _report = null;
            _liveThreats.Clear();
            ClearThreatRows();
            _resultSubtitle.Text = _selectedTarget.DisplayName + " · 正在准备";
            _resultEmpty.SetState("search", "正在扫描…", "只读检查，不会修改或运行 U 盘中的文件", Theme.Accent);
            _resultEmpty.Visible = true;
            _resultEmpty.BringToFront();
            _resultFooter.Text = "正在建立文件索引…";
            _progressBar.Reset();
            _progressBar.SetIndeterminate();
            _scanStatus.Text = "正在建立文件索引…";
            // The scan button turns into a red stop button and stays enabled. Every other control
            // that could change the target, mode, results or database is disabled until
            // ScanFinished.
            _scanButton.Text = "停止扫描";
            _scanButton.IconId = "stop";
            _scanButton.NormalFill = Theme.Danger;
            _scanButton.HoverFill = Theme.DangerHover;
            _scanButton.PressedFill = Color.FromArgb(160, 42, 45);
            _scanButton.Enabled = true;
            _quickOption.Enabled = false;
            _deepOption.Enabled = false;
            _selectAllLink.Enabled = false;
            _ignoreLink.Enabled = false;
            _exportLink.Enabled = false;
            _quarantineButton.Enabled = false;
            _refreshLink.Enabled = false;
            _folderLink.Enabled = false;
            if (_dbImportButton != null)
            {
                _dbImportButton.Enabled = false;
            }
            // _busy is set only after the UI is switched. From here on RefreshDrives defers, and
            // SelectTarget, SetScanMode, ChooseFolder and ImportVirusDb refuse to act.
            _busy = true;
            _cancelRequested = false;
            SetStatus(BadgeTone.Working, "扫描中");

            // OnThreatFound is handed to the scanner as its callback for threats found while
            // scanning.
            _scanner = new Scanner(_database, options, OnThreatFound);

            // The worker always produces a report. An exception becomes a report with Error set
            // and zero-length timing, so ScanFinished has a single path for both success and
            // failure.
            Thread worker = new Thread(delegate()
            {
                ScanReport result;
                try
                {
                    result = _scanner.Scan(_selectedTarget);
                }
                catch (Exception ex)
                {
                    result = new ScanReport();
                    result.Target = _selectedTarget;
                    result.Options = options;
                    result.StartedAt = DateTime.Now;
                    result.FinishedAt = DateTime.Now;
                    result.Error = "扫描失败：" + ex.Message;
                }
                try
                {
                    // The result is posted back with BeginInvoke so ScanFinished runs on the UI
                    // thread. If the form is already gone the report is dropped, and the catch
                    // covers a handle destroyed between the check and the call.
                    if (!IsDisposed && IsHandleCreated)
                    {
                        BeginInvoke((Action<ScanReport>)ScanFinished, result);
                    }
                }
                catch
                {
                }
            }
            );
            // A background thread does not keep the process running if the user exits mid-scan.
            worker.IsBackground = true;
            worker.Name = "UsbScannerWorker";
            worker.Start();

            // Progress is pulled by the UI timer rather than pushed by the worker, which limits
            // updates to one every 220 ms however fast files are scanned.
            _uiTimer.Start();
        }

        /// <summary>
        /// Forwards each threat to AddLiveThreat on the UI thread through BeginInvoke, because the
        /// callback may arrive on the worker thread.
        /// </summary>
        private void OnThreatFound(Threat threat)
        {
            try
            {
                if (!IsDisposed && IsHandleCreated)
                {
                    BeginInvoke((Action<Threat>)AddLiveThreat, threat);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Adds a live threat to the list and, while under the 200-row cap, a row as well, then
        /// updates the footer and subtitle counts. The empty state is hidden on the first threat.
        /// </summary>
        private void AddLiveThreat(Threat threat)
        {
            if (threat == null)
            {
                return;
            }
            _liveThreats.Add(threat);
            _resultEmpty.Visible = false;
            AddThreatRow(threat);
            UpdateResultSummary();
            _resultSubtitle.Text = _selectedTarget.DisplayName + " · 已发现 " + _liveThreats.Count + " 个风险";
        }

        /// <summary>
        /// Appends one 54-pixel row bound to threat. Ticking the row updates the summary, and
        /// opening it shows the detail dialog.
        /// </summary>
        private void AddThreatRow(Threat threat)
        {
            // Rows stop at 200. For example, with 250 threats the list shows 200 rows while the
            // footer still counts 250.
            if (_threatRows.Count >= 200)
            {
                return;
            }

            ThreatRow row = new ThreatRow();
            row.Bind(threat);
            int index = _threatRows.Count;
            // Rows stack by index: row 3 starts at y 162. AutoScrollMinSize grows by the same 54
            // pixels each time, up to 200 x 54 = 10800.
            row.SetBounds(0, index * 54, 850, 54);
            row.CheckedChanged += delegate { UpdateResultSummary(); };
            row.OpenDetail += delegate { OpenThreatDetail(threat); };
            _threatList.Controls.Add(row);
            _threatRows.Add(row);
            _threatList.AutoScrollMinSize = new Size(0, _threatRows.Count * 54);
        }

        /// <summary>
        /// Removes and disposes only ThreatRow controls, leaving the empty-state panel inside the
        /// list, and resets the scroll range to zero.
        /// </summary>
        private void ClearThreatRows()
        {
            for (int i = _threatList.Controls.Count - 1; i >= 0; i--)
            {
                Control c = _threatList.Controls[i];
                if (c is ThreatRow)
                {
                    _threatList.Controls.Remove(c);
                    c.Dispose();
                }
            }
            _threatRows.Clear();
            _threatList.AutoScrollMinSize = new Size(0, 0);
        }

        /// <summary>
        /// Copies the scanner's progress into the status, subtitle, footer and bar. It stops itself
        /// once the scan has finished, because ScanFinished clears _busy and _scanner.
        /// </summary>
        private void UiTimer_Tick(object sender, EventArgs e)
        {
            if (!_busy || _scanner == null)
            {
                _uiTimer.Stop();
                return;
            }

            // A null snapshot, which can occur before the scanner has published any progress, just
            // waits for the next tick.
            ScanProgress p = _scanner.Progress;
            if (p == null)
            {
                return;
            }

            // While indexing, the total is still growing, so only the file count and current
            // directory are shown and the bar stays indeterminate.
            if (p.Indexing)
            {
                _scanStatus.Text = "正在建立索引 · " + p.TotalFiles.ToString("N0") + " 个文件";
                _resultFooter.Text = "正在读取目录：" + ShortPath(p.CurrentPath, 74);
                return;
            }

            int total = p.TotalFiles;
            int scanned = p.FilesScanned;
            // The percentage is rounded. For example, 37 of 120 files gives 37 * 100 / 120 =
            // 30.83, shown as 31. A total of 0 gives 0 instead of dividing by zero.
            int percent = total <= 0 ? 0 : (int)Math.Round(scanned * 100.0 / total);
            _progressBar.SetValue(percent);
            _scanStatus.Text = "已扫描 " + scanned.ToString("N0") + " / " + total.ToString("N0");
            _resultSubtitle.Text = _selectedTarget.DisplayName + " · 已扫描 " + scanned.ToString("N0") + " 个文件 · " + _liveThreats.Count + " 个风险";
            _resultFooter.Text = "正在检查：" + ShortPath(p.CurrentPath, 86);

            // Once cancel is requested, the stopping text replaces the count, but the bar and
            // footer keep updating until the worker ends.
            if (_cancelRequested)
            {
                _scanStatus.Text = "正在停止…";
            }
        }

        /// <summary>
        /// Asks the scanner to stop, once only. The button is disabled until ScanFinished restores
        /// it, because a second click would have nothing to do.
        /// </summary>
        private void RequestCancel()
        {
            if (!_busy || _scanner == null || _cancelRequested)
            {
                return;
            }
            _cancelRequested = true;
            _scanner.Cancel();
            _scanButton.Text = "正在停止…";
            _scanButton.Enabled = false;
            _scanStatus.Text = "正在停止，请稍候…";
        }

        /// <summary>
        /// Runs on the UI thread with the worker's report. It clears the busy state first, rebuilds
        /// the threat list from the report, restores the controls, sets texts and status for the
        /// error, cancelled, clean or risky outcome, saves history, and runs any device refresh
        /// that was deferred.
        /// </summary>
        private void ScanFinished(ScanReport report)
        {
            // _busy is cleared first, so that the calls below (UpdateResultSummary, RefreshDrives)
            // treat the form as idle.
            _uiTimer.Stop();
            _busy = false;
            _cancelRequested = false;
            _scanner = null;
            _report = report;

            // A still-open auto-scan window receives the same report, so that it can show the
            // result itself.
            if (_autoScanWindow != null && !_autoScanWindow.IsDisposed)
            {
                _autoScanWindow.ApplyReport(report);
            }

            // The live list is replaced with the report's threats, so the final list, counts and
            // rows come from the report rather than from the callbacks received during the scan.
            _liveThreats.Clear();
            if (report != null && report.Threats != null)
            {
                for (int i = 0; i < report.Threats.Count; i++)
                {
                    _liveThreats.Add(report.Threats[i]);
                }
            }

            // The rows are rebuilt from the final list, subject to the same 200-row cap.
            ClearThreatRows();
            for (int i = 0; i < _liveThreats.Count; i++)
            {
                AddThreatRow(_liveThreats[i]);
            }
            _resultEmpty.Visible = (_liveThreats.Count == 0);

            _scanButton.Text = "开始扫描";
            _scanButton.IconId = "play";
            _scanButton.NormalFill = Theme.Teal;
            _scanButton.HoverFill = Color.FromArgb(4, 108, 105);
            _scanButton.PressedFill = Theme.TealDark;
            // The scan button becomes the teal start button again, enabled only when there is
            // still a selected target.
            _scanButton.Enabled = (_selectedTarget != null);
            _quickOption.Enabled = true;
            _deepOption.Enabled = true;
            _refreshLink.Enabled = true;
            _folderLink.Enabled = true;
            if (_dbImportButton != null)
            {
                _dbImportButton.Enabled = true;
            }
            _selectAllLink.Enabled = (_liveThreats.Count > 0);
            _ignoreLink.Enabled = (_liveThreats.Count > 0);
            _exportLink.Enabled = (report != null);
            // The bar reads 100 only for a completed report. A stopped, failed or missing report
            // leaves it at 0.
            _progressBar.SetValue(report == null || !report.Completed ? 0 : 100);

            // A null report is treated as a failure. The method ends here without saving history
            // or showing any dialog.
            if (report == null)
            {
                _scanStatus.Text = "扫描未完成";
                _resultSubtitle.Text = "扫描未完成";
                SetStatus(BadgeTone.Error, "扫描异常");
                UpdateResultSummary();
                return;
            }

            // For an error, partial results stay visible when any threats were found. History
            // records it only if some files were scanned, and a warning box repeats the error.
            if (!string.IsNullOrEmpty(report.Error))
            {
                _scanStatus.Text = "扫描异常";
                _resultSubtitle.Text = "扫描异常";
                _resultEmpty.SetState("warning", "扫描未完成", report.Error, Theme.Danger);
                _resultEmpty.Visible = (_liveThreats.Count == 0);
                SetStatus(BadgeTone.Error, "扫描异常");
                UpdateResultSummary();
                if (report.FilesScanned > 0)
                {
                    _history.Add(report);
                }
                MessageBox.Show(this, report.Error, "扫描异常", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // A cancelled scan keeps the threats it found. With none, the empty state explains
            // that only the files checked so far are covered.
            if (report.Cancelled)
            {
                _scanStatus.Text = "已停止 · 已扫描 " + report.FilesScanned.ToString("N0") + " 个文件";
                _resultSubtitle.Text = report.Target.DisplayName + " · 已停止 · " + report.FilesScanned.ToString("N0") + " 个文件";
                if (_liveThreats.Count == 0)
                {
                    _resultEmpty.SetState("info", "扫描已停止", "结果仅覆盖已经检查过的文件", Theme.Warning);
                    _resultEmpty.Visible = true;
                }
                SetStatus(BadgeTone.Warning, "扫描已停止");
            }
            else if (_liveThreats.Count == 0)
            {
                _scanStatus.Text = "扫描完成 · " + Theme.FormatDuration(report.Duration);
                _resultSubtitle.Text = report.Target.DisplayName + " · " + report.FilesScanned.ToString("N0") + " 个文件 · 用时 " + Theme.FormatDuration(report.Duration);
                _resultEmpty.SetState("shield-check", "未发现风险", "本次扫描未命中已知病毒特征或可疑行为，仍建议保持系统防护开启", Theme.Success);
                _resultEmpty.Visible = true;
                SetStatus(BadgeTone.Success, "未发现风险");
            }
            else
            {
                // The badge is red when at least one threat is rated High or above, and amber
                // otherwise. For example, 2 high and 3 medium threats show "2 high-risk".
                int high = report.CountAtLeast(RiskLevel.High);
                _scanStatus.Text = "发现 " + _liveThreats.Count + " 个风险 · " + Theme.FormatDuration(report.Duration);
                _resultSubtitle.Text = report.Target.DisplayName + " · " + report.FilesScanned.ToString("N0") + " 个文件 · 发现 " + _liveThreats.Count + " 个风险";
                SetStatus(high > 0 ? BadgeTone.Error : BadgeTone.Warning, high > 0 ? "发现 " + high + " 个高危" : "发现 " + _liveThreats.Count + " 个风险");
            }

            // Scans that looked at no files and found nothing are not recorded, so empty or
            // instantly cancelled runs do not fill the history.
            if (report.FilesScanned > 0 || report.Threats.Count > 0)
            {
                _history.Add(report);
                RefreshHistoryPage();
            }

            UpdateResultSummary();

            // A balloon reports the result only when the main window is hidden and no auto-scan
            // window is open to show it.
            if (!Visible && _trayIcon != null && (_autoScanWindow == null || _autoScanWindow.IsDisposed))
            {
                try
                {
                    string title = _liveThreats.Count > 0 ? "扫描完成，发现风险" : "扫描完成";
                    string body = _liveThreats.Count > 0
                        ? "在 " + report.Target.DisplayName + " 中发现 " + _liveThreats.Count + " 个风险。\r\n双击托盘图标查看详情。"
                        : report.Target.DisplayName + " 未发现已知风险。";
                    _trayIcon.ShowBalloonTip(4000, title, body, _liveThreats.Count > 0 ? ToolTipIcon.Warning : ToolTipIcon.Info);
                }
                catch
                {
                }
            }

            // A refresh requested during the scan is posted rather than called directly, so it
            // runs after this method has finished updating the UI. It uses announce true, so a
            // drive inserted mid-scan can still be auto-scanned.
            if (_deviceRefreshPending && !_allowExit)
            {
                _deviceRefreshPending = false;
                try
                {
                    BeginInvoke((Action)delegate { RefreshDrives(true); });
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Recounts totals, high-risk threats, pending threats and selected pending threats from
        /// _liveThreats, then sets the footer, quarantine button, select-all text and ignore link.
        /// Threats that are already quarantined or ignored count toward the total but are never
        /// selectable.
        /// </summary>
        private void UpdateResultSummary()
        {
            int total = _liveThreats.Count;
            int high = 0;
            int selected = 0;
            int actionable = 0;
            for (int i = 0; i < _liveThreats.Count; i++)
            {
                Threat t = _liveThreats[i];
                if (t.Risk >= RiskLevel.High)
                {
                    high++;
                }
                // Only pending threats are actionable, so a quarantined threat that is still
                // ticked does not count toward the selection.
                if (t.Action == ThreatAction.Pending)
                {
                    actionable++;
                    if (t.Selected)
                    {
                        selected++;
                    }
                }
            }

            _resultFooter.Text = total == 0 ? "共 0 个风险 · 已选择 0 个" : "共 " + total + " 个风险 · 高危 " + high + " · 已选择 " + selected + " 个";
            _quarantineButton.Text = selected > 0 ? ("隔离选中 (" + selected + ")") : "隔离选中";
            _quarantineButton.Enabled = (!_busy && selected > 0);

            // For example, with 4 pending threats of which 4 are selected, the link reads
            // "deselect all". With 3 of 4 selected it reads "select all".
            bool allSelected = (actionable > 0 && selected == actionable);
            _selectAllLink.Text = allSelected ? "取消全选" : "全选";
            _selectAllLink.Enabled = (!_busy && actionable > 0);
            _ignoreLink.Enabled = (!_busy && selected > 0);

            // When any row exists, the link's enabled state depends only on _busy, so it stays
            // clickable even after every threat has been handled.
            if (_threatRows.Count > 0)
            {
                _selectAllLink.Enabled = !_busy;
            }
        }

        /// <summary>
        /// Selects every pending threat, or deselects them all if all are already selected. Rows
        /// are only invalidated, since they draw from their bound threats.
        /// </summary>
        private void ToggleSelectAll()
        {
            int actionable = 0;
            int selected = 0;
            for (int i = 0; i < _liveThreats.Count; i++)
            {
                if (_liveThreats[i].Action == ThreatAction.Pending)
                {
                    actionable++;
                    if (_liveThreats[i].Selected)
                    {
                        selected++;
                    }
                }
            }

            // target is false only when every actionable threat is selected. Zero actionable
            // threats gives true, which changes nothing because the loop skips non-pending items.
            bool target = !(actionable > 0 && selected == actionable);
            for (int i = 0; i < _liveThreats.Count; i++)
            {
                Threat t = _liveThreats[i];
                if (t.Action == ThreatAction.Pending)
                {
                    t.Selected = target;
                }
            }
            for (int i = 0; i < _threatRows.Count; i++)
            {
                _threatRows[i].Invalidate();
            }
            UpdateResultSummary();
        }

        /// <summary>
        /// Marks each selected pending threat as ignored with a note and clears its selection.
        /// Ignored threats then drop out of the selectable counts.
        /// </summary>
        private void IgnoreSelected()
        {
            int count = 0;
            for (int i = 0; i < _liveThreats.Count; i++)
            {
                Threat t = _liveThreats[i];
                if (t.Selected && t.Action == ThreatAction.Pending)
                {
                    t.Action = ThreatAction.Ignored;
                    t.Selected = false;
                    t.ActionNote = "用户已忽略";
                    count++;
                }
            }
            for (int i = 0; i < _threatRows.Count; i++)
            {
                _threatRows[i].Invalidate();
            }
            UpdateResultSummary();
            if (count > 0)
            {
                _scanStatus.Text = "已忽略 " + count + " 个风险";
            }
        }

        /// <summary>
        /// Collects the selected pending threats and passes them to QuarantineThreats with
        /// confirmation on. An empty selection does nothing.
        /// </summary>
        private void QuarantineSelected()
        {
            List<Threat> queue = new List<Threat>();
            for (int i = 0; i < _liveThreats.Count; i++)
            {
                if (_liveThreats[i].Selected && _liveThreats[i].Action == ThreatAction.Pending)
                {
                    queue.Add(_liveThreats[i]);
                }
            }
            if (queue.Count == 0)
            {
                return;
            }
            QuarantineThreats(queue, true);
        }

        /// <summary>
        /// Moves each pending threat into the quarantine store and records the outcome on the
        /// threat. Confirmation is asked first when confirm is true. Only the last failure message
        /// is shown, alongside the success and failure counts.
        /// </summary>
        private void QuarantineThreats(List<Threat> threats, bool confirm)
        {
            if (threats == null || threats.Count == 0)
            {
                return;
            }

            if (confirm)
            {
                DialogResult r = MessageBox.Show(this, "将选中的 " + threats.Count + " 个文件移入本机隔离区。\r\n\r\n隔离后文件会被改名保存，不会被执行，可随时在「隔离区」还原。是否继续？", "隔离风险文件", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (r != DialogResult.Yes)
                {
                    return;
                }
            }

            // The previous cursor is restored in finally, so that an exception from the store does
            // not leave the wait cursor showing.
            Cursor prev = Cursor;
            Cursor = Cursors.WaitCursor;
            int success = 0;
            int failed = 0;
            string lastError = "";
            try
            {
                for (int i = 0; i < threats.Count; i++)
                {
                    Threat t = threats[i];
                    // Threats handled since being queued, for example by an earlier detail-dialog
                    // action, are skipped.
                    if (t.Action != ThreatAction.Pending)
                    {
                        continue;
                    }
                    string err;
                    // On success the entry id is stored as the threat's note. On failure the
                    // store's error message becomes the note, and the threat stays pending so that
                    // it can be retried.
                    QuarantineEntry entry = _quarantine.Add(t, out err);
                    if (entry != null)
                    {
                        t.Action = ThreatAction.Quarantined;
                        t.Selected = false;
                        t.ActionNote = entry.Id;
                        success++;
                    }
                    else
                    {
                        failed++;
                        lastError = err;
                        t.ActionNote = err;
                    }
                }
            }
            finally
            {
                Cursor = prev;
            }

            for (int i = 0; i < _threatRows.Count; i++)
            {
                _threatRows[i].Invalidate();
            }
            // The quarantine page and its navigation badge are refreshed straight away, so that
            // the new entries appear even when that page is not showing.
            RefreshQuarantinePage();
            UpdateResultSummary();
            if (success > 0)
            {
                SetStatus(BadgeTone.Success, "已隔离 " + success + " 个风险");
            }

            if (failed > 0)
            {
                MessageBox.Show(this, "成功隔离 " + success + " 个，失败 " + failed + " 个。\r\n\r\n" + (string.IsNullOrEmpty(lastError) ? "请检查文件是否被占用或权限不足。" : lastError), "隔离结果", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            else if (success > 0)
            {
                // The success box appears only for the confirmed bulk path. The single-file path
                // from the detail dialog finishes with just the status badge.
                if (confirm)
                {
                    MessageBox.Show(this, "已隔离 " + success + " 个文件。\r\n可在「隔离区」查看、还原或永久删除。", "隔离完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
        }

        /// <summary>
        /// Shows the detail dialog for one threat. OK on a still-pending threat quarantines it
        /// alone, without a second confirmation.
        /// </summary>
        private void OpenThreatDetail(Threat threat)
        {
            using (ThreatDetailDialog dialog = new ThreatDetailDialog(threat))
            {
                if (dialog.ShowDialog(this) == DialogResult.OK && threat.Action == ThreatAction.Pending)
                {
                    QuarantineThreats(new List<Threat> { threat }, false);
                }
            }
        }

        /// <summary>
        /// Writes the last finished report to an HTML file chosen by the user, then offers to open
        /// it. Without a finished report it asks for a scan first.
        /// </summary>
        private void ExportReport()
        {
            if (_report == null)
            {
                MessageBox.Show(this, "请先完成一次扫描，再导出报告。", "导出报告", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = "导出查杀报告";
                dialog.Filter = "HTML 报告 (*.html)|*.html";
                // The default name includes the current date and minute, and the dialog starts on
                // the desktop.
                dialog.FileName = "优盘查杀报告_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".html";
                dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                try
                {
                    ReportWriter.WriteHtml(_report, dialog.FileName);
                    DialogResult open = MessageBox.Show(this, "报告已保存：\r\n" + dialog.FileName + "\r\n\r\n是否立即打开？", "导出成功", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                    if (open == DialogResult.Yes)
                    {
                        System.Diagnostics.Process.Start(dialog.FileName);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "导出失败：" + ex.Message, "导出报告", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Trims long paths for the single-line labels. For example, a 90-character path with max
        /// 74 keeps the first 73 characters plus an ellipsis, 74 in all. Math.Max keeps at least 4
        /// characters when max is tiny.
        /// </summary>
        private static string ShortPath(string path, int max)
        {
            if (string.IsNullOrEmpty(path))
            {
                return "";
            }
            if (path.Length <= max)
            {
                return path;
            }
            return path.Substring(0, Math.Max(4, max - 1)) + "…";
        }

        /// <summary>
        /// Copies the current rule counts into the database page's metrics and rows, and repaints
        /// the form so that the header and sidebar counts follow.
        /// </summary>
        private void RefreshDatabasePage()
        {
            // The constructor's page refreshes can run before this page is built, so a missing
            // version label means there is nothing to fill yet.
            if (_dbVersion == null)
            {
                return;
            }
            _dbVersion.Text = SignatureDatabase.Version + " · 已启用";
            _dbTotal.Text = _database.TotalRuleCount + " 条";
            _dbName.Text = _database.NameRuleCount + " 条";
            _dbBehavior.Text = _database.BehaviorRuleCount + " 条";
            _dbHash.Text = _database.HashCount + " 条";
            _dbExternal.Text = "已加载用户特征：" + _database.ExternalCount + " 条";

            _dbRowName.Text = _database.NameRuleCount + " 条";
            _dbRowBehavior.Text = _database.BehaviorRuleCount + " 条";
            _dbRowArchive.Text = "已启用";
            _dbRowHash.Text = _database.HashCount + " 条";
            _dbRowExternal.Text = _database.ExternalCount + " 条";
            _dbImportButton.Enabled = !_busy;
            Invalidate();
        }

        /// <summary>
        /// Copies the chosen rule file into the virus-database folder under a unique name, loads it
        /// into the shared database, and refreshes the counts. A file that adds no rules is deleted
        /// again with a warning. Importing is refused during a scan.
        /// </summary>
        private void ImportVirusDb()
        {
            if (_busy)
            {
                return;
            }

            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "导入离线病毒库";
                dialog.Filter = "病毒库文件 (*.vdb;*.txt)|*.vdb;*.txt|所有文件 (*.*)|*.*";
                dialog.Multiselect = false;
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                try
                {
                    System.IO.Directory.CreateDirectory(AppPaths.VirusDbDir);
                    // The name has the form import_<yyyyMMdd_HHmmss>_<six hex characters>.vdb, so
                    // two imports in the same second still get distinct files.
                    string target = System.IO.Path.Combine(AppPaths.VirusDbDir, "import_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".vdb");
                    System.IO.File.Copy(dialog.FileName, target, true);
                    // The copy is loaded rather than the original, so the same file is what the
                    // database reads from the folder later, whatever happens to the source.
                    int added = _database.LoadExternal(target);
                    // Zero or fewer added rules counts as a failed import. The copy is removed so
                    // that it is not left in the folder.
                    if (added <= 0)
                    {
                        try { System.IO.File.Delete(target); } catch { }
                        MessageBox.Show(this, "没有读取到有效特征。\r\n\r\n请确认文件为 UTF-8 文本，且每行符合更新包格式。", "导入病毒库", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    RefreshDatabasePage();
                    RefreshAboutPage();
                    MessageBox.Show(this, "已新增 " + added + " 条特征，当前共 " + _database.TotalRuleCount + " 条。\r\n下一次扫描将自动使用新特征。", "病毒库已更新", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "导入失败：" + ex.Message, "导入病毒库", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Creates the virus-database folder if needed so that Explorer has something to open, and
        /// reports any failure in a box.
        /// </summary>
        private void OpenVirusDbFolder()
        {
            try
            {
                System.IO.Directory.CreateDirectory(AppPaths.VirusDbDir);
                System.Diagnostics.Process.Start("explorer.exe", AppPaths.VirusDbDir);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "无法打开病毒库目录：" + ex.Message, "病毒库", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Reloads quarantine entries into the tiles, the count label, up to 100 rows and the
        /// navigation badge. The badge and the tiles use the full count even when rows stop at 100.
        /// </summary>
        private void RefreshQuarantinePage()
        {
            List<QuarantineEntry> entries = _quarantine.GetEntries();

            _qCountTile.SetValues("隔离文件", entries.Count + " 个", "改名存储，不会执行");
            _qSizeTile.SetValues("占用空间", Theme.FormatSize(_quarantine.TotalSize), "保存在本机");
            string earliest = "—";
            // The last entry's date is taken as the earliest. This relies on GetEntries returning
            // entries newest first, as the count label states.
            if (entries.Count > 0)
            {
                DateTime first = entries[entries.Count - 1].QuarantinedAt;
                earliest = first.ToString("yyyy-MM-dd");
            }
            _qDateTile.SetValues("最早隔离", earliest, "可随时还原");
            _qCountLabel.Text = entries.Count + " 个文件" + (entries.Count > 0 ? " · 按时间倒序" : "");

            // The old rows are removed and disposed before the list is rebuilt. Each refresh
            // therefore starts from scratch and holds no stale entry references.
            for (int i = _quarantineRows.Count - 1; i >= 0; i--)
            {
                _qList.Controls.Remove(_quarantineRows[i]);
                _quarantineRows[i].Dispose();
            }
            _quarantineRows.Clear();

            // At most 100 rows of 58 pixels, so the scroll range is at most 5800 pixels.
            int max = Math.Min(entries.Count, 100);
            for (int i = 0; i < max; i++)
            {
                QuarantineEntry entry = entries[i];
                QuarantineRow row = new QuarantineRow();
                row.Bind(entry);
                row.SetBounds(0, i * 58, 850, 58);
                row.RestoreRequested += delegate { RestoreEntry(entry); };
                row.DeleteRequested += delegate { DeleteEntry(entry); };
                _qList.Controls.Add(row);
                _quarantineRows.Add(row);
            }
            _qList.AutoScrollMinSize = new Size(0, max * 58);
            _qEmpty.Visible = (entries.Count == 0);
            if (_qEmpty.Visible)
            {
                _qEmpty.BringToFront();
            }

            // The badge on the quarantine navigation button shows the total number of quarantined
            // files.
            if (_nav[1] != null)
            {
                _nav[1].BadgeCount = entries.Count;
            }
        }

        private void OpenQuarantineFolder()
        {
            try
            {
                System.IO.Directory.CreateDirectory(_quarantine.RootPath);
                System.Diagnostics.Process.Start("explorer.exe", _quarantine.RootPath);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "无法打开隔离目录：" + ex.Message, "隔离区", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// After a warning, restores an entry to its original path. If the store's error contains
        /// the phrase checked here, the user is asked for another folder instead. On success the
        /// matching threat in the last report is marked pending again.
        /// </summary>
        private void RestoreEntry(QuarantineEntry entry)
        {
            DialogResult r = MessageBox.Show(this, "还原后文件会回到原路径，可能再次带来风险。\r\n\r\n请确认文件来源安全，并建议先用专业杀毒软件复核。是否继续？", "还原隔离文件", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (r != DialogResult.Yes)
            {
                return;
            }

            string restoredTo;
            string err;
            bool ok = _quarantine.Restore(entry, out restoredTo, out err);
            // The decision depends on the error text, not on an error code, so it works only while
            // the store's message contains this phrase.
            if (!ok && !string.IsNullOrEmpty(err) && err.IndexOf("原路径不可用", StringComparison.Ordinal) >= 0)
            {
                using (FolderBrowserDialog alt = new FolderBrowserDialog())
                {
                    alt.Description = "原路径不可用，请选择还原到其他文件夹";
                    alt.ShowNewFolderButton = true;
                    if (alt.ShowDialog(this) == DialogResult.OK)
                    {
                        // Cancelling the alternative folder picker ends the restore silently. A
                        // failure from RestoreTo falls through to the same error box as a failed
                        // normal restore.
                        ok = _quarantine.RestoreTo(entry, alt.SelectedPath, out restoredTo, out err);
                    }
                    else
                    {
                        return;
                    }
                }
            }

            if (!ok)
            {
                MessageBox.Show(this, err, "还原失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Threats are matched by original path, so a restored file shows as pending again in
            // the scan results if it came from the last report.
            MarkThreatRestored(entry.OriginalPath);
            RefreshQuarantinePage();
            MessageBox.Show(this, "文件已还原到：\r\n" + restoredTo, "还原完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Asks for confirmation, naming the file, then permanently deletes the entry through the
        /// store and refreshes the page. Store errors are shown and leave the page unchanged.
        /// </summary>
        private void DeleteEntry(QuarantineEntry entry)
        {
            DialogResult r = MessageBox.Show(this, "永久删除隔离文件「" + System.IO.Path.GetFileName(entry.OriginalPath) + "」？\r\n\r\n此操作无法撤销。", "删除隔离文件", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (r != DialogResult.Yes)
            {
                return;
            }
            string err;
            if (!_quarantine.Delete(entry, out err))
            {
                MessageBox.Show(this, err, "删除失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            RefreshQuarantinePage();
        }

        /// <summary>
        /// Resets every threat in the last report whose path equals path, ignoring case, to pending
        /// with a restored note and no selection, then repaints the rows and recounts.
        /// </summary>
        private void MarkThreatRestored(string path)
        {
            if (_report == null)
            {
                return;
            }
            for (int i = 0; i < _report.Threats.Count; i++)
            {
                if (string.Equals(_report.Threats[i].FilePath, path, StringComparison.OrdinalIgnoreCase))
                {
                    _report.Threats[i].Action = ThreatAction.Pending;
                    _report.Threats[i].Selected = false;
                    _report.Threats[i].ActionNote = "已从隔离区还原";
                }
            }
            for (int i = 0; i < _threatRows.Count; i++)
            {
                _threatRows[i].Invalidate();
            }
            UpdateResultSummary();
        }

        /// <summary>
        /// Reloads scan records into the three tiles, the count label and up to 100 rows of 50
        /// pixels. The export link is enabled only when records exist.
        /// </summary>
        private void RefreshHistoryPage()
        {
            List<ScanRecord> records = _history.GetRecords();
            int totalThreats = 0;
            for (int i = 0; i < records.Count; i++)
            {
                totalThreats += records[i].Threats;
            }

            _hCountTile.SetValues("扫描次数", records.Count + " 次", "最近 60 次保存在本机");
            _hThreatTile.SetValues("累计风险", totalThreats + " 个", "包含提示与已忽略项");
            // The first record is treated as the most recent: its start time and target fill the
            // last-scan tile.
            _hLastTile.SetValues("最近扫描", records.Count == 0 ? "—" : records[0].StartedAt.ToString("MM-dd HH:mm"), records.Count == 0 ? "尚未扫描" : records[0].Target);
            _hCountLabel.Text = records.Count + " 条记录";
            _hExportLink.Enabled = (records.Count > 0);

            for (int i = _historyRows.Count - 1; i >= 0; i--)
            {
                _hList.Controls.Remove(_historyRows[i]);
                _historyRows[i].Dispose();
            }
            _historyRows.Clear();

            int max = Math.Min(records.Count, 100);
            for (int i = 0; i < max; i++)
            {
                HistoryRow row = new HistoryRow();
                row.Bind(records[i]);
                row.SetBounds(0, i * 50, 850, 50);
                _hList.Controls.Add(row);
                _historyRows.Add(row);
            }
            _hList.AutoScrollMinSize = new Size(0, max * 50);
            _hEmpty.Visible = (records.Count == 0);
            if (_hEmpty.Visible)
            {
                _hEmpty.BringToFront();
            }
        }

        /// <summary>
        /// Exports the history store to a CSV file chosen by the user. The store reports failure
        /// through its error text, which is shown in a box.
        /// </summary>
        private void ExportHistory()
        {
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = "导出查杀记录";
                dialog.Filter = "CSV 文件 (*.csv)|*.csv";
                dialog.FileName = "优盘查杀记录_" + DateTime.Now.ToString("yyyyMMdd") + ".csv";
                dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                string error;
                if (_history.ExportCsv(dialog.FileName, out error))
                {
                    MessageBox.Show(this, "记录已导出：\r\n" + dialog.FileName, "导出成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    MessageBox.Show(this, "导出失败：" + error, "导出记录", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Fills the engine info rows from the shared database and the OS name, then syncs the
        /// sidebar startup toggle with the registered startup state.
        /// </summary>
        private void RefreshAboutPage()
        {
            if (_aboutDbValue == null)
            {
                return;
            }
            _aboutDbValue.Text = SignatureDatabase.Version;
            _aboutRuleValue.Text = _database.TotalRuleCount + " 条";
            _aboutHashValue.Text = _database.HashCount + " 条";
            _aboutEngineValue.Text = "名称 + 内容 + 行为 + 哈希";
            _aboutExternalValue.Text = _database.ExternalCount > 0 ? ("已加载 " + _database.ExternalCount + " 条") : "内置（可离线扩展）";
            _aboutOsValue.Text = Theme.WindowsName();

            bool startup = StartupManager.IsEnabled();
            // The guard keeps this programmatic Checked change from reaching
            // StartupToggle_CheckedChanged, which would otherwise write the same startup setting
            // again.
            _updatingStartup = true;
            if (_sidebarStartupToggle != null)
            {
                _sidebarStartupToggle.Checked = startup;
            }
            _updatingStartup = false;
        }

        /// <summary>
        /// Applies a user click on the startup toggle, with a message shown on enable. Changes made
        /// by code are filtered out by _updatingStartup.
        /// </summary>
        private void StartupToggle_CheckedChanged(object sender, EventArgs e)
        {
            if (_updatingStartup)
            {
                return;
            }
            ToggleSwitch toggle = sender as ToggleSwitch;
            if (toggle == null)
            {
                return;
            }
            ApplyStartup(toggle.Checked, true);
        }

        /// <summary>
        /// Saves the auto-scan flag to settings at once, then syncs the sidebar toggle and tray
        /// item. The guard keeps the toggle's handler from calling this method again.
        /// </summary>
        private void ApplyAutoScan(bool enabled)
        {
            _autoScanEnabled = enabled;
            AppSettings.AutoScanOnInsert = enabled;
            AppSettings.Save();

            _updatingAutoScan = true;
            if (_autoScanToggle != null)
            {
                _autoScanToggle.Checked = enabled;
            }
            _updatingAutoScan = false;

            if (_trayAutoScanItem != null)
            {
                _trayAutoScanItem.Checked = enabled;
            }
        }

        /// <summary>
        /// Registers or removes launch at logon, then sets the toggle to match. On failure the
        /// toggle is set back to the opposite of the requested state and the error is shown.
        /// </summary>
        private void ApplyStartup(bool enabled, bool showMessage)
        {
            string error;
            bool ok = StartupManager.SetEnabled(enabled, out error);
            if (!ok)
            {
                // Reverting under the guard moves the toggle back without starting another
                // SetEnabled call, which would otherwise loop.
                _updatingStartup = true;
                if (_sidebarStartupToggle != null)
                {
                    _sidebarStartupToggle.Checked = !enabled;
                }
                _updatingStartup = false;
                MessageBox.Show(this, error, "开机启动", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            _updatingStartup = true;
            if (_sidebarStartupToggle != null)
            {
                _sidebarStartupToggle.Checked = enabled;
            }
            _updatingStartup = false;

            if (enabled && showMessage)
            {
                MessageBox.Show(this, "已添加开机启动。\r\n\r\n登录 Windows 后，本工具会自动启动并缩到右下角通知区域。\r\n可随时在左侧「开机启动」开关关闭。", "开机启动", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Runs SelfTest on the shared database under a wait cursor and shows its text. A result
        /// that starts with the pass phrase gets an information icon, anything else a warning.
        /// </summary>
        private void RunSelfTest()
        {
            Cursor prev = Cursor;
            Cursor = Cursors.WaitCursor;
            string result;
            try
            {
                result = SelfTest.Run(_database);
            }
            finally
            {
                Cursor = prev;
            }
            MessageBox.Show(this, result, "引擎自检", MessageBoxButtons.OK, result.StartsWith("自检通过", StringComparison.Ordinal) ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }

        /// <summary>
        /// The badge is checked for null because drive refreshes and page refreshes can run before
        /// the scan page has built it.
        /// </summary>
        private void SetStatus(BadgeTone tone, string text)
        {
            if (_statusBadge != null)
            {
                _statusBadge.SetState(tone, text);
            }
        }

        /// <summary>
        /// Decides whether a close really exits. Exits started by RequestExit, Windows shutdown,
        /// Task Manager or Application.Exit are allowed. Any other close is cancelled and becomes a
        /// hide to the tray.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (_allowExit)
            {
                return;
            }
            // Setting _allowExit here also makes any later HideToTray or ShowFromTray call do
            // nothing while the form is closing.
            if (e.CloseReason == CloseReason.WindowsShutDown || e.CloseReason == CloseReason.TaskManagerClosing || e.CloseReason == CloseReason.ApplicationExitCall)
            {
                _allowExit = true;
                return;
            }
            // The hide is posted with BeginInvoke so that it runs after the FormClosing handling
            // has returned, not in the middle of the close sequence.
            e.Cancel = true;
            BeginInvoke((Action)HideToTray);
        }

        /// <summary>
        /// Shortcuts: F5 refreshes drives with announce on, Ctrl+O opens the folder picker, Escape
        /// hides to the tray, and F1 opens the about page.
        /// </summary>
        private void MainForm_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F5)
            {
                e.Handled = true;
                RefreshDrives(true);
                return;
            }
            if (e.Control && e.KeyCode == Keys.O)
            {
                e.Handled = true;
                ChooseFolder();
                return;
            }
            if (e.KeyCode == Keys.Escape)
            {
                e.Handled = true;
                HideToTray();
            }
            else if (e.KeyCode == Keys.F1)
            {
                e.Handled = true;
                ShowPage(4);
            }
        }

        /// <summary>
        /// Disposes the timers, the tooltip, the tray icon and menu, and closes any auto-scan
        /// window. The tray icon and menu are set to null, because RequestExit may already have
        /// disposed the icon.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_uiTimer != null)
                {
                    _uiTimer.Dispose();
                }
                if (_deviceTimer != null)
                {
                    _deviceTimer.Dispose();
                }
                if (_toolTip != null)
                {
                    _toolTip.Dispose();
                }
                if (_trayIcon != null)
                {
                    _trayIcon.Visible = false;
                    _trayIcon.Dispose();
                    _trayIcon = null;
                }
                if (_trayMenu != null)
                {
                    _trayMenu.Dispose();
                    _trayMenu = null;
                }
                if (_autoScanWindow != null)
                {
                    _autoScanWindow.CloseForExit();
                    _autoScanWindow = null;
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Compares two paths after GetFullPath, with one trailing separator removed and case
        /// ignored. For example, "E:\Data\" equals "e:\data", and "E:\" matches "E:\" because both
        /// are trimmed to "E:". Empty or invalid paths never match.
        /// </summary>
        private static bool SamePath(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
            {
                return false;
            }
            try
            {
                string fa = System.IO.Path.GetFullPath(a).TrimEnd(System.IO.Path.DirectorySeparatorChar);
                string fb = System.IO.Path.GetFullPath(b).TrimEnd(System.IO.Path.DirectorySeparatorChar);
                return string.Equals(fa, fb, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }
    }
}
