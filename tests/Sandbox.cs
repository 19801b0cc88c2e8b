/*
 * Gives a test a temporary root, a StubHost serving the root's served subfolder, and six VIRTUE_
 * environment variables aimed at that host and at folders under the root. Disposal stops the host,
 * clears the variables and removes the root. Tests build game folders with Game and publish them
 * into the served tree, while Recorder keeps progress reports for later assertions.
 */
using System.Collections.Concurrent;
using Virtue.Launcher.Stubs;
using Xunit;

// The launcher reads its addresses and folders from the environment, which is one per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Virtue.Launcher.Tests;

/// <summary>A temporary folder, the host stand-in serving part of it, and the launcher's environment pointed at both.</summary>
public sealed class Sandbox : IAsyncDisposable
{
    /// <summary>
    /// Paired by index with the values built in StartAsync, so both arrays must keep the same order
    /// and length.
    /// </summary>
    private static readonly string[] Variables =
    [
        "VIRTUE_TITLES_ROOT", "VIRTUE_API_URL", "VIRTUE_LAUNCHER_MANIFEST_URL", "VIRTUE_LAUNCHER_DATA",
        "VIRTUE_LEGACY_SEKAI_DATA", "VIRTUE_GAMES_ROOT",
    ];

    public string Root { get; } = Directory.CreateTempSubdirectory("virtue-test-").FullName;
    public string Served => Path.Combine(Root, "served");
    public string DataRoot => Path.Combine(Root, "data");
    public StubHost Host { get; private set; } = null!;

    public static async Task<Sandbox> StartAsync()
    {
        var box = new Sandbox();
        // Created before the host starts, because PhysicalFileProvider throws for a root folder
        // that does not exist.
        Directory.CreateDirectory(box.Served);
        box.Host = await StubHost.StartAsync(box.Served);
        string address = box.Host.Address.AbsoluteUri;
        // In the order of Variables: titles root, API base, launcher manifest, data root, legacy
        // data and games root.
        string[] values = [address + "titles/", address, address + "launcher-manifest.json", box.DataRoot,
            Path.Combine(box.Root, "legacy"), Path.Combine(box.Root, "games")];
        for (int i = 0; i < Variables.Length; i++) Environment.SetEnvironmentVariable(Variables[i], values[i]);
        return box;
    }

    /// <summary>Writes a game folder from (path, bytes) pairs and returns it.</summary>
    public string Game(string name, params (string Path, byte[] Bytes)[] files)
    {
        string folder = Path.Combine(Root, name);
        foreach (var (path, bytes) in files)
        {
            string file = Path.Combine(folder, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllBytes(file, bytes);
        }
        return folder;
    }

    public void Publish(string game, string titleId, string version) => Release.Publish(game, Served, titleId, version);

    public string InServed(params string[] parts) => Path.Combine([Served, .. parts]);

    public async ValueTask DisposeAsync()
    {
        await Host.DisposeAsync();
        foreach (string variable in Variables) Environment.SetEnvironmentVariable(variable, null);
        // A file still held open can make deletion fail; the IOException is swallowed and the
        // temporary root stays on disk.
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }

    /// <summary>
    /// The same length and seed give the same bytes, which lets UpdateServiceTests rebuild an
    /// earlier file such as Random(300_000, 1).
    /// </summary>
    public static byte[] Random(int length, int seed)
    {
        var bytes = new byte[length];
        new System.Random(seed).NextBytes(bytes);
        return bytes;
    }
}

/// <summary>Keeps every report, on the reporting thread.</summary>
public sealed class Recorder<T> : IProgress<T>
{
    public ConcurrentQueue<T> Seen { get; } = new();
    public void Report(T value) => Seen.Enqueue(value);
}
