using System.Text.Json;
using System.Text.Json.Serialization;
using GameUpdater.Shared.Models;

namespace GameUpdater.Launcher;

/// <summary>
/// Source-generated JSON context (avoids reflection-based serialization).
/// </summary>
[JsonSourceGenerationOptions(
    PropertyNameCaseInsensitive = true,
    ReadCommentHandling = JsonCommentHandling.Skip,
    AllowTrailingCommas = true,
    WriteIndented = true)]
[JsonSerializable(typeof(LauncherConfig))]
[JsonSerializable(typeof(LocalVersionFile))]
[JsonSerializable(typeof(VersionInfo))]
[JsonSerializable(typeof(Manifest))]
public partial class LauncherJsonContext : JsonSerializerContext
{
}
