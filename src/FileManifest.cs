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

/// <summary>One file of the install: its path under the install root (with <c>/</c>), SHA-256 and size, and the
/// cheaper forms it may be fetched in.</summary>
public sealed record FileEntry(
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("patch")] PatchEntry? Patch = null,
    [property: JsonPropertyName("delta")] DeltaEntry? Delta = null,
    [property: JsonPropertyName("wire")] WireEntry? Wire = null);

/// <summary>A chunk patch from the installed file whose hash is <c>fromSha256</c>.</summary>
public sealed record PatchEntry(
    [property: JsonPropertyName("algo")] string Algo,
    [property: JsonPropertyName("fromSha256")] string FromSha256,
    [property: JsonPropertyName("chunks")] IReadOnlyList<PatchChunk> Chunks);

/// <summary>One stored chunk of a patch: its compressed size and hash, and the size it expands to.</summary>
public sealed record PatchChunk(
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("outSize")] long OutSize);

/// <summary>A copy-delta from the installed file whose hash is <c>fromSha256</c>.</summary>
public sealed record DeltaEntry(
    [property: JsonPropertyName("algo")] string Algo,
    [property: JsonPropertyName("fromSha256")] string FromSha256,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("sha256")] string Sha256);

/// <summary>The whole file compressed for the wire.</summary>
public sealed record WireEntry(
    [property: JsonPropertyName("algo")] string Algo,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("sha256")] string Sha256);
