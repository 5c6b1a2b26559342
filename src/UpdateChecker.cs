using System.Text.Json;
using System.Text.RegularExpressions;
using GameUpdater.Shared;
using GameUpdater.Shared.Models;

namespace GameUpdater.Launcher;

/// <summary>
/// Computes the diff between the local folder and the manifest. Exclusions (ExcludeFromDelete)
/// protect saved user files from accidental deletion.
/// </summary>
public sealed class UpdatePlan
{
    /// <summary>
    /// Holds manifest entries to fetch, in manifest order; TotalBytesToDownload sums their declared
    /// sizes.
    /// </summary>
    public List<FileEntry> ToDownload { get; } = new();

    /// <summary>
    /// Paths here are relative, using '/' separators.
    /// </summary>
    public List<string> ToDelete { get; } = new();

    public long TotalBytesToDownload => ToDownload.Sum(f => f.Size);
}

public static class UpdateChecker
{
    /// <summary>Reads <c>local_version.json</c>; returns null if it's missing or corrupt.</summary>
    public static string? ReadLocalVersion(string gameFolder)
    {
        string path = Path.Combine(gameFolder, "local_version.json");
        try
        {
            using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(path));
            if (doc.RootElement.TryGetProperty("version", out JsonElement el))
            {
                return el.GetString();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // no file or corrupt — the same as no local version
        }

        return null;
    }

