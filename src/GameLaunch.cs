using System;
using System.Diagnostics;
using System.IO;

namespace WindowsFormsApplication31
{
    internal static class GameLaunch
    {
        /// <summary>
        /// Ends the client's own launcher (bin\Launcher.exe) or another copy of this launcher
        /// started from the same bin folder, so the update can replace their files. This process
        /// is never ended; processes whose module cannot be read are passed over.
        /// </summary>
        public static void KillOurLauncher(string bin, Action<string> log)
        {
            string self = CurrentExeName();
            int selfId = Process.GetCurrentProcess().Id;
            string binFull = Path.GetFullPath(bin).TrimEnd('\\', '/');
            foreach (Process p in Process.GetProcesses())
            {
                try
                {
                    if (p.Id == selfId) continue;
                    string file = p.MainModule.FileName;
                    string name = Path.GetFileName(file);
                    if (!string.Equals(Path.GetDirectoryName(Path.GetFullPath(file)), binFull, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!string.Equals(name, "Launcher.exe", StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(name, self, StringComparison.OrdinalIgnoreCase)) continue;
                    p.Kill();
                    if (log != null) log("killed " + name + " pid " + p.Id);
                }
                catch { }
            }
        }

        private static string CurrentExeName()
        {
            try { return Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName); }
            catch { return ""; }
        }
    }
}
