/*
 * Parses command-line options and then takes one of two paths. The console path either
 * self-updates the launcher, or installs a game folder and then fully re-verifies it. The window
 * path opens a borderless Photino window that shows a bundled web page. The page and the host talk
 * only through JSON messages: the page sends typed requests, which OnMessage handles, and the host
 * replies with "init", "state", "progress", "notes", "status" and "news" messages. The Ui class
 * keeps one current state string and a busy flag shared by startup checks, updates and folder
 * changes, and an Updater built on each startup holds the manifest and installed state that later
 * steps use.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Photino.NET;

namespace ObteVio;

public static class App
{
    public static readonly Version VersionObj =
        Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);
    public static string Version => $"{VersionObj.Major}.{VersionObj.Minor}.{VersionObj.Build}";
    public const string DefaultBase = "https://dl.game-host.example/";
    public const string Website = "https://www.game-host.example";
    public const string DevLog = "https://www.game-host.example/dev/";

    [STAThread]
    static int Main(string[] args)
    {
        // The environment variable replaces the default, and a later --base argument replaces both
        // because arguments are parsed afterwards.
        string baseUrl = Environment.GetEnvironmentVariable("ZALVOTIA_DL_BASE") ?? DefaultBase;
        string? selftest = null, shot = null, page = null;
        bool selfUpdateOnly = false, updated = false, skipSelf = false, auto = false;
        string? dir = null;
        // Collects the options handed on to SelfUpdate.Apply. --base and --dir are re-added with
        // their values, while --selftest, --shot, --page, --auto and --updated are not forwarded.
        var passthrough = new List<string>();
        // Unknown arguments match no case and are ignored, and options that take a value consume
        // the next argument by advancing i.
        for (int i = 0; i < args.Length; i++)
            switch (args[i])
            {
                case "--base": baseUrl = args[++i]; passthrough.Add("--base"); passthrough.Add(baseUrl); break;
                case "--selftest": selftest = args[++i]; break;
                case "--selfupdate-only": selfUpdateOnly = true; passthrough.Add(args[i]); break;
                case "--no-selfupdate": skipSelf = true; passthrough.Add(args[i]); break;
                case "--updated": updated = true; break;
                case "--shot": shot = args[++i]; break;
                case "--auto": auto = true; break;
                case "--page": page = args[++i]; break;
                case "--dir": dir = args[++i]; passthrough.Add("--dir"); passthrough.Add(dir); break;
                // Prints and exits before any cleanup, network access or window.
                case "--version": Console.WriteLine(Version); return 0;
            }
        // Ensures a trailing slash so concatenations such as base + "status.json" form a path
        // under the base.
        if (!baseUrl.EndsWith('/')) baseUrl += "/";
        // Runs on every start, before either mode is chosen.
        SelfUpdate.CleanupOld();

        // Either --selftest DIR or --selfupdate-only selects console mode. In self-update-only
        // mode selftest may be null, and Headless.Run never reads it on that path.
        if (selftest != null || selfUpdateOnly)
        {
            Log.ToConsole = true;
            // Blocks on the async run, and its result becomes the process exit code.
            return Headless.Run(baseUrl, selftest!, selfUpdateOnly, updated, passthrough.ToArray()).GetAwaiter().GetResult();
        }
        // Either --updated or --no-selfupdate suppresses the self-update check that the window
        // would otherwise run at startup.
        new Ui(baseUrl, skipSelf || updated, passthrough.ToArray(), shot, auto, dir) { Page = page }.Run();
        return 0;
    }
}

/// <summary>Headless self-update and install verification.</summary>
internal static class Headless
{
    /// <summary>
    /// Returns 0 on success and 1 when any file fails verification or any exception is thrown,
    /// which is logged as SELFTEST FAIL.
    /// </summary>
    public static async Task<int> Run(string baseUrl, string dir, bool selfUpdateOnly, bool updated, string[] passthrough)
    {
        Log.Write("ObteVio " + App.Version + " headless, base " + baseUrl);
        try
        {
            if (selfUpdateOnly)
            {
                // With --updated the run only logs the current version and returns, without
                // checking again.
                if (updated) { Log.Write("SELFUPDATE: now running " + App.Version); return 0; }
                var lm = await SelfUpdate.Check(baseUrl);
                // A null result from Check means no newer launcher is offered.
                if (lm == null) { Log.Write("SELFUPDATE: up to date"); return 0; }
                Log.Write($"SELFUPDATE: {App.Version} -> {lm.Version}");
                await SelfUpdate.Apply(baseUrl, lm, passthrough);
                return 0;
            }
            var u = new Updater(baseUrl, Path.GetFullPath(dir));
            var m = await u.FetchManifest();
            Log.Write($"manifest {m.Version} ({m.Files.Count} files, {m.TotalSize:N0} B), installed '{u.State.Version}'");
            var need = u.Scan();
            // Counts each distinct hash once, so two 10 MB files with the same sha256 plus one 5
            // MB file give 15 MB.
            long bytes = need.GroupBy(f => f.Sha256).Sum(g => g.First().Size);
            Log.Write($"need {need.Count} files ({bytes:N0} B)");
            var sw = Stopwatch.StartNew();
            // Starting at -10 makes the first callback at 0% log a line. After that, a line is
            // written only once progress has moved 10 points past the last logged value, e.g. 0%,
            // 10.3%, 20.5%.
            double lastPct = -10;
            await u.Download(need, 4, p =>
            {
                // A zero total counts as 100%.
                double pct = p.Total > 0 ? 100.0 * p.Done / p.Total : 100;
                if (pct - lastPct >= 10) { lastPct = pct; Log.Write($"  {pct:0}%  {p.BytesPerSec / 1048576.0:0.0} MB/s"); }
            });
            // Stale removal and the installed mark come after the download, and the full scan
            // below checks the final result.
            u.RemoveStale();
            u.MarkInstalled();
            Log.Write($"DOWNLOADED {need.Count} files, {bytes:N0} B in {sw.Elapsed.TotalSeconds:0.0}s");
            // Re-verify everything.
            var bad = u.Scan(full: true);
            foreach (var f in bad) Log.Write("BAD " + f.Path);
            // The run passes only when the full scan finds no bad file.
            Log.Write(bad.Count == 0 ? $"SELFTEST PASS: {m.Files.Count} files verified" : $"SELFTEST FAIL: {bad.Count} bad files");
            return bad.Count == 0 ? 0 : 1;
        }
        catch (Exception e) { Log.Write("SELFTEST FAIL: " + e); return 1; }
    }
}

/// <summary>Desktop UI: PhotinoWindow hosting the embedded web UI.</summary>
internal sealed class Ui
{
    readonly string _base;
    readonly bool _skipSelfUpdate;
    readonly string[] _passthrough;
    readonly string? _shot;
    PhotinoWindow _win = null!;
    Updater? _updater;
    /// <summary>
    /// Token source for the current scan or download. Pause, close, and the primary button during a
    /// download cancel it, and each RunUpdate replaces it.
    /// </summary>
    CancellationTokenSource? _work;
    /// <summary>
    /// Guards Startup, RunUpdate, Browse and ChangeDir so only one of them works on the install
    /// folder at a time.
    /// </summary>
    bool _busy;
    /// <summary>
    /// Lets Launch refuse a second start while the game process is still running.
    /// </summary>
    Process? _game;
    readonly Settings _settings = Settings.Load();
    /// <summary>
    /// Last state sent to the page, and Primary chooses its action from it.
    /// </summary>
    string _state = "checking";
    public string? Page { get; init; }

    public Ui(string baseUrl, bool skipSelfUpdate, string[] passthrough, string? shot, bool auto, string? dirOverride)
    {
        _base = baseUrl; _skipSelfUpdate = skipSelfUpdate; _passthrough = passthrough; _shot = shot; _auto = auto;
        // The override replaces the saved folder for this session only. It is written to disk when
        // a later setting change or folder change calls Save.
        if (dirOverride != null) _settings.InstallDir = Path.GetFullPath(dirOverride);
    }

    public void Run()
    {
        string index = ExtractUi();
        // --shot takes precedence over --page, e.g. shot "x" yields index.html?demo=x, while a
        // page value is URL-escaped.
        var url = new Uri(index).AbsoluteUri + (_shot != null ? "?demo=" + _shot : Page != null ? "?page=" + Uri.EscapeDataString(Page) : "");
        _win = new PhotinoWindow()
            .SetLogVerbosity(0)
            .SetTitle("Zalvotia")
            .SetUseOsDefaultSize(false)
            .SetUseOsDefaultLocation(false)
            .SetSize(1200, 700)
            .Center()
            .SetChromeless(true)
            .SetResizable(false)
            .SetDevToolsEnabled(Environment.GetEnvironmentVariable("ZALVOTIA_DEVTOOLS") == "1")
            .SetContextMenuEnabled(false)
            .SetTemporaryFilesPath(Path.Combine(Settings.DataDir, "webview"))
            .RegisterWindowCreatedHandler((_, _) => Native.RoundCorners(_win))
            .RegisterWebMessageReceivedHandler((_, msg) => OnMessage(msg));
        string png = Path.Combine(Path.GetDirectoryName(index)!, "img", "icon256.png");
        // Windows uses only the extracted .ico, and other systems use the PNG.
        if (OperatingSystem.IsWindows())
        {
            string ico = Path.Combine(Path.GetDirectoryName(index)!, "app.ico");
            if (File.Exists(ico)) _win.SetIconFile(ico);
        }
        else if (File.Exists(png)) _win.SetIconFile(png);
        _win.Load(new Uri(url));
        // Blocks until the window closes, and any download still running is cancelled afterwards.
        _win.WaitForClose();
        _work?.Cancel();
    }

    /// <summary>The web UI ships inside the single executable; extract to disk so the
    /// web view gets normal relative paths.</summary>
    static string ExtractUi()
    {
        var asm = Assembly.GetExecutingAssembly();
        var res = asm.GetManifestResourceNames().Where(n => n.StartsWith("ui/")).ToArray();
        // The folder name combines the version with the executable's last-write ticks in hex, so a
        // rebuilt executable with the same version still gets a fresh extraction.
        string dir = Path.Combine(Settings.DataDir, "ui", App.Version + "-" + File.GetLastWriteTimeUtc(Environment.ProcessPath ?? "x").Ticks.ToString("x"));
        // index.html is the marker of a finished extraction. Files are written to a side folder
        // that takes the final name only when complete, so a cut-off copy is redone.
        if (!File.Exists(Path.Combine(dir, "index.html")))
        {
            string part = dir + ".part";
            // Before extracting, every existing subfolder of the ui folder is deleted, including
            // older versions and leftover .part folders. Errors here are ignored.
            try { foreach (var old in Directory.Exists(Path.Combine(Settings.DataDir, "ui")) ? Directory.GetDirectories(Path.Combine(Settings.DataDir, "ui")) : Array.Empty<string>()) Directory.Delete(old, true); } catch { }
            foreach (var r in res)
            {
                // Strips the "ui/" prefix, e.g. "ui/img/icon256.png" becomes "img/icon256.png"
                // under the side folder.
                string path = Path.Combine(part, r[3..].Replace('\\', '/'));
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                using var s = asm.GetManifestResourceStream(r)!;
                using var o = File.Create(path);
                s.CopyTo(o);
            }
            // The icon resource is optional and is copied only when present.
            using var ico = asm.GetManifestResourceStream("app.ico");
            if (ico != null) using (var o = File.Create(Path.Combine(part, "app.ico"))) ico.CopyTo(o);
            // Renaming last means index.html appears under the final name only after every file
            // has been written.
            Directory.Move(part, dir);
        }
        return Path.Combine(dir, "index.html");
    }

    /// <summary>
    /// Serializes on the calling thread, then posts the send to the window thread. Send errors are
    /// swallowed so background tasks calling this keep running.
    /// </summary>
    void Send(object o) { var json = JsonSerializer.Serialize(o); try { _win.Invoke(() => _win.SendWebMessage(json)); } catch { } }

    void SetState(string state, object? extra = null)
    {
        _state = state;
        // Every state message also carries the installed and available versions, as empty strings
        // when there is no updater or manifest yet.
        Send(new { type = "state", state, extra, installed = _updater?.State.Version ?? "", available = _updater?.Manifest?.Version ?? "" });
    }

    void OnMessage(string raw)
    {
        JsonNode? msg;
        // Invalid JSON is ignored, and a missing type becomes "", which matches no case.
        try { msg = JsonNode.Parse(raw); } catch { return; }
        string type = (string?)msg?["type"] ?? "";
        switch (type)
        {
            // page asks for state
            case "ready":
                SendInit();
                // In screenshot mode the page gets init but no startup check runs.
                if (_shot != null) break;
                _ = Startup();
                break;
            case "drag":
                Native.BeginDrag(_win);
                break;
            case "minimize":
                _win.SetMinimized(true);
                break;
            case "close":
                _work?.Cancel();
                _win.Close();
                break;
            case "primary":
                _ = Primary();
                break;
            case "pause":
                _work?.Cancel();
                break;
            case "verify":
                _ = RunUpdate(full: true);
                break;
            case "retry":
                _ = Startup();
                break;
            case "open":
                string what = (string?)msg!["url"] ?? "";
                // Only these three fixed targets can be opened; the page cannot pass an arbitrary
                // address.
                if (what == "website") Open(App.Website);
                else if (what == "devlog") Open(App.DevLog);
                else if (what == "folder") Open(_settings.InstallDir);
                break;
            case "setting":
                // Only closeOnLaunch is recognised, and a missing value sets it to true. Settings
                // are saved and init is resent for any key.
                if ((string?)msg!["key"] == "closeOnLaunch")
                    _settings.CloseOnLaunch = (bool?)msg["value"] ?? true;
                _settings.Save();
                SendInit();
                break;
            case "browse":
                Browse();
                break;
            case "resetDir":
                ChangeDir(Settings.DefaultInstallDir);
                break;
            case "moveBy":
                var p = _win.Location;
                // Offsets the window by dx and dy, treating missing values as 0.
                _win.Location = new Point(p.X + ((int?)msg!["dx"] ?? 0), p.Y + ((int?)msg!["dy"] ?? 0));
                break;
        }
    }

    void SendInit() => Send(new
    {
        type = "init",
        version = App.Version,
        platform = OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsLinux() ? "linux" : "other",
        dir = _settings.InstallDir,
        closeOnLaunch = _settings.CloseOnLaunch,
        free = Updater.FreeSpace(_settings.InstallDir),
        baseUrl = _base
    });

    static void Open(string target)
    {
        try
        {
            // Opens only existing directories or https addresses, through the shell.
            if (Directory.Exists(target) || target.StartsWith("https://"))
                Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch (Exception e) { Log.Write("open failed: " + e.Message); }
    }

    void Browse()
    {
        if (_busy) return;
        try
        {
            var r = _win.ShowOpenFolder("Choose where to install Zalvotia", _settings.InstallDir, false);
            if (r != null && r.Length > 0 && !string.IsNullOrWhiteSpace(r[0]))
            {
                string dir = r[0];
                // Non-empty folder that isn't an install: install into a subfolder.
                if (!File.Exists(InstallState.PathFor(dir)) && Directory.Exists(dir)
                    && Directory.EnumerateFileSystemEntries(dir).Any() && !File.Exists(Path.Combine(dir, "Zalvotia.exe")))
                    dir = Path.Combine(dir, "Zalvotia");
                ChangeDir(dir);
            }
        }
        catch (Exception e) { Log.Write("browse failed: " + e.Message); }
    }

    void ChangeDir(string dir)
    {
        if (_busy) return;
        _settings.InstallDir = dir;
        _settings.Save();
        SendInit();
        // A folder change reruns the check without the self-update step.
        _ = Startup(true);
    }

    /// <summary>Set by --auto: go straight into install/update after the check.</summary>
    readonly bool _auto;
    string? _onlineError;

    async Task Startup(bool skipSelf = false)
    {
        // Re-entry guard, so a retry or ready message during a check is ignored.
        if (_busy) return;
        _busy = true;
        try
        {
            SetState("checking");
            // Side content loads concurrently and is not awaited, and it handles its own failures.
            _ = LoadSide();
            // self-update first (Windows only)
            if (!skipSelf && !_skipSelfUpdate && OperatingSystem.IsWindows())
            {
                try
                {
                    var lm = await SelfUpdate.Check(_base);
                    if (lm != null)
                    {
                        SetState("selfupdate", new { version = lm.Version });
                        // When Apply returns true, the window closes and startup stops. Otherwise
                        // the game check continues. Progress goes to the page as phase
                        // "selfupdate".
                        if (await SelfUpdate.Apply(_base, lm, _passthrough, p => Send(new { type = "progress", phase = "selfupdate", pct = p })))
                        {
                            // Closes through Invoke because this code may resume off the window
                            // thread.
                            _win.Invoke(() => _win.Close());
                            return;
                        }
                    }
                }
                catch (Exception e) { Log.Write("self-update check failed: " + e.Message); }
            }

            _updater = new Updater(_base, _settings.InstallDir);
            try
            {
                var m = await _updater.FetchManifest();
                Send(new { type = "notes", version = m.Version, date = m.Date, notes = m.Notes, totalSize = m.TotalSize });
                _onlineError = null;
            }
            catch (Exception e)
            {
                _onlineError = e.Message;
                Log.Write("manifest fetch failed: " + e.Message);
                // Already installed with files on disk: offline play must work.
                SetState(_updater.IsInstalled ? "offline" : "error",
                    new { msg = "Can't reach the update server. Check your connection." });
                return;
            }
            // No recorded files and no manifest executable in the folder means a fresh install,
            // shown without scanning. _busy is cleared first because RunUpdate returns early while
            // busy.
            if (_updater.State.Files.Count == 0 && !File.Exists(Path.Combine(_settings.InstallDir, _updater.Manifest!.Exe)))
            {
                SetState("install", new { size = _updater.Manifest.TotalSize, free = Updater.FreeSpace(_settings.InstallDir) });
                _busy = false;
                if (_auto) await RunUpdate(full: false);
                return;
            }

            // quick check against installed state
            var need = await Task.Run(() => _updater.Scan(false, p => Send(Prog(p))));
            Decide(need);
        }
        finally { _busy = false; }
        // Runs after finally has cleared _busy, so with --auto an "install" or "update" state set
        // by Decide starts the download.
        if (_auto && _state is "install" or "update") await RunUpdate(full: false);
    }

    void Decide(List<ManifestFile> need)
    {
        if (need.Count == 0)
        {
            // Nothing to download, but the recorded version differs from the manifest or the state
            // lists paths no longer in it (compared case-insensitively). Stale removal and the
            // installed mark then refresh the state without downloading.
            if (_updater!.State.Version != _updater.Manifest!.Version || _updater.State.Files.Keys.Except(_updater.Manifest.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase).Any())
            {
                _updater.RemoveStale();
                _updater.MarkInstalled();
            }
            SetState("ready");
            return;
        }
        long bytes = need.GroupBy(f => f.Sha256).Sum(g => g.First().Size);
        // Shows "update" when installed or when any file is recorded, so an interrupted first
        // install resumes as an update.
        SetState(_updater!.IsInstalled || _updater.State.Files.Count > 0 ? "update" : "install",
            new { size = bytes, count = need.Count, free = Updater.FreeSpace(_settings.InstallDir) });
    }

    static object Prog(Progress p) => new
    {
        type = "progress", phase = p.Phase, done = p.Done, total = p.Total,
        pct = p.Total > 0 ? (double)p.Done / p.Total : 0,
        bps = p.BytesPerSec, eta = p.EtaSec, files = p.FilesDone, filesTotal = p.FilesTotal
    };

    async Task Primary()
    {
        // States not listed, such as checking, verifying, running or selfupdate, make the button
        // do nothing.
        switch (_state)
        {
            case "install":
            case "update":
            case "paused":
                await RunUpdate(full: false);
                break;
            case "downloading":
                _work?.Cancel();
                break;
            case "ready":
            case "offline":
                Launch();
                break;
            case "error":
                await Startup();
                break;
        }
    }

    async Task RunUpdate(bool full)
    {
        // Without a manifest and while idle, this runs the startup check instead of updating;
        // while busy it returns.
        if (_busy || _updater?.Manifest == null)
        {
            if (_updater?.Manifest == null && !_busy) await Startup();
            return;
        }
        _busy = true;
        _work = new CancellationTokenSource();
        var ct = _work.Token;
        try
        {
            Directory.CreateDirectory(_settings.InstallDir);
            if (full) SetState("verifying");
            // The token goes to both Task.Run and Scan, and its cancellation surfaces as
            // OperationCanceledException, which sets "paused".
            var need = await Task.Run(() => _updater!.Scan(full, p => Send(Prog(p)), ct), ct);
            long bytes = need.GroupBy(f => f.Sha256).Sum(g => g.First().Size);
            long free = Updater.FreeSpace(_settings.InstallDir);
            // A negative free value means unknown and skips the check. Otherwise 64 MiB of
            // headroom is required, e.g. needing 2 GiB with 2.05 GiB free fails, since 2099 MiB <
            // 2112 MiB.
            if (free >= 0 && free < bytes + 64L * 1024 * 1024)
            {
                SetState("error", new { msg = $"Not enough disk space: need {bytes / (1024.0 * 1024 * 1024):0.0} GB, " +
                                       $"{free / (1024.0 * 1024 * 1024):0.0} GB free." });
                return;
            }
            if (need.Count > 0)
            {
                SetState("downloading", new { size = bytes, count = need.Count });
                await _updater!.Download(need, _settings.Connections, p => Send(Prog(p)), ct);
            }
            // Runs even when nothing was downloaded, so a clean verify still updates the recorded
            // state.
            _updater!.RemoveStale();
            _updater.MarkInstalled();
            SetState("ready");
        }
        catch (OperationCanceledException) { SetState("paused"); }
        catch (Exception e)
        {
            Log.Write($"update failed: {e}");
            // Permission errors get a specific message that points to choosing another folder.
            SetState("error", new { msg = e is UnauthorizedAccessException ?
                "No permission to write to the install folder. Pick another folder in Settings." :
                "Update failed: " + e.Message });
        }
        finally { _busy = false; }
    }

    void Launch()
    {
        // Ignores a second launch while the previous process is still running.
        if (_game is { HasExited: false }) return;
        string? exe = _updater?.ExePath;
        if (exe == null || !File.Exists(exe))
        {
            SetState("error", new { msg = "Game files missing. Use Verify in Settings." });
            return;
        }
        try
        {
            // The game starts in its own folder without the shell.
            _game = Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = Path.GetDirectoryName(exe)!, UseShellExecute = false });
            Log.Write("launched " + exe);
            if (_settings.CloseOnLaunch) _win.Invoke(() => _win.Close());
            else
            {
                SetState("running");
                // A background task waits for the game to exit and then returns the page to
                // "ready".
                _ = Task.Run(async () => { await _game!.WaitForExitAsync(); SetState("ready"); });
            }
        }
        catch (Exception e) { SetState("error", new { msg = "Couldn't start the game: " + e.Message }); }
    }

    async Task LoadSide()
    {
        try
        {
            // Status and news are fetched in sequence. A status failure sends null data, while a
            // news failure is only logged.
            var status = await Http.GetText(_base + "status.json");
            Send(new { type = "status", data = JsonNode.Parse(status) });
        }
        catch (Exception e) { Send(new { type = "status", data = (object?)null }); Log.Write("status: " + e.Message); }
        try
        {
            var news = await Http.GetText(_base + "news.json");
            Send(new { type = "news", data = JsonNode.Parse(news) });
        }
        catch (Exception e) { Log.Write("news: " + e.Message); }
    }
}

/// <summary>Borderless window helpers (Windows only).</summary>
static class Native
{
    [DllImport("user32.dll")] static extern bool ReleaseCapture();
    [DllImport("user32.dll")] static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);
    [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

    public static void BeginDrag(PhotinoWindow w)
    {
        // Does nothing on other systems.
        if (!OperatingSystem.IsWindows()) return;
        ReleaseCapture();
        SendMessage(w.WindowHandle, 0xA1, 2, 0); // WM_NCLBUTTONDOWN HTCAPTION
    }

    public static void RoundCorners(PhotinoWindow w)
    {
        if (!OperatingSystem.IsWindows()) return;
        // Errors are ignored, so the window still opens if the attribute call fails.
        try { int pref = 3; DwmSetWindowAttribute(w.WindowHandle, 33, ref pref, 4); } catch { }
    }
}
