/*
 * Status, play, portal links, exit and the log of the launcher. RefreshStatus probes the account,
 * front-end and portal ports on a worker thread and applies the result on the UI thread: the files
 * check, the play state, the status hint, the login fields and the news mode. Play starts the game
 * client from the client's bin folder with the saved login, or raises its window when it already
 * runs. The log is Profiles\launcher.log, rotated by size.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace WindowsFormsApplication31
{
    public partial class Form1 : Form
    {
        private static readonly object LogLock = new object();
        /// <summary>
        /// The last hint ApplyStatusHint produced; only a different status replaces _hint.
        /// </summary>
        private string _statusHint;

        private void RefreshStatus()
        {
            // One probe runs at a time; a call made meanwhile is run once the probe is applied.
            if (Interlocked.Exchange(ref _statusBusy, 1) == 1)
            {
                _statusRefreshQueued = 1;
                return;
            }
            string host = _host;
            // The context posts back to the UI thread even before the window handle exists.
            SynchronizationContext ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
            ThreadPool.QueueUserWorkItem(delegate
            {
                bool auth = PortOpen(host, AccountPort), fe = PortOpen(host, FrontEndPort), portal = PortOpen(host, PortalPort);
                bool running = false;
                try { running = Process.GetProcessesByName("AOgame").Length > 0; } catch { }
                try { ui.Post(delegate { ApplyStatus(auth, fe, portal, running); }, null); } catch { }
            });
        }

        private void ApplyStatus(bool auth, bool fe, bool portal, bool running)
        {
            _auth = auth;
            _frontEnd = fe;
            _portal = portal;
            // A client started by Play counts as running until it exits, also where the process
            // cannot be found by name.
            _gameRunning = running || _playing;
            _statusReady = true;
            HookClientUpdate();
            bool online = _auth && _frontEnd && !_maintenance;
            RecomputeCanPlay(online, _files, _hooks, _gameRunning);
            ApplyStatusHint();
            ApplyAuthVisibility(online);
            ApplyPlayButtonState();
            if (_newsOffline == online) ApplyNewsOfflineState(!online);
            if (NewsPanelShowing()) RequestNewsFeed(false);
            Invalidate();
            Interlocked.Exchange(ref _statusBusy, 0);
            if (Interlocked.Exchange(ref _statusRefreshQueued, 0) == 1) RefreshStatus();
        }

        /// <summary>
        /// TCP connect with an 800 ms limit; any failure counts as closed.
        /// </summary>
        private static bool PortOpen(string host, int port)
        {
            if (string.IsNullOrEmpty(host)) return false;
            try
            {
                using (TcpClient c = new TcpClient())
                {
                    IAsyncResult ar = c.BeginConnect(host, port, null, null);
                    if (!ar.AsyncWaitHandle.WaitOne(800)) return false;
                    c.EndConnect(ar);
                    return c.Connected;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Re-runs the files check and records whether the client's hook library is in place. While
        /// no update runs, a failed check marks an update pending, so the play button offers it. A
        /// failed check also clears _integrityOk, so the next update hashes the files again.
        /// </summary>
        private void HookClientUpdate()
        {
            string detail;
            _files = LocalClientStructureOk(out detail);
            _filesDetail = _files ? "" : detail;
            _hooks = FileAtLeast(Path.Combine(_bin, "HookDll.dll"), MinBinBytes["HookDll.dll"]);
            if (!_updating) _updatePending = !_files;
            if (!_files) _integrityOk = false;
        }

        private void RecomputeCanPlay(bool online, bool files, bool hooks, bool gameRunning)
        {
            _canPlay = online && files && hooks && !gameRunning && !_updating;
        }

        private void ApplyPlayButtonState()
        {
            if (_updating) playButton.BackgroundImage = Skin("super_cancel") ?? Skin("cancel");
            else if (_updatePending && !_checking && !_playing) playButton.BackgroundImage = Skin("update");
            else if (_canPlay) playButton.BackgroundImage = Skin("play");
            else playButton.BackgroundImage = Skin("play", "disabled") ?? Skin("play");
            updateButton.BackgroundImage = _updating ? Skin("ok", "disabled") : Skin("ok");
        }

        private void ApplyStatusHint()
        {
            if (_updating) return;
            bool eng = _lang == "eng";
            string h;
            if (!_statusReady) h = eng ? "Checking server…" : "Проверка сервера…";
            else if (_maintenance) h = eng ? "Maintenance in progress." : "Идут технические работы.";
            else if (!_auth || !_frontEnd) h = ServerUnavailableHint();
            else if (_updatePending) h = (eng ? "Update needed: " : "Нужно обновление: ") + _filesDetail;
            else if (_gameRunning) h = eng ? "The game is running." : "Игра запущена.";
            else h = eng ? "Server online. Ready to play." : "Сервер доступен. Можно играть.";
            // A message set since the last status (saved settings, a cancel or a failed update)
            // stays until the status itself changes; a successful update clears _statusHint.
            if (h == _statusHint) return;
            _statusHint = h;
            _hint = SanitizeUserHint(h);
            Invalidate();
        }

        private void SyncMaintenanceFlag()
        {
            _maintenance = _maintenanceUi || _maintenanceFeed;
        }

        private string ServerUnavailableHint()
        {
            return _lang == "eng" ? "Server unavailable. Try again later." : "Сервер недоступен. Попробуйте позже.";
        }

        private string PortalDownHint()
        {
            return _lang == "eng" ? "Update portal unavailable (:8888)." : "Портал обновлений недоступен (:8888).";
        }

        private static bool IsPortalDownMessage(string msg)
        {
            return msg != null && msg.IndexOf("portal-down", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool IsConnectivityFailure(string msg)
        {
            if (string.IsNullOrEmpty(msg)) return false;
            foreach (string s in new[] { "Unable to connect", "ConnectFailure", "refused", "timed out", "NameResolutionFailure", "could not be resolved", "No route to host" })
                if (msg.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>
        /// One line of at most 160 characters, so an exception message fits the status line.
        /// </summary>
        private static string SanitizeUserHint(string text)
        {
            string s = Regex.Replace(text ?? "", @"\s+", " ").Trim();
            return s.Length <= 160 ? s : s.Substring(0, 159) + "…";
        }

        private void SrvBody_Paint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            using (SolidBrush bg = new SolidBrush(SrvBodyBack))
                g.FillRectangle(bg, e.ClipRectangle);
            List<ShardRow> rows;
            lock (_srvLock) rows = new List<ShardRow>(_srvRows);
            int colServer, colLoad, colStatus;
            SrvColumns(_srvBody.ClientSize.Width, out colServer, out colLoad, out colStatus);
            bool eng = _lang == "eng";
            const int rowH = 24;
            int y = 0;
            TextFormatFlags flags = TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter;
            using (Font font = new Font("Tahoma", 9f))
            using (SolidBrush track = new SolidBrush(SrvLoadTrack))
            using (SolidBrush fill = new SolidBrush(SrvLoadFill))
            {
                foreach (ShardRow r in rows)
                {
                    TextRenderer.DrawText(g, r.Name ?? "", font, new Rectangle(10, y, colServer - 14, rowH), SrvRowColor, flags);
                    // The load bar stays an empty track while the feed gives no load.
                    Rectangle bar = new Rectangle(colServer + 10, y + 8, colLoad - 20, 8);
                    g.FillRectangle(track, bar);
                    if (r.Load >= 0) g.FillRectangle(fill, bar.X, bar.Y, (int)(bar.Width * r.Load), bar.Height);
                    bool up = r.AuthOk && r.FeOk, part = r.AuthOk || r.FeOk;
                    using (SolidBrush led = new SolidBrush(up ? SrvLedGreen : part ? SrvLedYellow : SrvLedRed))
                        g.FillEllipse(led, colServer + colLoad + 4, y + 7, 10, 10);
                    string state = up ? (eng ? "Online" : "Онлайн") : part ? (eng ? "Partial" : "Частично") : (eng ? "Offline" : "Офлайн");
                    if (up) state += " · " + r.LastProbeMs + (eng ? " ms" : " мс");
                    TextRenderer.DrawText(g, state, font, new Rectangle(colServer + colLoad + 20, y, colStatus - 20, rowH), SrvRowColor, flags);
                    y += rowH;
                }
            }
        }

        private void RequestExit()
        {
            // A running update is cancelled so its worker stops writing into the client folder.
            if (_updating) CancelClientUpdate();
            Close();
        }

        /// <summary>
        /// Opens a portal link in the browser; anchors such as "#register" and relative paths are
        /// resolved against the portal the same way as news links.
        /// </summary>
        private void OpenPortal(string link)
        {
            string url = ResolveNewsItemUrl(link);
            try { Process.Start(url); }
            catch (Exception ex) { Log("open " + url + " " + ex.Message); }
        }

        private void Play()
        {
            if (_gameRunning || _playing)
            {
                RaiseGameWindow();
                return;
            }
            if (!_canPlay)
            {
                // Shows again why the game cannot start now.
                _statusHint = null;
                ApplyStatusHint();
                return;
            }
            SaveLogin();
            string login = LoadSavedLogin().Replace("\"", "");
            string exe = Path.Combine(_bin, "AOgame.exe");
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(exe) { WorkingDirectory = _bin, UseShellExecute = false };
                if (login.Length > 0) psi.Arguments = "-login \"" + login + "\"";
                Process p = Process.Start(psi);
                Log("play " + exe + " login " + login);
                _playing = true;
                _gameRunning = true;
                _canPlay = false;
                p.EnableRaisingEvents = true;
                p.Exited += delegate
                {
                    try { BeginInvoke((Action)delegate { _playing = false; RefreshStatus(); }); } catch { }
                };
                SetHint(_lang == "eng" ? "Starting the game…" : "Запуск игры…");
                ApplyPlayButtonState();
            }
            catch (Exception ex)
            {
                Log("play " + ex.Message);
                SetHint(ex.Message);
            }
        }

        /// <summary>
        /// Brings the first window of a running game client to the front.
        /// </summary>
        private void RaiseGameWindow()
        {
            try
            {
                foreach (Process p in Process.GetProcessesByName("AOgame"))
                {
                    uint pid = (uint)p.Id;
                    EnumWindows(delegate(IntPtr h, IntPtr l)
                    {
                        uint owner;
                        GetWindowThreadProcessId(h, out owner);
                        if (owner != pid) return true;
                        SetForegroundWindow(h);
                        return false;
                    }, IntPtr.Zero);
                }
            }
            catch (Exception ex) { Log("raise game window " + ex.Message); }
        }

        private static bool IsLoopback(string ip)
        {
            IPAddress a;
            return IPAddress.TryParse((ip ?? "").Trim(), out a) && IPAddress.IsLoopback(a);
        }

        /// <summary>
        /// Writes Profiles\accountServer.cfg, which tells the game client the account server's
        /// address; the file is rewritten only when the address changes.
        /// </summary>
        private void EnsureAccountCfg(string host)
        {
            try
            {
                string path = Path.Combine(_root, "Profiles", "accountServer.cfg");
                string text = "accountServer = \"" + host + ":" + AccountPort + "\"\r\n";
                if (File.Exists(path) && File.ReadAllText(path) == text) return;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, text, Encoding.ASCII);
            }
            catch (Exception ex) { Log("accountServer.cfg " + ex.Message); }
        }

        /// <summary>
        /// Fetches one manifest file through a ManifestDownloader, which also marks its row on the
        /// files tab during a repair: "ok", "skip" when the portal answers 404, or "download-fail".
        /// Cancellation, and the failure of a file the client cannot run without, are passed on to
        /// the caller.
        /// </summary>
        private string FetchRemoteFile(string host, string baseUrl, ManifestFile f, string localPath, CancellationToken cancel, Action<long> progress)
        {
            ManifestDownloader d = new ManifestDownloader
            {
                ManifestData = new Manifest { baseUrl = baseUrl },
                totalN = 1,
                tally = new object(),
                FormOwner = this,
                host = host,
                repair = _repairRunning,
                cancel = cancel
            };
            d.DownloadFile(f, false);
            if (d.skipped > 0) return "skip";
            if (d.failed > 0) return "download-fail";
            if (progress != null) progress(f.size);
            return "ok";
        }

        /// <summary>
        /// Appends a timestamped line to Profiles\launcher.log. A log that has reached LogMaxBytes
        /// is first moved to launcher.log.1, shifting older logs up to LogRotateKeep. Write errors
        /// are ignored, so logging never stops the caller.
        /// </summary>
        private void Log(string message)
        {
            try
            {
                string path = Path.Combine(_root, "Profiles", "launcher.log");
                lock (LogLock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    if (File.Exists(path) && new FileInfo(path).Length >= LogMaxBytes)
                    {
                        for (int i = LogRotateKeep; i >= 1; i--)
                        {
                            string from = i == 1 ? path : path + "." + (i - 1);
                            if (!File.Exists(from)) continue;
                            if (File.Exists(path + "." + i)) File.Delete(path + "." + i);
                            File.Move(from, path + "." + i);
                        }
                    }
                    File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + "\r\n", Encoding.UTF8);
                }
            }
            catch { }
        }
    }
}
