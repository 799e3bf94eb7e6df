/*
 * Tests the launcher end to end against a Site fixture that publishes builds under named paths and
 * lets tests look up the requests made to them. Some tests start the built executable as a child
 * process through Site.Launch; others call Headless, SelfUpdate and Updater in process. Each test
 * publishes under its own name and installs into folders from Site.Temp.
 */
using System.Diagnostics;
using System.Security.Cryptography;

namespace ObteVio.Tests;

public sealed class LauncherTests : IClassFixture<Site>
{
    readonly Site _site;
    public LauncherTests(Site site) => _site = site;

    [Fact]
    public void VersionPrintsTheAssemblyVersion()
    {
        var (code, output) = Site.Launch("--version");
        Assert.Equal(0, code);
        // The printed version must be three dot-separated numbers and equal App.Version.
        Assert.Matches(@"^\d+\.\d+\.\d+$", output.Trim());
        Assert.Equal(App.Version, output.Trim());
    }

    [Fact]
    public async Task ConsoleInstallRepairsChangedFilesAndPrunesDroppedOnes()
    {
        string url = _site.Publish("console"), dir = Site.Temp();
        Assert.Equal(0, await Headless.Run(url, dir, false, false, []));
        // Changes a local file and then republishes as 1.0.1 without level1-copy.dat. The second
        // run must restore config.ini from the stub, remove the dropped file and record the new
        // version.
        File.WriteAllText(Path.Combine(dir, "config.ini"), "changed");
        _site.Publish("console", g => File.Delete(Path.Combine(g, "data", "level1-copy.dat")), "--version 1.0.1");

        Assert.Equal(0, await Headless.Run(url, dir, false, false, []));
        Assert.Equal(File.ReadAllText(Path.Combine(Site.Repo, "stubs", "game", "config.ini")), File.ReadAllText(Path.Combine(dir, "config.ini")));
        Assert.False(File.Exists(Path.Combine(dir, "data", "level1-copy.dat")));
        Assert.Equal("1.0.1", InstallState.Load(dir).Version);
        // An unreachable server must make the headless run return 1.
        Assert.Equal(1, await Headless.Run(Site.Dead, Site.Temp(), false, false, []));
    }

    [Fact]
    public void ServerComesFromTheEnvironmentUnlessBaseIsGiven()
    {
        string url = _site.Publish("choice"), dir = Site.Temp();
        // With no --base, the server comes from the environment that dlBase sets; the second
        // launch shows that --base overrides it.
        var (code, output) = Site.Launch($"--selftest {dir}", dlBase: url);
        Assert.Equal(0, code);
        Assert.Contains("SELFTEST PASS: 4 files verified", output);
        Assert.Equal(1, Site.Launch($"--selftest {dir} --base {Site.Dead}", dlBase: url).code);
    }

    [Fact]
    public void SelfUpdateSwapsTheExecutableAndRelaunches()
    {
        // A copy of the built launcher updates itself, so the test's own files stay.
        string bin = Site.Temp();
        foreach (var f in Directory.GetFiles(AppContext.BaseDirectory, "ObteVio*").Append(Path.Combine(AppContext.BaseDirectory, "Photino.NET.dll")))
            File.Copy(f, Path.Combine(bin, Path.GetFileName(f)));
        string exe = Path.Combine(bin, "ObteVio"), build = Path.Combine(bin, "new-build");
        // Bytes after the executable's end leave it runnable and mark the new build.
        File.WriteAllBytes(build, File.ReadAllBytes(exe).Append((byte)1).ToArray());
        string url = _site.Publish("selfupdate", args: $"--launcher {build} --launcher-version 99.0.0");

        var (code, output) = Site.Launch($"--selfupdate-only --base {url}", exe);
        Assert.Equal(0, code);
        Assert.Contains($"SELFUPDATE: {App.Version} -> 99.0.0", output);
        Assert.Contains("SELFUPDATE: now running", output);
        // After the swap, exe holds exactly the offered build.
        Assert.Equal(File.ReadAllBytes(build), File.ReadAllBytes(exe));
        // The relaunched process is the next start, so it has already removed the old executable.
        Assert.False(File.Exists(exe + ".old"));
    }

