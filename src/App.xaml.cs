using RenvoNex.Services;
using RenvoNex.Views.Dialogs;
using System;
using System.Windows;

namespace RenvoNex
{
    public partial class App : Application
    {
        /// <summary>
        /// Held for the whole process lifetime so the named mutex stays owned; released and
        /// disposed on every exit path.
        /// </summary>
        private static System.Threading.Mutex? _singleInstance;

        protected override void OnStartup(StartupEventArgs e)
        {
            // The Global\ prefix makes the name machine-wide, so a copy in another user session is
            // also refused.
            _singleInstance = new System.Threading.Mutex(true, "Global\\RenvoNex_SingleInstance", out bool created);
            if (!created)
            {
                NsDialog.Show("NS Remote Desktop is already running.\n\nClose the other window (or end it from Task Manager), then open again.\nTwo copies cannot use the same port 7070.",
                    "NS Remote Desktop", MessageBoxButton.OK, MessageBoxImage.Information);
                // Shutdown only queues the exit, so the return is still needed to stop the rest of
                // startup.
                Shutdown();
                return;
            }

            // License / version check first — nothing else runs if client version is too old.
            LicenseVersionGate.GateResult gate = LicenseVersionGate.Check();
            // A message can be shown even when the gate allows startup, so the icon follows
            // Allowed rather than the message itself.
            if (!string.IsNullOrWhiteSpace(gate.Message))
            {
                NsDialog.Show(gate.Message, string.IsNullOrWhiteSpace(gate.Title) ? "NS Remote Desktop" : gate.Title,
                    MessageBoxButton.OK, gate.Allowed ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }

            if (!gate.Allowed)
            {
                // The old version still exits after the download attempt; only the new installer
                // may run.
                if (gate.TryDownload)
                {
                    bool downloaded = LicenseVersionGate.TryDownloadAndLaunch(gate.DownloadUrl, out string detail);
                    NsDialog.Show(downloaded
                            ? "The new installer was downloaded and opened.\n\nInstall / replace this copy, then start NS Remote Desktop again.\n\n" + detail
                            : "Could not download the update automatically.\n\nDownload from:\nhttps://solvario.example/RENVONEX/RENVONEX.exe\n\n" + (string.IsNullOrWhiteSpace(detail) ? "" : detail + "\n\n") + "This old version cannot run until you update.",
                        "Update NS Remote Desktop", MessageBoxButton.OK, downloaded ? MessageBoxImage.Information : MessageBoxImage.Warning);
                }

                // ReleaseMutex throws if the mutex is not owned, so failure is ignored before
                // disposing.
                try { _singleInstance!.ReleaseMutex(); } catch { }
                _singleInstance!.Dispose();
                _singleInstance = null;
                Shutdown();
                return;
            }

            try
            {
                string desk = AppServices.Instance.Id.DeskId;
                string pass = AppServices.Instance.Settings.Settings.UnattendedPassword;
                // Registration must succeed before any runtime service starts; a failure shuts
                // down like a blocked version.
                MachineRegistrationService.EnsureRegistered(desk, pass);
            }
            catch (Exception ex)
            {
                // The exception text is passed through HideInfrastructure before being shown to
                // the user.
                NsDialog.Show(
                    "Could not register this system on the Fabrikam Software license server.\n\nCheck your internet connection and try again.\n\nhttps://solvario.example/\n03000000001 / 03000000002\n\n" + RelayEndpoints.HideInfrastructure(ex.Message),
                    "Registration Failed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                try { _singleInstance!.ReleaseMutex(); } catch { }
                _singleInstance!.Dispose();
                _singleInstance = null;
                Shutdown();
                return;
            }

            // Runtime starts before MainWindow is built, so the window can rely on running
            // services.
            base.OnStartup(e);
            AppServices.Instance.Runtime.Start();
            var window = new MainWindow();
            MainWindow = window;
            window.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Each exit step is guarded so one failure cannot skip releasing the mutex.
            try { AppServices.Instance.Runtime.Dispose(); } catch { }
            try { _singleInstance?.ReleaseMutex(); } catch { }
            _singleInstance?.Dispose();
            base.OnExit(e);
        }
    }
}
