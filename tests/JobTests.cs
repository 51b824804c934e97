/*
 * End-to-end tests that drive a real Form1 against a sample client folder and a local portal
 * process. StandIns builds both once for the Jobs class and tears them down at the end. Each test
 * opens a form, then waits for its background work with Wait, which polls private fields while
 * keeping the message loop running. Controls are read and clicked through the reflection helpers
 * of RuleTests. All tests share one client folder, so the tests that damage client files also have
 * the launcher restore them before they finish.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using WindowsFormsApplication31;
using Xunit;
using static RuleTests;

/// <summary>
/// A sample client made by stubs/make-client.sh, served by stubs/portal.py, and a copy of it in
/// ProdAllods/ beside the test assembly, where the launcher finds its client.
/// </summary>
public class StandIns : IDisposable
{
    /// <summary>
    /// Here is the test output folder, Served the tree the portal hands out, Root the client the
    /// launcher works on, and Ip the host address the portal is reached at.
    /// </summary>
    public readonly string Here = AppDomain.CurrentDomain.BaseDirectory, Served, Root, Ip;
    readonly Process _portal;

    public StandIns()
    {
        // Two levels above the stubs data folder is the repository root, where the client-building
        // script and the portal live.
        string repo = Path.GetDirectoryName(Path.GetDirectoryName(RuleTests.StubData));
        Served = Path.Combine(Here, "served");
        Root = Path.Combine(Here, "ProdAllods");
        // Both folders are removed and rebuilt on every run. Root is a copy of Served, so any
        // difference a test makes in Root can be compared against Served with cmp; sparse copying
        // keeps large files cheap.
        Sh("rm -rf '" + Served + "' '" + Root + "' && '" + repo + "/stubs/make-client.sh' '" + Served +
           "' && cp -a --sparse=always '" + Served + "' '" + Root + "'");
        // The first address from hostname -I is used rather than loopback, since the launcher
        // refuses loopback addresses (see LoopbackAddressesAreRefused).
        Ip = Sh("hostname -I | awk '{print $1}'").Trim();
        File.WriteAllText(Path.Combine(Root, "Profiles", "gateway.ip"), Ip);
        // The launcher feed names the test runner at the launcher's version, so an update finds
        // the launcher current and goes on to the client files.
        string data = Path.Combine(Here, "portal-data");
        Sh("rm -rf '" + data + "' && cp -r '" + repo + "/stubs/data' '" + data + "'");
        File.WriteAllText(Path.Combine(data, "launcher.json"), "{\"version\": \"" + Form1.LauncherVersion +
            "\", \"exe\": \"" + Path.GetFileName(Application.ExecutablePath) + "\"}");
        // exec makes python replace the shell, so _portal refers to the portal itself and Dispose
        // can kill it directly.
        _portal = Process.Start("sh", "-c \"exec python3 '" + repo + "/stubs/portal.py' --client '" + Served +
            "' --data '" + data + "' 2>/dev/null\"");
        // Blocks until port 8888 accepts a connection, throwing TimeoutException after 10 seconds
        // if the portal never comes up.
        Jobs.Wait(() => { try { using (new TcpClient(Ip, 8888)) return true; } catch { return false; } }, 10);
    }

    /// <summary>
    /// Runs a command through sh -c, escaping double quotes, and returns its standard output; the
    /// exit code is not checked.
    /// </summary>
    public static string Sh(string cmd)
    {
        var p = Process.Start(new ProcessStartInfo("sh", "-c \"" + cmd.Replace("\"", "\\\"") + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
        // Output is read to the end before waiting, so a command with a lot of output cannot stall
        // on a full pipe.
        string o = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return o;
    }

    public void Dispose()
    {
        try { _portal.Kill(); } catch { }
        // The trailing true makes the command succeed even when no game client is running.
        Sh("pkill -f ProdAllods/bin/AOgame.exe; true");
    }
}

/// <summary>
/// As a class fixture, the one StandIns instance is shared by every test here and disposed after
/// the last one.
/// </summary>
public class Jobs : IClassFixture<StandIns>
{
    readonly StandIns _s;
    public Jobs(StandIns s) { _s = s; }

    /// <summary>
    /// Checks the condition before the deadline, so a condition that is already true returns at
    /// once. DoEvents runs the form's queued UI work between checks, and each round sleeps 20 ms.
    /// </summary>
    public static void Wait(Func<bool> done, int seconds = 60)
    {
        DateTime end = DateTime.Now.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.Now > end) throw new TimeoutException();
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    /// <summary>
    /// Returns only once the form reports _statusReady, so a test starts after the launcher's first
    /// status pass has finished.
    /// </summary>
    static Form1 Open()
    {
        var f = new Form1();
        f.Show();
        Wait(() => Field<bool>(f, "_statusReady"));
        return f;
    }

    /// <summary>
    /// Clicks the widget button whose text is the widget kind; First throws if the layout has no
    /// such widget.
    /// </summary>
    static void Click(Form1 f, string widget) =>
        Field<List<Button>>(f, "_extraButtons").First(b => b.Text == widget).PerformClick();

    string ClientFile(string rel) => Path.Combine(_s.Root, rel);

    string Log => File.ReadAllText(ClientFile("Profiles/launcher.log"));

    [Fact]
    public void LayoutMountsItsWidgetsAndNewsComesFromTheFeed()
    {
        using (Form1 f = Open())
        {
            var widgets = Field<List<Button>>(f, "_extraButtons");
            // The widgets must appear in exactly this order, and each one must sit directly on the
            // form rather than inside a panel.
            Assert.Equal(new[] { "news", "serverstatus", "repair", "prefs", "lang" }, widgets.Select(b => b.Text));
            Assert.All(widgets, b => Assert.Same(f, b.Parent));
            var links = Field<List<LinkLabel>>(f, "_newsLinks");
            Wait(() => links.Any(l => l.Text == "Servers are open"));
        }
    }

    [Fact]
    public void ServerStatusTabListsTheShardsWithTheirProbes()
    {
        using (Form1 f = Open())
        {
            Click(f, "serverstatus");
            var rows = Field<System.Collections.IList>(f, "_srvRows");
            Func<string, string, bool> probe = (name, field) =>
            {
                // Rows are read under the form's _srvLock, since the probe results change while
                // the test polls them.
                lock (Field<object>(f, "_srvLock"))
                    foreach (object r in rows)
                        if (Field<string>(r, "Name") == name) return Field<bool>(r, field);
                return false;
            };
            Wait(() => probe("Main shard", "AuthOk") && probe("Main shard", "FeOk") && probe("Test shard", "AuthOk"));
            Assert.False(probe("Test shard", "FeOk")); // its front end port 9323 is closed
        }
    }

    [Fact]
    public void FilesCheckFindsAMissingFileAndRepairRefetchesItAndDamagedOnes()
    {
        // Three kinds of damage: a missing file, twelve map files overwritten, and a single byte
        // changed deep inside the large pack file.
        File.Delete(ClientFile("bin/HookDll.dll"));
        for (int i = 1; i <= 12; i++) File.WriteAllText(ClientFile("data/Bin/Maps_" + i + ".bin"), "bad");
        using (var w = File.OpenWrite(ClientFile("data/Packs/World.pak"))) { w.Position = 5000000; w.WriteByte(7); }
        using (Form1 f = Open())
        {
            // These asserts come straight after Open, so the file check has already run by the
            // time the form is ready.
            Assert.Contains("bin/HookDll.dll", Field<string>(f, "_filesDetail"));
            Assert.True(Field<bool>(f, "_updatePending"), "pending");
            Click(f, "repair");
            Click(f, "repair");
            Assert.True(Field<bool>(f, "_repairRunning"), "running");
            Wait(() => !Field<bool>(f, "_updating"));
            Assert.True(Field<bool>(f, "_files"), Field<string>(f, "_filesDetail") + "|" + Field<string>(f, "_ripStatus"));
            var rows = Field<System.Collections.IList>(f, "_ripRows").Cast<object>().ToList();
            // 14 rows is 1 missing file plus 12 maps plus 1 pack, and every row must finish with
            // state 0.
            Assert.Equal(14, rows.Count);
            Assert.All(rows, r => Assert.Equal(0, r.GetType().GetField("StateId").GetValue(r)));
            // More rows than the list shows: scrolling it down must show other rows.
            var body = Field<Panel>(f, "_ripBody");
            Func<string> shot = () =>
            {
                using (var b = new System.Drawing.Bitmap(body.Width, body.Height))
                using (var ms = new MemoryStream())
                {
                    body.DrawToBitmap(b, new System.Drawing.Rectangle(0, 0, b.Width, b.Height));
                    b.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    return Convert.ToBase64String(ms.ToArray());
                }
            };
            // The list is captured as a PNG before and after scrolling; equal images would mean
            // scrolling showed nothing new.
            string top = shot();
            body.AutoScrollPosition = new System.Drawing.Point(0, 1000);
            Assert.NotEqual(top, shot());
        }
        Assert.Equal(8192, new FileInfo(ClientFile("bin/HookDll.dll")).Length);
        Assert.Equal("map 3\n", File.ReadAllText(ClientFile("data/Bin/Maps_3.bin")));
        // Only the block that holds the changed byte is fetched again, not the whole pack.
        Assert.Contains("block-sync data/Packs/World.pak · fetched 1/25 blocks", Log);
        // cmp prints nothing when the two files are identical.
        Assert.Equal("", StandIns.Sh("cmp '" + ClientFile("data/Packs/World.pak") + "' '" + _s.Served + "/data/Packs/World.pak'"));
    }

    [Fact]
    public void UpdateAfterAPassedCheckFetchesAFileRemovedSince()
    {
        using (Form1 f = Open())
        {
            Click(f, "repair");
            Click(f, "repair");
            Wait(() => !Field<bool>(f, "_updating"));
            Assert.True(Field<bool>(f, "_integrityOk"), "passed");
            File.Delete(ClientFile("bin/protect.dll"));
            // No second check is started here: the form has to notice the deleted file on its own
            // before Update can fetch it.
            Wait(() => Field<bool>(f, "_updatePending"));
            Field<Button>(f, "updateButton").PerformClick();
            Wait(() => !Field<bool>(f, "_updating"));
            Assert.False(Field<bool>(f, "_updatePending"), Field<string>(f, "_filesDetail"));
        }
        // 1 << 20 is 1,048,576 bytes, the size of the served file.
        Assert.Equal(1 << 20, new FileInfo(ClientFile("bin/protect.dll")).Length);
    }

    [Fact]
    public void PrefsAreSavedAndLoadedBack()
    {
        using (Form1 f = Open())
        {
            Click(f, "prefs");
            // The checkbox is reached by reflection because the test does not assume the control's
            // type.
            object mute = Field<object>(f, "_prefsMute");
            mute.GetType().GetProperty("Checked").SetValue(mute, true);
            Field<Button>(f, "_prefsApply").PerformClick();
        }
        // Apply writes to both the client's own settings file and the launcher's prefs file, and a
        // fresh form then reads the saved value back.
        Assert.Contains("soundMute = 1", File.ReadAllText(ClientFile("Personal/global.cfg")));
        Assert.True(File.Exists(ClientFile("Profiles/launcher_prefs.cfg")));
        using (Form1 f = Open())
        {
            Click(f, "prefs");
            object mute = Field<object>(f, "_prefsMute");
            Assert.True((bool)mute.GetType().GetProperty("Checked").GetValue(mute));
        }
    }

    [Fact]
    public void LanguageToggleSwitchesTextsAndIsKept()
    {
        using (Form1 f = Open())
        {
            // The prefs panel is opened first so that its header exists when the language changes.
            Click(f, "prefs");
            Click(f, "lang");
            Assert.Equal("eng", Field<string>(f, "_lang"));
            Assert.Equal("Settings", Field<Label>(f, "_prefsHeader").Text);
            Assert.Contains("localization = \"eng\"", File.ReadAllText(ClientFile("Personal/global.cfg")));
            // A second toggle switches back, which shows the toggle alternates rather than only
            // setting English.
            Click(f, "lang");
            Assert.Equal("Настройки", Field<Label>(f, "_prefsHeader").Text);
        }
    }

    [Fact]
    public void PortalLinksResolveAgainstThePortal()
    {
        using (Form1 f = Open())
        {
            Func<string, object> url = field => Call(f, "ResolveNewsItemUrl", Field<string>(f, field));
            // Portal links resolve against the portal at the gateway address and port 8888; the
            // register link keeps its fragment.
            Assert.Equal("http://" + _s.Ip + ":8888/", url("_forumLink"));
            Assert.Equal("http://" + _s.Ip + ":8888/#register", url("_registerLink"));
        }
    }

    [Fact]
    public void PlayStartsTheClientWithTheSavedLoginAndCloseExits()
    {
        string args = ClientFile("bin/AOgame.args.txt");
        File.Delete(args);
        // The form is not wrapped in using because the close button is expected to dispose it,
        // which the last assert checks.
        Form1 f = Open();
        Field<TextBox>(f, "_loginBox").Text = "tester";
        Wait(() => Field<bool>(f, "_canPlay"));
        Field<Button>(f, "playButton").PerformClick();
        // The game client writes its arguments file at start-up, which gives the test something to
        // wait on.
        Wait(() => File.Exists(args), 30);
        Assert.StartsWith("args: -login tester", File.ReadAllText(args));
        // Starting play also writes the account server address, on port 9340, into the client
        // profile.
        Assert.Contains(_s.Ip + ":9340", File.ReadAllText(ClientFile("Profiles/accountServer.cfg")));
        StandIns.Sh("pkill -f ProdAllods/bin/AOgame.exe; true");
        Field<Button>(f, "closeButton").PerformClick();
        Assert.True(f.IsDisposed);
    }

    [Fact]
    public void AFileThePortalLacksIsSkippedAndAnUnreachableOneFails()
    {
        using (Form1 f = Open())
        {
            Type mf = typeof(Form1).GetNestedType("ManifestFile", BindingFlags.NonPublic);
            // ManifestFile is non-public, so it is built through its non-public constructor and
            // given only a path.
            object file = Activator.CreateInstance(mf, true);
            mf.GetField("path").SetValue(file, "data/absent.bin");
            string local = ClientFile("data/absent.bin");
            // A path the portal does not have counts as skip and creates no local file.
            Assert.Equal("skip", Call(f, "FetchRemoteFile", _s.Ip, "/client/files", file, local, CancellationToken.None, null));
            Assert.False(File.Exists(local));
            // host.invalid is a reserved name that never resolves, so this fetch fails at
            // download.
            Assert.StartsWith("download-fail", (string)Call(f, "FetchRemoteFile", "host.invalid", "/client/files", file, local, CancellationToken.None, null));
        }
    }
}
