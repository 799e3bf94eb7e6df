/*
 * JSON shapes used by the launcher. They cover the game manifest, which lists each file with its
 * path, size and SHA-256 hash, plus the launcher's own update manifest and a per-file cache
 * record. The attributes fix the JSON names, so renaming a property does not change the wire
 * format.
 */
using System.Text.Json.Serialization;

namespace ObteVio;

public sealed class ManifestFile
{
    [JsonPropertyName("path")] public string Path { get; set; } = "";
    [JsonPropertyName("size")] public long Size { get; set; }
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
}

public sealed class ClientManifest
{
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("build")] public string Build { get; set; } = "";
    [JsonPropertyName("date")] public string Date { get; set; } = "";
    [JsonPropertyName("notes")] public string Notes { get; set; } = "";
    /// <summary>
    /// Used when the manifest omits exe; the UI looks for this file in the install folder to tell a
    /// fresh install.
    /// </summary>
    [JsonPropertyName("exe")] public string Exe { get; set; } = "Zalvotia.exe";
    [JsonPropertyName("totalSize")] public long TotalSize { get; set; }
    [JsonPropertyName("files")] public List<ManifestFile> Files { get; set; } = new();
}

public sealed class LauncherManifest
{
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("size")] public long Size { get; set; }
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    [JsonPropertyName("url")] public string Url { get; set; } = "";
}

public sealed class CachedFile
{
    /// <summary>
    /// No JsonPropertyName attributes here, so serialized names follow the property names and
    /// serializer options.
    /// </summary>
    public long Size { get; set; }
    public long MTime { get; set; }
    public string Sha256 { get; set; } = "";
}
