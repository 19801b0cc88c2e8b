using System.IO;

namespace Virtue.Launcher;

/// <summary>Machine-wide, <em>static</em> launcher configuration: the canonical site origin, the launcher's own
/// auto-update manifest, the API host, the root of each title's remote data, and the local games and data
/// folders.</summary>
public static class LauncherConfig
{
    /// <summary>The canonical site origin.</summary>
    public const string SiteUrl = "https://first-game.example/";

    /// <summary>The default launcher auto-update manifest URL. <c>VIRTUE_LAUNCHER_MANIFEST_URL</c> overrides.</summary>
    public const string DefaultLauncherManifestUrl = "https://studio-home.example/launcher-manifest.json";

    /// <summary>The root the per-title data documents live under, as
    /// <c>&lt;TitlesRoot&gt;/&lt;title-id&gt;/client-manifest.json</c> and <c>&lt;TitlesRoot&gt;/&lt;title-id&gt;/launcher-content.json</c>.
    /// The launcher tries this primary host first and falls back to <see cref="FallbackTitlesRoot"/>.
    /// <c>VIRTUE_TITLES_ROOT</c> overrides the primary; a title's own
    /// <c>VIRTUE_MANIFEST_URL_&lt;ID&gt;</c>/<c>VIRTUE_CONTENT_URL_&lt;ID&gt;</c> (<see cref="GameTitle"/>) take
    /// precedence over any root for that one title.</summary>
    public const string DefaultTitlesRoot = "https://titles-worker.example/titles/";

    /// <summary>The built-in fallback copy of the same per-title tree, on the same host as the default launcher
    /// manifest.</summary>
    public const string FallbackTitlesRoot = "https://studio-home.example/titles/";

    /// <summary>The default identity API host.</summary>
    public const string DefaultApiUrl = "https://api.first-game.example";

    /// <summary>The identity API host: <c>VIRTUE_API_URL</c> if set, else <see cref="DefaultApiUrl"/>.</summary>
    public static string ApiUrl => Env("VIRTUE_API_URL") ?? DefaultApiUrl;

    /// <summary>The launcher's own auto-update manifest URL: <c>VIRTUE_LAUNCHER_MANIFEST_URL</c> if set, else
    /// <see cref="DefaultLauncherManifestUrl"/>.</summary>
    public static string LauncherManifestUrl => Env("VIRTUE_LAUNCHER_MANIFEST_URL") ?? DefaultLauncherManifestUrl;

    /// <summary>Root URL for unified per-title manifest + content documents (<c>client-manifest.json</c> and
    /// <c>launcher-content.json</c> live under <c>&lt;TitlesRoot&gt;/&lt;title-id&gt;/</c>): <c>VIRTUE_TITLES_ROOT</c>
    /// if set, else <see cref="DefaultTitlesRoot"/>; normalised to end with <c>/</c>.</summary>
    public static string TitlesRoot
    {
        // Read on every access, so an environment change during the run takes effect on the next
        // call.
        get
        {
            string root = Env("VIRTUE_TITLES_ROOT") ?? DefaultTitlesRoot;
            return root.EndsWith('/') ? root : root + "/";
        }
    }

    /// <summary>The fallback root for the per-title trees: <see cref="FallbackTitlesRoot"/>, or null when
    /// <c>VIRTUE_TITLES_ROOT</c> overrides the primary, so an explicit setup doesn't silently fall back to the
    /// production host.</summary>
    public static string? TitlesFallbackRoot
    {
        get
        {
            // Any explicit primary root disables the fallback, even one that equals the default.
            if (Env("VIRTUE_TITLES_ROOT") != null) return null;
            return FallbackTitlesRoot;
        }
    }

    /// <summary>The root of the launcher's own data (<c>%LOCALAPPDATA%\VIRTUE</c> unless
    /// <c>VIRTUE_LAUNCHER_DATA</c> overrides).</summary>
    public static string DataRoot =>
        Env("VIRTUE_LAUNCHER_DATA")
        ?? Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
            "VIRTUE");

    /// <summary>The root games install under by default (each game in its own
    /// <see cref="GameTitle.InstallFolderName"/>): <c>VIRTUE_GAMES_ROOT</c> if set, else <c>VirtueGames</c> at the
    /// Windows drive root, or <c>Games</c> under <see cref="DataRoot"/> when that isn't writable.</summary>
    public static string GamesRoot => Env("VIRTUE_GAMES_ROOT") ?? WritableGamesRoot.Value;

    /// <summary>The legacy Virtue Sekai data root: <c>VIRTUE_LEGACY_SEKAI_DATA</c> if set, else
    /// <c>%LOCALAPPDATA%\VirtueSekai</c>.</summary>
    public static string LegacySekaiDataRoot =>
        Env("VIRTUE_LEGACY_SEKAI_DATA")
        ?? Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
            "VirtueSekai");

    /// <summary>
    /// Lazy so the drive probe runs at most once per process, and only if GamesRoot is used without
    /// VIRTUE_GAMES_ROOT.
    /// </summary>
    private static readonly System.Lazy<string> WritableGamesRoot = new(() =>
    {
        // The drive holding the Windows folder, e.g. "C:\"; the literal is used only when no root
        // can be taken from it.
        string? driveRoot = Path.GetPathRoot(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows));
        string candidate = Path.Combine(
            (driveRoot is { Length: > 0 } ? driveRoot : @"C:\"),
            "VirtueGames");
        try
        {
            Directory.CreateDirectory(candidate);
            // CreateDirectory can succeed on an existing read-only folder, so an actual file write
            // is what proves the folder is writable.
            string probe = Path.Combine(candidate, ".virtue-write-test");
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return candidate;
        }
        catch (System.Exception ex) when (ex is IOException or System.UnauthorizedAccessException or System.NotSupportedException)
        {
            // The drive root isn't writable: use a games folder under the user-writable data root instead.
            return Path.Combine(DataRoot, "Games");
        }
    });

    /// <summary>An environment override, or null when unset or empty.</summary>
    internal static string? Env(string name)
    {
        // Treating an empty value as unset lets a variable be cleared by setting it empty instead
        // of removing it.
        string? value = System.Environment.GetEnvironmentVariable(name);
        return value is { Length: > 0 } ? value : null;
    }
}
