namespace GameUpdater.Shared;

public static class AnsiConsole
{
    private const int BarWidth = 30;

    // Download tasks report progress and warnings at the same time, so every write takes the lock
    private static readonly object Gate = new();
    private static bool _color = true;
    // Length of the open progress line; 0 when none is open, as a drawn line is never empty
    private static int _progressLength;

    public static void DisableColor() => _color = false;

    public static void Info(string message) => WriteLine(Console.Out, "36", message);

    public static void Ok(string message) => WriteLine(Console.Out, "32", message);

    public static void Warn(string message) => WriteLine(Console.Error, "33", message);

    public static void Error(string message) => WriteLine(Console.Error, "31", message);

    public static void Progress(int percent, string detail)
    {
        // A server file larger than its declared size pushes the percent past 100
        percent = Math.Clamp(percent, 0, 100);
        var filled = percent * BarWidth / 100;
        var line = $"[{new string('#', filled)}{new string('-', BarWidth - filled)}] {percent,3}% {detail}";
        lock (Gate)
        {
            // Padding wipes the tail of a longer previous line
            Console.Out.Write("\r" + line.PadRight(_progressLength));
            Console.Out.Flush();
            _progressLength = line.Length;
        }
    }

    public static void EndProgress()
    {
        lock (Gate)
        {
            CloseProgress();
        }
    }

    private static void WriteLine(TextWriter writer, string colorCode, string message)
    {
        lock (Gate)
        {
            CloseProgress();
            writer.WriteLine(_color ? $"\u001b[{colorCode}m{message}\u001b[0m" : message);
        }
    }

    private static void CloseProgress()
    {
        if (_progressLength == 0)
            return;
        Console.Out.WriteLine();
        _progressLength = 0;
    }
}
