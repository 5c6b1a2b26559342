using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace GameUpdater.Launcher.Tests;

/// <summary>
/// A temporary game folder, a config and a loopback server with the launcher's layout
/// (version.json, manifest.json, files/&lt;path&gt;), and the launcher run as a child process.
/// </summary>
internal sealed class Rig : IDisposable
{
    private readonly HttpListener _listener = new();
    /// <summary>
    /// Keyed by the unescaped URL path and compared case-sensitively.
    /// </summary>
    private readonly Dictionary<string, byte[]> _routes = new(StringComparer.Ordinal);
    private readonly CancellationTokenSource _stop = new();

    /// <summary>
    /// Each rig gets its own temp folder, deleted recursively on Dispose.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("launcher-test").FullName;
    public string Game => Path.Combine(Root, "game");
    public string Config => Path.Combine(Root, "launcher.json");
    /// <summary>
    /// The port is picked up front so the config can name the URL.
    /// </summary>
    public string Url { get; } = "http://127.0.0.1:" + FreePort();
    public List<string> Requests { get; } = new();

    // Sent in part, then held open until the rig is disposed
    public string? HeldPath { get; set; }

    public Rig()
    {
        // HttpListener prefixes must end with a slash.
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        // Runs in the background until Dispose closes the listener.
        _ = Task.Run(ServeAsync);
        // Each rig starts with a valid config pointing at its own server. Tests overwrite it to
        // break it.
        WriteConfig(Url, Game);
    }

    public static int FreePort()
    {
        // Port 0 asks the OS for a free port, which is released again for the caller to bind.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// The same lower-case hex format the launcher computes, taken over UTF-8 bytes.
    /// </summary>
    public static string Md5(string content) => Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(content)));

    public void WriteConfig(string serverUrl, string gameFolder, string executable = "game.sh") =>
        File.WriteAllText(Config, $$"""{ "serverUrl": "{{serverUrl}}", "gameFolder": "{{gameFolder}}", "executable": "{{executable}}", "excludeFromDelete": ["Saves"] }""");

    /// <summary>
    /// Replaces version.json and manifest.json and serves every listed file. A later Serve call can
    /// override a body.
    /// </summary>
    public void Publish(string version, string minLauncherVersion, params (string Path, string Content)[] files)
    {
        // Size is the UTF-8 byte count, matching the bytes actually served.
        var entries = files.Select(f => $$"""{ "path": "{{f.Path}}", "size": {{Encoding.UTF8.GetByteCount(f.Content)}}, "hash": "{{Md5(f.Content)}}" }""");
        _routes["/version.json"] = Encoding.UTF8.GetBytes($$"""{ "version": "{{version}}", "minLauncherVersion": "{{minLauncherVersion}}" }""");
        _routes["/manifest.json"] = Encoding.UTF8.GetBytes($$"""{ "version": "{{version}}", "files": [{{string.Join(",", entries)}}] }""");
        foreach (var (path, content) in files)
            Serve(path, content);
    }

    public void Serve(string path, string content) => _routes["/files/" + path] = Encoding.UTF8.GetBytes(content);

    public string GamePath(string relative) => Path.Combine(Game, relative);

    public void WriteGameFile(string relative, string content)
    {
        // Creates the parent folders so nested paths such as "Saves/slot1.dat" work.
        Directory.CreateDirectory(Path.GetDirectoryName(GamePath(relative))!);
        File.WriteAllText(GamePath(relative), content);
    }

    public string Expect(int exitCode, params string[] args)
    {
        var (code, output) = Launch(args);
        // The failure message carries all the output to show why the exit code differed.
        Assert.True(code == exitCode, $"exit {code}, expected {exitCode}:\n{output}");
        return output;
    }

    // stdin is always redirected, so a Retry prompt reads the given input or end of input
    public (int Code, string Output) Launch(string[] args, string input = "", string? home = null, Action<Process>? whileRunning = null)
    {
        // A parent started in the background may ignore SIGINT, and an ignored SIGINT stays ignored
        // in every child, so the launcher starts with the default action for the Ctrl+C test
        var info = new ProcessStartInfo("env", ["--default-signal=INT", "dotnet", Path.Combine(AppContext.BaseDirectory, "GameUpdater.Launcher.dll"), .. args])
        {
            WorkingDirectory = Root,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // Overrides HOME so "~" resolves inside the temp root.
        if (home != null)
            info.Environment["HOME"] = home;

        using var process = Process.Start(info)!;
        // Both streams are drained before the wait, so a full pipe buffer cannot block the child.
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        // Closing stdin gives end of input right after the given text.
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        whileRunning?.Invoke(process);
        // A hung child is killed together with its process tree after 60 seconds.
        if (!process.WaitForExit(60_000))
        {
            process.Kill(true);
            throw new TimeoutException("The launcher did not exit.");
        }
        // stdout followed by stderr, not interleaved in time order.
        return (process.ExitCode, stdout.Result + stderr.Result);
    }

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (_stop.IsCancellationRequested)
            {
                return;
            }
            // Each request runs on its own task, so a held response does not block the next one.
            _ = Task.Run(() => RespondAsync(context));
        }
    }

    private async Task RespondAsync(HttpListenerContext context)
    {
        // Unescaped so that "%20" matches route keys containing spaces.
        var path = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath);
        // Handlers run concurrently, so writes to Requests take its lock.
        lock (Requests)
            Requests.Add(path);
        var response = context.Response;
        try
        {
            if (_routes.TryGetValue(path, out var body))
            {
                // The full length is declared even for a held path, so the client keeps waiting
                // for the rest.
                response.ContentLength64 = body.Length;
                // A held path sends only the first half, e.g. 50,000 of 100,000 bytes.
                var sent = path == HeldPath ? body.Length / 2 : body.Length;
                await response.OutputStream.WriteAsync(body.AsMemory(0, sent));
                await response.OutputStream.FlushAsync();
                if (sent < body.Length)
                    await Task.Delay(Timeout.Infinite, _stop.Token);
            }
            else
            {
                // Unknown paths get a 404 with an empty body.
                response.StatusCode = 404;
            }
            response.Close();
        }
        catch (Exception)
        {
            // the launcher hung up or the rig is closing
            response.Abort();
        }
    }

    public void Dispose()
    {
        // Cancel comes before Close, so ServeAsync's exception filter sees the stop and held
        // responses wake and abort.
        _stop.Cancel();
        _listener.Close();
        Directory.Delete(Root, true);
    }
}
