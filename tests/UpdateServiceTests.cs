/*
 * Runs UpdateService against releases that Sandbox.Publish puts on StubHost, then checks install,
 * update, repair, uninstall and launch through the files in the install folder. Most tests first
 * install Version1 through InstallAsync. They then change the published release or the installed
 * files and compare the results byte for byte. Some tests rewrite the published file-manifest.json
 * or client-manifest.json in place to set up cheaper download forms, an oversized file, an
 * archive-only release or a catalog for another title.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Virtue.Launcher.Tests;

public sealed class UpdateServiceTests
{
    /// <summary>
    /// The files are 76,000 and 92,000 bytes of one phrase repeated, so c.txt changes completely
    /// between versions while staying highly repetitive.
    /// </summary>
    private static readonly byte[] Text1 = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("the plaza at dusk, ", 4000)));
    private static readonly byte[] Text2 = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("the cathedral at dawn; ", 4000)));

    /// <summary>
    /// A getter, so each use builds a fresh array; the seeds make the random files repeatable, and
    /// the list covers a nested folder and an empty file.
    /// </summary>
    private static (string Path, byte[] Bytes)[] Version1 =>
    [
        ("VirtueSekai.exe", Encoding.UTF8.GetBytes("game")),
        ("Data/a.pak", Sandbox.Random(300_000, 1)),
        ("Data/b.pak", Sandbox.Random(300_000, 2)),
        ("Data/sub/c.txt", Text1),
        ("d.bin", Sandbox.Random(50_000, 3)),
        ("empty.cfg", []),
    ];

    /// <summary>
    /// Publishes from Root/v{version} and installs into Root/install, which the update test later
    /// reads back as the old 1.0.0 files.
    /// </summary>
    private static async Task<UpdateService> InstallAsync(Sandbox box, (string Path, byte[] Bytes)[] files, string version = "1.0.0")
    {
        box.Publish(box.Game("v" + version, files), GameTitles.VirtueSekaiId, version);
        var updates = new UpdateService(GameTitles.VirtueSekai, Path.Combine(box.Root, "install"));
        await updates.InstallAsync(await updates.FetchManifestAsync(), new Recorder<UpdateProgress>());
        return updates;
    }

    private static void AssertInstalled(UpdateService updates, (string Path, byte[] Bytes)[] files)
    {
        foreach (var (path, bytes) in files) Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(updates.InstallRoot, path)));
    }

    [Fact]
    public async Task FreshInstallPlacesEveryFileAndRecordsTheRelease()
    {
        await using var box = await Sandbox.StartAsync();
        UpdateService updates = await InstallAsync(box, Version1);

        AssertInstalled(updates, Version1);
        Assert.Equal("1.0.0", updates.InstalledVersion);
        Assert.False(updates.UpdateIncomplete);
        // The install must record the running test process as the launcher to hand back to.
        Assert.Equal(Environment.ProcessPath, GameHandoff.ReadLauncherPath(updates.InstallRoot));
        using JsonDocument record = JsonDocument.Parse(File.ReadAllText(Path.Combine(updates.InstallRoot, "client-manifest.json")));
        // The record keeps the base URL of this version's files, here the host address plus
        // titles/virtue-sekai/1.0.0/.
        Assert.Equal(box.Host.Address + "titles/virtue-sekai/1.0.0/", record.RootElement.GetProperty("filesBaseUrl").GetString());
    }

    [Fact]
    public async Task UpdateFetchesEachChangedFileInItsCheapestForm()
    {
        await using var box = await Sandbox.StartAsync();
        UpdateService updates = await InstallAsync(box, Version1);
        string old = Path.Combine(box.Root, "v1.0.0");

        byte[] a = Sandbox.Random(300_000, 1);
        // a2 is a.pak with 1,000 new bytes inserted at offset 100,000, so it is 301,000 bytes. b2
        // is b.pak with the byte at 5,000 inverted. Both are rebuilt from the seeds Version1 used.
        byte[] a2 = [.. a[..100_000], .. Sandbox.Random(1000, 9), .. a[100_000..]];
        byte[] b2 = Sandbox.Random(300_000, 2);
        b2[5000] ^= 0xFF;
        (string Path, byte[] Bytes)[] version2 =
        [
            Version1[0], ("Data/a.pak", a2), ("Data/b.pak", b2), ("Data/sub/c.txt", Text2), ("d.bin", Sandbox.Random(50_000, 4)), Version1[5],
        ];
        string game = box.Game("v2.0.0", version2);
        box.Publish(game, GameTitles.VirtueSekaiId, "2.0.0");

        // The cheaper forms are published beside the whole files, and the whole files they replace are taken away,
        // so only the cheaper form can bring each one.
        string blobs = box.InServed("titles", "virtue-sekai", "2.0.0");
        string listPath = Path.Combine(blobs, "file-manifest.json");
        FileManifest list = JsonSerializer.Deserialize<FileManifest>(File.ReadAllText(listPath))!;
        // The with-expressions make a new record only for a.pak, b.pak and c.txt. Record equality
        // then makes cheaper != entry true exactly where a whole-file blob must be deleted.
        FileEntry Cheaper(FileEntry entry)
        {
            string from = Path.Combine(old, entry.Path), to = Path.Combine(game, entry.Path);
            FileEntry cheaper = entry.Path switch
            {
                "Data/a.pak" => entry with { Delta = Assert.IsType<DeltaEntry>(BinaryPatch.CreateDelta(from, to, blobs)) },
                "Data/b.pak" => entry with { Patch = Assert.IsType<PatchEntry>(BinaryPatch.Create(from, to, blobs)) },
                "Data/sub/c.txt" => entry with { Wire = Assert.IsType<WireEntry>(BinaryPatch.CreateWire(to, blobs)) },
                _ => entry,
            };
            if (cheaper != entry) File.Delete(Path.Combine(blobs, entry.Sha256));
            return cheaper;
        }
        // Overwrites the list that Publish wrote, so the next FetchManifestAsync sees the delta,
        // patch and wire forms.
        File.WriteAllText(listPath, JsonSerializer.Serialize(list with { Files = list.Files.Select(Cheaper).ToList() }));

        ClientManifest manifest = await updates.FetchManifestAsync();
        await updates.InstallAsync(manifest, new Recorder<UpdateProgress>());

        AssertInstalled(updates, version2);
        Assert.Equal("2.0.0", updates.InstalledVersion);
    }

    [Fact]
    public async Task RepairRestoresCorruptedAndDeletedFiles()
    {
        await using var box = await Sandbox.StartAsync();
        UpdateService updates = await InstallAsync(box, Version1);
        // a.pak keeps its size but gets other bytes, and c.txt is removed, so repair must catch
        // both a changed file and a missing one.
        File.WriteAllBytes(Path.Combine(updates.InstallRoot, "Data/a.pak"), Sandbox.Random(300_000, 7));
        File.Delete(Path.Combine(updates.InstallRoot, "Data/sub/c.txt"));

        await updates.RepairAsync(new Recorder<UpdateProgress>());

        AssertInstalled(updates, Version1);
        Assert.False(updates.UpdateIncomplete);
    }

    [Fact]
    public async Task UninstallRemovesTheInstallAndLeavesForeignFiles()
    {
        await using var box = await Sandbox.StartAsync();
        UpdateService updates = await InstallAsync(box, Version1);
        string foreign = Path.Combine(updates.InstallRoot, "Saves", "mine.sav");
        Directory.CreateDirectory(Path.GetDirectoryName(foreign)!);
        File.WriteAllText(foreign, "keep me");

        updates.Uninstall(await updates.FetchManifestAsync());

        Assert.False(updates.HasInstall);
        Assert.Null(updates.InstalledVersion);
        // The install's own folders must go, while Saves stays because of a file the release never
        // listed, and that file must be the only one left.
        Assert.False(Directory.Exists(Path.Combine(updates.InstallRoot, "Data")));
        Assert.Equal(["mine.sav"], Directory.EnumerateFileSystemEntries(updates.InstallRoot, "*", SearchOption.AllDirectories)
            .Where(File.Exists).Select(Path.GetFileName));
    }

    [Fact]
    public async Task LaunchStartsTheGameInItsFolderWithTitleAndToken()
    {
        await using var box = await Sandbox.StartAsync();
        (string, byte[])[] files = [("VirtueSekai.exe", Encoding.UTF8.GetBytes("#!/bin/sh\necho \"$@\" > \"$PWD/args.txt\"\n"))];
        UpdateService updates = await InstallAsync(box, files);
        string exe = Path.Combine(updates.InstallRoot, "VirtueSekai.exe");
        File.SetUnixFileMode(exe, File.GetUnixFileMode(exe) | UnixFileMode.UserExecute);

        updates.Launch(await updates.FetchManifestAsync(), "one-time-token");

        string args = Path.Combine(updates.InstallRoot, "args.txt");
        // Polls up to 100 times, 50 ms apart (5 seconds), until the file ends with echo's newline,
        // because the game runs apart from the test.
        for (int i = 0; i < 100 && !(File.Exists(args) && File.ReadAllText(args).EndsWith('\n')); i++) await Task.Delay(50);
        Assert.Equal("--virtue-title virtue-sekai --launch-token one-time-token\n", File.ReadAllText(args));
        File.Delete(exe);
        // With the executable gone, Launch must throw FileNotFoundException.
        Assert.Throws<FileNotFoundException>(() => updates.Launch(new ClientManifest(), null));
    }

    [Fact]
    public async Task ManifestCheckRefusesAnotherGameAndReadsReleaseAndWorldStatus()
    {
        await using var box = await Sandbox.StartAsync();
        void Catalog(string id, string json)
        {
            Directory.CreateDirectory(box.InServed("titles", id));
            File.WriteAllText(box.InServed("titles", id, "client-manifest.json"), json);
        }
        // Wrong Alley's catalog names Dark Contrition, Virtue Sekai's has an empty version, and
        // status.json reports the world as updating.
        Catalog("wrong-alley", """{ "version": "1.0.0", "title": "dark-contrition" }""");
        Catalog("dark-contrition", """{ "version": "1.0.0" }""");
        Catalog("virtue-sekai", """{ "version": "" }""");
        File.WriteAllText(box.InServed("status.json"), """{ "worldUpdating": true }""");

        await Assert.ThrowsAsync<InvalidOperationException>(() => new UpdateService(GameTitles.WrongAlley, box.Root).FetchManifestAsync());
        // A catalog that names no title is Virtue Sekai's.
        await Assert.ThrowsAsync<InvalidOperationException>(() => new UpdateService(GameTitles.DarkContrition, box.Root).FetchManifestAsync());
        var sekai = new UpdateService(GameTitles.VirtueSekai with { WorldStatusUrl = box.Host.Address + "status.json" }, box.Root);
        // An empty version is returned rather than refused, and Source is the manifest URL the
        // catalog came from.
        ClientManifest unreleased = await sekai.FetchManifestAsync();
        Assert.Equal("", unreleased.Version);
        Assert.Equal(new Uri(GameTitles.VirtueSekai.ManifestUrl), unreleased.Source);
        Assert.True(await sekai.FetchWorldUpdatingAsync());
        Assert.False(await new UpdateService(GameTitles.WrongAlley, box.Root).FetchWorldUpdatingAsync());
    }

    [Fact]
    public async Task ArchiveOnlyCatalogInstallsOnlyWhenItsHashMatches()
    {
        await using var box = await Sandbox.StartAsync();
        string game = box.Game("game", ("WrongAlley.exe", Encoding.UTF8.GetBytes("alley")), ("Maps/fog.map", Sandbox.Random(20_000, 5)));
        string archive = box.InServed("titles", "wrong-alley", "release.zip");
        Directory.CreateDirectory(Path.GetDirectoryName(archive)!);
        ZipFile.CreateFromDirectory(game, archive);
        // A catalog without a file list: the release is release.zip, given relative to the
        // catalog's folder, with the stated hash and the archive's real size.
        ClientManifest Catalog(string sha256) => new()
        {
            Version = "3.1.0", Title = "wrong-alley", Executable = "WrongAlley.exe", Url = "release.zip", Sha256 = sha256,
            SizeBytes = new FileInfo(archive).Length,
        };
        File.WriteAllText(box.InServed("titles", "wrong-alley", "client-manifest.json"), JsonSerializer.Serialize(Catalog(new string('0', 64))));
        var updates = new UpdateService(GameTitles.WrongAlley, Path.Combine(box.Root, "install"));

        // The first catalog states a hash the archive lacks, so the install must throw and leave
        // neither a recorded install nor any extracted file.
        await Assert.ThrowsAsync<InvalidOperationException>(async () =>
            await updates.InstallAsync(await updates.FetchManifestAsync(), new Recorder<UpdateProgress>()));
        Assert.False(updates.HasInstall);
        Assert.False(File.Exists(Path.Combine(updates.InstallRoot, "Maps", "fog.map")));

        // HashFile gives the archive's real hash, so this attempt must install version 3.1.0 with
        // the archive's bytes.
        File.WriteAllText(box.InServed("titles", "wrong-alley", "client-manifest.json"), JsonSerializer.Serialize(Catalog(BinaryPatch.HashFile(archive))));
        await updates.InstallAsync(await updates.FetchManifestAsync(), new Recorder<UpdateProgress>());
        Assert.Equal("3.1.0", updates.InstalledVersion);
        Assert.Equal(File.ReadAllBytes(Path.Combine(game, "Maps", "fog.map")), File.ReadAllBytes(Path.Combine(updates.InstallRoot, "Maps", "fog.map")));

        // The record lists what the archive held, so uninstalling removes it all.
        updates.Uninstall(null);
        Assert.False(Directory.Exists(updates.InstallRoot));
    }

    [Fact]
    public async Task ShortfallOfDiskSpaceIsReportedInWords()
    {
        await using var box = await Sandbox.StartAsync();
        box.Publish(box.Game("game", Version1[..2]), GameTitles.VirtueSekaiId, "1.0.0");
        string listPath = box.InServed("titles", "virtue-sekai", "1.0.0", "file-manifest.json");
        FileManifest list = JsonSerializer.Deserialize<FileManifest>(File.ReadAllText(listPath))!;
        // Keeps a single entry and sets its size to 2^60 bytes (about 1.15 × 10^18), far beyond
        // any disk, so the install must fail with a worded space error.
        File.WriteAllText(listPath, JsonSerializer.Serialize(list with { Files = [list.Files[0] with { Size = 1L << 60 }] }));
        var updates = new UpdateService(GameTitles.VirtueSekai, Path.Combine(box.Root, "install"));

        var error = await Assert.ThrowsAsync<InsufficientSpaceException>(async () =>
            await updates.InstallAsync(await updates.FetchManifestAsync(), new Recorder<UpdateProgress>()));
        Assert.StartsWith("Not enough space on ", error.Message);
    }

    [Fact]
    public async Task DownloadResumesAfterTheHostDropsTheConnection()
    {
        await using var box = await Sandbox.StartAsync();
        byte[] big = Sandbox.Random(3_000_000, 8);
        box.Publish(box.Game("game", ("VirtueSekai.exe", big)), GameTitles.VirtueSekaiId, "1.0.0");
        // Whole files are served under their hash in the version folder. StubHost sends the first
        // 1,000,000 of the 3,000,000 bytes and aborts. It drops only one GET without a Range
        // header, so a ranged resume gets the rest.
        box.Host.DropNext($"/titles/virtue-sekai/1.0.0/{BinaryPatch.HashBytes(big)}", 1_000_000);
        var updates = new UpdateService(GameTitles.VirtueSekai, Path.Combine(box.Root, "install"));
        var progress = new Recorder<UpdateProgress>();

        await updates.InstallAsync(await updates.FetchManifestAsync(), progress);

        Assert.Equal(big, File.ReadAllBytes(Path.Combine(updates.InstallRoot, "VirtueSekai.exe")));
        // The bytes must match, and one progress message must report the drop by file name.
        Assert.Contains(progress.Seen, update => update.Message.StartsWith("Connection dropped in VirtueSekai.exe"));
    }

    [Fact]
    public void OnlyPassingFailuresAreWorthResuming()
    {
        // Resets, 503, 429, stalls and timeouts count as passing failures. A 404, a lack of space,
        // an IOException carrying that HResult and a misplacement do not.
        Assert.True(UpdateService.IsTransient(new HttpRequestException("reset")));
        Assert.True(UpdateService.IsTransient(new HttpRequestException("busy", null, HttpStatusCode.ServiceUnavailable)));
        Assert.True(UpdateService.IsTransient(new HttpRequestException("slow down", null, HttpStatusCode.TooManyRequests)));
        Assert.True(UpdateService.IsTransient(new IOException("The download stalled.")));
        Assert.True(UpdateService.IsTransient(new TaskCanceledException("timeout", new TimeoutException())));
        Assert.False(UpdateService.IsTransient(new HttpRequestException("gone", null, HttpStatusCode.NotFound)));
        Assert.False(UpdateService.IsTransient(new InsufficientSpaceException("full")));
        Assert.False(UpdateService.IsTransient(new IOException("disk full", unchecked((int)0x80070070))));
        Assert.False(UpdateService.IsTransient(new InvalidOperationException("wrong place")));
    }
}
