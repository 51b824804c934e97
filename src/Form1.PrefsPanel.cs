/*
 * Keeps the launcher's list of repaired files and its count and size footer, and builds the
 * settings panel with its skinned buttons. Rows are changed under _ripLock from any thread, and
 * the footer, scroll range and list redraw are then marshalled to the UI thread. The settings
 * panel is built lazily on first use. ShowPrefsPanel then applies the language, lays the panel out
 * and loads the saved values. Each checkbox or select change compares a snapshot of the UI with
 * the loaded and default snapshots, and that comparison enables Apply, Cancel and Reset.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.Collections.Generic;

namespace WindowsFormsApplication31
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Formats a byte count with Russian unit suffixes, one decimal truncated rather than
        /// rounded, and a comma as separator. For example, 1536 gives "1,5 КБ" and 1048575 gives
        /// "1023,9 КБ", not 1024. Values under 1024 (negatives included) print as whole bytes.
        /// </summary>
        private static string FineRipSize(long n)
        {
            if (n < 1024) return n.ToString(CultureInfo.InvariantCulture) + " Б";
            // The floor of value*10, divided by 10, truncates to one decimal. The "0.#" format
            // drops a trailing ",0", so 2048 prints "2 КБ".
            if (n < 1024 * 1024) return (Math.Floor((n / 1024.0) * 10) / 10.0).ToString("0.#", CultureInfo.InvariantCulture).Replace('.', ',') + " КБ";
            if (n < 1024L * 1024 * 1024) return (Math.Floor((n / 1024.0 / 1024.0) * 10) / 10.0).ToString("0.#", CultureInfo.InvariantCulture).Replace('.', ',') + " МБ";
            return (Math.Floor((n / 1024.0 / 1024.0 / 1024.0) * 10) / 10.0).ToString("0.#", CultureInfo.InvariantCulture).Replace('.', ',') + " ГБ";
        }

        /// <summary>
        /// Empties the list and brings the footer, scroll range and body in line with it. It
        /// touches controls directly, so it must be called on the UI thread.
        /// </summary>
        private void ClearRipRows()
        {
            lock (_ripLock) _ripRows.Clear();
            UpdateRipFooter(0, 0);
            RefreshRipBodyScroll(0);
            if (_ripBody != null) _ripBody.Invalidate();
        }

        private void UpdateRipFooter(int count, long totalSize)
        {
            if (_ripFooterCountValue != null)
                _ripFooterCountValue.Text = count.ToString(CultureInfo.InvariantCulture);
            if (_ripFooterSizeValue != null)
                _ripFooterSizeValue.Text = FineRipSize(totalSize);
        }

        /// <summary>
        /// Replaces the whole list with the given rows and skips null entries. A null list leaves
        /// it empty.
        /// </summary>
        private void PublishRipRows(IList<RipRow> rows)
        {
            long total = 0;
            lock (_ripLock)
            {
                _ripRows.Clear();
                if (rows != null)
                    foreach (RipRow r in rows)
                        if (r != null) { _ripRows.Add(r); total += Math.Max(0, r.Size); }
            }
            int count;
            // The count is read under the lock and the lambda captures the local, so the UI update
            // uses the count from this publish.
            lock (_ripLock) count = _ripRows.Count;
            if (InvokeRequired)
            {
                // From a worker thread the refresh is queued with BeginInvoke, so the caller does
                // not wait. If BeginInvoke throws, for example when the window handle is gone,
                // that refresh is dropped.
                try { BeginInvoke((Action)(delegate { UpdateRipFooter(count, total); RefreshRipBodyScroll(count); if (_ripBody != null) _ripBody.Invalidate(); })); } catch { }
                return;
            }
            UpdateRipFooter(count, total);
            RefreshRipBodyScroll(count);
            if (_ripBody != null) _ripBody.Invalidate();
        }

        /// <summary>
        /// Adds or replaces the row for one path and refreshes the UI unless the refresh is
        /// throttled. Paths are matched with backslashes turned into forward slashes and case
        /// ignored, so "A\b.dat" and "a/B.dat" are the same row.
        /// </summary>
        private void UpsertRipRow(string path, long size, int stateId)
        {
            if (string.IsNullOrEmpty(path)) return;
            path = path.Replace('\\', '/');
            lock (_ripLock)
            {
                int found = -1;
                for (int i = 0; i < _ripRows.Count; i++)
                    if (string.Equals(_ripRows[i].Path, path, StringComparison.OrdinalIgnoreCase)) { found = i; break; }
                // A new RipRow object replaces the old one rather than being edited in place, and
                // its state text is derived from stateId.
                RipRow row = new RipRow { Path = path, Size = size, StateId = stateId, StateText = RipStateText(stateId) };
                if (found >= 0) _ripRows[found] = row;
                else _ripRows.Add(row);
            }
            long total = 0;
            int count;
            // Count and total are recomputed in a second lock section from the full list, so they
            // include changes from other threads.
            lock (_ripLock)
            {
                count = _ripRows.Count;
                foreach (RipRow r in _ripRows) total += Math.Max(0, r.Size);
            }
            int now = Environment.TickCount;
            // The unchecked subtraction keeps the interval right when Environment.TickCount wraps
            // from int.MaxValue to negative.
            bool throttle = unchecked(now - _ripUiTick) < 120;
            // Within 120 ms of the last refresh, states -1, -2, 3, 4 and 5 skip the UI update. Any
            // other state always refreshes and resets the timer. The rows are already stored, so a
            // skipped update shows up on the next refresh.
            if (throttle && (stateId == -1 || stateId == -2 || stateId == 3 || stateId == 4 || stateId == 5))
                return;
            _ripUiTick = now;
            if (InvokeRequired)
            {
                try { BeginInvoke((Action)(delegate { UpdateRipFooter(count, total); RefreshRipBodyScroll(count); if (_ripBody != null) _ripBody.Invalidate(); })); } catch { }
                return;
            }
            UpdateRipFooter(count, total);
            RefreshRipBodyScroll(count);
            if (_ripBody != null) _ripBody.Invalidate();
        }

        /// <summary>
        /// Returns state 3 when the file does not exist or the reason is "missing", ignoring case.
        /// Any other reason, null included, gives 4 for an existing file.
        /// </summary>
        private static int RipStateFromReason(string reason, bool exists)
        {
            if (!exists || string.Equals(reason, "missing", StringComparison.OrdinalIgnoreCase)) return 3;
            return 4;
        }

        /// <summary>
        /// In English mode it tries prefs/eng/&lt;stem&gt;.gif, then .png. If neither loads, or the
        /// language is not English, it falls back to the shared skin by stem.
        /// </summary>
        private Image PrefsSkinLocalized(string stem)
        {
            if (_lang == "eng")
            {
                Image eng = FormSkins.LoadRelative("prefs/eng/" + stem + ".gif")
                    ?? FormSkins.LoadRelative("prefs/eng/" + stem + ".png");
                if (eng != null) return eng;
            }
            return PrefsSkin(stem);
        }

        private static Image PrefsSkin(string stem)
        {
            return FormSkins.Load(stem, null, null, null);
        }

        /// <summary>
        /// Closes the drop-down of each of the five selects except the one given. Passing null
        /// closes them all, which clicks on empty background use.
        /// </summary>
        private void ClosePrefsSelects(PrefsSelect except)
        {
            foreach (PrefsSelect sel in new PrefsSelect[] { _prefsScreen, _prefsQuality, _prefsSaveSize, _prefsActiveLimit, _prefsRunLimit })
                if (sel != null && !ReferenceEquals(sel, except))
                    sel.CloseDrop();
        }

        /// <summary>
        /// Builds the whole settings panel once. Later calls return at once because _prefsHost is
        /// already set. Texts are created in Russian, and ApplyPrefsLocale rewrites them each time
        /// the panel is shown.
        /// </summary>
        private void EnsurePrefsPanel()
        {
            if (_prefsHost != null) return;
            _prefsHost = new Panel { Visible = false, BackColor = PrefsBodyBack, BorderStyle = BorderStyle.None };
            _prefsHost.Click += delegate { ClosePrefsSelects(null); };
            _prefsOuterBg = new PictureBox
            {
                SizeMode = PictureBoxSizeMode.StretchImage,
                BackColor = PrefsBodyBack,
                BorderStyle = BorderStyle.None,
                Image = PrefsSkin("bg_peers") ?? PrefsSkin("bg_prefs")
            };
            _prefsHeader = new Label
            {
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = PrefsHeaderColor,
                BackColor = Color.Transparent,
                Font = new Font("Tahoma", 9F, FontStyle.Bold),
                Text = "Настройки",
                Height = 23
            };
            _prefsScroll = new Panel
            {
                AutoScroll = false,
                BackColor = Color.Transparent,
                BorderStyle = BorderStyle.None
            };
            _prefsScroll.Click += delegate { ClosePrefsSelects(null); };
            _prefsContent = new Panel
            {
                AutoScroll = false,
                BackColor = Color.Transparent,
                BorderStyle = BorderStyle.None,
                Location = Point.Empty
            };
            _prefsContent.Click += delegate { ClosePrefsSelects(null); };
            // The inner background is disabled so it takes no input, and it is sized to its image
            // so the content panel can scroll over it.
            _prefsBg = new PictureBox
            {
                SizeMode = PictureBoxSizeMode.Normal,
                BackColor = Color.Transparent,
                BorderStyle = BorderStyle.None,
                Enabled = false,
                Image = PrefsSkin("bg_prefs")
            };
            if (_prefsBg.Image != null) _prefsBg.Size = _prefsBg.Image.Size;
            _prefsContent.Controls.Add(_prefsBg);
            _prefsScroll.Controls.Add(_prefsContent);
            _prefsVBar = new PrefsVScroll();
            // Scrolling moves the content panel through ApplyPrefsScroll, which also closes open
            // drop-downs.
            _prefsVBar.ValueChanged += delegate { ApplyPrefsScroll(); };
            _prefsScroll.TabStop = true;
            // Hovering focuses the scroll panel, because Windows Forms sends mouse wheel messages
            // to the focused control. That is how the wheel reaches PrefsScroll_MouseWheel.
            _prefsScroll.MouseEnter += delegate
            {
                try { _prefsScroll.Focus(); } catch { }
            };
            _prefsContent.MouseEnter += delegate
            {
                try { _prefsScroll.Focus(); } catch { }
            };
            _prefsScroll.MouseWheel += PrefsScroll_MouseWheel;
            _prefsContent.MouseWheel += PrefsScroll_MouseWheel;
            _prefsVBar.MouseWheel += PrefsScroll_MouseWheel;

            _prefsGfxTitle = MakeSectionTitle("Графические настройки");
            _prefsFullscreenLbl = MakeRowLabel("Включить полноэкранный режим");
            _prefsScreenLbl = MakeRowLabel("Разрешение экрана");
            _prefsQualityLbl = MakeRowLabel("Качество графики");
            _prefsFullscreen = new PrefsCheck();
            _prefsScreen = new PrefsSelect(this);
            _prefsQuality = new PrefsSelect(this);
            BuildScreenList();
            List<PrefsOpt> scr = new List<PrefsOpt>();
            for (int i = 0; i < _screenOpts.Count; i++)
                scr.Add(new PrefsOpt(_screenOpts[i].ToString(), i));
            // Each resolution's value is its index in _screenOpts, so ScreenIdx and the resolution
            // lookup rely on BuildScreenList having just run.
            _prefsScreen.SetOptions(scr, 0);
            // The default index 6 is "Авто", matching Quality = 6 in _prefsDefaults. Quality is
            // captured as an index, so the order of these entries is part of the saved value.
            _prefsQuality.SetOptions(new PrefsOpt[]
            {
                new PrefsOpt("Низкое", 0),
                new PrefsOpt("Среднее", 1),
                new PrefsOpt("Нормальное", 2),
                new PrefsOpt("Высокое", 3),
                new PrefsOpt("Максимальное", 4),
                new PrefsOpt("Выборочное", 5),
                new PrefsOpt("Авто", 6)
            }, 6);

            _prefsSoundTitle = MakeSectionTitle("Настройки Звука");
            _prefsMuteLbl = MakeRowLabel("Отключить звук");
            _prefsMute = new PrefsCheck();

            _prefsGameTitle = MakeSectionTitle("Настройки игры");
            _prefsMouseLbl = MakeRowLabel("Управление перемещением мышкой");
            _prefsMouseMove = new PrefsCheck();

            _prefsLauncherTitle = MakeSectionTitle("Настройки лаунчера");
            _prefsSaveSizeLbl = MakeRowLabel("Дисковое пространство для обновлений");
            _prefsFutureLbl = MakeRowLabel("Предварительная загрузка обновлений");
            _prefsActiveLimitLbl = MakeRowLabel("Ограничение скорости загрузки, когда игра активна");
            _prefsRunLimitLbl = MakeRowLabel("Ограничение скорости загрузки, когда игра запущена");
            _prefsSaveSize = new PrefsSelect(this);
            // The default is index 4, "Неограниченно", with value -1, which matches SaveSize = -1
            // in the defaults.
            _prefsSaveSize.SetOptions(new PrefsOpt[]
            {
                new PrefsOpt("Не выделять", 0),
                new PrefsOpt("500 Мб", 500),
                new PrefsOpt("1 Гб", 1000),
                new PrefsOpt("2 Гб", 2000),
                new PrefsOpt("Неограниченно", -1)
            }, 4);
            _prefsFutureUpdates = new PrefsCheck();
            _prefsActiveLimit = new PrefsSelect(this);
            _prefsRunLimit = new PrefsSelect(this);
            // One option array is shared by both limit selects. Value -1 means no limit and 0
            // means pause; the other values are the shown KB/s. Index 0 (-1) is the default for
            // both.
            PrefsOpt[] limits = new PrefsOpt[]
            {
                new PrefsOpt("Без ограничений", -1),
                new PrefsOpt("Ставить на паузу", 0),
                new PrefsOpt("10 Кбайт/с", 10),
                new PrefsOpt("20 Кбайт/с", 20),
                new PrefsOpt("50 Кбайт/с", 50),
                new PrefsOpt("100 Кбайт/с", 100),
                new PrefsOpt("200 Кбайт/с", 200)
            };
            _prefsActiveLimit.SetOptions(limits, 0);
            _prefsRunLimit.SetOptions(limits, 0);

            foreach (Control c in new Control[]
            {
                _prefsGfxTitle, _prefsFullscreenLbl, _prefsScreenLbl, _prefsQualityLbl,
                _prefsFullscreen, _prefsScreen, _prefsQuality,
                _prefsSoundTitle, _prefsMuteLbl, _prefsMute,
                _prefsGameTitle, _prefsMouseLbl, _prefsMouseMove,
                _prefsLauncherTitle, _prefsSaveSizeLbl, _prefsFutureLbl,
                _prefsActiveLimitLbl, _prefsRunLimitLbl,
                _prefsSaveSize, _prefsFutureUpdates, _prefsActiveLimit, _prefsRunLimit
            })
                _prefsContent.Controls.Add(c);

            _prefsButtons = new Panel { BackColor = Color.Transparent, Height = 36 };
            _prefsReinstall = MakeSkinButton("reinstall", 180, 30);
            _prefsReset = MakeSkinButton("reset", 105, 30);
            _prefsApply = MakeSkinButton("apply", 105, 30);
            _prefsCancel = MakeSkinButton("prefs_cancel", 105, 30);
            // Reinstall starts an integrity check. Cancel reloads the stored values and
            // re-evaluates the buttons.
            _prefsReinstall.Click += delegate { BeginIntegrityCheck(true); };
            _prefsApply.Click += delegate { ApplyPrefsFromUi(); };
            _prefsCancel.Click += delegate { LoadPrefsIntoUi(); RefreshPrefsButtons(); };
            _prefsReset.Click += delegate { ResetPrefsDefaults(); };
            _prefsButtons.Controls.Add(_prefsReinstall);
            _prefsButtons.Controls.Add(_prefsReset);
            _prefsButtons.Controls.Add(_prefsApply);
            _prefsButtons.Controls.Add(_prefsCancel);

            // One handler serves every checkbox and select. Toggling fullscreen also gates the
            // resolution select before the buttons are recomputed.
            EventHandler refreshEh = delegate(object sender, EventArgs e)
            {
                if (Object.ReferenceEquals(sender, _prefsFullscreen)) ApplyFullscreenGate();
                RefreshPrefsButtons();
            };
            _prefsFullscreen.CheckedChanged += refreshEh;
            _prefsMute.CheckedChanged += refreshEh;
            _prefsMouseMove.CheckedChanged += refreshEh;
            _prefsFutureUpdates.CheckedChanged += refreshEh;
            _prefsScreen.SelectedIndexChanged += refreshEh;
            _prefsQuality.SelectedIndexChanged += refreshEh;
            _prefsSaveSize.SelectedIndexChanged += refreshEh;
            _prefsActiveLimit.SelectedIndexChanged += refreshEh;
            _prefsRunLimit.SelectedIndexChanged += refreshEh;

            _prefsHost.Controls.Add(_prefsOuterBg);
            _prefsHost.Controls.Add(_prefsHeader);
            _prefsHost.Controls.Add(_prefsScroll);
            _prefsHost.Controls.Add(_prefsVBar);
            _prefsHost.Controls.Add(_prefsButtons);
            Controls.Add(_prefsHost);
            // The outer background goes behind the header, scroll area, bar and buttons that were
            // added after it.
            _prefsOuterBg.SendToBack();
            // The default snapshot: every field not set here keeps its type default, so checkboxes
            // are off and ScreenIdx is 0. PrefsEqual does not compare Width and Height.
            _prefsDefaults = new PrefsSnap
            {
                Quality = 6,
                SaveSize = -1,
                ActiveLimit = -1,
                RunLimit = -1,
                Width = 1280,
                Height = 1024
            };
        }

        private static Label MakeSectionTitle(string text)
        {
            return new Label
            {
                AutoSize = true,
                Text = text,
                ForeColor = PrefsTitleGray,
                BackColor = Color.Transparent,
                Font = new Font("Tahoma", 11F)
            };
        }

        private static Label MakeRowLabel(string text)
        {
            return new Label
            {
                AutoSize = true,
                Text = text,
                ForeColor = PrefsRowGold,
                BackColor = Color.Transparent,
                Font = new Font("Tahoma", 9F)
            };
        }

        /// <summary>
        /// Makes a flat, borderless button whose look comes only from skin images named after kind.
        /// The _hover, _down and _disabled variants each fall back to the base image when missing.
        /// </summary>
        private Button MakeSkinButton(string kind, int w, int h)
        {
            Button b = new Button
            {
                Size = new Size(w, h),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.Transparent,
                Cursor = Cursors.Hand,
                BackgroundImageLayout = ImageLayout.Center,
                BackgroundImage = PrefsSkinLocalized(kind),
                TabStop = false,
                Text = ""
            };
            b.FlatAppearance.BorderSize = 0;
            b.FlatAppearance.MouseDownBackColor = Color.Transparent;
            b.FlatAppearance.MouseOverBackColor = Color.Transparent;
            b.MouseEnter += delegate
            {
                if (b.Enabled)
                    b.BackgroundImage = PrefsSkinLocalized(kind + "_hover") ?? PrefsSkinLocalized(kind);
            };
            // On leave the skin follows the enabled state, so a disabled button shows its
            // _disabled image again.
            b.MouseLeave += delegate
            {
                b.BackgroundImage = b.Enabled
                    ? PrefsSkinLocalized(kind)
                    : (PrefsSkinLocalized(kind + "_disabled") ?? PrefsSkinLocalized(kind));
            };
            b.MouseDown += delegate
            {
                if (b.Enabled)
                    b.BackgroundImage = PrefsSkinLocalized(kind + "_down") ?? PrefsSkinLocalized(kind);
            };
            b.MouseUp += delegate
            {
                if (b.Enabled)
                    b.BackgroundImage = PrefsSkinLocalized(kind + "_hover") ?? PrefsSkinLocalized(kind);
            };
            return b;
        }

        /// <summary>
        /// Fills _screenOpts with a fixed list of common modes plus the bounds of each attached
        /// monitor. Duplicates and anything below 640x480 are dropped, and the result is sorted by
        /// width, then height. For example, a 1920x1080 monitor is already listed and is skipped,
        /// while a 3840x2160 one is added and sorted last.
        /// </summary>
        private void BuildScreenList()
        {
            _screenOpts.Clear();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int[][] common = new int[][]
            {
                new int[] { 800, 600 }, new int[] { 1024, 768 }, new int[] { 1152, 864 }, new int[] { 1280, 720 },
                new int[] { 1280, 768 }, new int[] { 1280, 800 }, new int[] { 1280, 960 }, new int[] { 1280, 1024 },
                new int[] { 1360, 768 }, new int[] { 1366, 768 }, new int[] { 1440, 900 }, new int[] { 1600, 900 },
                new int[] { 1600, 1200 }, new int[] { 1680, 1050 }, new int[] { 1920, 1080 }, new int[] { 1920, 1200 },
                new int[] { 2560, 1440 }
            };
            foreach (int[] wh in common)
                AddScreen(wh[0], wh[1], seen);
            // If reading the monitors fails, the fixed list alone is used.
            try
            {
                foreach (Screen sc in Screen.AllScreens)
                    AddScreen(sc.Bounds.Width, sc.Bounds.Height, seen);
            }
            catch { }
            _screenOpts.Sort(delegate(ResolutionOpt a, ResolutionOpt b)
            {
                int c = a.Width.CompareTo(b.Width);
                return c != 0 ? c : a.Height.CompareTo(b.Height);
            });
        }

        /// <summary>
        /// Skips sizes below 640x480 and any "WxH" key already seen.
        /// </summary>
        private void AddScreen(int w, int h, HashSet<string> seen)
        {
            if (w < 640 || h < 480) return;
            string key = w + "x" + h;
            if (!seen.Add(key)) return;
            _screenOpts.Add(new ResolutionOpt { Width = w, Height = h });
        }

        /// <summary>
        /// Hiding only closes open drop-downs. Showing builds the panel if needed, applies the
        /// language, lays it out, loads the saved values into the controls and brings the panel to
        /// the front.
        /// </summary>
        private void ShowPrefsPanel(bool show)
        {
            EnsurePrefsPanel();
            _prefsHost.Visible = show;
            if (!show)
            {
                ClosePrefsSelects(null);
                return;
            }
            ApplyPrefsLocale();
            LayoutPrefsPanel();
            LoadPrefsIntoUi();
            _prefsHost.BringToFront();
        }

        private void ApplyPrefsLocale()
        {
            bool eng = _lang == "eng";
            _prefsHeader.Text = eng ? "Settings" : "Настройки";
            _prefsGfxTitle.Text = eng ? "Graphics settings" : "Графические настройки";
            _prefsFullscreenLbl.Text = eng ? "Enable fullscreen mode" : "Включить полноэкранный режим";
            _prefsScreenLbl.Text = eng ? "Screen resolution" : "Разрешение экрана";
            _prefsQualityLbl.Text = eng ? "Graphics quality" : "Качество графики";
            _prefsSoundTitle.Text = eng ? "Sound settings" : "Настройки Звука";
            _prefsMuteLbl.Text = eng ? "Mute sound" : "Отключить звук";
            _prefsGameTitle.Text = eng ? "Game settings" : "Настройки игры";
            _prefsMouseLbl.Text = eng ? "Mouse movement control" : "Управление перемещением мышкой";
            _prefsLauncherTitle.Text = eng ? "Launcher settings" : "Настройки лаунчера";
            _prefsSaveSizeLbl.Text = eng ? "Disk space for updates" : "Дисковое пространство для обновлений";
            _prefsFutureLbl.Text = eng ? "Preload updates" : "Предварительная загрузка обновлений";
            _prefsActiveLimitLbl.Text = eng
                ? "Download speed limit while game is active"
                : "Ограничение скорости загрузки, когда игра активна";
            _prefsRunLimitLbl.Text = eng
                ? "Download speed limit while game is running"
                : "Ограничение скорости загрузки, когда игра запущена";
            // Only the titles change. The option values and selected indices stay, so switching
            // language keeps the current choices.
            _prefsQuality.SetTitles(eng
                ? new string[] { "Low", "Medium", "Normal", "High", "Maximum", "Custom", "Auto" }
                : new string[] { "Низкое", "Среднее", "Нормальное", "Высокое", "Максимальное", "Выборочное", "Авто" });
            _prefsSaveSize.SetTitles(eng
                ? new string[] { "None", "500 MB", "1 GB", "2 GB", "Unlimited" }
                : new string[] { "Не выделять", "500 Мб", "1 Гб", "2 Гб", "Неограниченно" });
            string[] limits = eng
                ? new string[] { "Unlimited", "Pause", "10 KB/s", "20 KB/s", "50 KB/s", "100 KB/s", "200 KB/s" }
                : new string[] { "Без ограничений", "Ставить на паузу", "10 Кбайт/с", "20 Кбайт/с", "50 Кбайт/с", "100 Кбайт/с", "200 Кбайт/с" };
            _prefsActiveLimit.SetTitles(limits);
            _prefsRunLimit.SetTitles(limits);
            RefreshPrefsButtonSkins();
        }

        /// <summary>
        /// Re-applies each button's current enabled state so its localized skin is reloaded after a
        /// language change. Reinstall is always enabled.
        /// </summary>
        private void RefreshPrefsButtonSkins()
        {
            SetPrefsBtnEnabled(_prefsApply, _prefsApply != null && _prefsApply.Enabled);
            SetPrefsBtnEnabled(_prefsCancel, _prefsCancel != null && _prefsCancel.Enabled);
            SetPrefsBtnEnabled(_prefsReset, _prefsReset != null && _prefsReset.Enabled);
            SetPrefsBtnEnabled(_prefsReinstall, true);
        }

        /// <summary>
        /// Wheel up (positive delta) scrolls up 48 pixels and wheel down scrolls down 48. It does
        /// nothing while the bar is hidden. Marking the event handled stops it from also reaching a
        /// parent.
        /// </summary>
        private void PrefsScroll_MouseWheel(object sender, MouseEventArgs e)
        {
            if (_prefsVBar == null || !_prefsVBar.Visible) return;
            _prefsVBar.Nudge(e.Delta > 0 ? -48 : 48);
            HandledMouseEventArgs h = e as HandledMouseEventArgs;
            if (h != null) h.Handled = true;
        }

        private void ApplyPrefsScroll()
        {
            if (_prefsContent == null || _prefsVBar == null) return;
            // Content is scrolled by moving it up by the bar value inside the clipping scroll
            // panel. Open drop-downs are closed because they would no longer line up with their
            // select.
            _prefsContent.Top = -_prefsVBar.Value;
            ClosePrefsSelects(null);
        }

        /// <summary>
        /// Uses the news frame when it has been laid out (width over 40), otherwise a fixed
        /// rectangle. The header is 27 pixels tall, the button strip 36, and the scroll area takes
        /// the rest but is never under 80. In the 716x358 fallback, the scroll height is
        /// 358-27-36-4 = 291.
        /// </summary>
        private void LayoutPrefsPanel()
        {
            EnsurePrefsPanel();
            Rectangle r = _newsFrame.Width > 40
                ? _newsFrame
                : DefaultNewsFrame;
            _prefsHost.SetBounds(r.X, r.Y, r.Width, r.Height);
            _prefsOuterBg.SetBounds(0, 0, r.Width, r.Height);
            _prefsHeader.SetBounds(0, 0, r.Width, 23);
            int headerH = 27;
            int btnH = 36;
            int scrollH = Math.Max(80, r.Height - headerH - btnH - 4);
            int scrollW = Math.Max(100, r.Width - 12 - 20 - 4);
            _prefsScroll.SetBounds(6, headerH, scrollW, scrollH);
            // The scrollbar sits 2 pixels to the right of the scroll area and is 10 pixels
            // shorter, with at least 40 pixels of height.
            _prefsVBar.SetBounds(6 + scrollW + 2, headerH + 2, 20, Math.Max(40, scrollH - 10));
            _prefsButtons.SetBounds(8, headerH + scrollH, r.Width - 16, btnH);
            if (_prefsBg.Image != null)
            {
                _prefsBg.Location = Point.Empty;
                _prefsBg.Size = _prefsBg.Image.Size;
            }
            int L = 20;
            // cx is the left edge of the control column. If the first formula leaves it left of
            // L+280, it is recomputed from the right edge and kept at least L+260.
            int cx = Math.Min(400, scrollW - 229 - 24);
            if (cx < L + 280) cx = Math.Max(L + 260, scrollW - 229 - 16);
            int cy = 24;
            _prefsGfxTitle.Location = new Point(L - 3, cy);
            cy += 28;
            PlaceRow(_prefsFullscreenLbl, _prefsFullscreen, null, L, cx, ref cy);
            PlaceRow(_prefsScreenLbl, null, _prefsScreen, L, cx, ref cy);
            PlaceRow(_prefsQualityLbl, null, _prefsQuality, L, cx, ref cy);
            // The sound, game and launcher sections start at fixed heights, not after the rows
            // above them. The launcher section starts at 302, its rows at 330, and after four
            // 30-pixel rows cy is 450.
            cy = 158;
            _prefsSoundTitle.Location = new Point(L - 3, cy);
            cy += 28;
            PlaceRow(_prefsMuteLbl, _prefsMute, null, L, cx, ref cy);
            cy = 230;
            _prefsGameTitle.Location = new Point(L - 3, cy);
            cy += 28;
            PlaceRow(_prefsMouseLbl, _prefsMouseMove, null, L, cx, ref cy);
            cy = 302;
            _prefsLauncherTitle.Location = new Point(L - 3, cy);
            cy += 28;
            PlaceRow(_prefsSaveSizeLbl, null, _prefsSaveSize, L, cx, ref cy);
            PlaceRow(_prefsFutureLbl, _prefsFutureUpdates, null, L, cx, ref cy);
            PlaceRow(_prefsActiveLimitLbl, null, _prefsActiveLimit, L, cx, ref cy);
            PlaceRow(_prefsRunLimitLbl, null, _prefsRunLimit, L, cx, ref cy);
            int contentW = Math.Min(scrollW, _prefsBg.Image != null ? _prefsBg.Image.Width : 674);
            // The content height is the larger of the rows' bottom plus margin and the background
            // height, so the whole background image can always be scrolled to.
            _prefsContentH = Math.Max(cy + 24, _prefsBg.Image != null ? _prefsBg.Image.Height : 461);
            _prefsContent.SetBounds(0, -_prefsVBar.Value, contentW, _prefsContentH);
            // The bar range is set from the content height and the visible height. The following
            // ApplyPrefsScroll moves the content to the bar's value.
            _prefsVBar.SetRange(_prefsContentH, scrollH);
            ApplyPrefsScroll();
            _prefsReinstall.Location = new Point(2, 2);
            // Cancel, Apply and Reset are right-aligned from the strip's right edge, each 105 wide
            // with 8-pixel gaps. Reinstall stays at the left.
            int bx = _prefsButtons.Width - 2 - 2;
            _prefsCancel.Location = new Point(bx - 105, 2);
            _prefsApply.Location = new Point(bx - 105 - 8 - 105, 2);
            _prefsReset.Location = new Point(bx - 105 - 8 - 105 - 8 - 105, 2);
            _prefsOuterBg.SendToBack();
            _prefsHeader.BringToFront();
            _prefsScroll.BringToFront();
            _prefsVBar.BringToFront();
            _prefsButtons.BringToFront();
            // Every content control is raised above the background picture so the picture never
            // covers it.
            foreach (Control ctl in _prefsContent.Controls)
                if (!Object.ReferenceEquals(ctl, _prefsBg))
                    ctl.BringToFront();
        }

        /// <summary>
        /// Lays out one 30-pixel row and advances y by 30. The label drops 6 pixels into the row. A
        /// checkbox is placed so that its right edge, 23 px wide, ends at ctrlX + 229. A
        /// select starts at ctrlX.
        /// </summary>
        private static void PlaceRow(Label lbl, PrefsCheck check, PrefsSelect select, int left, int ctrlX, ref int y)
        {
            lbl.Location = new Point(left, y + 6);
            if (check != null)
                check.Location = new Point(ctrlX + 229 - 23, y + 1);
            if (select != null)
                select.Location = new Point(ctrlX, y);
            y = y + 30;
        }

        /// <summary>
        /// The resolution can be chosen only in fullscreen mode.
        /// </summary>
        private void ApplyFullscreenGate()
        {
            _prefsScreen.IsDisabled = !_prefsFullscreen.Checked;
        }

        /// <summary>
        /// Snapshots the current controls. Indices are clamped at 0, so a select with nothing
        /// chosen (-1) reads as the first entry. SaveSize and the limits store option values, not
        /// indices.
        /// </summary>
        private PrefsSnap CapturePrefsUi()
        {
            PrefsSnap s = new PrefsSnap();
            s.Fullscreen = _prefsFullscreen.Checked;
            s.Mute = _prefsMute.Checked;
            s.Mouse = _prefsMouseMove.Checked;
            s.Quality = Math.Max(0, _prefsQuality.SelectedIndex);
            s.ScreenIdx = Math.Max(0, _prefsScreen.SelectedIndex);
            s.SaveSize = _prefsSaveSize.SelectedValue;
            s.Future = _prefsFutureUpdates.Checked;
            s.ActiveLimit = _prefsActiveLimit.SelectedValue;
            s.RunLimit = _prefsRunLimit.SelectedValue;
            ResolutionOpt res = SelectedResolution();
            s.Width = res.Width;
            s.Height = res.Height;
            return s;
        }

        /// <summary>
        /// A null snapshot never equals anything, so while nothing has been loaded Apply and Cancel
        /// stay enabled. Resolution is compared only through ScreenIdx.
        /// </summary>
        private static bool PrefsEqual(PrefsSnap a, PrefsSnap b)
        {
            if (a == null || b == null) return false;
            return a.Fullscreen == b.Fullscreen && a.Mute == b.Mute && a.Mouse == b.Mouse
                && a.Quality == b.Quality && a.ScreenIdx == b.ScreenIdx
                && a.SaveSize == b.SaveSize && a.Future == b.Future
                && a.ActiveLimit == b.ActiveLimit && a.RunLimit == b.RunLimit;
        }

        /// <summary>
        /// Does nothing before the panel is built. Apply and Cancel are enabled when the UI differs
        /// from the loaded snapshot, and Reset when it differs from the defaults.
        /// </summary>
        private void RefreshPrefsButtons()
        {
            if (_prefsApply == null) return;
            PrefsSnap cur = CapturePrefsUi();
            bool clean = PrefsEqual(cur, _prefsLoaded);
            bool atDefaults = PrefsEqual(cur, _prefsDefaults);
            SetPrefsBtnEnabled(_prefsApply, !clean);
            SetPrefsBtnEnabled(_prefsCancel, !clean);
            SetPrefsBtnEnabled(_prefsReset, !atDefaults);
            SetPrefsBtnEnabled(_prefsReinstall, true);
        }
    }
}
