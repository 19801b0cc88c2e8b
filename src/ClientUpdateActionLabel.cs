namespace Virtue.Launcher;

/// <summary>
/// Single source of truth for the main client action-button label:
///   - up to date    → "Play"
///   - needs update  → "Install" (fresh install) or "Update" (re-install)
/// </summary>
public static class ClientUpdateActionLabel
{
    /// <summary>
    /// hasInstall is only consulted when updateRequired is true; an up-to-date client always shows
    /// "Play".
    /// </summary>
    public static string For(bool updateRequired, bool hasInstall) =>
        updateRequired ? (hasInstall ? "Update" : "Install") : "Play";
}
