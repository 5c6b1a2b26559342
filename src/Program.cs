/*
 * Runs one command-line update: it parses options, loads a JSON config, compares the stored local
 * version string with the server's version.json and, if they differ, fetches manifest.json, builds
 * a download/delete plan with UpdateChecker, applies it, records the new version and starts the
 * game. Main owns the Ctrl+C cancellation source and maps outcomes to exit codes: 0 for success,
 * 130 for cancellation, 2 for a usage error and 1 for anything else. RunAsync puts the game folder
 * into a shared RunContext as soon as it is known, so the cancellation handler can remove leftover
 * .tmp files. The new local version is written only after downloads and deletions finish, so an
 * interrupted run leaves the old version and the next run plans again.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using GameUpdater.Shared;
using GameUpdater.Shared.Models;

namespace GameUpdater.Launcher;

/// <summary>
/// GameUpdater.Launcher — CLI updater: downloads/verifies/deletes files and starts the game.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Compared with MinLauncherVersion through Version.TryParse, so it must stay in a form Version
    /// can parse, or the minimum-version check silently passes.
    /// </summary>
    private const string LauncherVersion = "1.0.0";

    private static async Task<int> Main(string[] args)
    {
        // Applies to every thread, including continuations after ConfigureAwait(false), so
        // formatting such as the F1 seconds value uses '.' whatever the OS locale.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
        CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.InvariantCulture;

        using var cts = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) =>
        {
            // Setting Cancel stops the runtime from killing the process, so cancellation travels
            // through the awaits and reaches the 130 handler below.
            e.Cancel = true;
            cts.Cancel();
        };

        var context = new RunContext();
        try
        {
            return await RunAsync(args, cts.Token, context).ConfigureAwait(false);
        }
        catch (OperationCanceledException) // Ctrl+C (not an error — exit code 130)
        {
            AnsiConsole.EndProgress();
            // GameFolder is still null if Ctrl+C came before the config was loaded, and cleanup is
            // then skipped.
            CleanupTmpFiles(context.GameFolder);
            AnsiConsole.Warn("Cancelled.");
            return 130;
        }
        catch (UsageException ex)
        {
            AnsiConsole.Error(ex.Message);
            Console.WriteLine();
            CliOptions.PrintUsage();
            return 2;
        }
        catch (Exception ex)
        {
            AnsiConsole.EndProgress(); // don't leave a broken progress line
            AnsiConsole.Error(ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// A mutable holder, so Main can read the folder RunAsync resolved even when RunAsync ends by
    /// an exception.
    /// </summary>
    private sealed class RunContext
    {
        public string? GameFolder;
    }

    private static async Task<int> RunAsync(string[] args, CancellationToken ct, RunContext context)
    {
        CliOptions options = CliOptions.Parse(args);
        if (options.NoColor)
        {
            AnsiConsole.DisableColor();
        }

        if (options.ShowHelp)
        {
            CliOptions.PrintUsage();
            return 0;
        }

        AnsiConsole.Info($"Launcher v{LauncherVersion}");

        string configPath = options.ConfigPath ?? Path.Combine(AppContext.BaseDirectory, "launcher.json");
        if (!File.Exists(configPath))
        {
            throw new FileNotFoundException(
                $"Config file not found: {configPath} (pass --config <file> or create launcher.json next to the executable).");
        }

        LauncherConfig config = LauncherConfig.Load(configPath);

        string gameFolder = config.ResolvedGameFolder;
        context.GameFolder = gameFolder;
        // On a first run the folder may not exist; once it is created, ReadLocalVersion finds no
        // file and returns null, which forces a full download.
        Directory.CreateDirectory(gameFolder);

        // One client serves both JSON fetches and the downloader; a request that passes the
        // 30-second timeout throws TaskCanceledException while ct is not cancelled, so
        // FetchJsonAsync treats it as a network error.
        using var http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(30)
        };

        string? localVersion = UpdateChecker.ReadLocalVersion(gameFolder);
        AnsiConsole.Info(localVersion == null ? "Local version: none" : $"Local version: {localVersion}");

        VersionInfo versionInfo = await FetchJsonAsync<VersionInfo>(http, config.ServerUrl + "/version.json", ct).ConfigureAwait(false);
        AnsiConsole.Info($"Remote version: {versionInfo.Version}");

        if (IsLauncherTooOld(LauncherVersion, versionInfo.MinLauncherVersion))
        {
            throw new InvalidOperationException(
                $"Launcher v{LauncherVersion} is older than the required v{versionInfo.MinLauncherVersion}. Update the launcher.");
        }

        // IsUpToDate compares ordinally, and a null local version never matches, so any
        // difference, even "1.0" against "1.0.0", triggers an update.
        if (UpdateChecker.IsUpToDate(localVersion, versionInfo.Version))
        {
            AnsiConsole.Info("Versions match — no update needed.");
            return LaunchGame(config, gameFolder, options.NoLaunch);
        }

        AnsiConsole.Info("Update required.");
        AnsiConsole.Info("Fetching manifest...");
        Manifest manifest = await FetchJsonAsync<Manifest>(http, config.ServerUrl + "/manifest.json", ct).ConfigureAwait(false);
        // A mismatch only warns: the plan follows the manifest, but the version recorded later is
        // the one from version.json.
        if (!string.Equals(manifest.Version, versionInfo.Version, StringComparison.Ordinal))
        {
            AnsiConsole.Warn($"Manifest version {manifest.Version} != version.json {versionInfo.Version}; using the manifest as-is.");
        }

        // Throws on any manifest path that is empty, rooted or contains "..", ending the run with
        // exit code 1 before any file is touched.
        UpdatePlan plan = await UpdateChecker.ComputeDiffAsync(manifest, gameFolder, config.ExcludeFromDelete, ct).ConfigureAwait(false);
        AnsiConsole.Info($"{plan.ToDownload.Count} files to download ({ByteFormat.Format(plan.TotalBytesToDownload)}), {plan.ToDelete.Count} files to delete");

        if (plan.ToDownload.Count > 0)
        {
            var downloader = new FileDownloader(http, config.ServerUrl);
            DownloadStats stats = await downloader.DownloadAllAsync(plan.ToDownload, gameFolder, ct).ConfigureAwait(false);
            AnsiConsole.EndProgress();
            AnsiConsole.Ok($"Download complete in {stats.Elapsed.TotalSeconds:F1}s");
        }

        if (plan.ToDelete.Count > 0)
        {
            int deleted = 0;
            foreach (string relativePath in plan.ToDelete)
            {
                // Checked once per file; files deleted before the cancellation stay deleted, and
                // the version is not written.
                ct.ThrowIfCancellationRequested();
                string localPath = Path.Combine(gameFolder, relativePath.Replace('/', Path.DirectorySeparatorChar));
                try
                {
                    File.Delete(localPath);
                    deleted++;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    AnsiConsole.Warn($"Cannot delete {relativePath}: {ex.Message}");
                }
            }

            AnsiConsole.Ok($"Deleted {deleted} obsolete files.");
        }

        UpdateChecker.WriteLocalVersion(gameFolder, versionInfo.Version);
        AnsiConsole.Ok($"Local version updated to {versionInfo.Version}");

        return LaunchGame(config, gameFolder, options.NoLaunch);
    }

    private static int LaunchGame(LauncherConfig config, string gameFolder, bool noLaunch)
    {
        if (noLaunch)
        {
            AnsiConsole.Info("--no-launch: skipping game start.");
            return 0;
        }

        AnsiConsole.Info("Launching game...");
        try
        {
            GameLauncher.Start(gameFolder, config.Executable);
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException or InvalidOperationException or Win32Exception)
        {
            throw new InvalidOperationException($"Cannot launch the game: {ex.Message}", ex);
        }

        return 0;
    }

    /// <summary>
    /// Fetches JSON from a URL with retry on network errors. Cancellation is not an error —
    /// the CancellationToken (Ctrl+C) aborts immediately and the exception goes up to the 130 handler.
    /// </summary>
    private static async Task<T> FetchJsonAsync<T>(HttpClient http, string url, CancellationToken ct) where T : class
    {
        // Repeats the request until it succeeds, the user declines, or a non-network error ends
        // the loop.
        while (true)
        {
            try
            {
                string json = await http.GetStringAsync(url, ct).ConfigureAwait(false);
                try
                {
                    // An unregistered type throws InvalidOperationException, which no catch below
                    // matches, so it is never retried.
                    var typeInfo = LauncherJsonContext.Default.GetTypeInfo(typeof(T))
                            ?? throw new InvalidOperationException(
                                $"Type {typeof(T).Name} is not registered in {nameof(LauncherJsonContext)}.");
                    return (T)(JsonSerializer.Deserialize(json, typeInfo) ?? throw new InvalidOperationException($"Empty response from {url}."));
                }
                catch (JsonException ex)
                {
                    // Bad JSON is rewrapped as InvalidOperationException, so it escapes the retry
                    // loop instead of prompting.
                    throw new InvalidOperationException($"Invalid JSON in {Path.GetFileName(url)}: {ex.Message}", ex);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw; // Ctrl+C
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or System.Net.Sockets.SocketException)
            {
                // Server issues — ask whether to retry
                AnsiConsole.Error("Cannot reach server. Retry? [Y/n]");
                string? answer = Console.ReadLine();
                // An empty answer (just Enter) retries; null means stdin is closed, and giving up
                // then prevents an endless loop.
                if (answer == null || answer.Trim().StartsWith("n", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException($"Cannot reach server: {url}", ex);
                }
            }
        }
    }

    private static bool IsLauncherTooOld(string appVersion, string? minVersion)
    {
        // If either string fails to parse, the result is false and nothing is blocked. Example:
        // "1.0.0" against "1.2" gives 1.0.0 < 1.2, which is true, so RunAsync aborts.
        return Version.TryParse(appVersion, out Version? current)
               && Version.TryParse(minVersion, out Version? required)
               && current < required;
    }

    private static void CleanupTmpFiles(string? gameFolder)
    {
        if (gameFolder == null || !Directory.Exists(gameFolder))
        {
            return;
        }

        try
        {
            // Matches every file ending in .tmp at any depth; the first failed delete jumps to the
            // catch and leaves the rest in place.
            foreach (string tmp in Directory.EnumerateFiles(gameFolder, "*.tmp", SearchOption.AllDirectories))
            {
                File.Delete(tmp);
            }
        }
        catch
        {
            // cleanup — best effort
        }
    }
}
