using GameUpdater.Shared.Models;

namespace GameUpdater.Launcher.Tests;

// The rules the jobs rest on, called directly
public sealed class RuleTests
{
    [Fact]
    public void ConfigOptionNeedsAValue()
    {
        Assert.Throws<UsageException>(() => CliOptions.Parse(["--config"]));
        // A following option is not taken as the value.
        Assert.Throws<UsageException>(() => CliOptions.Parse(["--config", "--no-launch"]));
    }

    [Fact]
    public void ManifestPathsWithDotDotOrNothingAreRejected()
    {
        // Dot-dot with either separator, and empty or root-only paths, are all refused.
        foreach (var bad in new[] { "../x", "a/../b", "a\\..\\b", "", "/" })
            Assert.Throws<InvalidOperationException>(() => UpdateChecker.ValidateRelativePath(bad));
        // Leading separators are stripped and backslashes become slashes.
        Assert.Equal("a/b.txt", UpdateChecker.ValidateRelativePath("/a\\b.txt"));
    }

    [Fact]
    public void ExclusionPatterns()
    {
        string[] patterns = ["Saves", "Config/User.ini", "*.log", "cache/**", "slot?.dat"];
        // Matching ignores case. A plain name covers a folder and everything in it, but not a
        // longer name.
        Assert.True(UpdateChecker.IsExcluded("config/user.ini", patterns));
        Assert.True(UpdateChecker.IsExcluded("saves/slot1.dat", patterns));
        Assert.False(UpdateChecker.IsExcluded("SavesBackup/x", patterns));
        Assert.True(UpdateChecker.IsExcluded("a.log", patterns));
        // "*.log" matches only at the top level, and "?" takes exactly one character.
        Assert.False(UpdateChecker.IsExcluded("logs/a.log", patterns));
        Assert.True(UpdateChecker.IsExcluded("cache/a/b.bin", patterns));
        Assert.True(UpdateChecker.IsExcluded("slot1.dat", patterns));
        Assert.False(UpdateChecker.IsExcluded("slot10.dat", patterns));
        // local_version.json is excluded even when there are no patterns.
        Assert.True(UpdateChecker.IsExcluded("local_version.json", null));
    }

    [Fact]
    public async Task DiffComparesHashesAndPathsIgnoringCaseAndRejectsBadPaths()
    {
        using var rig = new Rig();
        rig.WriteGameFile("same.txt", "abc");
        rig.WriteGameFile("edited.txt", "abc");
        var manifest = new Manifest
        {
            Files =
            {
                new FileEntry { Path = "same.txt", Size = 3, Hash = Rig.Md5("abc").ToUpperInvariant() },
                new FileEntry { Path = "edited.txt", Size = 3, Hash = Rig.Md5("xyz") },
            },
        };

        var plan = await UpdateChecker.ComputeDiffAsync(manifest, rig.Game);
        Assert.Equal("edited.txt", Assert.Single(plan.ToDownload).Path);
        Assert.Empty(plan.ToDelete);

        // On a case-insensitive file system this is the manifest's own file
        rig.WriteGameFile("data/readme.txt", "abc");
        manifest.Files.Add(new FileEntry { Path = "Data/Readme.txt", Size = 3, Hash = Rig.Md5("abc") });
        Assert.Empty((await UpdateChecker.ComputeDiffAsync(manifest, rig.Game)).ToDelete);

        // A path that escapes the game folder makes the whole diff fail.
        manifest.Files.Add(new FileEntry { Path = "a/../../evil" });
        await Assert.ThrowsAsync<InvalidOperationException>(() => UpdateChecker.ComputeDiffAsync(manifest, rig.Game));
    }

    [Fact]
    public void CorruptLocalVersionReadsAsNone()
    {
        using var rig = new Rig();
        rig.WriteGameFile("local_version.json", "{ broken");
        // Unparsable JSON reads as no version instead of throwing.
        Assert.Null(UpdateChecker.ReadLocalVersion(rig.Game));
    }
}