    /// <summary>Writes <c>local_version.json</c> atomically (tmp + rename).</summary>
    public static void WriteLocalVersion(string gameFolder, string version)
    {
        string path = Path.Combine(gameFolder, "local_version.json");
        string tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(new LocalVersionFile { Version = version }, LauncherJsonContext.Default.LocalVersionFile));
        File.Move(tmp, path, true);
    }

    /// <summary>
    /// Versions match (exact ordinal comparison — no semantic version logic).
    /// </summary>
    public static bool IsUpToDate(string? localVersion, string remoteVersion) =>
        localVersion != null && string.Equals(localVersion, remoteVersion, StringComparison.Ordinal);

    /// <summary>
    /// Computes the diff: files to download (missing/size/md5 mismatch) and files to delete
    /// (present locally, but not in the manifest and not among the exclusions).
    /// </summary>
    public static async Task<UpdatePlan> ComputeDiffAsync(
        Manifest manifest,
        string gameFolder,
        IReadOnlyList<string>? excludeFromDelete = null,
        CancellationToken ct = default)
    {
        var plan = new UpdatePlan();
        // Case is ignored, as in the exclusions: on a case-insensitive file system a local file
        // whose case differs from the manifest path is that same file and must not be deleted.
        var manifestPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (FileEntry entry in manifest.Files)
        {
            string relativePath = ValidateRelativePath(entry.Path);
            // The path is recorded before the local checks so a file that is present and unchanged
            // is still kept out of the delete list.
            manifestPaths.Add(relativePath);
            ct.ThrowIfCancellationRequested();

            string localPath = Path.Combine(gameFolder, relativePath.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(localPath))
            {
                plan.ToDownload.Add(entry);
                continue;
            }

            var info = new FileInfo(localPath);
            // The size check comes first because it is cheap; the MD5 pass reads the whole file
            // and runs only when sizes agree.
            if (info.Length != entry.Size)
            {
                plan.ToDownload.Add(entry);
                continue;
            }

            string localHash = await HashCalculator.ComputeMd5Async(localPath, ct).ConfigureAwait(false);
            // Hex case differs between hash producers, so the comparison ignores case.
            if (!string.Equals(localHash, entry.Hash, StringComparison.OrdinalIgnoreCase))
            {
                plan.ToDownload.Add(entry);
            }
        }

        if (Directory.Exists(gameFolder))
        {
            // A .tmp file left by an interrupted run is not in the manifest, so unless excluded it
            // is listed for deletion here.
            foreach (string filePath in Directory.EnumerateFiles(gameFolder, "*", SearchOption.AllDirectories))
            {
                ct.ThrowIfCancellationRequested();
                string relativeUnix = PathNormalizer.ToRelativeUnix(gameFolder, filePath);
                if (manifestPaths.Contains(relativeUnix))
                {
                    continue;
                }

                if (IsExcluded(relativeUnix, excludeFromDelete))
                {
                    continue;
                }

                plan.ToDelete.Add(relativeUnix);
            }
        }

        return plan;
    }

    /// <summary>
    /// Path-traversal protection: a path from the manifest must not contain ".." or be rooted.
    /// Normalizes separators (\ → /) first, so "a\..\b" is caught just like "a/../b".
    /// If a path is bad, an exception is thrown rather than silently fixed — the manifest comes
    /// from a server over the network. A leading '/' is stripped.
    /// </summary>
    public static string ValidateRelativePath(string path)
    {
        // Separators are normalized before the ".." check, so both "a\..\b" and "/a/../b" are
        // rejected.
        string unix = PathNormalizer.ToUnix(path).TrimStart('/');
        // An empty path, e.g. "/" after trimming, would resolve to the game folder itself, and a
        // rooted one, e.g. "C:/x" on Windows, makes Path.Combine drop the game folder, so both are
        // rejected too.
        if (unix.Length == 0 || Path.IsPathRooted(unix) || unix.Split('/').Any(segment => segment == ".."))
        {
            throw new InvalidOperationException($"Invalid path in manifest: '{path}'");
        }

        return unix;
    }

    /// <summary>
    /// Exclusion check: an exact match excludes; patterns without wildcards also match
    /// everything below them as a folder (prefix "x/"); patterns with <c>*</c> or <c>?</c> are globs.
    /// </summary>
    public static bool IsExcluded(string relativeUnixPath, IReadOnlyList<string>? patterns)
    {
        // local_version.json is the launcher's own service file, NOT part of the game content,
        // so it is always excluded from deletion — even when there are no ExcludeFromDelete patterns.
        if (relativeUnixPath == "local_version.json")
        {
            return true;
        }

        if (patterns == null || patterns.Count == 0)
        {
            return false;
        }

        foreach (string raw in patterns)
        {
            // Patterns are normalized the same way as file paths, so "\Saves\" and "Saves" behave
            // alike.
            string pattern = PathNormalizer.ToUnix(raw).Trim().TrimStart('/');
            if (pattern.Length == 0)
            {
                continue;
            }

            if (relativeUnixPath.Equals(pattern, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Example: "Saves" excludes "Saves" and "saves/slot1.dat", but not "SavesBackup/x".
            if (!pattern.Contains('*') && !pattern.Contains('?'))
            {
                // Just a simple path — a folder without '/' at the end like "Saves"
                // means Saves/... and the item itself.
                if (relativeUnixPath.StartsWith(pattern + "/", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                continue;
            }

            string regexPattern = "^" + GlobToRegex(pattern) + "$";
            if (Regex.IsMatch(relativeUnixPath, regexPattern, RegexOptions.IgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static string GlobToRegex(string pattern)
    {
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < pattern.Length; i++)
        {
            char c = pattern[i];
            switch (c)
            {
                case '*':
                    // "**" is consumed as one token; a third '*' becomes a separate [^/]*.
                    if (i + 1 < pattern.Length && pattern[i + 1] == '*')
                    {
                        sb.Append(".*"); // ** — any number of path segments
                        i++;
                    }
                    else
                    {
                        sb.Append("[^/]*"); // * — nothing but '/'
                    }

                    break;

                case '?':
                    sb.Append("[^/]");
                    break;

                default:
                    // Everything else is matched literally, e.g. '.' in "*.log" does not act as a
                    // regex wildcard.
                    sb.Append(Regex.Escape(c.ToString()));
                    break;
            }
        }

        return sb.ToString();
    }
}
