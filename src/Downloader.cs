using System.Buffers;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

namespace Virtue.Launcher;

/// <summary>
/// The one copy path for every byte the launcher places. Large files move as byte
/// ranges over several streams, each written at its offset and verified as the
/// contiguous prefix lands on disk; smaller ones move as one stream that resumes
/// with a range when its connection breaks. A stream that falls far below the
/// fastest rate the transfer has measured is reopened, a bounded number of times.
/// </summary>
internal static class Downloader
{
    // Files at least this large move as byte ranges over several streams, in
    // ranges no smaller than MinChunkBytes.
    internal const long SplitBytes = 64 * 1024 * 1024;
    internal const long MinChunkBytes = 16 * 1024 * 1024;
    // Transient failures resume from the last committed byte, inside this budget.
    internal const int ResumeAttempts = 5;
    // A stream that has fallen SlowFactor times below the fastest window so far in
    // the same transfer is reopened, at most MaxSlowReopens times per range.
    internal const int SlowFactor = 8;
    internal const int MaxSlowReopens = 3;

    /// <summary>
    /// Asks for HTTP/2 and accepts a lower version when the host offers no more; requests can share
    /// a connection.
    /// </summary>
    internal static readonly HttpClient Multiplexed = Create(HttpVersion.Version20);
    /// <summary>
    /// Each HTTP/1.1 request in flight holds its own connection, up to MaxConnectionsPerServer.
    /// </summary>
    internal static readonly HttpClient Streams = Create(HttpVersion.Version11);

    private static HttpClient Create(Version version)
    {
        HttpClient http = new(new SocketsHttpHandler
        {
            AutomaticDecompression = DecompressionMethods.None,
            ConnectTimeout = TimeSpan.FromSeconds(20),
            PooledConnectionLifetime = TimeSpan.FromMinutes(10),
            PooledConnectionIdleTimeout = TimeSpan.FromSeconds(90),
            MaxConnectionsPerServer = 64,
            EnableMultipleHttp2Connections = true,
            KeepAlivePingDelay = TimeSpan.FromSeconds(15),
            KeepAlivePingTimeout = TimeSpan.FromSeconds(15),
            KeepAlivePingPolicy = HttpKeepAlivePingPolicy.WithActiveRequests,
            MaxAutomaticRedirections = 5
        });

        http.Timeout = TimeSpan.FromMinutes(30);
        http.DefaultRequestVersion = version;
        http.DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower;

        return http;
    }

    // A request or a body that neither answers nor ends for this long is treated
    // as a dropped connection; the range then resumes from its last committed byte.
    internal static TimeSpan StallTimeout { get; set; } = TimeSpan.FromSeconds(30);

    // How long a stream's rate is measured before it is compared with the floor.
    internal static TimeSpan SlowWindow { get; set; } = TimeSpan.FromSeconds(5);

    // A stream is only reopened below this rate, and only while more than
    // SlowMinRemainingBytes of its range remain.
    internal static double SlowFloorBytesPerSecond { get; set; } = 2.0 * 1024 * 1024;
    internal static long SlowMinRemainingBytes { get; set; } = 4L * 1024 * 1024;

    /// <summary>
    /// Streams a file into <paramref name="destination"/> and returns its SHA-256:
    /// in byte ranges over several streams when it is large enough, otherwise one
    /// stream that resumes with ranges when its connection breaks.
    /// </summary>
    internal static async Task<string> FetchAsync(
        HttpClient http,
        Uri uri,
        string destination,
        long size,
        int streams,
        DownloadEvents events,
        CancellationToken cancellation,
        long splitBytes = SplitBytes,
        long minChunkBytes = MinChunkBytes,
        DownloadPace? pace = null)
    {
        // One pace per transfer, shared by all its ranges, so Best is the fastest window across
        // every stream.
        pace ??= new DownloadPace();
        // Preallocated to its full size, so the parts that finish first are written
        // at their offsets.
        using SafeFileHandle file = File.OpenHandle(destination, FileMode.Create, FileAccess.ReadWrite,
            FileShare.Read, FileOptions.Asynchronous, size);

        // With streams above one and size above minChunkBytes, a piece is always smaller than the
        // file, so the split always yields at least two pieces.
        return streams > 1 && size >= splitBytes && size > minChunkBytes
            ? await SegmentedAsync(http, uri, file, size, streams, minChunkBytes, events, pace, cancellation).ConfigureAwait(false)
            : await SingleAsync(http, uri, file, size, events, pace, null, cancellation).ConfigureAwait(false);
    }

