using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Virtue.Launcher;

/// <summary>One gallery picture: a caption, the image's address and where a click leads.</summary>
public sealed record LauncherGalleryImage
{
    [JsonPropertyName("title")] public string Title { get; init; } = "";
    [JsonPropertyName("image")] public string Image { get; init; } = "";
    [JsonPropertyName("url")] public string Url { get; init; } = "";
}

/// <summary>A forum thread the home page links to.</summary>
public sealed record LauncherForumPost
{
    [JsonPropertyName("title")] public string Title { get; init; } = "";
    [JsonPropertyName("url")] public string Url { get; init; } = "";
}

/// <summary>What a title's home page shows. A null gallery means the bundled images.</summary>
public sealed record LauncherFeed(
    IReadOnlyList<LauncherNewsItem> News,
    IReadOnlyList<LauncherForumPost> ForumPosts,
    IReadOnlyList<LauncherGalleryImage>? Gallery);

/// <summary>Reads a title's <c>launcher-content.json</c>. It never throws: whatever goes wrong gives <see cref="Empty"/>.</summary>
public static class LauncherContentService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>No news, no forum posts, and the bundled gallery.</summary>
    public static LauncherFeed Empty { get; } = new([], [], null);

    /// <summary>The feed from <see cref="GameTitle.ContentUrl"/>, else from <see cref="GameTitle.FallbackContentUrl"/>;
    /// <see cref="Empty"/> when neither gives a document in one of the title's <see cref="GameTitle.ContentSchemas"/>.</summary>
    public static async Task<LauncherFeed> LoadAsync(GameTitle title, CancellationToken cancellation)
    {
        foreach (string? url in new[] { title.ContentUrl, title.FallbackContentUrl })
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)) continue;
            try
            {
                string text = await ManifestRequest.ReadAsync(Http, uri, cancellation).ConfigureAwait(false);
                ContentDocument? document = JsonSerializer.Deserialize<ContentDocument>(text);
                if (document?.Schema is not { } schema || !title.ContentSchemas.Contains(schema)) return Empty;
                return new LauncherFeed(document.News ?? [], document.ForumPosts ?? [], document.Gallery);
            }
            catch (Exception e) when (e is HttpRequestException or JsonException or OperationCanceledException or NotSupportedException)
            {
                // The next address is tried; after the last, the feed is empty.
            }
        }
        return Empty;
    }

    private sealed class ContentDocument
    {
        [JsonPropertyName("schema")] public string? Schema { get; init; }
        [JsonPropertyName("news")] public List<LauncherNewsItem>? News { get; init; }
        [JsonPropertyName("forumPosts")] public List<LauncherForumPost>? ForumPosts { get; init; }
        [JsonPropertyName("gallery")] public List<LauncherGalleryImage>? Gallery { get; init; }
    }
}
