using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Virtue.Launcher;

/// <summary>What the launcher remembers across starts. Immutable: a change makes a new copy to save.</summary>
public sealed record LauncherSettingsData
{
    [JsonPropertyName("autoUpdate")] public bool AutoUpdate { get; init; } = true;
    [JsonPropertyName("selectedTitle")] public string? SelectedTitle { get; init; }

    /// <summary>The install root the player chose, by title id.</summary>
    [JsonPropertyName("installRoots")]
    public IReadOnlyDictionary<string, string> InstallRoots { get; init; } = new Dictionary<string, string>();

    public LauncherSettingsData WithInstallRoot(string titleId, string root) =>
        this with { InstallRoots = new Dictionary<string, string>(InstallRoots) { [titleId] = root } };
}

/// <summary>Loads and saves <c>launcher-settings.json</c> under the data root, and decides where each title lives.</summary>
public static class LauncherSettings
{
    private static string FilePath => Path.Combine(LauncherConfig.DataRoot, "launcher-settings.json");

    /// <summary>The saved settings; the defaults when there are none or they can't be read.</summary>
    public static LauncherSettingsData Load()
    {
        try
        {
            return JsonSerializer.Deserialize<LauncherSettingsData>(File.ReadAllText(FilePath)) ?? new();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return new();
        }
    }

    /// <summary>Saves the settings; false when they could not be written.</summary>
    public static bool TrySave(LauncherSettingsData settings)
    {
        try
        {
            Directory.CreateDirectory(LauncherConfig.DataRoot);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(settings));
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>The chosen root, else the first of the default, AppData and legacy roots that holds an install,
    /// else the default root.</summary>
    public static string ResolveInstallRoot(LauncherSettingsData settings, GameTitle title)
    {
        if (settings.InstallRoots.TryGetValue(title.Id, out string? chosen) && !string.IsNullOrWhiteSpace(chosen))
            return chosen;
        string?[] candidates =
        [
            title.DefaultInstallRoot,
            title.AppDataInstallRoot,
            title.LegacyDataRoot is { } legacy ? Path.Combine(legacy(), "client") : null,
        ];
        return candidates.FirstOrDefault(root => root is not null && HoldsInstall(root, title)) ?? title.DefaultInstallRoot;
    }

    /// <summary>The folder itself when it is the title's own folder or holds its install, else the title's folder
    /// inside it.</summary>
    public static string ResolveInstallRootFromSelection(string folder, GameTitle title) =>
        string.Equals(Path.GetFileName(Path.TrimEndingDirectorySeparator(folder)), title.InstallFolderName, StringComparison.OrdinalIgnoreCase)
            || HoldsInstall(folder, title)
            ? folder
            : Path.Combine(folder, title.InstallFolderName);

    /// <summary>Refuses another title's install root and a folder that can't be created or written, with a sentence
    /// for the status line.</summary>
    public static bool TryValidateInstallRoot(string root, GameTitle title, LauncherSettingsData settings, out string? problem)
    {
        string full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        GameTitle? owner = GameTitles.All.FirstOrDefault(other => other.Id != title.Id && string.Equals(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(ResolveInstallRoot(settings, other))), full, StringComparison.OrdinalIgnoreCase));
        if (owner is not null)
        {
            problem = $"That folder is where {owner.Name} is installed. Choose another folder for {title.Name}.";
            return false;
        }
        try
        {
            Directory.CreateDirectory(full);
            string probe = Path.Combine(full, ".virtue-write-test");
            File.WriteAllText(probe, "");
            File.Delete(probe);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            problem = $"The launcher can't write to {full}. Choose a folder you can write to.";
            return false;
        }
        problem = null;
        return true;
    }

    private static bool HoldsInstall(string root, GameTitle title) => new UpdateService(title, root).HasInstall;
}
