/*
 * Reads the launcher config file, normalizes its server URL and game folder, and rejects configs
 * the launcher cannot use. Read and parse errors are wrapped in InvalidOperationException with the
 * file path, so callers handle one exception type.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using GameUpdater.Shared;

namespace GameUpdater.Launcher;

public sealed class LauncherConfig
{
    /// <summary>
    /// Keys missing from the JSON keep these initial values, so an absent gameFolder means ./game.
    /// </summary>
    [JsonPropertyName("serverUrl")] public string ServerUrl { get; set; } = string.Empty;
    [JsonPropertyName("gameFolder")] public string GameFolder { get; set; } = "./game";
    [JsonPropertyName("executable")] public string Executable { get; set; } = string.Empty;
    [JsonPropertyName("excludeFromDelete")] public List<string> ExcludeFromDelete { get; set; } = new();

    /// <summary>
    /// Resolved against the current directory on each read, not against the config file's location.
    /// </summary>
    public string ResolvedGameFolder => Path.GetFullPath(GameFolder);

    // Относительный gameFolder считается от текущей папки, но запуск exe всё равно идёт от абсолютного пути
    public static LauncherConfig Load(string path)
    {
        string json;
        try
        {
            json = File.ReadAllText(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new InvalidOperationException("Cannot read config file: " + path, ex);
        }

        LauncherConfig? config;
        try
        {
            config = JsonSerializer.Deserialize(json, LauncherJsonContext.Default.LauncherConfig);
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException("Invalid JSON in config file: " + path, ex);
        }

        // Reached when the file holds the JSON literal null; an empty file fails earlier as
        // invalid JSON.
        if (config == null)
            throw new InvalidOperationException("Empty config file: " + path);

        // Surrounding whitespace and any trailing slashes are removed, so a URL ending in
        // /updates/ is stored ending in /updates.
        config.ServerUrl = PathNormalizer.ToUnix(config.ServerUrl.Trim()).TrimEnd('/');
        config.GameFolder = PathNormalizer.ExpandHome(config.GameFolder.Trim());

        // Only absolute http or https URLs pass; a bare host/path or an ftp URL is rejected.
        if (!Uri.TryCreate(config.ServerUrl, UriKind.Absolute, out var serverUri) ||
            (serverUri.Scheme != Uri.UriSchemeHttp && serverUri.Scheme != Uri.UriSchemeHttps))
        {
            throw new InvalidOperationException(
                $"Invalid serverUrl '{config.ServerUrl}' — expected an absolute http(s) URL.");
        }
        if (string.IsNullOrWhiteSpace(config.Executable))
            throw new InvalidOperationException("Config field 'executable' is required.");

        return config;
    }
}
