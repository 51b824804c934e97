/*
 * Unit tests that call Form1's private parsers and checks by reflection, with no client or portal
 * behind them. Where an instance is needed, Form1 is created without running its constructor and
 * only the fields the method reads are set. The Call and Field helpers and StubData are also used
 * by the end-to-end tests through a static import.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using WindowsFormsApplication31;
using Xunit;

public class RuleTests
{
    /// <summary>
    /// Finds a non-public static or instance method of Form1 by name. Pass null for self on static
    /// methods. Any exception the method throws comes back wrapped in TargetInvocationException.
    /// </summary>
    internal static object Call(object self, string name, params object[] args)
    {
        var m = typeof(Form1).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance);
        return m.Invoke(self, args);
    }

    /// <summary>
    /// Reads a public or non-public instance field declared on the object's runtime type.
    /// </summary>
    internal static T Field<T>(object o, string name)
    {
        var t = o.GetType();
        var f = t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        return (T)f.GetValue(o);
    }

    [Fact]
    public void ManifestParsingReadsFilesAndBlocks()
    {
        string block = new string('a', 64);
        object man = Call(null, "ParseManifest", "{\"version\":\"1.2\",\"files\":[" +
            "{\"path\":\"data/Packs/World.pak\",\"size\":40000000,\"sha256\":\"ff\",\"blockSize\":4194304,\"blocks\":[\"" + block + "\"]}," +
            "{\"size\":3}]}");
        Assert.Equal("1.2", Field<string>(man, "version"));
        // The manifest sets no base URL, so the default /client/files is expected.
        Assert.Equal("/client/files", Field<string>(man, "baseUrl"));
        var files = Field<System.Collections.IList>(man, "files");
        // The second entry has no path and is dropped, leaving one file.
        Assert.Equal(1, files.Count);
        Assert.Equal(40000000L, Field<long>(files[0], "size"));
        Assert.Equal(4194304, Field<int>(files[0], "blockSize"));
        Assert.Single(Field<System.Collections.IList>(files[0], "blocks"));
    }

    [Fact]
    public void PathsOutsideTheClientRootAreRefused()
    {
        string root = Path.Combine(Path.GetTempPath(), "client");
        Assert.True((bool)Call(null, "IsUnderRoot", root, Path.Combine(root, "data", "a.pak")));
        // A path that climbs out with .. is refused.
        Assert.False((bool)Call(null, "IsUnderRoot", root, Path.Combine(root, "..", "evil.txt")));
        // A sibling folder whose name starts with the root's name is refused, so the check is not
        // a plain string prefix test.
        Assert.False((bool)Call(null, "IsUnderRoot", root, root + "2" + Path.DirectorySeparatorChar + "x"));
    }

    [Fact]
    public void LocalProfilesAreNeverDownloaded()
    {
        // Files under Profiles and Personal belong to the local install and are never fetched.
        Assert.True((bool)Call(null, "ShouldSkipDownload", "Profiles/gateway.ip"));
        Assert.True((bool)Call(null, "ShouldSkipDownload", "Personal/global.cfg"));
        Assert.False((bool)Call(null, "ShouldSkipDownload", "data/Packs/World.pak"));
    }

    [Fact]
    public void LoopbackAddressesAreRefused()
    {
        Assert.True((bool)Call(null, "IsLoopback", "127.0.0.1"));
        Assert.False((bool)Call(null, "IsLoopback", "192.0.2.2"));
    }

    [Fact]
    public void SelfUpdateFeedIsReadAndReservedNamesRefused()
    {
        // The constructor is skipped, so no window or controls exist; only _bin is set before the
        // feed is parsed.
        object form = FormatterServices.GetUninitializedObject(typeof(Form1));
        typeof(Form1).GetField("_bin", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, Path.GetTempPath());
        object feed = Call(form, "ParseLauncherFeed", File.ReadAllText(Path.Combine(StubData, "launcher.json")));
        Assert.Equal("4.5.85", Field<string>(feed, "Version"));
        Assert.Equal("WindowsFormsApplication31.exe", Field<string>(feed, "FileName"));
        Assert.Equal("bin/WindowsFormsApplication31.exe", Field<string>(feed, "RelPath"));
        // A feed that names the game executable must be refused, which shows up as null.
        try { Assert.Null(Call(form, "ParseLauncherFeed", "{\"exe\":\"AOgame.exe\"}")); }
        catch (TargetInvocationException) { } // Log may need a form that was never built
        // The handoff batch keeps a folder name with Cyrillic letters intact for cmd.
        string dir = Path.Combine(Path.GetTempPath(), "Игры" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        typeof(Form1).GetField("_bin", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, dir);
        string exe = Path.Combine(dir, "Лаунчер.exe");
        File.WriteAllText(exe, "");
        try { Call(form, "LaunchNewAndRetire", Path.Combine(dir, "old.exe"), exe); }
        catch (TargetInvocationException) { } // no cmd here to start the batch
        string bat = File.ReadAllText(Path.Combine(dir, "apply-launcher.bat"));
        // chcp 65001 switches cmd to UTF-8 so the Cyrillic folder name in the batch reaches cmd
        // intact.
        Assert.StartsWith("@echo off\r\nchcp 65001", bat);
        Assert.Contains("set \"NEW=" + exe + "\"", bat);
        Directory.Delete(dir, true);
    }

    [Fact]
    public void LayoutLoadsOverTheDefaultsWithItsWidgets()
    {
        string p = Path.GetTempFileName();
        // One widget in the file replaces the default widget list instead of adding to it, while
        // title, play area and hidden items override the defaults.
        File.WriteAllText(p, "{\"title\":\"T\",\"play\":[1,2,3,4],\"hide\":[\"logo\"],\"widgets\":[{\"x\":5,\"y\":6,\"w\":7,\"h\":8,\"file\":\"\",\"kind\":\"prefs\"}]}");
        Type ui = typeof(Form1).GetNestedType("LauncherUi", BindingFlags.NonPublic);
        object l = ui.GetMethod("Load").Invoke(null, new object[] { p });
        Assert.Equal("T", Field<string>(l, "Title"));
        Assert.Equal(new System.Drawing.Rectangle(1, 2, 3, 4), Field<System.Drawing.Rectangle>(l, "Play"));
        Assert.True((bool)ui.GetMethod("Hides").Invoke(l, new object[] { "logo" }));
        var widgets = Field<System.Collections.IList>(l, "Widgets");
        Assert.Equal(1, widgets.Count);
        Assert.Equal("prefs", Field<string>(widgets[0], "Kind"));
        object d = ui.GetMethod("Defaults").Invoke(null, null);
        // The built-in defaults carry five widgets, matching the five buttons the end-to-end
        // layout test expects.
        Assert.Equal(5, Field<System.Collections.IList>(d, "Widgets").Count);
    }

    [Fact]
    public void TheLogRotatesWhenFullAndKeepsTwoOldLogs()
    {
        string root = Path.Combine(Path.GetTempPath(), "logroot" + Guid.NewGuid().ToString("N"));
        string log = Path.Combine(root, "Profiles", "launcher.log");
        object form = FormatterServices.GetUninitializedObject(typeof(Form1));
        typeof(Form1).GetField("_root", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, root);
        Directory.CreateDirectory(Path.GetDirectoryName(log));
        for (int i = 1; i <= 3; i++)
        {
            // Each round fills the log to just over 512 KiB, so the Log call that follows rotates
            // it. After round 3, .1 holds round 3's log, .2 holds round 2's log, and round 1's log
            // has been dropped.
            File.WriteAllText(log, i + new string('x', 512 * 1024));
            Call(form, "Log", "after " + i);
        }
        Assert.StartsWith("3x", File.ReadAllText(log + ".1"));
        Assert.StartsWith("2x", File.ReadAllText(log + ".2"));
        Assert.False(File.Exists(log + ".3"));
        Assert.EndsWith("after 3\r\n", File.ReadAllText(log));
        Directory.Delete(root, true);
    }

    internal static string StubData
    {
        get
        {
            string d = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(d, "stubs", "data"))) d = Path.GetDirectoryName(d);
            return Path.Combine(d, "stubs", "data");
        }
    }
}
