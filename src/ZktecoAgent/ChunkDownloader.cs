using System.Globalization;
using System.IO;
using System.Net;

namespace ZktecoAgent;

/// <summary>
/// Parallel, resumable chunked downloader for the update package: N ranged GETs fill ranges of
/// one temp file simultaneously (~Nx throughput even with CDN per-connection caps), and each
/// completed chunk is recorded in a .parts sidecar so an interrupted download resumes across
/// runs (version-guarded by the caller). No SHA256 — distribution trust = HTTPS.
/// </summary>
public static class ChunkDownloader
{
    private const long Chunk = 1L << 20; // 1 MiB

    private static readonly HttpClient Http = new(new HttpClientHandler
    {
        AllowAutoRedirect = true,
        MaxConnectionsPerServer = 16,
    })
    {
        Timeout = Timeout.InfiniteTimeSpan, // per-request Timeout would cap a slow legit fetch
    };

    /// <summary>
    /// Download <paramref name="url"/> to <paramref name="file"/> with <paramref name="connections"/>
    /// parallel ranged GETs, skipping chunks already recorded in the .parts sidecar.
    /// </summary>
    public static async Task DownloadAsync(string url, string file,
        Action<long, long>? progress, int connections = 8, CancellationToken ct = default)
    {
        long total = await GetTotalAsync(url, ct);
        // Rounds up to whole 1 MiB chunks: a 2,500,000-byte file gives (2,500,000 + 1,048,575) /
        // 1,048,576 = 3 chunks, the last one 402,848 bytes.
        int chunkCount = Math.Max(1, (int)((total + Chunk - 1) / Chunk));

        var done = new bool[chunkCount];
        var partsFile = file + ".parts";
        if (File.Exists(partsFile))
        {
            // .parts record format, one completed chunk per line:
            // <hex-chunk-index>:<hex-chunk-byte-count>, e.g. "3:100000".
            foreach (var line in await File.ReadAllLinesAsync(partsFile, ct))
            {
                var parts = line.Split(':');
                // A record counts only if its length equals the length this chunk has for the
                // current total, so malformed lines and lines from a file of another size are
                // ignored and that chunk is fetched again. For the 2,500,000-byte example, chunk 2
                // must read "2:625A0".
                if (parts.Length == 2
                    && int.TryParse(parts[0], NumberStyles.HexNumber, null, out var idx)
                    && idx >= 0 && idx < chunkCount
                    && long.TryParse(parts[1], NumberStyles.HexNumber, null, out var len)
                    && len == Math.Min(Chunk, total - idx * Chunk))
                    done[idx] = true;
            }
        }

        // This stream is disposed before the writer below opens, because both use FileShare.None
        // and the second open would otherwise fail.
        using (var create = new FileStream(file, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
        {
            // The length is changed only when it differs, so bytes of finished chunks survive. A
            // new file is sized up front so that any worker can write at any offset.
            if (create.Length != total) create.SetLength(total); // resume-safe
        }

        var queue = new Queue<int>(Enumerable.Range(0, chunkCount).Where(i => !done[i]));
        var gate = new object();
        using var fs = new FileStream(file, FileMode.Open, FileAccess.Write, FileShare.None);
        // Progress starts from bytes already on disk, so a resumed run does not report from zero.
        long have = Enumerable.Range(0, chunkCount).Where(i => done[i]).Sum(i => Math.Min(Chunk, total - i * Chunk));

        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Tracks when data was last received by ANY worker. A wedged CDN edge or a
        // middlebox silently dropping mid-body packets can block a worker's read
        // forever, so the stall check below is based on data flow rather than on a
        // fixed overall deadline: a slow WHOLE file on a slow link never trips it,
        // it only fires when data flow genuinely stops for minutes.
        var lastData = DateTime.UtcNow;

        async Task Worker()
        {
            const int maxChunkAttempts = 5;
            while (true)
            {
                stop.Token.ThrowIfCancellationRequested();
                int i;
                // Queue<T> is not thread-safe, so it is read under the lock. Each chunk index goes
                // to exactly one worker.
                lock (gate) { if (queue.Count == 0) return; i = queue.Dequeue(); }
                long start = i * Chunk, len = Math.Min(Chunk, total - start);

                // Full-transaction retry: bounded retries with backoff, and a persistent
                // failure surfaces as a real error instead of an indefinite silent stall.
                for (int attempt = 1; ; attempt++)
                {
                    int off = 0;
                    try
                    {
                        using var req = new HttpRequestMessage(HttpMethod.Get, url);
                        // The range end is inclusive. Chunk 1 asks for bytes 1048576-2097151.
                        req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(start, start + len - 1);
                        req.Headers.UserAgent.ParseAdd("ralbeVikAgentUpdater");
                        using var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, stop.Token);
                        // A 200 reply carries the whole body from offset 0, and writing that at
                        // this chunk's offset would corrupt the file.
                        if (resp.StatusCode != HttpStatusCode.PartialContent)
                            throw new HttpRequestException($"range request on non-resumable server (HTTP {(int)resp.StatusCode})");
                        using var rs = await resp.Content.ReadAsStreamAsync(stop.Token);
                        var buf = new byte[256 << 10];
                        int n;
                        // Each read is capped at the bytes still owed, so extra data from the
                        // server never spills into the next chunk.
                        while (off < len && (n = await rs.ReadAsync(new Memory<byte>(buf, 0, (int)Math.Min(buf.Length, len - off)), stop.Token)) > 0)
                        {
                            // All workers share one stream, so position it at this chunk's
                            // offset under the lock for every write.
                            lock (gate) { fs.Position = start + off; fs.Write(buf, 0, n); }
                            lastData = DateTime.UtcNow;
                            off += n;
                            lock (gate) { have += n; }
                        }
                        if (off == len)
                        {
                            // The record is written only after every byte of the chunk is in the
                            // file. The lock keeps lines from concurrent workers from
                            // interleaving.
                            lock (gate) { File.AppendAllText(partsFile, $"{i:X}:{len:X}{Environment.NewLine}"); }
                            break; // chunk complete
                        }
                        throw new EndOfStreamException($"short read at chunk {i}: {off}/{len}");
                    }
                    catch (OperationCanceledException) when (stop.IsCancellationRequested)
                    {
                        throw; // cancelled by the caller or the stall check — don't retry or swallow
                    }
                    catch (Exception ex)
                    {
                        // The retry reads the chunk from its start, so this attempt's bytes leave progress.
                        lock (gate) { have -= off; }
                        // Five attempts, with waits of 300, 600, 900 and 1200 ms between them.
                        if (attempt >= maxChunkAttempts)
                            throw new HttpRequestException(
                                $"Chunk {i} failed after {attempt} attempts: {ex.Message}", ex);
                        await Task.Delay(TimeSpan.FromMilliseconds(300 * attempt));
                    }
                }
            }
        }

        var workers = Enumerable.Range(0, Math.Max(1, connections)).Select(_ => Task.Run(Worker)).ToArray();
        var all = Task.WhenAll(workers);
        // Polls every 500 ms for progress and stalls until every worker has ended.
        while (await Task.WhenAny(all, Task.Delay(TimeSpan.FromMilliseconds(500))) != all)
        {
            long current;
            lock (gate) { current = have; }
            progress?.Invoke(current, total);
            // Fires when no worker has received a byte for 120 seconds.
            if ((DateTime.UtcNow - lastData).TotalSeconds > 120)
                stop.Cancel();
            // A chunk that gave up fails the whole download — stop the other workers.
            foreach (var worker in workers)
                if (worker.IsFaulted) stop.Cancel();
        }
        // Rethrows a worker failure. The sidecar is then kept, so the next run resumes.
        await all;
        progress?.Invoke(have, total);

        // Reached only after every chunk has completed.
        if (File.Exists(partsFile)) File.Delete(partsFile); // complete — clear sidecar
    }

    /// <summary>Learn the total length from a one-byte range request. A server that does not
    /// answer 206 with a total length cannot be resumed. Never ask for a suffix range: some CDNs
    /// ignore it and return 200 full body.</summary>
    private static async Task<long> GetTotalAsync(string url, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(0, 0);
        req.Headers.UserAgent.ParseAdd("ralbeVikAgentUpdater");
        using var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        if (resp.StatusCode == HttpStatusCode.PartialContent && resp.Content.Headers.ContentRange?.Length is { } len)
            return len;
        throw new HttpRequestException($"The download server does not support resuming (HTTP {(int)resp.StatusCode}).");
    }
}