    [Fact]
    public async Task SelfUpdateOffersOnlyANewerLauncher()
    {
        string dir = Path.Combine(_site.Root, "check");
        Directory.CreateDirectory(dir);
        var v = System.Version.Parse(App.Version);
        // Cases are an equal version, one patch newer, and an older one; only the newer offer may
        // be returned.
        foreach (var (offer, newer) in new[] { (App.Version, false), ($"{v.Major}.{v.Minor}.{v.Build + 1}", true), ("0.0.1", false) })
        {
            // The url is never fetched, because Check only compares versions.
            File.WriteAllText(Path.Combine(dir, "launcher.json"), $$"""{"version": "{{offer}}", "url": "x"}""");
            Assert.Equal(newer, await SelfUpdate.Check(_site.Url + "check/") != null);
        }
    }

    [Fact]
    public async Task FilesSharingAHashDownloadOnce()
    {
        var u = new Updater(_site.Publish("shared"), Site.Temp());
        await u.FetchManifest();
        await u.Download(u.Scan(), 4);
        string sha = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(Path.Combine(Site.Repo, "stubs", "game", "data", "level1.dat"))));
        Thread.Sleep(300);
        // level1.dat and data/level1-copy.dat share this hash, so a single request proves the
        // group was downloaded once, and the full rescan proves the copy was placed too.
        Assert.Single(_site.Requests("/shared/files/" + sha));
        Assert.Empty(u.Scan(full: true));
    }

    [Fact]
    public async Task QuickScanTrustsAMatchingCacheEntryAndFullScanRehashes()
    {
        string dir = Site.Temp();
        var u = new Updater(_site.Publish("scan"), dir);
        await u.FetchManifest();
        await u.Download(u.Scan(), 4);
        u.MarkInstalled();
        var ini = new FileInfo(Path.Combine(dir, "config.ini"));
        var mtime = ini.LastWriteTimeUtc;
        // Same-length content with the old mtime restored fools the quick scan but not the full
        // one. Moving the mtime by one second breaks the cache match, so the quick scan then
        // rehashes and finds the change.
        File.WriteAllText(ini.FullName, new string('x', (int)ini.Length));
        File.SetLastWriteTimeUtc(ini.FullName, mtime);

        Assert.Empty(u.Scan());
        Assert.Equal("config.ini", Assert.Single(u.Scan(full: true)).Path);
        File.SetLastWriteTimeUtc(ini.FullName, mtime.AddSeconds(1));
        Assert.Equal("config.ini", Assert.Single(u.Scan()).Path);
    }

    [Fact]
    public void WindowAutoInstallsIntoTheChosenFolder()
    {
        string dir = Site.Temp(), url = _site.Publish("window");
        var psi = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "ObteVio"), $"--auto --no-selfupdate --dir {dir} --base {url}");
        // A throwaway HOME keeps the launcher's data folder, which derives from it on Unix, out of
        // the real one.
        psi.Environment["HOME"] = Site.Temp();
        using var p = Process.Start(psi)!;
        var sw = Stopwatch.StartNew();
        while (!File.Exists(InstallState.PathFor(dir)) && !p.HasExited && sw.Elapsed < TimeSpan.FromSeconds(60)) Thread.Sleep(200);
        // The window must still be open after installing, so the process is killed along with its
        // children.
        Assert.False(p.HasExited, "the window closed early");
        p.Kill(true);
        Assert.Equal("1.0.0", InstallState.Load(dir).Version);
        Assert.True(File.Exists(Path.Combine(dir, "zalvotia.sh")));
    }
}
