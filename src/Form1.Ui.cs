/*
 * The layout profile and the widget toolbar of the launcher window. LauncherUi holds what a layout
 * JSON file (Profiles\launcher.ui.json) may set: links, texts, frame and button rectangles, hidden
 * parts and toolbar widgets. A missing file, or a key the file leaves out, keeps the built-in
 * default, so a fresh install has a full layout. Each widget runs one action: a tab, the language
 * toggle, a portal link, play, close or minimize.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace WindowsFormsApplication31
{
    public partial class Form1 : Form
    {
        private sealed class LauncherUi
        {
            public string Title = "", Forum = "", Register = "", Account = "", NewsUrl = "", PatchnotesUrl = "";
            public string LicenseUrl = "", ServerStatusUrl = "", Lang = "", News = "", NewsEng = "", Copyright = "";
            public Rectangle Logo, Auth, NewsFrame, CopyrightFrame, LangFrame, Play, Update, ForumBtn, RegisterBtn;
            public Rectangle AccountBtn, CloseBtn, MinBtn, Bar;
            public bool Maintenance;
            public int GameW = 1280, GameH = 720;
            public List<LauncherWidget> Widgets = new List<LauncherWidget>();
            private readonly HashSet<string> _hidden = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            public sealed class LauncherWidget
            {
                public int X, Y, W, H;
                public string File, Kind;
            }

            public bool Hides(string key)
            {
                return _hidden.Contains(key ?? "");
            }

            /// <summary>
            /// The built-in layout: the fixed buttons around the news frame and a toolbar of tab
            /// widgets above it, which show their kind as text until a skin file is given.
            /// </summary>
            public static LauncherUi Defaults()
            {
                LauncherUi ui = new LauncherUi
                {
                    Logo = LogoRect, Auth = DefaultAuth, NewsFrame = DefaultNewsFrame,
                    CopyrightFrame = DefaultCopyrightFrame, LangFrame = DefaultLangFrame,
                    Play = new Rectangle(600, 470, 89, 88), Update = new Rectangle(440, 556, 105, 30),
                    ForumBtn = new Rectangle(16, 470, 105, 30), RegisterBtn = new Rectangle(16, 504, 105, 30),
                    AccountBtn = new Rectangle(16, 538, 105, 30), CloseBtn = new Rectangle(722, 6, 20, 20),
                    MinBtn = new Rectangle(698, 6, 20, 20), Bar = new Rectangle(185, 510, 376, 12)
                };
                string[] kinds = { "news", "serverstatus", "repair", "prefs", "lang" };
                for (int i = 0; i < kinds.Length; i++)
                    ui.Widgets.Add(new LauncherWidget { X = 240 + i * 100, Y = 66, W = 96, H = 28, File = "", Kind = kinds[i] });
                return ui;
            }

            /// <summary>
            /// Reads the layout file over the defaults: a string key given a non-empty value, a
            /// rectangle given as [x, y, w, h], "hide" as a list of part names and "widgets" as a
            /// list of {x, y, w, h, file, kind} objects, which replaces the default toolbar.
            /// </summary>
            public static LauncherUi Load(string path)
            {
                LauncherUi ui = Defaults();
                if (!System.IO.File.Exists(path)) return ui;
                string json = System.IO.File.ReadAllText(path, Encoding.UTF8);
                Func<string, string, string> str = (key, cur) => { string v = JsonStr(json, key); return v.Length > 0 ? v : cur; };
                ui.Title = str("title", ui.Title);
                ui.Forum = str("forum", ui.Forum);
                ui.Register = str("register", ui.Register);
                ui.Account = str("account", ui.Account);
                ui.NewsUrl = str("newsUrl", ui.NewsUrl);
                ui.PatchnotesUrl = str("patchnotesUrl", ui.PatchnotesUrl);
                ui.LicenseUrl = str("licenseUrl", ui.LicenseUrl);
                ui.ServerStatusUrl = str("serverStatusUrl", ui.ServerStatusUrl);
                ui.Lang = str("lang", ui.Lang);
                ui.News = str("news", ui.News);
                ui.NewsEng = str("newsEng", ui.NewsEng);
                ui.Copyright = str("copyright", ui.Copyright);
                ui.Logo = JsonRect(json, "logo", ui.Logo);
                ui.Auth = JsonRect(json, "auth", ui.Auth);
                ui.NewsFrame = JsonRect(json, "newsFrame", ui.NewsFrame);
                ui.CopyrightFrame = JsonRect(json, "copyrightFrame", ui.CopyrightFrame);
                ui.LangFrame = JsonRect(json, "langFrame", ui.LangFrame);
                ui.Play = JsonRect(json, "play", ui.Play);
                ui.Update = JsonRect(json, "update", ui.Update);
                ui.ForumBtn = JsonRect(json, "forumBtn", ui.ForumBtn);
                ui.RegisterBtn = JsonRect(json, "registerBtn", ui.RegisterBtn);
                ui.AccountBtn = JsonRect(json, "accountBtn", ui.AccountBtn);
                ui.CloseBtn = JsonRect(json, "closeBtn", ui.CloseBtn);
                ui.MinBtn = JsonRect(json, "minBtn", ui.MinBtn);
                ui.Bar = JsonRect(json, "bar", ui.Bar);
                ui.Maintenance = JsonTruthy(json, "maintenance");
                ui.GameW = SrvJsonInt(json, "gameW", ui.GameW);
                ui.GameH = SrvJsonInt(json, "gameH", ui.GameH);
                Match hide = Regex.Match(json, "\"hide\"\\s*:\\s*\\[([^\\]]*)\\]");
                foreach (Match m in Regex.Matches(hide.Groups[1].Value, "\"([^\"]*)\""))
                    ui._hidden.Add(m.Groups[1].Value);
                Match widgets = Regex.Match(json, "\"widgets\"\\s*:\\s*\\[");
                if (widgets.Success)
                {
                    ui.Widgets.Clear();
                    foreach (string o in ExtractJsonObjectsInArray(json, widgets.Index + widgets.Length - 1))
                        ui.Widgets.Add(new LauncherWidget
                        {
                            X = SrvJsonInt(o, "x", 0), Y = SrvJsonInt(o, "y", 0), W = SrvJsonInt(o, "w", 0), H = SrvJsonInt(o, "h", 0),
                            File = JsonStr(o, "file"), Kind = JsonStr(o, "kind")
                        });
                }
                return ui;
            }

            private static Rectangle JsonRect(string json, string key, Rectangle fallback)
            {
                Match m = Regex.Match(json, "\"" + Regex.Escape(key) + "\"\\s*:\\s*\\[\\s*(-?\\d+)\\s*,\\s*(-?\\d+)\\s*,\\s*(-?\\d+)\\s*,\\s*(-?\\d+)\\s*\\]");
                if (!m.Success) return fallback;
                return new Rectangle(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value), int.Parse(m.Groups[4].Value));
            }
        }

        /// <summary>
        /// Loads the widget's image for one state from its file under cacheRoot: "news.png" gives
        /// "news_hover.png" for the hover state. A loaded image is added to owned; a widget without
        /// a file, or a missing file, gives null.
        /// </summary>
        private static Image TakeSkin(LauncherUi.LauncherWidget w, string state, string cacheRoot, List<Image> owned)
        {
            if (w == null || string.IsNullOrEmpty(w.File)) return null;
            string file = w.File.Replace('/', Path.DirectorySeparatorChar);
            if (!string.IsNullOrEmpty(state))
                file = Path.Combine(Path.GetDirectoryName(file), Path.GetFileNameWithoutExtension(file) + "_" + state + Path.GetExtension(file));
            Image img = FormSkins.LoadFile(Path.Combine(cacheRoot, file));
            if (img != null) owned.Add(img);
            return img;
        }

        /// <summary>
        /// The widget's kind, lowercased; a widget without a kind takes its file name without the
        /// extension, so "toolbar/prefs.png" gives "prefs".
        /// </summary>
        private static string ResolveWidgetAction(LauncherUi.LauncherWidget w)
        {
            string action = (w.Kind ?? "").Trim();
            if (action.Length == 0) action = Path.GetFileNameWithoutExtension(w.File ?? "");
            return action.ToLowerInvariant();
        }

        private void RunWidget(LauncherUi.LauncherWidget w)
        {
            switch (ResolveWidgetAction(w))
            {
                case "news": SetActiveTab(ContentTab.News); break;
                case "serverstatus": SetActiveTab(ContentTab.ServerStatus); break;
                case "prefs": SetActiveTab(ContentTab.Prefs); break;
                case "repair":
                case "ripfiles":
                    // The files tab asks for a second click on the hammer to start the full check.
                    if (_contentTab == ContentTab.RipFiles) BeginIntegrityCheck(false);
                    else SetActiveTab(ContentTab.RipFiles);
                    break;
                case "lang": ToggleLang(); break;
                case "forum": OpenPortal(_forumLink); break;
                case "registration": OpenPortal(_registerLink); break;
                case "account": OpenPortal(_accountLink); break;
                case "patchnotes": OpenPortal(_patchnotesUrl); break;
                case "license": OpenPortal(_licenseUrl); break;
                case "play": playButton_Click(this, EventArgs.Empty); break;
                case "close": RequestExit(); break;
                case "down": WindowState = FormWindowState.Minimized; break;
            }
        }

        private static void ClipRound(Control c)
        {
            if (c.Width <= 0 || c.Height <= 0) return;
            using (GraphicsPath path = new GraphicsPath())
            {
                path.AddEllipse(0, 0, c.Width, c.Height);
                c.Region = new Region(path);
            }
        }

        /// <summary>
        /// The language is kept as the localization key of global.cfg, which the game client reads
        /// too; anything but "eng" gives the default "rus".
        /// </summary>
        private string LoadLang()
        {
            try
            {
                string cfg = GlobalCfgPath();
                if (File.Exists(cfg))
                {
                    Match m = Regex.Match(ReadUtf8(cfg), @"localization\s*=\s*""?(\w+)");
                    if (m.Success && m.Groups[1].Value == "eng") return "eng";
                }
            }
            catch { }
            return "rus";
        }

        /// <summary>
        /// Switches between "rus" and "eng", saves the choice in global.cfg and reapplies the
        /// current tab, whose panel relabels itself when shown.
        /// </summary>
        private void ToggleLang()
        {
            _lang = _lang == "eng" ? "rus" : "eng";
            try
            {
                string cfg = GlobalCfgPath();
                Directory.CreateDirectory(Path.GetDirectoryName(cfg));
                string txt = File.Exists(cfg) ? ReadUtf8(cfg) : "";
                string line = "localization = \"" + _lang + "\"";
                txt = Regex.IsMatch(txt, @"localization\s*=")
                    ? Regex.Replace(txt, @"localization\s*=\s*""?\w*""?", line)
                    : txt.TrimEnd() + "\r\n" + line;
                File.WriteAllBytes(cfg, new UTF8Encoding(false).GetBytes(txt.TrimEnd() + "\r\n"));
            }
            catch (Exception ex) { Log("lang " + ex.Message); }
            ApplyNewsLine();
            ApplyStatusHint();
            SetActiveTab(_contentTab);
        }
    }
}
