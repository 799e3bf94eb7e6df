using System.Diagnostics;
using System.Text.Json;

namespace ObteVio;

/// <summary>Replaces the running launcher with the one that launcher.json offers.</summary>
internal static class SelfUpdate
{
    static string OldPath => Environment.ProcessPath + ".old";

    /// <summary>Removes the executable that the last self-update set aside.</summary>
    public static void CleanupOld()
    {
        try { if (File.Exists(OldPath)) File.Delete(OldPath); }
        catch (Exception e) { Log.Write("cleanup failed: " + e.Message); }
    }

    /// <summary>The offered launcher when it is newer than this one, else null.</summary>
    public static async Task<LauncherManifest?> Check(string baseUrl)
    {
        var lm = JsonSerializer.Deserialize<LauncherManifest>(await Http.GetText(baseUrl + "launcher.json"));
        return lm != null && System.Version.TryParse(lm.Version, out var v) && v > System.Version.Parse(App.Version) ? lm : null;
    }

    /// <summary>Downloads and checks the new launcher, swaps it in for this executable and starts
    /// it; true when the new process was started.</summary>
    public static async Task<bool> Apply(string baseUrl, LauncherManifest lm, string[] passthrough, Action<double>? progress = null)
    {
        string exe = Environment.ProcessPath ?? throw new InvalidOperationException("no process path");
        string tmp = exe + ".new";
        long done = 0;
        await Http.Download(new Uri(new Uri(baseUrl), lm.Url).AbsoluteUri, tmp, lm.Size, lm.Sha256,
            n => progress?.Invoke(lm.Size > 0 ? Math.Min(1, (double)(done += n) / lm.Size) : 0));
        MakeExecutable(tmp);
        File.Move(exe, OldPath, true);
        File.Move(tmp, exe);
        var psi = new ProcessStartInfo(exe) { UseShellExecute = false };
        foreach (var a in passthrough.Append("--updated")) psi.ArgumentList.Add(a);
        return Process.Start(psi) != null;
    }

    /// <summary>Sets the run bits off Windows, where a downloaded file lacks them.</summary>
    public static void MakeExecutable(string path)
    {
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(path, File.GetUnixFileMode(path) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
    }
}
