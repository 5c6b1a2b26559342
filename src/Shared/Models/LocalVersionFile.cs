using System.Text.Json.Serialization;

namespace GameUpdater.Shared.Models;

public sealed class LocalVersionFile
{
    // ReadLocalVersion looks up this exact lower-case name
    [JsonPropertyName("version")] public string Version { get; set; } = string.Empty;
}
