using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Virtue.Launcher;

/// <summary>How fast a download is going, and how long is left at that rate.</summary>
internal sealed class TransferRate
{
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly Queue<(TimeSpan At, long Bytes)> _samples = new();
    private TimeSpan? _lastReport;

    /// <summary>
    /// How old a sample may be before it stops counting toward the rate. Long enough to smooth
    /// over a part finishing while another is still climbing, short enough to say what the
    /// connection is doing now rather than what it was doing when the download started.
    /// </summary>
    private static readonly TimeSpan Window = TimeSpan.FromSeconds(5);

    /// <summary>How often the screen is worth updating.</summary>
    private static readonly TimeSpan ReportEvery = TimeSpan.FromMilliseconds(100);

    /// <summary>Record how much has been read, and say whether the screen should be told.</summary>
    public bool Sample(long bytesSoFar, bool force = false)
    {
        var now = _clock.Elapsed;
        _samples.Enqueue((now, bytesSoFar));
        while (_samples.Count > 2 && now - _samples.Peek().At > Window) _samples.Dequeue();

        // Forced reports bypass the 100 ms throttle so the final file count is always shown.
        if (!force && _lastReport is { } last && now - last < ReportEvery) return false;

        _lastReport = now;
        return true;
    }

    /// <summary>How fast bytes are arriving, once there is at least a second of history to say.</summary>
    public double? BytesPerSecond
    {
        get
        {
            if (_samples.Count < 2) return null;
            var (oldest, oldestBytes) = _samples.Peek();
            var (newest, newestBytes) = _samples.Last();
            var seconds = (newest - oldest).TotalSeconds;
            // Under a second of history the rate swings too widely to show; Max(0, …) keeps a
            // shrinking byte count from giving a negative speed.
            return seconds < 1 ? null : Math.Max(0, newestBytes - oldestBytes) / seconds;
        }
    }

    /// <summary>The trailing "12.4 MB/s · 3 min left", or "" while there is nothing to say.</summary>
    public string Describe(long done, long total) => Describe(BytesPerSecond, done, total);

    internal static string Describe(double? bytesPerSecond, long done, long total)
    {
        if (bytesPerSecond is not { } rate || rate <= 0) return "";

        var text = " · " + FormatRate(rate);
        // Time left is only given while bytes remain; at or past the total only the rate is shown.
        if (total > done) text += " · " + FormatTimeLeft((total - done) / rate);
        return text;
    }

    /// <remarks>
    /// One decimal below ten, because 2.3 → 2.4 is the screen answering the question being
    /// asked; above that the tenth is noise and the digits left are more useful than they
    /// would be otherwise.
    /// </remarks>
    internal static string FormatRate(double bytesPerSecond)
    {
        var mebibytesPerSecond = bytesPerSecond / 1024 / 1024;
        return mebibytesPerSecond >= 10 ? $"{mebibytesPerSecond:F0} MB/s"
            : mebibytesPerSecond >= 1 ? $"{mebibytesPerSecond:F1} MB/s"
            : $"{bytesPerSecond / 1024:F0} KB/s";
    }

    /// <remarks>
    /// Rounds the minutes left <i>up</i>, so the screen never says "0 min" while there is a file
    /// still to finish. Sixty rounded-up minutes carry into the hour.
    /// </remarks>
    internal static string FormatTimeLeft(double seconds)
    {
        if (seconds < 60) return "under a minute left";
        if (seconds <= 3540) return $"{Math.Ceiling(seconds / 60):F0} min left";

        var hours = Math.Floor(seconds / 3600);
        // e.g. 7170 s gives 1 h and ceil(3570/60) = 60 min, which carries to "2 h left".
        var minutes = Math.Ceiling((seconds - hours * 3600) / 60);
        if (minutes >= 60) { hours++; minutes = 0; }

        return minutes == 0 ? $"{hours:F0} h left" : $"{hours:F0} h {minutes:F0} min left";
    }
}

/// <summary>The size and the count of what has landed, gathered as it lands.</summary>
/// <remarks>
/// The bytes are counted as they are written rather than as whole files finish, so the bar
/// moves while a large file is still coming.
/// </remarks>
internal sealed class DeltaProgress(long totalBytes, int fileCount, IProgress<UpdateProgress> progress)
{
    private readonly object _gate = new();
    private readonly IProgress<UpdateProgress> _progress = progress;
    private readonly TransferRate _rate = new();
    private long _bytes;
    private int _files;
    private long _totalBytes = totalBytes;

    /// <summary>Bytes landed so far across the whole download.</summary>
    public long Bytes { get { lock (_gate) return _bytes; } }

    /// <summary>Files fully landed so far — for the screen and the tests.</summary>
    public int Files { get { lock (_gate) return _files; } }

    /// <remarks>
    /// A negative amount takes back bytes no longer expected; the total never drops below zero.
    /// </remarks>
    public void AddTotal(long extra)
    {
        if (extra == 0) return;
        lock (_gate)
        {
            // Clamped at zero so a take-back larger than the total cannot make the fraction
            // negative or divide by a negative number.
            _totalBytes = Math.Max(0, _totalBytes + extra);
            Report(force: false);
        }
    }

    /// <summary>Record bytes that have been written to disk, and say so.</summary>
    public void Add(long bytes)
    {
        lock (_gate)
        {
            _bytes += bytes;
            Report(force: false);
        }
    }

    /// <summary>One whole file is down; this is what the screen counts to.</summary>
    public void FileDone()
    {
        lock (_gate)
        {
            _files++;
            // The last file forces a report, so the screen always ends on the full count however
            // recent the previous update was.
            Report(force: _files == fileCount);
        }
    }

    /// <summary>
    /// A part's connection broke, and another is being made where it stopped. Named so the screen
    /// says what is going on rather than let the bar stall with nothing to attribute it to.
    /// </summary>
    public void Dropped(string path, long at)
    {
        lock (_gate)
            _progress.Report(new(UpdateStage.Downloading, $"Connection dropped in {path} at {UpdateService.Megabytes(at)}; resuming", Fraction));
    }

    /// <summary>Abandon a connection too slow to be worth waiting out, and reconnect where it would have gone next.</summary>
    public void Reopened(string path, long at, double rate, double best)
    {
        // Logged outside the lock; only the progress report needs the counters to stay consistent.
        ErrorLog.Note(UpdateService.SlowPartNote(path, at, rate, best));
        lock (_gate)
            _progress.Report(new(UpdateStage.Downloading, $"Part of {path} was slow; reconnecting at {UpdateService.Megabytes(at)}", Fraction));
    }

    private double Fraction => Math.Clamp(
        _totalBytes > 0 ? (double)_bytes / _totalBytes : fileCount > 0 ? (double)_files / fileCount : 1, 0, 1);

    /// <remarks>
    /// Reports at most once every tenth of a second unless forced.
    /// </remarks>
    private void Report(bool force)
    {
        if (!_rate.Sample(_bytes, force)) return;

        _progress.Report(new(UpdateStage.Downloading, _totalBytes > 0
                ? $"Downloading {UpdateService.Megabytes(_bytes)} of {UpdateService.Megabytes(_totalBytes)}{_rate.Describe(_bytes, _totalBytes)} ({_files} of {fileCount} files)"
                : $"{_files} of {fileCount} files",
            Fraction));
    }
}
