/*
 * Keeps an install folder in line with the server's manifest. FetchManifest must run first,
 * because Scan, RemoveStale and MarkInstalled all read Manifest. Scan then lists the files that
 * are missing or differ, Download fetches them by hash, and MarkInstalled records each file's size
 * and mtime so the next quick scan can skip hashing. The constructor loads InstallState once, and
 * its Files map is shared by Scan, RemoveStale and MarkInstalled. Progress objects carry the
 * running byte and file counts of both scans and downloads.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;

namespace ObteVio;

/// <summary>A progress report of a scan or download; Done and Total are bytes.</summary>
internal sealed class Progress
{
    public string Phase { get; init; } = "";
    public long Done { get; init; }
    public long Total { get; init; }
    public double BytesPerSec { get; init; }
    public double EtaSec { get; init; }
    public int FilesDone { get; init; }
    public int FilesTotal { get; init; }
}

/// <summary>What the last finished install wrote into its folder.</summary>
internal sealed class InstallState
{
    public string Version { get; set; } = "";
    /// <summary>The game's executable, kept so offline play works without a manifest.</summary>
    public string Exe { get; set; } = "";
    public Dictionary<string, CachedFile> Files { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The state file sits inside the install folder itself, so each folder carries its own record.
    /// </summary>
    public static string PathFor(string dir) => Path.Combine(dir, ".obtevio-state.json");

    public static InstallState Load(string dir)
    {
        try
        {
            // A file holding JSON null gives a fresh state, and any read or parse failure falls to
            // the catch; either way Version is empty, so the folder counts as not installed.
            var s = JsonSerializer.Deserialize<InstallState>(File.ReadAllText(PathFor(dir))) ?? new();
            // The deserializer fills Files with a case-sensitive dictionary, so it is rebuilt here
            // to make path lookups ignore case like a fresh state.
            s.Files = new(s.Files, StringComparer.OrdinalIgnoreCase);
            return s;
        }
        catch { return new(); }
    }

    /// <summary>
    /// Unlike Load, this throws when the folder is missing or unwritable.
    /// </summary>
    public void Save(string dir) => File.WriteAllText(PathFor(dir), JsonSerializer.Serialize(this));
}

/// <summary>Compares an install folder with the server's manifest and downloads what differs.</summary>
internal sealed class Updater
{
    readonly string _base;
    readonly string _dir;
    public ClientManifest? Manifest { get; private set; }
    public InstallState State { get; }

    public Updater(string baseUrl, string dir)
    {
        _base = baseUrl; _dir = dir;
        State = InstallState.Load(dir);
    }

    public string? ExePath
    {
        get
        {
            // Once a manifest is fetched its exe wins; before that the exe recorded by the last
            // install is used, so offline play can still find the game.
            string exe = Manifest?.Exe ?? State.Exe;
            return exe.Length > 0 ? Path.Combine(_dir, exe) : null;
        }
    }

    /// <summary>
    /// File.Exists(null) is false, so an empty recorded exe reads as not installed.
    /// </summary>
    public bool IsInstalled => State.Version.Length > 0 && File.Exists(ExePath);

    public async Task<ClientManifest> FetchManifest(CancellationToken ct = default) =>
        Manifest = JsonSerializer.Deserialize<ClientManifest>(await Http.GetText(_base + "manifest.json", ct))
                   ?? throw new InvalidDataException("empty manifest");

    /// <summary>Returns the manifest files that are missing or differ. The quick scan trusts a
    /// recorded entry whose size and mtime still match; <paramref name="full"/> rehashes all.</summary>
    public List<ManifestFile> Scan(bool full = false, Action<Progress>? progress = null, CancellationToken ct = default)
    {
        var m = Manifest ?? throw new InvalidOperationException("no manifest");
        var need = new List<ManifestFile>();
        // Total is the size of every manifest file, so progress counts checked bytes: a file
        // trusted without hashing still advances done by its full size.
        long total = m.Files.Sum(f => f.Size), done = 0;
        int files = 0;
        var tick = Stopwatch.StartNew();
        foreach (var f in m.Files)
        {
            ct.ThrowIfCancellationRequested();
            var fi = new FileInfo(Path.Combine(_dir, f.Path));
            // A missing file or a wrong length is enough to need it, with no hashing. Otherwise
            // the quick path trusts a cached entry only when its size, mtime ticks and recorded
            // hash all match; any mismatch, or full, rehashes the file.
            if (!fi.Exists || fi.Length != f.Size) need.Add(f);
            else if (full || !State.Files.TryGetValue(f.Path, out var c) || c.Size != fi.Length
                     || c.MTime != fi.LastWriteTimeUtc.Ticks || !c.Sha256.Equals(f.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                if (!HashFile(fi.FullName, ct).Equals(f.Sha256, StringComparison.OrdinalIgnoreCase)) need.Add(f);
            }
            done += f.Size; files++;
            // Reports at most every 100 ms, plus on the last file so the final report shows every
            // file done; an empty manifest reports nothing.
            if (progress != null && (tick.ElapsedMilliseconds >= 100 || files == m.Files.Count))
            {
                tick.Restart();
                progress(new Progress { Phase = full ? "verify" : "scan", Done = done, Total = total, FilesDone = files, FilesTotal = m.Files.Count });
            }
        }
        return need;
    }

    static string HashFile(string path, CancellationToken ct)
    {
        using var s = File.OpenRead(path);
        using var sha = SHA256.Create();
        var buf = new byte[1 << 16];
        int n;
        while ((n = s.Read(buf)) > 0)
        {
            ct.ThrowIfCancellationRequested();
            sha.TransformBlock(buf, 0, n, null, 0);
        }
        // The zero-length final block completes the hash so that Hash is set.
        sha.TransformFinalBlock(buf, 0, 0);
        return Convert.ToHexStringLower(sha.Hash!);
    }

    /// <summary>Downloads each distinct hash once from files/&lt;sha256&gt;, checks size and hash,
    /// then puts it in place at every path that shares it.</summary>
    public async Task Download(List<ManifestFile> need, int connections, Action<Progress>? progress = null, CancellationToken ct = default)
    {
        // Grouping by the lowercased hash makes spellings that differ only in case share one
        // download, and g.Key gives the lowercase name used in the files/ URL.
        var groups = need.GroupBy(f => f.Sha256.ToLowerInvariant()).ToList();
        // Each distinct hash is counted once, so bytes of extra copies are not in Total, while
        // FilesTotal counts every path.
        long total = groups.Sum(g => g.First().Size), done = 0;
        int filesDone = 0;
        var sw = Stopwatch.StartNew();
        // Starting at -1000 lets the first call pass the 200 ms gate.
        long lastReport = -1000;
        void Report(bool force = false)
        {
            long now = sw.ElapsedMilliseconds, last = Interlocked.Read(ref lastReport);
            // Among concurrent callers, CompareExchange lets only the one that swaps lastReport
            // report; the others skip. force bypasses both the gate and the swap.
            if (progress == null || (!force && (now - last < 200 || Interlocked.CompareExchange(ref lastReport, now, last) != last))) return;
            long d = Interlocked.Read(ref done);
            double bps = sw.Elapsed.TotalSeconds > 0 ? d / sw.Elapsed.TotalSeconds : 0;
            progress(new Progress
            {
                Phase = "download", Done = d, Total = total, BytesPerSec = bps,
                EtaSec = bps > 0 ? (total - d) / bps : 0, FilesDone = filesDone, FilesTotal = need.Count
            });
        }
        Directory.CreateDirectory(_dir);
        await Parallel.ForEachAsync(groups, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, connections), CancellationToken = ct }, async (g, token) =>
        {
            var first = g.First();
            // Downloading into a .part file means the real path only ever receives a fully checked
            // file, since Http.Download deletes a mismatched result.
            string target = Path.Combine(_dir, first.Path), part = target + ".part";
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            await Http.Download(_base + "files/" + g.Key, part, first.Size, g.Key, n => { Interlocked.Add(ref done, n); Report(); }, token);
            // Copies come from the .part file before it is moved, so one verified download serves
            // every path that shares the hash, overwriting what was there.
            foreach (var f in g.Skip(1))
            {
                string other = Path.Combine(_dir, f.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(other)!);
                File.Copy(part, other, true);
            }
            File.Move(part, target, true);
            Interlocked.Add(ref filesDone, g.Count());
            Report();
        });
        // The forced report shows the closing totals even when the last chunk's report was
        // throttled.
        Report(force: true);
    }

    /// <summary>Deletes the files that the recorded install has and the manifest no longer lists.</summary>
    public void RemoveStale()
    {
        // Only paths recorded in State are candidates, so files the launcher never recorded are
        // left alone; File.Delete on an already missing file does not throw.
        var keep = Manifest!.Files.Select(f => f.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // ToList snapshots the keys because the loop removes entries from the same dictionary.
        foreach (var path in State.Files.Keys.Where(p => !keep.Contains(p)).ToList())
        {
            File.Delete(Path.Combine(_dir, path));
            State.Files.Remove(path);
        }
    }

    /// <summary>Records the manifest as installed, with each file's size and mtime for quick scans.</summary>
    public void MarkInstalled()
    {
        var m = Manifest!;
        State.Version = m.Version;
        State.Exe = m.Exe;
        // The map is rebuilt from scratch, so a file missing on disk gets no entry.
        State.Files = new(StringComparer.OrdinalIgnoreCase);
        foreach (var f in m.Files)
        {
            var fi = new FileInfo(Path.Combine(_dir, f.Path));
            // The manifest's hash is stored, not a computed one, so the entry assumes the file
            // matched the manifest when this ran.
            if (fi.Exists) State.Files[f.Path] = new CachedFile { Size = fi.Length, MTime = fi.LastWriteTimeUtc.Ticks, Sha256 = f.Sha256 };
        }
        State.Save(_dir);
        if (File.Exists(ExePath)) SelfUpdate.MakeExecutable(ExePath!);
    }

    /// <summary>Free bytes on the drive holding <paramref name="dir"/> (or its nearest existing
    /// parent); -1 when unknown.</summary>
    public static long FreeSpace(string dir)
    {
        try
        {
            var d = new DirectoryInfo(dir);
            while (!d.Exists && d.Parent != null) d = d.Parent;
            // Walking up to an existing ancestor lets a not-yet-created install folder be checked;
            // any failure gives -1.
            return new DriveInfo(d.FullName).AvailableFreeSpace;
        }
        catch { return -1; }
    }
}
