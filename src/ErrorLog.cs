using System.IO;

namespace Virtue.Launcher;

/// <summary>
/// The one place the launcher writes an error, to <c>launcher-errors.log</c> under the launcher's
/// data folder. One lock covers every writer.
/// </summary>
internal static partial class ErrorLog
{
    /// <summary>
    /// 512 * 1024 = 524,288 bytes.
    /// </summary>
    private const long MaxBytes = 512 * 1024;
    private static readonly object Gate = new();

    /// <summary>
    /// Computed on every read, so the path always follows DataRoot.
    /// </summary>
    internal static string Path => System.IO.Path.Combine(LauncherConfig.DataRoot, "launcher-errors.log");

    /// <summary>Append an error, with stack and at every nested level. Null when the log could not be written.</summary>
    internal static string? Write(Exception error) => Append(error.ToString());

    /// <summary>Append a plain line. Null when the log could not be written.</summary>
    internal static string? Note(string message) => Append(message);

    /// <summary>
    /// Appends one timestamped entry under the lock, starting the log afresh once it has grown past
    /// <see cref="MaxBytes"/>. Null when the log could not be written.
    /// </summary>
    private static string? Append(string text)
    {
        lock (Gate)
        {
            try
            {
                string path = Path;
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
                var file = new FileInfo(path);
                string entry = $"[{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}] {text}{Environment.NewLine}";
                if (file.Exists && file.Length > MaxBytes) File.WriteAllText(path, entry);
                else File.AppendAllText(path, entry);
                return path;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException)
            {
                return null;
            }
        }
    }
}
