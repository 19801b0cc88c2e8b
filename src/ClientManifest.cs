using System;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Virtue.Launcher;

/// <summary>One client release as a catalog describes it.</summary>
public sealed record ClientManifest
{
    [JsonPropertyName("version")] public string Version { get; init; } = "";

    /// <summary>The archive the catalog names; empty when it names none.</summary>
    [JsonPropertyName("url")] public string Url { get; init; } = "";
    /// <summary>
    /// A hex digest of the archive; empty when the catalog gives none.
    /// </summary>
    [JsonPropertyName("sha256")] public string Sha256 { get; init; } = "";
    [JsonPropertyName("sizeBytes")] public long SizeBytes { get; init; }

    [JsonPropertyName("executable")] public string Executable { get; init; } = "";
    [JsonPropertyName("title")] public string? Title { get; init; }
    [JsonPropertyName("filesBaseUrl")] public string? FilesBaseUrl { get; init; }
    /// <summary>
    /// Never serialized; it records where the manifest was loaded from.
    /// </summary>
    [JsonIgnore] public Uri? Source { get; init; }
}
