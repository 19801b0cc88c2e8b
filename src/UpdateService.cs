/*
 * Keeps one title's install in one folder in step with the catalog its host publishes.
 * FetchManifestAsync reads the catalog and records where it came from. InstallAsync then sets the
 * incomplete marker, optionally unpacks the release archive, and passes the file list to
 * SyncFilesAsync. SyncFilesAsync hashes each listed file, plans the cheapest download for each
 * that differs, and fetches them in parallel into staging. Each file is rebuilt and checked before
 * it replaces the installed one. The records are written and the marker is cleared only after all
 * of this succeeds, so any failure leaves UpdateIncomplete true. RepairAsync and Uninstall work
 * from those saved records.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace Virtue.Launcher;

public enum UpdateStage { Checking, Downloading, Verifying, Extracting, UpToDate, Ready }

/// <summary>What an update says as it runs; a fraction that is not finite means no measurable amount.</summary>
public sealed record UpdateProgress(UpdateStage Stage, string Message, double Fraction);

/// <summary>
/// One title's install in one folder: reads its catalog, installs, updates and repairs it file by file, removes
/// it and starts it. The install record (<c>client-manifest.json</c> and <c>file-manifest.json</c>) lives in the
/// install root, beside <c>update-incomplete</c> while an install or repair runs.
/// </summary>
public sealed class UpdateService(GameTitle title, string installRoot)
{
    /// <summary>
    /// The host's file list and the local record share this name: InstallAsync fetches it from the
    /// files base, and WriteRecord saves it in the install root.
    /// </summary>
    private const string RecordManifestName = "client-manifest.json";
    private const string RecordFilesName = "file-manifest.json";
    /// <summary>
    /// Only this file's presence matters to UpdateIncomplete; it is written empty.
    /// </summary>
    private const string IncompleteMarkerName = "update-incomplete";
    /// <summary>
    /// Staging sits inside the install root, so the disk check on the root covers it and Uninstall
    /// can sweep away one left behind.
    /// </summary>
    private const string StagingName = ".virtue-staging";
    /// <summary>Streams for one large file, and files fetched at once.</summary>
    private const int Streams = 4;
    /// <summary>
    /// Bounds how many planned files SyncFilesAsync fetches at once; Streams is passed separately
    /// to each download.
    /// </summary>
    private const int ParallelFiles = 4;

    /// <summary>
    /// Here it serves only the small documents read through ManifestRequest (catalog, file list,
    /// world status); file and archive bodies go through Downloader.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Used only when writing records; ReadRecord deserializes with the defaults, which read
    /// indented JSON just as well.
    /// </summary>
    private static readonly JsonSerializerOptions RecordFormat = new() { WriteIndented = true };

    public GameTitle Title { get; } = title;
    public string InstallRoot { get; } = installRoot;

    /// <summary>An install record or the title's executable is in the install root.</summary>
    public bool HasInstall => File.Exists(At(RecordManifestName)) || File.Exists(At(Title.Executable));

    /// <summary>The version the install record names, or null.</summary>
    public string? InstalledVersion => ReadRecord<ClientManifest>(RecordManifestName)?.Version is { Length: > 0 } version ? version : null;

    /// <summary>An install or repair started here and did not finish.</summary>
    public bool UpdateIncomplete => File.Exists(At(IncompleteMarkerName));

    /// <summary>The title's catalog from <see cref="GameTitle.ManifestUrl"/>, else its fallback; another game's is refused.</summary>
    public async Task<ClientManifest> FetchManifestAsync(CancellationToken cancellation = default)
    {
        // The catch below retries only when a fallback exists and the failure is one Unreadable
        // accepts; otherwise the first error propagates, and so does any failure of the fallback
        // itself.
        string? fallback = Title.FallbackManifestUrl;
        ClientManifest manifest;
        try
        {
            manifest = await ReadManifestAsync(Title.ManifestUrl, cancellation).ConfigureAwait(false);
        }
        catch (Exception e) when (fallback is not null && Unreadable(e))
        {
            manifest = await ReadManifestAsync(fallback, cancellation).ConfigureAwait(false);
        }
        // A catalog that names no title counts as the legacy title, so it is accepted only by the
        // title whose id is that one.
        string named = manifest.Title ?? GameTitles.LegacyImplicitTitle;
        if (named != Title.Id)
            throw new InvalidOperationException($"The catalog for {Title.Name} describes another game ({named}).");
        return manifest;
    }

    private static async Task<ClientManifest> ReadManifestAsync(string url, CancellationToken cancellation)
    {
        // A malformed address throws UriFormatException here, which Unreadable counts, so a bad
        // primary address still falls back.
        var uri = new Uri(url);
        string text = await ManifestRequest.ReadAsync(Http, uri, cancellation).ConfigureAwait(false);
        ClientManifest manifest = JsonSerializer.Deserialize<ClientManifest>(text)
            ?? throw new JsonException("The catalog is empty.");
        // Source lets Resolve turn relative addresses into absolute ones: from
        // .../titles/abc/client-manifest.json, a FilesBaseUrl of "1.2/" becomes
        // .../titles/abc/1.2/.
        return manifest with { Source = uri };
    }

    /// <summary>Whether the title's world is being updated; false when it has no status or it can't be read.</summary>
    public async Task<bool> FetchWorldUpdatingAsync(CancellationToken cancellation = default)
    {
        // A title without a status address answers false without any request.
        if (Title.WorldStatusUrl is not { } url) return false;
        try
        {
            string text = await ManifestRequest.ReadAsync(Http, new Uri(url), cancellation).ConfigureAwait(false);
            using JsonDocument status = JsonDocument.Parse(text);
            // Only a JSON literal true counts; the string "true" or the number 1 gives false.
            return status.RootElement.TryGetProperty("worldUpdating", out JsonElement updating)
                && updating.ValueKind == JsonValueKind.True;
        }
        catch (Exception e) when (Unreadable(e))
        {
            return false;
        }
    }

    /// <summary>Brings the install to <paramref name="manifest"/>'s release, then records it.</summary>
    public async Task InstallAsync(ClientManifest manifest, IProgress<UpdateProgress> progress, CancellationToken cancellation = default)
    {
        // Taken before the marker is written; the marker is neither the record nor the executable,
        // so it would not change HasInstall anyway.
        bool fresh = !HasInstall;
        // Set first so that an exception anywhere below leaves the marker in place.
        SetIncomplete(true);
        // Resolve adds a trailing slash, so the file list resolves inside the folder: "1.2"
        // becomes "1.2/" and then ".../1.2/file-manifest.json", where without the slash "1.2"
        // would be replaced.
        Uri? filesBase = Resolve(manifest, manifest.FilesBaseUrl, directory: true);
        Uri? archive = Resolve(manifest, manifest.Url, directory: false);
        FileManifest? files = null;
        if (filesBase is not null)
        {
            progress.Report(new(UpdateStage.Checking, "Reading the file list", double.NaN));
            string text = await ManifestRequest.ReadAsync(Http, new Uri(filesBase, RecordFilesName), cancellation).ConfigureAwait(false);
            files = JsonSerializer.Deserialize<FileManifest>(text) ?? throw new JsonException("The file list is empty.");
        }
        // An existing install that has a file list skips the archive and fetches only changed
        // files. A fresh install, or one without a list, unpacks the archive, which is sized and
        // checked against the list when there is one.
        if (archive is not null && (fresh || files is null))
            files = await InstallArchiveAsync(manifest, archive, files, progress, cancellation).ConfigureAwait(false);
        if (files is null)
            throw new InvalidOperationException($"The catalog for {Title.Name} names neither its files nor an archive.");
        // Runs after unpacking too, so anything the archive left different from the list is
        // fetched singly.
        if (filesBase is not null)
            await SyncFilesAsync(files, filesBase, progress, cancellation).ConfigureAwait(false);

        // Saving absolute addresses lets Resolve in RepairAsync work whether or not the record
        // carries a Source; an empty Url reads back as no archive.
        WriteRecord(RecordManifestName, manifest with { Url = archive?.AbsoluteUri ?? "", FilesBaseUrl = filesBase?.AbsoluteUri });
        // Both records are written before the marker is cleared, so stopping between them still
        // reads as incomplete.
        WriteRecord(RecordFilesName, files);
        SetIncomplete(false);
        if (Environment.ProcessPath is { } launcher) GameHandoff.TryRecordLauncherPath(InstallRoot, launcher);
        progress.Report(new(UpdateStage.UpToDate, $"{Title.Name} {manifest.Version} is installed", 1));
    }

    /// <summary>Checks every file the install record lists and fetches again what is missing or changed.</summary>
    public async Task RepairAsync(IProgress<UpdateProgress> progress, CancellationToken cancellation = default)
    {
        // Repair needs a readable install record; without one it throws rather than guessing a
        // release.
        ClientManifest manifest = ReadRecord<ClientManifest>(RecordManifestName)
            ?? throw new InvalidOperationException($"There is no install of {Title.Name} here to repair.");
        FileManifest? files = ReadRecord<FileManifest>(RecordFilesName);
        Uri? filesBase = Resolve(manifest, manifest.FilesBaseUrl, directory: true);
        // With no files base, InstallAsync goes back to the archive; with a base but no readable
        // local list, it reads the host's list again and syncs against it.
        if (files is null || filesBase is null)
        {
            // An install that came from its archive alone is repaired from the archive.
            await InstallAsync(manifest, progress, cancellation).ConfigureAwait(false);
            return;
        }
        // The records are left as they are, since the release they name has not changed.
        SetIncomplete(true);
        await SyncFilesAsync(files, filesBase, progress, cancellation).ConfigureAwait(false);
        SetIncomplete(false);
        progress.Report(new(UpdateStage.UpToDate, $"{Title.Name} {manifest.Version} is repaired", 1));
    }

    private async Task<FileManifest> InstallArchiveAsync(ClientManifest manifest, Uri archive, FileManifest? files,
        IProgress<UpdateProgress> progress, CancellationToken cancellation)
    {
        // Room for the download plus what it unpacks to. With no list, the unpacked size is taken
        // as the archive size again, so a 500 MB archive asks for 1000 MB.
        long unpacked = files?.Files.Sum(file => file.Size) ?? manifest.SizeBytes;
        DiskSpace.Ensure(InstallRoot, manifest.SizeBytes + unpacked);
        // SyncFilesAsync reuses the same folder name later; each caller deletes it in its own
        // finally.
        string staging = Directory.CreateDirectory(At(StagingName)).FullName;
        string download = Path.Combine(staging, "archive.zip");
        try
        {
            // The archive is tracked as one file of SizeBytes bytes.
            var tracker = new DeltaProgress(manifest.SizeBytes, 1, progress);
            string name = Path.GetFileName(archive.AbsolutePath);
            // FetchAsync returns the hash of what it wrote; that hash is compared below.
            string hash = await Downloader.FetchAsync(Downloader.Streams, archive, download, manifest.SizeBytes, Streams,
                Events(tracker, name), cancellation).ConfigureAwait(false);
            // Either the catalog's hash, when non-empty, or the list's archive hash, when present,
            // can reject the archive before anything is extracted.
            if ((manifest.Sha256.Length > 0 && !SameHash(hash, manifest.Sha256))
                || (files?.ArchiveSha256 is { } archiveSha256 && !SameHash(hash, archiveSha256)))
                throw new InvalidOperationException($"The {Title.Name} download did not match its published hash.");
            tracker.FileDone();

            progress.Report(new(UpdateStage.Extracting, $"Unpacking {Title.Name}", double.NaN));
            // Overwriting is needed when an existing install without a list is unpacked again.
            ZipFile.ExtractToDirectory(download, InstallRoot, overwriteFiles: true);
            // A host list is returned as is; SyncFilesAsync then checks the files against it.
            if (files is not null) return files;

            // With no file list from the host, the install record lists what the archive held.
            using ZipArchive zip = ZipFile.OpenRead(download);
            var held = new List<FileEntry>();
            // Entries with an empty Name are folder entries and are skipped. Hashes are taken from
            // the extracted files on disk, and entry.Length is the uncompressed size.
            foreach (ZipArchiveEntry entry in zip.Entries.Where(entry => entry.Name.Length > 0))
            {
                string path = entry.FullName.Replace('\\', '/');
                held.Add(new FileEntry(path, await HashAsync(LocalPath(path), cancellation).ConfigureAwait(false), entry.Length));
            }
            return new FileManifest(manifest.Version, held);
        }
        finally
        {
            TryDeleteFolder(staging);
        }
    }

    /// <summary>
    /// Every file whose size or SHA-256 differs from the list is fetched in its cheapest offered form, rebuilt,
    /// checked and moved into place.
    /// </summary>
    private async Task SyncFilesAsync(FileManifest files, Uri filesBase, IProgress<UpdateProgress> progress, CancellationToken cancellation)
    {
        var plans = new List<FilePlan>();
        for (int i = 0; i < files.Files.Count; i++)
        {
            FileEntry entry = files.Files[i];
            // The fraction counts files checked, not bytes: the third of ten files reports 0.2.
            progress.Report(new(UpdateStage.Verifying, $"Checking {entry.Path}", i / (double)files.Files.Count));
            string target = LocalPath(entry.Path);
            // The hash is taken even when the size already differs, because Plan needs it to
            // choose a delta or a patch.
            string? localHash = File.Exists(target) ? await HashAsync(target, cancellation).ConfigureAwait(false) : null;
            // A file is skipped only when it exists and matches both the listed size and the
            // listed hash.
            if (localHash is not null && new FileInfo(target).Length == entry.Size && SameHash(localHash, entry.Sha256)) continue;
            plans.Add(Plan(entry, target, localHash));
        }
        // With nothing to fetch, no disk check is made and no staging folder is created.
        if (plans.Count == 0) return;

        // Bytes are the planned download sizes, not the final file sizes, so a file fetched as a
        // small delta adds only the delta's size.
        long bytes = plans.Sum(plan => plan.Bytes);
        DiskSpace.Ensure(InstallRoot, bytes);
        var tracker = new DeltaProgress(bytes, plans.Count, progress);
        // One pace object is shared by every file's downloads.
        var pace = new DownloadPace();
        string staging = Directory.CreateDirectory(At(StagingName)).FullName;
        try
        {
            // Each file gets its own subfolder named by a fresh GUID, so concurrent files never
            // share blob names or "rebuilt". The first failure stops the rest, and the finally
            // removes staging either way.
            await ForEachBoundedAsync(plans, ParallelFiles, (plan, token) =>
                FetchFileAsync(plan, filesBase, Path.Combine(staging, Guid.NewGuid().ToString("N")), tracker, pace, token),
                cancellation).ConfigureAwait(false);
        }
        finally
        {
            TryDeleteFolder(staging);
        }
    }

    private enum FileForm { Delta, Patch, Wire, Whole }

    private sealed record FilePlan(FileEntry Entry, string Target, FileForm Form, long Bytes);

    /// <summary>The cheapest form to fetch: a delta or patch from the local file's hash, else wire, else whole.</summary>
    private static FilePlan Plan(FileEntry entry, string target, string? localHash)
    {
        // Whole is always present, so MinBy never sees an empty list. On a tie the earliest entry
        // wins, in the order whole, wire, delta, patch. With whole 10 MB, wire 4 MB and delta 1
        // MB, the delta is chosen.
        var forms = new List<(FileForm Form, long Bytes)> { (FileForm.Whole, entry.Size) };
        if (entry.Wire is { } wire) forms.Add((FileForm.Wire, wire.Size));
        // A delta or patch rebuilds from one exact source file, so it is offered only when its
        // FromSha256 equals the local file's current hash.
        if (localHash is not null && entry.Delta is { } delta && SameHash(delta.FromSha256, localHash))
            forms.Add((FileForm.Delta, delta.Size));
        if (localHash is not null && entry.Patch is { } patch && SameHash(patch.FromSha256, localHash))
            forms.Add((FileForm.Patch, patch.Chunks.Sum(chunk => chunk.Size)));
        (FileForm form, long bytes) = forms.MinBy(candidate => candidate.Bytes);
        return new FilePlan(entry, target, form, bytes);
    }

    private async Task FetchFileAsync(FilePlan plan, Uri filesBase, string folder, DeltaProgress tracker, DownloadPace pace,
        CancellationToken cancellation)
    {
        FileEntry entry = plan.Entry;
        // This folder belongs to this file alone; the finally removes it on success and on
        // failure.
        Directory.CreateDirectory(folder);
        try
        {
            DownloadEvents events = Events(tracker, entry.Path);
            // Each blob is addressed by its SHA-256 under the files base and saved under that
            // name, which is how Apply later finds patch chunks.
            async Task<string> BlobAsync(string sha256, long size)
            {
                string path = Path.Combine(folder, sha256);
                string hash = await Downloader.FetchAsync(Downloader.Streams, new Uri(filesBase, sha256), path, size, Streams,
                    events, cancellation, pace: pace).ConfigureAwait(false);
                if (!SameHash(hash, sha256))
                    throw new InvalidOperationException($"The download of {entry.Path} did not match its published hash.");
                return path;
            }

            string rebuilt = Path.Combine(folder, "rebuilt");
            switch (plan.Form)
            {
                case FileForm.Delta:
                    // The current target is only read here; it is replaced at the move below, once
                    // the rebuilt file has passed its hash check.
                    BinaryPatch.ApplyDelta(plan.Target, await BlobAsync(entry.Delta!.Sha256, entry.Delta.Size).ConfigureAwait(false), rebuilt, entry.Size);
                    break;
                case FileForm.Patch:
                    foreach (PatchChunk chunk in entry.Patch!.Chunks)
                        await BlobAsync(chunk.Sha256, chunk.Size).ConfigureAwait(false);
                    BinaryPatch.Apply(plan.Target, entry.Patch, sha256 => Path.Combine(folder, sha256), rebuilt);
                    break;
                case FileForm.Wire:
                    BinaryPatch.DecompressWire(await BlobAsync(entry.Wire!.Sha256, entry.Wire.Size).ConfigureAwait(false), rebuilt, entry.Size);
                    break;
                default:
                    // A whole file is its own rebuilt result, with no copy.
                    rebuilt = await BlobAsync(entry.Sha256, entry.Size).ConfigureAwait(false);
                    break;
            }
            // A whole file was already checked against its hash as it downloaded.
            if (plan.Form != FileForm.Whole && !SameHash(await HashAsync(rebuilt, cancellation).ConfigureAwait(false), entry.Sha256))
                throw new InvalidOperationException($"{entry.Path} did not match its published hash once rebuilt.");
            // New files may sit in folders the install does not have yet.
            Directory.CreateDirectory(Path.GetDirectoryName(plan.Target)!);
            // If any step above throws, the installed file is left as it was.
            File.Move(rebuilt, plan.Target, overwrite: true);
            tracker.FileDone();
        }
        finally
        {
            TryDeleteFolder(folder);
        }
    }

    /// <summary>
    /// Maps the downloader's callbacks onto the tracker (bytes added, a dropped part, a reopened
    /// part), tagging each with the path for the log.
    /// </summary>
    private static DownloadEvents Events(DeltaProgress tracker, string path) => new(
        tracker.Add,
        at => tracker.Dropped(path, at),
        (at, rate, best) => tracker.Reopened(path, at, rate, best));

    /// <summary>Removes the files the install record lists and the launcher's own files, then folders left empty.
    /// Anything else in the folder stays.</summary>
    public void Uninstall(ClientManifest? manifest)
    {
        // Without a readable file record, only the executable is removed: the catalog's if it
        // names one, else the title's.
        IEnumerable<string> paths = ReadRecord<FileManifest>(RecordFilesName)?.Files.Select(file => file.Path)
            ?? [ExecutableOf(manifest)];
        // Files already gone are skipped; the launcher's own files are removed whether or not the
        // record lists them.
        foreach (string path in paths.Select(LocalPath)
            .Concat(new[] { RecordManifestName, RecordFilesName, IncompleteMarkerName, GameHandoff.PathFileName }.Select(At)))
        {
            if (File.Exists(path)) File.Delete(path);
        }
        TryDeleteFolder(At(StagingName));
        // A folder that never existed has nothing left to prune.
        if (!Directory.Exists(InstallRoot)) return;
        // Longest paths come first, so a child is removed before its parent is checked, and the
        // root comes last. Only empty folders go, so a folder holding a foreign file stays along
        // with every folder above it.
        foreach (string folder in Directory.EnumerateDirectories(InstallRoot, "*", SearchOption.AllDirectories)
            .OrderByDescending(folder => folder.Length).Append(InstallRoot))
        {
            if (!Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder);
        }
    }

    /// <summary>Starts the installed game in its folder, naming the title and handing on the launch token.</summary>
    public void Launch(ClientManifest manifest, string? token)
    {
        // Uses the catalog's executable when it names one, else the title's.
        string executable = At(ExecutableOf(manifest));
        if (!File.Exists(executable))
            throw new FileNotFoundException($"{Title.Name} is not installed in {InstallRoot}. Press Repair to fetch it again.", executable);
        // Without the shell, ArgumentList hands each value over as its own argument, so a token
        // with spaces stays whole.
        var start = new ProcessStartInfo { FileName = executable, WorkingDirectory = InstallRoot, UseShellExecute = false };
        start.ArgumentList.Add(AccountService.TitleArgument);
        start.ArgumentList.Add(Title.Id);
        if (token is not null)
        {
            start.ArgumentList.Add(AccountService.LaunchTokenArgument);
            start.ArgumentList.Add(token);
        }
        using Process started = Process.Start(start) ?? throw new InvalidOperationException($"{Title.Name} did not start.");
    }

    /// <summary>A process of one of the title's <see cref="GameTitle.ProcessNames"/> is running.</summary>
    public bool GameIsRunning() => Title.ProcessNames.Any(name =>
    {
        // Each Process holds a handle, so all are disposed once they have been counted.
        Process[] running = Process.GetProcessesByName(name);
        foreach (Process process in running) process.Dispose();
        return running.Length > 0;
    });

    /// <summary>The lowercase hex SHA-256 of a file, reporting (done, total) bytes as it reads.</summary>
    public static async Task<string> HashAsync(string path, CancellationToken cancellation, Action<long, long>? progress = null)
    {
        // A buffer size of 1 turns off the stream's own buffering; reads go straight into the 1
        // MiB buffer below.
        await using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1, FileOptions.Asynchronous | FileOptions.SequentialScan);
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        byte[] buffer = new byte[1024 * 1024];
        long done = 0, total = stream.Length;
        int read;
        while ((read = await stream.ReadAsync(buffer, cancellation).ConfigureAwait(false)) > 0)
        {
            hash.AppendData(buffer, 0, read);
            done += read;
            progress?.Invoke(done, total);
        }
        // Lowercase by convention; SameHash compares without regard to case anyway.
        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }

    /// <summary>
    /// Divides by 1024 twice and keeps one decimal: 1572864 bytes gives "1.5 MB".
    /// </summary>
    public static string Megabytes(long bytes) => $"{bytes / 1024.0 / 1024.0:F1} MB";

    /// <summary>The log line for a part reopened because it was too slow.</summary>
    public static string SlowPartNote(string path, long at, double rate, double best) =>
        $"Download of {path} reopened at {Megabytes(at)}: {TransferRate.FormatRate(rate)} against a best of {TransferRate.FormatRate(best)}.";

    /// <summary>A dropped or stalled connection, a timeout or a server's passing failure (5xx, 408, 429): worth
    /// resuming. A full disk or any other refusal is not.</summary>
    public static bool IsTransient(Exception error) => error switch
    {
        InsufficientSpaceException => false,
        HttpRequestException { StatusCode: { } status } =>
            (int)status >= 500 || status is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests,
        HttpRequestException => true,
        IOException io => io.HResult is not (unchecked((int)0x80070070) or unchecked((int)0x80070027)),
        OperationCanceledException { InnerException: TimeoutException } => true,
        TimeoutException => true,
        _ => false,
    };

    /// <summary>Runs <paramref name="body"/> for every item, at most <paramref name="degree"/> at once; the first
    /// failure stops the rest.</summary>
    public static Task ForEachBoundedAsync<T>(IEnumerable<T> items, int degree, Func<T, CancellationToken, Task> body,
        CancellationToken cancellation) =>
        Parallel.ForEachAsync(items, new ParallelOptions { MaxDegreeOfParallelism = degree, CancellationToken = cancellation },
            async (item, token) => await body(item, token).ConfigureAwait(false));

    /// <summary>
    /// An empty executable counts as none, just as a missing one does.
    /// </summary>
    private string ExecutableOf(ClientManifest? manifest) =>
        manifest?.Executable is { Length: > 0 } executable ? executable : Title.Executable;

    /// <summary>
    /// Joins the root with a fixed name; listed paths go through LocalPath instead.
    /// </summary>
    private string At(string name) => Path.Combine(InstallRoot, name);

    /// <summary>A listed path under the install root; one that would leave the root is refused.</summary>
    private string LocalPath(string path)
    {
        // The trailing separator stops a sibling from passing the prefix test: root "Games\X\"
        // does not prefix "Games\X2\a".
        string root = Path.GetFullPath(InstallRoot + Path.DirectorySeparatorChar);
        string full = Path.GetFullPath(Path.Combine(root, path.Replace('/', Path.DirectorySeparatorChar)));
        // "../Y/a" under root C:\Games\X\ normalizes to C:\Games\Y\a, which lacks the prefix and
        // is refused.
        return full.StartsWith(root, StringComparison.Ordinal)
            ? full
            : throw new InvalidOperationException($"The file list names a path outside the install: {path}");
    }

    private static Uri? Resolve(ClientManifest manifest, string? value, bool directory)
    {
        if (string.IsNullOrEmpty(value)) return null;
        // A folder address needs its trailing slash, or relative resolution would replace its last
        // segment.
        if (directory && !value.EndsWith('/')) value += "/";
        // A relative value resolves against the catalog's own address; an absolute one is used as
        // it is.
        return manifest.Source is { } source ? new Uri(source, value) : new Uri(value);
    }

    /// <summary>A document that could not be fetched or read.</summary>
    private static bool Unreadable(Exception error) =>
        error is HttpRequestException or JsonException or TaskCanceledException or UriFormatException;

    /// <summary>
    /// Hex hashes match whatever their case.
    /// </summary>
    private static bool SameHash(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The marker may be the first thing written in a fresh root, so the root is created first.
    /// Clearing an absent marker does not throw.
    /// </summary>
    private void SetIncomplete(bool incomplete)
    {
        if (incomplete)
        {
            Directory.CreateDirectory(InstallRoot);
            File.WriteAllText(At(IncompleteMarkerName), "");
        }
        else File.Delete(At(IncompleteMarkerName));
    }

    /// <summary>
    /// Gives null for a missing file (FileNotFoundException is an IOException), an unreadable one,
    /// invalid JSON, or a literal null.
    /// </summary>
    private T? ReadRecord<T>(string name) where T : class
    {
        try
        {
            return JsonSerializer.Deserialize<T>(File.ReadAllText(At(name)));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Overwrites the previous record in full.
    /// </summary>
    private void WriteRecord<T>(string name, T record) =>
        File.WriteAllText(At(name), JsonSerializer.Serialize(record, RecordFormat));

    /// <summary>
    /// Failures are ignored, so a staging folder that could not be removed is swept again on the
    /// next run or at uninstall.
    /// </summary>
    private static void TryDeleteFolder(string folder)
    {
        try { if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
