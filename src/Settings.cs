using System.Security.Cryptography;
using System.Text.Json;

namespace ObteVio;

/// <summary>User settings, kept as JSON in the launcher's data folder.</summary>
internal sealed class Settings
{
    // Create: a missing folder would otherwise give an empty, relative path.
    static string LocalData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
    public static string DataDir => Path.Combine(LocalData, "ObteVio");
    public static string DefaultInstallDir => Path.Combine(LocalData, "Zalvotia");
    static string FilePath => Path.Combine(DataDir, "settings.json");

    public string InstallDir { get; set; } = DefaultInstallDir;
    public bool CloseOnLaunch { get; set; } = true;
    public int Connections { get; set; } = 4;

    public static Settings Load()
    {
        // A missing or unreadable file gives the defaults.
        try { return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new(); }
        catch { return new(); }
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(DataDir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
        }
        catch (Exception e) { Log.Write("settings save failed: " + e.Message); }
    }
}

/// <summary>Appends to a log file in the data folder, and to the console in headless mode.</summary>
internal static class Log
{
    public static bool ToConsole;
    static readonly object Gate = new();

    public static void Write(string line)
    {
        lock (Gate)
        {
            if (ToConsole) Console.WriteLine(line);
            try
            {
                Directory.CreateDirectory(Settings.DataDir);
                File.AppendAllText(Path.Combine(Settings.DataDir, "launcher.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}");
            }
            catch { }
        }
    }
}

/// <summary>The one HttpClient that manifests, side data and downloads share.</summary>
internal static class Http
{
    static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(30) };

    public static Task<string> GetText(string url, CancellationToken ct = default) => Client.GetStringAsync(url, ct);

    /// <summary>Streams <paramref name="url"/> into <paramref name="path"/>, telling
    /// <paramref name="onBytes"/> of each chunk; a result of another size or SHA-256 is deleted
    /// and throws.</summary>
    public static async Task Download(string url, string path, long size, string sha256, Action<int> onBytes, CancellationToken ct = default)
    {
        using var resp = await Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long length = 0;
        await using (var src = await resp.Content.ReadAsStreamAsync(ct))
        await using (var dst = File.Create(path))
        {
            var buf = new byte[1 << 16];
            int n;
            while ((n = await src.ReadAsync(buf, ct)) > 0)
            {
                await dst.WriteAsync(buf.AsMemory(0, n), ct);
                sha.AppendData(buf, 0, n);
                length += n;
                onBytes(n);
            }
        }
        if (length != size || !Convert.ToHexStringLower(sha.GetHashAndReset()).Equals(sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(path);
            throw new InvalidDataException($"{url}: downloaded data does not match its size and SHA-256");
        }
    }
}
