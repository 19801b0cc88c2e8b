using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Virtue.Launcher;

/// <summary>
/// <em>Static</em> data about a game title: how it's found locally (executable, install folder, process names),
/// what its installed content is recognised by (content schema ids), where the launcher may look for it on the web
/// (manifest / content URLs, site, news, support and world-status URLs), its images and its accent colour.
/// </summary>
public sealed record GameTitle
{
    /// <summary>
    /// Lowercase letter first, then 1–31 of lowercase letters, digits or hyphens, so ids are 2–32
    /// characters; "a" alone fails.
    /// </summary>
    private static readonly Regex IdPattern = new(@"^[a-z][a-z0-9-]{1,31}$", RegexOptions.CultureInvariant);

    /// <summary>Stable lowercase id (<c>^[a-z][a-z0-9-]{1,31}$</c>): <c>virtue-sekai</c>, <c>wrong-alley</c>, …</summary>
    public required string Id { get; init; }

    /// <summary>Display name: "Virtue Sekai", "Wrong Alley", "Dark Contrition".</summary>
    public required string Name { get; init; }

    /// <summary>One-line tagline.</summary>
    public required string Tagline { get; init; }

    /// <summary>Game executable file name — "VirtueSekai.exe", "WrongAlley.exe", "DarkContrition.exe".</summary>
    public required string Executable { get; init; }

    /// <summary>Default install folder name under the games root ("VirtueSekai" / "WrongAlley" /
    /// "DarkContrition").</summary>
    public required string InstallFolderName { get; init; }

    /// <summary>Process names (without the .exe) to watch for "game is running" — e.g. <c>VirtueSekai</c> and
    /// <c>start_protected_game</c>.</summary>
    public required IReadOnlyList<string> ProcessNames { get; init; }

    /// <summary>Whether playing requires an account.</summary>
    public required AccountMode Account { get; init; }

    /// <summary>Optional world-status endpoint; null when the title has none.</summary>
    public string? WorldStatusUrl { get; init; }

    /// <summary>The game's own site.</summary>
    public required string SiteUrl { get; init; }

    /// <summary>Optional news feed URL.</summary>
    public string? NewsUrl { get; init; }

    /// <summary>Optional support URL.</summary>
    public string? SupportUrl { get; init; }

    /// <summary>Launcher-content schema ids this title's installed content is recognised by — e.g. Virtue Sekai
    /// accepts both <c>virtue.launcher-content/v1</c> and <c>virtue-sekai.launcher-content/v1</c>; Dark
    /// Contrition only the first.</summary>
    public required IReadOnlyList<string> ContentSchemas { get; init; }

    /// <summary>Accent colour hex — "#D1A64E"; "#E0913A"; "#C23A2E".</summary>
    public required string Accent { get; init; }

    /// <summary>Banner image as a <c>pack://</c> URI.</summary>
    public required string Banner { get; init; }

    /// <summary>Gallery images bundled with the launcher for this title.</summary>
    public required IReadOnlyList<LauncherGalleryImage> BundledGallery { get; init; }

    /// <summary>Title-specific legacy data root (Virtue Sekai's <see cref="LauncherConfig.LegacySekaiDataRoot"/>);
    /// null → no legacy root.</summary>
    public Func<string>? LegacyDataRoot { get; init; }

    /// <summary>Environment-variable key for this title's overrides: the id upper-cased, hyphens → underscores
    /// ("VIRTUE_SEKAI", "WRONG_ALLEY").</summary>
    public string EnvKey => Id.ToUpperInvariant().Replace('-', '_');

    /// <summary>Effective unified manifest URL: <c>VIRTUE_MANIFEST_URL_&lt;EnvKey&gt;</c> if set, else
    /// <see cref="LauncherConfig.TitlesRoot"/> + <c>&lt;id&gt;/client-manifest.json</c>.</summary>
    public string ManifestUrl =>
        LauncherConfig.Env($"VIRTUE_MANIFEST_URL_{EnvKey}") ?? LauncherConfig.TitlesRoot + Id + "/client-manifest.json";

    /// <summary>Effective content URL: <c>VIRTUE_CONTENT_URL_&lt;EnvKey&gt;</c> if set, else under the titles
    /// root: <c>&lt;id&gt;/launcher-content.json</c>.</summary>
    public string ContentUrl =>
        LauncherConfig.Env($"VIRTUE_CONTENT_URL_{EnvKey}") ?? LauncherConfig.TitlesRoot + Id + "/launcher-content.json";

    /// <summary>Fallback manifest URL: the same document under <see cref="LauncherConfig.TitlesFallbackRoot"/>.
    /// Null when there's no fallback to try (an explicit <c>VIRTUE_MANIFEST_URL_&lt;EnvKey&gt;</c>, or an explicit
    /// <c>VIRTUE_TITLES_ROOT</c>).</summary>
    public string? FallbackManifestUrl =>
        LauncherConfig.Env($"VIRTUE_MANIFEST_URL_{EnvKey}") == null && LauncherConfig.TitlesFallbackRoot is { } root
            ? root + Id + "/client-manifest.json"
            : null;

    /// <summary>Fallback content URL, mirroring <see cref="FallbackManifestUrl"/>.</summary>
    public string? FallbackContentUrl =>
        LauncherConfig.Env($"VIRTUE_CONTENT_URL_{EnvKey}") == null && LauncherConfig.TitlesFallbackRoot is { } root
            ? root + Id + "/launcher-content.json"
            : null;

