using System.Security.Cryptography;

namespace GameUpdater.Shared;

public static class HashCalculator
{
    public static async Task<string> ComputeMd5Async(string path, CancellationToken ct)
    {
        await using var stream = File.OpenRead(path);
        var hash = await MD5.HashDataAsync(stream, ct).ConfigureAwait(false);
        // Lower-case hex of 32 characters. Manifest hashes in upper case still match in the diff.
        return Convert.ToHexStringLower(hash);
    }
}
