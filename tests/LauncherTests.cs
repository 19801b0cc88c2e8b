/*
 * Tests the launcher's own update, its command-line handoff, chunked binary patches, settings and
 * install folders, the news feed and the error log. Most tests start a Sandbox, so the launcher's
 * environment points at StubHost and a temporary data folder. Files a test serves are written into
 * box.Served before the call that fetches them. BinaryPatchTests needs no host, so it works in its
 * own temporary folder and removes it in finally.
 */
using System.Text.Json;
using Xunit;

namespace Virtue.Launcher.Tests;

public sealed class LauncherSelfUpdateTests
{
    /// <summary>
    /// The folder where a prepared launcher update is kept, under the sandbox data root.
    /// </summary>
    private static string Updates(Sandbox box) => Path.Combine(box.DataRoot, "launcher-updates");

    /// <summary>
    /// Writes the manifest that StubHost serves at the address Sandbox put in
    /// VIRTUE_LAUNCHER_MANIFEST_URL; its download URL points at launcher.bin on the same host.
    /// </summary>
    private static void Manifest(Sandbox box, string version, string sha256, long size) =>
        File.WriteAllText(box.InServed("launcher-manifest.json"), JsonSerializer.Serialize(new LauncherReleaseManifest
        {
            Version = version, File = LauncherUpdateService.CanonicalFileName, Url = box.Host.Address + "launcher.bin",
            Sha256 = sha256, SizeBytes = size,
        }));

    [Fact]
    public async Task CurrentManifestStartsNothing()
    {
        await using var box = await Sandbox.StartAsync();
        // Version 0.0.1 comes with a hash and a size that match no served file, and launcher.bin
        // is never written here; the call must still return false without throwing.
        Manifest(box, "0.0.1", new string('a', 64), 2 * 1024 * 1024);

        Assert.False(await new LauncherUpdateService(LauncherConfig.LauncherManifestUrl)
            .CheckAndStartAsync(new Recorder<LauncherUpdateProgress>(), CancellationToken.None));
    }

    [Fact]
    public async Task InvalidManifestAndMismatchedDownloadThrowAndLeaveNothing()
    {
        await using var box = await Sandbox.StartAsync();
        var service = new LauncherUpdateService(LauncherConfig.LauncherManifestUrl);
        // A manifest holding only a version must be refused with InvalidOperationException.
        File.WriteAllText(box.InServed("launcher-manifest.json"), """{ "version": "1.0" }""");
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.CheckAndStartAsync(new Recorder<LauncherUpdateProgress>(), CancellationToken.None));

        byte[] launcher = Sandbox.Random(1024 * 1024, 11);
        File.WriteAllBytes(box.InServed("launcher.bin"), launcher);
        // Version 999.0.0 makes the service fetch the 1 MiB file, which lacks the stated hash. The
        // error must mention the hash, and the updates folder must exist yet be empty, or the
        // enumeration would throw DirectoryNotFoundException.
        Manifest(box, "999.0.0", new string('0', 64), launcher.Length);
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => service.CheckAndStartAsync(new Recorder<LauncherUpdateProgress>(), CancellationToken.None));
        Assert.Contains("hash", error.Message);
        Assert.Empty(Directory.EnumerateFileSystemEntries(Updates(box)));
    }

    [Fact]
    public async Task CleanupArgumentsRemoveAPreparedUpdate()
    {
        await using var box = await Sandbox.StartAsync();
        string prepared = Path.Combine(Directory.CreateDirectory(Updates(box)).FullName, "launcher-9.9.9-0123.exe");
        File.WriteAllText(prepared, "new launcher");

        // The old launcher path names a file that does not exist; the call must return false and
        // still delete the prepared file.
        Assert.False(LauncherUpdateService.HandleBootstrapArguments(
            ["--cleanup-launcher-update", prepared, Path.Combine(box.Root, "virtue-launcher-old.exe"), "999999"]));
        Assert.False(File.Exists(prepared));
    }
}

public sealed class GameHandoffTests
{
    [Fact]
    public void UpdateAndPlayNamesItsTitleInEitherForm()
    {
        // The title can follow the flag as a separate argument or as --title=; without
        // --update-and-play the arguments are not a handoff request.
        Assert.True(GameHandoff.RequestsUpdateAndPlay(["--update-and-play", "--title", "wrong-alley"]));
        Assert.False(GameHandoff.RequestsUpdateAndPlay(["--title=wrong-alley"]));
        Assert.Same(GameTitles.WrongAlley, GameHandoff.RequestedTitle(["--update-and-play", "--title", "wrong-alley"]));
        Assert.Same(GameTitles.DarkContrition, GameHandoff.RequestedTitle(["--update-and-play", "--title=dark-contrition"]));
        Assert.Null(GameHandoff.RequestedTitle(["--update-and-play", "--title=pong"]));
        // With the flag but no title the request falls back to Virtue Sekai, while an unknown
        // title such as pong gives null.
        Assert.Same(GameTitles.VirtueSekai, GameHandoff.RequestedTitle(["--update-and-play"]));
    }
}

