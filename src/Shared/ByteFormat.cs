using System.Globalization;

namespace GameUpdater.Shared;

public static class ByteFormat
{
    private static readonly string[] Units = ["B", "KB", "MB", "GB", "TB"];

    public static string Format(long bytes)
    {
        double value = bytes;
        var unit = 0;
        // Stops at TB, so larger sizes stay in TB. For example, 1536 bytes gives "1.5 KB".
        while (value >= 1024 && unit < Units.Length - 1)
        {
            value /= 1024;
            unit++;
        }
        return value.ToString("0.#", CultureInfo.InvariantCulture) + " " + Units[unit];
    }
}
