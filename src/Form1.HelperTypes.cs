/*
 * Nested helper types for the launcher form: drag handling for a custom scrollbar, rows describing
 * game servers, the download manifest model, a per-file download worker and a block-level writer.
 * ManifestDownloader.DownloadFile maps each manifest entry to a path under the game root, refuses
 * paths that escape it, hands the transfer to the form's DownloadManifestFile and tallies success,
 * 404 skips and failures. When repair is set, it also records a numeric status for each file
 * through UpsertRipRow. BlockWriter writes hash-checked byte ranges into one shared FileStream,
 * with BlockSyncState holding the counters all workers share. Those writes and counter updates
 * happen under BlockSyncState.gate, and the worker's finished-file count is guarded by its tally
 * lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Threading;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace WindowsFormsApplication31
{
    public partial class Form1 : Form
    {
        private sealed partial class PrefsVScroll : Control
        {
            /// <summary>
            /// Converts the dragged thumb's top edge into a scroll value. For example, with a track
            /// at Y=10 of height 110 and a 10-pixel thumb, avail is 100; then e.Y=60, _dragOff=5
            /// and _max=200 give yTop=55 and (45/100)*200+0.5 = 90.5, truncated to 90.
            /// </summary>
            protected override void OnMouseMove(MouseEventArgs e)
            {
                base.OnMouseMove(e);
                if (!_drag || _max <= 0) return;
                // Max(1, …) keeps the divisor non-zero when the thumb fills the whole track.
                int avail = Math.Max(1, _rcTrack.Height - _rcThumb.Height);
                int yTop = e.Y - _dragOff;
                // Clamping keeps the computed value within 0.._max even when the pointer leaves
                // the track.
                if (yTop < _rcTrack.Y) yTop = _rcTrack.Y;
                if (yTop > _rcTrack.Y + avail) yTop = _rcTrack.Y + avail;
                int val = (int)((double)(yTop - _rcTrack.Y) / avail * _max + 0.5);
                SetValue(val);
            }
            protected override void OnMouseUp(MouseEventArgs e)
            {
                base.OnMouseUp(e);
                _drag = false;
                // Releasing capture stops later pointer moves outside the control from being
                // routed here.
                Capture = false;
            }
        }

        private sealed class ShardRow
        {
            public string Id;
            public string Name;
            public string Host;
            public int AccountPort = Form1.AccountPort;
            public int FePort = FrontEndPort;
            public bool AuthOk;
            public bool FeOk;
            /// <summary>
            /// Load starts at -1 until a value is assigned.
            /// </summary>
            public float Load = -1f;
            public long LastProbeMs;
        }

        /// <summary>
        /// Each entry in blocks is a hex SHA-256 of one blockSize-byte slice of the file, indexed
        /// by block number; BlockWriter compares downloaded data against it case-insensitively.
        /// </summary>
        private sealed class ManifestFile
        {
            public string path;
            public long size;
            public string sha256;
            public string mtimeUtc;
            public int blockSize;
            public List<string> blocks;
        }

        private sealed class Manifest
        {
            public string version;
            public string baseUrl;
            public List<ManifestFile> files = new List<ManifestFile>();
        }

        private sealed class LauncherFeed
        {
            public string Version, Sha256, RelPath, FileName, LocalPath;
        }

        private sealed class RipFooterUpdater
        {
            public long total;
            public int count;
            public Form1 FormOwner;

            /// <summary>
            /// Pushes count and total into the footer, sizes the body's scroll range to count rows,
            /// then repaints the body if it exists.
            /// </summary>
            public void RefreshRip()
            {
                FormOwner.UpdateRipFooter(count, total);
                FormOwner.RefreshRipBodyScroll(count);
                if (FormOwner._ripBody != null) FormOwner._ripBody.Invalidate();
            }
        }

        private sealed class RipBodyUpdater
        {
            public long total;
            public int count;
            public Form1 FormOwner;

            public void RefreshRip()
            {
                FormOwner.UpdateRipFooter(count, total);
                FormOwner.RefreshRipBodyScroll(count);
                if (FormOwner._ripBody != null) FormOwner._ripBody.Invalidate();
            }
        }

        private sealed class ManifestDownloader
        {
            public Manifest ManifestData;
            public int failed;
            public int skipped;
            public int totalN;
            public int doneFiles;
            /// <summary>
            /// Lock object guarding doneFiles; failed and skipped use Interlocked instead.
            /// </summary>
            public object tally;
            public Action<ManifestFile, bool> one;
            public Form1 FormOwner;
            public string host;
            public bool repair;
            public CancellationToken cancel;

            /// <summary>
            /// UpsertRipRow statuses used here: -2 before the transfer, 0 after success, 3 for a
            /// 404 skip, 4 for a failure or a rejected path.
            /// </summary>
            public void DownloadFile(ManifestFile f, bool isLarge)
            {
                cancel.ThrowIfCancellationRequested();
                if (f == null || string.IsNullOrEmpty(f.path)) return;

                // Manifest paths use '/', so they are converted to Windows separators before
                // combining with the root.
                string localPath = Path.Combine(FormOwner._root, f.path.Replace('/', '\\'));
                if (!IsUnderRoot(FormOwner._root, localPath))
                {
                    FormOwner.Log("FAIL " + f.path + " path outside game folder");
                    Interlocked.Increment(ref failed);
                    if (repair) FormOwner.UpsertRipRow(f.path, f.size, 4);
                    return;
                }
                string dir = Path.GetDirectoryName(localPath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

                string url = BuildFileUrl(host, ManifestData.baseUrl, f.path);
                int index;
                // index is the number of files finished so far. It only grows on success, so calls
                // running at the same time can read the same value.
                lock (tally)
                {
                    index = doneFiles;
                }

                if (repair) FormOwner.UpsertRipRow(f.path, f.size, -2);
                try
                {
                    FormOwner.DownloadManifestFile(host, url, localPath, f, index, totalN, cancel);
                    if (repair) FormOwner.UpsertRipRow(f.path, f.size, 0);
                    lock (tally)
                    {
                        doneFiles++;
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown so the whole run stops rather than counting the
                    // file as failed.
                    throw;
                }
                catch (Exception ex)
                {
                    bool notFound = IsNotFoundError(ex);
                    FormOwner.Log((notFound ? "SKIP 404 " : "FAIL ") + f.path + " " + ex.Message);
                    if (notFound)
                    {
                        Interlocked.Increment(ref skipped);
                        if (repair) FormOwner.UpsertRipRow(f.path, f.size, 3);
                        return;
                    }

                    Interlocked.Increment(ref failed);
                    if (repair) FormOwner.UpsertRipRow(f.path, f.size, 4);

                    // Normalizing to lowercase forward slashes makes the checks case-insensitive,
                    // so "Bin\AOgame.exe" becomes "bin/aogame.exe" and matches.
                    string rel = (f.path ?? "").Replace('\\', '/').ToLowerInvariant();
                    bool critical = rel.EndsWith("aogame.exe")
                        || rel.EndsWith("fixdll.dll")
                        || rel.EndsWith("hookdll.dll")
                        || rel == "bin/launcher.exe"
                        || rel.Contains("pack.bin")
                        || rel.EndsWith("protect.dll")
                        || rel.EndsWith("maps.pak")
                        || rel.EndsWith("baseloceng.pak");
                    // Only these files abort the run by throwing; any other failure is just
                    // counted and logged.
                    if (critical)
                        throw new Exception("Не скачался " + f.path + ": " + ex.Message);
                }
            }

            public void QueueFile(ManifestFile f)
            {
                // Forwards to the one delegate with isLarge set to false.
                one(f, false);
            }

            /// <summary>
            /// Resolves both paths fully before comparing, so ".." segments are collapsed first.
            /// With root "C:\Game" the prefix is "C:\Game\": "C:\Game\..\x" resolves to "C:\x" and
            /// is rejected, and the trailing backslash also rejects "C:\GameX\a". Any exception
            /// from an invalid path yields false.
            /// </summary>
            private static bool IsInsideRoot(string root, string path)
            {
                try
                {
                    string baseFull = Path.GetFullPath(string.IsNullOrEmpty(root) ? "." : root);
                    string prefix = baseFull.TrimEnd('\\', '/') + "\\";
                    string full = Path.GetFullPath(path);
                    return full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        private sealed class BlockSyncState
        {
            public int blockSize;
            /// <summary>
            /// Block numbers still to fetch; WriteBlock receives a position in this list, not a
            /// block number.
            /// </summary>
            public List<int> stale;
            public long needBytes;
            public long downloaded;
            public int doneBlocks;
            public long lastUiMs;
            public Stopwatch speedSw;
            /// <summary>
            /// Lock shared by every BlockWriter of one file, covering the stream position and all
            /// counters below.
            /// </summary>
            public object gate;
            public Form1 FormOwner;
            public string host;
            public string url;
            public ManifestFile TargetFile;
            public int index;
            public int count;
            public CancellationToken cancel;
        }

        private sealed class BlockWriter
        {
            public BlockSyncState Download;
            public FileStream Output;

            /// <summary>
            /// Computes the byte range for the block. For example, with blockSize 1,048,576, file
            /// size 2,500,000 and block 2, offset is 2,097,152 and len is 402,848, so the final
            /// block is shorter. The range end passed to DownloadRange is inclusive, hence
            /// offset+len-1.
            /// </summary>
            public void WriteBlock(int si)
            {
                BlockSyncState d = Download;
                d.cancel.ThrowIfCancellationRequested();

                int block = d.stale[si];
                long offset = (long)block * d.blockSize;
                int len = (int)Math.Min(d.blockSize, d.TargetFile.size - offset);

                byte[] data = d.FormOwner.DownloadRange(d.host, d.url, offset, offset + len - 1L);
                d.cancel.ThrowIfCancellationRequested();

                // Data is checked for length and hash before anything is written, so a bad block
                // never reaches the file.
                if (data == null || data.Length != len)
                    throw new Exception("range block " + block + " len");
                if (!string.Equals(Sha256Bytes(data), d.TargetFile.blocks[block], StringComparison.OrdinalIgnoreCase))
                    throw new Exception("range block " + block + " sha");

                // Seek and Write must run as one step on the shared stream, or concurrent blocks
                // would land at each other's offsets.
                lock (d.gate)
                {
                    Output.Seek(offset, SeekOrigin.Begin);
                    Output.Write(data, 0, data.Length);
                    d.downloaded += len;
                    d.doneBlocks++;

                    long now = Math.Max(1L, d.speedSw.ElapsedMilliseconds);
                    // UI updates are throttled to one per 200 ms, except when the last block
                    // finishes so the final state is always shown.
                    if (now - d.lastUiMs < 200L && d.doneBlocks < d.stale.Count) return;
                    d.lastUiMs = now;

                    double speed = d.downloaded * 1000d / now;
                    // When needBytes is zero, part counts as complete rather than dividing by
                    // zero.
                    float part = d.needBytes > 0L ? Math.Min(1f, d.downloaded / (float)d.needBytes) : 1f;
                    string text = FileTail(d.TargetFile.path)
                        + "  ·  блоки " + d.doneBlocks + "/" + d.stale.Count
                        + "  ·  " + FormatBytes(d.downloaded)
                        + "  ·  " + FormatSpeed(speed);
                    // The overall fraction blends finished files with this file's part; for
                    // example, index 3, part 0.5 and count 10 give 0.35.
                    d.FormOwner.ShowDownload(text, (d.index + part) / Math.Max(1, d.count), part, true);
                }
            }
        }

        private enum ContentTab
        {
            News = 0,
            ServerStatus = 1,
            RipFiles = 2,
            Prefs = 3,
        }

        private delegate void DownloadProgress(long got, long total, double speedBps);

        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);
    }
}
