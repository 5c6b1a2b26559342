using System.Text.Json.Serialization;

namespace GameUpdater.Shared.Models;

/// <summary>
/// One manifest file: its relative path, its size in bytes and its MD5 hex digest.
/// </summary>
public sealed class FileEntry
{
    [JsonPropertyName("path")] public string Path { get; set; } = string.Empty;
    [JsonPropertyName("size")] public long Size { get; set; }
    [JsonPropertyName("hash")] public string Hash { get; set; } = string.Empty;
}
