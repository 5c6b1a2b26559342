using System.Text.Json.Serialization;

namespace GameUpdater.Shared.Models;

/// <summary>
/// The server's manifest.json: the target version and every file the game folder should hold.
/// </summary>
public sealed class Manifest
{
    [JsonPropertyName("version")] public string Version { get; set; } = string.Empty;
    [JsonPropertyName("files")] public List<FileEntry> Files { get; set; } = new();
}
