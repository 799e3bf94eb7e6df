/*
 * Runs Python's http.server on a free loopback port to serve a temp folder. Publish copies
 * stubs/game into it and runs stubs/publish.py on the copy. The server's log lines are kept so
 * that tests can check which paths were fetched. Run and Launch start an executable with HOME set
 * to a fresh temp folder. Dispose kills the server and deletes the folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace ObteVio.Tests;

/// <summary>The stand-in download server of stubs/, serving one published site per test, and a
/// way to run the built launcher as a user does.</summary>
public sealed class Site : IDisposable
{
    public static readonly string Repo = FindRepo(AppContext.BaseDirectory);
    public readonly string Root = Temp();
    public readonly string Url;
    public const string Dead = "http://127.0.0.1:1/";
    readonly Process _server;
    readonly List<string> _requests = new();

    public Site()
    {
        // Binding port 0 makes the OS pick a free port; the listener is stopped so python3 can
        // bind that port.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        Url = $"http://127.0.0.1:{port}/";
        _server = Process.Start(new ProcessStartInfo("python3", $"-u -m http.server --bind 127.0.0.1 {port} --directory {Root}") { RedirectStandardError = true, RedirectStandardOutput = true })!;
        // http.server logs each request to stderr; the handler runs on another thread, so the list
        // is locked here and in Requests.
        _server.ErrorDataReceived += (_, e) => { lock (_requests) if (e.Data != null) _requests.Add(e.Data); };
        _server.BeginErrorReadLine();
        // Polls up to 100 times, 100 ms apart (about 10 s), until the server answers; the
        // constructor returns after that either way.
        for (int i = 0; i < 100; i++)
        {
            try { new HttpClient().GetAsync(Url).Wait(); break; } catch { Thread.Sleep(100); }
        }
    }

    public static string Temp() => Directory.CreateTempSubdirectory("obtevio-test").FullName;

    /// <summary>Publishes stubs/game, after <paramref name="edit"/> changes a copy of it, into
    /// the site folder <paramref name="name"/>; returns its base URL.</summary>
    public string Publish(string name, Action<string>? edit = null, string args = "")
    {
        string game = Path.Combine(Root, name + "-game");
        // Deleting an earlier copy makes a republished name start again from stubs/game.
        if (Directory.Exists(game)) Directory.Delete(game, true);
        foreach (var f in Directory.GetFiles(Path.Combine(Repo, "stubs", "game"), "*", SearchOption.AllDirectories))
        {
            string to = Path.Combine(game, Path.GetRelativePath(Path.Combine(Repo, "stubs", "game"), f));
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Copy(f, to);
        }
        edit?.Invoke(game);
        var (code, output) = Run("python3", $"{Path.Combine(Repo, "stubs", "publish.py")} {game} {Path.Combine(Root, name)} {args}");
        Assert.True(code == 0, output);
        return Url + name + "/";
    }

    /// <summary>Log lines of the server that contain <paramref name="text"/>.</summary>
    public List<string> Requests(string text) { lock (_requests) return _requests.Where(r => r.Contains(text)).ToList(); }

    /// <summary>Runs the built launcher (or <paramref name="exe"/>) with HOME in a temp folder.</summary>
    public static (int code, string output) Launch(string args, string? exe = null, string? dlBase = null) =>
        Run(exe ?? Path.Combine(AppContext.BaseDirectory, "ObteVio"), args, dlBase);

    static (int, string) Run(string exe, string args, string? dlBase = null)
    {
        var psi = new ProcessStartInfo(exe, args) { RedirectStandardOutput = true, RedirectStandardError = true };
        // Each run gets its own empty HOME, so per-user folders resolved from HOME start empty.
        psi.Environment["HOME"] = Temp();
        // The variable is removed otherwise, so a value inherited from the test run cannot change
        // the download base.
        if (dlBase != null) psi.Environment["ZALVOTIA_DL_BASE"] = dlBase;
        else psi.Environment.Remove("ZALVOTIA_DL_BASE");
        using var p = Process.Start(psi)!;
        // Stderr is read in the background while stdout is read to the end, so neither pipe fills
        // and blocks the child.
        var err = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output + err.Result);
    }

    /// <summary>
    /// GetDirectoryName of a path with a trailing slash returns that same path, so the slash is
    /// trimmed before stepping up.
    /// </summary>
    static string FindRepo(string dir) =>
        Directory.Exists(Path.Combine(dir, "stubs")) ? dir : FindRepo(Path.GetDirectoryName(dir.TrimEnd('/'))!);

    /// <summary>
    /// Kill(true) also ends child processes; a failed delete is ignored.
    /// </summary>
    public void Dispose() { _server.Kill(true); try { Directory.Delete(Root, true); } catch { } }
}
