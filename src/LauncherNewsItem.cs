using System.Text.Json.Serialization;

namespace Virtue.Launcher;

/// <summary>
/// A launcher-panel news or support feed item. Data only.
/// </summary>
public sealed record LauncherNewsItem
{
    [JsonPropertyName("title")] public string Title { get; init; } = "";
    [JsonPropertyName("date")] public string Date { get; init; } = "";
    [JsonPropertyName("summary")] public string Summary { get; init; } = "";
    /// <summary>
    /// Items without a "url" fall back to the site origin, so a link target is always present.
    /// </summary>
    [JsonPropertyName("url")] public string Url { get; init; } = LauncherConfig.SiteUrl;
}
