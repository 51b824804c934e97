/*
 * Loads, saves and resets the launcher's game and download settings, and builds and fills the
 * server status panel. Settings go through two text files: global.cfg holds graphics, sound and
 * mouse keys, and launcher_prefs.cfg holds patch and download limits. Both are read and written
 * with small regex helpers, and the UI state is captured as a baseline after each load or save.
 * The server panel is created lazily and keeps a shared row list under _srvLock. Rows come from a
 * local servers.json, a web feed or a single fallback row. Thread-pool workers fill the rows and
 * probe ports, then repaint the body on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace WindowsFormsApplication31
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Keeps each preferences button's enabled state and skin in step. The skin key comes from
        /// comparing references, so any button other than apply, cancel or reset gets the
        /// "reinstall" key. When disabled, it uses the "_disabled" variant of the image and falls
        /// back to the normal image if that variant is missing.
        /// </summary>
        private void SetPrefsBtnEnabled(Button b, bool on)
        {
            if (b == null) return;
            b.Enabled = on;
            string key = b == this._prefsApply ? "apply" : (b == this._prefsCancel ? "prefs_cancel" : (b == this._prefsReset ? "reset" : "reinstall"));
            b.BackgroundImage = on ? this.PrefsSkinLocalized(key) : (this.PrefsSkinLocalized(key + "_disabled") ?? this.PrefsSkinLocalized(key));
        }

        /// <summary>
        /// Returns the resolution picked in the screen selector. When nothing valid is selected
        /// (index -1 or past the list), it returns the current game size instead.
        /// </summary>
        private ResolutionOpt SelectedResolution()
        {
            int idx = this._prefsScreen.SelectedIndex;
            if (idx >= 0 && idx < this._screenOpts.Count) return this._screenOpts[idx];
            return new ResolutionOpt { Width = this._gameW, Height = this._gameH };
        }

        /// <summary>
        /// Returns the selector index for w×h, adding the size to the list first if it is missing.
        /// A missing size is handed to AddScreen along with the existing "WxH" keys. The list is
        /// then re-sorted by width and then height, and the selector's options are rebuilt from it.
        /// For example, with 800x600 and 1920x1080 listed, asking for 1280x1024 (if AddScreen adds
        /// it) gives 800x600, 1280x1024, 1920x1080 and returns 1. If the size still isn't found,
        /// index 0 is selected.
        /// </summary>
        private int FindScreenIndex(int w, int h)
        {
            int i;
            for (i = 0; i < this._screenOpts.Count; i++)
                if (this._screenOpts[i].Width == w && this._screenOpts[i].Height == h) return i;
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ResolutionOpt o in this._screenOpts)
                seen.Add(o.Width + "x" + o.Height);
            this.AddScreen(w, h, seen);
            this._screenOpts.Sort(delegate(ResolutionOpt a, ResolutionOpt b)
            {
                int cmp = a.Width.CompareTo(b.Width);
                return cmp != 0 ? cmp : a.Height.CompareTo(b.Height);
            });
            List<PrefsOpt> opts = new List<PrefsOpt>();
            for (i = 0; i < this._screenOpts.Count; i++)
                opts.Add(new PrefsOpt(this._screenOpts[i].ToString(), i));
            int sel = 0;
            // Searched again because the sort can move the new entry away from the end.
            for (int j = 0; j < this._screenOpts.Count; j++)
                if (this._screenOpts[j].Width == w && this._screenOpts[j].Height == h) { sel = j; break; }
            this._prefsScreen.SetOptions(opts, sel);
            return sel;
        }

        private string LauncherPrefsPath()
        {
            return Path.Combine(this._root, "Profiles", "launcher_prefs.cfg");
        }

        /// <summary>
        /// Fills the preferences UI from both config files. Hard defaults are used wherever a file
        /// is missing, unreadable or lacks a key. Read errors are swallowed, so one bad file only
        /// resets the values that come from it.
        /// </summary>
        private void LoadPrefsIntoUi()
        {
            this.EnsurePrefsPanel();
            bool full = false;
            bool mute = false;
            bool mouse = false;
            int quality = 6;
            int w = this._gameW;
            int h = this._gameH;
            string cfg = this.GlobalCfgPath();
            if (File.Exists(cfg))
            {
                try
                {
                    string txt = Form1.ReadUtf8(cfg);
                    full = Form1.CfgInt(txt, "gfxFullScreen", 0) != 0;
                    // Mute counts as on if either the "mute" key or the "soundMute" key is
                    // non-zero. ApplyPrefsFromUi writes both keys.
                    mute = Form1.CfgInt(txt, "mute", 0) != 0 || Form1.CfgInt(txt, "soundMute", 0) != 0;
                    mouse = Form1.CfgInt(txt, "gameMovementMouse", 0) != 0;
                    quality = Form1.CfgInt(txt, "gfxQuality", quality);
                    w = Form1.CfgInt(txt, "gfxWindowModeWidth", w);
                    h = Form1.CfgInt(txt, "gfxWindowModeHeight", h);
                }
                catch
                {
                }
            }

            // -1 is the fallback value for the size and limit selectors when launcher_prefs.cfg
            // gives none.
            int saveSize = -1;
            int actLimit = -1;
            int runLimit = -1;
            bool future = false;
            string pp = this.LauncherPrefsPath();
            if (File.Exists(pp))
            {
                try
                {
                    string txt = Form1.ReadUtf8(pp);
                    saveSize = Form1.CfgInt(txt, "patchSaveSize", saveSize);
                    future = Form1.CfgInt(txt, "futureUpdates", 0) != 0;
                    actLimit = Form1.CfgInt(txt, "downLimitGameActive", actLimit);
                    runLimit = Form1.CfgInt(txt, "downLimitGameRun", runLimit);
                }
                catch
                {
                }
            }

            this._prefsFullscreen.Checked = full;
            this._prefsMute.Checked = mute;
            this._prefsMouseMove.Checked = mouse;
            // Clamped so that an out-of-range gfxQuality (for example 9 or -2) cannot set an
            // invalid selector index.
            if (quality < 0) quality = 0;
            if (quality > 6) quality = 6;
            this._prefsQuality.SelectedIndex = quality;
            this._prefsScreen.SelectedIndex = this.FindScreenIndex(w, h);
            this._prefsSaveSize.SelectedValue = saveSize;
            this._prefsFutureUpdates.Checked = future;
            this._prefsActiveLimit.SelectedValue = actLimit;
            this._prefsRunLimit.SelectedValue = runLimit;
            this.ApplyFullscreenGate();

            // The captured UI state becomes _prefsLoaded before RefreshPrefsButtons runs. The
            // defaults' ScreenIdx is then looked up, which may add 1280x1024 to the screen list.
            this._prefsLoaded = this.CapturePrefsUi();
            this._prefsDefaults.ScreenIdx = this.FindScreenIndex(1280, 1024);
            this._prefsDefaults.Width = 1280;
            this._prefsDefaults.Height = 1024;
            this.RefreshPrefsButtons();
        }

        /// <summary>
        /// Saves the UI into both files and makes the chosen resolution the current game size.
        /// Existing global.cfg text is kept: each key is updated in place or appended, so unrelated
        /// keys survive. launcher_prefs.cfg is rewritten whole. Any exception is logged and shown
        /// as the hint. A failure in the second write can leave global.cfg already saved.
        /// </summary>
        private void ApplyPrefsFromUi()
        {
            this.EnsurePrefsPanel();
            ResolutionOpt opt = this.SelectedResolution();
            this._gameW = opt.Width;
            this._gameH = opt.Height;
            string cfg = this.GlobalCfgPath();
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(cfg) ?? this._root);
                string txt = File.Exists(cfg) ? Form1.ReadUtf8(cfg) : "";
                txt = Form1.UpsertInt(txt, "gfxFullScreen", this._prefsFullscreen.Checked ? 1 : 0);
                // Window mode is always written as the opposite of fullscreen.
                txt = Form1.UpsertInt(txt, "gfxWindowMode", this._prefsFullscreen.Checked ? 0 : 1);
                txt = Form1.UpsertInt(txt, "gfxWindowModeWidth", this._gameW);
                txt = Form1.UpsertInt(txt, "gfxWindowModeHeight", this._gameH);
                // Math.Max guards against SelectedIndex being -1 when nothing is selected.
                txt = Form1.UpsertInt(txt, "gfxQuality", Math.Max(0, this._prefsQuality.SelectedIndex));
                txt = Form1.UpsertInt(txt, "mute", this._prefsMute.Checked ? 1 : 0);
                txt = Form1.UpsertInt(txt, "soundMute", this._prefsMute.Checked ? 1 : 0);
                txt = Form1.UpsertInt(txt, "gameMovementMouse", this._prefsMouseMove.Checked ? 1 : 0);
                // A localization line with the current language is appended only when the file has
                // none, so an existing value is never changed.
                if (!Regex.IsMatch(txt, @"localization\s*=")) txt = txt.TrimEnd() + "\r\nlocalization = \"" + this._lang + "\"\r\n";
                // Written as UTF-8 without a BOM, ending in exactly one CRLF.
                File.WriteAllBytes(cfg, new UTF8Encoding(false).GetBytes(txt.TrimEnd() + "\r\n"));

                string pp = this.LauncherPrefsPath();
                Directory.CreateDirectory(Path.GetDirectoryName(pp) ?? this._root);
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("patchSaveSize = " + this._prefsSaveSize.SelectedValue);
                sb.AppendLine("futureUpdates = " + (this._prefsFutureUpdates.Checked ? 1 : 0));
                sb.AppendLine("downLimitGameActive = " + this._prefsActiveLimit.SelectedValue);
                sb.AppendLine("downLimitGameRun = " + this._prefsRunLimit.SelectedValue);
                File.WriteAllText(pp, sb.ToString(), Encoding.ASCII);

                // After a successful save, the saved state becomes the new baseline so the buttons
                // reflect that nothing is pending.
                this._prefsLoaded = this.CapturePrefsUi();
                this.RefreshPrefsButtons();
                this.ClosePrefsSelects(null);
                this._hint = (this._lang == "eng") ? "Settings saved." : "Настройки сохранены.";
                this.Invalidate();
            }
            catch (Exception ex)
            {
                this.Log("prefs " + ex.Message);
                this.SetHint(ex.Message);
            }
        }

        /// <summary>
        /// Sets every control from _prefsDefaults and saves at once through ApplyPrefsFromUi, so a
        /// reset takes effect without a separate apply.
        /// </summary>
        private void ResetPrefsDefaults()
        {
            this.EnsurePrefsPanel();
            this._prefsFullscreen.Checked = this._prefsDefaults.Fullscreen;
            this._prefsMute.Checked = this._prefsDefaults.Mute;
            this._prefsMouseMove.Checked = this._prefsDefaults.Mouse;
            this._prefsQuality.SelectedIndex = this._prefsDefaults.Quality;
            this._prefsScreen.SelectedIndex = this.FindScreenIndex(this._prefsDefaults.Width, this._prefsDefaults.Height);
            this._prefsSaveSize.SelectedValue = this._prefsDefaults.SaveSize;
            this._prefsFutureUpdates.Checked = this._prefsDefaults.Future;
            this._prefsActiveLimit.SelectedValue = this._prefsDefaults.ActiveLimit;
            this._prefsRunLimit.SelectedValue = this._prefsDefaults.RunLimit;
            this.ApplyFullscreenGate();
            this.ApplyPrefsFromUi();
        }

        private string GlobalCfgPath()
        {
            return Path.Combine(this._root, "Personal", "global.cfg");
        }

        /// <summary>
        /// Reads a file as UTF-8 and skips the three-byte EF BB BF byte-order mark if present, so
        /// the first key is not preceded by a stray U+FEFF.
        /// </summary>
        private static string ReadUtf8(string path)
        {
            byte[] raw = File.ReadAllBytes(path);
            int off = raw.Length >= 3 && raw[0] == 0xEF && raw[1] == 0xBB && raw[2] == 0xBF ? 3 : 0;
            return Encoding.UTF8.GetString(raw, off, raw.Length - off);
        }

        /// <summary>
        /// Returns the first integer assigned to key, matched case-insensitively with optional
        /// spaces around "=". The leading \b stops "mute" from matching inside "soundMute". For
        /// example, "gfxQuality = 4" gives 4. A non-numeric value or one too large for int gives
        /// the fallback.
        /// </summary>
        private static int CfgInt(string txt, string key, int fallback)
        {
            Match m = Regex.Match(txt, @"\b" + Regex.Escape(key) + @"\s*=\s*(-?\d+)", RegexOptions.IgnoreCase);
            if (!m.Success) return fallback;
            int v;
            return int.TryParse(m.Groups[1].Value, out v) ? v : fallback;
        }

        /// <summary>
        /// Replaces every "key = number" with "key = value", or appends a new CRLF-terminated line
        /// when the key is absent. For example, "gfxQuality=2" with value 5 becomes "gfxQuality =
        /// 5".
        /// </summary>
        private static string UpsertInt(string txt, string key, int value)
        {
            if (string.IsNullOrEmpty(txt)) txt = "";
            string line = key + " = " + value;
            if (Regex.IsMatch(txt, @"\b" + Regex.Escape(key) + @"\s*=", RegexOptions.IgnoreCase))
                return Regex.Replace(txt, @"\b" + Regex.Escape(key) + @"\s*=\s*-?\d+", line, RegexOptions.IgnoreCase);
            return txt.TrimEnd() + "\r\n" + line + "\r\n";
        }

        /// <summary>
        /// Splits the list width into server, load and status columns of about 42%, 40% and the
        /// remainder. The width is first raised to at least 320. At 690 this gives 289, 276 and
        /// 125. At 320 the status column would be 58, so it is raised to 90 and the load column to
        /// 140. In that case the columns total more than the width.
        /// </summary>
        private static void SrvColumns(int viewW, out int colServer, out int colLoad, out int colStatus)
        {
            viewW = Math.Max(320, viewW);
            colServer = (int)(viewW * 0.42);
            colLoad = (int)(viewW * 0.40);
            colStatus = viewW - colServer - colLoad;
            if (colStatus < 90) { colStatus = 90; colLoad = Math.Max(140, viewW - colServer - colStatus); }
        }

        /// <summary>
        /// Builds the panel once; a non-null _srvHost means it already exists. The outer background
        /// is sent to the back, and the other controls are then brought forward in list order, so
        /// the scrolling body ends up on top. Rows are seeded at the end so the first paint has
        /// something to show.
        /// </summary>
        private void EnsureServerStatusPanel()
        {
            if (this._srvHost != null) return;
            this.LoadServerStatusSkins();
            this._srvHost = new RipBufferedPanel { Visible = false, BackColor = SrvBodyBack, BorderStyle = BorderStyle.None };
            this._srvOuterBg = new PictureBox { SizeMode = PictureBoxSizeMode.StretchImage, BackColor = SrvBodyBack, BorderStyle = BorderStyle.None, Image = this._imgSrvOuter };
            this._srvListBg = new PictureBox { SizeMode = PictureBoxSizeMode.StretchImage, BackColor = SrvBodyBack, BorderStyle = BorderStyle.None, Image = this._imgSrvList };
            this._srvTitle = new Label { AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, ForeColor = SrvTitleColor, BackColor = Color.Transparent, Font = new Font("Tahoma", 9f, FontStyle.Bold), Text = "Статус серверов" };
            this._srvHeadName = MakeSrvHead("Сервер", ContentAlignment.MiddleLeft);
            this._srvHeadLoad = MakeSrvHead("Загрузка", ContentAlignment.MiddleCenter);
            this._srvHeadState = MakeSrvHead("Статус", ContentAlignment.MiddleLeft);
            this._srvBody = new RipBufferedPanel { AutoScroll = true, BackColor = SrvBodyBack, BorderStyle = BorderStyle.None, Cursor = Cursors.Default };
            this._srvBody.Paint += this.SrvBody_Paint;
            this._srvHost.Controls.Add(this._srvOuterBg);
            this._srvHost.Controls.Add(this._srvListBg);
            this._srvHost.Controls.Add(this._srvTitle);
            this._srvHost.Controls.Add(this._srvHeadName);
            this._srvHost.Controls.Add(this._srvHeadLoad);
            this._srvHost.Controls.Add(this._srvHeadState);
            this._srvHost.Controls.Add(this._srvBody);
            this.Controls.Add(this._srvHost);
            this._srvOuterBg.SendToBack();
            Control[] order = { this._srvListBg, this._srvTitle, this._srvHeadName, this._srvHeadLoad, this._srvHeadState, this._srvBody };
            foreach (Control c in order) c.BringToFront();
            this.EnsureDefaultShardRows();
        }

        private static Label MakeSrvHead(string text, ContentAlignment align)
        {
            return new Label
            {
                AutoSize = false,
                Text = text,
                TextAlign = align,
                ForeColor = SrvHeadColor,
                BackColor = Color.Transparent,
                Font = new Font("Tahoma", 9f, FontStyle.Bold)
            };
        }

        /// <summary>
        /// Loads each skin image only if it isn't already loaded. The list background falls back to
        /// a second skin name when the first is missing.
        /// </summary>
        private void LoadServerStatusSkins()
        {
            if (this._imgSrvOuter == null) this._imgSrvOuter = Skin("bg_peers", null);
            if (this._imgSrvList == null)
                this._imgSrvList = Skin("bg_list_ripfiles", null) ?? Skin("bg_list_peers", null);
        }

        /// <summary>
        /// Disposes and clears the two skin images, so a later LoadServerStatusSkins call loads
        /// them again.
        /// </summary>
        private void DisposeServerStatusPanel()
        {
            if (this._imgSrvOuter != null) { this._imgSrvOuter.Dispose(); this._imgSrvOuter = null; }
            if (this._imgSrvList != null) { this._imgSrvList.Dispose(); this._imgSrvList = null; }
        }

        /// <summary>
        /// True only when the panel exists, is visible and the server status tab is active.
        /// </summary>
        private bool ServerStatusPanelShowing()
        {
            return this._srvHost != null && this._srvHost.Visible && this._contentTab == ContentTab.ServerStatus;
        }

        /// <summary>
        /// Showing the panel refreshes the labels for the current language, lays it out, raises it
        /// and the chrome above the news area, and forces a feed download and port probes. Hiding
        /// it only sets Visible.
        /// </summary>
        private void ShowServerStatusPanel(bool show)
        {
            this.EnsureServerStatusPanel();
            this._srvHost.Visible = show;
            if (!show) return;
            this.ApplyServerStatusLocale();
            this.LayoutServerStatusPanel();
            this._srvHost.BringToFront();
            this.RaiseChromeOverNews();
            this.RequestServerStatusRefresh(true);
            this._srvBody.Invalidate();
        }

        private void ApplyServerStatusLocale()
        {
            // A null title means the panel hasn't been built yet, so there is nothing to relabel.
            if (this._srvTitle == null) return;
            bool eng = this._lang == "eng";
            this._srvTitle.Text = eng ? "Server status" : "Статус серверов";
            this._srvHeadName.Text = eng ? "Server" : "Сервер";
            this._srvHeadLoad.Text = eng ? "Load" : "Загрузка";
            this._srvHeadState.Text = eng ? "Status" : "Статус";
        }

        /// <summary>
        /// Lays the panel over the news frame when that frame is at least 600×300, and uses
        /// DefaultServerStatusFrame otherwise. The top is capped at 100 and the height is held
        /// between 340 and 366. For example, a 700×400 frame at (10,120) gives (10,100,700,366).
        /// The header columns use the same SrvColumns split as the body, so headers line up with
        /// the painted rows.
        /// </summary>
        private void LayoutServerStatusPanel()
        {
            this.EnsureServerStatusPanel();
            Rectangle f = DefaultServerStatusFrame;
            if (this._newsFrame.Width >= 600 && this._newsFrame.Height >= 300)
                f = new Rectangle(this._newsFrame.X, Math.Min(this._newsFrame.Y, 100),
                    this._newsFrame.Width, Math.Max(340, Math.Min(366, this._newsFrame.Height + 8)));
            this._srvHost.SetBounds(f.X, f.Y, f.Width, f.Height);
            this._srvOuterBg.SetBounds(0, 0, f.Width, f.Height);
            this._srvTitle.SetBounds(0, 0, f.Width, 23);
            int outerPad = 7;
            int listTop = 23 + 3;
            int listW = Math.Min(701, f.Width - 14);
            int listH = Math.Min(310, f.Height - 40);
            this._srvListBg.SetBounds(outerPad, listTop, listW, listH);
            int innerPad = 12;
            int headTop = 62;
            int bodyW = Math.Min(690, f.Width - 24);
            int bodyH = Math.Min(280, f.Height - 70);
            this._srvBody.SetBounds(innerPad, headTop, bodyW, bodyH);
            int colServer, colLoad, colStatus;
            SrvColumns(bodyW, out colServer, out colLoad, out colStatus);
            int headY = 39;
            this._srvHeadName.SetBounds(innerPad, headY, colServer, 20);
            this._srvHeadLoad.SetBounds(innerPad + colServer, headY, colLoad, 20);
            this._srvHeadState.SetBounds(innerPad + colServer + colLoad, headY, colStatus, 20);
            this._srvHeadName.TextAlign = ContentAlignment.MiddleLeft;
            this._srvHeadLoad.TextAlign = ContentAlignment.MiddleCenter;
            this._srvHeadState.TextAlign = ContentAlignment.MiddleLeft;
        }

        /// <summary>
        /// Ensures at least one row exists. The count is checked under the lock, servers.json is
        /// loaded outside it (ApplyServersJson takes the lock itself), and the count is checked
        /// again. Only if the list is still empty is one row added for the configured host, or
        /// DefaultGatewayHost when none is set.
        /// </summary>
        private void EnsureDefaultShardRows()
        {
            lock (this._srvLock) { if (this._srvRows.Count > 0) return; }
            this.TryLoadLocalServersJson();
            lock (this._srvLock)
            {
                if (this._srvRows.Count > 0) return;
                string host = string.IsNullOrEmpty(this._host) ? DefaultGatewayHost : this._host;
                this._srvRows.Add(new ShardRow
                {
                    Id = "local",
                    Name = "Allods Elmeto",
                    Host = host,
                    AccountPort = AccountPort,
                    FePort = FrontEndPort
                });
            }
        }

        private void TryLoadLocalServersJson()
        {
            try
            {
                // A missing file is not an error; read or parse failures are only logged.
                string p = Path.Combine(this._root, "Profiles", "servers.json");
                if (!File.Exists(p)) return;
                string json = File.ReadAllText(p, Encoding.UTF8);
                this.ApplyServersJson(json, true);
            }
            catch (Exception ex) { this.Log("servers.json " + ex.Message); }
        }

        private void RequestServerStatusRefresh(bool forceFeed)
        {
            this.EnsureServerStatusPanel();
            // The feed is downloaded at most once every 30 seconds unless forced. Port probes are
            // requested on every call.
            if (forceFeed || DateTime.UtcNow.Ticks - this._srvLastFeedUtc > TimeSpan.FromSeconds(30).Ticks)
                this.RequestServersFeed();
            this.RequestShardProbes();
        }

        private void RequestServersFeed()
        {
            // The busy flag allows only one download at a time; a call made during a download is
            // dropped.
            if (Interlocked.Exchange(ref this._srvFeedBusy, 1) == 1) return;
            string url = this.ResolveServersFeedUrl();
            ThreadPool.QueueUserWorkItem(delegate(object _)
            {
                try
                {
                    // Returning here still runs the finally block, so the busy flag is cleared and
                    // the body repaints.
                    if (string.IsNullOrEmpty(url)) return;
                    using (WebClient wc = new WebClient())
                    {
                        wc.Encoding = Encoding.UTF8;
                        wc.Headers[HttpRequestHeader.UserAgent] = "AllodsLauncher/" + LauncherVersion;
                        string json = wc.DownloadString(url);
                        this.ApplyServersJson(json, true);
                        // The timestamp is updated only on success, so after a failed download the
                        // next refresh tries again.
                        this._srvLastFeedUtc = DateTime.UtcNow.Ticks;
                    }
                }
                catch (Exception ex)
                {
                    string m = ex.Message ?? "";
                    // Messages containing "404" are not logged, so a host without the feed doesn't
                    // fill the log.
                    if (m.IndexOf("(404)", StringComparison.OrdinalIgnoreCase) < 0 && m.IndexOf("404", StringComparison.OrdinalIgnoreCase) < 0)
                        this.Log("servers feed " + m);
                }
                finally
                {
                    Interlocked.Exchange(ref this._srvFeedBusy, 0);
                    try
                    {
                        // The repaint is sent to the UI thread. BeginInvoke throws if the form has
                        // no window handle, and that case is ignored.
                        this.BeginInvoke((Action)delegate
                        {
                            if (this._srvBody != null) this._srvBody.Invalidate();
                        });
                    }
                    catch { }
                }
            });
        }

        /// <summary>
        /// Uses the configured status URL only if it ends in ".json" or contains "servers".
        /// Otherwise it builds a URL from the host and PortalPort, and returns null when there is
        /// no host.
        /// </summary>
        private string ResolveServersFeedUrl()
        {
            string host = this._host;
            if (!string.IsNullOrEmpty(this._serverStatusUrl))
            {
                string u = this._serverStatusUrl.Trim();
                if (u.EndsWith(".json", StringComparison.OrdinalIgnoreCase) || u.IndexOf("servers", StringComparison.OrdinalIgnoreCase) >= 0)
                    return u;
            }
            if (string.IsNullOrEmpty(host)) return null;
            return "http://" + host + ":" + PortalPort + "/launcher/servers.json";
        }

        /// <summary>
        /// Parses rows by taking each brace block that contains no nested braces and reading its
        /// fields with regexes. A block is skipped when both name and host are empty. Name falls
        /// back to host, host to _host, and Id to "host:accountPort". For example,
        /// {"host":"h1","accountPort":9000} gives Name "h1" and Id "h1:9000". If nothing parses,
        /// the current rows are left untouched. Replace mode swaps in the new rows; merge mode
        /// skips rows whose Id already exists, compared case-insensitively.
        /// </summary>
        private void ApplyServersJson(string json, bool replace)
        {
            if (string.IsNullOrWhiteSpace(json)) return;
            List<ShardRow> parsed = new List<ShardRow>();
            foreach (Match m in Regex.Matches(json, @"\{[^{}]*\}", RegexOptions.Singleline))
            {
                string block = m.Value;
                string name = JsonStr(block, "name");
                string host = JsonStr(block, "host");
                if (string.IsNullOrEmpty(name) && string.IsNullOrEmpty(host)) continue;
                ShardRow r = new ShardRow
                {
                    Id = JsonStr(block, "id"),
                    Name = string.IsNullOrEmpty(name) ? host : name,
                    Host = string.IsNullOrEmpty(host) ? this._host : host,
                    AccountPort = SrvJsonInt(block, "accountPort", AccountPort),
                    FePort = SrvJsonInt(block, "fePort", FrontEndPort),
                    Load = SrvJsonFloat(block, "load", -1)
                };
                if (string.IsNullOrEmpty(r.Id)) r.Id = (r.Host ?? "") + ":" + r.AccountPort;
                parsed.Add(r);
            }
            if (parsed.Count == 0) return;
            lock (this._srvLock)
            {
                if (replace) this._srvRows.Clear();
                foreach (ShardRow r in parsed)
                {
                    if (!replace)
                    {
                        bool dup = false;
                        foreach (ShardRow ex in this._srvRows)
                            if (string.Equals(ex.Id, r.Id, StringComparison.OrdinalIgnoreCase)) { dup = true; break; }
                        if (dup) continue;
                    }
                    this._srvRows.Add(r);
                }
            }
        }

        private static int SrvJsonInt(string block, string key, int fallback)
        {
            Match m = Regex.Match(block, "\"" + Regex.Escape(key) + "\"\\s*:\\s*(-?\\d+)", RegexOptions.IgnoreCase);
            int v;
            return m.Success && int.TryParse(m.Groups[1].Value, out v) ? v : fallback;
        }

        /// <summary>
        /// Reads a number and treats values above 1 as percentages: 75 becomes 0.75, 150 becomes 1,
        /// and a negative value becomes 0. The fallback is returned without clamping, so a missing
        /// load stays -1.
        /// </summary>
        private static float SrvJsonFloat(string block, string key, float fallback)
        {
            Match m = Regex.Match(block, "\"" + Regex.Escape(key) + "\"\\s*:\\s*(-?\\d+(?:\\.\\d+)?)", RegexOptions.IgnoreCase);
            if (!m.Success) return fallback;
            float f;
            if (!float.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out f)) return fallback;
            if (f > 1f) f = f / 100f;
            return f < 0 ? 0 : (f > 1 ? 1 : f);
        }

        /// <summary>
        /// Probes ports on a thread pool worker, one request at a time. The rows are copied under
        /// the lock so the slow network checks run without holding it. Results are written back by
        /// Id because the live list may have been replaced meanwhile. Rows no longer present are
        /// simply not updated.
        /// </summary>
        private void RequestShardProbes()
        {
            if (Interlocked.Exchange(ref this._srvProbeBusy, 1) == 1) return;
            List<ShardRow> snapshot;
            lock (this._srvLock) { snapshot = new List<ShardRow>(this._srvRows); }
            ThreadPool.QueueUserWorkItem(delegate(object _)
            {
                try
                {
                    foreach (ShardRow r in snapshot)
                    {
                        if (r == null || string.IsNullOrEmpty(r.Host)) continue;
                        // The elapsed time covers both port checks of the row together.
                        Stopwatch sw = Stopwatch.StartNew();
                        bool authOk = PortOpen(r.Host, r.AccountPort);
                        bool feOk = PortOpen(r.Host, r.FePort);
                        sw.Stop();
                        lock (this._srvLock)
                        {
                            foreach (ShardRow ex in this._srvRows)
                            {
                                if (!string.Equals(ex.Id, r.Id, StringComparison.OrdinalIgnoreCase)) continue;
                                ex.AuthOk = authOk;
                                ex.FeOk = feOk;
                                ex.LastProbeMs = sw.ElapsedMilliseconds;
                                break;
                            }
                        }
                    }
                }
                finally
                {
                    Interlocked.Exchange(ref this._srvProbeBusy, 0);
                    try { this.BeginInvoke((Action)delegate { if (this._srvBody != null) this._srvBody.Invalidate(); }); } catch { }
                }
            });
        }
    }
}
