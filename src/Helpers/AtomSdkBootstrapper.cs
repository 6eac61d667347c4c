/*
 * Makes sure the AtomSDK files and their Windows service are usable before the app goes on.
 * Presence is judged by one probe file under the Program Files (x86) AtomSDK folder, and readiness
 * by the service reporting Running. The startup entry point takes one of three paths. If both
 * checks pass, it returns true. If the files are present but the service is stopped, it retries
 * starting the service and then offers a restart. If the files are missing, it asks the user, runs
 * the bundled installer elevated behind a wait window, waits for the files, starts the service and
 * offers a restart.
 */
#nullable enable
using System;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Windows;
using ZALNEVEL.Views;

namespace ZALNEVEL.Helpers
{
    public static class AtomSdkBootstrapper
    {
        /// <summary>
        /// These values match the installDir and serviceName arguments passed to the installer and
        /// the uninstaller below. The service name is also what every status check queries.
        /// </summary>
        public const string DefaultInstallDirName = "AtomSDK";
        public const string DefaultServiceName = "AtomSDKService";

        /// <summary>
        /// Fixed install location under Program Files (x86). The probe file and uninstaller paths
        /// below are derived from it, so all checks look here no matter where the installer was
        /// found.
        /// </summary>
        private static readonly string DefaultInstallRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            DefaultInstallDirName);

        private static readonly string DefaultServiceFolder = Path.Combine(
            DefaultInstallRoot,
            "AtomSDKService");

        /// <summary>
        /// The single file whose existence counts as the SDK being installed; no other SDK file is
        /// checked.
        /// </summary>
        private static readonly string ProbeFile = Path.Combine(
            DefaultServiceFolder,
            "Atom.Core.dll");

        /// <summary>
        /// RunUninstallElevatedAsync returns false without running anything when this file is
        /// absent.
        /// </summary>
        private static readonly string DefaultUninstaller = Path.Combine(
            DefaultInstallRoot,
            "AtomSDKDependencyInstallers",
            "unins000.exe");

