using System;
using System.IO;

namespace Virtue.Launcher;

/// <summary>
/// How much room the downloaded game will need, and how to notice it is not going to find it.
/// </summary>
/// <remarks>
/// Checking the room first lets an install stop before it has written half a client, and say why.
/// </remarks>
internal static class DiskSpace
{
    /// <summary>Room kept free beyond what an install needs.</summary>
    internal const long Headroom =
        512 * 1024 * 1024;

    /// <summary>How much room is free for new files, or <b>null</b> when the drive cannot be asked.</summary>
    /// <remarks>
    /// Free space for <i>this account</i>, which is the number that decides whether a write
    /// fails. Null rather than zero when the drive cannot be asked — a network share, a substed
    /// path — because a wrong refusal is worse than no check at all: reporting "0 B free" here
    /// would stop an install that would have worked.
    /// </remarks>
    internal static long? Available(string path)
    {
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            // A path with no root, such as a bare relative path on an odd drive, gives null and
            // the check is skipped.
            return string.IsNullOrEmpty(root) ? null : new DriveInfo(root).AvailableFreeSpace;
        }
        catch (Exception e) when (e is IOException or ArgumentException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// A sentence saying the install will not fit there, or <b>null</b> when it will.
    /// </summary>
    internal static string? Shortfall(string path, long needed, long? available)
    {
        // An unknown amount of free space always passes; otherwise the requirement is needed plus
        // 512 MiB headroom, e.g. 4 GiB needs 4.5 GiB free.
        if (available is not { } free || free >= needed + Headroom) return null;

        // The trailing backslash is trimmed so a root like C:\ reads as "C:" in the sentence.
        var root = Path.GetPathRoot(Path.GetFullPath(path))?.TrimEnd('\\') ?? path;
        return $"Not enough space on {root}: this needs {Gigabytes(needed + Headroom)} free and {Gigabytes(free)} is available. " +
               "Free some space, or choose another drive with Change…";
    }

    /// <summary>
    /// Checks freespace for writing <paramref name="needed"/> bytes, else
    /// throws with a player-facing message.
    /// </summary>
    /// <param name="needed">Extra space required on top of the configured free-space headroom.</param>
    internal static void Ensure(string path, long needed)
    {
        var message = Shortfall(path, needed, Available(path));
        if (message is not null) throw new InsufficientSpaceException(message);
    }

    /// <remarks>One decimal, always.</remarks>
    private static string Gigabytes(long bytes) => $"{bytes / 1024.0 / 1024 / 1024:F1} GB";
}

/// <summary>
/// A download or install that failed because the drive has no room for it, saying how much.
/// </summary>
/// <remarks>
/// An <see cref="IOException"/>, so <see cref="TitleController.IsExpectedUpdateError"/> treats it
/// as routine and the player sees this message rather than a stack trace.
/// </remarks>
public sealed class InsufficientSpaceException(string message) : IOException(message);