    /// <summary>Default fresh-install root: <c>VIRTUE_INSTALL_ROOT_&lt;EnvKey&gt;</c> if set, else
    /// <see cref="LauncherConfig.GamesRoot"/>\&lt;InstallFolderName&gt;.</summary>
    public string DefaultInstallRoot =>
        LauncherConfig.Env($"VIRTUE_INSTALL_ROOT_{EnvKey}")
        ?? Path.Combine(LauncherConfig.GamesRoot, InstallFolderName);

    /// <summary>AppData copy root for a modified/local client:
    /// <c>&lt;DataRoot&gt;\&lt;title-id&gt;\client</c>.</summary>
    public string AppDataInstallRoot => Path.Combine(LauncherConfig.DataRoot, Id, "client");

    /// <summary>Whether <paramref name="id"/> matches the id pattern (<c>^[a-z][a-z0-9-]{1,31}$</c>).</summary>
    public static bool IsValidId(string id) => id != null && IdPattern.IsMatch(id);
}

/// <summary>Whether playing a title needs a VIRTUE account.</summary>
public enum AccountMode { Required, Optional }

/// <summary>The games the launcher knows about.</summary>
public static class GameTitles
{
    /// <summary>
    /// These ids are baked into the URL paths, environment keys and AppData folders derived from
    /// them; changing one moves all of those.
    /// </summary>
    public const string VirtueSekaiId = "virtue-sekai";
    public const string WrongAlleyId = "wrong-alley";
    public const string DarkContritionId = "dark-contrition";

    /// <summary>The title id an install is taken for when it names none.</summary>
    public const string LegacyImplicitTitle = VirtueSekaiId;

    /// <summary>The three bundled titles.</summary>
    public static GameTitle VirtueSekai { get; } = new()
    {
        Id = VirtueSekaiId,
        Name = "Virtue Sekai",
        Tagline = "Angels fell. Will you rise?",
        Executable = "VirtueSekai.exe",
        InstallFolderName = "VirtueSekai",
        ProcessNames = ["VirtueSekai", "start_protected_game"],
        Account = AccountMode.Required,
        WorldStatusUrl = "https://api.first-game.example/v1/meta",
        SiteUrl = "https://first-game.example/",
        NewsUrl = "https://first-game.example/news",
        SupportUrl = "https://first-game.example/support",
        ContentSchemas = ["virtue.launcher-content/v1", "virtue-sekai.launcher-content/v1"],
        Accent = "#D1A64E",
        Banner = "pack://application:,,,/virtue-launcher;component/Assets/sekai-banner.jpg",
        BundledGallery =
        [
            new LauncherGalleryImage { Title = "The plaza", Image = "pack://application:,,,/virtue-launcher;component/Assets/sekai-1.jpg", Url = "https://first-game.example/" },
            new LauncherGalleryImage { Title = "The cathedral", Image = "pack://application:,,,/virtue-launcher;component/Assets/sekai-2.jpg", Url = "https://first-game.example/" },
        ],
        LegacyDataRoot = () => LauncherConfig.LegacySekaiDataRoot,
    };

    /// <summary>
    /// No world-status, news or support URL, so those stay null.
    /// </summary>
    public static GameTitle WrongAlley { get; } = new()
    {
        Id = WrongAlleyId,
        Name = "Wrong Alley",
        Tagline = "Loot the fog. Trust no one. Make it out alive.",
        Executable = "WrongAlley.exe",
        InstallFolderName = "WrongAlley",
        ProcessNames = ["WrongAlley"],
        Account = AccountMode.Required,
        SiteUrl = "https://second-game.example/",
        ContentSchemas = ["virtue.launcher-content/v1"],
        Accent = "#E0913A",
        Banner = "pack://application:,,,/virtue-launcher;component/Assets/alley-banner.jpg",
        BundledGallery =
        [
            new LauncherGalleryImage { Title = "Downtown", Image = "pack://application:,,,/virtue-launcher;component/Assets/alley-1.jpg", Url = "https://second-game.example/" },
            new LauncherGalleryImage { Title = "Shopfronts", Image = "pack://application:,,,/virtue-launcher;component/Assets/alley-2.jpg", Url = "https://second-game.example/" },
        ],
    };

    /// <summary>
    /// The only bundled title that can be played without an account.
    /// </summary>
    public static GameTitle DarkContrition { get; } = new()
    {
        Id = DarkContritionId,
        Name = "Dark Contrition",
        Tagline = "Faith is ash. Redemption is earned.",
        Executable = "DarkContrition.exe",
        InstallFolderName = "DarkContrition",
        ProcessNames = ["DarkContrition"],
        Account = AccountMode.Optional,
        SiteUrl = "https://third-game.example/",
        ContentSchemas = ["virtue.launcher-content/v1"],
        Accent = "#C23A2E",
        Banner = "pack://application:,,,/virtue-launcher;component/Assets/contrition-banner.jpg",
        BundledGallery =
        [
            new LauncherGalleryImage { Title = "Murkmire", Image = "pack://application:,,,/virtue-launcher;component/Assets/contrition-1.jpg", Url = "https://third-game.example/" },
            new LauncherGalleryImage { Title = "Frostpine Pass", Image = "pack://application:,,,/virtue-launcher;component/Assets/contrition-2.jpg", Url = "https://third-game.example/" },
        ],
    };

    /// <summary>All bundled titles, in catalog order.</summary>
    public static IReadOnlyList<GameTitle> All { get; } = [VirtueSekai, WrongAlley, DarkContrition];

    /// <summary>The bundled title with this id, or null for an unknown one.</summary>
    public static GameTitle? Find(string id) => All.FirstOrDefault(title => title.Id == id);
}
