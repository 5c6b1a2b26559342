/*
 * Downloads manifest entries into the game folder in parallel and moves each into place only when
 * its MD5 matches. DownloadAllAsync starts one task per entry, and each task runs
 * DownloadOneAsync. That method holds the semaphore only around the network transfer in
 * DownloadToTmpAsync, then hashes and moves the temporary file. The tasks share byte and file
 * counters, the last file name and a stopwatch, which feed the console progress line. A failure in
 * any task cancels the others through a linked token, and the error is rethrown.
 */
using System.Diagnostics;
using GameUpdater.Shared;
using GameUpdater.Shared.Models;

namespace GameUpdater.Launcher;

public sealed class DownloadStats
{
    public int FilesDownloaded { get; init; }
    public long TotalBytes { get; init; }
    public TimeSpan Elapsed { get; init; }
}

public sealed class DownloadFailedException(string path, Exception? inner) : Exception($"Failed to download {path}.", inner) { }

public sealed class FileDownloader : IDisposable
{
    private const int ParallelLimit = 3;
    private const int MaxAttempts = 3;

    private readonly HttpClient _http;
    /// <summary>
    /// Caps concurrent HTTP transfers at three; hashing and the final move run outside it.
    /// </summary>
    private readonly SemaphoreSlim _semaphore = new(ParallelLimit, ParallelLimit);
    private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
    private readonly string _serverUrl;

    /// <summary>
    /// Running byte total shared by all tasks; each attempt adds what it reads and subtracts it
    /// again if that attempt is discarded.
    /// </summary>
    private long _bytesDone;
    private int _filesDone;
    private volatile string? _lastFile;

