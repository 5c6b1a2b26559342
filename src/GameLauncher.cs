/*
 * Starts the configured game executable from the game folder, after turning its path into a
 * relative one and checking that the file exists.
 */
using System.Diagnostics;
using GameUpdater.Shared;

namespace GameUpdater.Launcher;

public static class GameLauncher
{
    // UseShellExecute=false: только прямой запуск exe, никакого cmd.exe и открытия через ассоциированную программу
    public static Process Start(string gameFolder, string executable)
    {
        // Leading slashes are trimmed because Path.Combine would drop gameFolder for a rooted
        // second path, so /bin/game.exe becomes bin/game.exe under the folder.
        var rel = PathNormalizer.ToUnix(executable).TrimStart('/');
        if (rel.Length == 0)
            throw new ArgumentException("Executable path is empty.", nameof(executable));

        var exePath = Path.Combine(gameFolder, rel.Replace('/', Path.DirectorySeparatorChar));
        if (!File.Exists(exePath))
            throw new FileNotFoundException("Game executable not found: " + exePath, exePath);

        return StartProcess(exePath, gameFolder);
    }

    private static Process StartProcess(string fileName, string workingDirectory)
    {
        var info = new ProcessStartInfo
        {
            FileName = fileName,
            WorkingDirectory = workingDirectory,
            UseShellExecute = false,
        };
        // Process.Start may return null without throwing; that case becomes an exception, so
        // callers get a process or an error.
        return Process.Start(info) ?? throw new InvalidOperationException("Failed to start process: " + fileName);
    }
}
