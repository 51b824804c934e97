/*
 * Drives the news area and the version-check file list of the launcher window. A news fetch runs
 * on a thread-pool worker and hands its result back to the UI thread with BeginInvoke. There the
 * JSON is parsed with regular expressions into _newsItems, one link label and one date label are
 * rebuilt per item, and the feed's maintenance flag goes to ApplyFeedMaintenance. That method
 * recomputes the online state and switches the news shell between its offline and online visuals.
 * The version-check panel is built once on demand and sized against the news frame. Its rows are
 * painted by hand from a copy of _ripRows taken under _ripLock.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using System.Net;
using System.Collections.Generic;
using System.Threading;
using System.Text.RegularExpressions;
using System.IO;

namespace WindowsFormsApplication31
{
    public partial class Form1 : Form
    {
        // ---------- news / shard feed ----------

        // Swap offline / online shell the same way.
        private void ApplyNewsBannerVisual(bool offline)
        {
            // Runs before the branches below read _imgOfflineBanner, _imgOnlineBg and
            // _imgShardEmblem.
            LoadNewsOfflineImages();
            if (_newsListHeader != null) _newsListHeader.Visible = true;
            // In both modes the list header is shown and the text banner host is hidden; only the
            // background and the banner picture differ.
            if (_newsBannerTextHost != null) _newsBannerTextHost.Visible = false;

            // Offline uses a plain dark back color with the offline banner stretched over the
            // panel. Online uses a stretched background image with the shard emblem zoomed on top.
            if (offline)
            {
                if (_newsHost != null)
                {
                    _newsHost.BackgroundImage = null;
                    _newsHost.BackColor = Color.FromArgb(10, 20, 16);
                }
                if (_newsOnlineBg != null) _newsOnlineBg.Visible = false;
                if (_newsBannerImage != null)
                {
                    // Controls.Add moves the banner under _newsHost if it currently has another
                    // parent.
                    if (_newsBannerImage.Parent != _newsHost)
                        _newsHost.Controls.Add(_newsBannerImage);
                    // Offline banner fills the whole news panel.
                    _newsBannerImage.SizeMode = PictureBoxSizeMode.StretchImage;
                    _newsBannerImage.BackColor = Color.FromArgb(8, 14, 12);
                    _newsBannerImage.Image = _imgOfflineBanner;
                    // The banner stays hidden when no image is loaded, so only the dark back color
                    // shows.
                    _newsBannerImage.Visible = _imgOfflineBanner != null;
                }
            }
            else
            {
                // _newsOnlineBg stays hidden in online mode as well, because the online background
                // is drawn as _newsHost.BackgroundImage instead.
                if (_newsOnlineBg != null) _newsOnlineBg.Visible = false;
                if (_newsHost != null)
                {
                    _newsHost.BackgroundImage = _imgOnlineBg;
                    _newsHost.BackgroundImageLayout = ImageLayout.Stretch;
                    _newsHost.BackColor = Color.FromArgb(10, 20, 16);
                }
                if (_newsBannerImage != null)
                {
                    if (_newsBannerImage.Parent != _newsHost)
                        _newsHost.Controls.Add(_newsBannerImage);
                    // Zoom keeps the emblem's aspect ratio, unlike the stretched offline banner.
                    // The transparent back color lets the host's background image show around it.
                    _newsBannerImage.SizeMode = PictureBoxSizeMode.Zoom;
                    _newsBannerImage.BackColor = Color.Transparent;
                    _newsBannerImage.Image = _imgShardEmblem;
                    _newsBannerImage.Visible = _imgShardEmblem != null;
                }
            }

            // The header, links and dates are raised after the banner has been re-parented and
            // shown, so the text stays above the picture.
            if (_newsListHeader != null) _newsListHeader.BringToFront();
            foreach (LinkLabel lnk in _newsLinks) { if (lnk != null) lnk.BringToFront(); }
            foreach (Label d in _newsDates) { if (d != null) d.BringToFront(); }
        }

        /// <summary>
        /// Call this after raising a panel, so the logo, buttons and login fields end up above it;
        /// hidden controls in the fixed list are skipped.
        /// </summary>
        private void RaiseChromeOverNews()
        {
            try
            {
                if (_logo != null) _logo.BringToFront();
                foreach (var b in _extraButtons) { if (b != null) b.BringToFront(); }
                foreach (Control c in new Control[] { closeButton, minimizeButton, playButton, forumButton, registerButton, accountButton, updateButton, _loginBox, _passBox, _loginBg, _passBg })
                    if (c != null && c.Visible) c.BringToFront();
                // The login and password boxes are raised again because _loginBg and _passBg come
                // after them in the array above; without this the backgrounds would cover the
                // inputs.
                if (_loginBox != null && _loginBox.Visible) _loginBox.BringToFront();
                if (_passBox != null && _passBox.Visible) _passBox.BringToFront();
                // The extra buttons are raised a second time so they finish topmost. Any exception
                // during the z-order changes is swallowed and the caller carries on.
                foreach (var b in _extraButtons) { if (b != null) b.BringToFront(); }
            }
            catch { }
        }

        /// <summary>
        /// Stores the mode first, then swaps the visuals, then lays out the panel again.
        /// </summary>
        private void ApplyNewsOfflineState(bool offline)
        {
            _newsOffline = offline;
            ApplyNewsBannerVisual(offline);
            LayoutNewsPanel();
        }

        private void ApplyFeedMaintenance(bool maintenance)
        {
            // Returning early on an unchanged flag avoids recomputing and redrawing the whole
            // window each time a feed repeats the same value.
            if (_maintenanceFeed == maintenance) return;
            _maintenanceFeed = maintenance;
            // This is called before the online test below, which reads _maintenance rather than
            // _maintenanceFeed.
            SyncMaintenanceFlag();

            // Online needs _auth, _frontEnd and no maintenance. The same value drives the play state,
            // the auth controls and the news mode, where offline is !online.
            bool online = _auth && _frontEnd && !_maintenance;
            RecomputeCanPlay(online, _files, _hooks, _gameRunning);
            ApplyStatusHint();
            ApplyAuthVisibility(online);
            ApplyPlayButtonState();
            ApplyNewsOfflineState(!online);
            Invalidate();
        }

        // Shard portal /launcher/news.json unless the configured URL already points at a feed.
        private string ResolveNewsFeedUrl()
        {
            string feed = (_newsUrl ?? "").Trim();
            if (feed.EndsWith(".html", StringComparison.OrdinalIgnoreCase) ||
                feed.EndsWith(".htm", StringComparison.OrdinalIgnoreCase))
                feed = Regex.Replace(feed, @"\.html?$", ".json", RegexOptions.IgnoreCase);
            if (string.IsNullOrWhiteSpace(feed) ||
                (feed.IndexOf("news.json", StringComparison.OrdinalIgnoreCase) < 0 &&
                 feed.IndexOf("/launcher/", StringComparison.OrdinalIgnoreCase) < 0))
                feed = "http://" + _host + ":" + PortalPort + "/launcher/news.json";
            return feed;
        }

        private void RequestNewsFeed(bool force)
        {
            // Only one fetch runs at a time. The flag is set here and cleared on the UI thread in
            // the callback, or in the catch if BeginInvoke throws.
            if (_newsFetchBusy) return;
            if (!_portal) return;
            // Without force, only the first successful load proceeds; a non-empty fingerprint
            // means a feed is already on screen.
            if (!force && _newsFeedFingerprint.Length > 0) return;

            _newsFetchBusy = true;
            // The URL is resolved on the UI thread before queueing, so the worker reads no form
            // fields.
            string url = ResolveNewsFeedUrl();
            ThreadPool.QueueUserWorkItem(delegate
            {
                string json = null;
                Exception err = null;
                // Download errors are captured rather than thrown, so the UI callback still runs
                // and clears the busy flag.
                try { json = DownloadNewsJson(url); }
                catch (Exception ex) { err = ex; }
                try
                {
                    // All field and control updates happen inside this UI-thread delegate.
                    BeginInvoke((Action)delegate
                    {
                        _newsFetchBusy = false;
                        // On failure the previous items and fingerprint are kept. The busy flag is
                        // already cleared, so a later call can retry.
                        if (err != null || string.IsNullOrEmpty(json) || !TryParseNewsFeed(json)) return;
                        // The fingerprint is the JSON length plus the first title, for example
                        // "812:Patch notes". A feed that changes without altering either counts as
                        // unchanged.
                        string fp = json.Length + ":" + (_newsItems.Count > 0 ? _newsItems[0].Title : "");
                        bool mf = JsonTruthy(json, "maintenance");
                        // An unforced refresh with the same fingerprint and the same maintenance
                        // flag skips the rebuild.
                        if (!force && fp == _newsFeedFingerprint && mf == _maintenanceFeed)
                            return;
                        _newsFeedFingerprint = fp;
                        RebuildNewsListUi();
                        // ApplyFeedMaintenance returns early when the flag is unchanged. The check
                        // below re-applies the online visual for that case.
                        ApplyFeedMaintenance(mf);
                        if (_auth && _frontEnd && !_maintenance)
                            ApplyNewsBannerVisual(false);
                    });
                }
                catch { _newsFetchBusy = false; }
            });
        }

        /// <summary>
        /// Blocking GET, meant for the worker thread. It allows 4 seconds for the response and 4
        /// seconds for each stream read, and the framework decompresses gzip or deflate bodies.
        /// GetResponse throws a WebException on error statuses.
        /// </summary>
        private static string DownloadNewsJson(string url)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET";
            req.Timeout = 4000;
            req.ReadWriteTimeout = 4000;
            req.UserAgent = "AllodsLauncher/" + LauncherVersion;
            req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            // The StreamReader decodes UTF-8 unless a byte-order mark in the body says otherwise.
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var stream = resp.GetResponseStream())
            using (var reader = new StreamReader(stream, System.Text.Encoding.UTF8))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// Parses with regular expressions, not a full JSON parser. The banner heading and text are
        /// overwritten only when the feed has non-empty values, so a feed without them keeps the
        /// earlier ones.
        /// </summary>
        private bool TryParseNewsFeed(string json)
        {
            if (string.IsNullOrEmpty(json)) return false;
            string heading = JsonStr(json, "bannerTitle");
            string bannerText = JsonStr(json, "bannerText");
            if (!string.IsNullOrEmpty(heading)) _newsBannerHeading = heading;
            if (!string.IsNullOrEmpty(bannerText)) _newsBannerText = bannerText;

            var items = new List<NewsItem>();
            // Matches objects whose keys come in exactly this order, title then date then url,
            // each with a string value, for example {"title": "A", "date": "d", "url": "/n/1"}.
            // Escaped characters inside the quotes are allowed. Objects with a different key
            // order, or another key in between, are not matched.
            string pattern = "\\{\\s*\"title\"\\s*:\\s*\"((?:\\\\.|[^\"\\\\])*)\"\\s*,\\s*" +
                             "\"date\"\\s*:\\s*\"((?:\\\\.|[^\"\\\\])*)\"\\s*,\\s*" +
                             "\"url\"\\s*:\\s*\"((?:\\\\.|[^\"\\\\])*)\"";
            foreach (Match m in Regex.Matches(json, pattern, RegexOptions.IgnoreCase))
            {
                items.Add(new NewsItem
                {
                    Title = UnescapeJson(m.Groups[1].Value),
                    Date = UnescapeJson(m.Groups[2].Value),
                    Url = UnescapeJson(m.Groups[3].Value)
                });
            }
            // When no item matches, stub items are used instead of an empty list, and the method
            // still returns true so the caller carries on.
            if (items.Count == 0) EnsureStubNewsItems();
            else _newsItems = items;
            return true;
        }

        /// <summary>
        /// Takes the first occurrence of the key anywhere in the text, at any nesting depth. It
        /// returns "" when the key is missing or its value is not a quoted string.
        /// </summary>
        private static string JsonStr(string json, string key)
        {
            Match m = Regex.Match(json ?? "",
                "\"" + Regex.Escape(key) + "\"\\s*:\\s*\"((?:\\\\.|[^\"\\\\])*)\"");
            if (!m.Success) return "";
            return UnescapeJson(m.Groups[1].Value);
        }

        /// <summary>
        /// Only an unquoted true, false, 1 or 0 is recognized, in any letter case. For example
        /// "maintenance": 1 gives true, while a missing key or "maintenance": "true" gives false.
        /// </summary>
        private static bool JsonTruthy(string json, string key)
        {
            Match m = Regex.Match(json ?? "",
                "\"" + Regex.Escape(key) + "\"\\s*:\\s*(true|false|1|0)",
                RegexOptions.IgnoreCase);
            if (!m.Success) return false;
            string v = m.Groups[1].Value;
            return v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        private static string UnescapeJson(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // One pass, so an escaped backslash is never read again as the start of another escape.
            return Regex.Replace(s, "\\\\([\"\\\\/n])", m => m.Groups[1].Value == "n" ? "\n" : m.Groups[1].Value);
        }

        /// <summary>
        /// Both Ensure calls come first so that _newsHost and _newsItems exist before they are used
        /// below.
        /// </summary>
        private void RebuildNewsListUi()
        {
            EnsureNewsPanel();
            EnsureStubNewsItems();
            // Old labels are removed and disposed before the lists are cleared, which releases
            // their window handles. The two lists stay parallel: index i holds the link and the
            // date of item i.
            foreach (LinkLabel lnk in _newsLinks) { _newsHost.Controls.Remove(lnk); lnk.Dispose(); }
            foreach (Label lab in _newsDates) { _newsHost.Controls.Remove(lab); lab.Dispose(); }
            _newsLinks.Clear();
            _newsDates.Clear();

            foreach (var item in _newsItems)
            {
                var lnk = new LinkLabel
                {
                    AutoSize = false,
                    Text = item.Title ?? "",
                    LinkColor = Color.FromArgb(120, 190, 230),
                    ActiveLinkColor = Color.FromArgb(180, 220, 255),
                    VisitedLinkColor = Color.FromArgb(100, 160, 200),
                    BackColor = Color.Transparent,
                    Font = new Font("Tahoma", 9f, FontStyle.Regular),
                    LinkBehavior = LinkBehavior.HoverUnderline
                };
                // The URL is resolved once per item and captured by the handler. Process.Start
                // opens it with the shell's default handler, and any failure is ignored.
                string u = ResolveNewsItemUrl(item.Url);
                lnk.LinkClicked += (s, e) => { try { Process.Start(u); } catch { } };
                var lbl = new Label
                {
                    AutoSize = false,
                    Text = item.Date ?? "",
                    TextAlign = ContentAlignment.TopRight,
                    ForeColor = Color.FromArgb(220, 230, 220),
                    Font = new Font("Tahoma", 8.5f),
                    BackColor = Color.Transparent
                };
                // Positions are left unset here; LayoutNewsPanel places the new labels afterwards.
                _newsHost.Controls.Add(lnk);
                _newsHost.Controls.Add(lbl);
                _newsLinks.Add(lnk);
                _newsDates.Add(lbl);
            }
            LayoutNewsPanel();
        }

        private string ResolveNewsItemUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return "http://" + _host + ":" + PortalPort + "/";
            url = url.Trim();
            if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return url;
            if (url.StartsWith("/"))
                return "http://" + _host + ":" + PortalPort + url;
            return "http://" + _host + ":" + PortalPort + "/" + url;
        }

        /// <summary>
        /// Frees only the cached images and nulls the fields; the news controls themselves are left
        /// in place.
        /// </summary>
        private void DisposeNewsPanel()
        {
            if (_imgOfflineBanner != null) { _imgOfflineBanner.Dispose(); _imgOfflineBanner = null; }
            if (_imgShardEmblem != null) { _imgShardEmblem.Dispose(); _imgShardEmblem = null; }
            if (_imgOnlineBg != null) { _imgOnlineBg.Dispose(); _imgOnlineBg = null; }
        }

        // ---------- ripper: "Проверка версии" panel ----------

        private void EnsureRipFilesPanel()
        {
            // The panel is built once, so later calls return at once and callers may call this
            // freely.
            if (_ripHost != null) return;
            // Skins are loaded before the picture boxes below are given them.
            LoadRipSkins();
            _ripHost = new RipBufferedPanel { Visible = false, BackColor = RipBodyBack, BorderStyle = BorderStyle.None };
            _ripOuterBg = new PictureBox
            {
                SizeMode = PictureBoxSizeMode.StretchImage,
                BackColor = RipBodyBack,
                BorderStyle = BorderStyle.None,
                Image = _imgRipOuter
            };
            _ripListBg = new PictureBox
            {
                SizeMode = PictureBoxSizeMode.StretchImage,
                BackColor = RipBodyBack,
                BorderStyle = BorderStyle.None,
                Image = _imgRipList
            };
            _ripTitle = new Label
            {
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = RipTitleColor,
                BackColor = Color.Transparent,
                Font = new Font("Tahoma", 9f, FontStyle.Bold),
                Text = "Проверка версии"
            };
            _ripHeadName = MakeRipHead("Имя файла", ContentAlignment.MiddleLeft);
            _ripHeadSize = MakeRipHead("Размер", ContentAlignment.MiddleCenter);
            _ripHeadState = MakeRipHead("Состояние", ContentAlignment.MiddleLeft);
            _ripBody = new RipBufferedPanel { AutoScroll = true, BackColor = RipBodyBack, BorderStyle = BorderStyle.None };
            _ripBody.Paint += RipBody_Paint;
            _ripFooterCountLabel = MakeRipFooterLabel("Количество файлов:");
            _ripFooterCountValue = MakeRipFooterValue("0");
            _ripFooterSizeLabel = MakeRipFooterLabel("Общий размер:");
            _ripFooterSizeValue = MakeRipFooterValue("0");
            // The button starts hidden; ShowRipCancel controls its visibility and enabled state.
            _ripCancelBtn = new Button
            {
                Visible = false,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.Transparent,
                FlatAppearance = { BorderSize = 0, MouseDownBackColor = Color.Transparent, MouseOverBackColor = Color.Transparent },
                Size = new Size(105, 30),
                Cursor = Cursors.Hand,
                BackgroundImageLayout = ImageLayout.Center,
                BackgroundImage = Skin("cancel"),
                TabStop = false
            };
            _ripCancelBtn.Click += (s, e) => CancelClientUpdate();
            // The hover and pressed images fall back to the plain "cancel" skin when that variant
            // is missing. While the button is disabled, only MouseLeave changes its image, and it
            // restores the disabled skin.
            _ripCancelBtn.MouseEnter += (s, e) => { if (_ripCancelBtn.Enabled) _ripCancelBtn.BackgroundImage = Skin("cancel", "hover") ?? Skin("cancel"); };
            _ripCancelBtn.MouseLeave += (s, e) => { _ripCancelBtn.BackgroundImage = _ripCancelBtn.Enabled ? Skin("cancel") : Skin("cancel", "disabled"); };
            _ripCancelBtn.MouseDown += (s, e) => { if (_ripCancelBtn.Enabled) _ripCancelBtn.BackgroundImage = Skin("cancel", "down") ?? Skin("cancel"); };
            // After adding, the outer background is sent to the back and the rest are raised in
            // array order, so the cancel button ends topmost.
            _ripHost.Controls.Add(_ripOuterBg);
            _ripHost.Controls.Add(_ripListBg);
            _ripHost.Controls.Add(_ripTitle);
            _ripHost.Controls.Add(_ripHeadName);
            _ripHost.Controls.Add(_ripHeadSize);
            _ripHost.Controls.Add(_ripHeadState);
            _ripHost.Controls.Add(_ripBody);
            _ripHost.Controls.Add(_ripFooterCountLabel);
            _ripHost.Controls.Add(_ripFooterCountValue);
            _ripHost.Controls.Add(_ripFooterSizeLabel);
            _ripHost.Controls.Add(_ripFooterSizeValue);
            _ripHost.Controls.Add(_ripCancelBtn);
            Controls.Add(_ripHost);
            _ripOuterBg.SendToBack();
            foreach (Control c in new Control[] { _ripListBg, _ripTitle, _ripHeadName, _ripHeadSize, _ripHeadState, _ripBody, _ripFooterCountLabel, _ripFooterCountValue, _ripFooterSizeLabel, _ripFooterSizeValue, _ripCancelBtn })
                c.BringToFront();
        }

        // Cancel is offered while a repair or update is in flight.
        private void ShowRipCancel(bool show)
        {
            EnsureRipFilesPanel();
            if (_ripCancelBtn == null) return;
            // Enabled when asked to show and either a repair or an update is running, but visible
            // only during a repair. For example show=true, _updating=true and _repairRunning=false
            // leaves it enabled but hidden.
            var on = show && (_repairRunning || _updating);
            _ripCancelBtn.Visible = on && _repairRunning;
            _ripCancelBtn.Enabled = on;
            // The disabled image falls back to the plain skin when no "disabled" variant exists.
            _ripCancelBtn.BackgroundImage = !on
                ? (Skin("cancel", "disabled") ?? Skin("cancel"))
                : Skin("cancel");
            if (_ripCancelBtn.Visible) _ripCancelBtn.BringToFront();
        }

        private static Label MakeRipHead(string text, ContentAlignment align)
        {
            return new Label
            {
                AutoSize = false, Text = text, TextAlign = align, ForeColor = RipHeadColor,
                BackColor = Color.Transparent, Font = new Font("Tahoma", 9f, FontStyle.Bold)
            };
        }

        private static Label MakeRipFooterLabel(string text)
        {
            return new Label
            {
                AutoSize = true, Text = text, ForeColor = RipFooterColor,
                BackColor = Color.Transparent, Font = new Font("Tahoma", 9f, FontStyle.Regular)
            };
        }

        private static Label MakeRipFooterValue(string text)
        {
            return new Label
            {
                AutoSize = true, Text = text, ForeColor = RipFooterColor,
                BackColor = Color.Transparent, Font = new Font("Tahoma", 9f, FontStyle.Bold)
            };
        }

        /// <summary>
        /// Each image is loaded only while its field is null, so repeated calls reuse the cached
        /// images.
        /// </summary>
        private void LoadRipSkins()
        {
            if (_imgRipOuter == null) _imgRipOuter = Skin("bg_peers");
            if (_imgRipList == null) _imgRipList = Skin("bg_list_ripfiles");
            if (_imgRipTd == null) _imgRipTd = Skin("bg_list_ripfiles_td");
        }

        /// <summary>
        /// Frees the cached skins and nulls the fields, so LoadRipSkins loads them again on its
        /// next call.
        /// </summary>
        private void DisposeRipFilesPanel()
        {
            if (_imgRipOuter != null) { _imgRipOuter.Dispose(); _imgRipOuter = null; }
            if (_imgRipList != null) { _imgRipList.Dispose(); _imgRipList = null; }
            if (_imgRipTd != null) { _imgRipTd.Dispose(); _imgRipTd = null; }
        }

        private bool RipFilesPanelShowing()
        {
            // Counts as showing only when the panel has been created, is visible, and the current
            // tab is RipFiles.
            return _ripHost != null && _ripHost.Visible && _contentTab == ContentTab.RipFiles;
        }

        private void ShowRipFilesPanel(bool show)
        {
            EnsureRipFilesPanel();
            // Hiding only flips visibility; the locale, layout and z-order are refreshed only when
            // showing.
            _ripHost.Visible = show;
            if (!show) return;
            ApplyRipLocale();
            LayoutRipFilesPanel();
            _ripHost.BringToFront();
            // The chrome is raised after the panel so the buttons and login fields stay above it.
            RaiseChromeOverNews();
            _ripBody.Invalidate();
        }

        private void ApplyRipLocale()
        {
            if (_ripTitle == null) return;
            // Any _lang other than "eng" gets the Russian texts.
            bool en = _lang == "eng";
            _ripTitle.Text = en ? "Version check" : "Проверка версии";
            _ripHeadName.Text = en ? "File name" : "Имя файла";
            _ripHeadSize.Text = en ? "Size" : "Размер";
            _ripHeadState.Text = en ? "State" : "Состояние";
            _ripFooterCountLabel.Text = en ? "Files:" : "Количество файлов:";
            _ripFooterSizeLabel.Text = en ? "Total size:" : "Общий размер:";
        }

        private void LayoutRipFilesPanel()
        {
            EnsureRipFilesPanel();
            // DefaultRipFrame applies unless the news frame is at least 600 by 300.
            Rectangle f = DefaultRipFrame;
            if (_newsFrame.Width >= 600 && _newsFrame.Height >= 300)
            {
                // Match the online news panel, clamped so the footer fits the client height.
                f = new Rectangle(_newsFrame.X, Math.Min(_newsFrame.Y, 100), _newsFrame.Width, Math.Max(340, Math.Min(366, _newsFrame.Height + 8)));
            }
            _ripHost.SetBounds(f.X, f.Y, f.Width, f.Height);

            _ripOuterBg.SetBounds(0, 0, f.Width, f.Height);
            _ripTitle.SetBounds(0, 0, f.Width, 23);

            // Inner list panel, inset from the outer border.
            int lx = 7, ly = 26;
            // The 7px inset on each side gives f.Width - 14, capped at 701; a 720-wide frame gives
            // 701.
            int lw = Math.Min(701, f.Width - 14), lh = 252;
            _ripListBg.SetBounds(lx, ly, lw, lh);

            // Inside the inner panel: header row then scrollable file rows.
            int innerX = 12, innerY = 39;
            // The name and size widths must match those used in RipBody_Paint, so the headers line
            // up with the painted columns.
            int colName = 372, colSize = 142, colState = 155;
            _ripHeadName.SetBounds(innerX, innerY, colName, 20);
            _ripHeadSize.SetBounds(innerX + colName, innerY, colSize, 20);
            _ripHeadState.SetBounds(innerX + colName + colSize, innerY, colState, 20);
            _ripBody.SetBounds(innerX, 62, Math.Min(690, f.Width - 24), 207);

            // Footer strip under the list box; the cancel button sits at its right.
            int footerY = 286;
            _ripFooterCountLabel.Location = new Point(14, footerY);
            // Each value sits 6px after its label's preferred width, so it follows the label text
            // in either language.
            _ripFooterCountValue.Location = new Point(14 + _ripFooterCountLabel.PreferredWidth + 6, footerY);
            _ripFooterSizeLabel.Location = new Point(14, footerY + 18);
            _ripFooterSizeValue.Location = new Point(14 + _ripFooterSizeLabel.PreferredWidth + 6, footerY + 18);
            if (_ripCancelBtn != null)
                _ripCancelBtn.Location = new Point(Math.Max(14, f.Width - 105 - 16), footerY + 4);
        }

        private void RipBody_Paint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            using (var bg = new SolidBrush(RipBodyBack))
                g.FillRectangle(bg, e.ClipRectangle);
            // Rows are drawn in content coordinates, shifted by the panel's scroll offset.
            g.TranslateTransform(_ripBody.AutoScrollPosition.X, _ripBody.AutoScrollPosition.Y);

            List<RipRow> rows;
            // Painting works on a copy made under the lock, so the lock is not held while drawing
            // and the list cannot change mid-paint.
            lock (_ripLock) rows = new List<RipRow>(_ripRows);

            int clientW = Math.Max(1, _ripBody.ClientSize.Width);
            int colName = 372, colSize = 142;
            // The state column takes whatever width is left, at least 80; a 690px client gives
            // 176.
            int colState = Math.Max(80, clientW - colName - colSize);
            int y = 0;
            // The tiled texture covers the larger of the visible height and the estimated content
            // height.
            int viewH = Math.Max(_ripBody.ClientSize.Height, EstimateRipContentHeight(rows.Count));

            if (_imgRipTd != null)
            {
                using (var tile = new TextureBrush(_imgRipTd, System.Drawing.Drawing2D.WrapMode.Tile))
                    g.FillRectangle(tile, 0, 0, clientW, viewH);
            }

            using (Font rowFont = new Font("Tahoma", 9f, FontStyle.Regular))
            {
                for (int i = 0; i < rows.Count; i++)
                {
                    RipRow r = rows[i];
                    // Even-index rows are 22px and odd ones 26px, matching
                    // EstimateRipContentHeight.
                    int rowH = (i % 2 == 1) ? 26 : 22;
                    string nameText = (r.Path ?? "").Replace('\\', '/');
                    string sizeText = FormatRipBytes(r.Size);
                    // An explicit StateText takes precedence over the text derived from StateId.
                    string stateText = r.StateText ?? RipStateText(r.StateId);
                    var nameRect = new Rectangle(10, y, colName - 14, rowH);
                    var sizeRect = new Rectangle(colName, y, colSize - 20, rowH);
                    var stateRect = new Rectangle(colName + colSize + 15, y, colState - 20, rowH);
                    TextRenderer.DrawText(g, nameText, rowFont, nameRect, RipRowColor,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                    TextRenderer.DrawText(g, sizeText, rowFont, sizeRect, RipRowColor,
                        TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
                    TextRenderer.DrawText(g, stateText, rowFont, stateRect, RipRowColor,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                    y += rowH;
                }
            }

            // The hint is drawn only when the list is empty and no update is running.
            if (rows.Count == 0 && !_updating)
            {
                using (Font hint = new Font("Tahoma", 9f))
                using (var hb = new SolidBrush(RipHeadColor))
                {
                    string ht = _lang == "eng" ? "Click the hammer to run a full integrity check." : "Нажмите молоток, чтобы запустить полную проверку.";
                    g.DrawString(ht, hint, hb, 12, 12);
                }
            }
        }

        // Rows alternate 22px and 26px, so each pair takes 48px.
        private static int EstimateRipContentHeight(int rowCount)
        {
            // For example 5 rows give 2 * 48 + 22 + 4 = 122, which is the row heights 22 + 26 + 22
            // + 26 + 22 plus 4px padding.
            int pairs = rowCount / 2;
            int odd = rowCount % 2;
            return pairs * 48 + odd * 22 + 4;
        }

        private void RefreshRipBodyScroll(int rowCount)
        {
            if (_ripBody == null) return;
            // The minimum is at least the client height. It is assigned only when it changes, to
            // avoid repeated scroll layout.
            int contentH = Math.Max(EstimateRipContentHeight(rowCount), _ripBody.ClientSize.Height);
            var minSize = new Size(0, contentH);
            if (_ripBody.AutoScrollMinSize != minSize)
                _ripBody.AutoScrollMinSize = minSize;
        }

        private string RipStateText(int stateId)
        {
            bool en = _lang == "eng";
            // 0 is ok, 3 is not found, 4 and 5 are corrupted, -1 is checking and -2 is
            // downloading. Every other code, including 1 and 2, shows as an error.
            switch (stateId)
            {
                case 0: return en ? "Ok" : "Ок";
                case 3: return en ? "not found" : "не найден";
                case 4: case 5: return en ? "corrupted" : "поврежден";
                case -1: return en ? "checking…" : "проверка…";
                case -2: return en ? "downloading…" : "скачивание…";
                default: return en ? "error" : "ошибка";
            }
        }

        private static string FormatRipBytes(long n)
        {
            // Negative sizes are shown as 0. Digits are grouped in threes from the right with
            // spaces and no leading space, so 1234567 gives "1 234 567" and 123 gives "123".
            if (n < 0) n = 0;
            string s = n.ToString(System.Globalization.CultureInfo.InvariantCulture);
            var chars = new List<char>();
            int gappedDigits = 0;
            for (int i = s.Length - 1; i >= 0; i--)
            {
                chars.Add(s[i]);
                gappedDigits++;
                if (gappedDigits == 3 && i > 0) { chars.Add(' '); gappedDigits = 0; }
            }
            chars.Reverse();
            return new string(chars.ToArray());
        }
    }
}
