using System.Net.Http;
using System.Net.Http.Headers;

namespace Virtue.Launcher;

/// <summary>Reads a small published document (a manifest or a feed) fresh from its host.</summary>
internal static class ManifestRequest
{
    /// <summary>GETs <paramref name="uri"/> past any cache and returns its text; a non-success status throws.</summary>
    internal static async Task<string> ReadAsync(HttpClient http, Uri uri, CancellationToken cancellation)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
        using HttpResponseMessage response = await http.SendAsync(request, cancellation).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync(cancellation).ConfigureAwait(false);
    }
}