    /// <summary>
    /// One stream; opened, when given, is a response already received for the whole file and
    /// replaces the first request.
    /// </summary>
    private static async Task<string> SingleAsync(
        HttpClient http,
        Uri uri,
        SafeFileHandle file,
        long size,
        DownloadEvents events,
        DownloadPace pace,
        HttpResponseMessage? opened,
        CancellationToken cancellation)
    {
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        byte[] buffer = ArrayPool<byte>.Shared.Rent(BufferFor(size));

        try
        {
            long copied = 0;
            int reopens = 0;
            SlowGuard guard = new(pace, size);
            // attempt grows only on the transient path below; slow reopens skip it, and any other
            // failure leaves through the catch filters.
            for (int attempt = 0; ;)
            {
                // A response handed in is used on the first pass only; later passes send their own
                // request.
                HttpResponseMessage? response = opened;
                opened = null;

                try
                {
                    // A resume asks from copied to the end of the file, with no upper bound.
                    response ??= await SendAsync(
                        http,
                        uri,
                        copied > 0 ? copied : null,
                        null,
                        cancellation).ConfigureAwait(false);

                    using (response)
                    {
                        response.EnsureSuccessStatusCode();

                        // A host that ignores a byte range answers with OK and the
                        // whole file; the bytes already counted are given back and
                        // the hash starts over before the file is rewritten.
                        if (copied > 0 && response.StatusCode != HttpStatusCode.PartialContent)
                        {
                            events.Bytes(-copied);
                            copied = 0;
                            _ = hash.GetHashAndReset();
                        }
                        else if (copied > 0)
                        {
                            ContentRangeHeaderValue? range = response.Content.Headers.ContentRange;
                            // A resume starting anywhere but copied would put bytes at the wrong
                            // offset and in the wrong place in the hash.
                            if (range is null || range.From != copied)
                            {
                                throw new InvalidOperationException("The download resumed from the wrong place.");
                            }
                        }

                        // Checked only on a full answer that states a length; a body without one
                        // is bounded by CopyAsync's limit instead.
                        if (copied == 0 && response.StatusCode == HttpStatusCode.OK &&
                            response.Content.Headers.ContentLength is long contentLength &&
                            contentLength != size)
                        {
                            throw new InvalidOperationException("The download size differs from its catalog.");
                        }

                        // Each response starts a fresh guard, whose first window is never judged.
                        guard.Begin(copied);

                        await CopyAsync(
                            response,
                            file,
                            copied,
                            size,
                            hash,
                            buffer,
                            events,
                            position =>
                            {
                                // Recorded before the slow check, so a reopen resumes from here.
                                copied = position;
                                // After MaxSlowReopens reopens the stream continues at whatever
                                // rate it gets.
                                if (reopens < MaxSlowReopens && guard.Crawling(position, out double rate))
                                {
                                    events.Reopened?.Invoke(position, rate, pace.Best);
                                    throw new SlowRangeException();
                                }
                            },
                            cancellation).ConfigureAwait(false);

                        guard.End(copied);
                    }

                    // The expected value is the catalog size and only that.
                    if (copied == size)
                    {
                        return Hex(hash);
                    }

                    throw new IOException("The download ended before its published size.");
                }

                // A slow stream is reopened at once, without backoff and without
                // spending a resume attempt.
                catch (SlowRangeException) when (!cancellation.IsCancellationRequested)
                {
                    // continue skips the delay and the attempt count below.
                    reopens++;
                    continue;
                }
                catch (Exception exception) when (UpdateService.IsTransient(exception) && attempt < ResumeAttempts &&
                    !cancellation.IsCancellationRequested)
                {
                    // The next range request resumes from the byte the file is at.
                }

                // Reached only through the transient catch.
                events.Dropped(copied);
                await Task.Delay(Backoff(attempt), cancellation).ConfigureAwait(false);
                attempt++;
            }
        }
        finally
        {
            opened?.Dispose();
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    private static async Task<string> SegmentedAsync(
        HttpClient http,
        Uri uri,
        SafeFileHandle file,
        long size,
        int streams,
        long minChunkBytes,
        DownloadEvents events,
        DownloadPace pace,
        CancellationToken cancellation)
    {
        // Two pieces per stream: a stream that finishes early is given the next
        // piece instead of standing by.
        long chunk = Math.Max(minChunkBytes, (size + streams * 2L - 1) / (streams * 2L));
        // The last piece is shorter when size is not a multiple of chunk; LengthOf trims it.
        int count = (int)((size + chunk - 1) / chunk);

        long PositionOf(int index) => index * chunk;
        long LengthOf(int index) => Math.Min(chunk, size - PositionOf(index));

        // Piece 0 is requested before any worker starts, which shows whether the host honours
        // ranges.
        HttpResponseMessage? first = await SendAsync(http, uri, 0, LengthOf(0) - 1, cancellation).ConfigureAwait(false);

        // A host that ignores byte ranges answers the first one with the whole file:
        // take the answer as the single stream it is.
        if (first.StatusCode == HttpStatusCode.OK)
        {
            return await SingleAsync(http, uri, file, size, events, pace, first, cancellation).ConfigureAwait(false);
        }

        long[] written = new long[count];

        // Signalled by the workers whenever they have written more, so the verifier
        // can hash the contiguous prefix that has landed on disk.
        using SemaphoreSlim progressed = new(0);

        // Cancelling stops every worker and the verifier at their next buffer.
        using CancellationTokenSource stop = CancellationTokenSource.CreateLinkedTokenSource(cancellation);

        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        void Abort()
        {
            // The failure continuations run on their own and may find stop already disposed once
            // this method has returned.
            try { stop.Cancel(); } catch (ObjectDisposedException) { }
        }

        async Task FetchAsync(int index, CancellationToken token)
        {
            long start = PositionOf(index);
            long end = start + LengthOf(index) - 1;
            byte[] buffer = ArrayPool<byte>.Shared.Rent(BufferFor(LengthOf(index)));
            int reopens = 0;

            try
            {
                // A worker that drops resumes from the byte it had reached, inside
                // the budget (see ResumeAttempts).
                for (int attempt = 0; ;)
                {
                    // The slot counts bytes done within this piece, so a retry starts right after
                    // them.
                    long offset = start + Volatile.Read(ref written[index]);
                    // Only worker 0 uses the response already fetched, and only on its first pass;
                    // the exchange leaves null behind, so a retry sends its own request.
                    HttpResponseMessage? response = index == 0 ? Interlocked.Exchange(ref first, null) : null;

                    try
                    {
                        response ??= await SendAsync(http, uri, offset, end, token).ConfigureAwait(false);

                        using (response)
                        {
                            response.EnsureSuccessStatusCode();

                            ContentRangeHeaderValue? range = response.Content.Headers.ContentRange;
                            // Bytes are written at their offset unchecked, so anything but 206 for
                            // exactly this range of a file this size is refused before any write.
                            if (response.StatusCode != HttpStatusCode.PartialContent ||
                                range is null || range.From != offset || range.To != end ||
                                (range.Length is not null && range.Length != size))
                            {
                                throw new InvalidOperationException("The download host answered a byte range with something else.");
                            }

                            // The limit is the end of this piece, so remaining bytes are measured
                            // within it.
                            SlowGuard guard = new(pace, end + 1);
                            guard.Begin(offset);
                            await CopyAsync(
                                response,
                                file,
                                offset,
                                end + 1,
                                null,
                                buffer,
                                events,
                                position =>
                                {
                                    // Each worker writes only its own slot; the
                                    // verifier only reads them.
                                    Volatile.Write(ref written[index], position - start);
                                    // Released only while no signal is pending, so the count stays
                                    // small however many buffers land; the verifier also wakes
                                    // every 100 ms on its own.
                                    if (progressed.CurrentCount == 0)
                                    {
                                        progressed.Release();
                                    }

                                    if (reopens < MaxSlowReopens && guard.Crawling(position, out double rate))
                                    {
                                        events.Reopened?.Invoke(position, rate, pace.Best);
                                        throw new SlowRangeException();
                                    }
                                },
                                token).ConfigureAwait(false);
                            guard.End(start + Volatile.Read(ref written[index]));
                        }

                        // Done only when the slot reaches the piece's full length.
                        if (Volatile.Read(ref written[index]) == LengthOf(index))
                        {
                            return;
                        }

                        // The connection ended without an error and without the bytes.
                        throw new IOException("Part of the download ended early.");
                    }

                    // A slow worker resumes from the last byte written, at once and
                    // without spending a resume attempt.
                    catch (SlowRangeException) when (!token.IsCancellationRequested)
                    {
                        reopens++;
                        continue;
                    }
                    catch (Exception exception) when (UpdateService.IsTransient(exception) && attempt < ResumeAttempts && !token.IsCancellationRequested)
                    {
                    }

                    events.Dropped(start + Volatile.Read(ref written[index]));
                    await Task.Delay(Backoff(attempt), token).ConfigureAwait(false);
                    attempt++;
                }
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(buffer);
            }
        }

        // Hashes the contiguous prefix of what has landed on disk: a slot is only
        // progress once every slot before it is complete.
        async Task VerifyAsync(CancellationToken token)
        {
            byte[] buffer = ArrayPool<byte>.Shared.Rent(1024 * 1024);

            try
            {
                long hashed = 0;
                int complete = 0;

                while (hashed < size)
                {
                    while (complete < count && Volatile.Read(ref written[complete]) == LengthOf(complete))
                    {
                        complete++;
                    }

                    // Every slot before complete is whole, so the prefix ends inside that slot.
                    // Example: chunk 25 MiB, slots 0 and 1 full, slot 2 at 3 MiB gives 53 MiB.
                    long contiguous = complete >= count ? size : PositionOf(complete) + Volatile.Read(ref written[complete]);

                    if (contiguous <= hashed)
                    {
                        // Wakes on a signal or after 100 ms; the result is not needed since the
                        // loop rechecks the slots.
                        await progressed.WaitAsync(100, token).ConfigureAwait(false);
                        continue;
                    }

                    while (hashed < contiguous)
                    {
                        int ask = (int)Math.Min(buffer.Length, contiguous - hashed);
                        // The hash is taken from the file in offset order because pieces finish
                        // out of order; a read of zero bytes here means the file holds less than
                        // the workers reported.
                        int got = await RandomAccess.ReadAsync(file, buffer.AsMemory(0, ask), hashed, token).ConfigureAwait(false);

                        if (got <= 0)
                        {
                            throw new IOException("The download could not be read back to verify it.");
                        }

                        hash.AppendData(buffer, 0, got);
                        hashed += got;
                    }
                }
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(buffer);
            }
        }

        Task fetching = UpdateService.ForEachBoundedAsync(
            Enumerable.Range(0, count).ToArray(),
            streams,
            FetchAsync,
            stop.Token);

        Task hashing = VerifyAsync(stop.Token);

        // Either side failing stops the other.
        _ = fetching.ContinueWith(_ => Abort(), CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion, TaskScheduler.Default);
        _ = hashing.ContinueWith(_ => Abort(), CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion, TaskScheduler.Default);

        try
        {
            await Task.WhenAll(fetching, hashing).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // A caller that asked to cancel leaves with its cancellation; anything
            // else is the first real failure rather than the cancellation the abort
            // set off.
            cancellation.ThrowIfCancellationRequested();
            // Cancellations set off by the abort are passed over in favour of the failure that
            // caused it.
            Exception? cause = new[] { fetching, hashing }
                .Where(task => task.IsFaulted)
                .Select(task => task.Exception!.InnerException!)
                .FirstOrDefault(error => error is not OperationCanceledException);

            if (cause is not null)
            {
                // Rethrown with its original stack trace.
                ExceptionDispatchInfo.Throw(cause);
            }

            // Every failure was a cancellation the caller did not ask for.
            throw;
        }
        finally
        {
            // The first response, if no worker took it.
            Interlocked.Exchange(ref first, null)?.Dispose();
        }

        // Reached only after the verifier hashed all size bytes in order.
        return Hex(hash);
    }

    /// <summary>
    /// Copies the response body to the file at its offset and hashes it. The read
    /// happens under the timeout and the write does not: a write still in progress
    /// must not be interrupted into a short file.
    /// </summary>
    private static async Task<long> CopyAsync(
        HttpResponseMessage response,
        SafeFileHandle file,
        long position,
        long limit,
        IncrementalHash? hash,
        byte[] buffer,
        DownloadEvents events,
        Action<long> written,
        CancellationToken cancellation)
    {
        await using Stream body = await response.Content.ReadAsStreamAsync(cancellation).ConfigureAwait(false);
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);

        while (true)
        {
            // Rearmed before every read, so the timeout bounds one read, not the whole body.
            deadline.CancelAfter(StallTimeout);

            int count;
            try
            {
                count = await body.ReadAsync(buffer, deadline.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
            {
                // Only the stall becomes an IOException; the caller's own cancellation leaves as
                // cancellation.
                throw new IOException("The download stalled.");
            }

            if (count == 0)
            {
                return position;
            }

            // Bytes past the end of the range are neither written nor hashed.
            if (position + count > limit)
            {
                throw new InvalidOperationException("The download exceeded its published size.");
            }

            await RandomAccess.WriteAsync(file, buffer.AsMemory(0, count), position, cancellation).ConfigureAwait(false);
            hash?.AppendData(buffer, 0, count);
            position += count;
            events.Bytes(count);
            // The callback runs after the write, so when it throws SlowRangeException the bytes
            // written still count and the reopened request starts after them.
            written?.Invoke(position);
        }
    }

    private static async Task<HttpResponseMessage> SendAsync(
        HttpClient http,
        Uri uri,
        long? from,
        long? to,
        CancellationToken cancellation)
    {
        HttpRequestMessage request = new(HttpMethod.Get, uri);
        if (from is not null)
        {
            request.Headers.Range = new RangeHeaderValue(from, to);
        }

        // Sending and the response headers are under the timeout; the body is
        // bounded per read in CopyAsync.
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        deadline.CancelAfter(StallTimeout);

        try
        {
            return await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            throw new IOException("The download host did not answer.");
        }
    }

    private static int BufferFor(long size) =>
        (int)Math.Clamp(size, 16 * 1024, 1024 * 1024);

    private static TimeSpan Backoff(int attempt) =>
        // Fifteen seconds at most of waiting between attempts.
        TimeSpan.FromSeconds(Math.Min(15, 2 << attempt));

    private static string Hex(IncrementalHash hash) =>
        Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();

    // Raised inside a copy loop to put its range back, with no underlying failure.
    private sealed class SlowRangeException : IOException
    {
        public SlowRangeException() : base("A part of the download was too slow.")
        {
        }
    }

    /// <summary>
    /// Measures one response's rate in SlowWindow windows and feeds each rate into the shared pace.
    /// </summary>
    private sealed class SlowGuard
    {
        private readonly DownloadPace _pace;
        private readonly long _limit;
        private long _opened, _windowStart, _from, _windowFrom;
        private bool _measured;

        public SlowGuard(DownloadPace pace, long limit)
        {
            _pace = pace;
            _limit = limit;
        }

        public void Begin(long position)
        {
            _opened = _windowStart = Stopwatch.GetTimestamp();
            _from = _windowFrom = position;
            _measured = false;
        }

        /// <summary>
        /// Whether the window just finished, other than the first, ran below the
        /// floor and far below the best rate seen, with enough of the range left.
        /// </summary>
        public bool Crawling(long position, out double rate)
        {
            rate = 0;
            long now = Stopwatch.GetTimestamp();
            if (Stopwatch.GetElapsedTime(_windowStart, now).TotalMilliseconds < SlowWindow.TotalMilliseconds)
            {
                return false;
            }

            // Example: 10 MiB in 5000 ms is 10 × 1,048,576 × 1000 / 5000 = 2,097,152 bytes a
            // second, exactly the default floor, which does not count as below it.
            rate = (position - _windowFrom) * 1000.0 / Stopwatch.GetElapsedTime(_windowStart, now).TotalMilliseconds;
            _windowStart = now;
            _windowFrom = position;
            _pace.Saw(rate);

            // The first window after Begin feeds the pace but is never judged, so a connection's
            // start does not count against it.
            bool second = _measured;
            _measured = true;
            // Example with defaults: with a best of 20 MiB/s, a 1.5 MiB/s window is under the 2
            // MiB/s floor and 12 MiB/s is under 20, so the stream reopens if more than 4 MiB
            // remain. A 3 MiB/s window never reopens, however fast the best.
            return second && rate < SlowFloorBytesPerSecond && rate * SlowFactor < _pace.Best
                && _limit - position > SlowMinRemainingBytes;
        }

        /// <summary>Records the rate of the finished response.</summary>
        public void End(long position)
        {
            double elapsed = Stopwatch.GetElapsedTime(_opened).TotalMilliseconds;
            // A response that moved under 64 KiB adds no rate.
            if (elapsed > 0 && position - _from >= 64 * 1024)
            {
                _pace.Saw((position - _from) * 1000.0 / elapsed);
            }
        }
    }
}
