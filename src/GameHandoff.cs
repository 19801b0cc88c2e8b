using System.IO;

namespace Virtue.Launcher;

/// <summary>
/// The hand-off between an install and the launcher. It reads the switches a game's <c>play</c> shortcut passes, and
/// it records and reads which installed <c>launcher.exe</c> hosts an install, through the path file below.
/// </summary>
public static class GameHandoff
{
    /// <summary>The file in an install root (<c>launcher-path.txt</c>) that holds the full path to the hosting
    /// <c>launcher.exe</c>.</summary>
    public const string PathFileName = "launcher-path.txt";

    /// <summary>The command-line switch that asks the launcher to update and then play.</summary>
    public const string UpdateAndPlayArgument = "--update-and-play";

    /// <summary>Whether <paramref name="args"/> contain <see cref="UpdateAndPlayArgument"/>.</summary>
    public static bool RequestsUpdateAndPlay(string[] args)
    {
        // A null array counts as no switch rather than throwing.
        if (args == null) return false;
        foreach (string arg in args)
        {
            // Ordinal and case-sensitive, so "--Update-And-Play" is not recognised.
            if (string.Equals(arg, UpdateAndPlayArgument, System.StringComparison.Ordinal)) return true;
        }
        return false;
    }

    /// <summary>The <c>--title &lt;id&gt;</c> argument: which game a <c>play</c> shortcut means, in both forms:
    /// <c>--title id</c> and <c>--title=id</c>.</summary>
    public const string TitleArgument = "--title";

    /// <summary>The title the command line names (<c>--title</c>), null for an unknown id or no arguments, or
    /// Virtue Sekai when the arguments don't name a title.</summary>
    public static GameTitle? RequestedTitle(string[] args)
    {
        if (args == null) return null;
        for (int i = 0; i < args.Length; i++)
        {
            string arg = args[i];
            string? value = null;
            // A bare "--title" as the last argument has no value and is skipped, so the loop falls
            // through to the default title.
            if (string.Equals(arg, TitleArgument, System.StringComparison.Ordinal) && i + 1 < args.Length)
            {
                value = args[i + 1];
            }
            else if (arg.StartsWith($"{TitleArgument}=", System.StringComparison.Ordinal))
            {
                // Slices after "--title=": "--title=wrong-alley" yields "wrong-alley"; "--title="
                // yields an empty id, which Find rejects with null.
                value = arg[(TitleArgument.Length + 1)..];
            }
            // The first title switch wins, even when its id is unknown; later switches are never
            // looked at.
            if (value != null) return GameTitles.Find(value);
        }
        // No title switch at all means the legacy default game, not null.
        return GameTitles.Find(GameTitles.VirtueSekaiId);
    }

    /// <summary>Records which <c>launcher.exe</c> is hosting this install (<c>&lt;install&gt;\launcher-path.txt</c>).
    /// Best effort: false when either path is missing / blank, the launcher file doesn't exist, or the file can't be
    /// written.</summary>
    public static bool TryRecordLauncherPath(string installRoot, string launcherPath)
    {
        // Checked before GetFullPath, which would throw on an empty string.
        if (string.IsNullOrWhiteSpace(installRoot) || string.IsNullOrWhiteSpace(launcherPath)) return false;
        try
        {
            // Resolves a relative path against the current directory, so the file holds an
            // absolute path readable from any working directory.
            string fullLauncher = Path.GetFullPath(launcherPath);
            // Never records a launcher that isn't there, so a later read can't pick up a dangling
            // path.
            if (!File.Exists(fullLauncher)) return false;
            // Creates the install root if needed so the write below can't fail on a missing
            // folder.
            Directory.CreateDirectory(installRoot);
            File.WriteAllText(Path.Combine(installRoot, PathFileName), fullLauncher);
            return true;
        }
        catch (System.Exception ex) when (ex is IOException or System.UnauthorizedAccessException or System.ArgumentException)
        {
            return false;
        }
    }

    /// <summary>The recorded launcher path, or null if it isn't there, can't be read, or points at a file that's no
    /// longer there. Trimmed.</summary>
    public static string? ReadLauncherPath(string installRoot)
    {
        try
        {
            // A null or invalid installRoot throws ArgumentException here and ends up as null
            // below.
            string markerPath = Path.Combine(installRoot, PathFileName);
            if (!File.Exists(markerPath)) return null;
            // Trim drops a trailing newline or spaces left by hand editing.
            string recorded = File.ReadAllText(markerPath).Trim();
            // A moved or deleted launcher reads as null, the same as no record.
            return recorded.Length > 0 && File.Exists(recorded) ? recorded : null;
        }
        catch (System.Exception ex) when (ex is IOException or System.UnauthorizedAccessException or System.ArgumentException)
        {
            return null;
        }
    }
}
