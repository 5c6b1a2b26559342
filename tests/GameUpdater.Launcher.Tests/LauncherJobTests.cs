namespace GameUpdater.Launcher.Tests;

// Each job as a user runs it: the launcher process with its arguments against the loopback server
public sealed class LauncherJobTests
{
    /// <summary>
    /// Saves/slot1.dat survives because the rig config excludes "Saves" from deletion. same.txt is
    /// never fetched because its hash already matches.
    /// </summary>
    [Fact]
    public void UpdateDownloadsChangedFilesDeletesObsoleteOnesAndRecordsTheVersion()
    {
        using var rig = new Rig();
        rig.WriteGameFile("same.txt", "same");
        rig.WriteGameFile("changed.txt", "old content");
        rig.WriteGameFile("obsolete.txt", "gone");
        rig.WriteGameFile("Saves/slot1.dat", "save");
        // The space in "data/new file.bin" must survive URL escaping on the way to the server.
        rig.Publish("2.0", "1.0", ("same.txt", "same"), ("changed.txt", "new"), ("data/new file.bin", "fresh"));

        rig.Expect(0, "--config", rig.Config, "--no-launch");

        Assert.Equal("new", File.ReadAllText(rig.GamePath("changed.txt")));
        Assert.Equal("fresh", File.ReadAllText(rig.GamePath("data/new file.bin")));
        Assert.Equal("save", File.ReadAllText(rig.GamePath("Saves/slot1.dat")));
        Assert.False(File.Exists(rig.GamePath("obsolete.txt")));
        Assert.DoesNotContain("/files/same.txt", rig.Requests);
        Assert.Contains("\"version\": \"2.0\"", File.ReadAllText(rig.GamePath("local_version.json")));
    }

    [Fact]
    public void HelpExitsZeroAndAnUnknownArgumentExitsTwo()
    {
        using var rig = new Rig();
        Assert.Contains("Usage:", rig.Expect(0, "--help"));
        // Exit 2 marks a usage error, and the usage text is printed with it.
        var output = rig.Expect(2, "--bogus");
        Assert.Contains("Unknown argument: --bogus", output);
        Assert.Contains("Usage:", output);
    }

    [Fact]
    public void BadConfigsExitOneAndTildeIsTheHomeFolder()
    {
        using var rig = new Rig();
        // Each config fault exits 1: a missing file, a non-http URL and an empty executable.
        Assert.Contains("Config file not found", rig.Expect(1, "--config", rig.GamePath("none.json")));
        rig.WriteConfig("ftp://127.0.0.1", rig.Game);
        Assert.Contains("Invalid serverUrl", rig.Expect(1, "--config", rig.Config));
        rig.WriteConfig(rig.Url, rig.Game, executable: "");
        Assert.Contains("'executable' is required", rig.Expect(1, "--config", rig.Config));

        rig.WriteConfig(rig.Url, "~/home-game");
        rig.Publish("2.0", "1.0", ("a.txt", "a"));
        // HOME points at the temp root, so "~/home-game" resolves inside it and the real home
        // folder is untouched.
        Assert.Equal(0, rig.Launch(["--config", rig.Config, "--no-launch"], home: rig.Root).Code);
        Assert.True(File.Exists(Path.Combine(rig.Root, "home-game", "a.txt")));
    }

