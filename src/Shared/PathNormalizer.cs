namespace GameUpdater.Shared;

public static class PathNormalizer
{
    public static string ToUnix(string path) => path.Replace('\\', '/');

    // Only "~" alone or before a separator is the home folder; "~name" is an ordinary folder name
    public static string ExpandHome(string path)
    {
        if (path != "~" && !path.StartsWith("~/", StringComparison.Ordinal) && !path.StartsWith("~\\", StringComparison.Ordinal))
            return path;
        return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + path[1..];
    }

    public static string ToRelativeUnix(string folder, string fullPath) => ToUnix(Path.GetRelativePath(folder, fullPath));
}
