/*
 * Keeps local files in step with a server manifest over HTTP. DownloadManifestFile sends each
 * entry either to DownloadFileByBlocks or to DownloadFileFull. The block path hashes the local
 * copy block by block and fetches only the stale byte ranges in parallel. The full path streams
 * the whole body, and the block path falls back to it on any non-cancel failure. Both paths write
 * into a "<local>.part" file, check SHA-256, stamp the manifest mtime and swap the file into place
 * through ReplaceLocal. Every request passes through ApplyBind, which may pin the source address
 * to the interface of the lowest-metric default route, cached for 30 seconds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Resources;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Security.Permissions;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Concurrent;

namespace WindowsFormsApplication31
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Releases the resources held by the four content panels when the form closes.
        /// </summary>
        void HandleFormClosed(object s, FormClosedEventArgs e) {
            DisposeProgressSkins();
            DisposeNewsPanel();
            DisposeRipFilesPanel();
            DisposeServerStatusPanel();
        }
        /// <summary>
        /// Refreshes status on every tick, but asks for a server-status refresh and repaints only
        /// while the matching tab is shown.
        /// </summary>
        void HandleRefreshTick(object s, EventArgs e) {
            RefreshStatus();
            if (_contentTab == ContentTab.ServerStatus) { RequestServerStatusRefresh(false); }
            if (_contentTab == ContentTab.ServerStatus || _contentTab == ContentTab.RipFiles) { Invalidate(); }
        }
        /// <summary>
        /// Returns the index of the close bracket that balances the open bracket at openIndex, or
        /// -1 if openIndex is out of range, does not hold the open char, or the brackets never
        /// balance. Quoted strings are skipped, so brackets inside them don't count. Example: for
        /// {"a":"}"} with openIndex 0, the } at index 6 sits inside quotes and is passed over, so
        /// the result is 8.
        /// </summary>
        static int FindMatchingBracket(string s, int openIndex, char open, char close) {
            if (openIndex < 0 || openIndex >= s.Length || s[openIndex] != open) { return -1; }
            int depth = 0;
            for (int i = openIndex; i < s.Length; i++) {
                char ch = s[i];
                if (ch == '"') {
                    i++;
                    while (i < s.Length) {
                        // A backslash skips itself and the next char, so an escaped quote does not
                        // end the string.
                        if (s[i] == '\\') { i += 2; continue; }
                        if (s[i] == '"') { break; }
                        i++;
                    }
                    continue;
                }
                if (ch == open) { depth++; } else if (ch == close) { depth--; if (depth == 0) { return i; } }
            }
            return -1;
        }
        /// <summary>
        /// The block path is tried only when the manifest gives block hashes, a positive block size
        /// and a file of at least BlocksMinBytes. Cancellation propagates. Any other block-path
        /// error is logged and the whole file is downloaded instead.
        /// </summary>
        void DownloadManifestFile(string host, string url, string local, ManifestFile f, int index, int count, CancellationToken cancel) {
            cancel.ThrowIfCancellationRequested();
            bool canBlock = f.blocks != null && f.blocks.Count > 0 && f.blockSize > 0 && f.size >= BlocksMinBytes;
            if (canBlock) {
                try { DownloadFileByBlocks(host, url, local, f, index, count, cancel); return; }
                catch (OperationCanceledException) { throw; }
                catch (Exception bex) { Log("block-sync fallback full " + f.path + " · " + bex.Message); }
            }
            DownloadFileFull(url, local, f, index, count, cancel);
        }
        void DownloadFileFull(string url, string local, ManifestFile f, int index, int count, CancellationToken cancel) {
            // A leftover .part file is removed so the full download always starts from an empty
            // file.
            string part = local + ".part";
            if (File.Exists(part)) { try { File.Delete(part); } catch { } }
            DownloadToFile(url, part, delegate(long got, long total, double speed) {
                // Uses Content-Length when the server sends it, else the manifest size. Overall
                // progress counts whole files: with index 2, count 5 and fileP 0.5, the bar shows
                // (2 + 0.5) / 5 = 0.5.
                long denom = total > 0 ? total : f.size;
                float fileP = denom > 0 ? Math.Min(1f, got / (float)denom) : 0f;
                ShowDownload(FileTail(f.path) + "  ·  " + FormatBytes(got) + "  ·  " + FormatSpeed(speed) + "  ·  " + (index + 1) + "/" + count, (index + fileP) / Math.Max(1, count), fileP, false);
            }, cancel);
            // A missing or zero-length body counts as a failure, so an empty file never replaces
            // the local copy.
            if (!File.Exists(part) || new FileInfo(part).Length <= 0) { throw new Exception("пустой ответ"); }
            // The hash is checked only when the manifest has one. On a mismatch the .part file is
            // deleted before throwing, so it is never installed.
            if (!String.IsNullOrEmpty(f.sha256) && !String.Equals(Sha256File(part), f.sha256, StringComparison.OrdinalIgnoreCase)) {
                try { File.Delete(part); } catch { }
                throw new Exception("sha mismatch after download: " + f.path);
            }
            // The manifest mtime is stamped before the swap, so a later LocalFileMatchesManifest
            // can match on mtime without rehashing.
            ApplyMtime(part, f.mtimeUtc);
            ReplaceLocal(local, part);
        }
        /// <summary>
        /// Builds a full-size .part file, finds the blocks whose SHA-256 differs from f.blocks,
        /// downloads only those ranges in parallel, and writes each one at its offset. Any worker
        /// failure other than cancellation discards the .part file and falls back to
        /// DownloadFileFull.
        /// </summary>
        void DownloadFileByBlocks(string host, string url, string local, ManifestFile f, int index, int count, CancellationToken cancel) {
            cancel.ThrowIfCancellationRequested();
            int blockSize = f.blockSize > 0 ? f.blockSize : DefaultBlockSize;
            int total = f.blocks.Count;
            string part = local + ".part";
            // Only size is checked here. Block hashes decide later which bytes are actually
            // reused.
            bool localOk = File.Exists(local) && new FileInfo(local).Length == f.size;
            // A .part file of the wrong size cannot hold blocks at their offsets, so it is
            // dropped.
            if (File.Exists(part) && new FileInfo(part).Length != f.size) { try { File.Delete(part); } catch { } }
            if (!File.Exists(part)) {
                if (localOk) {
                    // Moving the local file into .part reuses its matching blocks without copying.
                    // If the move fails, a blank preallocated file is made instead, and localOk is
                    // cleared so every block is fetched.
                    try { File.Move(local, part); } catch {
                        using (FileStream c = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None)) { c.SetLength(f.size); }
                        localOk = false;
                    }
                } else {
                    // With no usable local copy, the .part file is preallocated to the full size
                    // so each range can be written at its own offset.
                    using (FileStream c = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None)) { c.SetLength(f.size); }
                }
            }
            List<int> stale = new List<int>();
            // Without a size-correct local copy, hashing is skipped and every block is marked
            // stale.
            bool needHash = !localOk;
            if (!needHash) {
                // Rechecks that .part really exists at the manifest size. Any doubt means every
                // block is fetched.
                try { FileInfo pfi = new FileInfo(part); if (!pfi.Exists || pfi.Length != f.size) { needHash = true; } } catch { needHash = true; }
            }
            if (needHash) {
                for (int i = 0; i < total; i++) { stale.Add(i); }
            } else {
                ShowDownload(FileTail(f.path) + "  ·  проверка блоков…", index / (float)Math.Max(1, count), 0f, true);
                using (FileStream src = new FileStream(part, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                    // Hashes each block of .part in place. Example: block size 4 MiB and file size
                    // 10 MiB give 3 blocks, and block 2 starts at 8 MiB with a length of only 2
                    // MiB.
                    for (int bi = 0; bi < total; bi++) {
                        cancel.ThrowIfCancellationRequested();
                        long start = (long)bi * blockSize;
                        int len = (int)Math.Min(blockSize, f.size - start);
                        string localHash = Sha256StreamSlice(src, start, len);
                        if (!String.Equals(localHash, f.blocks[bi], StringComparison.OrdinalIgnoreCase)) { stale.Add(bi); }
                    }
                }
            }
            // Every block already matches, so the file only needs its mtime restamped and the
            // swap.
            if (stale.Count == 0) {
                ApplyMtime(part, f.mtimeUtc);
                ReplaceLocal(local, part);
                return;
            }
            EnsureHttpPool();
            long needBytes = 0;
            // Sums the bytes still to fetch; with the example above, stale blocks {0, 2} give 4
            // MiB + 2 MiB = 6 MiB. This total drives the per-file progress.
            foreach (int bi in stale) { needBytes += Math.Min(blockSize, f.size - (long)bi * blockSize); }
            long downloaded = 0;
            int doneBlocks = 0;
            // Starting at -500 lets the first finished block update the UI at once.
            long lastUiMs = -500L;
            Stopwatch speedSw = Stopwatch.StartNew();
            object gate = new object();
            // RangeParallelism caps the concurrent range requests. The token stops Parallel.For
            // from starting new blocks once cancelled.
            ParallelOptions po = new ParallelOptions { MaxDegreeOfParallelism = RangeParallelism, CancellationToken = cancel };
            Exception workerEx = null;
            using (FileStream partFs = new FileStream(part, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite)) {
                try {
                    // Each worker fetches one range and checks its length and hash before writing,
                    // so a bad block never reaches .part.
                    Parallel.For(0, stale.Count, po, delegate(int si) {
                        int bi = stale[si];
                        long start = (long)bi * blockSize;
                        int len = (int)Math.Min(blockSize, f.size - start);
                        byte[] data = DownloadRange(host, url, start, start + len - 1);
                        if (data.Length != len) { throw new Exception("bad block size " + f.path + " block " + bi); }
                        if (!String.Equals(Sha256Bytes(data), f.blocks[bi], StringComparison.OrdinalIgnoreCase)) { throw new Exception("block hash mismatch " + f.path + " #" + bi); }
                        // Seek and Write on the shared stream must run as one step, or two workers
                        // could write at each other's offsets.
                        lock (partFs) {
                            partFs.Seek(start, SeekOrigin.Begin);
                            partFs.Write(data, 0, data.Length);
                        }
                        int doneNow;
                        long totalGot;
                        // The counters change under gate. Local copies are taken so the progress
                        // text uses consistent values.
                        lock (gate) { downloaded += len; doneBlocks++; doneNow = doneBlocks; totalGot = downloaded; }
                        long ms = speedSw.ElapsedMilliseconds;
                        // The UI updates at most every 250 ms, but the final block is always
                        // reported.
                        if (ms - lastUiMs >= 250 || doneNow == stale.Count) {
                            lastUiMs = ms;
                            double bps = totalGot * 1000.0 / Math.Max(1, ms);
                            float fileP = needBytes > 0 ? Math.Min(1f, totalGot / (float)needBytes) : 0f;
                            ShowDownload(f.path + "  ·  " + doneNow + "/" + stale.Count + " блоков  ·  " + FormatSpeed(bps) + "  ·  " + (index + 1) + "/" + count, (index + fileP) / Math.Max(1, count), fileP, false);
                        }
                    });
                }
                catch (OperationCanceledException) { throw; }
                catch (AggregateException ae) {
                    // A cancellation wrapped in the AggregateException is rethrown as itself, so
                    // the caller sees a cancel instead of a fallback.
                    foreach (Exception inner in ae.InnerExceptions) { if (inner is OperationCanceledException) { throw inner; } }
                    Exception baseEx = ae.GetBaseException();
                    if (baseEx is OperationCanceledException) { throw baseEx; }
                    // Other failures are only recorded here. They are acted on after partFs is
                    // closed, so .part can be deleted.
                    workerEx = baseEx ?? ae;
                }
            }
            // The same fallback as in DownloadManifestFile, but starting from a deleted .part
            // file.
            if (workerEx != null) {
                Log("block-sync fallback full " + f.path + " · " + workerEx.Message);
                try { if (File.Exists(part)) { File.Delete(part); } } catch { }
                DownloadFileFull(url, local, f, index, count, cancel);
                return;
            }
            ApplyMtime(part, f.mtimeUtc);
            ReplaceLocal(local, part);
            Log("block-sync " + f.path + " · fetched " + stale.Count + "/" + total + " blocks parallel=" + RangeParallelism);
        }

        /// <summary>
        /// Raises the per-host connection limit to at least HttpConnectionLimit, so parallel range
        /// requests are not queued behind each other. It also turns off Expect: 100-continue and
        /// Nagle delays. Failures are ignored.
        /// </summary>
        static void EnsureHttpPool() {
            try {
                ServicePointManager.DefaultConnectionLimit = Math.Max(ServicePointManager.DefaultConnectionLimit, HttpConnectionLimit);
                ServicePointManager.Expect100Continue = false;
                ServicePointManager.UseNagleAlgorithm = false;
            } catch { }
        }

        /// <summary>
        /// RoundtripKind keeps any offset or Z in the manifest string before converting to UTC. An
        /// empty or unparseable value leaves the file time unchanged, and any error is swallowed.
        /// </summary>
        static void ApplyMtime(string path, string mtimeUtc) {
            try {
                DateTime dt;
                if (!String.IsNullOrEmpty(mtimeUtc) && DateTime.TryParse(mtimeUtc, null, System.Globalization.DateTimeStyles.RoundtripKind, out dt)) { File.SetLastWriteTimeUtc(path, dt.ToUniversalTime()); }
            } catch { }
        }

        /// <summary>
        /// Moves tmp over local. If local cannot be deleted, for example because it is in use, it
        /// is renamed to "&lt;local&gt;.old" after any earlier .old is removed. If that also fails,
        /// the final Move throws because local still exists. ShouldSkipDownload ignores .old files.
        /// </summary>
        static void ReplaceLocal(string local, string tmp) {
            if (File.Exists(local)) {
                try { File.Delete(local); } catch {
                    try { string old = local + ".old"; if (File.Exists(old)) { File.Delete(old); } File.Move(local, old); } catch { }
                }
            }
            File.Move(tmp, local);
        }

        /// <summary>
        /// Reads exactly len bytes from start, looping because Read may return fewer bytes. A
        /// stream that ends early throws "short read" instead of hashing a partial block.
        /// </summary>
        static string Sha256StreamSlice(Stream fs, long start, int len) {
            fs.Seek(start, SeekOrigin.Begin);
            byte[] data = new byte[len];
            int off = 0;
            while (off < len) {
                int n = fs.Read(data, off, len - off);
                if (n <= 0) { break; }
                off += n;
            }
            if (off != len) { throw new Exception("short read"); }
            return Sha256Bytes(data);
        }

        /// <summary>
        /// Returns lowercase hex. Every comparison in this file is case-insensitive, so manifest
        /// hashes may be in either case.
        /// </summary>
        static string Sha256Bytes(byte[] data) {
            using (SHA256 sha = SHA256.Create()) {
                byte[] h = sha.ComputeHash(data);
                StringBuilder sb = new StringBuilder(h.Length * 2);
                for (int i = 0; i < h.Length; i++) { sb.Append(h[i].ToString("x2")); }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Fetches the inclusive byte range start..end. A 206 is expected, but a 200 is also
        /// accepted while its body stays close to the range size. Example: for 0..1048575, a 200
        /// with Content-Length 5 MiB exceeds 2 MiB and throws. An unknown length (-1) passes that
        /// check, and the read cap catches it instead. The caller checks the exact length.
        /// </summary>
        byte[] DownloadRange(string host, string url, long start, long end) {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET";
            ApplyBind(req);
            req.AddRange(start, end);
            // Both timeouts are 30 minutes for a single range.
            req.Timeout = 30 * 60 * 1000;
            req.ReadWriteTimeout = 30 * 60 * 1000;
            req.KeepAlive = true;
            req.ProtocolVersion = HttpVersion.Version11;
            req.UserAgent = "AllodsLauncher/" + LauncherVersion;
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse()) {
                if (resp.StatusCode != HttpStatusCode.PartialContent && resp.StatusCode != HttpStatusCode.OK) { throw new Exception("range status " + (int)resp.StatusCode); }
                if (resp.StatusCode == HttpStatusCode.OK && resp.ContentLength > (end - start + 1) * 2) { throw new Exception("server ignores Range"); }
                using (Stream rs = resp.GetResponseStream()) {
                    using (MemoryStream ms = new MemoryStream()) {
                        byte[] buf = new byte[65536];
                        int n;
                        long cap = end - start + 1;
                        long gotBytes = 0;
                        while ((n = rs.Read(buf, 0, buf.Length)) > 0) {
                            ms.Write(buf, 0, n);
                            gotBytes += n;
                            // Up to 1024 bytes of slack are allowed before the body counts as an
                            // overflow.
                            if (gotBytes > cap + 1024) { throw new Exception("range overflow"); }
                        }
                        return ms.ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// Hashes the whole file as a stream, so large files are not loaded into memory.
        /// </summary>
        static string Sha256File(string path) {
            using (SHA256 sha = SHA256.Create()) {
                using (FileStream fs = File.OpenRead(path)) {
                    byte[] h = sha.ComputeHash(fs);
                    StringBuilder sb = new StringBuilder(h.Length * 2);
                    for (int i = 0; i < h.Length; i++) { sb.Append(h[i].ToString("x2")); }
                    return sb.ToString();
                }
            }
        }

        static string BuildFileUrl(string host, string baseUrl, string relPath) {
            if (String.IsNullOrEmpty(baseUrl)) { baseUrl = "/client/files"; }
            if (!baseUrl.StartsWith("/")) { baseUrl = "/" + baseUrl; }
            string[] parts = relPath.Replace('\\', '/').Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            StringBuilder sb = new StringBuilder();
            foreach (string part in parts) {
                sb.Append('/');
                sb.Append(Uri.EscapeDataString(part));
            }
            return "http://" + host + ":" + PortalPort + baseUrl.TrimEnd(new char[] { '/' }) + sb.ToString();
        }

        /// <summary>
        /// Lists paths the sync never overwrites: per-user profiles and settings, logs, personal
        /// and mod folders, launcher files, and backup or temp suffixes. Paths are compared with
        /// backslashes whichever separator the manifest uses.
        /// </summary>
        static bool ShouldSkipDownload(string rel) {
            string r = rel.Replace('/', '\\');
            if (r.Equals("Profiles\\accountServer.cfg", StringComparison.OrdinalIgnoreCase)) { return true; }
            if (r.Equals("Profiles\\launcher_profiles.json", StringComparison.OrdinalIgnoreCase)) { return true; }
            if (r.Equals("Profiles\\gateway.ip", StringComparison.OrdinalIgnoreCase)) { return true; }
            if (r.Equals("Profiles\\launcher.log", StringComparison.OrdinalIgnoreCase)) { return true; }
            if (r.StartsWith("Patches\\LauncherLog\\", StringComparison.OrdinalIgnoreCase)) { return true; }
            if (r.Equals("Patches\\LauncherLog", StringComparison.OrdinalIgnoreCase)) { return true; }
            if (r.Equals("Profiles\\launcher_settings.json", StringComparison.OrdinalIgnoreCase)) { return true; }
            if (r.Equals("Profiles\\client.version", StringComparison.OrdinalIgnoreCase)) { return true; }
            if (r.Equals("Profiles\\launcher.ui.json", StringComparison.OrdinalIgnoreCase)) { return true; }
            if (r.Equals("Profiles\\green_launcher.ui.json", StringComparison.OrdinalIgnoreCase)) { return true; }
            if (r.StartsWith("Profiles\\forms\\", StringComparison.OrdinalIgnoreCase)) { return true; }
            if (r.Equals("Profiles\\localizations.cfg", StringComparison.OrdinalIgnoreCase)) { return true; }
            if (r.Equals("bin\\lang.ini", StringComparison.OrdinalIgnoreCase)) { return true; }
            if (r.StartsWith("Personal\\", StringComparison.OrdinalIgnoreCase)) { return true; }
            if (r.StartsWith("data\\Mods\\", StringComparison.OrdinalIgnoreCase)) { return true; }
            if (r.Equals("bin\\AllodsLauncher.exe", StringComparison.OrdinalIgnoreCase)) { return true; }
            if (r.Equals("bin\\AllodsLauncher.cs", StringComparison.OrdinalIgnoreCase)) { return true; }
            if (r.Equals("bin\\AllodsLauncher.ico", StringComparison.OrdinalIgnoreCase)) { return true; }
            try {
                // A launcher that runs under a renamed exe in bin is also protected, unless it is
                // named Launcher.exe.
                string exeName = Path.GetFileName(Application.ExecutablePath);
                if (!String.IsNullOrEmpty(exeName) &&
                    !String.Equals(exeName, "Launcher.exe", StringComparison.OrdinalIgnoreCase) &&
                    r.Equals("bin\\" + exeName, StringComparison.OrdinalIgnoreCase)) { return true; }
            } catch { }
            // Includes the .old and .part files that ReplaceLocal and the download paths leave
            // behind.
            if (r.EndsWith(".bak", StringComparison.OrdinalIgnoreCase)) { return true; }
            if (r.EndsWith(".bak_orig", StringComparison.OrdinalIgnoreCase)) { return true; }
            if (r.EndsWith(".old", StringComparison.OrdinalIgnoreCase)) { return true; }
            if (r.EndsWith(".part", StringComparison.OrdinalIgnoreCase)) { return true; }
            return false;
        }

        /// <summary>
        /// Checks in order: existence, size, then mtime within 2 seconds (skipped when forceHash is
        /// set), then SHA-256. With no hash in the manifest, an equal size is enough. reason
        /// reports which step decided. Example: equal size and an mtime 1.5 s off returns true with
        /// "mtime" and no hashing. Any exception returns false with "error".
        /// </summary>
        static bool LocalFileMatchesManifest(string local, ManifestFile f, bool forceHash, out string reason) {
            reason = "missing";
            try {
                if (!File.Exists(local)) { return false; }
                FileInfo fi = new FileInfo(local);
                if (fi.Length != f.size) { reason = "size"; return false; }
                DateTime lastW;
                if (!forceHash && !String.IsNullOrEmpty(f.mtimeUtc) && DateTime.TryParse(f.mtimeUtc, null, System.Globalization.DateTimeStyles.RoundtripKind, out lastW)) {
                    if (Math.Abs((fi.LastWriteTimeUtc - lastW.ToUniversalTime()).TotalSeconds) < 2) { reason = "mtime"; return true; }
                }
                if (!String.IsNullOrEmpty(f.sha256)) {
                    if (String.Equals(Sha256File(local), f.sha256, StringComparison.OrdinalIgnoreCase)) { reason = "hash-ok"; return true; }
                    reason = "hash-bad";
                    return false;
                }
                reason = "size-only";
                return true;
            } catch { reason = "error"; return false; }
        }

        /// <summary>
        /// Sends a HEAD request with 4-second timeouts. Only a 404 reports the file as missing. A
        /// timeout, another HTTP error or any other failure returns true, so an unreachable server
        /// does not make files look absent.
        /// </summary>
        static bool RemoteFileExists(string host, string baseUrl, string relPath) {
            try {
                string url = BuildFileUrl(host, baseUrl, relPath);
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "HEAD";
                ApplyBind(req);
                req.Timeout = 4000;
                req.ReadWriteTimeout = 4000;
                req.UserAgent = "AllodsLauncher/" + LauncherVersion;
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse()) {
                    return resp.StatusCode == HttpStatusCode.OK;
                }
            } catch (WebException wex) {
                HttpWebResponse r = wex.Response as HttpWebResponse;
                if (r != null && r.StatusCode == HttpStatusCode.NotFound) { return false; }
                return true;
            } catch { return true; }
        }

        /// <summary>
        /// Walks the inner-exception chain. A 404 is found either from the response status or from
        /// "(404)" in a message.
        /// </summary>
        static bool IsNotFoundError(Exception ex) {
            for (Exception e = ex; e != null; e = e.InnerException) {
                WebException w = e as WebException;
                if (w != null) {
                    HttpWebResponse r = w.Response as HttpWebResponse;
                    if (r != null && r.StatusCode == HttpStatusCode.NotFound) { return true; }
                    if (w.Message != null && w.Message.IndexOf("(404)", StringComparison.OrdinalIgnoreCase) >= 0) { return true; }
                }
                if (e.Message != null && e.Message.IndexOf("(404)", StringComparison.OrdinalIgnoreCase) >= 0) { return true; }
            }
            return false;
        }

        // One caller at a time, so a concurrent connection never reads the cleared address.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        static IPAddress OutboundBindAddress(string host) {
            // TickCount is in milliseconds, so one computed result is reused for 30 seconds.
            int now = Environment.TickCount;
            // int.MinValue in _bindStamp is treated as "not yet computed".
            if (_bindStamp != int.MinValue && now - _bindStamp < 30000) { return _bindIp; }
            _bindStamp = now;
            // The stamp is set before the work, so an early null return is also cached for 30
            // seconds.
            _bindIp = null;
            try {
                IPAddress target;
                // Only IPv4 literals qualify; host names, IPv6 and loopback get no bind.
                if (String.IsNullOrEmpty(host) || !IPAddress.TryParse(host, out target)) { return null; }
                if (target.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(target)) { return null; }
                byte[] tb = target.GetAddressBytes();
                // Packs the bytes in memory order into the uint that GetBestInterface expects.
                uint tgt = (uint)tb[0] | ((uint)tb[1] << 8) | ((uint)tb[2] << 16) | ((uint)tb[3] << 24);
                uint ifBest;
                if (GetBestInterface(tgt, out ifBest) != 0) { return null; }
                int szT = 0;
                // A first call with no buffer asks only for the table size.
                GetIpForwardTable(IntPtr.Zero, ref szT, false);
                if (szT <= 0) { return null; }
                IntPtr mt = Marshal.AllocHGlobal(szT);
                try {
                    if (GetIpForwardTable(mt, ref szT, false) != 0) { return null; }
                    // The table starts with a 4-byte row count, followed by rows at a fixed
                    // 56-byte stride. The destination, mask, interface index and metric are read
                    // from each row.
                    int count = Marshal.ReadInt32(mt);
                    long basePtr = mt.ToInt64() + 4;
                    int bestMet = int.MaxValue;
                    uint bestIf = 0;
                    for (int i = 0; i < count; i++) {
                        IntPtr row = new IntPtr(basePtr + i * 56L);
                        uint dest = (uint)Marshal.ReadInt32(row, 0);
                        uint mask = (uint)Marshal.ReadInt32(row, 4);
                        uint ifIdx = (uint)Marshal.ReadInt32(row, 16);
                        int met = Marshal.ReadInt32(row, 36);
                        // Only default routes (destination and mask both zero) are considered. The
                        // lowest metric wins, and on a tie the first row is kept.
                        if (dest == 0 && mask == 0) { if (met >= 0 && met < bestMet) { bestMet = met; bestIf = ifIdx; } }
                    }
                    // No default route, or one on the interface the system already picks, means no
                    // bind is needed.
                    if (bestIf == 0 || bestIf == ifBest) { return null; }
                    // Takes the first non-loopback IPv4 address of the interface that carries the
                    // winning default route.
                    foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces()) {
                        IPInterfaceProperties ipp; try { ipp = nic.GetIPProperties(); } catch { continue; }
                        IPv4InterfaceProperties v4; try { v4 = ipp.GetIPv4Properties(); } catch { continue; }
                        if (v4 == null) { continue; }
                        if (v4.Index != (int)bestIf) { continue; }
                        foreach (UnicastIPAddressInformation uni in ipp.UnicastAddresses) {
                            if (uni.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(uni.Address)) {
                                _bindIp = uni.Address;
                                return _bindIp;
                            }
                        }
                    }
                } finally { Marshal.FreeHGlobal(mt); }
            } catch { }
            return _bindIp;
        }

        /// <summary>
        /// The delegate is set on the request's ServicePoint, which is shared by requests to the
        /// same host and port. It returns either the chosen local address with port 0 (any free
        /// port) or null, which leaves the choice to the system.
        /// </summary>
        static void ApplyBind(HttpWebRequest req) {
            try {
                req.ServicePoint.BindIPEndPointDelegate = delegate(ServicePoint sp, IPEndPoint remote, int retry) {
                    string h = remote != null && remote.Address != null ? remote.Address.ToString() : "";
                    IPAddress bind = OutboundBindAddress(h);
                    if (bind != null) { return new IPEndPoint(bind, 0); }
                    return null;
                };
            } catch { }
        }

        string DownloadText(string url, string label) {
            return DownloadText(url, label, CancellationToken.None);
        }
        string DownloadText(string url, string label, CancellationToken cancel) {
            // A unique temp name keeps concurrent calls apart. The finally block deletes it
            // whether or not the download succeeds.
            string tmp = Path.Combine(Path.GetTempPath(), "allods-" + Guid.NewGuid().ToString("N") + ".part");
            try {
                DownloadToFile(url, tmp, delegate(long got, long total, double speed) {
                    // Progress is shown only while an update runs. An unknown length gives -1
                    // instead of a fraction.
                    if (!_updating) { return; }
                    float p = total > 0 ? Math.Min(1f, got / (float)total) : -1f;
                    ShowDownload((label ?? "файл") + "  ·  " + FormatBytes(got) + "  ·  " + FormatSpeed(speed), p);
                }, cancel);
                return File.ReadAllText(tmp, Encoding.UTF8);
            } finally {
                try { if (File.Exists(tmp)) { File.Delete(tmp); } } catch { }
            }
        }
        /// <summary>
        /// The same as DownloadText, but without progress reporting or cancellation.
        /// </summary>
        string DownloadTextSilent(string url) {
            string tmp = Path.Combine(Path.GetTempPath(), "allods-" + Guid.NewGuid().ToString("N") + ".part");
            try {
                DownloadToFile(url, tmp, null, CancellationToken.None);
                return File.ReadAllText(tmp, Encoding.UTF8);
            } finally {
                try { if (File.Exists(tmp)) { File.Delete(tmp); } } catch { }
            }
        }
        static void DownloadToFile(string url, string dest, DownloadProgress onProgress) {
            DownloadToFile(url, dest, onProgress, CancellationToken.None);
        }
        /// <summary>
        /// Streams url into dest, creating or truncating the file. The whole request may take 6
        /// hours, but each read must finish within 30 minutes. Cancellation aborts the request, so
        /// even a blocked read ends. A WebException raised after cancellation is turned into
        /// OperationCanceledException.
        /// </summary>
        static void DownloadToFile(string url, string dest, DownloadProgress onProgress, CancellationToken cancel) {
            cancel.ThrowIfCancellationRequested();
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET";
            ApplyBind(req);
            req.Timeout = 6 * 60 * 60 * 1000;
            req.ReadWriteTimeout = 30 * 60 * 1000;
            req.KeepAlive = true;
            req.ProtocolVersion = HttpVersion.Version11;
            req.ServicePoint.Expect100Continue = false;
            req.UserAgent = "AllodsLauncher/" + LauncherVersion;
            CancellationTokenRegistration reg = default(CancellationTokenRegistration);
            if (cancel.CanBeCanceled) {
                reg = cancel.Register(delegate { try { req.Abort(); } catch { } });
            }
            try {
                try {
                    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse()) {
                        using (Stream rs = resp.GetResponseStream()) {
                            using (FileStream fs = File.Create(dest)) {
                                byte[] buf = new byte[256 * 1024];
                                long done = 0;
                                long total = resp.ContentLength;
                                Stopwatch sw = Stopwatch.StartNew();
                                int n;
                                long winBytes = 0;
                                long winMs = 0;
                                long lastMs = -500;
                                while ((n = rs.Read(buf, 0, buf.Length)) > 0) {
                                    cancel.ThrowIfCancellationRequested();
                                    fs.Write(buf, 0, n);
                                    done += n;
                                    winBytes += n;
                                    long ms = sw.ElapsedMilliseconds;
                                    // Reports every 250 ms. The speed is 70% recent window and 30%
                                    // running average. Example: 500 KB in the last 250 ms gives
                                    // 2,048,000 B/s. With an average of 1,000,000 B/s, the shown
                                    // speed is 1,733,600 B/s.
                                    if (onProgress != null && ms - lastMs >= 250) {
                                        long winDur = Math.Max(1L, ms - winMs);
                                        double windowSpeed = winBytes * 1000.0 / winDur;
                                        double avgSpeed = done * 1000.0 / Math.Max(1L, ms);
                                        onProgress(done, total, windowSpeed * 0.7 + avgSpeed * 0.3);
                                        lastMs = ms;
                                        winBytes = 0;
                                        winMs = ms;
                                    }
                                }
                                cancel.ThrowIfCancellationRequested();
                                // The final report uses done as the total when the length was
                                // unknown, so callers reach 100%.
                                if (onProgress != null) { onProgress(done, total > 0 ? total : done, done * 1000.0 / Math.Max(1L, sw.ElapsedMilliseconds)); }
                            }
                        }
                    }
                } catch (WebException wex) {
                    if (cancel.IsCancellationRequested) { throw new OperationCanceledException(); }
                    throw wex;
                }
            } finally {
                // Unregisters the abort callback, so a later cancel does not touch a finished
                // request.
                try { reg.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// Formats with 1024-based units and current-culture decimals; for example 1536 gives "1.5
        /// KB" and 3 GiB gives "3.00 GB".
        /// </summary>
        static string FormatBytes(long n) {
            if (n < 1024) { return n + " B"; }
            if (n < 1024 * 1024) { double k = n / 1024.0; return k.ToString("0.0") + " KB"; }
            if (n < 1024L * 1024 * 1024) { double m = n / (1024.0 * 1024.0); return m.ToString("0.0") + " MB"; }
            double g = n / (1024.0 * 1024.0 * 1024.0); return g.ToString("0.00") + " GB";
        }
        /// <summary>
        /// Fractional bytes per second are truncated before formatting.
        /// </summary>
        static string FormatSpeed(double bps) { return FormatBytes((long)bps) + "/s"; }
    }
}
