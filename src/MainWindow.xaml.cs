/*
 * Ties an Updater to the launcher window. Loading the window runs a quick update check, and Repair
 * runs a deep one that also hashes every installed file; the _busy flag keeps the two from
 * overlapping. Each run fetches the manifest, lets the launcher replace itself first, then plans
 * and applies the game update and reports progress in the status line. Closing the window cancels
 * the shared token, which ends any pending download or wait.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using DrareBex.Launcher.Core;

namespace DrareBex.Launcher
{
    public partial class MainWindow : Window
    {
        private readonly Updater _updater;
        /// <summary>
        /// Passed to every await in an update run; when it is cancelled, the run ends through the
        /// OperationCanceledException handler with no error shown.
        /// </summary>
        private readonly CancellationTokenSource _cancel = new CancellationTokenSource();
        private Manifest _manifest;
        /// <summary>
        /// Set at the start of RunUpdateAsync and cleared in its finally block, so a Repair click
        /// during the load-time check returns at once instead of starting a second run.
        /// </summary>
        private bool _busy;

        public MainWindow()
        {
            InitializeComponent();
            _updater = new Updater(App.InstallRoot, App.ManifestUri, App.Http) { BlobRoot = App.BlobRoot };

            // Shown before any network call; a null version reads "NOT INSTALLED YET".
            ShowVersion(_updater.InstalledVersion);
            // A local build has nothing to uninstall.
            UninstallButton.Visibility = App.IsCustomInstall ? Visibility.Collapsed : Visibility.Visible;

            Loaded += async (s, e) => await RunUpdateAsync(deep: false);
            Closing += (s, e) => _cancel.Cancel();
        }

        /// <param name="deep">Also hash every installed file and pull back anything damaged or deleted.</param>
        private async Task RunUpdateAsync(bool deep)
        {
            if (_busy) return;
            _busy = true;
            // Repair comes back in the finally block, but Play returns only on success or when an
            // installed copy can still be played.
            PlayButton.IsEnabled = false;
            RepairButton.IsEnabled = false;
            Progress.Value = 0;

            try
            {
                Status("Checking for updates…");
                _manifest = await _updater.FetchManifestAsync(_cancel.Token);
                NotesText.Text = string.IsNullOrWhiteSpace(_manifest.Notes) ? "No notes for this version." : _manifest.Notes;

                // The launcher updates itself before it touches the game: if it is out of date it
                // relaunches as the newer copy and the game update runs from there.
                if (!App.IsCustomInstall
                    && await Installer.SelfUpdateAsync(App.InstallRoot, _manifest.Launcher, _updater, App.Args, _cancel.Token))
                {
                    // SelfUpdateAsync returns true only after the new copy has been started; this
                    // process must exit so that the new copy can delete the ".old" file it leaves
                    // behind.
                    Application.Current.Shutdown();
                    return;
                }

                // Progress<T> is created on the UI thread, so reports from the thread-pool work
                // below are posted back to that thread and can set the controls directly.
                var progress = new Progress<UpdateProgress>(p =>
                {
                    Progress.Value = p.Fraction;
                    if (p.Stage == "Downloading")
                        Status($"Downloading {_manifest.Version}… {Mb(p.DoneBytes)} of {Mb(p.TotalBytes)}");
                    else
                        Status(p.Stage + "…");
                });
                // Planning can hash every file, so it runs off the UI thread to keep the window
                // responsive.
                var plan = await Task.Run(() => _updater.Plan(_manifest, deep, progress, _cancel.Token));

                if (!plan.UpToDate)
                {
                    // While the game is running the update is held until it closes.
                    while (Updater.GameIsRunning())
                    {
                        Status("Close DrareBex to finish updating.");
                        // Polls every 1.5 seconds; closing the window cancels the delay and ends
                        // the wait.
                        await Task.Delay(1500, _cancel.Token);
                    }
                    Progress.Value = 0;
                    await Task.Run(() => _updater.ApplyAsync(plan, progress, _cancel.Token));
                    // Only the default install has an Apps & Features entry to update.
                    if (!App.IsCustomInstall) Installer.RecordSize(_manifest.TotalBytes);
                }

                Progress.Value = 1;
                ShowVersion(_manifest.Version);
                // For example, a deep run that found 3 missing files reports "Repaired 3
                // file(s).", and a deep run with none missing reports that every file was checked.
                Status(deep && plan.Missing.Count > 0
                    ? $"Repaired {plan.Missing.Count} file(s). Ready to play."
                    : deep ? "Every file checked. Ready to play." : "Ready to play.");
                PlayButton.IsEnabled = true;
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                Log.Error("Update failed", ex);
                // A leftover installed copy is still playable even when the check failed.
                if (_updater.InstalledVersion != null)
                {
                    Status($"Could not check for updates ({Short(ex)}). You can still play {_updater.InstalledVersion}.");
                    PlayButton.IsEnabled = true;
                }
                else Status($"Could not download the game: {Short(ex)} Use Repair to try again.");
            }
            finally
            {
                _busy = false;
                RepairButton.IsEnabled = true;
            }
        }

        private void OnPlay(object sender, RoutedEventArgs e)
        {
            // The window closes only after the launch succeeds; if it throws, the window stays
            // open with the reason.
            try { _updater.LaunchGame(_manifest); Close(); }
            catch (Exception ex) { Log.Error("Could not start the game", ex); Status($"Could not start the game: {Short(ex)}"); }
        }

        private async void OnRepair(object sender, RoutedEventArgs e) => await RunUpdateAsync(deep: true);

        private void OnOpenLog(object sender, RoutedEventArgs e)
        {
            if (Log.FilePath != null && File.Exists(Log.FilePath))
                Process.Start(new ProcessStartInfo(Log.FilePath) { UseShellExecute = true });
        }

        private void OnUninstall(object sender, RoutedEventArgs e)
        {
            // A separate process, because this one has to exit for its own folder to be removable.
            Process.Start(new ProcessStartInfo(Installer.CurrentExe, "--uninstall") { UseShellExecute = false });
            Close();
        }

        private void OnDrag(object sender, MouseButtonEventArgs e) { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }
        private void OnMinimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
        private void OnClose(object sender, RoutedEventArgs e) => Close();

        private void Status(string text) => StatusText.Text = text;
        private void ShowVersion(string gameVersion)
        {
            VersionText.Text = (gameVersion != null ? $"VERSION {gameVersion}" : "NOT INSTALLED YET")
                             + $"  ·  LAUNCHER {Installer.CurrentVersion.ToString(3)}";
        }

        /// <summary>
        /// Divides by 1024 × 1024 and rounds, so 157,286,400 bytes shows as "150 MB".
        /// </summary>
        private static string Mb(long bytes) => $"{bytes / 1048576.0:F0} MB";

        /// <summary>The useful part of a failure.</summary>
        private static string Short(Exception e)
        {
            // Walks down the inner exceptions and stops at the first InvalidOperationException,
            // which is kept whole.
            var inner = e;
            while (inner.InnerException != null && !(inner is InvalidOperationException)) inner = inner.InnerException;
            var text = inner.Message.Trim();
            // Ensures a closing period so the text reads as a sentence inside the status messages.
            return text.EndsWith(".") ? text : text + ".";
        }
    }
}