public sealed class BinaryPatchTests
{
    [Fact]
    public void ChunkPatchRebuildsTheFileAndATamperedChunkIsRefused()
    {
        string folder = Directory.CreateTempSubdirectory("virtue-patch-").FullName;
        try
        {
            // next is 200,003 bytes: the first 50,000 bytes of old, three new bytes 1, 2 and 3,
            // then the remaining 150,000 bytes.
            byte[] old = Sandbox.Random(200_000, 21), next = [.. old[..50_000], 1, 2, 3, .. old[50_000..]];
            string oldPath = Path.Combine(folder, "old"), newPath = Path.Combine(folder, "new"), blobs = Path.Combine(folder, "blobs");
            File.WriteAllBytes(oldPath, old);
            File.WriteAllBytes(newPath, next);
            // Create writes the patch's chunks into blobs, and Apply reads them back by their
            // SHA-256 names through the callback, as the lookup of Chunks[0] below relies on.
            PatchEntry patch = Assert.IsType<PatchEntry>(BinaryPatch.Create(oldPath, newPath, blobs));

            string rebuilt = Path.Combine(folder, "rebuilt");
            BinaryPatch.Apply(oldPath, patch, sha => Path.Combine(blobs, sha), rebuilt);
            Assert.Equal(next, File.ReadAllBytes(rebuilt));

            // A patch abandoned for its size keeps the chunk that the earlier patch shares with it.
            Assert.Null(BinaryPatch.Create(oldPath, newPath, blobs, maxRatio: 0));
            BinaryPatch.Apply(oldPath, patch, sha => Path.Combine(blobs, sha), rebuilt);
            Assert.Equal(next, File.ReadAllBytes(rebuilt));

            string chunk = Path.Combine(blobs, patch.Chunks[0].Sha256);
            byte[] tampered = File.ReadAllBytes(chunk);
            // Flipping the lowest bit of the chunk's last byte keeps its size but changes its
            // content, and Apply must refuse it.
            tampered[^1] ^= 1;
            File.WriteAllBytes(chunk, tampered);
            Assert.Throws<InvalidOperationException>(() => BinaryPatch.Apply(oldPath, patch, sha => Path.Combine(blobs, sha), rebuilt));
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }
}

public sealed class SettingsAndContentTests
{
    [Fact]
    public async Task SettingsAreSavedAndLoadedBack()
    {
        await using var box = await Sandbox.StartAsync();
        // No settings file exists yet, so Load gives defaults, in which AutoUpdate is on.
        Assert.True(LauncherSettings.Load().AutoUpdate);

        // Only Dark Contrition gets an install root here, and ResolveInstallRoot must return it
        // after the save and load.
        LauncherSettingsData saved = new LauncherSettingsData { AutoUpdate = false, SelectedTitle = GameTitles.WrongAlleyId }
            .WithInstallRoot(GameTitles.DarkContritionId, Path.Combine(box.Root, "Elsewhere"));
        Assert.True(LauncherSettings.TrySave(saved));

        LauncherSettingsData loaded = LauncherSettings.Load();
        Assert.False(loaded.AutoUpdate);
        Assert.Equal(GameTitles.WrongAlleyId, loaded.SelectedTitle);
        Assert.Equal(Path.Combine(box.Root, "Elsewhere"), LauncherSettings.ResolveInstallRoot(loaded, GameTitles.DarkContrition));

        // A settings file that is not JSON loads as defaults instead of throwing.
        File.WriteAllText(Path.Combine(box.DataRoot, "launcher-settings.json"), "{ not json");
        Assert.True(LauncherSettings.Load().AutoUpdate);
    }

    [Fact]
    public async Task InstallRootIsFoundInTheAppDataRootElseTheDefault()
    {
        await using var box = await Sandbox.StartAsync();
        var defaults = new LauncherSettingsData();
        // With no saved root and no game present, the root is VIRTUE_GAMES_ROOT (Root/games) plus
        // DarkContrition.
        Assert.Equal(Path.Combine(box.Root, "games", "DarkContrition"), LauncherSettings.ResolveInstallRoot(defaults, GameTitles.DarkContrition));

        string appData = GameTitles.DarkContrition.AppDataInstallRoot;
        // Once DarkContrition.exe exists under the title's AppData root, that folder wins over the
        // default.
        Directory.CreateDirectory(appData);
        File.WriteAllText(Path.Combine(appData, "DarkContrition.exe"), "game");
        Assert.Equal(appData, LauncherSettings.ResolveInstallRoot(defaults, GameTitles.DarkContrition));
    }

