namespace Virtue.Launcher;

/// <summary>What a download reports as it runs.</summary>
/// <param name="Bytes">how many bytes came in</param>
/// <param name="Dropped">reported when a connection was dropped</param>
/// <param name="Reopened">optional report of a reopened connection with a byte offset and
/// two measured values; <c>null</c> when nobody listens</param>
internal sealed record DownloadEvents(
    Action<long> Bytes,
    Action<long> Dropped,
    Action<long, double, double>? Reopened = null)
{
    /// <summary>Discards everything — for a caller that doesn't report progress.</summary>
    public static DownloadEvents None { get; } = new(_ => { }, _ => { });
}
