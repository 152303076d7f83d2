using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace DrareBex.Launcher.Core
{
    /// <summary>
    /// Turns "I ran the launcher from Downloads" into an ordinary installed app: a copy in
    /// %LocalAppData%\DrareBex, a Start menu and desktop shortcut, and an Apps &amp; Features entry
    /// with a real uninstaller.
    /// </summary>
    public static class Installer
    {
        public const string ProductName = "DrareBex";
        public const string LauncherFileName = "TelraVik.exe";
        /// <summary>
        /// This key is under HKCU, so writing and removing the entry needs no elevation and covers
        /// only this user.
        /// </summary>
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + ProductName;

        public static string DefaultInstallRoot => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ProductName);

        public static string CurrentExe => Assembly.GetExecutingAssembly().Location;
        public static Version CurrentVersion => Assembly.GetExecutingAssembly().GetName().Version;

        public static string InstalledExe(string root) => Path.Combine(root, LauncherFileName);

        /// <summary>
        /// Both paths are made absolute and compared ignoring case, as Windows file names are
        /// case-insensitive.
        /// </summary>
        public static bool RunningFromInstall(string root)
            => string.Equals(Path.GetFullPath(CurrentExe), Path.GetFullPath(InstalledExe(root)), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Installs the running copy and starts the installed one in its place. A newer copy already
        /// sitting in the install folder is kept rather than replaced by this one.
        /// </summary>
        public static void InstallAndRelaunch(string root, string[] args)
        {
            Directory.CreateDirectory(root);
            var dest = InstalledExe(root);

            var keepExisting = false;
            if (File.Exists(dest))
            {
                var installed = SafeVersion(dest);
                if (installed != null && installed > CurrentVersion) keepExisting = true;
            }
            if (!keepExisting)
            {
                // An in-use target is not fatal: the install continues and starts whatever copy is
                // there.
                try { File.Copy(CurrentExe, dest, overwrite: true); }
                catch (IOException ex) { Log.Error("The installed launcher is in use; starting it as it is", ex); }
            }

            Register(root);
            Log.Info($"Installed the launcher {CurrentVersion} to {root}");
            Start(dest, args);
        }

        /// <summary>Puts DrareBex on the Start menu and desktop and in Apps &amp; Features.</summary>
        public static void Register(string root)
        {
            var exe = InstalledExe(root);
            // Shortcut and registry failures are logged and never stop the install.
            try
            {
                Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), ProductName + ".lnk"),
                         exe, root);
                Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), ProductName + ".lnk"),
                         exe, root);
            }
            catch (Exception ex) { Log.Error("Could not create the shortcuts", ex); }

            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey))
                {
                    key.SetValue("DisplayName", ProductName);
                    key.SetValue("DisplayVersion", CurrentVersion.ToString(3));
                    key.SetValue("Publisher", ProductName);
                    key.SetValue("DisplayIcon", exe);
                    key.SetValue("InstallLocation", root);
                    key.SetValue("UninstallString", $"\"{exe}\" --uninstall");
                    key.SetValue("QuietUninstallString", $"\"{exe}\" --uninstall --quiet");
                    // These hide the Modify and Repair buttons in Apps & Features; repair is done
                    // from the launcher.
                    key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                }
            }
            catch (Exception ex) { Log.Error("Could not register with Apps & Features", ex); }
        }

        /// <summary>The game's size changes with every patch, so Apps &amp; Features is told after each one.</summary>
        public static void RecordSize(long bytes)
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(UninstallKey, writable: true))
                {
                    // EstimatedSize is a DWORD in kilobytes: 5368709120 bytes becomes 5242880. The
                    // clamp keeps very large sizes from overflowing the int cast. Nothing is
                    // written when the key is absent.
                    key?.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, bytes / 1024), RegistryValueKind.DWord);
                }
            }
            catch { }
        }

        private static void Shortcut(string lnk, string target, string workingDir)
        {
            // WScript.Shell is late-bound through dynamic, so no COM interop reference is needed.
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            dynamic link = shell.CreateShortcut(lnk);
            link.TargetPath = target;
            link.WorkingDirectory = workingDir;
            link.Description = "Play DrareBex";
            link.IconLocation = target + ",0";
            link.Save();
        }

        /// <summary>
        /// Finishes a self-update: removes the swapped-out copy from the previous version, retrying
        /// a few times while the old process may still hold it open.
        /// </summary>
        public static void CleanUpAfterSelfUpdate(string root)
        {
            var old = InstalledExe(root) + ".old";
            // At most ten attempts 300 ms apart, about three seconds in all. A file still locked
            // after that stays, and the next self-update deletes it before moving.
            for (var i = 0; i < 10 && File.Exists(old); i++)
            {
                try { File.Delete(old); }
                catch { Thread.Sleep(300); }
            }
        }

        /// <summary>
        /// Downloads a newer launcher over the running one's file name and starts it. The caller
        /// must shut down. A copy running outside the install folder — the local test build — is
        /// left alone, because it has no installed twin to replace.
        /// </summary>
        public static async Task<bool> SelfUpdateAsync(string root, LauncherRelease release, Updater updater,
                                                        string[] args, CancellationToken ct)
        {
            // A missing or unparsable release version, or one not newer than this build, means no
            // self-update.
            if (release == null || !Version.TryParse(release.Version, out var version)) return false;
            if (version <= CurrentVersion) return false;

            // The running file can be renamed but not overwritten: it moves aside to ".old" and the
            // downloaded ".new" copy takes its name.
            if (!RunningFromInstall(root)) return false;
            var exe = InstalledExe(root);
            var incoming = exe + ".new";

            Log.Info($"Updating the launcher {CurrentVersion} -> {version}");
            // The download goes to a separate name first, so a failed or cancelled download leaves
            // the running launcher untouched.
            await updater.DownloadAsync(release.Blob, release.Gzipped, release.Size, release.Sha256,
                                        incoming, null, ct).ConfigureAwait(false);

            var old = exe + ".old";
            // File.Move throws when the destination exists, so a leftover .old is removed first.
            if (File.Exists(old)) File.Delete(old);
            File.Move(exe, old);
            // If the new copy cannot take the name, the old one is moved back so the install still
            // has a launcher, and the error propagates.
            try { File.Move(incoming, exe); }
            catch { File.Move(old, exe); throw; }

            Start(exe, args);
            return true;
        }

        public static void Uninstall(string root)
        {
            // Only the default install is registered. A custom folder made no shortcuts and no
            // entry, so removing it leaves the default install's in place.
            if (string.Equals(Path.GetFullPath(InstalledExe(root)), Path.GetFullPath(InstalledExe(DefaultInstallRoot)),
                              StringComparison.OrdinalIgnoreCase))
            {
                var desktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), ProductName + ".lnk");
                var start = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), ProductName + ".lnk");
                foreach (var lnk in new[] { desktop, start })
                {
                    try { if (File.Exists(lnk)) File.Delete(lnk); } catch { }
                }
                // No error is raised when the entry was never registered.
                try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false); } catch { }
            }

            Log.Info("Uninstalling from " + root);
            // The folder cannot be deleted while this process is still inside it.
            Process.Start(new ProcessStartInfo("cmd.exe",
                $"/c timeout /t 2 /nobreak > nul & rmdir /s /q \"{root}\"") { CreateNoWindow = true, UseShellExecute = false, WorkingDirectory = Path.GetTempPath() });
        }

        private static void Start(string exe, string[] args)
        {
            // Arguments are rejoined into one command line, quoting any that contain a space.
            var joined = string.Join(" ", args.Select(a => a.Contains(' ') ? "\"" + a + "\"" : a));
            Process.Start(new ProcessStartInfo(exe, joined) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) });
        }

        private static Version SafeVersion(string exe)
        {
            try
            {
                var info = FileVersionInfo.GetVersionInfo(exe);
                // Version's constructor rejects negative parts, hence the clamp; any failure reads
                // as no version.
                return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart,
                                   Math.Max(0, info.FilePrivatePart));
            }
            catch { return null; }
        }
    }
}