    [Fact]
    public async Task ChosenFolderIsAdjustedAndAnotherTitlesRootRefused()
    {
        await using var box = await Sandbox.StartAsync();
        var settings = new LauncherSettingsData();
        string parent = Path.Combine(box.Root, "Games");
        // A chosen parent gets WrongAlley appended; a folder already named WrongAlley is kept as
        // it is.
        Assert.Equal(Path.Combine(parent, "WrongAlley"), LauncherSettings.ResolveInstallRootFromSelection(parent, GameTitles.WrongAlley));
        Assert.Equal(Path.Combine(parent, "WrongAlley"), LauncherSettings.ResolveInstallRootFromSelection(Path.Combine(parent, "WrongAlley"), GameTitles.WrongAlley));

        Assert.True(LauncherSettings.TryValidateInstallRoot(Path.Combine(parent, "WrongAlley"), GameTitles.WrongAlley, settings, out string? problem));
        Assert.Null(problem);
        string sekai = LauncherSettings.ResolveInstallRoot(settings, GameTitles.VirtueSekai);
        // Virtue Sekai's resolved root is refused for Wrong Alley, and the problem text names
        // Virtue Sekai.
        Assert.False(LauncherSettings.TryValidateInstallRoot(sekai, GameTitles.WrongAlley, settings, out problem));
        Assert.Contains("Virtue Sekai", problem);
        File.WriteAllText(Path.Combine(box.Root, "a-file"), "");
        // A path that runs through an existing file cannot be a folder, so validation fails and
        // sets a problem.
        Assert.False(LauncherSettings.TryValidateInstallRoot(Path.Combine(box.Root, "a-file", "WrongAlley"), GameTitles.WrongAlley, settings, out problem));
        Assert.NotNull(problem);
    }

    [Fact]
    public async Task FeedIsReadFromTheTitlesHostAndAnythingWrongGivesEmpty()
    {
        await using var box = await Sandbox.StartAsync();
        Directory.CreateDirectory(box.InServed("titles", "virtue-sekai"));
        Directory.CreateDirectory(box.InServed("titles", "wrong-alley"));
        string feed = """
            { "schema": "virtue-sekai.launcher-content/v1",
              "news": [ { "title": "Patch 1.1", "date": "2026-12-01", "summary": "Fixes", "url": "https://first-game.example/n/1" } ],
              "forumPosts": [ { "title": "Guild hall", "url": "https://first-game.example/f/1" } ],
              "gallery": [ { "title": "Night", "image": "https://first-game.example/night.jpg", "url": "https://first-game.example/" } ] }
            """;
        File.WriteAllText(box.InServed("titles", "virtue-sekai", "launcher-content.json"), feed);
        File.WriteAllText(box.InServed("titles", "wrong-alley", "launcher-content.json"), feed);

        LauncherFeed sekai = await LauncherContentService.LoadAsync(GameTitles.VirtueSekai, CancellationToken.None);
        Assert.Equal("Patch 1.1", Assert.Single(sekai.News).Title);
        Assert.Equal("https://first-game.example/f/1", Assert.Single(sekai.ForumPosts).Url);
        Assert.Equal("https://first-game.example/night.jpg", Assert.Single(sekai.Gallery!).Image);

        // The same feed file, whose schema names virtue-sekai, gives the shared Empty for Wrong
        // Alley. Dark Contrition has no feed file and gets Empty too.
        Assert.Same(LauncherContentService.Empty, await LauncherContentService.LoadAsync(GameTitles.WrongAlley, CancellationToken.None));
        Assert.Same(LauncherContentService.Empty, await LauncherContentService.LoadAsync(GameTitles.DarkContrition, CancellationToken.None));
        // Moves the titles root to port 1 on loopback, where the fetch is expected to fail; that
        // failure must also give Empty rather than throw.
        Environment.SetEnvironmentVariable("VIRTUE_TITLES_ROOT", "http://127.0.0.1:1/titles/");
        Assert.Same(LauncherContentService.Empty, await LauncherContentService.LoadAsync(GameTitles.VirtueSekai, CancellationToken.None));
    }

    [Fact]
    public async Task ErrorLogAppendsAndStartsAfreshPastItsSize()
    {
        await using var box = await Sandbox.StartAsync();
        string? path = ErrorLog.Write(new InvalidOperationException("first failure"));
        Assert.Equal(ErrorLog.Path, path);
        ErrorLog.Note("second line");
        string log = File.ReadAllText(ErrorLog.Path);
        Assert.Contains("first failure", log);
        Assert.Contains("second line", log);

        // 600 KiB of filler (614,400 characters) pushes the log past its limit. The next Note must
        // then start a fresh file holding just that line, under 1 KiB.
        File.AppendAllText(ErrorLog.Path, new string('x', 600 * 1024));
        ErrorLog.Note("after the limit");
        Assert.EndsWith("after the limit" + Environment.NewLine, File.ReadAllText(ErrorLog.Path));
        Assert.True(new FileInfo(ErrorLog.Path).Length < 1024);
    }
}
