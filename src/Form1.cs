/*
 * Builds and lays out the launcher's front page. The constructor first finds the client and root
 * folders, the gateway host and the language. It then builds the skinned chrome: background, logo,
 * login and password fields and the fixed buttons. After that it loads the progress and content
 * panels and applies a layout read from a JSON profile, which moves buttons, sets links and mounts
 * extra widget buttons. A two-second timer refreshes status and repaints the server-status and
 * files tabs. The login name is written to a Profiles text file each time its field loses focus.
 * _root must be known before any Profiles path is built.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace WindowsFormsApplication31
{
    public partial class Form1 : Form
    {
        public const string LauncherVersion = "4.5.85";

        /// <summary>
        /// Fallback gateway address, used as the starting _host and returned by ResolveHost when
        /// neither IP file gives a usable address.
        /// </summary>
        private const string DefaultGatewayHost = "203.0.113.10";
        private const int AccountPort = 9340;
        private const int FrontEndPort = 9322;
        /// <summary>
        /// Port used to build the default news feed URL in ApplyUi when the layout gives no
        /// NewsUrl.
        /// </summary>
        private const int PortalPort = 8888;

        private Rectangle _copyrightFrame = DefaultCopyrightFrame;
        private Rectangle _langFrame = DefaultLangFrame;

        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        /// <summary>
        /// Win32 ShowWindow command value that hides a window.
        /// </summary>
        private const int SwHide = 0;

        [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);
        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("iphlpapi.dll")] private static extern int GetBestInterface(uint destAddr, out uint ifIndex);
        [DllImport("iphlpapi.dll")] private static extern int GetIpForwardTable(IntPtr table, ref int size, bool order);

        /// <summary>
        /// Horizontal offset from the auth frame's left edge to where both input skins start.
        /// </summary>
        private const int AuthLabelCol = 62;
        /// <summary>
        /// Input size used by LayoutAuthFields only when no input skin image is available; a loaded
        /// skin's own size wins.
        /// </summary>
        private const int AuthInputW = 148;
        private const int AuthInputH = 23;

        private const long LogMaxBytes = 512 * 1024;
        private const int LogRotateKeep = 2;
        private const int PbInsetL = 11;
        private const int PbInsetT = 10;
        private const int PbFillW = 354;
        private const int PbFillH = 12;
        private const int PbSmallInsetL = 10;
        private const int PbSmallInsetT = 9;
        private const int PbSmallH = 7;
        private const int DefaultBlockSize = 4 * 1024 * 1024;
        private const long BlocksMinBytes = 32L * 1024 * 1024;
        private const int RangeParallelism = 8;
        private const int FileParallelism = 3;
        private const int HttpConnectionLimit = 24;
        private const long MinPackBinBytes = 1024L * 1024;
        private const long MinMapsMainMenuBytes = 8192;
        private const int MinMapsBinCount = 50;

        private readonly string _bin, _root;
        private readonly System.Windows.Forms.Timer _statusTimer;
        private readonly TextBox _loginBox = new TextBox(), _passBox = new TextBox();
        private readonly PictureBox _loginBg = new PictureBox(), _passBg = new PictureBox();
        private readonly PictureBox _logo = new PictureBox();
        private bool _authVisible;
        private string _host = DefaultGatewayHost, _lang = "rus", _hint = "Проверка сервера…";
        private float _progress01;
        private string _dlText = "";
        private string _news = "";
        private string _forumLink = "", _registerLink = "#register", _accountLink = "#crystals";
        private string _newsUrl = "";
        private string _patchnotesUrl = "";
        private string _licenseUrl = "";
        private string _serverStatusUrl = "";
        private int _gameW = 1280, _gameH = 720;
        /// <summary>
        /// Starting progress bar rectangle; ApplyUi replaces it with the layout's Bar when that has
        /// a positive width, normalized either way.
        /// </summary>
        private Rectangle _barRect = new Rectangle(185, 510, 376, 12);
        private Rectangle _newsFrame = DefaultNewsFrame;
        private Rectangle _authFrame = DefaultAuth;
        private bool _maintenanceUi, _maintenanceFeed, _maintenance;
        private bool _newsLocked, _hideNews, _hideAuth;
        private LauncherUi _ui = LauncherUi.Defaults();
        private readonly List<Button> _extraButtons = new List<Button>();
        private bool _auth, _frontEnd, _portal, _files, _hooks, _gameRunning, _canPlay, _playing;
        private string _filesDetail = "";
        private volatile bool _integrityOk, _checking, _statusReady, _everServerOk;
        private int _statusProbeCount;
        private int _statusRefreshQueued;
        private volatile bool _updatePending, _updating, _repairRunning;
        private int _statusBusy;
        private bool _dragging;
        private int _dragX, _dragY;
        private CancellationTokenSource _updateCts;

        private ContentTab _contentTab = ContentTab.News;
        private string _activeTabKey = "news";
        private string _ripStatus = "";
        private Image _pbFrame, _pbFill, _pbFillStop, _pbSmall, _pbSmallStop;
        private float _progressFile01 = -1f;

        // Content panels
        private Panel _newsHost;
        private PictureBox _newsOnlineBg;
        private PictureBox _newsBannerImage;
        private Panel _newsBannerTextHost;
        private Label _newsBannerTitle, _newsBannerBody, _newsListHeader;
        private readonly List<LinkLabel> _newsLinks = new List<LinkLabel>();
        private readonly List<Label> _newsDates = new List<Label>();
        private Image _imgOfflineBanner, _imgShardEmblem, _imgOnlineBg;
        private int _newsListTop, _newsListW;
        private bool _newsOffline = true;
        private bool _newsFetchBusy;
        private string _newsFeedFingerprint = "";
        private List<NewsItem> _newsItems = new List<NewsItem>();
        private string _newsBannerHeading = "";
        private string _newsBannerText = "";

        private Panel _ripHost;
        private PictureBox _ripOuterBg, _ripListBg;
        private Label _ripTitle, _ripHeadName, _ripHeadSize, _ripHeadState, _ripFooterCountLabel;
        private Label _ripFooterCountValue, _ripFooterSizeLabel, _ripFooterSizeValue;
        private Panel _ripBody;
        private Button _ripCancelBtn;
        private Image _imgRipOuter, _imgRipList, _imgRipTd;
        private readonly List<RipRow> _ripRows = new List<RipRow>();
        private readonly object _ripLock = new object();
        private int _ripUiTick;
        private Panel _prefsHost;
        private PictureBox _prefsOuterBg, _prefsBg;
        private Panel _prefsScroll, _prefsContent, _prefsButtons;
        private PrefsVScroll _prefsVBar;
        private int _prefsContentH;
        private Label _prefsHeader;
        private Label _prefsGfxTitle, _prefsFullscreenLbl, _prefsScreenLbl, _prefsQualityLbl;
        private PrefsCheck _prefsFullscreen;
        private PrefsSelect _prefsScreen, _prefsQuality;
        private Label _prefsSoundTitle, _prefsMuteLbl;
        private PrefsCheck _prefsMute;
        private Label _prefsGameTitle, _prefsMouseLbl;
        private PrefsCheck _prefsMouseMove;
        private Label _prefsLauncherTitle, _prefsSaveSizeLbl, _prefsFutureLbl, _prefsActiveLimitLbl, _prefsRunLimitLbl;
        private PrefsSelect _prefsSaveSize;
        private PrefsCheck _prefsFutureUpdates;
        private PrefsSelect _prefsActiveLimit, _prefsRunLimit;
        private Button _prefsApply, _prefsCancel, _prefsReset, _prefsReinstall;
        private readonly List<ResolutionOpt> _screenOpts = new List<ResolutionOpt>();
        private PrefsSnap _prefsLoaded, _prefsDefaults;
        private PrefsSelect _prefsOpenSelect;

        private Panel _srvHost;
        private PictureBox _srvOuterBg, _srvListBg;
        private Label _srvTitle, _srvHeadName, _srvHeadLoad, _srvHeadState;
        private Panel _srvBody;
        private Image _imgSrvOuter, _imgSrvList;
        private readonly List<ShardRow> _srvRows = new List<ShardRow>();
        private readonly object _srvLock = new object();
        private int _srvProbeBusy, _srvFeedBusy;
        private long _srvLastFeedUtc;

        private IContainer components;
        private Button closeButton;
        private Button minimizeButton;
        private Button playButton;
        private Button forumButton;
        private Button registerButton;
        private Button accountButton;
        private Button updateButton;

        private int _dlUiTick;

        private static IPAddress _bindIp;

        public Form1()
        {
            InitializeComponent();
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            UpdateStyles();

            // Must run first: _root feeds every Profiles path, including the IP files read by
            // ResolveHost and the saved login.
            ResolveClient(out _bin, out _root);
            FormSkins.FormsRoot = Path.Combine(_root, "Profiles", "forms");
            // The host is needed before EnsureAccountCfg and before ApplyUi builds the default
            // news URL from it.
            _host = ResolveHost();
            _lang = LoadLang();
            EnsureAccountCfg(_host);

            BuildOfficialChrome();
            LoadProgressSkins();
            EnsureContentChrome();
            // Runs after the chrome exists because ApplyUi repositions, hides and clips the
            // controls created above.
            ApplyUi(LoadRuntimeUi());
            FormClosed += (s, e) => { DisposeProgressSkins(); DisposeNewsPanel(); DisposeRipFilesPanel(); DisposeServerStatusPanel(); };
            SetActiveTab(ContentTab.News);

            // A Windows Forms timer ticks on the UI thread, so the handler can touch controls and
            // call Invalidate directly.
            _statusTimer = new System.Windows.Forms.Timer { Interval = 2000 };
            _statusTimer.Tick += (s, e) =>
            {
                RefreshStatus();
                if (_contentTab == ContentTab.ServerStatus)
                {
                    RequestServerStatusRefresh(false);
                }
                if (_contentTab == ContentTab.ServerStatus || _contentTab == ContentTab.RipFiles) Invalidate();
            };
            _statusTimer.Start();
            HookClientUpdate();
            // Runs one refresh right away so the first status does not wait two seconds for the
            // first tick.
            RefreshStatus();
        }

        private void BuildOfficialChrome()
        {
            Text = "Allods Embershard";
            BackgroundImageLayout = ImageLayout.None;
            // A skin load failure is swallowed and the form keeps its default background.
            try
            {
                Image bg = Skin("bg");
                if (bg != null)
                {
                    BackgroundImage = bg;
                }
            }
            catch
            {
            }

            _logo.SetBounds(LogoRect.X, LogoRect.Y, LogoRect.Width, LogoRect.Height);
            _logo.BackColor = Color.Transparent;
            _logo.SizeMode = PictureBoxSizeMode.Zoom;
            try
            {
                // Falls back to the alternate logo skin when the main one is missing.
                _logo.Image = Skin("logo") ?? Skin("logo_ie5");
            }
            catch { }
            Controls.Add(_logo);
            // Keeps the logo behind the buttons and fields added later.
            _logo.SendToBack();

            BuildAuthChrome();
            // The saved name is restored before the Leave handler is attached. It is then re-saved
            // every time the field loses focus.
            _loginBox.Text = LoadSavedLogin();
            _loginBox.Leave += (s, e) => SaveLogin();
            LayoutAuthFields();
            // Hides the auth fields until a status refresh decides the server is reachable.
            ApplyAuthVisibility(false);

            registerButton.BackgroundImage = Skin("registration");
            accountButton.BackgroundImage = Skin("account");
            forumButton.BackgroundImage = Skin("forum");
            // Close and minimize prefer their "noactive" state image and fall back to the plain
            // skin.
            closeButton.BackgroundImage = Skin("close", "noactive") ?? Skin("close");
            minimizeButton.BackgroundImage = Skin("down", "noactive") ?? Skin("down");
            playButton.BackgroundImage = Skin("play");
            updateButton.Visible = false;

            // These sizes hold only until ApplyUi runs in the constructor, which resets the bounds
            // of the play, forum, registration and account buttons from the layout.
            playButton.Size = new Size(89, 88);
            playButton.BackgroundImageLayout = ImageLayout.Center;
            foreach (Button b in new[] { forumButton, registerButton, accountButton })
            {
                b.BackgroundImageLayout = ImageLayout.Center;
                b.Size = new Size(105, 30);
            }

            ToolTip tip = new ToolTip();
            tip.SetToolTip(playButton, "Играть / Обновить (молоток = полная проверка)");
        }

        private static Image Skin(string kind, string state = null)
        {
            return FormSkins.Load(kind, state);
        }

        private void BuildAuthChrome()
        {
            // Both background boxes share the one Image instance; when the skin is missing they
            // stay empty and LayoutAuthFields uses the fixed input size.
            Image inputSkin = Skin("input_a");
            foreach (PictureBox picture in new[] { _loginBg, _passBg })
            {
                picture.SizeMode = PictureBoxSizeMode.Normal;
                picture.BackColor = Color.Transparent;
                picture.BorderStyle = BorderStyle.None;
                if (inputSkin != null) picture.Image = inputSkin;
                Controls.Add(picture);
            }

            StyleAuthBox(_loginBox, false);
            StyleAuthBox(_passBox, true);
            // The text boxes are added after their backgrounds; LayoutAuthFields still brings them
            // to the front explicitly.
            Controls.Add(_loginBox);
            Controls.Add(_passBox);
        }

        private static void StyleAuthBox(TextBox box, bool password)
        {
            box.BorderStyle = BorderStyle.None;
            box.BackColor = AuthFieldBack;
            box.ForeColor = AuthTextColor;
            // Each box gets its own Font instance; input is capped at 64 characters.
            box.Font = new Font("Tahoma", 9f, FontStyle.Bold);
            box.MaxLength = 64;
            if (password) box.UseSystemPasswordChar = true;
        }

        private void LayoutAuthFields()
        {
            // A zero-width frame counts as unset, so the default auth rectangle is used.
            Rectangle f = _authFrame.Width > 0 ? _authFrame : DefaultAuth;
            int inputW = AuthInputW, inputH = AuthInputH;
            Image skin = _loginBg.Image ?? Skin("input_a");
            if (skin != null)
            {
                inputW = skin.Width;
                inputH = skin.Height;
            }
            // Example with frame at (100,200), no skin: inputs 148x23, login skin at (162,204),
            // password skin at 204+23+6=233.
            int inputX = f.X + AuthLabelCol;
            int boxTop = f.Y + 4;
            int passTop = f.Y + 4 + inputH + 6;
            _loginBg.SetBounds(inputX, boxTop, inputW, inputH);
            _passBg.SetBounds(inputX, passTop, inputW, inputH);
            // Nudge text fields to sit inside the input skin's recess.
            const int padL = 7, padT = 5, padR = 5, padB = 4;
            // Continuing the example: text width max(40,148-12)=136 and height max(12,23-9)=14, so
            // the login box sits at (169,209,136,14).
            int tw = Math.Max(40, inputW - padL - padR);
            int th = Math.Max(12, inputH - padT - padB);
            _loginBox.SetBounds(inputX + padL, boxTop + padT, tw, th);
            _passBox.SetBounds(inputX + padL, passTop + padT, tw, th);
            _loginBox.BringToFront();
            _passBox.BringToFront();
        }

        private void ApplyAuthVisibility(bool serverOk)
        {
            // The fields show only when the layout does not hide auth, the caller reports the
            // server as fine, and no update or integrity check is running. _authVisible records
            // the result for other code.
            bool show = !_hideAuth && serverOk && !_updating && !_checking;
            _authVisible = show;
            _loginBg.Visible = show;
            _passBg.Visible = show;
            _loginBox.Visible = show;
            _passBox.Visible = show;
        }

        private string LoginPath()
        {
            return Path.Combine(_root, "Profiles", "launcher_login.txt");
        }

        private string LoadSavedLogin()
        {
            try
            {
                string p = LoginPath();
                if (File.Exists(p))
                    return (File.ReadAllText(p, Encoding.UTF8) ?? "").Trim();
            }
            catch { }
            // A missing file or any read error yields an empty login rather than an exception.
            return "";
        }

        /// <summary>
        /// Creates the Profiles folder on demand; write errors are ignored so a failed save never
        /// disrupts focus changes.
        /// </summary>
        private void SaveLogin()
        {
            try
            {
                Directory.CreateDirectory(Path.Combine(_root, "Profiles"));
                File.WriteAllText(LoginPath(), (_loginBox.Text ?? "").Trim() + "\r\n", Encoding.UTF8);
            }
            catch { }
        }

        private static void ResolveClient(out string bin, out string root)
        {
            // Trimming the trailing separator makes Directory.GetParent return the real parent
            // instead of the same folder.
            bin = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
            // Case one: the launcher sits beside the game executable, so root is its parent, e.g.
            // C:\Game\bin gives root C:\Game.
            if (File.Exists(Path.Combine(bin, "AOgame.exe")))
            {
                root = Directory.GetParent(bin).FullName;
                return;
            }
            // Case two: each ancestor folder is checked for one of two client folder names with a
            // bin subfolder holding the executable. The nearest ancestor wins, and within one
            // ancestor the first name wins.
            for (DirectoryInfo d = new DirectoryInfo(bin); d != null; d = d.Parent)
            {
                foreach (string name in new[] { "ProdAllods", "AllodsME_LiveClient" })
                {
                    string cand = Path.Combine(d.FullName, name, "bin");
                    if (File.Exists(Path.Combine(cand, "AOgame.exe")))
                    {
                        bin = cand;
                        root = Directory.GetParent(bin).FullName;
                        return;
                    }
                }
            }
            // No client found: bin stays the launcher folder and root is its parent.
            root = Directory.GetParent(bin).FullName;
        }

        private static string ReadIpFile(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                string ip = File.ReadAllText(path).Trim();
                // Accepts only four dot-separated groups of one to three digits, and rejects
                // loopback addresses; anything else gives null.
                if (Regex.IsMatch(ip, @"^\d{1,3}(\.\d{1,3}){3}$") && !IsLoopback(ip)) return ip;
            }
            catch { }
            return null;
        }

        private string ResolveHost()
        {
            // Priority order: Profiles\gateway.ip, then runtime\public-ip.txt in the folder beside
            // root, then the built-in default.
            string local = ReadIpFile(Path.Combine(_root, "Profiles", "gateway.ip"));
            if (local != null) return local;
            // GetFullPath collapses the ".." so the file is read from root's parent folder.
            string rt = ReadIpFile(Path.GetFullPath(Path.Combine(_root, "..", "runtime", "public-ip.txt")));
            if (rt != null) return rt;
            return DefaultGatewayHost;
        }

        private string UiPath()
        {
            return Path.Combine(_root, "Profiles", "launcher.ui.json");
        }

        private string GreenUiPath()
        {
            return Path.Combine(_root, "Profiles", "green_launcher.ui.json");
        }

        private LauncherUi LoadRuntimeUi()
        {
            string green = GreenUiPath();
            // The green layout file takes precedence whenever it exists; otherwise
            // launcher.ui.json is loaded.
            if (File.Exists(green))
                return LauncherUi.Load(green);
            return LauncherUi.Load(UiPath());
        }

        private void ApplyUi(LauncherUi ui)
        {
            // A null layout falls back to the built-in defaults so the rest of the method can
            // dereference it.
            if (ui == null) ui = LauncherUi.Defaults();

            if (!string.IsNullOrEmpty(ui.Title)) Text = ui.Title;
            _forumLink = ui.Forum ?? "";
            // Empty register or account links fall back to "#register" and "#crystals" anchors.
            _registerLink = string.IsNullOrEmpty(ui.Register) ? "#register" : ui.Register;
            _accountLink = string.IsNullOrEmpty(ui.Account) ? "#crystals" : ui.Account;
            _newsUrl = string.IsNullOrWhiteSpace(ui.NewsUrl)
                ? "http://" + _host + ":" + PortalPort + "/launcher/news.json"
                : ui.NewsUrl.Trim();
            _patchnotesUrl = ui.PatchnotesUrl ?? "";
            _licenseUrl = ui.LicenseUrl ?? "";
            _serverStatusUrl = ui.ServerStatusUrl ?? "";

            // Any non-empty language other than "eng" maps to "rus"; an empty one keeps the
            // current language.
            if (!string.IsNullOrEmpty(ui.Lang))
                _lang = ui.Lang == "eng" ? "eng" : "rus";

            // The logo is moved only when the layout supplies a positive width; otherwise it keeps
            // its bounds.
            if (ui.Logo.Width > 0)
                _logo.SetBounds(ui.Logo.X, ui.Logo.Y, ui.Logo.Width, ui.Logo.Height);

            _logo.Visible = !ui.Hides("logo");
            // Each frame falls back to its default when the layout leaves its width at zero.
            _authFrame = ui.Auth.Width > 0 ? ui.Auth : DefaultAuth;
            _newsFrame = ui.NewsFrame.Width > 0 ? ui.NewsFrame : DefaultNewsFrame;
            _copyrightFrame = ui.CopyrightFrame.Width > 0 ? ui.CopyrightFrame : DefaultCopyrightFrame;
            _langFrame = ui.LangFrame.Width > 0 ? ui.LangFrame : DefaultLangFrame;
            _hideAuth = ui.Hides("auth");
            _hideNews = ui.Hides("news");
            LayoutAuthFields();
            // Auth fields are shown only when auth and front-end checks have passed and no
            // maintenance is active, subject to the rules in ApplyAuthVisibility.
            ApplyAuthVisibility(_auth && _frontEnd && !_maintenance);

            // Game size values below 640x480 are ignored and the previous size kept.
            if (ui.GameW >= 640) _gameW = ui.GameW;
            if (ui.GameH >= 480) _gameH = ui.GameH;

            // Fixed buttons are placed unconditionally from the layout rectangles, overriding the
            // sizes set in BuildOfficialChrome.
            playButton.SetBounds(ui.Play.X, ui.Play.Y, ui.Play.Width, ui.Play.Height);
            updateButton.SetBounds(ui.Update.X, ui.Update.Y, ui.Update.Width, ui.Update.Height);
            forumButton.SetBounds(ui.ForumBtn.X, ui.ForumBtn.Y, ui.ForumBtn.Width, ui.ForumBtn.Height);
            registerButton.SetBounds(ui.RegisterBtn.X, ui.RegisterBtn.Y, ui.RegisterBtn.Width, ui.RegisterBtn.Height);
            accountButton.SetBounds(ui.AccountBtn.X, ui.AccountBtn.Y, ui.AccountBtn.Width, ui.AccountBtn.Height);
            closeButton.SetBounds(ui.CloseBtn.X, ui.CloseBtn.Y, ui.CloseBtn.Width, ui.CloseBtn.Height);
            minimizeButton.SetBounds(ui.MinBtn.X, ui.MinBtn.Y, ui.MinBtn.Width, ui.MinBtn.Height);

            playButton.Visible = !ui.Hides("play");
            updateButton.Visible = !ui.Hides("update");
            forumButton.Visible = !ui.Hides("forum");
            registerButton.Visible = !ui.Hides("registration");
            accountButton.Visible = !ui.Hides("account");

            closeButton.Visible = !ui.Hides("close");
            minimizeButton.Visible = !ui.Hides("down");
            ClipRound(playButton);
            // Only the play button is clipped round; the update button's region is cleared so it
            // stays rectangular.
            updateButton.Region = null;
            // While an update runs the update button shows its disabled image.
            try { updateButton.BackgroundImage = _updating ? Skin("ok", "disabled") : Skin("ok"); }
            catch { }

            _barRect = NormalizeBarRect(ui.Bar.Width > 0 ? ui.Bar : _barRect);
            // _ui is stored before ApplyNewsLine, which reads the news text from _ui rather than
            // from the parameter.
            _ui = ui;
            _maintenanceUi = ui.Maintenance;
            // Called after _maintenanceUi is set so the combined maintenance flag sees the new
            // layout value.
            SyncMaintenanceFlag();
            ApplyNewsLine();
            LayoutPrefsPanel();
            LayoutNewsPanel();
            // The server-status panel is laid out only once it has been created.
            if (_srvHost != null) LayoutServerStatusPanel();
            MountWidgets(ui);
            // Reapplies the current tab so newly mounted widget buttons show the right active
            // state.
            SetActiveTab(_contentTab);
            Invalidate();
        }

        private void ApplyNewsLine()
        {
            // English news is used only when the language is "eng" and an English text exists;
            // otherwise the default text is used.
            string fromUi = _lang == "eng" && !string.IsNullOrEmpty(_ui.NewsEng)
                ? _ui.NewsEng : _ui.News;
            // Empty layout news leaves _news and the lock untouched.
            if (string.IsNullOrEmpty(fromUi)) return;
            // CRLF and lone CR are both normalized to LF. Setting _newsLocked marks the text as
            // coming from the layout.
            _news = fromUi.Replace("\r\n", "\n").Replace('\r', '\n').Trim();
            _newsLocked = true;
        }

        private void MountWidgets(LauncherUi ui)
        {
            // Previous widget buttons are removed and disposed first, so calling ApplyUi again
            // does not stack duplicates.
            foreach (Button b in _extraButtons)
            {
                Controls.Remove(b);
                b.Dispose();
            }
            _extraButtons.Clear();

            if (ui == null || ui.Widgets == null) return;

            // Widget skins are looked up under Profiles\forms.
            string cacheRoot = Path.Combine(_root, "Profiles", "forms");
            // One tooltip component is shared by all widgets of this mount.
            ToolTip tips = new ToolTip();
            foreach (LauncherUi.LauncherWidget w in ui.Widgets)
            {
                // Every image TakeSkin records here is disposed together with the button.
                List<Image> owned = new List<Image>();
                Image normal = TakeSkin(w, "", cacheRoot, owned);
                // Fallback chain: hover uses normal, down uses hover. Active has no fallback and
                // is chosen only when present.
                Image hover = TakeSkin(w, "hover", cacheRoot, owned) ?? normal;
                Image down = TakeSkin(w, "down", cacheRoot, owned) ?? hover;
                Image active = TakeSkin(w, "active", cacheRoot, owned);
                string action = ResolveWidgetAction(w);
                WidgetVisual vis = new WidgetVisual
                {
                    Widget = w, Normal = normal, Hover = hover, Down = down,
                    Active = active, TabKey = WidgetTabKey(action),
                };
                // The tab match is case-insensitive, so "News" and "news" mark the same tab
                // active.
                bool isActiveTab = !string.IsNullOrEmpty(vis.TabKey)
                    && string.Equals(vis.TabKey, _activeTabKey, StringComparison.OrdinalIgnoreCase);

                Button btn = new Button();
                btn.FlatStyle = FlatStyle.Flat;
                btn.BackColor = Color.Transparent;
                btn.BackgroundImageLayout = ImageLayout.Stretch;
                btn.BackgroundImage = !isActiveTab ? normal : (active ?? normal);
                btn.TabStop = false;
                btn.Tag = vis;
                btn.FlatAppearance.BorderSize = 0;
                btn.FlatAppearance.MouseDownBackColor = Color.Transparent;
                btn.FlatAppearance.MouseOverBackColor = Color.Transparent;
                btn.SetBounds(w.X, w.Y, w.W, w.H);
                // Without a normal skin the button shows its file name, or its kind when no file
                // is set.
                if (normal == null) btn.Text = string.IsNullOrEmpty(w.File) ? w.Kind : w.File;
                // square toolbar circles only (not tab header strips)
                if (Math.Abs(w.W - w.H) <= 4 && w.W >= 70) ClipRound(btn);

                btn.MouseEnter += (s, e) => { if (hover != null) btn.BackgroundImage = hover; };
                btn.MouseLeave += (s, e) =>
                {
                    // Active state is recomputed when the mouse leaves, since the active tab may
                    // have changed after mounting.
                    bool isActive = !string.IsNullOrEmpty(vis.TabKey)
                        && string.Equals(vis.TabKey, _activeTabKey, StringComparison.OrdinalIgnoreCase);
                    Image restore = !isActive ? vis.Normal : (vis.Active ?? vis.Normal);
                    if (restore != null) btn.BackgroundImage = restore;
                };
                btn.MouseDown += (s, e) => { if (down != null) btn.BackgroundImage = down; };
                btn.MouseUp += (s, e) => { if (hover != null) btn.BackgroundImage = hover; };
                btn.Click += (s, e) => RunWidget(w);
                btn.Disposed += (s, e) => { foreach (Image img in owned) img.Dispose(); };

                string tip = ToolbarTip(action);
                if (!string.IsNullOrEmpty(tip)) tips.SetToolTip(btn, tip);
                Controls.Add(btn);
                btn.BringToFront();
                _extraButtons.Add(btn);
            }
        }
    }
}
