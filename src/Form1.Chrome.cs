using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using System.Timers;

namespace WindowsFormsApplication31
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Repaints every drawn layer on each invalidate. Each block checks its own visibility and
        /// size guards, so a hidden or zero-sized region is skipped and the rest still draw.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            // The base call runs first so the background and any Paint subscribers are done before
            // the text is drawn over them.
            base.OnPaint(e);
            var g = e.Graphics;
            // Grid-fitted ClearType keeps the small status and label text sharp on the dark
            // background.
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            // Fonts and brushes are created per paint and disposed when the using block ends, so
            // no GDI handles outlive the call.
            using (var bodyF = new Font("Segoe UI", 10.5f))
            using (var smallF = new Font("Segoe UI", 8.5f))
            using (var gold = new SolidBrush(Gold))
            using (var pale = new SolidBrush(Pale))
            using (var dim = new SolidBrush(Dim))
            {
                // The hand-drawn title and body appear only for tabs other than Prefs, News and
                // RipFiles, which have their own controls. For ServerStatus, BuildPanelBody
                // returns an empty string, so DrawNews exits early and only the title is drawn.
                if (!_hideNews && _contentTab != ContentTab.Prefs && _contentTab != ContentTab.News && _contentTab != ContentTab.RipFiles
                    && !NewsPanelShowing() && !RipFilesPanelShowing())
                {
                    var nr = _newsFrame;
                    var panelTitle = BuildPanelTitle();
                    using (var hdrF = new Font("Segoe UI", 11f, FontStyle.Bold))
                        g.DrawString(panelTitle, hdrF, gold, nr.X + 4, nr.Y + 4);
                    // The body starts 26 px below the frame top, under the title. Its height is
                    // the frame height minus 30, but never below 8, which is the smallest size
                    // DrawNews accepts.
                    var bodyRect = new Rectangle(nr.X, nr.Y + 26, nr.Width, Math.Max(8, nr.Height - 30));
                    DrawNews(g, bodyF, pale, bodyRect, BuildPanelBody());
                }

                // Any _lang value other than "eng" gives the Russian labels.
                if (_authVisible)
                {
                    using (var lab = new SolidBrush(AuthLabelColor))
                    using (var authLblF = new Font("Tahoma", 9f, FontStyle.Bold))
                    {
                        float ly = _authFrame.Y + 8;
                        // The password label sits one input height plus 6 px below the login
                        // label, so both line up with their input boxes.
                        float py = _authFrame.Y + 8 + AuthInputH + 6;
                        g.DrawString(_lang == "eng" ? "Login:" : "Логин:", authLblF, lab, _authFrame.X, ly);
                        g.DrawString(_lang == "eng" ? "Password:" : "Пароль:", authLblF, lab, _authFrame.X, py);
                    }
                }

                // The status text is drawn whenever the bar is shown and has a size. The graphical
                // bar is added only while an update is running.
                if (!_ui.Hides("bar") && _barRect.Width > 0 && _barRect.Height > 0)
                {
                    DrawStatusLine(g, smallF, _barRect);
                    if (_updating)
                    {
                        DrawOfficialProgress(g, smallF, _barRect);
                    }
                }

                if (!_ui.Hides("copyright") && !string.IsNullOrEmpty(_ui.Copyright)
                    && _copyrightFrame.Width > 0 && _copyrightFrame.Height > 0)
                    g.DrawString(_ui.Copyright, smallF, dim, _copyrightFrame);
                if (!_ui.Hides("lang") && _langFrame.Width > 0 && _langFrame.Height > 0)
                {
                    // Only the exact value "rus" shows the Russian label; any other value shows
                    // "Eng".
                    var langLabel = _lang == "rus" ? "Рус" : "Eng";
                    g.DrawString(langLabel, smallF, gold, _langFrame.X, _langFrame.Y);
                }
            }
        }

        /// <summary>
        /// Word-wraps text into the frame line by line and stops at the first line that would cross
        /// 8 px above the bottom. Empty or null text, or a frame smaller than 8×8, draws nothing.
        /// </summary>
        private void DrawNews(Graphics g, Font body, Brush pale, Rectangle frame, string text)
        {
            if (string.IsNullOrEmpty(text) || frame.Width < 8 || frame.Height < 8)
                return;
            // CRLF and lone CR are folded to LF first, so text from any platform splits into the
            // same lines.
            var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            float y = frame.Y + 8;
            foreach (var raw in lines)
            {
                var line = raw.Trim();
                if (line.Length == 0)
                {
                    // A blank source line adds 0.6 of a line height of space, which separates
                    // paragraphs without a full empty row.
                    y += body.GetHeight(g) * 0.6f;
                    continue;
                }

                while (line.Length > 0 && y < frame.Bottom - 8)
                {
                    int fit = line.Length;
                    // Characters are removed from the end until the substring fits the frame width
                    // less 12 px. The loop never goes below 20 characters, so a long unbroken
                    // word is still drawn, even if it overflows.
                    while (fit > 20 && g.MeasureString(line.Substring(0, fit), body).Width > frame.Width - 12)
                        fit--;
                    if (fit < line.Length)
                    {
                        // LastIndexOf searches backward from index fit. For example, if fit is 35
                        // and the last space at or before it is at index 30, the break moves to
                        // 30. A space at index 10 or less is ignored, so a line never breaks into
                        // a very short stub.
                        int sp = line.LastIndexOf(' ', fit);
                        if (sp > 10)
                            fit = sp;
                    }

                    var piece = line.Substring(0, fit).Trim();
                    g.DrawString(piece, body, pale, frame.X + 4, y);
                    y += body.GetHeight(g) + 3f;
                    // The rest starts right after the break, with leading spaces trimmed so the
                    // next row does not begin with a space.
                    line = line.Substring(fit).TrimStart();
                }

                // Once the frame is full, the remaining source lines are dropped without drawing.
                if (y >= frame.Bottom - 8)
                    return;
            }
        }

        private void closeButton_Click(object sender, EventArgs e)
        {
            RequestExit();
        }

        private void minimizeButton_Click(object sender, EventArgs e)
        {
            WindowState = FormWindowState.Minimized;
        }

        /// <summary>
        /// Starts an update only when one is pending and no update or check is already running, so
        /// repeated clicks do nothing while busy.
        /// </summary>
        private void updateButton_Click(object sender, EventArgs e)
        {
            if (_updatePending && !_updating && !_checking)
                StartUpdate(false, false);
        }

        /// <summary>
        /// The main button has three roles, in order of priority: cancel a running update, start a
        /// pending update, or play. The order matters, because a pending flag may still be set
        /// while an update is running.
        /// </summary>
        private void playButton_Click(object sender, EventArgs e)
        {
            if (_updating)
            {
                CancelClientUpdate();
                return;
            }

            if (_updatePending && !_checking)
            {
                StartUpdate(false, false);
                return;
            }

            Play();
        }

        private void forumButton_Click(object sender, EventArgs e)
        {
            OpenPortal(_forumLink);
        }

        private void registerButton_Click(object sender, EventArgs e)
        {
            OpenPortal(_registerLink);
        }

        private void accountButton_Click(object sender, EventArgs e)
        {
            OpenPortal(_accountLink);
        }

        /// <summary>
        /// MouseEnter and MouseHover set the same hover image, so the button shows hover at once
        /// and again after the hover delay.
        /// </summary>
        private void closeButton_MouseEnter(object sender, EventArgs e)
        {
            closeButton.BackgroundImage = Skin("close", "hover");
        }

        private void closeButton_MouseDown(object sender, MouseEventArgs e)
        {
            closeButton.BackgroundImage = Skin("close", "down");
        }

        private void closeButton_MouseHover(object sender, EventArgs e)
        {
            closeButton.BackgroundImage = Skin("close", "hover");
        }

        private void closeButton_MouseLeave(object sender, EventArgs e)
        {
            // Falls back to the base close image when no "noactive" variant exists, because Skin
            // returns null for a missing image here.
            closeButton.BackgroundImage = Skin("close", "noactive") ?? Skin("close");
        }

        private void minimizeButton_MouseDown(object sender, MouseEventArgs e)
        {
            minimizeButton.BackgroundImage = Skin("down", "down");
        }

        private void minimizeButton_MouseEnter(object sender, EventArgs e)
        {
            minimizeButton.BackgroundImage = Skin("down", "hover");
        }

        private void minimizeButton_MouseHover(object sender, EventArgs e)
        {
            minimizeButton.BackgroundImage = Skin("down", "hover");
        }

        private void minimizeButton_MouseLeave(object sender, EventArgs e)
        {
            minimizeButton.BackgroundImage = Skin("down", "noactive") ?? Skin("down");
        }

        /// <summary>
        /// The pressed image follows the same priority as playButton_Click, except that the update
        /// image also requires that the game is not running. If no case matches, the image stays as
        /// it is.
        /// </summary>
        private void playButton_MouseDown(object sender, MouseEventArgs e)
        {
            if (_updating)
            {
                // Tries the "super_cancel" image first and falls back to the plain "cancel" image.
                playButton.BackgroundImage = Skin("super_cancel", "down") ?? Skin("cancel", "down");
                return;
            }

            if (_updatePending && !_checking && !_playing)
            {
                playButton.BackgroundImage = Skin("update", "down");
                return;
            }

            if (_canPlay)
                playButton.BackgroundImage = Skin("play", "down");
        }

        private void playButton_MouseEnter(object sender, EventArgs e)
        {
            if (_updating)
            {
                playButton.BackgroundImage = Skin("super_cancel", "hover") ?? Skin("cancel", "hover");
                return;
            }

            if (_updatePending && !_checking && !_playing)
            {
                playButton.BackgroundImage = Skin("update", "hover");
                return;
            }

            if (_canPlay)
                playButton.BackgroundImage = Skin("play", "hover");
        }

        private void playButton_MouseHover(object sender, EventArgs e)
        {
            if (_updating)
            {
                playButton.BackgroundImage = Skin("super_cancel", "hover") ?? Skin("cancel", "hover");
                return;
            }

            if (_updatePending && !_checking && !_playing)
            {
                playButton.BackgroundImage = Skin("update", "hover");
                return;
            }

            if (_canPlay)
                playButton.BackgroundImage = Skin("play", "hover");
        }

        /// <summary>
        /// Leaving the button restores the image that matches the current state through
        /// ApplyPlayButtonState, not a fixed image.
        /// </summary>
        private void playButton_MouseLeave(object sender, EventArgs e)
        {
            ApplyPlayButtonState();
        }

        /// <summary>
        /// A click on the language label toggles the language, and a Shift+click on the progress bar
        /// starts a repair; both return before drag state is set, so they never move the window.
        /// </summary>
        private void Form1_MouseDown(object sender, MouseEventArgs e)
        {
            if (!_ui.Hides("lang") && _langFrame.Contains(e.Location))
            {
                ToggleLang();
                return;
            }
            // Shift+click on the progress bar starts the same repair as the hammer.
            if ((ModifierKeys & Keys.Shift) != 0 && !_ui.Hides("bar") && ProgressHitRect().Contains(e.Location))
            {
                BeginIntegrityCheck(false);
                return;
            }

            // Stores the press point in client coordinates as the drag offset used by
            // Form1_MouseMove.
            _dragging = true;
            _dragX = e.X;
            _dragY = e.Y;
        }

        private void Form1_MouseUp(object sender, MouseEventArgs e)
        {
            _dragging = false;
        }

        private void Form1_MouseMove(object sender, MouseEventArgs e)
        {
            // The hand cursor appears only over the visible language label, matching the click
            // area checked in Form1_MouseDown.
            Cursor = !_ui.Hides("lang") && _langFrame.Contains(e.Location) ? Cursors.Hand : Cursors.Default;
            if (_dragging)
            {
                // The new location is the cursor's screen position minus the stored offset, so the
                // point that was grabbed stays under the cursor.
                SetDesktopLocation(MousePosition.X - _dragX, MousePosition.Y - _dragY);
            }
        }

        private void forumButton_MouseDown(object sender, MouseEventArgs e)
        {
            forumButton.BackgroundImage = Skin("forum", "down");
        }

        private void forumButton_MouseEnter(object sender, EventArgs e)
        {
            forumButton.BackgroundImage = Skin("forum", "hover");
        }

        private void forumButton_MouseHover(object sender, EventArgs e)
        {
            forumButton.BackgroundImage = Skin("forum", "hover");
        }

        private void forumButton_MouseLeave(object sender, EventArgs e)
        {
            // Unlike the close and minimize buttons, the portal buttons return straight to the
            // base image on leave, with no "noactive" variant.
            forumButton.BackgroundImage = Skin("forum");
        }

        private void registerButton_MouseDown(object sender, MouseEventArgs e)
        {
            registerButton.BackgroundImage = Skin("registration", "down");
        }

        private void registerButton_MouseEnter(object sender, EventArgs e)
        {
            registerButton.BackgroundImage = Skin("registration", "hover");
        }

        private void registerButton_MouseHover(object sender, EventArgs e)
        {
            registerButton.BackgroundImage = Skin("registration", "hover");
        }

        private void registerButton_MouseLeave(object sender, EventArgs e)
        {
            registerButton.BackgroundImage = Skin("registration");
        }

        private void accountButton_MouseDown(object sender, MouseEventArgs e)
        {
            accountButton.BackgroundImage = Skin("account", "down");
        }

        private void accountButton_MouseEnter(object sender, EventArgs e)
        {
            accountButton.BackgroundImage = Skin("account", "hover");
        }

        private void accountButton_MouseHover(object sender, EventArgs e)
        {
            accountButton.BackgroundImage = Skin("account", "hover");
        }

        private void accountButton_MouseLeave(object sender, EventArgs e)
        {
            accountButton.BackgroundImage = Skin("account");
        }

        /// <summary>
        /// While an update runs, updateButton keeps its disabled look, so press and hover images are not
        /// applied.
        /// </summary>
        private void updateButton_MouseDown(object sender, MouseEventArgs e)
        {
            if (!_updating) updateButton.BackgroundImage = Skin("ok", "down");
        }

        private void updateButton_MouseEnter(object sender, EventArgs e)
        {
            if (!_updating) updateButton.BackgroundImage = Skin("ok", "hover");
        }

        private void updateButton_MouseHover(object sender, EventArgs e)
        {
            if (!_updating) updateButton.BackgroundImage = Skin("ok", "hover");
        }

        private void updateButton_MouseLeave(object sender, EventArgs e)
        {
            // On leave, the disabled image is shown during an update and the normal one otherwise.
            updateButton.BackgroundImage = _updating ? Skin("ok", "disabled") : Skin("ok");
        }

        private void Form1_Load(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// The news panel is created here because the Show*Panel calls in SetActiveTab use
        /// _newsHost and must not find it null.
        /// </summary>
        private void EnsureContentChrome()
        {
            EnsureNewsPanel();
        }

        /// <summary>
        /// Switches the content tab and brings the hosted panels, the toolbar highlight and the
        /// drawn title in line with it. All four panels are shown or hidden on every call, so only
        /// the panel for the chosen tab stays visible.
        /// </summary>
        private void SetActiveTab(ContentTab tab)
        {
            EnsureContentChrome();
            _contentTab = tab;
            switch (tab)
            {
                // These keys must match the strings returned by WidgetTabKey, because
                // RefreshToolbarActive compares the two to find the highlighted toolbar button.
                case ContentTab.News: _activeTabKey = "news"; break;
                case ContentTab.ServerStatus: _activeTabKey = "serverstatus"; break;
                case ContentTab.RipFiles: _activeTabKey = "ripfiles"; break;
                case ContentTab.Prefs: _activeTabKey = "prefs"; break;
            }

            // Prefs and News are suppressed while _hideNews is set, but RipFiles and ServerStatus
            // still show.
            var showPrefs = tab == ContentTab.Prefs && !_hideNews;
            var showNews = tab == ContentTab.News && !_hideNews;
            var showRip = tab == ContentTab.RipFiles;
            var showStatus = tab == ContentTab.ServerStatus;

            // Panels are built just before they are shown, so the Show calls below always find
            // them created.
            if (showPrefs)
                EnsurePrefsPanel();
            if (showStatus)
                EnsureServerStatusPanel();

            ShowPrefsPanel(showPrefs);
            ShowNewsPanel(showNews);
            ShowRipFilesPanel(showRip);
            ShowServerStatusPanel(showStatus);
            // Runs after the panels are shown so that the window chrome stays above the panel that
            // was just raised.
            RaiseChromeOverNews();
            RefreshToolbarActive();
            // Triggers a repaint because OnPaint decides whether to draw the title from
            // _contentTab.
            Invalidate();
        }

        /// <summary>
        /// Highlights the toolbar button whose WidgetVisual.TabKey matches _activeTabKey, ignoring
        /// case. Buttons without a WidgetVisual tag are skipped.
        /// </summary>
        private void RefreshToolbarActive()
        {
            foreach (var btn in _extraButtons)
            {
                var vis = btn.Tag as WidgetVisual;
                if (vis == null)
                    continue;
                // An empty TabKey never counts as active, so actions that map to "" through
                // WidgetTabKey never get highlighted.
                var active = !string.IsNullOrEmpty(vis.TabKey)
                             && string.Equals(vis.TabKey, _activeTabKey, StringComparison.OrdinalIgnoreCase);
                // A button with no Active image shows its Normal image even when active. If that
                // image is also null, the current background is left as it is.
                Image img = active ? (vis.Active ?? vis.Normal) : vis.Normal;
                if (img != null)
                    btn.BackgroundImage = img;
            }
        }

        /// <summary>
        /// Maps a toolbar action name to a tab key. The name is trimmed and lowercased, and both
        /// "repair" and "ripfiles" give "ripfiles". An unknown or null action gives an empty
        /// string.
        /// </summary>
        private static string WidgetTabKey(string action)
        {
            switch ((action ?? "").Trim().ToLowerInvariant())
            {
                case "news": return "news";
                case "serverstatus": return "serverstatus";
                case "prefs": return "prefs";
                case "repair":
                case "ripfiles": return "ripfiles";
                default: return "";
            }
        }

        /// <summary>
        /// Supplies the body text that OnPaint passes to DrawNews. Any tab not listed, including
        /// News, shows _news, or _hint when there is no news yet.
        /// </summary>
        private string BuildPanelBody()
        {
            switch (_contentTab)
            {
                case ContentTab.ServerStatus:
                    return "";
                case ContentTab.RipFiles:
                    return BuildRipFilesText();
                case ContentTab.Prefs:
                    return "";
                default:
                    return !string.IsNullOrEmpty(_news) ? _news : _hint;
            }
        }

        /// <summary>
        /// Any _lang other than "eng" gives the Russian titles. A tab value not listed in the
        /// switch gets the News title.
        /// </summary>
        private string BuildPanelTitle()
        {
            if (_lang == "eng")
            {
                switch (_contentTab)
                {
                    case ContentTab.ServerStatus: return "Server status";
                    case ContentTab.RipFiles: return "Integrity check";
                    case ContentTab.Prefs: return "Settings";
                    default: return "News";
                }
            }

            switch (_contentTab)
            {
                case ContentTab.ServerStatus: return "Статус серверов";
                case ContentTab.RipFiles: return "Проверка целостности";
                case ContentTab.Prefs: return "Настройки";
                default: return "Новости";
            }
        }

        /// <summary>
        /// Builds the plain-text body for the integrity-check tab: a title, a blank line, then
        /// progress, the last status, or usage instructions.
        /// </summary>
        private string BuildRipFilesText()
        {
            var sb = new StringBuilder();
            sb.AppendLine(BuildPanelTitle());
            sb.AppendLine();
            if (_updating)
            {
                sb.AppendLine(string.IsNullOrEmpty(_dlText)
                    ? "Идёт проверка файлов…"
                    : _dlText);
                // The cast cuts off the fraction, so a _progress01 of 0.999 shows 99%. This value
                // is not clamped, unlike in DrawStatusLine.
                sb.AppendLine(((int)(_progress01 * 100f)) + "%");
            }
            else if (!string.IsNullOrEmpty(_ripStatus))
            {
                sb.AppendLine(_ripStatus);
            }
            else
            {
                sb.AppendLine("Нажмите молоток ещё раз, чтобы запустить полную проверку");
                sb.AppendLine("и восстановление повреждённых файлов клиента.");
                sb.AppendLine();
                sb.AppendLine("Shift+клик по полосе прогресса — тот же ремонт.");
            }

            // TrimEnd removes the newline left by the last AppendLine, so DrawNews gets no empty
            // last row.
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Starts a repair pass and shows its tab. If an update is already running, it only
        /// switches to the tab so the running progress can be seen, and starts nothing new.
        /// </summary>
        private void BeginIntegrityCheck(bool fromPrefsReinstall)
        {
            if (_updating)
            {
                SetActiveTab(ContentTab.RipFiles);
                return;
            }

            // The status line is set and the old rows cleared before the tab switch, so the panel
            // first shows the new run and not the previous result.
            _ripStatus = fromPrefsReinstall
                ? "Переустановка…"
                : "Запуск проверки…";
            ClearRipRows();
            SetActiveTab(ContentTab.RipFiles);
            StartUpdate(false, true);
        }

        private static string ToolbarTip(string action)
        {
            switch ((action ?? "").ToLowerInvariant())
            {
                case "news": return "Новости";
                case "serverstatus": return "Статус серверов";
                case "prefs": return "Настройки";
                case "repair":
                case "ripfiles": return "Проверка целостности";
                default: return "";
            }
        }

        /// <summary>
        /// Disposes any previously loaded images before reloading, so calling this again after a
        /// skin change does not leak bitmaps. Skins that are missing leave their fields null.
        /// </summary>
        private void LoadProgressSkins()
        {
            DisposeProgressSkins();
            _pbFrame = Skin("progressbar");
            _pbFill = Skin("progressbar_big_line");
            _pbFillStop = Skin("progressbar_big_line_stop");
            _pbSmall = Skin("progressbar_small_line");
            _pbSmallStop = Skin("progressbar_small_line_stop");
        }

        private void DisposeProgressSkins()
        {
            // Each field is set to null after dispose, so a second call is harmless and the
            // drawing code takes its fallback path and never touches a disposed image.
            if (_pbFrame != null) { _pbFrame.Dispose(); _pbFrame = null; }
            if (_pbFill != null) { _pbFill.Dispose(); _pbFill = null; }
            if (_pbFillStop != null) { _pbFillStop.Dispose(); _pbFillStop = null; }
            if (_pbSmall != null) { _pbSmall.Dispose(); _pbSmall = null; }
            if (_pbSmallStop != null) { _pbSmallStop.Dispose(); _pbSmallStop = null; }
        }

        /// <summary>
        /// Gives the rectangle that the bar is drawn in. An empty bar becomes a fixed default
        /// rectangle. A bar at least 300 wide but shorter than 24 is moved up by
        /// 11 px (not above 0) and set to 34 px high. Any other bar is returned unchanged.
        /// </summary>
        private static Rectangle NormalizeBarRect(Rectangle bar)
        {
            if (bar.Width <= 0 || bar.Height <= 0)
                return new Rectangle(186, 499, 376, 34);
            if (bar.Height < 24 && bar.Width >= 300)
                return new Rectangle(bar.X, Math.Max(0, bar.Y - 11), bar.Width, 34);
            return bar;
        }

        /// <summary>
        /// Inner track of the main bar: inset PbInsetL on both sides and PbInsetT top and bottom,
        /// capped at PbFillW by PbFillH, and never smaller than 1×1.
        /// </summary>
        private Rectangle ProgressFillRect(Rectangle frame)
        {
            int left = frame.X + PbInsetL;
            int top = frame.Y + PbInsetT;
            int w = Math.Min(PbFillW, Math.Max(1, frame.Width - PbInsetL - PbInsetL));
            int h = Math.Min(PbFillH, Math.Max(1, frame.Height - PbInsetT - PbInsetT));
            return new Rectangle(left, top, w, h);
        }

        /// <summary>
        /// The per-file bar is a fixed PbSmallH strip, PbSmallInsetL in from the left and
        /// PbSmallInsetT down. Its width is the frame width less PbSmallInsetL and 12 px, capped at
        /// PbFillW and at least 1.
        /// </summary>
        private Rectangle ProgressSmallRect(Rectangle frame)
        {
            int left = frame.X + PbSmallInsetL;
            int top = frame.Y + PbSmallInsetT;
            int w = Math.Min(PbFillW, Math.Max(1, frame.Width - PbSmallInsetL - 12));
            return new Rectangle(left, top, w, PbSmallH);
        }

        private void DrawStatusLine(Graphics g, Font small, Rectangle bar)
        {
            var frame = NormalizeBarRect(bar);
            // Labels sit 28 px above the normalized bar, clamped at the top of the window.
            int labelY = Math.Max(0, frame.Y - 28);

            using (var fileBrush = new SolidBrush(StatusFileColor))
            using (var sizeBrush = new SolidBrush(StatusSizeColor))
            {
                if (_updating)
                {
                    // Progress is clamped to 0..1. For example, 0.375 gives 37%, shown on the
                    // right, and also on the left when there is no _dlText.
                    float pct = Math.Max(0f, Math.Min(1f, _progress01));
                    var left = string.IsNullOrEmpty(_dlText) ? string.Concat((int)(pct * 100f), "%") : _dlText;
                    g.DrawString(left, small, fileBrush, frame.X, labelY);
                    var right = ((int)(pct * 100f)).ToString() + "%";
                    var size = g.MeasureString(right, small);
                    g.DrawString(right, small, sizeBrush, frame.Right - size.Width, labelY);
                }
                else if (!string.IsNullOrEmpty(_hint))
                {
                    g.DrawString(_hint, small, fileBrush, frame.X, labelY);
                }
            }
        }

        /// <summary>
        /// Draws the main bar, then an optional per-file bar, using skin images when loaded and
        /// solid fills when not.
        /// </summary>
        private void DrawOfficialProgress(Graphics g, Font small, Rectangle bar)
        {
            if (!_updating) return;

            var frame = NormalizeBarRect(bar);
            float pct = Math.Max(0f, Math.Min(1f, _progress01));

            if (_pbFrame != null)
                g.DrawImage(_pbFrame, frame);
            else
            {
                // The fallback frame is a translucent fill with a one-pixel rim. The rim is drawn
                // at width minus 1 and height minus 1 so it stays inside the frame.
                using (var bg = new SolidBrush(Color.FromArgb(80, 12, 20, 16)))
                    g.FillRectangle(bg, frame);
                using (var rim = new Pen(Color.FromArgb(120, 100, 120, 110)))
                    g.DrawRectangle(rim, frame.X, frame.Y, frame.Width - 1, frame.Height - 1);
            }

            var inner = ProgressFillRect(frame);
            // Fill width is the track width times progress. For example, a 300 px track at 0.42
            // gives 126 px, and at 0 nothing is drawn.
            int fillW = (int)(inner.Width * pct);
            if (fillW > 0)
            {
                var fill = _pbFill;
                if (fill != null)
                {
                    // The image is cropped from its left edge to the fill width. It is stretched
                    // only if it is narrower than the fill.
                    var src = new Rectangle(0, 0, Math.Min(fill.Width, fillW), fill.Height);
                    var dst = new Rectangle(inner.X, inner.Y, fillW, inner.Height);
                    var clip = g.Clip;
                    // The clip is narrowed to the fill area while drawing and the saved clip is
                    // put back afterwards, so later drawing in this paint is not clipped.
                    g.SetClip(dst, System.Drawing.Drawing2D.CombineMode.Intersect);
                    g.DrawImage(fill, dst, src, GraphicsUnit.Pixel);
                    g.Clip = clip;
                }
                else
                {
                    using (var blue = new SolidBrush(Color.FromArgb(0, 140, 220)))
                        g.FillRectangle(blue, inner.X, inner.Y, fillW, inner.Height);
                }
            }

            // A negative _progressFile01 hides the per-file bar, and it is also skipped when no
            // small-line skin is loaded.
            if (_progressFile01 >= 0f && _pbSmall != null)
            {
                float fp = Math.Max(0f, Math.Min(1f, _progressFile01));
                var smallRect = ProgressSmallRect(frame);
                int sw = (int)(smallRect.Width * fp);
                if (sw > 0)
                {
                    // At 99.9% or more the "stop" image is used, if loaded, to show that the file
                    // is complete.
                    var img = (fp >= 0.999f && _pbSmallStop != null) ? _pbSmallStop : _pbSmall;
                    var src = new Rectangle(0, 0, Math.Min(img.Width, sw), img.Height);
                    var dst = new Rectangle(smallRect.X, smallRect.Y, sw, smallRect.Height);
                    var clip2 = g.Clip;
                    g.SetClip(dst, System.Drawing.Drawing2D.CombineMode.Intersect);
                    g.DrawImage(img, dst, src, GraphicsUnit.Pixel);
                    g.Clip = clip2;
                }
            }
        }

        /// <summary>
        /// Widens the normalized bar to make a larger click area: 18 px above, 4 px below and 40 px
        /// to the right.
        /// </summary>
        private Rectangle ProgressHitRect()
        {
            var f = NormalizeBarRect(_barRect);
            return new Rectangle(f.X, f.Y - 18, f.Width + 40, f.Height + 22);
        }

        /// <summary>
        /// Builds the news panel controls once. Later calls return at once because _newsHost is
        /// already set. Position and visibility are left to LayoutNewsPanel and ShowNewsPanel.
        /// </summary>
        private void EnsureNewsPanel()
        {
            if (_newsHost != null)
                return;

            // Images and placeholder items are prepared first, because the picture boxes below
            // take their images when they are created.
            LoadNewsOfflineImages();
            EnsureStubNewsItems();

            _newsHost = new Panel
            {
                Visible = false,
                BackColor = Color.FromArgb(10, 20, 16),
                BorderStyle = BorderStyle.None
            };

            _newsOnlineBg = new PictureBox
            {
                SizeMode = PictureBoxSizeMode.StretchImage,
                BackColor = Color.FromArgb(10, 20, 16),
                BorderStyle = BorderStyle.None,
                Image = _imgOnlineBg,
                Visible = false
            };

            _newsBannerImage = new PictureBox
            {
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent,
                BorderStyle = BorderStyle.None,
                Image = _imgShardEmblem ?? _imgOfflineBanner,
                Visible = true
            };

            _newsBannerTextHost = new Panel
            {
                Visible = false,
                BackColor = Color.FromArgb(18, 32, 28)
            };
            _newsBannerTitle = new Label
            {
                AutoSize = false,
                ForeColor = Color.FromArgb(232, 196, 90),
                Font = new Font("Georgia", 16f, FontStyle.Bold),
                BackColor = Color.Transparent,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                Text = _newsBannerHeading
            };
            _newsBannerBody = new Label
            {
                AutoSize = false,
                ForeColor = Color.FromArgb(240, 216, 120),
                Font = new Font("Georgia", 11f, FontStyle.Regular),
                BackColor = Color.Transparent,
                Text = _newsBannerText
            };
            _newsBannerTextHost.Controls.Add(_newsBannerTitle);
            _newsBannerTextHost.Controls.Add(_newsBannerBody);

            _newsListHeader = new Label
            {
                AutoSize = true,
                Text = "НОВОСТИ",
                ForeColor = Color.FromArgb(230, 200, 74),
                Font = new Font("Tahoma", 10f, FontStyle.Bold),
                BackColor = Color.Transparent
            };

            _newsHost.Controls.Add(_newsOnlineBg);
            _newsHost.Controls.Add(_newsBannerImage);
            _newsHost.Controls.Add(_newsBannerTextHost);
            _newsHost.Controls.Add(_newsListHeader);
            Controls.Add(_newsHost);
            // Runs last, once the host and header exist, so the list rows can be added to the
            // finished host.
            RebuildNewsListUi();
        }

        /// <summary>
        /// Fills _newsItems with fixed placeholder entries only when the list is null or empty, so
        /// a feed that has already loaded is never replaced.
        /// </summary>
        private void EnsureStubNewsItems()
        {
            if (_newsItems != null && _newsItems.Count > 0)
                return;
            _newsItems = new List<NewsItem>
            {
                new NewsItem { Title = "[18.06] Установка обновления (заглушка)", Date = "17.06.2020", Url = "/" },
                new NewsItem { Title = "Добро пожаловать на шард (заглушка)", Date = DateTime.Now.ToString("dd.MM.yyyy"), Url = "/" },
                new NewsItem { Title = "Регистрация и кристаллы на портале", Date = "01.12.2026", Url = "/#register" },
                new NewsItem { Title = "Лавка редкостей и вендоры", Date = "20.11.2026", Url = "/itemmall/" }
            };
        }

        private void LoadNewsOfflineImages()
        {
            // Each image is loaded only while its field is null. The sources are tried in
            // different orders: the banner tries the skin first, the emblem tries the relative
            // file first, and the online background tries jpg, then png, then the skin.
            if (_imgOfflineBanner == null)
                _imgOfflineBanner = Skin("offline_banner") ?? FormSkins.LoadRelative("news/offline_banner.png");
            if (_imgShardEmblem == null)
                _imgShardEmblem = FormSkins.LoadRelative("news/shard_emblem.png") ?? Skin("shard_emblem");
            if (_imgOnlineBg == null)
                _imgOnlineBg = FormSkins.LoadRelative("news/online_bg.jpg")
                               ?? FormSkins.LoadRelative("news/online_bg.png")
                               ?? Skin("online_bg");
        }

        /// <summary>
        /// Positions the news host, banner and list rows inside _newsFrame. A frame smaller than
        /// 40×40 hides the host instead. The online and offline layouts differ only in how the
        /// banner area and the list top are found.
        /// </summary>
        private void LayoutNewsPanel()
        {
            EnsureNewsPanel();
            var pr = _newsFrame;
            if (pr.Width < 40 || pr.Height < 40)
            {
                _newsHost.Visible = false;
                return;
            }

            _newsHost.SetBounds(pr.X, pr.Y, pr.Width, pr.Height);

            const int bannerInset = 20;
            // The list takes 68% of the panel width but at least 280 px.
            int listW = Math.Max(280, (int)(pr.Width * 0.68));

            int listTop;
            if (!_newsOffline)
            {
                // The text block below the emblem is a third of the panel height, clamped to
                // 100..130. For example, a height of 360 gives 120, so listTop is 240 and stackH
                // is 232.
                int textBlockH = Math.Min(130, Math.Max(100, pr.Height / 3));
                listTop = pr.Height - textBlockH;
                int stackH = Math.Max(80, listTop - 8);

                int embW = Math.Min(pr.Width - 24, Math.Max(220, (int)(pr.Width * 0.48)));
                int embH = stackH;
                // Keeps the emblem's aspect ratio. For example, with embW 240 and a square emblem,
                // embH would be 240; that exceeds a stackH of 232, so both become 232.
                if (_imgShardEmblem != null && _imgShardEmblem.Width > 0 && _imgShardEmblem.Height > 0)
                {
                    double asp = _imgShardEmblem.Width / (double)_imgShardEmblem.Height;
                    embH = (int)Math.Round(embW / asp);
                    if (embH > stackH)
                    {
                        embH = stackH;
                        embW = (int)Math.Round(embH * asp);
                    }
                }

                int embX = (pr.Width - embW) / 2;
                int embY = Math.Max(4, (stackH - embH) / 2);
                _newsBannerImage.SetBounds(embX, embY, embW, embH);
                _newsBannerTextHost.SetBounds(0, 0, pr.Width, stackH);
                _newsBannerTitle.SetBounds(bannerInset, 40, pr.Width - bannerInset * 2, 36);
                _newsBannerBody.SetBounds(bannerInset, 82, pr.Width - bannerInset * 2, Math.Max(40, stackH - 110));
            }
            else
            {
                // This aspect ratio is used only when no offline banner image is loaded.
                double bannerAspect = 2.8117647058823527;
                if (_imgOfflineBanner != null && _imgOfflineBanner.Height > 0)
                    bannerAspect = _imgOfflineBanner.Width / (double)_imgOfflineBanner.Height;
                // The banner height follows the panel width and aspect ratio. It is raised to at
                // least 140, then capped at the panel height minus 120, and the cap wins on a
                // short panel. For example, a 560 px width with a 2.8 ratio gives 200.
                int bannerH = (int)Math.Round(pr.Width / bannerAspect);
                if (bannerH < 140)
                    bannerH = 140;
                if (bannerH > pr.Height - 120)
                    bannerH = pr.Height - 120;
                listTop = bannerH + 4;
                _newsBannerImage.SetBounds(0, 0, pr.Width, bannerH);
                _newsBannerTextHost.SetBounds(0, 0, pr.Width, bannerH);
                _newsBannerTitle.SetBounds(bannerInset, 40, pr.Width - bannerInset * 2, 36);
                _newsBannerBody.SetBounds(bannerInset, 82, pr.Width - bannerInset * 2, Math.Max(40, bannerH - 110));
            }

            _newsListTop = listTop;
            _newsListW = listW;
            _newsListHeader.Location = new Point(12, listTop + 8);
            _newsListHeader.BringToFront();

            int lineY = listTop + 30;
            // Each row puts the date in a 78 px column at the right of the list width, and the
            // link takes the rest less an 8 px gap, but at least 40 px. Rows are 22 px apart,
            // starting 30 px below listTop. _newsDates must have at least as many entries as
            // _newsLinks.
            int linkW = listW - 24;
            const int dateW = 78;
            for (int i = 0; i < _newsLinks.Count; i++)
            {
                _newsLinks[i].SetBounds(12, lineY, Math.Max(40, linkW - dateW - 8), 18);
                _newsDates[i].SetBounds(12 + linkW - dateW, lineY, dateW, 18);
                _newsLinks[i].BringToFront();
                _newsDates[i].BringToFront();
                lineY += 22;
            }
        }

        /// <summary>
        /// True only when the host exists, is visible and News is the current tab. OnPaint uses it
        /// to avoid drawing text over the panel.
        /// </summary>
        private bool NewsPanelShowing()
        {
            return _newsHost != null && _newsHost.Visible && _contentTab == ContentTab.News;
        }

        private void ShowNewsPanel(bool show)
        {
            EnsureNewsPanel();
            _newsHost.Visible = show;
            if (!show)
                return;
            // Until server status is known, the panel shows the online layout. After that it goes
            // offline when the login is not authorized, the front end check failed, or maintenance
            // is on.
            if (!_statusReady)
                ApplyNewsOfflineState(false);
            else
                ApplyNewsOfflineState(!_auth || !_frontEnd || _maintenance);
            // Layout runs after the offline state is applied because it branches on _newsOffline.
            // The feed request comes after raising the chrome, so the panel is already in place
            // while news loads.
            LayoutNewsPanel();
            _newsHost.BringToFront();
            RaiseChromeOverNews();
            RequestNewsFeed(false);
        }
    }
}
