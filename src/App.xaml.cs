/*
 * Starts the launcher. It turns command-line options into static settings that the rest of the
 * program shares (install root, manifest URI, blob root, HTTP client and the raw arguments), opens
 * the log, and then takes one of three paths: uninstall, a headless update, or the window. On the
 * window path at the default location, it first makes sure it is running from the install root. If
 * not, it installs, relaunches and exits; otherwise it cleans up and registers. Args must be set
 * before any call to Option or Flag, since both read it.
 */
using DrareBex.Launcher.Core;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;

namespace DrareBex.Launcher
{
    public partial class App : Application
    {
        public const string DefaultBaseUrl = "https://drarebex.example/downloads/";
        public const string DefaultChannel = "testers";

        /// <summary>Root of the launcher's own data; logs are written here.</summary>
        public static string InstallRoot { get; private set; } = "";
        public static Uri ManifestUri { get; private set; } = null!;
        public static Uri? BlobRoot { get; private set; }
        public static HttpClient Http { get; private set; } = null!;
        public static string[] Args { get; private set; } = Array.Empty<string>();

        /// <summary>Custom install location: never self-installs and registers nothing.</summary>
        public static bool IsCustomInstall { get; private set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            Args = e.Args;
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // True only when a value follows --install-dir; a trailing --install-dir with nothing
            // after it counts as absent and falls back to the default root.
            IsCustomInstall = Option("--install-dir") != null;
            InstallRoot = Option("--install-dir") ?? Installer.DefaultInstallRoot;

            var channel = Option("--channel") ?? DefaultChannel;
            // --manifest replaces the whole URL and makes --channel irrelevant; with neither
            // option the URL is DefaultBaseUrl followed by "testers/manifest.json".
            ManifestUri = new Uri(Option("--manifest")
                ?? $"{DefaultBaseUrl}{channel}/manifest.json");
            var blobRoot = Option("--blob-root");
            BlobRoot = blobRoot == null ? null
                : new Uri(blobRoot.EndsWith("/") ? blobRoot : blobRoot + "/");

            // One client serves the whole process, and its 30-minute limit applies to each
            // request.
            Http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
            Http.DefaultRequestHeaders.UserAgent.ParseAdd(
                $"DrareBexLauncher/{Installer.CurrentVersion.ToString(3)}");

            // Opened only once InstallRoot is known, before the uninstall and headless branches,
            // so both can log.
            Log.Open(InstallRoot);
            Log.Info($"Launcher {Installer.CurrentVersion} from {Installer.CurrentExe}; " +
                     $"args: {string.Join(" ", e.Args)}");

            if (Flag("--uninstall"))
            {
                RunUninstall();
                return;
            }
            if (Flag("--headless"))
            {
                // RunHeadless's 0 or 1 becomes the process exit code.
                Shutdown(RunHeadless());
                return;
            }

            // Custom locations are self-contained — no install, nothing registered.
            if (!IsCustomInstall)
            {
                // When not running from the install root, this instance installs, relaunches with
                // the same arguments and exits with 0 instead of showing a window.
                if (!Installer.RunningFromInstall(InstallRoot))
                {
                    Installer.InstallAndRelaunch(InstallRoot, e.Args);
                    Shutdown(0);
                    return;
                }
                Installer.CleanUpAfterSelfUpdate(InstallRoot);
                Installer.Register(InstallRoot);
            }

            var window = new MainWindow();
            MainWindow = window;
            window.Show();
        }

        private void RunUninstall()
        {
            // --quiet skips the confirmation; Cancel exits with 1 and removes nothing.
            if (!Flag("--quiet"))
            {
                var ok = MessageBox.Show(
                    "Remove DrareBex and the installed game from this computer?\n\n" +
                    "Your account and progress live on the server and are not affected.",
                    "Uninstall DrareBex", MessageBoxButton.OKCancel, MessageBoxImage.Question);
                if (ok != MessageBoxResult.OK)
                {
                    Shutdown(1);
                    return;
                }
            }
            // This check and its message box run even with --quiet.
            if (Updater.GameIsRunning())
            {
                MessageBox.Show("Close DrareBex first, then uninstall again.", "Uninstall DrareBex");
                Shutdown(1);
                return;
            }
            Installer.Uninstall(InstallRoot);
            Shutdown(0);
        }

        /// <summary>Headless update for automated/CI use.</summary>
        private int RunHeadless()
        {
            // -1 attaches to the parent process's console, so echoed log lines appear in the
            // terminal that started the launcher.
            AttachConsole(-1);
            Log.Echo = true;
            try
            {
                var updater = new Updater(InstallRoot, ManifestUri, Http) { BlobRoot = BlobRoot };
                // Async calls are blocked on synchronously because this path has no window or
                // message loop to return to.
                var manifest = updater.FetchManifestAsync(CancellationToken.None).GetAwaiter().GetResult();
                Log.Info($"Manifest {ManifestUri}: {manifest.Version}, {manifest.Files.Count} files; " +
                         $"installed: {updater.InstalledVersion ?? "none"}");
                // --repair is passed as force to the planner.
                var plan = updater.Plan(manifest, force: Flag("--repair"), token: CancellationToken.None);
                // 1048576 bytes is one MB, so 5242880 bytes prints as 5.0 MB.
                Log.Info($"{plan.Missing.Count} file(s) to download ({plan.DownloadBytes / 1048576.0:F1} MB), " +
                         $"{plan.Stale.Count} to remove.");
                if (!plan.UpToDate)
                {
                    int lastPercent = -1;
                    // Report only every 10% so the console isn't one line per file.
                    var progress = new SyncProgress<UpdateProgress>(p =>
                    {
                        int percent = (int)(p.Fraction * 100);
                        // Integer division groups percents into tens. Since -1 / 10 is 0 in C#,
                        // reports from 0 to 9% print nothing, and the first line appears at 10%. A
                        // stage change within the same ten prints nothing.
                        if (percent / 10 != lastPercent / 10)
                        {
                            lastPercent = percent;
                            Log.Info($"{p.Stage} {percent}%");
                        }
                    });
                    updater.ApplyAsync(plan, progress, CancellationToken.None).GetAwaiter().GetResult();
                }
                // Logged both when the plan was already up to date and after applying it.
                Log.Info("Up to date: " + manifest.Version);
                return 0;
            }
            catch (Exception ex)
            {
                // Any exception from fetch, plan or apply ends here and yields exit code 1.
                Log.Error("Headless update failed", ex);
                return 1;
            }
        }

        [DllImport("kernel32.dll")]
        private static extern bool AttachConsole(int processId);

        /// <summary>Progress that invokes the handler directly on the reporting thread.</summary>
        private sealed class SyncProgress<T> : IProgress<T>
        {
            /// <summary>
            /// Unlike Progress&lt;T&gt;, nothing is posted to a captured context; the handler runs
            /// on whichever thread called Report.
            /// </summary>
            private readonly Action<T> _report;
            private readonly object _gate = new();
            public SyncProgress(Action<T> report) => _report = report;
            // Serialized: progress ticks can arrive from pool threads concurrently.
            public void Report(T value) { lock (_gate) _report(value); }
        }

        public static string? Option(string name)
        {
            // Returns the value after the first occurrence of name, or null when name is absent or
            // is the last argument.
            int index = Array.IndexOf(Args, name);
            return index >= 0 && index + 1 < Args.Length ? Args[index + 1] : null;
        }

        /// <summary>
        /// Exact, case-sensitive match against any argument, including one consumed as an option's
        /// value.
        /// </summary>
        public static bool Flag(string name) => Args.Contains(name);
    }
}
