/*
 * Builds and applies three stored forms that turn one version of a file into another. The first is
 * a chunk patch: fixed 64 MiB chunks, each zstd-compressed with the old chunk at the same offset
 * as its dictionary. The second is a whole-file copy-delta: a single zstd stream of copy and
 * literal operations against the old file. The third is a plain whole-file zstd "wire" blob.
 * Create, CreateDelta and CreateWire store each blob under the lowercase hex SHA-256 of its own
 * bytes, reuse a file already there, and return null once the stored size reaches a cap derived
 * from the file's length. Create and CreateDelta then rebuild the target into a temporary file
 * with Apply or ApplyDelta and compare hashes before returning an entry. The delta encoder indexes
 * the old file by content-defined chunks cut with a Gear rolling hash, then walks the new file
 * through WindowReader buffers, trying cheap continuations of the last copy before an index
 * lookup.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace Virtue.Launcher;

/// <summary>
/// A binary patch between two versions of one file. Chunks are fixed at
/// <see cref="ChunkBytes"/>, and every chunk is a zstd frame compressed with the
/// OLD chunk at the same offset as its dictionary, with long-distance matching on.
///
/// BYTE-EXACTNESS: the reconstruction is verified against the target file's own
/// SHA-256 at bake time, and every stored chunk is checked against its published
/// hash before it is used.
///
/// A patch is only kept when it is smaller than the allowed share of the whole
/// file; otherwise no entry is returned and the file is downloaded normally.
/// </summary>
public static class BinaryPatch
{
    /// <summary>
    /// Format tags passed into PatchEntry, DeltaEntry and WireEntry, so a stored entry records
    /// which of the three encodings it holds.
    /// </summary>
    public const string Algo = "zstd-dict-chunk-v1";
    public const string DeltaAlgo = "copy-zstd-v1";
    public const string WireAlgo = "zstd";
    /// <summary>
    /// Create and Apply both step through the old file in pieces of this size to pick each chunk's
    /// dictionary, so both sides must use the same value or the dictionaries no longer line up.
    /// </summary>
    public const int ChunkBytes = 64 * 1024 * 1024;

    // Legacy chunk-patch parameters.
    private const int LegacyLevel = 9;
    private const int LegacyWindowLog = 27;   // 2^27 = 128 MiB window; comfortably above ChunkBytes.
    /// <summary>
    /// Level for the copy-delta operation stream; the encoder's early give-up check compares the
    /// compressed output size against the byte cap.
    /// </summary>
    private const int DeltaZstdLevel = 3;
    private const int WireZstdLevel = 3;
    /// <summary>
    /// The first four bytes of a decompressed delta stream, followed by the 8-byte little-endian
    /// output length; ApplyDelta rejects any stream that does not start this way.
    /// </summary>
    private static readonly byte[] DeltaMagic = "VCD1"u8.ToArray();

    /// <summary>
    /// A copy op is followed by a zigzag varint offset relative to the end of the previous copy,
    /// then an unsigned varint length; a literal op is followed by an unsigned varint length and
    /// that many raw bytes.
    /// </summary>
    private const byte OpCopy = 1;
    private const byte OpLiteral = 2;

    /// <summary>The Gear-hash substitution table used to find content-defined
    /// chunk boundaries. It is built from a fixed seed, so it is always the same.</summary>
    private static readonly ulong[] GearTable = BuildGearTable();

    /// <summary>
    /// Each entry adds the golden-ratio constant to a running state and passes it through an
    /// xor-shift-multiply mixer. Cut points are never written into a delta, so the table only has
    /// to agree between BuildCdcIndex and the scan in EncodeDeltaFile within one run.
    /// </summary>
    private static ulong[] BuildGearTable()
    {
        var table = new ulong[256];
        ulong x = 0x9E3779B97F4A7C15UL; // golden-ratio seed — any fixed seed works, it just has to match
        for (var i = 0; i < 256; i++)
        {
            x += 0x9E3779B97F4A7C15UL;
            ulong z = x;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            table[i] = z ^ (z >> 31);
        }
        return table;
    }

    /// <summary>
    /// Streams the file through SHA-256 and returns lowercase hex; these strings become stored blob
    /// names and are compared case-insensitively elsewhere.
    /// </summary>
    public static string HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    public static string HashBytes(ReadOnlySpan<byte> bytes) =>
        Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>
    /// Builds a patch from an in-place installed copy of the old file into the new
    /// file and stores the compressed chunks under <paramref name="patchDirectory"/>,
    /// keyed by their own hash (so identical chunks across files dedupe).
    /// Returns null when the patch would not pay for itself (see class docs).
    /// </summary>
    public static PatchEntry? Create(
        string oldPath,
        string newPath,
        string patchDirectory,
        double maxRatio = 0.5)
    {
        long newLength = new FileInfo(newPath).Length;
        // An empty target gains nothing from a patch, so no entry is produced.
        if (newLength == 0)
        {
            return null;
        }

        // Recorded in the entry as the base the patch was built against.
        string oldSha256 = HashFile(oldPath);

        using var oldStream = File.OpenRead(oldPath);
        using var newStream = File.OpenRead(newPath);

        var chunks = new List<PatchChunk>();
        var storedPaths = new List<string>();
        long storedTotal = 0;

        try
        {
            // The final chunk is shorter when the length is not a multiple of ChunkBytes; for
            // example, a 150 MiB new file gives chunks of 64, 64 and 22 MiB and three PatchChunk
            // records.
            for (long offset = 0; offset < newLength; offset += ChunkBytes)
            {
                // The cast is safe because the value never exceeds ChunkBytes.
                int newCount = (int)Math.Min(ChunkBytes, newLength - offset);
                byte[] next = ReadExactly(newStream, newCount);

                // The matching old chunk is the dictionary; empty where the new file grew.
                byte[] prev = offset < oldStream.Length
                    ? ReadUpTo(oldStream, (int)Math.Min(ChunkBytes, oldStream.Length - offset))
                    : [];

                // With an empty dictionary this is plain compression, which is what happens past
                // the end of a shorter old file.
                byte[] compressed = CompressChunk(next, prev);
                string hash = HashBytes(compressed);

                // Runs on every pass; it does nothing once the directory exists.
                Directory.CreateDirectory(patchDirectory);
                string storedPath = Path.Combine(patchDirectory, hash);
                // Stored names are content hashes, so an existing file already has these exact
                // bytes and is reused. Only chunks written here are undone; a reused one may
                // belong to a patch already published.
                if (!File.Exists(storedPath))
                {
                    File.WriteAllBytes(storedPath, compressed);
                    storedPaths.Add(storedPath);
                }

                // Records compressed size, blob name and plain size; Apply checks the first two
                // and uses the third as the decompression limit.
                chunks.Add(new PatchChunk(compressed.LongLength, hash, next.LongLength));
                // Reused chunks count too, because every chunk listed in the entry is part of what
                // the patch costs.
                storedTotal += compressed.Length;

                // Checked after every chunk so a losing patch stops early; for example, a 200 MiB
                // file with maxRatio 0.5 is abandoned as soon as the stored chunks reach 100 MiB.
                if (storedTotal >= newLength * maxRatio)
                {
                    // Not worth it. Undo early so this does not leave junk behind.
                    foreach (string path in storedPaths)
                    {
                        File.Delete(path);
                    }
                    return null;
                }
            }
        }
        catch
        {
            // Best-effort removal of the chunks written by this call, then the original exception
            // is rethrown.
            foreach (string path in storedPaths)
            {
                try { File.Delete(path); } catch { }
            }
            throw;
        }

        // Created before verification because Apply takes the entry itself as its input.
        var entry = new PatchEntry(Algo, oldSha256, chunks);

        // Prove the patch reconstructs the target byte-for-byte before it is published.
        // A broken patch must never reach a client.
        string verifyPath = Path.Combine(Path.GetTempPath(), $"vpatch-verify-{Guid.NewGuid():N}");
        try
        {
            // Uses the same directory layout the chunks were just written to, so this exercises
            // the exact blobs the entry names.
            Apply(oldPath, entry, sha => Path.Combine(patchDirectory, sha), verifyPath);
            if (!string.Equals(HashFile(verifyPath), HashFile(newPath), StringComparison.OrdinalIgnoreCase))
            {
                // Only this call's chunks are removed; reused ones are left because other entries
                // may name them.
                foreach (string path in storedPaths)
                {
                    File.Delete(path);
                }
                throw new InvalidOperationException(
                    $"Binary patch for {Path.GetFileName(newPath)} does not reconstruct it.");
            }
        }
        finally
        {
            // The temporary rebuild is always removed, and delete failures are ignored so they
            // cannot hide the real outcome.
            try { File.Delete(verifyPath); } catch { }
        }

        return entry;
    }

    /// <summary>
    /// Reconstructs the new file. <paramref name="assetPath"/> maps a stored chunk's
    /// SHA-256 to where it lives (installed locally, or in the downloaded asset
    /// directory on the client).
    /// </summary>
    public static void Apply(string oldPath, PatchEntry patch, Func<string, string> assetPath, string outputPath)
    {
        // The old file is read strictly in order, one ChunkBytes piece per patch chunk, mirroring
        // how Create chose each dictionary.
        using var oldStream = File.OpenRead(oldPath);
        using var output = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.None);

        foreach (PatchChunk chunk in patch.Chunks)
        {
            // Once the old file is exhausted, later chunks get an empty dictionary, matching what
            // Create used where the new file grew.
            byte[] prev = oldStream.Position < oldStream.Length
                ? ReadUpTo(oldStream, (int)Math.Min(ChunkBytes, oldStream.Length - oldStream.Position))
                : [];

            // The whole compressed chunk is loaded into memory so it can be hashed and
            // decompressed in one call.
            byte[] compressed = File.ReadAllBytes(assetPath(chunk.Sha256));
            // Size and hash are both checked before decompression, so a damaged or substituted
            // blob is never decoded.
            if (compressed.Length != chunk.Size
                || !string.Equals(HashBytes(compressed), chunk.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("A patch chunk does not match its published hash.");
            }

            // OutSize bounds the decompressed length for this chunk.
            byte[] plain = DecompressChunk(compressed, prev, chunk.OutSize);
            // Chunks are appended in entry order, so output offsets line up with the old-file
            // offsets used as dictionaries.
            output.Write(plain, 0, plain.Length);
        }
    }

    /// <summary>
    /// Compresses <paramref name="next"/> with <paramref name="prev"/> as a
    /// dictionary, using a 128 MiB window and long-distance matching.
    /// </summary>
    private static byte[] CompressChunk(byte[] next, byte[] prev)
    {
        // Level 9 with the options below; the same settings serve every chunk.
        using var compressor = new ZstdSharp.Compressor(LegacyLevel);
        // A 2^27-byte window; DecompressChunk caps the decoder at this same log, so frames needing
        // a larger window would be refused.
        compressor.SetParameter(ZstdSharp.Unsafe.ZSTD_cParameter.ZSTD_c_windowLog, LegacyWindowLog);
        compressor.SetParameter(ZstdSharp.Unsafe.ZSTD_cParameter.ZSTD_c_enableLongDistanceMatching, 1);
        // Skipping LoadDictionary for an empty buffer gives ordinary compression for chunks beyond
        // the old file's end.
        if (prev.Length > 0)
        {
            compressor.LoadDictionary(prev);
        }
        // Produces one complete zstd frame for the chunk.
        return compressor.Wrap(next).ToArray();
    }

    private static byte[] DecompressChunk(byte[] frame, byte[] prev, long outSize)
    {
        // The decoder gets the same dictionary bytes the compressor saw; a different dictionary
        // would not reproduce the chunk.
        using var decompressor = new ZstdSharp.Decompressor();
        decompressor.SetParameter(ZstdSharp.Unsafe.ZSTD_dParameter.ZSTD_d_windowLogMax, LegacyWindowLog);
        if (prev.Length > 0)
        {
            decompressor.LoadDictionary(prev);
        }
        // For chunks made by Create, OutSize is at most ChunkBytes, so the int cast fits.
        return decompressor.Unwrap(frame, (int)outSize).ToArray();
    }

    // ------------------------------------------------------------------ copy-delta

    /// <summary>
    /// Builds a whole-file copy-delta from an installed old file to the new file.
    /// It uses Gear-rolling content-defined chunking and a hash index so insertions
    /// do not shift every following byte. The operation stream is compressed as a
    /// single zstd stream.
    /// </summary>
    public static DeltaEntry? CreateDelta(
        string oldPath,
        string newPath,
        string patchDirectory,
        double maxRatio = 0.75,
        long? maxBytes = null,
        string? knownFromSha = null,
        string? knownNewSha = null)
    {
        long oldLength = new FileInfo(oldPath).Length;
        long newLength = new FileInfo(newPath).Length;
        // An empty side gives nothing to copy from or nothing to build, so no delta is made.
        if (oldLength == 0 || newLength == 0) return null;

        // The cap is the smaller of the ratio and the absolute limit; for example, a 10 MB file
        // with ratio 0.75 gets 7.5 MB, and maxBytes of 5 MB lowers it to 5 MB.
        long byteCap = (long)(newLength * maxRatio);
        if (maxBytes is { } absoluteCap && absoluteCap < byteCap) byteCap = absoluteCap;
        // Very small files can round the cap down to zero; they never get a delta.
        if (byteCap <= 0) return null;

        // Callers that already know the hashes can pass them in to skip rereading both files.
        string fromSha = knownFromSha ?? HashFile(oldPath);
        string newSha = knownNewSha ?? HashFile(newPath);
        // Identical contents need no delta.
        if (string.Equals(fromSha, newSha, StringComparison.OrdinalIgnoreCase)) return null;

        Directory.CreateDirectory(patchDirectory);
        // The temporary output sits in the target directory, so the later move to its content-hash
        // name is a rename within one directory.
        string tempOutput = Path.Combine(patchDirectory, $".delta-tmp-{Guid.NewGuid():N}");
        string verifyPath = Path.Combine(Path.GetTempPath(), $"vdelta-verify-{Guid.NewGuid():N}");
        try
        {
            // Rejected when the encoder stopped early, wrote nothing, or ended at or above the
            // cap.
            if (!EncodeDeltaFile(oldPath, newPath, oldLength, newLength, tempOutput, byteCap, out long deltaBytes)
                || deltaBytes <= 0 || deltaBytes >= byteCap)
            {
                TryDelete(tempOutput);
                return null;
            }

            string deltaSha256 = HashFile(tempOutput);
            string storedPath = Path.Combine(patchDirectory, deltaSha256);
            // Same name means same bytes, so an existing blob is reused and the temporary copy
            // discarded.
            if (File.Exists(storedPath))
            {
                TryDelete(tempOutput);
            }
            else
            {
                try
                {
                    // If the move fails because the target appeared meanwhile, that identical file
                    // is kept; any other IOException falls through to the outer catch.
                    File.Move(tempOutput, storedPath);
                }
                catch (IOException) when (File.Exists(storedPath))
                {
                    TryDelete(tempOutput);
                }
            }

            // Rebuilds from the stored blob under its final name, so the bytes that will be
            // published are the ones tested.
            ApplyDelta(oldPath, storedPath, verifyPath, newLength);
            if (!string.Equals(HashFile(verifyPath), newSha, StringComparison.OrdinalIgnoreCase))
            {
                // A delta that rebuilds the wrong bytes is removed before the exception is thrown.
                TryDelete(storedPath);
                throw new InvalidOperationException($"Binary delta for {Path.GetFileName(newPath)} does not reconstruct it.");
            }

            return new DeltaEntry(DeltaAlgo, fromSha, deltaBytes, deltaSha256);
        }
        catch
        {
            // TryDelete ignores a missing file, so this is harmless after a successful move.
            TryDelete(tempOutput);
            throw;
        }
        finally
        {
            TryDelete(verifyPath);
        }
    }

    /// <summary>
    /// Reads the 12-byte header, then runs copy and literal operations until exactly
    /// expectedOutSize bytes are written, and finally requires the stream to be at its end.
    /// </summary>
    public static void ApplyDelta(string oldPath, string deltaPath, string outputPath, long expectedOutSize)
    {
        using var oldStream = new FileStream(oldPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024);
        using var deltaFile = new FileStream(deltaPath, FileMode.Open, FileAccess.Read, FileShare.Read, 256 * 1024);
        // The final true leaves deltaFile open; its own using statement closes it.
        using var zstd = new ZstdSharp.DecompressionStream(deltaFile, 0, true, true);
        // Opcodes and varints are read one byte at a time, so a buffer sits between them and the
        // decompressor.
        using var delta = new BufferedStream(zstd, 256 * 1024);
        using var output = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024);

        // Four magic bytes followed by the output length as a little-endian Int64.
        Span<byte> header = stackalloc byte[12];
        ReadExactlyStream(delta, header);
        if (!header[..4].SequenceEqual(DeltaMagic))
            throw new InvalidOperationException("Binary delta has an invalid header.");
        long storedOutSize = BinaryPrimitives.ReadInt64LittleEndian(header[4..]);
        // The stored length must equal the caller's expected size, which also bounds every later
        // operation.
        if (storedOutSize != expectedOutSize || storedOutSize < 0)
            throw new InvalidOperationException($"Binary delta output size {storedOutSize} does not match expected {expectedOutSize}.");

        byte[] buffer = new byte[256 * 1024];
        long oldLength = oldStream.Length;
        long written = 0;
        // Mirrors the encoder's lastEmittedOldEnd: each copy offset is relative to where the
        // previous copy ended, starting from 0. For example, if the previous copy ended at old
        // offset 1000, a relative value of -200 copies from offset 800.
        long lastOldEnd = 0;
        while (written < expectedOutSize)
        {
            int opRaw = delta.ReadByte();
            if (opRaw < 0) throw new EndOfStreamException("Binary delta ended before reconstructing the file.");
            byte op = (byte)opRaw;
            if (op == OpCopy)
            {
                long oldRelative = ReadVarInt64(delta);
                long length = ReadVarInt64Unsigned(delta);
                // checked turns an overflowing sum into an OverflowException instead of a wrapped
                // offset.
                long oldOffset = checked(lastOldEnd + oldRelative);
                // Written as oldOffset > oldLength - length so the comparison itself cannot
                // overflow; a copy must lie inside the old file and must not run past the expected
                // output length.
                if (oldOffset < 0 || length <= 0 || oldOffset > oldLength - length || length > expectedOutSize - written)
                    throw new InvalidOperationException("Binary delta copy operation is out of bounds.");

                // Copies may point anywhere in the old file, so each copy seeks.
                oldStream.Position = oldOffset;
                long remaining = length;
                while (remaining > 0)
                {
                    int chunk = (int)Math.Min(buffer.Length, remaining);
                    ReadExactlyStream(oldStream, buffer.AsSpan(0, chunk));
                    output.Write(buffer, 0, chunk);
                    remaining -= chunk;
                }

                lastOldEnd = oldOffset + length;
                written += length;
            }
            else if (op == OpLiteral)
            {
                long literalLength = ReadVarInt64Unsigned(delta);
                // A literal must be non-empty and fit in the remaining output.
                if (literalLength <= 0 || literalLength > expectedOutSize - written)
                    throw new InvalidOperationException("Binary delta literal operation is out of bounds.");

                long remaining = literalLength;
                while (remaining > 0)
                {
                    int chunk = (int)Math.Min(buffer.Length, remaining);
                    // Literal bytes come from the delta stream itself, right after the length.
                    ReadExactlyStream(delta, buffer.AsSpan(0, chunk));
                    output.Write(buffer, 0, chunk);
                    remaining -= chunk;
                }

                written += literalLength;
            }
            else
            {
                // Any other byte means the stream is corrupt or uses a format this reader does not
                // know.
                throw new InvalidOperationException($"Binary delta has unknown opcode 0x{op:X2}.");
            }
        }

        // Bytes left after the last operation are treated as corruption.
        if (delta.ReadByte() != -1)
            throw new InvalidOperationException("Binary delta contains unexpected trailing data.");
    }

    /// <summary>
    /// The mask sets the average chunk size, because a cut happens where the masked low bits of the
    /// rolling hash are all zero. With 0xFF that is about one position in 256 past the minimum; for
    /// example, a 10 MiB old file gets min 128, max 1024, mask 0xFF. Both the index and the scan
    /// derive these values from the old file's size, so they always agree.
    /// </summary>
    private static (int Min, int Max, ulong Mask) CdcParameters(long oldSize)
    {
        // Small files can afford a denser index; large runtimes use larger chunks to
        // keep the transient index memory/compute bounded. Boundaries are data-relative,
        // so old and new generic chunks still align far beyond earlier insert points.
        if (oldSize <= 16L << 20) return (128, 1024, 0xFF);
        if (oldSize <= 128L << 20) return (512, 4096, 0x3FF);
        if (oldSize <= 512L << 20) return (1024, 8192, 0x7FF);
        return (2048, 16 * 1024, 0xFFF);
    }

    private static Dictionary<ulong, long> BuildCdcIndex(string oldPath, long oldSize, int minChunk, int maxChunk, ulong mask)
    {
        // The capacity estimate is one entry per two minimum chunks, clamped to between 64 and
        // 2,000,000; for example, a 100 MiB file with min 512 gives 102,400.
        var index = new Dictionary<ulong, long>((int)Math.Min(2_000_000L, Math.Max(64L, oldSize / Math.Max(1L, minChunk * 2L))));
        using var stream = new FileStream(oldPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan);
        // The extra maxChunk bytes let a full maximum-length chunk still fit after the 4 MiB
        // refill threshold.
        byte[] buffer = new byte[(4 << 20) + maxChunk];
        int valid = 0;
        long bufferStart = 0;
        bool eof = false;

        do
        {
            // Reads only when fewer than 4 MiB are buffered; the read fills toward the end of the
            // array.
            if (!eof && valid < (4 << 20))
            {
                int read = stream.Read(buffer, valid, buffer.Length - valid);
                // After a zero-byte read, the remaining buffered bytes are chunked right up to the
                // end of the file.
                if (read == 0) eof = true;
                else valid += read;
            }

            int start = 0;
            while (start < valid)
            {
                int avail = valid - start;
                // Before end of file, stop with less than a maximum chunk left, so a cut is never
                // forced by the buffer edge; the new-file scan sees a full maxChunk span and must
                // cut in the same place.
                if (!eof && avail < maxChunk) break;

                int length = Math.Min(avail, maxChunk);
                int cut = length;
                // The hash restarts at zero for each chunk and only bytes from minChunk onward are
                // hashed; shifting left once per byte pushes each table value out of the 64 bits
                // after 64 more bytes, so a cut depends on the bytes just before it.
                if (length > minChunk)
                {
                    ulong hash = 0;
                    int scanEnd = start + length;
                    var gear = GearTable;
                    for (int i = start + minChunk; i < scanEnd; i++)
                    {
                        hash = (hash << 1) + gear[buffer[i]];
                        if ((hash & mask) == 0)
                        {
                            // The cut includes byte i; for example, with start 0, min 128 and the
                            // first zero mask at i = 300, the chunk is 301 bytes.
                            cut = i - start + 1;
                            break;
                        }
                    }
                }

                // Only the file's final piece can be shorter than minChunk, and it is not indexed.
                if (cut >= minChunk)
                {
                    ulong key = HashSpan64(buffer.AsSpan(start, cut));
                    // TryAdd keeps the first offset for a repeated key, whether that comes from
                    // repeated content or a hash collision; the encoder confirms bytes before
                    // using it.
                    index.TryAdd(key, bufferStart + start);
                }
                start += cut;
            }

            // Unconsumed bytes move to the front so the next read appends after them.
            int leftover = valid - start;
            if (leftover > 0 && start > 0)
            {
                Buffer.BlockCopy(buffer, start, buffer, 0, leftover);
            }
            // bufferStart is the file offset of buffer[0], which turns buffer positions into
            // old-file offsets.
            bufferStart += start;
            valid = leftover;
        }
        while (!eof || valid > 0);

        return index;
    }

    /// <summary>
    /// Greedy walk over the new file. New bytes from ctx.literalStart up to newPos are pending and
    /// not yet written. When a match is found, the pending bytes become a literal op followed by a
    /// copy op. Returns false and the current size if the compressed output reaches byteCap.
    /// </summary>
    private static bool EncodeDeltaFile(string oldPath, string newPath, long oldSize, long newSize, string outputPath, long byteCap, out long deltaBytes)
    {
        var state = new EncoderState { oldSize = oldSize, newSize = newSize };
        // Taken from the old size, as BuildCdcIndex did, so identical content is cut identically
        // on both sides.
        var (minChunk, maxChunk, mask) = CdcParameters(state.oldSize);
        var index = BuildCdcIndex(oldPath, state.oldSize, minChunk, maxChunk, mask);

        // Each reader keeps a 4 MiB window with 256 KiB of lookbehind for backward match
        // extension; literal bytes are read through a separate stream so copying them never moves
        // the new file's window.
        using (state.oldReader = new WindowReader(oldPath, state.oldSize, 4 << 20, 256 * 1024))
        using (state.newReader = new WindowReader(newPath, state.newSize, 4 << 20, 256 * 1024))
        using (state.litStream = new FileStream(newPath, FileMode.Open, FileAccess.Read, FileShare.Read, 256 * 1024))
        using (var output = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.None, 256 * 1024))
        {
            using (var zstd = new ZstdSharp.CompressionStream(output, DeltaZstdLevel, 0, true))
            {
                WriterState ws;
                ws.writer = new BufferedStream(zstd, 256 * 1024);
                using (ws.writer)
                {
                    Span<byte> header = stackalloc byte[12];
                    DeltaMagic.CopyTo(header);
                    // The same 12-byte layout ApplyDelta checks: magic, then the output length.
                    BinaryPrimitives.WriteInt64LittleEndian(header[4..], state.newSize);
                    ws.writer.Write(header);

                    EmitContext ctx;
                    ctx.litBuf = new byte[256 * 1024];
                    ctx.lastEmittedOldEnd = 0;
                    ctx.literalStart = 0;

                    long lastOldEnd = 0;
                    long newPos = 0;
                    while (newPos < state.newSize)
                    {
                        // Give up as soon as the delta can no longer pay for itself.
                        if (output.Length >= byteCap)
                        {
                            deltaBytes = output.Length;
                            return false;
                        }

                        // normX is how many new bytes are pending. Trying lastOldEnd + normX
                        // assumes they replaced the same number of old bytes; trying lastOldEnd
                        // assumes they were inserted. For example, with the last copy ending at
                        // old 5000 and 10 pending bytes, old 5010 is tried, then old 5000.
                        long normX = newPos - ctx.literalStart;
                        bool matched = false;
                        long mOld = 0, mNew = 0, mLen = 0;

                        // 1) Continue the previous copy at the same distance past its end.
                        if (TryFinalizeCandidate(lastOldEnd + normX, newPos, out mOld, out mNew, out mLen, ref state, ref ctx)
                            || (normX > 0 && TryFinalizeCandidate(lastOldEnd, newPos, out mOld, out mNew, out mLen, ref state, ref ctx)))
                        {
                            matched = true;
                        }
                        // 2) Look a few bytes ahead for the same continuation.
                        else if (normX == 0 && newPos + 24 <= state.newSize)
                        {
                            int lookaheadMax = (int)Math.Min(64, state.newSize - newPos - 16);
                            for (int k = 1; k <= lookaheadMax; k++)
                            {
                                if (TryFinalizeCandidate(lastOldEnd + k, newPos + k, out mOld, out mNew, out mLen, ref state, ref ctx)
                                    || TryFinalizeCandidate(lastOldEnd, newPos + k, out mOld, out mNew, out mLen, ref state, ref ctx))
                                {
                                    matched = true;
                                    break;
                                }
                            }
                        }

                        if (matched)
                        {
                            // ExtendMatch never moves a match start before literalStart, so the
                            // literal covers exactly the pending bytes up to the match.
                            EmitLiteral(ctx.literalStart, mNew, ref state, ref ws, ref ctx);
                            EmitCopyOp(mOld, mLen, ref ws, ref ctx);
                            newPos = mNew + mLen;
                            ctx.literalStart = newPos;
                            lastOldEnd = mOld + mLen;
                        }
                        else
                        {
                            // Hash is over the chunk content only — NOT including newPos — so that an inserted
                            // byte takes us to a realigned position where the upstream content is already known.
                            int avail = (int)Math.Min(maxChunk, state.newSize - newPos);
                            // GetSpan guarantees min(avail, window minus lookbehind) bytes, which
                            // covers maxChunk here, so the span is the full requested length.
                            var span = state.newReader.GetSpan(newPos, avail);
                            int spanLen = span.Length;
                            int length = spanLen;
                            // The same cut rule as BuildCdcIndex, so content that was a chunk in
                            // the old file yields the same length and key here.
                            if (spanLen > minChunk)
                            {
                                ulong hash = 0;
                                var gear = GearTable;
                                for (int i = minChunk; i < spanLen; i++)
                                {
                                    hash = (hash << 1) + gear[span[i]];
                                    if ((hash & mask) == 0)
                                    {
                                        length = i + 1;
                                        break;
                                    }
                                }
                            }

                            // 3) Probe the continuation of the previous copy every 64 bytes inside the chunk.
                            bool strideMatched = false;
                            // Probes positions 64, 128 and onward inside the chunk while 16 bytes
                            // fit, placing the old candidate at the same distance from lastOldEnd
                            // as the probe is from literalStart.
                            for (int stride = 64; stride + 16 <= length; stride += 64)
                            {
                                long candNew = newPos + stride;
                                if (TryFinalizeCandidate(lastOldEnd + (candNew - ctx.literalStart), candNew, out mOld, out mNew, out mLen, ref state, ref ctx))
                                {
                                    EmitLiteral(ctx.literalStart, mNew, ref state, ref ws, ref ctx);
                                    EmitCopyOp(mOld, mLen, ref ws, ref ctx);
                                    newPos = mNew + mLen;
                                    ctx.literalStart = newPos;
                                    lastOldEnd = mOld + mLen;
                                    strideMatched = true;
                                    break;
                                }
                            }

                            if (!strideMatched)
                            {
                                // A key hit is only a hint: the offset must fit inside the old
                                // file and the bytes are compared in full, so a 64-bit collision
                                // cannot produce a wrong copy.
                                if (length >= minChunk)
                                {
                                    ulong key = HashSpan64(span[..length]);
                                    if (index.TryGetValue(key, out long oldOffset)
                                        && oldOffset + length <= state.oldSize
                                        && SpansEqual(state.oldReader, oldOffset, state.newReader, newPos, length))
                                    {
                                        (mOld, mNew, mLen) = ExtendMatch(state.oldReader, state.newReader, oldOffset, newPos, ctx.literalStart, state.oldSize, state.newSize);
                                        // Matches shorter than 24 bytes are not worth an operation
                                        // and stay as literal.
                                        if (mLen >= 24)
                                        {
                                            EmitLiteral(ctx.literalStart, mNew, ref state, ref ws, ref ctx);
                                            EmitCopyOp(mOld, mLen, ref ws, ref ctx);
                                            newPos = mNew + mLen;
                                            ctx.literalStart = newPos;
                                            lastOldEnd = mOld + mLen;
                                            continue;
                                        }
                                    }
                                }

                                // With no match, the whole chunk joins the pending literal.
                                newPos += length;
                                // Once 8 MiB are pending, all but the last maxChunk bytes are
                                // written out. Bytes kept pending can still be absorbed when a
                                // later match extends backward, because ExtendMatch stops at
                                // literalStart.
                                if (newPos - ctx.literalStart >= (8L << 20))
                                {
                                    long flushEnd = newPos - maxChunk;
                                    if (flushEnd > ctx.literalStart)
                                    {
                                        EmitLiteral(ctx.literalStart, flushEnd, ref state, ref ws, ref ctx);
                                        ctx.literalStart = flushEnd;
                                    }
                                }
                            }
                        }
                    }

                    // Whatever is still pending becomes the final literal; EmitLiteral writes
                    // nothing when the range is empty.
                    EmitLiteral(ctx.literalStart, state.newSize, ref state, ref ws, ref ctx);
                    // Pushes buffered bytes into the zstd stream; disposing that stream at the end
                    // of its block finishes the frame before the file length is read.
                    ws.writer.Flush();
                }
            }

            output.Flush();
            deltaBytes = output.Length;
        }

        // Checked again because the in-loop test can run behind the real output size.
        return deltaBytes < byteCap;
    }

    /// <summary>
    /// Random-access view of a file through one buffer. A miss reloads the window starting
    /// lookbehindBytes before the requested offset, so the one-byte-back reads in ExtendMatch
    /// rarely force a reload.
    /// </summary>
    private sealed class WindowReader : IDisposable
    {
        private readonly FileStream _stream;
        private readonly long _length;
        private readonly byte[] _buf;
        private readonly int _lookbehind;
        private long _start;
        private int _valid;

        public WindowReader(string path, long length, int windowBytes, int lookbehindBytes)
        {
            _stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 256 * 1024);
            _length = length;
            _buf = new byte[windowBytes];
            _lookbehind = lookbehindBytes;
        }

        public byte GetByte(long offset)
        {
            Ensure(offset, 1);
            return _buf[offset - _start];
        }

        public ReadOnlySpan<byte> GetSpan(long offset, int maxLen)
        {
            // Requests are clipped to the file's end; an offset at or past it yields an empty
            // span.
            int available = (int)Math.Min(maxLen, _length - offset);
            if (available <= 0) return ReadOnlySpan<byte>.Empty;

            // Reserve the chunk lookbehind even near EOF. The guarantee is min(available, window - lookbehind).
            int target = Math.Min(available, _buf.Length - _lookbehind);
            Ensure(offset, target);

            int pos = (int)(offset - _start);
            // The returned span can be shorter than asked when the request exceeds window minus
            // lookbehind, so SpansEqual and ExtendMatch loop over it.
            int count = Math.Min(available, _valid - pos);
            return _buf.AsSpan(pos, count);
        }

        private void Ensure(long offset, int minBytes)
        {
            // Hit: the requested bytes already lie inside the valid part of the window.
            if (offset >= _start && offset + minBytes <= _start + _valid) return;

            // Near the end the window is shifted back to end at the file's end; for example, with
            // a 10 MiB file, a 4 MiB window and offset 9.5 MiB, a start of 9.25 MiB would overrun,
            // so it becomes 6 MiB.
            long newStart = Math.Max(0, offset - _lookbehind);
            if (newStart + _buf.Length > _length && _length > _buf.Length) newStart = Math.Max(0, _length - _buf.Length);

            _stream.Position = newStart;
            int toRead = (int)Math.Min(_buf.Length, _length - newStart);
            int got = 0;
            while (got < toRead)
            {
                int read = _stream.Read(_buf, got, toRead - got);
                // Stops on a zero-byte read, leaving _valid smaller than requested.
                if (read == 0) break;
                got += read;
            }
            _start = newStart;
            _valid = got;
        }

        public void Dispose() => _stream.Dispose();
    }

    // The encoder's state, passed by reference to the helpers that emit operations.
    [StructLayout(LayoutKind.Auto)]
    private struct EncoderState
    {
        /// <summary>
        /// Separate from newReader so seeking for literal copies never disturbs the window used for
        /// matching.
        /// </summary>
        public FileStream litStream;
        public long oldSize;
        public long newSize;
        public WindowReader oldReader;
        public WindowReader newReader;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct WriterState
    {
        public BufferedStream writer;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct EmitContext
    {
        public byte[] litBuf;
        /// <summary>
        /// End of the last copy written, used as the base of the next copy's relative offset;
        /// ApplyDelta tracks the same value as lastOldEnd.
        /// </summary>
        public long lastEmittedOldEnd;
        /// <summary>
        /// Start of the pending new-file bytes not yet written as a literal or covered by a copy.
        /// </summary>
        public long literalStart;
    }

    /// <summary>
    /// Seven bits per byte, low bits first, with the high bit marking that more bytes follow; for
    /// example, 300 encodes as 0xAC 0x02.
    /// </summary>
    private static void WriteVarInt64Unsigned(Stream stream, long value)
    {
        ulong v = (ulong)value;
        while (v >= 0x80)
        {
            stream.WriteByte((byte)(v | 0x80));
            v >>= 7;
        }
        stream.WriteByte((byte)v);
    }

    private static void WriteVarInt64(Stream stream, long value)
    {
        // Zigzag mapping keeps small negative offsets short: -1 becomes 1, 1 becomes 2, -2 becomes
        // 3.
        WriteVarInt64Unsigned(stream, (value << 1) ^ (value >> 63));
    }

    private static long ReadVarInt64Unsigned(Stream stream)
    {
        ulong v = 0;
        int shift = 0;
        while (true)
        {
            int b = stream.ReadByte();
            if (b < 0) throw new EndOfStreamException("Unexpected end of varint in binary delta.");
            v |= ((ulong)(b & 0x7F)) << shift;
            if ((b & 0x80) == 0) return (long)v;
            shift += 7;
            // Rejects varints longer than a 64-bit value can hold; a decoded value with the top
            // bit set comes back negative, and callers reject lengths that are not positive.
            if (shift >= 64) throw new InvalidOperationException("Corrupt varint in binary delta.");
        }
    }

    private static long ReadVarInt64(Stream stream)
    {
        ulong z = (ulong)ReadVarInt64Unsigned(stream);
        // Undoes the zigzag mapping: ~(z & 1) + 1 is 0 for even z and all ones for odd z, so 3
        // decodes to -2.
        return (long)((z >>> 1) ^ (~(z & 1) + 1));
    }

    /// <summary>
    /// Read may return fewer bytes than asked, so this loops and throws if the stream ends first.
    /// </summary>
    private static void ReadExactlyStream(Stream stream, Span<byte> buffer)
    {
        int offset = 0;
        while (offset < buffer.Length)
        {
            int read = stream.Read(buffer[offset..]);
            if (read == 0) throw new EndOfStreamException();
            offset += read;
        }
    }

    /// <summary>
    /// Writes the op and length, then copies the literal bytes out of the new file by seeking
    /// litStream to from, 256 KiB at a time.
    /// </summary>
    private static void EmitLiteral(long from, long to, ref EncoderState state, ref WriterState ws, ref EmitContext ctx)
    {
        long len = to - from;
        if (len <= 0) return;

        ws.writer.WriteByte(OpLiteral);
        WriteVarInt64Unsigned(ws.writer, len);
        state.litStream.Position = from;
        
        long remaining = len;
        while (remaining > 0)
        {
            int chunk = (int)Math.Min(ctx.litBuf.Length, remaining);
            ReadExactlyStream(state.litStream, ctx.litBuf.AsSpan(0, chunk));
            ws.writer.Write(ctx.litBuf, 0, chunk);
            remaining -= chunk;
        }
    }

    /// <summary>
    /// Offsets are relative to the end of the previous copy, so sequential copies encode as small
    /// numbers such as 0.
    /// </summary>
    private static void EmitCopyOp(long oldOff, long len, ref WriterState ws, ref EmitContext ctx)
    {
        ws.writer.WriteByte(OpCopy);
        WriteVarInt64(ws.writer, oldOff - ctx.lastEmittedOldEnd);
        WriteVarInt64Unsigned(ws.writer, len);
        ctx.lastEmittedOldEnd = oldOff + len;
    }

    /// <summary>
    /// A candidate needs 16 equal bytes at the given positions; it is then extended both ways and
    /// accepted only at 24 bytes or more. Out-of-range candidates are rejected before any read.
    /// </summary>
    private static bool TryFinalizeCandidate(
        long candOld, long candNew,
        out long mOld, out long mNew, out long mLen,
        ref EncoderState state,
        ref EmitContext ctx)
    {
        mOld = mNew = mLen = 0;
        if (candOld < 0 || candOld + 16 > state.oldSize || candNew + 16 > state.newSize)
            return false;

        if (!SpansEqual(state.oldReader, candOld, state.newReader, candNew, 16))
            return false;

        (mOld, mNew, mLen) = ExtendMatch(state.oldReader, state.newReader, candOld, candNew, ctx.literalStart, state.oldSize, state.newSize);
        return mLen >= 24;
    }

    /// <summary>
    /// Extends a candidate match backward (not before <paramref name="minNewStart"/>),
    /// then forward in streaming 64 KiB compare blocks. Returns the start of the
    /// match in both files and its length.
    /// </summary>
    private static (long oldStart, long newStart, long length) ExtendMatch(
        WindowReader oldReader,
        WindowReader newReader,
        long oldStart,
        long newStart,
        long minNewStart,
        long oldSize,
        long newSize)
    {
        long oldPos = oldStart;
        long newPos = newStart;
        // Backward extension stops at minNewStart, the start of the pending literal, so it never
        // reclaims bytes already written; it also stops at the old file's first byte.
        while (newPos > minNewStart && oldPos > 0 && newReader.GetByte(newPos - 1) == oldReader.GetByte(oldPos - 1))
        {
            newPos--;
            oldPos--;
        }

        long oldMatchStart = oldPos;
        long newMatchStart = newPos;
        long matched = 0;
        while (oldPos < oldSize && newPos < newSize)
        {
            // Forward compare in blocks of up to 64 KiB; the readers may return less, and only the
            // common length is compared.
            int take = (int)Math.Min(64 * 1024L, Math.Min(oldSize - oldPos, newSize - newPos));
            var oldSpan = oldReader.GetSpan(oldPos, take);
            var newSpan = newReader.GetSpan(newPos, take);
            int compare = Math.Min(oldSpan.Length, newSpan.Length);
            int prefix = oldSpan[..compare].CommonPrefixLength(newSpan[..compare]);
            oldPos += prefix;
            newPos += prefix;
            matched += prefix;
            // A block that does not match all the way ends the match at the first differing byte.
            if (prefix < compare) break;
        }

        return (oldMatchStart, newMatchStart, matched);
    }

    /// <summary>
    /// Loops because GetSpan may return fewer bytes than asked; an empty span on either side means
    /// the range ran past a file's end, which counts as unequal.
    /// </summary>
    private static bool SpansEqual(WindowReader a, long offA, WindowReader b, long offB, int len)
    {
        int remaining = len;
        long posA = offA;
        long posB = offB;
        while (remaining > 0)
        {
            var spanA = a.GetSpan(posA, remaining);
            var spanB = b.GetSpan(posB, remaining);
            int check = Math.Min(spanA.Length, spanB.Length);
            if (check <= 0 || !spanA[..check].SequenceEqual(spanB[..check])) return false;
            posA += check;
            posB += check;
            remaining -= check;
        }
        return true;
    }

    /// <summary>
    /// Keys only locate candidates, since every hit is confirmed byte for byte; folding the length
    /// into the seed separates equal prefixes of different lengths.
    /// </summary>
    private static ulong HashSpan64(ReadOnlySpan<byte> data)
    {
        // 64-bit word mixer with a byte-wise tail and an avalanche finaliser.
        ulong h = 0xCBF29CE484222325UL ^ (ulong)data.Length;
        int i = 0;
        for (; i + 8 <= data.Length; i += 8)
        {
            ulong w = BinaryPrimitives.ReadUInt64LittleEndian(data.Slice(i, 8));
            w *= 0x9E3779B97F4A7C15UL;
            w = (w << 31) | (w >> 33);
            w *= 0xBF58476D1CE4E5B9UL;
            h ^= w;
            h = ((h << 27) | (h >> 37)) * 5UL + 0x52DCE729UL;
        }
        while (i < data.Length)
        {
            h ^= data[i++];
            h *= 0x100000001B3UL;
        }
        // Avalanche finaliser.
        h ^= h >> 33;
        h *= 0xFF51AFD7ED558CCDUL;
        h ^= h >> 33;
        h *= 0xC4CEB9FE1A85EC53UL;
        h ^= h >> 33;
        return h;
    }

    /// <summary>
    /// Best-effort delete for cleanup paths, where a failure must not replace the original outcome.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch
        {
        }
    }

    // ------------------------------------------------------------------
    // Whole-file wire compression. Unlike copy-zstd, this does not need the
    // installed old file at apply time — only the bytes on the wire shrink.
    // ------------------------------------------------------------------

    /// <summary>
    /// Compresses one manifest file with whole-file zstd. Returns null when the
    /// stored form would not pay for itself. Level 3 keeps client CPU cost small.
    /// </summary>
    public static WireEntry? CreateWire(string sourcePath, string wireDirectory, double maxRatio = 0.8)
    {
        // Compresses the whole file into a temporary file in wireDirectory, then stores it under
        // its own hash.
        long plainLength = new FileInfo(sourcePath).Length;
        if (plainLength == 0) return null;

        // For example, a 10 MB file with ratio 0.8 must compress below 8 MB.
        long byteCap = (long)(plainLength * maxRatio);
        if (byteCap <= 0) return null;

        Directory.CreateDirectory(wireDirectory);
        string tempPath = Path.Combine(wireDirectory, $".wire-tmp-{Guid.NewGuid():N}");
        try
        {
            {
                // The inner block closes the streams, which finishes the zstd frame, before the
                // size is read and the file is hashed and moved.
                using var input = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, 256 * 1024, FileOptions.SequentialScan);
                using var output = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 256 * 1024);
                using var compressor = new ZstdSharp.CompressionStream(output, WireZstdLevel, 0, true);
                byte[] buffer = new byte[256 * 1024];
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    compressor.Write(buffer, 0, read);
                    // Abort as soon as the stored form can no longer pay for itself.
                    if (output.Length >= byteCap)
                    {
                        // Disposed explicitly so the file handle is closed before the delete; the
                        // using statements then dispose again.
                        compressor.Dispose();
                        output.Dispose();
                        TryDelete(tempPath);
                        return null;
                    }
                }
            }

            long wireBytes = new FileInfo(tempPath).Length;
            if (wireBytes <= 0 || wireBytes >= byteCap)
            {
                TryDelete(tempPath);
                return null;
            }

            string wireSha256 = HashFile(tempPath);
            string storedPath = Path.Combine(wireDirectory, wireSha256);
            // An existing blob with this name already holds these bytes, so the temporary copy is
            // dropped.
            if (File.Exists(storedPath))
            {
                TryDelete(tempPath);
            }
            else
            {
                try
                {
                    // A concurrent writer of the same content can win the move; that case keeps
                    // the existing file.
                    File.Move(tempPath, storedPath);
                }
                catch (IOException) when (File.Exists(storedPath))
                {
                    TryDelete(tempPath);
                }
            }

            return new WireEntry(WireAlgo, wireBytes, wireSha256);
        }
        catch
        {
            TryDelete(tempPath);
            throw;
        }
    }

    /// <summary>
    /// Decompresses a stored wire blob to the exact plain file, proving the output
    /// length against the manifest. Callers still hash-verify the result.
    /// </summary>
    public static void DecompressWire(string wirePath, string outputPath, long expectedOutSize)
    {
        using var input = new FileStream(wirePath, FileMode.Open, FileAccess.Read, FileShare.Read, 256 * 1024);
        using var decompressor = new ZstdSharp.DecompressionStream(input, 0, true, true);
        using var output = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.None, 256 * 1024);
        byte[] buffer = new byte[256 * 1024];
        long written = 0;
        int read;
        // Decompresses the whole stream to outputPath in 256 KiB pieces.
        while ((read = decompressor.Read(buffer, 0, buffer.Length)) > 0)
        {
            written += read;
            // Stops as soon as output passes the published size, so a bad blob cannot keep
            // expanding.
            if (written > expectedOutSize)
                throw new InvalidOperationException("Compressed file expanded past its published size.");
            output.Write(buffer, 0, read);
        }
        // A short result is rejected as well, so success means the exact published length.
        if (written != expectedOutSize)
            throw new InvalidOperationException($"Compressed file expanded to {written} bytes, expected {expectedOutSize}.");
    }

    /// <summary>
    /// Throws EndOfStreamException if the stream ends before count bytes.
    /// </summary>
    private static byte[] ReadExactly(Stream stream, int count)
    {
        var buffer = new byte[count];
        ReadExactlyStream(stream, buffer);
        return buffer;
    }

    /// <summary>Like ReadExactly, but returns fewer bytes at EOF (used for the old
    /// file's final chunk when it is shorter than the new one).</summary>
    private static byte[] ReadUpTo(Stream stream, int count)
    {
        if (count <= 0)
        {
            return [];
        }

        var buffer = new byte[count];
        int offset = 0;
        while (offset < count)
        {
            int read = stream.Read(buffer, offset, count - offset);
            if (read == 0)
            {
                break;
            }
            offset += read;
        }

        // Short reads return a trimmed copy; for example, a request for 64 MiB with 10 MiB left
        // returns 10 MiB.
        return offset == count ? buffer : buffer[..offset];
    }
}
