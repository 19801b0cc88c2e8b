using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Virtue.Launcher;

/// <summary>
/// Full per-version file manifest. Each file entry describes one file of the install
/// (path, SHA-256 and size).
///
/// archiveSha256 is the SHA-256 of the whole download archive. It is null when absent;
/// the archive-level check is skipped in that case.
/// </summary>
public sealed record FileManifest(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("files")] IReadOnlyList<FileEntry> Files,
    [property: JsonPropertyName("archiveSha256")] string? ArchiveSha256 = null);