    public FileDownloader(HttpClient http, string serverUrl)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _serverUrl = serverUrl.TrimEnd('/');
    }

    public async Task<DownloadStats> DownloadAllAsync(IReadOnlyList<FileEntry> files, string gameFolder, CancellationToken ct)
    {
        var totalBytes = files.Sum(f => f.Size);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);

        var tasks = files.Select(async entry =>
        {
            try
            {
                await DownloadOneAsync(entry, gameFolder, totalBytes, files.Count, linked.Token).ConfigureAwait(false);
            }
            catch
            {
                // WhenAll throws only once every task has ended, so the failing task cancels the rest itself
                linked.Cancel();
                throw;
            }
        }).ToList();

        // Первый же обрыв отменяет всех остальных: одного не скачать — нет смысла тянуть остальные
        Exception? failure = null;
        // Cancellation requested by the caller passes through unchanged; any other error,
        // including cancellation raised only by the linked token, is kept as the failure.
        try
        {
            await Task.WhenAll(tasks).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            failure = ex;
        }

        if (failure != null)
        {
            try { await Task.WhenAll(tasks).ConfigureAwait(false); } catch { /* упавшие OperationCanceled затемняли бы первопричину */ }
            throw failure;
        }

        _stopwatch.Stop();
        return new DownloadStats
        {
            FilesDownloaded = files.Count,
            TotalBytes = Interlocked.Read(ref _bytesDone),
            Elapsed = _stopwatch.Elapsed,
        };
    }

    private async Task DownloadOneAsync(FileEntry entry, string gameFolder, long totalBytes, int totalFiles, CancellationToken ct)
    {
        var rel = UpdateChecker.ValidateRelativePath(entry.Path);
        var target = Path.Combine(gameFolder, rel.Replace('/', Path.DirectorySeparatorChar));
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        var tmp = target + ".tmp";

        // Attempts count from one, and each hash mismatch or transient error logs attempt/3. After
        // the third such failure DownloadFailedException ends the task, so the warnings read 1/3,
        // 2/3, 3/3 before the throw.
        for (var attempt = 1; ; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            // Cancellation of the linked token, by the caller or by a failing sibling, is rethrown
            // at once. A TaskCanceledException without it, such as an HttpClient timeout, is
            // treated as transient and retried.
            try
            {
                // The slot is released in finally even when the transfer throws, so a failed
                // attempt never keeps it.
                await _semaphore.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    await DownloadToTmpAsync(rel, tmp, totalBytes, totalFiles, ct).ConfigureAwait(false);
                }
                finally
                {
                    _semaphore.Release();
                }

                var md5 = await HashCalculator.ComputeMd5Async(tmp, ct).ConfigureAwait(false);
                if (string.Equals(md5, entry.Hash, StringComparison.OrdinalIgnoreCase))
                {
                    // The verified temporary file replaces any existing target in one move, so a
                    // partial download never sits at the target path.
                    File.Move(tmp, target, overwrite: true);
                    Interlocked.Increment(ref _filesDone);
                    return;
                }
                // The discarded attempt's bytes come off the count, so the retry doesn't count them twice
                Interlocked.Add(ref _bytesDone, -new FileInfo(tmp).Length);
                AnsiConsole.Warn($"Hash mismatch for {rel}, retrying ({attempt}/{MaxAttempts}).");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException or System.Net.Sockets.SocketException or TaskCanceledException)
            {
                AnsiConsole.Warn($"Download of {rel} failed ({Describe(ex)}), retrying ({attempt}/{MaxAttempts}).");
            }

            if (attempt >= MaxAttempts)
                throw new DownloadFailedException(rel, null);
        }
    }

    private async Task DownloadToTmpAsync(string rel, string tmp, long totalBytes, int totalFiles, CancellationToken ct)
    {
        // Bytes this attempt has added to the shared total, so the catch takes back exactly that
        // amount before deleting the partial file.
        long counted = 0;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, BuildFileUrl(rel));
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException($"HTTP {(int)response.StatusCode} {response.ReasonPhrase}");

            await using var network = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            await using var file = File.Create(tmp);
            _lastFile = rel;

            var buffer = new byte[81920];
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                var read = await network.ReadAsync(buffer, ct).ConfigureAwait(false);
                if (read == 0)
                    break;
                await file.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                Interlocked.Add(ref _bytesDone, read);
                counted += read;
                ReportProgress(totalBytes, totalFiles);
            }
        }
        catch
        {
            Interlocked.Add(ref _bytesDone, -counted);
            DeleteQuietly(tmp);
            throw;
        }
    }

    private void ReportProgress(long totalBytes, int totalFiles)
    {
        var done = Interlocked.Read(ref _bytesDone);
        // Integer percentage of the manifest total; 512 of 2048 bytes gives 25, and a zero total
        // shows 100.
        var percent = totalBytes > 0 ? (int)(done * 100 / totalBytes) : 100;
        AnsiConsole.Progress(percent, BuildDetail(totalFiles));
    }

    private string BuildDetail(int totalFiles)
    {
        var elapsed = _stopwatch.Elapsed;
        // The rate appears only after a quarter second, which avoids huge figures from tiny
        // intervals; 1,000,000 bytes after 2 s gives 500000 bytes per second, formatted by
        // ByteFormat.
        var rate = elapsed.TotalSeconds >= 0.25
            ? ByteFormat.Format((long)(Interlocked.Read(ref _bytesDone) / elapsed.TotalSeconds)) + "/s"
            : "—";
        return $"{Volatile.Read(ref _filesDone)}/{totalFiles} | {rate} | {_lastFile ?? string.Empty}";
    }

    private string BuildFileUrl(string relUnixPath)
        => _serverUrl + "/files/" + string.Join('/', relUnixPath.Split('/').Select(Uri.EscapeDataString));

    private static string Describe(Exception ex) =>
        ex is TaskCanceledException ? "timeout" : (ex.Message.Length > 80 ? ex.Message[..80] + "…" : ex.Message);

    private static void DeleteQuietly(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
            // намеренно пусто: оставшийся .tmp не критичен
        }
    }

    public void Dispose() => _semaphore.Dispose();
}