        /// <summary>
        /// Setting askUser to false skips only the install confirmation; restart prompts and error
        /// messages still show. The result is true only when the SDK was already present and its
        /// service is running or could be started. A fresh install, a declined prompt or any
        /// failure returns false.
        /// </summary>
        public static async Task<bool> EnsureInstalledAndRunningOnStartupAsync(bool askUser = true)
        {
            // Prevent blocking the UI thread before the window appears, and
            // before a dispatcher exists to host/close the InstallingWindow.
            await Task.Yield();

            // Both checks catch their own exceptions and report false, so an unreadable folder or
            // a missing service leads to install or recovery rather than a crash.
            var sdkPresent = IsSdkPresent();
            var serviceRunning = IsServiceRunning(DefaultServiceName);

            if (sdkPresent && serviceRunning)
            {
                return true;
            }

            // If SDK is already installed but the Windows service is the problem,
            // do NOT run the installer again. The installer may only repair the service,
            // and the real VPN connection will still fail until the service is running.
            if (sdkPresent)
            {
                // Recovery can take about 33 seconds in the worst case (see
                // TryRecoverServiceAsync), and no window is shown meanwhile.
                if (await TryRecoverServiceAsync(DefaultServiceName))
                {
                    return true;
                }

                // The restart prompt returns false on every branch, so a failed recovery ends the
                // check with false whatever the user answers.
                return PromptForRestartBecauseServiceCouldNotStart();
            }

            // Only show this popup when the SDK is missing and installation is required.
            if (askUser)
            {
                var msg =
                    "Additional VPN components need to be installed before Juice VPN can run.\n\n" +
                    "Administrator permission may be required.\n\n" +
                    "Would you like to continue?";

                var res = MessageBox.Show(
                    msg,
                    "Additional components required",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                // Any answer other than Yes returns false before anything is installed.
                if (res != MessageBoxResult.Yes)
                    return false;
            }

            // The null-forgiving operator only silences the nullable warning. The next line still
            // handles null, which FindInstallerPathNearApp returns when no candidate exists.
            var installerPath = FindInstallerPathNearApp()!;
            if (string.IsNullOrWhiteSpace(installerPath) || !File.Exists(installerPath))
            {
                MessageBox.Show(
                    "The AtomSDK installer could not be found next to the application.\n\n" +
                    "Expected locations:\n" +
                    "1) <AppFolder>\\AtomSDKInstaller.exe\n" +
                    "2) <AppFolder>\\ThirdParty\\AtomSDKInstaller.exe\n" +
                    "3) <AppFolder>\\Tools\\AtomSDKInstaller.exe\n\n" +
                    "Please reinstall the application package and try again.",
                    "AtomSDK installer missing",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                return false;
            }

            // Stays null when no WPF Application exists. Otherwise the window is created and shown
            // through the application's dispatcher, on the thread that owns it.
            InstallingWindow? waitDlg = null;
    
            if (Application.Current != null)
            {
                await Application.Current.Dispatcher.InvokeAsync(() =>
                                {
                                    waitDlg = new InstallingWindow();
                                    waitDlg.ShowInTaskbar = false;
                                    waitDlg.Topmost = true;                          // keep it above app
                                    waitDlg.Show();
                                    waitDlg.Activate();
                                });
            }

            // The finally block closes the wait window whether installation succeeds, fails or
            // throws. The null-conditional call covers the case where the window was never
            // created.
            try
            {
                // Runs the installer silently with elevation and waits for it to exit. A declined
                // elevation prompt or any nonzero exit code counts as failure.
                if (!await RunElevatedAsync(installerPath, "/verysilent /installDir=\"AtomSDK\" /serviceName=\"AtomSDKService\""))
                {
                    MessageBox.Show(
                        "AtomSDK installation did not complete.\n\n" +
                        "Juice VPN cannot run until AtomSDK is installed correctly.\n\n" +
                        "The application will now close.",
                        "Installation incomplete",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    return false;
                }
            }
            finally
            {
                if (Application.Current != null)
                {
                    await Application.Current.Dispatcher.InvokeAsync(() => waitDlg?.Close());
                }
            }

            // The probe file is polled every 100 ms for up to 10 seconds, about 100 checks, before
            // install is judged incomplete.
            if (!await WaitForSdkFilesAsync(TimeSpan.FromSeconds(10)))
            {
                MessageBox.Show(
                    "AtomSDK installation finished, but the required files were not detected yet.\n\n" +
                    "Please restart Windows and try again.\n" +
                    "If the problem continues, reinstall Juice VPN.\n\n" +
                    "The application will now close.",
                    "Restart required",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return false;
            }

            // The result is ignored because PromptForRestartAfterInstall checks the service again
            // itself and words its message by that status.
            await TryRecoverServiceAsync(DefaultServiceName);
            return PromptForRestartAfterInstall();
        }

        /// <summary>
        /// Makes three start attempts: the first at once, the next after waits of 1.2 and 2.2
        /// seconds, each followed by up to 10 seconds of polling. The worst case is about 0 + 10 +
        /// 1.2 + 10 + 2.2 + 10 = 33.4 seconds before returning false. It returns true as soon as
        /// any poll sees Running.
        /// </summary>
        private static async Task<bool> TryRecoverServiceAsync(string serviceName)
        {
            var attempts = new[]
            {
                TimeSpan.Zero,
                TimeSpan.FromMilliseconds(1200),
                TimeSpan.FromMilliseconds(2200),
            };

            foreach (var delay in attempts)
            {
                if (delay > TimeSpan.Zero)
                {
                    await Task.Delay(delay);
                }

                TryStartService(serviceName);

                if (await WaitForServiceRunningAsync(serviceName, TimeSpan.FromSeconds(10)))
                {
                    return true;
                }
            }

            return false;
        }
        /// <summary>
        /// Polls IsSdkPresent every 100 ms until it is true or the timeout passes. A zero timeout
        /// returns false without checking at all.
        /// </summary>
        private static async Task<bool> WaitForSdkFilesAsync(TimeSpan timeout)
        {
            var sw = Stopwatch.StartNew();
            while (sw.Elapsed < timeout)
            {
                if (IsSdkPresent())
                    return true;

                await Task.Delay(100);
            }

            return false;
        }

        /// <summary>
        /// Same polling as WaitForSdkFilesAsync but every 250 ms, so a 10-second timeout allows
        /// about 40 checks.
        /// </summary>
        private static async Task<bool> WaitForServiceRunningAsync(string serviceName, TimeSpan timeout)
        {
            var sw = Stopwatch.StartNew();
            while (sw.Elapsed < timeout)
            {
                if (IsServiceRunning(serviceName))
                    return true;

                await Task.Delay(250);
            }

            return false;
        }

        /// <summary>
        /// Any exception from the file check is reported as not present.
        /// </summary>
        public static bool IsSdkPresent()
        {
            try
            {
                return File.Exists(ProbeFile);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Refresh discards any cached status before it is read. A service that is not installed
        /// throws when queried and is reported as not running. So is any status other than Running,
        /// including StartPending.
        /// </summary>
        public static bool IsServiceRunning(string serviceName)
        {
            try
            {
                using var sc = new ServiceController(serviceName);
                sc.Refresh();
                return sc.Status == ServiceControllerStatus.Running;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Lists all installed services and matches the name regardless of case. A failure to list
        /// the services is treated as absent.
        /// </summary>
        private static bool DoesServiceExist(string serviceName)
        {
            try
            {
                return ServiceController
                    .GetServices()
                    .Any(s => string.Equals(s.ServiceName, serviceName, StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Start only requests the start and returns without waiting, which is why callers poll
        /// afterwards. Skipping Running and StartPending avoids a second start request, and a
        /// missing service returns without any attempt.
        /// </summary>
        private static void TryStartService(string serviceName)
        {
            try
            {
                if (!DoesServiceExist(serviceName))
                    return;

                using var sc = new ServiceController(serviceName);
                sc.Refresh();

                if (sc.Status == ServiceControllerStatus.Running ||
                    sc.Status == ServiceControllerStatus.StartPending)
                {
                    return;
                }

                sc.Start();
            }
            catch
            {
                // If start fails because the service is missing or access is denied,
                // let the caller decide the next step.
            }
        }

        /// <summary>
        /// Words the message by the current service status, then returns false whatever the answer.
        /// A fresh install therefore never makes the startup check return true.
        /// </summary>
        private static bool PromptForRestartAfterInstall()
        {
            var serviceRunning = IsServiceRunning(DefaultServiceName);

            var msg =
                "AtomSDK has been installed successfully.\n\n" +
                (serviceRunning
                    ? "The background service has been started."
                    : "The background service may not be fully ready yet.") +
                "\n\n" +
                "To complete setup, Windows should be restarted.\n\n" +
                "If you continue without restarting, Juice VPN may not work correctly.\n\n" +
                "Would you like to restart Windows now?";

            var result = MessageBox.Show(
                msg,
                "Restart recommended",
                MessageBoxButton.YesNo,
                MessageBoxImage.Information);

            // Yes attempts an immediate restart, and shows manual-restart advice if the restart
            // command could not be launched.
            if (result == MessageBoxResult.Yes)
            {
                if (!TryRestartWindows())
                {
                    MessageBox.Show(
                        "Windows could not be restarted automatically.\n\n" +
                        "Please restart your PC manually before using Juice VPN.",
                        "Manual restart required",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }

                return false;
            }

            MessageBox.Show(
                "Juice VPN may behave unexpectedly until Windows is restarted.\n\n" +
                "You can try opening the app now, but a restart is strongly recommended before normal use.",
                "Restart recommended",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            return false;
        }
        /// <summary>
        /// Same flow as PromptForRestartAfterInstall, worded for a service that would not start;
        /// every branch returns false.
        /// </summary>
        private static bool PromptForRestartBecauseServiceCouldNotStart()
        {
            var msg =
                "AtomSDK service could not be started.\n\n" +
                "This can happen temporarily after installation or right after Windows starts.\n\n" +
                "Juice VPN cannot work correctly until the AtomSDK service is running.\n\n" +
                "Would you like to restart Windows now?";

            var result = MessageBox.Show(
                msg,
                "Service unavailable",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result == MessageBoxResult.Yes)
            {
                if (!TryRestartWindows())
                {
                    MessageBox.Show(
                        "Windows could not be restarted automatically.\n\n" +
                        "Please restart your PC manually, then open Juice VPN again.",
                        "Manual restart required",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }

                return false;
            }

            MessageBox.Show(
                "Juice VPN may not work correctly until Windows is restarted and the AtomSDK service starts normally.\n\n" +
                "Please restart your PC before trying again.",
                "Restart recommended",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            return false;
        }

        /// <summary>
        /// Runs the shutdown command elevated, with restart and a zero delay. A true result means
        /// only that the process was launched, not that Windows carried out the restart.
        /// </summary>
        private static bool TryRestartWindows()
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = "shutdown",
                    Arguments = "/r /t 0",
                    UseShellExecute = true,
                    Verb = "runas",
                    CreateNoWindow = true
                };

                using var process = Process.Start(psi);
                return process != null;
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // User canceled UAC or restart was blocked.
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Checks the app's base folder, then its ThirdParty and Tools subfolders, and returns the
        /// first installer found. It returns null when none exists or on any error. These paths
        /// follow the executable's folder, not the current directory.
        /// </summary>
        private static string? FindInstallerPathNearApp()
        {
            try
            {
                var baseDir = AppDomain.CurrentDomain.BaseDirectory;

                var p1 = Path.Combine(baseDir, "AtomSDKInstaller.exe");
                if (File.Exists(p1)) return p1;

                var p2 = Path.Combine(baseDir, "ThirdParty", "AtomSDKInstaller.exe");
                if (File.Exists(p2)) return p2;

                var p3 = Path.Combine(baseDir, "Tools", "AtomSDKInstaller.exe");
                if (File.Exists(p3)) return p3;

                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// UseShellExecute must be true for the runas verb to request elevation. The working
        /// directory is the installer's own folder. WaitForExit runs on a thread-pool thread, so
        /// the caller's thread stays free while the process runs. Only exit code 0 counts as
        /// success, and a declined elevation prompt surfaces as Win32Exception and gives false.
        /// </summary>
        private static async Task<bool> RunElevatedAsync(string exePath, string args)
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = exePath,
                    Arguments = args,
                    UseShellExecute = true,
                    Verb = "runas",
                    WorkingDirectory = Path.GetDirectoryName(exePath)!
                };

                using var p = Process.Start(psi);
                if (p == null) return false;

                await Task.Run(() => p.WaitForExit());
                return p.ExitCode == 0;
            }
            catch (System.ComponentModel.Win32Exception)
            {
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns false without prompting when the uninstaller is missing from the fixed install
        /// root. Otherwise it returns true only if the uninstaller exits with code 0.
        /// </summary>
        public static async Task<bool> RunUninstallElevatedAsync()
        {
            if (!File.Exists(DefaultUninstaller))
                return false;

            return await RunElevatedAsync(DefaultUninstaller,
                "/VERYSILENT /uninstallDir=\"AtomSDK\" /serviceName=\"AtomSDKService\"");
        }
    }
}
