using System.Text.Json.Serialization;

namespace GameUpdater.Shared.Models;

public sealed class VersionInfo
{
    [JsonPropertyName("version")] public string Version { get; set; } = string.Empty;
    /// <summary>
    /// A launcher older than this is refused before any download.
    /// </summary>
    [JsonPropertyName("minLauncherVersion")] public string? MinLauncherVersion { get; set; }
}