    /// <summary>
    /// Needs Unix file modes and a shell script as the game executable.
    /// </summary>
    [Fact]
    [System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    public void SecondRunMatchesVersionsAndStartsTheGame()
    {
        using var rig = new Rig();
        rig.Publish("2.0", "1.0", ("game.sh", "#!/bin/sh\necho started > marker\n"));
        rig.Expect(0, "--config", rig.Config, "--no-launch");
        // The script must be executable for the launcher to start it.
        File.SetUnixFileMode(rig.GamePath("game.sh"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        rig.Requests.Clear();

        Assert.Contains("Versions match", rig.Expect(0, "--config", rig.Config));
        // With equal versions only version.json is fetched, never the manifest.
        Assert.Equal("/version.json", Assert.Single(rig.Requests));
        // The marker may appear after the launcher exits, so it is polled for up to 30 seconds.
        Assert.True(SpinWait.SpinUntil(() => File.Exists(rig.GamePath("marker")), 30_000));

        File.Delete(rig.GamePath("game.sh"));
        // Versions still match, so the missing executable fails only at launch, with exit 1.
        Assert.Contains("Cannot launch the game", rig.Expect(1, "--config", rig.Config));
    }

    [Fact]
    public void TooOldLauncherIsRefusedBeforeAnyDownload()
    {
        using var rig = new Rig();
        rig.Publish("2.0", "9.0", ("a.txt", "a"));
        Assert.Contains("older than the required v9.0", rig.Expect(1, "--config", rig.Config, "--no-launch"));
        // Only version.json is fetched, so the check runs before the manifest.
        Assert.Equal("/version.json", Assert.Single(rig.Requests));
    }

    [Fact]
    public void HashMismatchIsTriedThreeTimesAndKeepsTheOldFile()
    {
        using var rig = new Rig();
        rig.WriteGameFile("data.bin", "old");
        rig.Publish("2.0", "1.0", ("data.bin", "new"));
        // The served body no longer matches the published hash, so every attempt fails
        // verification.
        rig.Serve("data.bin", "bad");

        Assert.Contains("Failed to download data.bin", rig.Expect(1, "--config", rig.Config, "--no-launch"));
        // Three attempts in total, and the old file is still in place after the last one.
        Assert.Equal(3, rig.Requests.Count(r => r == "/files/data.bin"));
        Assert.Equal("old", File.ReadAllText(rig.GamePath("data.bin")));
    }

    [Fact]
    public void UnreachableServerAsksToRetryUntilAnsweredNo()
    {
        using var rig = new Rig();
        // The port was free a moment ago and has no listener, so the connection is refused.
        rig.WriteConfig("http://127.0.0.1:" + Rig.FreePort(), rig.Game);
        // An empty answer means yes, so the question comes twice
        var (code, output) = rig.Launch(["--config", rig.Config, "--no-launch"], input: "\nn\n");
        Assert.Equal(1, code);
        // Two prompts split the output into three pieces.
        Assert.Equal(2, output.Split("Retry? [Y/n]").Length - 1);
    }

    [Fact]
    public void CtrlCExits130AndRemovesTmpFiles()
    {
        using var rig = new Rig();
        // A stray .tmp from an earlier run must be removed too.
        rig.WriteGameFile("left-over.tmp", "from an earlier run");
        // The rig sends half of these 100,000 bytes and then holds the connection, so the download
        // stalls mid-file.
        rig.Publish("2.0", "1.0", ("big.bin", new string('x', 100_000)));
        rig.HeldPath = "/files/big.bin";

        var (code, output) = rig.Launch(["--config", rig.Config, "--no-launch"], whileRunning: process =>
        {
            // The .tmp file shows that the download has started before SIGINT is sent.
            Assert.True(SpinWait.SpinUntil(() => File.Exists(rig.GamePath("big.bin.tmp")), 30_000));
            System.Diagnostics.Process.Start("kill", ["-INT", process.Id.ToString()]).WaitForExit();
        });

        // 130 is 128 plus SIGINT's number 2, the shell convention for an interrupt.
        Assert.Equal(130, code);
        Assert.Contains("Cancelled.", output);
        Assert.Empty(Directory.GetFiles(rig.Game, "*.tmp", SearchOption.AllDirectories));
    }

    [Fact]
    public void NoColorDropsTheEscapeCodes()
    {
        using var rig = new Rig();
        var missing = rig.GamePath("none.json");
        // By default a missing config produces a colored error.
        Assert.Contains("\u001b[", rig.Expect(1, "--config", missing));
        Assert.DoesNotContain("\u001b[", rig.Expect(1, "--no-color", "--config", missing));
    }
}
