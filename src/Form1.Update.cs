/*
 * Checks the local client layout, replaces the launcher executable from a portal feed, and runs
 * client update or repair against a server manifest. StartUpdate sets the busy flags on the UI
 * thread, then queues a worker that checks the portal port, tries TrySelfUpdate (not during
 * repair), and then calls RunUpdate. RunUpdate downloads and parses the manifest with regex and
 * bracket scanning, compares each listed file with its local copy, fetches large files one at a
 * time and small ones in parallel, and records the version. Worker progress and hints reach the UI
 * through the throttled, BeginInvoke-based ShowDownload and SetHint. StartUpdate's finally block
 * posts the final flag reset and status back to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace WindowsFormsApplication31
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Collects every structural problem into one list instead of stopping at the first.
        /// Returns true with detail "ok" only when the list is empty. Any exception from the file
        /// system ends the check with "structure-error" plus the message.
        /// </summary>
        bool LocalClientStructureOk(out string detail)
        {
            detail = "";
            var miss = new List<string>();
            try
            {
                foreach (var name in ForbiddenBinFiles)
                {
                    if (File.Exists(Path.Combine(_bin, name)))
                        miss.Add("запрещён bin/" + name);
                }
                foreach (var name in RequiredBinFiles)
                {
                    var path = Path.Combine(_bin, name);
                    long min;
                    // A name missing from MinBinBytes leaves min at 0. The next line raises that
                    // to 1, so the file must at least exist and be non-empty.
                    MinBinBytes.TryGetValue(name, out min);
                    if (!FileAtLeast(path, min < 1 ? 1 : min))
                        miss.Add("bin/" + name);
                }
                var pangoPath = Path.Combine(_bin, "pango.dll");
                if (File.Exists(pangoPath))
                {
                    var pl = new FileInfo(pangoPath).Length;
                    // Accepts only sizes from 153600 bytes (150 KiB) to 409600 bytes (400 KiB). A
                    // file of 100000 bytes or 500000 bytes is reported. An absent pango.dll passes
                    // this check.
                    if (pl < 150 * 1024 || pl > 400 * 1024)
                        miss.Add("bin/pango.dll (не стоковый размер)");
                }
                foreach (var pk in RequiredFatPacks)
                {
                    var path = Path.Combine(_root, "data", "Packs", pk);
                    long minP;
                    MinPackBytes.TryGetValue(pk, out minP);
                    // A pack with no MinPackBytes entry gets the same 1-byte floor as the bin
                    // files.
                    if (!FileAtLeast(path, minP < 1 ? 1 : minP))
                        miss.Add("data/Packs/" + pk);
                }
                var packBin = Path.Combine(_root, "data", "Bin", "pack.bin");
                if (!FileAtLeast(packBin, MinPackBinBytes))
                    miss.Add("data/Bin/pack.bin");
                var mapsMain = Path.Combine(_root, "data", "Bin", "Maps_MainMenu.bin");
                if (!FileAtLeast(mapsMain, MinMapsMainMenuBytes))
                    miss.Add("data/Bin/Maps_MainMenu.bin");
                var mapsDir = Path.Combine(_root, "data", "Bin");
                var mapsCount = 0;
                if (Directory.Exists(mapsDir))
                {
                    // Counts only non-empty Maps_*.bin files. Zero-byte files match the pattern
                    // but do not raise mapsCount.
                    foreach (var f in Directory.GetFiles(mapsDir, "Maps_*.bin"))
                    {
                        if (FileAtLeast(f, 1)) mapsCount++;
                    }
                }
                if (mapsCount < MinMapsBinCount)
                    miss.Add("data/Bin/Maps_*.bin (" + mapsCount + "<" + MinMapsBinCount + ")");

                // Крупные данные — минимум 1 байт (проверка существования)
                foreach (var rel in RequiredRelPaths)
                {
                    // Entries under data/Bin/ are skipped here, ignoring case. The other paths
                    // have forward slashes turned into the platform separator before being joined
                    // to _root.
                    if (rel.StartsWith("data/Bin/", StringComparison.OrdinalIgnoreCase)) continue;
                    var path = Path.Combine(_root, rel.Replace('/', Path.DirectorySeparatorChar));
                    if (!FileAtLeast(path, 1)) miss.Add(rel);
                }
            }
            catch (Exception ex)
            {
                detail = "structure-error " + ex.Message;
                return false;
            }
            if (miss.Count == 0)
            {
                detail = "ok";
                return true;
            }
            // Keeps detail short: only the first four problems are listed, and the rest are
            // counted. With six problems detail reads "a, b, c, d (+2)".
            detail = string.Join(", ", miss.GetRange(0, Math.Min(4, miss.Count)).ToArray());
            if (miss.Count > 4) detail += " (+" + (miss.Count - 4) + ")";
            return false;
        }

        /// <summary>
        /// Treats path as inside root when its full path starts with root's full path plus a
        /// trailing separator. The separator stops "C:\game2\x" from counting as inside "C:\game".
        /// An empty root means the current directory. Any path-resolution exception answers false.
        /// </summary>
        static bool IsUnderRoot(string root, string path)
        {
            try
            {
                var baseFull = Path.GetFullPath(string.IsNullOrEmpty(root) ? "." : root)
                    .TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                var full = Path.GetFullPath(path);
                return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// True only when the file exists and its length is at least minBytes. File-system
        /// exceptions give false instead of propagating.
        /// </summary>
        static bool FileAtLeast(string path, long minBytes)
        {
            try
            {
                if (!File.Exists(path)) return false;
                var fi = new FileInfo(path);
                return fi.Length >= minBytes;
            }
            catch { return false; }
        }

        /// <summary>
        /// Alpha-style launcher handoff: портал с client/launcher.json — обновить AllodsLauncher.exe,
        /// затем запускаем новый процесс и закрываем старый с экрана, без РИП и без UAC.
        /// </summary>
        bool TrySelfUpdate()
        {
            // Runs on the worker thread from StartUpdate. A true result means an exit is already
            // queued and the caller must stop. False means carry on with the normal client update.
            var host = _host;
            if (!PortOpen(host, PortalPort)) return false;
            var json = DownloadTextSilent("http://" + host + ":" + PortalPort + "/client/launcher.json");
            var feed = ParseLauncherFeed(json);
            if (feed == null) return false;

            var exe = CurrentLauncherPath();
            var curName = Path.GetFileName(exe);
            // needSwap means the feed names a different executable than the running one, compared
            // case-insensitively by file name only.
            bool needSwap = !string.Equals(feed.FileName, curName, StringComparison.OrdinalIgnoreCase);
            // newExists matters only together with needSwap. It requires the target file to be
            // present and, when the feed has a hash, to match that hash.
            bool newExists = File.Exists(feed.LocalPath)
                && (string.IsNullOrEmpty(feed.Sha256)
                    || string.Equals(Sha256File(feed.LocalPath), feed.Sha256, StringComparison.OrdinalIgnoreCase));
            bool versionDiff = !string.IsNullOrEmpty(feed.Version)
                && !string.Equals(feed.Version, LauncherVersion, StringComparison.OrdinalIgnoreCase);
            string curHash = File.Exists(exe) ? Sha256File(exe) : "";
            bool hashDiff = !string.IsNullOrEmpty(feed.Sha256)
                && !string.Equals(feed.Sha256, curHash, StringComparison.OrdinalIgnoreCase);

            // With the same file name, no feed version and no feed hash, all three flags are false
            // and nothing is replaced.
            if (!needSwap && !versionDiff && !hashDiff) return false;

            // The differently named executable is already present and verified, so it is started
            // directly without downloading.
            if (needSwap && newExists)
            {
                Log("self-update handoff existing " + feed.FileName + " v" + (feed.Version ?? "?"));
                if (LaunchNewAndRetire(exe, feed.LocalPath)) return true;
                return false;
            }

            ShowDownload(feed.FileName + "  ·  закачка…", 0.02f, -1f, true);
            var dlUrl = "http://" + host + ":" + PortalPort + "/client/files/" + feed.RelPath.Replace('\\', '/').TrimStart('/');
            var tmpNew = feed.LocalPath + ".new";
            if (File.Exists(tmpNew))
            {
                try { File.Delete(tmpNew); } catch { }
            }
            DownloadToFile(dlUrl, tmpNew, delegate(long got, long total, double speed)
            {
                // An unknown total gives -1. ShowDownload ignores a negative overall value, so the
                // bar keeps its previous position.
                var p = total > 0 ? Math.Min(1f, got / (float)total) : -1f;
                ShowDownload(feed.FileName + "  ·  " + FormatBytes(got) + "  ·  " + FormatSpeed(speed), p);
            });
            // A missing download, or one under 1024 bytes, is treated as failed. The current
            // launcher stays and the client update continues.
            if (!File.Exists(tmpNew) || new FileInfo(tmpNew).Length < 1024)
            {
                Log("self-update download failed");
                return false;
            }
            if (!string.IsNullOrEmpty(feed.Sha256) && !string.Equals(
                Sha256File(tmpNew), feed.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                try { File.Delete(tmpNew); } catch { }
                Log("self-update SHA mismatch — keep current " + LauncherVersion + ", continue client update");
                return false;
            }

            if (needSwap)
            {
                try
                {
                    // The existing target is deleted first because File.Move does not overwrite.
                    // If the move throws, a copy with overwrite is tried. If that also fails, the
                    // handoff is abandoned.
                    if (File.Exists(feed.LocalPath)) File.Delete(feed.LocalPath);
                    File.Move(tmpNew, feed.LocalPath);
                }
                catch (Exception mv)
                {
                    Log("self-update handoff move failed: " + mv.Message);
                    try { File.Copy(tmpNew, feed.LocalPath, true); File.Delete(tmpNew); }
                    catch { return false; }
                }
                Log("self-update handoff " + curName + " → " + feed.FileName + " v" + (feed.Version ?? "?"));
                return LaunchNewAndRetire(exe, feed.LocalPath);
            }

            // Тот же exe: отдельный swap-бат
            var bat = Path.Combine(_bin, "apply-launcher.bat");
            // The script waits about two seconds and renames the running exe to .old. It loops
            // while the original name still exists, copies the new file in (once more if the first
            // copy left nothing), deletes the temporary file, starts the exe and deletes itself.
            var batText =
                "@echo off\r\n" +
                "chcp 65001 >nul\r\n" +
                "set \"EXE=" + exe + "\"\r\n" +
                "set \"NEW=" + tmpNew + "\"\r\n" +
                "set \"EXENAME=" + curName + "\"\r\n" +
                "ping 127.0.0.1 -n 3 >nul\r\n" +
                ":retry\r\n" +
                "del /F /Q \"%EXE%.old\" >nul 2>&1\r\n" +
                "ren \"%EXE%\" \"%EXENAME%.old\" >nul 2>&1\r\n" +
                "if exist \"%EXE%\" (\r\n" +
                "  ping 127.0.0.1 -n 2 >nul\r\n" +
                "  goto retry\r\n" +
                ")\r\n" +
                "copy /Y \"%NEW%\" \"%EXE%\" >nul\r\n" +
                "if not exist \"%EXE%\" copy /Y \"%NEW%\" \"%EXE%\" >nul\r\n" +
                "del /F /Q \"%NEW%\" >nul 2>&1\r\n" +
                "start \"\" \"%EXE%\"\r\n" +
                "del \"%~f0\" >nul 2>&1\r\n";
            // Written as UTF-8 without a byte-order mark so the first line stays a clean "@echo
            // off". The chcp 65001 line makes cmd read non-ASCII paths in that encoding.
            File.WriteAllText(bat, batText, new System.Text.UTF8Encoding(false));
            Process.Start(new ProcessStartInfo
            {
                FileName = bat,
                WorkingDirectory = _bin,
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden
            });
            // Exit is posted to the UI thread because this runs on a worker thread. Failures there
            // are ignored; the script has already started.
            try { this.BeginInvoke(new Action(System.Windows.Forms.Application.Exit)); } catch { }
            return true;
        }

        /// <summary>
        /// Builds the launcher target from the feed's version, sha256, path and exe fields. With
        /// neither path nor exe, the default is bin/AllodsLauncher.exe. With only exe
        /// "NewLauncher.exe", the result is RelPath "bin/NewLauncher.exe", FileName
        /// "NewLauncher.exe" and LocalPath _bin\NewLauncher.exe.
        /// </summary>
        LauncherFeed ParseLauncherFeed(string json)
        {
            if (string.IsNullOrEmpty(json)) return null;
            var ver = JsonField(json, "version");
            var sha = JsonField(json, "sha256");
            var path = JsonField(json, "path");
            var exe = JsonField(json, "exe");
            if (string.IsNullOrEmpty(path) && string.IsNullOrEmpty(exe))
                path = "bin/AllodsLauncher.exe";
            if (string.IsNullOrEmpty(path))
                path = "bin/" + exe.Trim().TrimStart('.', '/', '\\');
            path = path.Replace('\\', '/').TrimStart('/');
            // The exe field wins for the file name, otherwise the last segment of path is used.
            // LocalPath is always directly in _bin, whatever directories path names.
            var fileName = !string.IsNullOrEmpty(exe)
                ? Path.GetFileName(exe.Trim())
                : Path.GetFileName(path.Replace('/', '\\'));
            if (string.IsNullOrEmpty(fileName)) fileName = "AllodsLauncher.exe";
            if (!fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) fileName += ".exe";
            // These three names are refused, and null means no self-update this run.
            if (string.Equals(fileName, "Launcher.exe", StringComparison.OrdinalIgnoreCase)
                || string.Equals(fileName, "AOgame.exe", StringComparison.OrdinalIgnoreCase)
                || string.Equals(fileName, "AOengine.exe", StringComparison.OrdinalIgnoreCase))
            {
                Log("self-update refuse reserved exe name " + fileName);
                return null;
            }
            var localPath = Path.Combine(_bin, fileName);
            return new LauncherFeed
            {
                Version = ver,
                Sha256 = sha,
                RelPath = path,
                FileName = fileName,
                LocalPath = localPath
            };
        }

        /// <summary>
        /// Tries the WinForms executable path, then the process main module, then a default file
        /// name beside the assembly. Each step's exceptions are swallowed so the next can run.
        /// </summary>
        static string CurrentLauncherPath()
        {
            try
            {
                var p = System.Windows.Forms.Application.ExecutablePath;
                if (!string.IsNullOrEmpty(p)) return Path.GetFullPath(p);
            }
            catch { }
            try
            {
                var m = Process.GetCurrentProcess().MainModule;
                if (m != null && !string.IsNullOrEmpty(m.FileName))
                    return Path.GetFullPath(m.FileName);
            }
            catch { }
            return Path.Combine(Path.GetDirectoryName(typeof(Form1).Assembly.Location) ?? ".", "AllodsLauncher.exe");
        }

        /// <summary>Старый лаунчер: новый процесс в ту же папку, свой exe → .old, закрыть экран.</summary>
        bool LaunchNewAndRetire(string oldExe, string newExe)
        {
            // Returns false only when the new executable is absent. Once the script has started,
            // the method answers true and queues the exit.
            if (string.IsNullOrEmpty(newExe) || !File.Exists(newExe)) return false;
            var bat = Path.Combine(_bin, "apply-launcher.bat");
            var oldName = Path.GetFileName(oldExe);
            // The script waits about a second, starts the new exe, and waits again. Only when the
            // two paths differ (case-insensitive /I) does it rename the old exe to .old, after
            // removing an earlier .old. Rename errors are discarded, and it then deletes itself.
            var batText =
                "@echo off\r\n" +
                "chcp 65001 >nul\r\n" +
                "set \"OLD=" + oldExe + "\"\r\n" +
                "set \"NEW=" + newExe + "\"\r\n" +
                "set \"OLDNAME=" + oldName + "\"\r\n" +
                "ping 127.0.0.1 -n 2 >nul\r\n" +
                "start \"\" \"%NEW%\"\r\n" +
                "ping 127.0.0.1 -n 2 >nul\r\n" +
                "if /I not \"%OLD%\"==\"%NEW%\" (\r\n" +
                "  del /F /Q \"%OLD%.old\" >nul 2>&1\r\n" +
                "  ren \"%OLD%\" \"%OLDNAME%.old\" >nul 2>&1\r\n" +
                ")\r\n" +
                "del \"%~f0\" >nul 2>&1\r\n";
            File.WriteAllText(bat, batText, new System.Text.UTF8Encoding(false));
            Process.Start(new ProcessStartInfo
            {
                FileName = bat,
                WorkingDirectory = _bin,
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden
            });
            try { this.BeginInvoke(new Action(System.Windows.Forms.Application.Exit)); } catch { }
            return true;
        }

        /// <summary>
        /// Finds the first "name": "value" pair anywhere in the text, whatever its nesting, and
        /// returns the trimmed value. Only string values match. Numbers, booleans, null or an
        /// absent key give "".
        /// </summary>
        static string JsonField(string json, string name)
        {
            if (string.IsNullOrEmpty(json)) return "";
            var m = Regex.Match(json,
                "\"" + Regex.Escape(name) + "\"\\s*:\\s*\"([^\"]*)\"");
            if (!m.Success) return "";
            return m.Groups[1].Value.Trim();
        }

        /// <summary>
        /// Only signals the token. The worker stops at its next ThrowIfCancellationRequested or
        /// cancellable call, and StartUpdate's finally block does the real state reset.
        /// </summary>
        void CancelClientUpdate()
        {
            var cts = _updateCts;
            if (cts == null) return;
            try { cts.Cancel(); } catch { }
            Log("update cancel requested");
            SetHint(_lang == "eng" ? "Cancelling…" : "Отмена…");
            _ripStatus = _lang == "eng" ? "Cancelling…" : "Отмена…";
            try { if (_ripCancelBtn != null) _ripCancelBtn.Enabled = false; } catch { }
            Invalidate();
        }

        void StartUpdate(bool quietIfUpToDate, bool repair)
        {
            // Re-entry is ignored while a run is active. A plain update also needs _updatePending,
            // while repair may always start.
            if (_updating) return;
            if (_playing) { SetHint(_lang == "eng" ? "Close the game first." : "Сначала закрой игру."); return; }
            if (!repair && !_updatePending) { Log("StartUpdate blocked: no _updatePending"); return; }
            Log("StartUpdate repair=" + repair + " quiet=" + quietIfUpToDate + " pending=" + _updatePending);
            // Each run gets a fresh token source. The previous one is disposed here rather than at
            // the end of its own run.
            if (_updateCts != null) { try { _updateCts.Dispose(); } catch { } }
            _updateCts = new System.Threading.CancellationTokenSource();
            var token = _updateCts.Token;

            // These flags are set on the UI thread before the worker is queued. The play and
            // update controls are therefore disabled from the first frame.
            _updating = true;
            _repairRunning = repair;
            _canPlay = false;
            _checking = false;
            try { updateButton.BackgroundImage = WindowsFormsApplication31.Properties.Resources.ok_disabled; } catch { }
            ApplyPlayButtonState();
            ApplyAuthVisibility(_auth && _frontEnd && !_maintenance);
            if (repair)
            {
                ClearRipRows();
                SetActiveTab(ContentTab.RipFiles);
            }
            ShowRipCancel(true);
            ShowDownload(repair ? "Выполняется проверка целостности..." : "Обновление клиента…", 0.01f, -1f, true);
            var host = _host;
            System.Threading.ThreadPool.QueueUserWorkItem(delegate(object _)
            {
                string fail = null;
                bool cancelled = false;
                try
                {
                    token.ThrowIfCancellationRequested();
                    if (!PortOpen(host, PortalPort)) throw new Exception("portal-down");
                    // After a successful handoff this return still passes through finally with
                    // fail null, so the success branch below runs while the exit is pending.
                    if (!repair && TrySelfUpdate()) return;
                    try
                    {
                        GameLaunch.KillOurLauncher(_bin, delegate(string msg) { Log("UPDATE " + msg); });
                    }
                    catch { }
                    RunUpdate(host, quietIfUpToDate, repair, token);
                }
                catch (OperationCanceledException)
                {
                    cancelled = true;
                    fail = _lang == "eng" ? "Cancelled." : "Отменено.";
                    Log("UPDATE cancelled");
                }
                catch (Exception ex)
                {
                    // fail holds the raw message. The finally block reuses it to choose between
                    // the portal-down, connectivity and generic error paths.
                    fail = ex.Message;
                    Log("UPDATE FAIL " + ex);
                    try
                    {
                        this.BeginInvoke(new Action(delegate
                        {
                            if (IsPortalDownMessage(fail) || IsPortalDownMessage(ex.Message))
                                SetHint(PortalDownHint());
                            else if (IsConnectivityFailure(ex.Message) || IsConnectivityFailure(fail))
                            {
                                // Connectivity failures also clear the auth and front-end flags,
                                // not only the hint.
                                _auth = false;
                                _frontEnd = false;
                                SetHint(ServerUnavailableHint());
                            }
                            else
                                SetHint(SanitizeUserHint((_repairRunning ? "Ремонт: " : "Обновление: ") + ex.Message));
                        }));
                    }
                    catch { }
                }
                finally
                {
                    try
                    {
                        this.BeginInvoke(new Action(delegate
                        {
                            // Runs on the UI thread for success, cancel and failure alike.
                            // Progress is reset to 0 overall and -1 per file, and the text is
                            // cleared before the outcome is shown.
                            _updating = false;
                            _repairRunning = false;
                            _progress01 = 0f;
                            _progressFile01 = -1f;
                            _dlText = "";
                            ShowRipCancel(false);
                            if (cancelled)
                            {
                                _hint = fail;
                                if (repair) _ripStatus = fail;
                            }
                            else if (string.IsNullOrEmpty(fail))
                            {
                                // A clean run clears the pending flag and marks integrity as good.
                                // The next plain update can then take the version-match shortcut
                                // in RunUpdate.
                                _updatePending = false;
                                _integrityOk = true;
                                _filesDetail = "";
                                _statusHint = null;
                                if (repair) _ripStatus = "Проверка завершена. Файлы в порядке.";
                                HookClientUpdate();
                            }
                            else if (IsPortalDownMessage(fail))
                            {
                                _portal = false;
                                _hint = PortalDownHint();
                                if (repair) _ripStatus = _lang == "eng" ? "Repair needs the update portal (:8888)." : "Ремонт нужен портал обновлений (:8888).";
                            }
                            else if (IsConnectivityFailure(fail))
                            {
                                _auth = false;
                                _frontEnd = false;
                                _hint = ServerUnavailableHint();
                                if (repair) _ripStatus = ServerUnavailableHint();
                            }
                            else
                            {
                                var userFail = SanitizeUserHint(fail);
                                if (repair) _ripStatus = "Ошибка: " + userFail;
                                else _hint = "Ошибка обновления: " + userFail;
                            }
                            RefreshStatus();
                            ApplyPlayButtonState();
                            Invalidate();
                        }));
                    }
                    catch { _updating = false; _repairRunning = false; }
                }
            }, null);
        }

        /// <summary>
        /// Returns the part after the last '/' or '\', or the whole string when there is neither.
        /// "data/Packs/a.pak" gives "a.pak".
        /// </summary>
        static string FileTail(string path)
        {
            if (string.IsNullOrEmpty(path)) return "";
            int slash = Math.Max(path.LastIndexOf('/'), path.LastIndexOf('\\'));
            return slash < 0 ? path : path.Substring(slash + 1);
        }

        void ShowDownload(string text, float progress, bool force)
        {
            ShowDownload(text, progress, -1f, force);
        }

        /// <summary>
        /// From a worker thread, non-forced updates inside 120 ms of the last posted one are
        /// dropped. Negative progress and values of 0.999 or more are never dropped. The posted
        /// call passes force true, so it takes the UI-thread branch below.
        /// </summary>
        void ShowDownload(string text, float progress, float fileProgress, bool force)
        {
            if (this.InvokeRequired)
            {
                var now = Environment.TickCount;
                if (!force && progress >= 0f && progress < 0.999f && now - _dlUiTick < 120)
                    return;
                // _dlUiTick is shared by every worker thread. The subtraction on
                // Environment.TickCount milliseconds still works across its wraparound.
                _dlUiTick = now;
                try
                {
                    this.BeginInvoke(new Action(delegate { ShowDownload(text, progress, fileProgress, true); }));
                }
                catch { }
                return;
            }
            _dlText = text ?? "";
            // A negative overall value keeps the previous bar position, and other values are
            // clamped to 0..1. fileProgress is stored as given, -1 included.
            if (progress >= 0f) _progress01 = Math.Max(0f, Math.Min(1f, progress));
            _progressFile01 = fileProgress;
            Invalidate();
        }

        void ShowDownload(string text, float progress)
        {
            ShowDownload(text, progress, -1f, false);
        }

        void ShowDownload(string text, float overall, float fileProgress)
        {
            ShowDownload(text, overall, fileProgress, false);
        }

        /// <summary>
        /// Moves only the overall bar. The current text and per-file value are passed back
        /// unchanged and unforced.
        /// </summary>
        void SetProgress(float value)
        {
            ShowDownload(_dlText, value, _progressFile01, false);
        }

        void SetHint(string text)
        {
            // Null or empty text never replaces the current hint. Other text is sanitized before
            // display.
            if (string.IsNullOrEmpty(text)) return;
            if (this.InvokeRequired)
            {
                try { this.BeginInvoke(new Action(delegate { SetHint(text); })); }
                catch { }
                return;
            }
            _hint = SanitizeUserHint(text);
            Invalidate();
        }

        void RunUpdate(string host, bool quietIfUpToDate, bool repair, System.Threading.CancellationToken cancel)
        {
            cancel.ThrowIfCancellationRequested();
            ShowDownload("manifest.json  ·  закачка…", 0.02f);
            // Cancellation and download errors throw from here, and StartUpdate sorts them into
            // cancel or failure.
            var jsonText = DownloadText("http://" + host + ":" + PortalPort + "/client/manifest.json", "manifest.json", cancel);
            var man = ParseManifest(jsonText);
            if (man == null || man.files == null || man.files.Count == 0)
                throw new Exception("Пустой манифест");

            ShowDownload((repair ? "Ремонт " : "Манифест ") + (man.version ?? "?") + " · " + man.files.Count + " файлов", 0.02f);

            // A plain update on a client already marked intact trusts the version file. When
            // Profiles/client.version equals the manifest version, no file is examined. Repair
            // always checks every file.
            if (!repair && _integrityOk && !string.IsNullOrEmpty(man.version))
            {
                var local = ReadLocalVersion();
                if (string.Equals(local, man.version, StringComparison.OrdinalIgnoreCase))
                {
                    ShowDownload(
                        quietIfUpToDate
                            ? "Клиент актуален (" + man.version + ")"
                            : "Обновление не требуется · " + man.version + " · version match",
                        1f);
                    return;
                }
            }

            var toFetch = new List<ManifestFile>();
            var ripRows = new List<RipRow>();
            long totalBytes = 0;
            int checkedCount = 0;
            int skipped = 0;
            foreach (var f in man.files)
            {
                cancel.ThrowIfCancellationRequested();
                checkedCount++;
                // checkedCount is raised before these skips, so the progress fraction counts every
                // manifest entry, including ignored ones.
                if (f == null || string.IsNullOrEmpty(f.path)) continue;
                if (ShouldSkipDownload(f.path)) continue;
                ShowDownload("Проверка " + FileTail(f.path) + "  ·  " + checkedCount + "/" + man.files.Count + "  ·  скачать " + toFetch.Count,
                    man.files.Count > 0 ? (float)checkedCount / man.files.Count : 0f, f.size >= 2 * 1024 * 1024);
                var localPath = Path.Combine(_root, f.path.Replace('/', '\\'));
                // Entries that resolve outside _root, such as ones using "..", are logged and
                // never read or written.
                if (!IsUnderRoot(_root, localPath))
                {
                    Log("manifest path outside client root: " + f.path);
                    continue;
                }
                // Full content hashing is done only in repair or after integrity was lost.
                // Otherwise the manifest comparison may take the cheaper route
                // LocalFileMatchesManifest chooses.
                var doHash = repair || !_integrityOk;
                var upToDate = LocalFileMatchesManifest(localPath, f, doHash, out var missReason);
                if (upToDate) continue;
                var exists = File.Exists(localPath);
                // A file missing locally and absent on the server is counted as skipped rather
                // than fetched. During repair it still gets a row with its reason.
                if (!exists && !RemoteFileExists(host, man.baseUrl, f.path))
                {
                    skipped++;
                    if (repair)
                    {
                        var stateId = RipStateFromReason(missReason, false);
                        UpsertRipRow(f.path, f.size, stateId);
                        ripRows.Add(new RipRow { Path = f.path.Replace('\\', '/'), Size = f.size, StateId = stateId, StateText = RipStateText(stateId) });
                    }
                    continue;
                }
                toFetch.Add(f);
                totalBytes += Math.Max(0, f.size);
                if (repair)
                {
                    var stateId = RipStateFromReason(missReason, exists);
                    UpsertRipRow(f.path, f.size, stateId);
                    ripRows.Add(new RipRow { Path = f.path.Replace('\\', '/'), Size = f.size, StateId = stateId, StateText = RipStateText(stateId) });
                }
            }
            cancel.ThrowIfCancellationRequested();

            if (repair) PublishRipRows(ripRows);

            // Nothing to fetch records the manifest version even when some entries were skipped as
            // absent on the server.
            if (toFetch.Count == 0)
            {
                WriteLocalVersion(man.version);
                ShowDownload(
                    quietIfUpToDate
                        ? "Клиент актуален (" + man.version + ")"
                        : "Обновление не требуется · " + man.version + (skipped > 0 ? " · пропуск " + skipped : ""),
                    1f);
                if (repair && ripRows.Count == 0)
                    PublishRipRows(new List<RipRow>());
                return;
            }
            ShowDownload("Докачка " + toFetch.Count + " файлов (" + FormatBytes(totalBytes) + ")", 0.03f);
            EnsureHttpPool();
            int failed = 0;
            // Reset so the final message and okDone count only skips reported by FetchRemoteFile,
            // not the earlier server-absent ones.
            skipped = 0;
            var big = new List<ManifestFile>();
            var small = new List<ManifestFile>();
            foreach (var f in toFetch)
            {
                // A null entry cannot reach here because the scan loop drops nulls. Files of at
                // least BlocksMinBytes go to the sequential list.
                if (f != null && f.size >= BlocksMinBytes) big.Add(f);
                else small.Add(f);
            }
            int totalN = Math.Max(1, toFetch.Count);
            int doneFiles = 0;
            var tallyLock = new object();
            // Downloads one file and tallies the outcome under tallyLock, because small files call
            // this from several threads. "skip" counts as skipped, results starting with
            // "download-fail" as failed, and anything else as done.
            Action<ManifestFile, bool> one = delegate(ManifestFile f, bool bigFile)
            {
                cancel.ThrowIfCancellationRequested();
                var localPath = Path.Combine(_root, f.path.Replace('/', '\\'));
                var r = FetchRemoteFile(host, man.baseUrl, f, localPath, cancel, delegate(long chunk)
                {
                    if (chunk <= 0) return;
                    lock (tallyLock)
                    {
                        // The callback value is treated as bytes so far for this file. The bar
                        // shows finished files plus that fraction over the total: 3 done of 10 and
                        // half of the fourth give 0.35.
                        var pf = chunk / (double)Math.Max(1L, f.size);
                        if (pf > 1) pf = 1;
                        ShowDownload(FileTail(f.path) + "  ·  " + FormatBytes(chunk) + "/" + FormatBytes(f.size),
                            (float)((doneFiles + pf) / (double)totalN), bigFile);
                    }
                });
                lock (tallyLock)
                {
                    if (r == "skip") skipped++;
                    else if (!r.StartsWith("download-fail", StringComparison.OrdinalIgnoreCase)) doneFiles++;
                    else failed++;
                }
            };
            // Large files go strictly one after another. Only small files share the parallel pool.
            foreach (var f in big) one(f, true);
            if (small.Count > 0)
            {
                var par = new System.Threading.Tasks.ParallelOptions
                {
                    MaxDegreeOfParallelism = Math.Min(FileParallelism, Math.Max(1, small.Count)),
                    CancellationToken = cancel
                };
                try
                {
                    System.Threading.Tasks.Parallel.ForEach(small, par, delegate(ManifestFile f) { one(f, false); });
                }
                catch (OperationCanceledException) { throw; }
                catch (AggregateException ae)
                {
                    // Any cancellation inside the aggregate is rethrown as itself so StartUpdate
                    // reports Cancelled rather than an error. Otherwise the innermost exception is
                    // rethrown.
                    foreach (var ie in ae.InnerExceptions)
                        if (ie is OperationCanceledException) throw ie;
                    var baseEx = ae.GetBaseException();
                    if (baseEx is OperationCanceledException) throw baseEx;
                    throw baseEx ?? ae;
                }
            }
            cancel.ThrowIfCancellationRequested();
            // The version is recorded only when nothing failed, so a partial update is retried
            // next time instead of matching by version.
            if (failed == 0) WriteLocalVersion(man.version);
            var okDone = toFetch.Count - failed - skipped;
            ShowDownload("Готово · " + man.version + " · файлов " + okDone + (skipped > 0 ? " · пропуск " + skipped : "") + (failed > 0 ? " · ошибок " + failed : ""), 1f, -1f, true);
            // Throws after the final "Готово" text, so StartUpdate reports failure while the
            // counts stay visible.
            if (failed > 0) throw new Exception("Не обновлены файлы: " + failed);
        }

        /// <summary>
        /// Writes Profiles/client.version under _root as ASCII with a trailing CRLF, creating the
        /// folder when needed. Write errors are swallowed.
        /// </summary>
        void WriteLocalVersion(string version)
        {
            try
            {
                var prof = Path.Combine(_root, "Profiles");
                Directory.CreateDirectory(prof);
                File.WriteAllText(Path.Combine(prof, "client.version"), (version ?? "") + "\r\n",
                    System.Text.Encoding.ASCII);
            }
            catch { }
        }

        /// <summary>
        /// A missing file or read error gives "". That never matches because RunUpdate compares
        /// only non-empty manifest versions. Trim removes the CRLF added on write.
        /// </summary>
        string ReadLocalVersion()
        {
            try
            {
                var p = Path.Combine(_root, "Profiles", "client.version");
                if (!File.Exists(p)) return "";
                return (File.ReadAllText(p, System.Text.Encoding.ASCII) ?? "").Trim();
            }
            catch { return ""; }
        }

        /// <summary>
        /// Never returns null. Empty input gives a Manifest with only defaults, and RunUpdate
        /// treats a manifest without files as an error.
        /// </summary>
        static Manifest ParseManifest(string json)
        {
            var m = new Manifest();
            if (string.IsNullOrEmpty(json)) return m;
            // Matches the first "version" string anywhere in the document. A missing baseUrl falls
            // back to "/client/files".
            var vm = Regex.Match(json, "\"version\"\\s*:\\s*\"([^\"]*)\"");
            if (vm.Success) m.version = vm.Groups[1].Value;
            var bm = Regex.Match(json, "\"baseUrl\"\\s*:\\s*\"([^\"]*)\"");
            m.baseUrl = bm.Success ? bm.Groups[1].Value : "/client/files";

            var filesMatch = Regex.Match(json, "\"files\"\\s*:\\s*\\[");
            if (!filesMatch.Success) return m;
            // The match ends with the '[' itself, so Index + Length - 1 points at the array's
            // opening bracket.
            var list = ExtractJsonObjectsInArray(json, filesMatch.Index + filesMatch.Length - 1);
            foreach (var obj in list)
            {
                var path = JsonField(obj, "path");
                if (string.IsNullOrEmpty(path)) continue;
                long size = 0;
                var sm = Regex.Match(obj, "\"size\"\\s*:\\s*(\\d+)");
                // Only unsigned digits match. A missing size or one that does not fit in a long
                // leaves 0.
                if (sm.Success) long.TryParse(sm.Groups[1].Value, out size);
                var mf = new ManifestFile
                {
                    path = path,
                    size = size,
                    sha256 = JsonField(obj, "sha256"),
                    mtimeUtc = JsonField(obj, "mtimeUtc")
                };
                var bs = Regex.Match(obj, "\"blockSize\"\\s*:\\s*(\\d+)");
                // A blockSize of zero, one too large for an int, or a missing one leaves
                // mf.blockSize unchanged.
                if (bs.Success && int.TryParse(bs.Groups[1].Value, out var bsv) && bsv > 0)
                    mf.blockSize = bsv;
                var bi = obj.IndexOf("\"blocks\"", StringComparison.Ordinal);
                if (bi >= 0)
                {
                    var bo = obj.IndexOf('[', bi);
                    var bc = FindMatchingBracket(obj, bo, '[', ']');
                    if (bo >= 0 && bc > bo)
                    {
                        mf.blocks = new List<string>();
                        var raw = obj.Substring(bo, bc - bo + 1);
                        // Collects each quoted hex string of 32 or more characters inside the
                        // blocks array, in order, as block hashes.
                        foreach (Match hm in Regex.Matches(raw, "\"([0-9a-fA-F]{32,})\""))
                            mf.blocks.Add(hm.Groups[1].Value);
                    }
                }
                m.files.Add(mf);
            }
            return m;
        }

        /// <summary>
        /// Returns the raw text of each object that is a direct element of the array opening at
        /// openBracketIndex. A bad index or a non-'[' character gives an empty list. For
        /// [{"a":1},{"b":[2]}] the result is two strings.
        /// </summary>
        static List<string> ExtractJsonObjectsInArray(string json, int openBracketIndex)
        {
            var results = new List<string>();
            if (openBracketIndex < 0 || openBracketIndex >= json.Length || json[openBracketIndex] != '[')
                return results;
            int i = openBracketIndex + 1;
            int arrDepth = 1;
            while (i < json.Length && arrDepth > 0)
            {
                char c = json[i];
                // Skips string contents, stepping two characters on a backslash, so brackets
                // inside strings do not change any depth.
                if (c == '"')
                {
                    i++;
                    while (i < json.Length)
                    {
                        if (json[i] == '\\') { i += 2; continue; }
                        if (json[i] == '"') { i++; break; }
                        i++;
                    }
                    continue;
                }
                if (c == '[')
                {
                    arrDepth++;
                    i++;
                    continue;
                }
                if (c == ']')
                {
                    arrDepth--;
                    i++;
                    continue;
                }
                // Only objects at depth 1 are collected. The inner loop consumes the whole object,
                // nested arrays included, so their brackets never reach arrDepth.
                if (c == '{' && arrDepth == 1)
                {
                    int start = i;
                    int objDepth = 0;
                    for (; i < json.Length; i++)
                    {
                        c = json[i];
                        if (c == '"')
                        {
                            i++;
                            while (i < json.Length)
                            {
                                if (json[i] == '\\') { i += 2; continue; }
                                // Stops on the closing quote without advancing. The for loop's own
                                // increment then steps past it.
                                if (json[i] == '"') break;
                                i++;
                            }
                            continue;
                        }
                        if (c == '{') objDepth++;
                        else if (c == '}')
                        {
                            objDepth--;
                            // The object is recorded when its own braces balance. An object left
                            // open at the end of the text is dropped.
                            if (objDepth == 0)
                            {
                                results.Add(json.Substring(start, i - start + 1));
                                i++;
                                break;
                            }
                        }
                    }
                    continue;
                }
                i++;
            }
            return results;
        }
    }
}
