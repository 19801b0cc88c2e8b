/*
 * Updates the launcher in place by passing control through three processes. The running launcher
 * fetches and validates a release manifest, downloads the newer build into a private update
 * folder, checks its size and SHA-256, and starts it with apply arguments. That copy waits for its
 * parent to exit, moves itself over the canonical executable and starts it with cleanup arguments.
 * The restarted launcher then deletes the temporary copy and any differently named old launcher
 * from the same folder. HandleBootstrapArguments must run at startup so that the second and third
 * steps happen.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;

namespace Virtue.Launcher;

/// <summary>
/// Maps the lowercase JSON keys of the release manifest. The empty-string defaults make a missing
/// field fail the checks in FetchManifestAsync instead of arriving as null.
/// </summary>
public sealed record LauncherReleaseManifest
{
    [System.Text.Json.Serialization.JsonPropertyName("version")]
    public string Version { get; init; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("file")]
    public string File { get; init; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("url")]
    public string Url { get; init; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("sha256")]
    public string Sha256 { get; init; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("sizeBytes")]
    public long SizeBytes { get; init; }
}

public enum LauncherUpdateStage { Checking, Current, Downloading, Verifying, Restarting }

/// <summary>
/// Fraction runs from 0 to 1 during a stage. It is NaN for Restarting, where there is no measurable
/// amount of work.
/// </summary>
public sealed record LauncherUpdateProgress(
    LauncherUpdateStage Stage,
    string Message,
    double Fraction);

public sealed class LauncherUpdateService
{
    public const string CanonicalFileName = "virtue-launcher.exe";
    /// <summary>
    /// Manifests declaring fewer than 1 MiB or more than 300 MiB are rejected before anything is
    /// downloaded.
    /// </summary>
    private const long MinimumLauncherBytes = 1L * 1024 * 1024;
    private const long MaximumLauncherBytes = 300L * 1024 * 1024;
    private readonly Uri _manifestUri;
    /// <summary>
    /// Accepts exactly three numeric parts, such as "1.4.0", so a manifest can never state a
    /// revision number.
    /// </summary>
    private static readonly Regex VersionPattern = new(@"^[0-9]+\.[0-9]+\.[0-9]+$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Lowercase hex only, because the hash check compares strings ordinally.
    /// </summary>
    private static readonly Regex Sha256Pattern = new(@"^[0-9a-f]{64}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// One shared client for the manifest and the download. The ten-minute timeout covers the whole
    /// executable transfer.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>
    /// Prepared executables must sit under this folder or the legacy one before
    /// RequirePreparedUpdatePath lets them run.
    /// </summary>
    private static string UpdateRoot => Path.Combine(LauncherConfig.DataRoot, "launcher-updates");
    private static string LegacyUpdateRoot => Path.Combine(LauncherConfig.LegacySekaiDataRoot, "launcher-updates");

    public LauncherUpdateService(string manifestUrl)
    {
        // Only HTTPS is accepted here, or plain HTTP on a loopback address, as decided by
        // SecureWebUri.
        if (!Uri.TryCreate(manifestUrl, UriKind.Absolute, out var uri) || !SecureWebUri(uri))
            throw new ArgumentException("The launcher manifest URL must be HTTPS.", nameof(manifestUrl));
        _manifestUri = uri;
    }

    public string CurrentDisplayVersion => DisplayVersion(CurrentVersion);
    public Version CurrentVersion => Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0, 0, 0);

    public async Task<bool> CheckAndStartAsync(IProgress<LauncherUpdateProgress> progress, CancellationToken cancellation)
    {
        progress.Report(new(LauncherUpdateStage.Checking, "Checking launcher version", 0));
        var manifest = await FetchManifestAsync(cancellation).ConfigureAwait(false);
        // Nothing is downloaded or written unless the manifest version is strictly greater than
        // the running one.
        if (!IsNewer(manifest.Version, CurrentVersion))
        {
            progress.Report(new(LauncherUpdateStage.Current, $"Launcher {CurrentDisplayVersion} is current", 1));
            return false;
        }

        string current = Path.GetFullPath(Environment.ProcessPath
            ?? throw new InvalidOperationException("The launcher executable path is unavailable."));
        string directory = Path.GetDirectoryName(current)
            ?? throw new InvalidOperationException("The launcher executable has no containing folder.");
        // Fails early, before downloading, if the launcher folder cannot take the replacement
        // file.
        ProveDirectoryWritable(directory);
        Directory.CreateDirectory(UpdateRoot);
        // The GUID keeps repeated or concurrent attempts from colliding on the same file name.
        string download = Path.Combine(UpdateRoot, $"launcher-{manifest.Version}-{Guid.NewGuid():N}.download");
        // Swaps only the extension, so "launcher-1.4.0-<guid>.download" becomes
        // "launcher-1.4.0-<guid>.exe". That is the "launcher-" prefix and ".exe" extension that
        // RequirePreparedUpdatePath later demands.
        string prepared = Path.ChangeExtension(download, ".exe");
        try
        {
            await DownloadAsync(manifest, download, progress, cancellation).ConfigureAwait(false);
            progress.Report(new(LauncherUpdateStage.Verifying, "Verifying launcher update", 0));
            string hash = await UpdateService.HashAsync(download, cancellation, (done, total) =>
                progress.Report(new(LauncherUpdateStage.Verifying, $"Verifying launcher: {done:N0}/{total:N0} bytes", total > 0 ? done / (double)total : 0)))
                .ConfigureAwait(false);
            // Ordinal comparison works because the manifest hash already matched Sha256Pattern.
            if (!string.Equals(hash, manifest.Sha256, StringComparison.Ordinal))
                throw new InvalidOperationException("The launcher update did not match its published hash.");
            // The file gets an .exe name only after the hash matches, so an unverified download is
            // never in a runnable form.
            File.Move(download, prepared, overwrite: true);

            string target = Path.Combine(directory, CanonicalFileName);
            var start = new ProcessStartInfo
            {
                FileName = prepared,
                UseShellExecute = true,
                WorkingDirectory = UpdateRoot,
            };
            // These four arguments match the "--apply-launcher-update" branch of
            // HandleBootstrapArguments: the canonical target, the current path that becomes
            // "previous", and this process id for the updater to wait on.
            foreach (string argument in new[]
            {
                "--apply-launcher-update",
                target,
                current,
                Environment.ProcessId.ToString(CultureInfo.InvariantCulture),
            })
                start.ArgumentList.Add(argument);
            if (Process.Start(start) is null)
                throw new InvalidOperationException("The verified launcher updater did not start.");
            // Returning true tells the caller to exit. The updater cannot replace the old file
            // while this process holds it.
            progress.Report(new(LauncherUpdateStage.Restarting, $"Restarting with launcher {manifest.Version}", double.NaN));
            return true;
        }
        catch
        {
            // Any failure, including cancellation, removes both the partial download and the
            // renamed copy before the exception is rethrown.
            TryDelete(download);
            TryDelete(prepared);
            throw;
        }
    }

    public static bool IsNewer(string candidate, Version current)
    {
        if (candidate is null || !VersionPattern.IsMatch(candidate) || !Version.TryParse(candidate, out Version? parsed))
            throw new InvalidOperationException("The launcher manifest has an invalid version.");
        return parsed > current;
    }

    /// <summary>
    /// Returns true only for the apply step, which means the process should stop. After cleanup it
    /// returns false so the new launcher continues its normal startup.
    /// </summary>
    public static bool HandleBootstrapArguments(string[] args)
    {
        if (args.Length == 4 && args[0] == "--apply-launcher-update")
        {
            ApplyPreparedUpdate(args[1], args[2], ParseProcessId(args[3]));
            return true;
        }
        if (args.Length == 4 && args[0] == "--cleanup-launcher-update")
            CleanupPreparedUpdate(args[1], args[2], ParseProcessId(args[3]));
        return false;
    }

    private async Task<LauncherReleaseManifest> FetchManifestAsync(CancellationToken cancellation)
    {
        string text = await ManifestRequest.ReadAsync(Http, _manifestUri, cancellation).ConfigureAwait(false);
        // A JSON null literal yields null here, which the next check rejects.
        var manifest = JsonSerializer.Deserialize<LauncherReleaseManifest>(text);
        if (manifest is null || !VersionPattern.IsMatch(manifest.Version) || string.IsNullOrWhiteSpace(manifest.File)
            || !Sha256Pattern.IsMatch(manifest.Sha256) || manifest.SizeBytes is < MinimumLauncherBytes or > MaximumLauncherBytes
            || !Uri.TryCreate(manifest.Url, UriKind.Absolute, out Uri? url) || !SecureWebUri(url))
            throw new InvalidOperationException("The launcher update manifest is missing or invalid.");
        return manifest;
    }

    private static async Task DownloadAsync(LauncherReleaseManifest manifest, string destination,
        IProgress<LauncherUpdateProgress> progress, CancellationToken cancellation)
    {
        using HttpResponseMessage response = await Http.GetAsync(manifest.Url, HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // When the server sends no Content-Length, the manifest size is assumed. The byte count in
        // the loop below still enforces the limit.
        long expected = response.Content.Headers.ContentLength ?? manifest.SizeBytes;
        if (expected != manifest.SizeBytes) throw new InvalidOperationException("The launcher download size differs from its manifest.");
        await using Stream source = await response.Content.ReadAsStreamAsync(cancellation).ConfigureAwait(false);
        await using FileStream target = File.Create(destination);
        byte[] buffer = new byte[81920];
        long copied = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, cancellation).ConfigureAwait(false)) > 0)
        {
            copied += read;
            // Checked before writing, so no more than the published size ever reaches disk.
            if (copied > manifest.SizeBytes) throw new InvalidOperationException("The launcher download exceeded its published size.");
            await target.WriteAsync(buffer.AsMemory(0, read), cancellation).ConfigureAwait(false);
            progress.Report(new(LauncherUpdateStage.Downloading,
                $"Updating launcher {Megabytes(copied)} of {Megabytes(manifest.SizeBytes)}",
                copied / (double)manifest.SizeBytes));
        }
        // Catches a stream that ends early, whether or not a length header was sent.
        if (copied != manifest.SizeBytes) throw new InvalidOperationException("The launcher download ended before its published size.");
    }

    /// <summary>
    /// Runs inside the prepared copy. The path checks come before the try, so a rejected path
    /// throws instead of showing the warning dialog.
    /// </summary>
    private static void ApplyPreparedUpdate(string targetInput, string previousInput, int parentProcessId)
    {
        string current = Path.GetFullPath(Environment.ProcessPath
            ?? throw new InvalidOperationException("The updater executable path is unavailable."));
        string target = Path.GetFullPath(targetInput);
        string previous = Path.GetFullPath(previousInput);
        RequirePreparedUpdatePath(current);
        RequireSafeReplacementPaths(target, previous);
        try
        {
            // The old launcher still has its file open until it exits, so replacement has to wait
            // for it.
            WaitForExit(parentProcessId);
            // Copies this process's own executable, because the running image cannot be moved.
            ReplaceAtomicallyWithRetry(current, target);
            var start = new ProcessStartInfo
            {
                FileName = target,
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(target),
            };
            // Passes this updater's path and process id so the restarted launcher can wait for it
            // to exit and then delete it.
            foreach (string argument in new[] { "--cleanup-launcher-update", current, previous, Environment.ProcessId.ToString(CultureInfo.InvariantCulture) })
                start.ArgumentList.Add(argument);
            if (Process.Start(start) is null)
                throw new InvalidOperationException("The updated launcher did not restart.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            MessageBox.Show("The launcher update could not replace the old file. You can keep using the existing launcher.\n\n" + ex.Message,
                "VIRTUE launcher update", MessageBoxButton.OK, MessageBoxImage.Warning);
            // On failure, restarts the old launcher if it is still there, so the user is not left
            // without one.
            if (File.Exists(previous))
                Process.Start(new ProcessStartInfo { FileName = previous, UseShellExecute = true });
        }
    }

    private static void CleanupPreparedUpdate(string temporaryInput, string previousInput, int updaterProcessId)
    {
        string temporary = Path.GetFullPath(temporaryInput);
        string previous = Path.GetFullPath(previousInput);
        // If no process path is available, the bare canonical name resolves against the working
        // directory.
        string replacementTarget = Path.GetFullPath(Environment.ProcessPath ?? CanonicalFileName);
        RequirePreparedUpdatePath(temporary);
        WaitForExit(updaterProcessId);
        TryDelete(temporary);
        // The old file is deleted only if it differs from the running file, sits in the same
        // folder and is named virtue-launcher*.exe. Example: after "virtue-launcher (1).exe"
        // updates, it is removed, while an old file already named virtue-launcher.exe is left,
        // since it is now the new build.
        if (!string.Equals(previous, replacementTarget, StringComparison.OrdinalIgnoreCase)
            && string.Equals(Path.GetDirectoryName(previous), Path.GetDirectoryName(replacementTarget), StringComparison.OrdinalIgnoreCase)
            && Path.GetFileName(previous).StartsWith("virtue-launcher", StringComparison.OrdinalIgnoreCase)
            && string.Equals(Path.GetExtension(previous), ".exe", StringComparison.OrdinalIgnoreCase))
            TryDelete(previous);
    }

    /// <summary>
    /// Requires the target to have the canonical name and to sit beside the previous launcher.
    /// </summary>
    private static void RequireSafeReplacementPaths(string target, string previous)
    {
        if (!string.Equals(Path.GetFileName(target), CanonicalFileName, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(Path.GetDirectoryName(target), Path.GetDirectoryName(previous), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The launcher replacement target is outside the current launcher folder.");
    }

    internal static void RequirePreparedUpdatePath(string path)
    {
        if (!new[] { UpdateRoot, LegacyUpdateRoot }.Any(folder =>
        {
            string normalized = Path.GetFullPath(folder);
            // The trailing separator stops a sibling folder such as "launcher-updates2" from
            // passing the prefix test.
            if (!normalized.EndsWith(Path.DirectorySeparatorChar)) normalized += Path.DirectorySeparatorChar;
            return path.StartsWith(normalized, StringComparison.OrdinalIgnoreCase);
        }) || !Path.GetFileName(path).StartsWith("launcher-", StringComparison.OrdinalIgnoreCase)
            || !string.Equals(Path.GetExtension(path), ".exe", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The prepared launcher update is outside its private update folder.");
    }

    /// <summary>
    /// Creating and deleting a uniquely named empty file tests write access directly. Failures are
    /// turned into an UnauthorizedAccessException that tells the user what to do.
    /// </summary>
    private static void ProveDirectoryWritable(string directory)
    {
        string probe = Path.Combine(directory, $".virtue-launcher-update-{Guid.NewGuid():N}.tmp");
        try { using var _ = File.Create(probe); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new UnauthorizedAccessException("The launcher cannot update itself in this folder. Move it to a folder you can write to.", ex);
        }
        finally { TryDelete(probe); }
    }

    internal static void ReplaceAtomicallyWithRetry(string source, string target)
    {
        // Staging the copy in the target's own folder keeps the final move on one volume, where it
        // is a rename that replaces the target in a single step.
        string sibling = Path.Combine(Path.GetDirectoryName(target)!, $".virtue-launcher-incoming-{Guid.NewGuid():N}.exe");
        Exception? last = null;
        try
        {
            File.Copy(source, sibling, overwrite: false);
            // Up to 40 attempts 250 ms apart, about ten seconds of waiting, while the old file
            // stays locked.
            for (int attempt = 0; attempt < 40; attempt++)
            {
                try { File.Move(sibling, target, overwrite: true); return; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    last = ex;
                    Thread.Sleep(250);
                }
            }
            throw new IOException("Windows kept the old launcher file locked.", last);
        }
        finally { TryDelete(sibling); }
    }

    /// <summary>
    /// Waits at most 60 seconds. GetProcessById throws ArgumentException when the id is not
    /// running, and that is treated as already exited.
    /// </summary>
    private static void WaitForExit(int processId)
    {
        try
        {
            using Process process = Process.GetProcessById(processId);
            process.WaitForExit(60_000);
        }
        catch (ArgumentException) { }
    }

    private static int ParseProcessId(string value)
    {
        if (!int.TryParse(value, out int processId) || processId <= 0)
            throw new InvalidOperationException("The launcher updater received an invalid process id.");
        return processId;
    }

    /// <summary>
    /// Returns the lowercase hex SHA-256 of the file, the same form as Sha256Pattern.
    /// </summary>
    private static async Task<string> HashAsync(string path, CancellationToken cancellation)
    {
        await using FileStream stream = File.OpenRead(path);
        byte[] hash = await SHA256.HashDataAsync(stream, cancellation).ConfigureAwait(false);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private static bool SecureWebUri(Uri uri)
        => uri.Scheme == Uri.UriSchemeHttps || (uri.IsLoopback && uri.Scheme == Uri.UriSchemeHttp);

    /// <summary>
    /// A missing build number (-1) is shown as 0, so a Version of 1.2 displays as "1.2.0".
    /// </summary>
    private static string DisplayVersion(Version version) => $"{version.Major}.{version.Minor}.{Math.Max(0, version.Build)}";
    /// <summary>
    /// Divides by 1024 twice; 1,572,864 bytes shows as "1.5 MB".
    /// </summary>
    private static string Megabytes(long bytes) => $"{bytes / 1024.0 / 1024.0:F1} MB";

    /// <summary>
    /// Delete errors are swallowed so that cleanup never hides the exception that triggered it.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
