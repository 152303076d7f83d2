/*
 * Exercises Updater end to end with an in-memory HTTP handler that serves whatever bytes a test
 * has put into its Files map, keyed by URL path. Publish writes a manifest and a blob for each
 * file. Update fetches, plans and applies, and applies only when the plan is not up to date. Every
 * test gets its own temporary root, which Dispose deletes. Progress reports from all Update calls
 * in a test collect in one shared queue.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DrareBex.Launcher.Core;
using Xunit;

namespace DrareBex.Launcher.Tests
{
    /// <summary>Runs Updater as App.RunHeadless and MainWindow do, against a download server of the test's own.</summary>
    public sealed class UpdaterTests : IDisposable
    {
        private static readonly Uri ManifestUri = new Uri("https://drarebex.example/downloads/testers/manifest.json");
        /// <summary>
        /// xUnit creates a new instance for each test, so no two tests share a root.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "telravik-" + Guid.NewGuid());
        private readonly Server _server = new Server();
        private readonly ConcurrentQueue<UpdateProgress> _reports = new ConcurrentQueue<UpdateProgress>();

        public void Dispose()
        {
            // Some tests never write anything, so the root may not exist.
            if (Directory.Exists(_root)) Directory.Delete(_root, recursive: true);
        }

        [Fact]
        public async Task FirstInstallDownloadsEveryFileAndRecordsTheVersion()
        {
            Publish("1.0.0", ("DrareBex.exe", "game"), ("data/levels.txt", "level one"));

            var plan = await Update(force: false);

            // With no installed.json there are no known hashes, so every listed file is missing.
            Assert.Equal(2, plan.Missing.Count);
            Assert.Equal("game", ReadGame("DrareBex.exe"));
            Assert.Equal("level one", ReadGame("data/levels.txt"));
            Assert.Equal("1.0.0", NewUpdater().InstalledVersion);
            // Each report carries the running total from Interlocked.Add, so the largest DoneBytes
            // is the sum of the sizes, here 4 + 9 = 13.
            Assert.Equal(plan.DownloadBytes, _reports.Where(r => r.Stage == "Downloading").Max(r => r.DoneBytes));
            // The second run finds matching hashes, the right sizes and the same version, so
            // ApplyAsync is skipped.
            Assert.True((await Update(force: false)).UpToDate);
        }

        [Fact]
        public async Task NextVersionDownloadsTheChangedFileAndRemovesTheDroppedOne()
        {
            Publish("1.0.0", ("DrareBex.exe", "game"), ("data/old.txt", "old"), ("data/levels.txt", "level one"));
            await Update(force: false);
            // The exe keeps its hash, levels.txt changes and old.txt drops out, so the plan has
            // one missing file and one stale one.
            Publish("1.1.0", ("DrareBex.exe", "game"), ("data/levels.txt", "level two"));

            var plan = await Update(force: false);

            Assert.Equal("data/levels.txt", Assert.Single(plan.Missing).Path);
            Assert.Equal("data/old.txt", Assert.Single(plan.Stale));
            Assert.Equal("level two", ReadGame("data/levels.txt"));
            Assert.False(File.Exists(GamePath("data/old.txt")));
            Assert.Equal("1.1.0", NewUpdater().InstalledVersion);
        }

        [Fact]
        public async Task RepairHashesEveryFileAndFetchesTheDamagedAndDeletedOnes()
        {
            Publish("1.0.0", ("DrareBex.exe", "game"), ("data/levels.txt", "level one"), ("data/sky.txt", "blue"));
            await Update(force: false);
            // "level 0ne" has the same 9 bytes as "level one", so a check by size alone still
            // counts the file as present.
            File.WriteAllText(GamePath("data/levels.txt"), "level 0ne");
            File.Delete(GamePath("data/sky.txt"));
            var updater = NewUpdater();
            var manifest = await updater.FetchManifestAsync(CancellationToken.None);

            // The quick check sees only what is gone, and a repair also what is damaged.
            Assert.Equal("data/sky.txt", Assert.Single(updater.Plan(manifest, force: false).Missing).Path);
            // Force hashes the present files. levels.txt fails and is added to the sky.txt already
            // missing.
            var plan = await Update(force: true);

            // Sorted, because hash failures are appended after the quick check's misses.
            Assert.Equal(new[] { "data/levels.txt", "data/sky.txt" }, plan.Missing.Select(f => f.Path).OrderBy(p => p));
            // Verifying ends when done reaches the size of the present files, 4 + 9 = 13, giving a
            // Fraction of 1.
            Assert.Contains(_reports, r => r.Stage == "Verifying" && r.Fraction == 1);
            Assert.Equal("level one", ReadGame("data/levels.txt"));
            Assert.Equal("blue", ReadGame("data/sky.txt"));
        }

        [Fact]
        public async Task ADamagedBlobFailsTheUpdateAndLeavesNothingBehind()
        {
            Publish("1.0.0", ("DrareBex.exe", "game"));
            await Update(force: false);
            Publish("1.1.0", ("DrareBex.exe", "game"), ("data/levels.txt", "level one"));
            // Blobs are named by the hash of their content. Same-length bytes pass the size check
            // and fail only the hash check.
            var blob = "/downloads/testers/blobs/" + Sha(Encoding.UTF8.GetBytes("level one"));
            _server.Files[blob] = Encoding.UTF8.GetBytes("level 0ne");

            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => Update(force: false));

            Assert.Contains("blobs/", ex.Message);
            // DownloadAsync deletes the bad file before it rethrows.
            Assert.False(File.Exists(GamePath("data/levels.txt")));
            // installed.json is written only after every download has succeeded, so it still names
            // 1.0.0.
            Assert.Equal("1.0.0", NewUpdater().InstalledVersion);
        }

        [Fact]
        public async Task FetchFailsOnAnErrorStatusAndOnABodyThatIsNoManifest()
        {
            // No manifest has been published yet, so the handler answers 404 and
            // EnsureSuccessStatusCode throws.
            await Assert.ThrowsAsync<HttpRequestException>(() => NewUpdater().FetchManifestAsync(CancellationToken.None));

            // A body that isn't JSON fails to deserialize, and the failure arrives wrapped in an
            // InvalidOperationException.
            _server.Files[ManifestUri.AbsolutePath] = Encoding.UTF8.GetBytes("<html>Not here</html>");
            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => NewUpdater().FetchManifestAsync(CancellationToken.None));
            Assert.NotNull(ex.InnerException);

            // The JSON is valid but lacks the required files member, so it fails the same way.
            _server.Files[ManifestUri.AbsolutePath] = Encoding.UTF8.GetBytes("{\"version\":\"1.0.0\",\"exe\":\"DrareBex.exe\"}");
            await Assert.ThrowsAsync<InvalidOperationException>(() => NewUpdater().FetchManifestAsync(CancellationToken.None));
        }

        [Fact]
        public async Task SelfUpdateDownloadsAGzippedLauncherFromTheBlobRoot()
        {
            // 50000 identical bytes, so the gzipped blob is much smaller than the size the caller
            // expects.
            var launcher = Encoding.UTF8.GetBytes(new string('L', 50000));
            using (var gz = new MemoryStream())
            {
                using (var zip = new GZipStream(gz, CompressionMode.Compress)) zip.Write(launcher, 0, launcher.Length);
                _server.Files["/mirror/launcher/TelraVik.exe.gz"] = gz.ToArray();
            }
            var updater = NewUpdater();
            // The trailing slash matters. "launcher/TelraVik.exe.gz" resolves to
            // /mirror/launcher/TelraVik.exe.gz, but without the slash the mirror segment would be
            // replaced.
            updater.BlobRoot = new Uri("https://mirror.drarebex.example/mirror/");
            var incoming = Path.Combine(_root, "TelraVik.exe.new");

            // As Installer.SelfUpdateAsync calls it.
            await updater.DownloadAsync("launcher/TelraVik.exe.gz", true, launcher.Length, Sha(launcher), incoming, null, CancellationToken.None);

            // Size and hash are those of the gunzipped bytes, not of the blob.
            Assert.Equal(launcher, File.ReadAllBytes(incoming));
        }

        [Fact]
        public async Task SelfUpdateDeclinesReleasesThatAreNotNewerAndRunsOnlyFromTheInstall()
        {
            var updater = NewUpdater();
            var newer = new Version(Installer.CurrentVersion.Major + 1, 0, 0).ToString();
            foreach (var version in new[] { null, "not a version", Installer.CurrentVersion.ToString(), newer })
            {
                var release = version == null ? null : new LauncherRelease { Version = version, Blob = "launcher/TelraVik.exe" };
                Assert.False(await Installer.SelfUpdateAsync(_root, release, updater, new string[0], CancellationToken.None));
            }
            // No request reached the handler, so every case returned before downloading anything.
            Assert.Equal(0, _server.Requests);
        }

        [Fact]
        public async Task PlayWithoutAManifestStartsTheInstalledGame()
        {
            // The first file becomes the manifest's exe. With UseShellExecute off, the script is
            // started directly.
            Publish("1.0.0", ("start.sh", "#!/bin/sh\necho started > started.txt\n"));
            await Update(force: false);
            // Downloads are created without an execute bit, so it is set here.
            File.SetUnixFileMode(GamePath("start.sh"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

            // MainWindow passes null when the update check failed.
            NewUpdater().LaunchGame(null);

            // started.txt lands in the working directory, which is the game folder.
            for (var i = 0; i < 100 && !File.Exists(GamePath("started.txt")); i++) await Task.Delay(100);
            // Process.Start doesn't wait for the script, so this polls for up to 100 × 100 ms.
            Assert.True(File.Exists(GamePath("started.txt")));
        }

        /// <summary>
        /// Each updater keeps its state only on disk, so a new one sees what earlier updates
        /// installed.
        /// </summary>
        private Updater NewUpdater() => new Updater(_root, ManifestUri, new HttpClient(_server));

        /// <summary>The steps of App.RunHeadless.</summary>
        private async Task<UpdatePlan> Update(bool force)
        {
            var updater = NewUpdater();
            var manifest = await updater.FetchManifestAsync(CancellationToken.None);
            var plan = updater.Plan(manifest, force, new Reports(_reports), CancellationToken.None);
            // The same Reports sink serves both stages, so verify and download reports go into one
            // queue.
            if (!plan.UpToDate) await updater.ApplyAsync(plan, new Reports(_reports), CancellationToken.None);
            return plan;
        }

        /// <summary>Puts a version on the server: a manifest whose first file is the game's executable, and a blob for each file.</summary>
        private void Publish(string version, params (string Path, string Text)[] files)
        {
            var entries = files.Select(f =>
            {
                var bytes = Encoding.UTF8.GetBytes(f.Text);
                var blob = "blobs/" + Sha(bytes);
                // Blobs are keyed by content, so a file that is unchanged between versions reuses
                // one blob entry.
                _server.Files["/downloads/testers/" + blob] = bytes;
                // The manifest JSON is built by hand, so the test paths and texts contain nothing
                // that would need escaping.
                return $"{{\"path\":\"{f.Path}\",\"blob\":\"{blob}\",\"gzipped\":false,\"size\":{bytes.Length},\"sha256\":\"{Sha(bytes)}\"}}";
            });
            _server.Files[ManifestUri.AbsolutePath] = Encoding.UTF8.GetBytes(
                $"{{\"version\":\"{version}\",\"notes\":\"\",\"exe\":\"{files[0].Path}\",\"files\":[{string.Join(",", entries)}]}}");
        }

        private string GamePath(string path) => Path.Combine(_root, "game", path);
        private string ReadGame(string path) => File.ReadAllText(GamePath(path));
        /// <summary>
        /// Lowercase hex, which SameHash accepts as well as uppercase.
        /// </summary>
        private static string Sha(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

        /// <summary>Answers each GET with the file at its path, or 404.</summary>
        private sealed class Server : HttpMessageHandler
        {
            public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
            /// <summary>
            /// Incremented with Interlocked because ApplyAsync sends up to four requests at once.
            /// </summary>
            public int Requests;

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
            {
                Interlocked.Increment(ref Requests);
                // Only the path is looked up, so the mirror host and the main host share one Files
                // map.
                return Task.FromResult(Files.TryGetValue(request.RequestUri.AbsolutePath, out var body)
                    ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }
                    : new HttpResponseMessage(HttpStatusCode.NotFound));
            }
        }

        /// <summary>Collects reports on the reporting thread, as App's SyncProgress does.</summary>
        private sealed class Reports : IProgress<UpdateProgress>
        {
            private readonly ConcurrentQueue<UpdateProgress> _queue;
            public Reports(ConcurrentQueue<UpdateProgress> queue) => _queue = queue;
            /// <summary>
            /// Enqueued at once on the calling thread, unlike Progress&lt;T&gt;, which posts
            /// reports to a captured context.
            /// </summary>
            public void Report(UpdateProgress value) => _queue.Enqueue(value);
        }
    }
}
