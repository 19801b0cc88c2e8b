// Stand-in for the VIRTUE titles host and account service (see StubHost.cs), and the tool that lays a release
// out the way the titles host publishes it.
//   serve <folder> [--urls http://127.0.0.1:5080]
//   publish <game-folder> <folder> <title-id> <version>
using System.Text.Json;
using Virtue.Launcher;
using Virtue.Launcher.Stubs;

switch (args)
{
    case ["serve", string folder, .. var rest]:
        string urls = rest is ["--urls", string given] ? given : "http://127.0.0.1:5080";
        await using (StubHost host = await StubHost.StartAsync(folder, urls))
        {
            Console.WriteLine($"Serving {Path.GetFullPath(folder)} and the account service at {host.Address}");
            await host.WaitForShutdownAsync();
        }
        return 0;
    case ["publish", string game, string folder, string titleId, string version]:
        Release.Publish(game, folder, titleId, version);
        Console.WriteLine($"Published {titleId} {version} under {Path.Combine(folder, "titles", titleId)}");
        return 0;
    default:
        Console.Error.WriteLine("usage: serve <folder> [--urls http://127.0.0.1:5080]\n       publish <game-folder> <folder> <title-id> <version>");
        return 2;
}

namespace Virtue.Launcher.Stubs
{
    /// <summary>Lays a release out as the titles host serves it, with the launcher's own records.</summary>
    public static class Release
    {
        private static readonly JsonSerializerOptions Format = new() { WriteIndented = true };

        /// <summary>Copies every file of <paramref name="game"/> to <c>titles/&lt;id&gt;/&lt;version&gt;/&lt;sha256&gt;</c>,
        /// writes the version's <c>file-manifest.json</c> and points <c>client-manifest.json</c> at it.</summary>
        public static void Publish(string game, string folder, string titleId, string version)
        {
            GameTitle title = GameTitles.Find(titleId) ?? throw new ArgumentException($"Unknown title {titleId}.");
            string titleRoot = Path.Combine(folder, "titles", titleId);
            string versionRoot = Directory.CreateDirectory(Path.Combine(titleRoot, version)).FullName;
            var files = new List<FileEntry>();
            foreach (string file in Directory.EnumerateFiles(game, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
            {
                string sha256 = BinaryPatch.HashFile(file);
                File.Copy(file, Path.Combine(versionRoot, sha256), overwrite: true);
                files.Add(new FileEntry(Path.GetRelativePath(game, file).Replace('\\', '/'), sha256, new FileInfo(file).Length));
            }
            File.WriteAllText(Path.Combine(versionRoot, "file-manifest.json"),
                JsonSerializer.Serialize(new FileManifest(version, files), Format));
            File.WriteAllText(Path.Combine(titleRoot, "client-manifest.json"), JsonSerializer.Serialize(new ClientManifest
            {
                Version = version,
                Title = titleId,
                Executable = title.Executable,
                FilesBaseUrl = version + "/",
            }, Format));
        }
    }
}
