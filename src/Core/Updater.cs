using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace DrareBex.Launcher.Core
{
    /// <summary>
    /// Keeps the game in &lt;root&gt;\game in step with the channel's manifest: works out what is
    /// missing, downloads and checks it, and starts the game.
    /// </summary>
    public sealed class Updater
    {
        /// <summary>How many files download at once.</summary>
        private const int ParallelDownloads = 4;
        private static readonly DataContractJsonSerializer _serializer = new DataContractJsonSerializer(typeof(Manifest));

        private readonly Uri _manifestUri;
        private readonly HttpClient _http;
        private readonly string _gameFolder;
        /// <summary>The manifest of the last complete update; its absence means nothing is installed.</summary>
        private readonly string _installedPath;

        public Updater(string root, Uri manifestUri, HttpClient http)
        {
            _manifestUri = manifestUri;
            _http = http;
            _gameFolder = Path.Combine(root, "game");
            _installedPath = Path.Combine(root, "installed.json");
        }

        /// <summary>Where blobs are fetched from; when null they sit beside the manifest.</summary>
        public Uri BlobRoot { get; set; }

        /// <summary>The installed game's version, or null when none is installed.</summary>
        public string InstalledVersion => ReadInstalled()?.Version;

        public async Task<Manifest> FetchManifestAsync(CancellationToken token)
        {
            using (var response = await _http.GetAsync(_manifestUri, token).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                var body = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                try { return (Manifest)_serializer.ReadObject(body) ?? throw new SerializationException("The body is null."); }
                // Shown to the player as it is, so the message stays short; the detail is logged.
                catch (SerializationException ex) { throw new InvalidOperationException("The update server sent a damaged manifest.", ex); }
            }
        }

        /// <summary>
        /// Compares the manifest with what is installed. A file is missing when installed.json lacks
        /// it with the same hash or it isn't on disk at its size; force also hashes every file on disk.
        /// </summary>
        public UpdatePlan Plan(Manifest manifest, bool force, IProgress<UpdateProgress> progress = null,
                               CancellationToken token = default)
        {
            var installed = ReadInstalled();
            var installedHashes = (installed?.Files ?? new List<ManifestFile>())
                .ToDictionary(f => f.Path, f => f.Sha256, StringComparer.OrdinalIgnoreCase);

            var missing = new List<ManifestFile>();
            var present = new List<ManifestFile>();
            foreach (var file in manifest.Files)
            {
                var info = new FileInfo(GamePath(file.Path));
                var known = installedHashes.TryGetValue(file.Path, out var hash)
                            && string.Equals(hash, file.Sha256, StringComparison.OrdinalIgnoreCase)
                            && info.Exists && info.Length == file.Size;
                (known ? present : missing).Add(file);
            }

            if (force)
            {
                long total = present.Sum(f => f.Size), done = 0;
                foreach (var file in present)
                {
                    token.ThrowIfCancellationRequested();
                    using (var stream = File.OpenRead(GamePath(file.Path)))
                    using (var sha = SHA256.Create())
                    {
                        if (!SameHash(sha.ComputeHash(stream), file.Sha256)) missing.Add(file);
                    }
                    done += file.Size;
                    progress?.Report(new UpdateProgress("Verifying", done, total));
                }
            }

            var listed = new HashSet<string>(manifest.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
            var stale = installedHashes.Keys.Where(p => !listed.Contains(p)).ToList();
            var upToDate = missing.Count == 0 && stale.Count == 0 && installed?.Version == manifest.Version;
            return new UpdatePlan(manifest, missing, stale, upToDate);
        }

        /// <summary>
        /// Downloads the missing files, removes the stale ones, and records the manifest as
        /// installed. installed.json is written last, so a failure leaves it as it was.
        /// </summary>
        public async Task ApplyAsync(UpdatePlan plan, IProgress<UpdateProgress> progress, CancellationToken token)
        {
            long done = 0;
            // The first failure cancels the downloads still running, and WhenAll rethrows it.
            using (var failed = CancellationTokenSource.CreateLinkedTokenSource(token))
            using (var slots = new SemaphoreSlim(ParallelDownloads))
            {
                var downloads = plan.Missing.Select(async file =>
                {
                    await slots.WaitAsync(failed.Token).ConfigureAwait(false);
                    try
                    {
                        await DownloadAsync(file.Blob, file.Gzipped, file.Size, file.Sha256, GamePath(file.Path),
                            bytes => progress?.Report(new UpdateProgress("Downloading", Interlocked.Add(ref done, bytes), plan.DownloadBytes)),
                            failed.Token).ConfigureAwait(false);
                    }
                    catch { failed.Cancel(); throw; }
                    finally { slots.Release(); }
                }).ToList();
                await Task.WhenAll(downloads).ConfigureAwait(false);
            }

            foreach (var path in plan.Stale.Select(GamePath))
            {
                if (File.Exists(path)) File.Delete(path);
            }
            using (var stream = File.Create(_installedPath)) _serializer.WriteObject(stream, plan.Manifest);
        }

        /// <summary>
        /// Streams a blob to path, gunzipping it when gzipped, and checks the size and SHA-256 of
        /// what was written. Whatever was written is deleted again when that fails or is cancelled.
        /// </summary>
        /// <param name="progress">Given the number of bytes each write adds; may be null.</param>
        public async Task DownloadAsync(string blob, bool gzipped, long size, string sha256, string path,
                                        Action<long> progress, CancellationToken token)
        {
            using (var response = await _http.GetAsync(new Uri(BlobRoot ?? _manifestUri, blob),
                       HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                try
                {
                    using (var body = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var source = gzipped ? new GZipStream(body, CompressionMode.Decompress) : body)
                    using (var target = File.Create(path))
                    using (var sha = SHA256.Create())
                    {
                        var buffer = new byte[81920];
                        long written = 0;
                        int read;
                        while ((read = await source.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
                        {
                            await target.WriteAsync(buffer, 0, read, token).ConfigureAwait(false);
                            sha.TransformBlock(buffer, 0, read, null, 0);
                            written += read;
                            progress?.Invoke(read);
                        }
                        sha.TransformFinalBlock(buffer, 0, 0);
                        if (written != size || !SameHash(sha.Hash, sha256))
                            throw new InvalidOperationException($"The download of {blob} is damaged.");
                    }
                }
                catch
                {
                    File.Delete(path);
                    throw;
                }
            }
        }

        /// <summary>
        /// Starts the game from its folder. With no manifest — the update check failed — the
        /// installed one names the executable.
        /// </summary>
        public void LaunchGame(Manifest manifest)
        {
            manifest = manifest ?? ReadInstalled() ?? throw new InvalidOperationException("The game is not installed.");
            Process.Start(new ProcessStartInfo(GamePath(manifest.Exe)) { UseShellExecute = false, WorkingDirectory = _gameFolder });
        }

        /// <summary>The game's process is named after the product.</summary>
        public static bool GameIsRunning() => Process.GetProcessesByName(Installer.ProductName).Length > 0;

        private string GamePath(string relative)
            => Path.Combine(_gameFolder, relative.Replace('/', Path.DirectorySeparatorChar));

        /// <summary>A damaged installed.json counts as nothing installed, so everything is fetched again.</summary>
        private Manifest ReadInstalled()
        {
            if (!File.Exists(_installedPath)) return null;
            try
            {
                using (var stream = File.OpenRead(_installedPath)) return (Manifest)_serializer.ReadObject(stream);
            }
            catch (SerializationException) { return null; }
        }

        /// <summary>Manifests may write the hex digest in either case.</summary>
        private static bool SameHash(byte[] hash, string sha256)
            => string.Equals(BitConverter.ToString(hash).Replace("-", ""), sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>What an update must do to bring the installed game to a manifest.</summary>
    public sealed class UpdatePlan
    {
        public UpdatePlan(Manifest manifest, List<ManifestFile> missing, List<string> stale, bool upToDate)
        {
            Manifest = manifest;
            Missing = missing;
            Stale = stale;
            UpToDate = upToDate;
        }

        public Manifest Manifest { get; }
        /// <summary>Files to download.</summary>
        public List<ManifestFile> Missing { get; }
        /// <summary>Installed paths that the manifest no longer lists.</summary>
        public List<string> Stale { get; }
        public bool UpToDate { get; }
        public long DownloadBytes => Missing.Sum(f => f.Size);
    }

    public sealed class UpdateProgress
    {
        public UpdateProgress(string stage, long doneBytes, long totalBytes)
        {
            Stage = stage;
            DoneBytes = doneBytes;
            TotalBytes = totalBytes;
        }

        /// <summary>"Verifying" or "Downloading".</summary>
        public string Stage { get; }
        public long DoneBytes { get; }
        public long TotalBytes { get; }
        /// <summary>From 0 to 1; nothing to do counts as done.</summary>
        public double Fraction => TotalBytes > 0 ? (double)DoneBytes / TotalBytes : 1;
    }
}
