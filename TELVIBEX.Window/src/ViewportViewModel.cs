/*
 * Attaches once per process to the version check's update-available event and, on the UI thread,
 * takes the user through an update: an availability dialog, a download dialog, then a launch of
 * the downloaded installer followed by closing the main window. The subscription flag is guarded
 * by a lock. A static dialog-open flag drops further notifications while a prompt is showing.
 */
using System; using System.Diagnostics; using System.IO; using System.Linq; using System.Windows; using System.Windows.Threading;
using TELVIBEX.Interaction; using TELVIBEX.Interaction.Dialogs; using TELVIBEX.Presentation; using TELVIBEX.Resources.Localization;
namespace TELVIBEX.Window;
    public class ViewportViewModel {
        /// <summary>
        /// Inno Setup command-line switches for an unattended install that suppresses message
        /// boxes, closes running applications and does not restart.
        /// </summary>
        private const string InnoUpdateArguments = "/SILENT /SUPPRESSMSGBOXES /NORESTART /SP- /CLOSEAPPLICATIONS " +
            "/AUTOUPDATE=1";
        private static readonly object _VersionCheckSubscriptionLock = new();
        private static bool _VersionCheckSubscribed;
        private static bool _UpdateDialogOpen;
        /// <summary>
        /// Each new instance calls this, but the lock and flag make sure the static handler is
        /// added only once.
        /// </summary>
        internal ViewportViewModel() => _EnsureVersionCheckSubscribed();
        private static void _EnsureVersionCheckSubscribed() { lock (_VersionCheckSubscriptionLock) { if (_VersionCheckSubscribed) return; VersionCheck.UpdateAvailable += _VersionCheck_UpdateAvailable; _VersionCheckSubscribed = true; } }
        /// <summary>
        /// The event may be raised off the UI thread, so the dialog is queued on the application
        /// dispatcher; it runs directly when already on that thread or when there is no dispatcher.
        /// </summary>
        private static void _VersionCheck_UpdateAvailable(object? sender, VersionCheckInfo info) {
            if (info is not { UpdateAvailable: true }) return;
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null || dispatcher.CheckAccess()) _ShowUpdateDialog(info);
            else dispatcher.BeginInvoke(() => _ShowUpdateDialog(info));
        }
        private static void _ShowUpdateDialog(VersionCheckInfo updateInfo) {
            // Modal dialogs pump messages, so a queued notification can arrive while one is open;
            // the flag makes it return instead of stacking a second prompt.
            if (_UpdateDialogOpen || updateInfo is not { UpdateAvailable: true }) return;
            _UpdateDialogOpen = true;
            try {
                // Only an optional update resets the availability state here; a mandatory one
                // leaves it as is.
                if (!updateInfo.IsMandatoryUpdate) VersionCheck.ResetAvailability();
                var skipClicked = false;
                // The dialog reports a skip through the ref flag; a true result means the user
                // chose to update.
                if (Dialogs.InformUpdateAvailable(updateInfo.UpdateVersion, updateInfo.UpdateUrl,
                    updateInfo.UpdateTitle, updateInfo.ReleaseNotes, updateInfo.IsMandatoryUpdate, ref skipClicked))
                {
                    var dlg = new UpdateDownloadDialog(MainWindow.Current ?? Application.Current?.MainWindow, updateInfo);
                    // The installer is started only when the download dialog returns true and
                    // supplies a non-empty path.
                    if (dlg.ShowDialog() == true && !string.IsNullOrEmpty(dlg.InstallerPath))
                        _StartInstallerAndClose(dlg.InstallerPath);
                }
                // Skipping an optional update turns automatic checks off, and not skipping turns
                // them back on; mandatory updates never change the setting.
                if (!updateInfo.IsMandatoryUpdate) VersionCheck.IsAutoCheckEnabled = !skipClicked;
                // The user's choice to skip is remembered even if the download or the launch later fails.
            } finally {
                // Clearing the flag in finally means a dialog that throws does not block every
                // later prompt.
                _UpdateDialogOpen = false;
            }
        }
        private static void _StartInstallerAndClose(string installerPath) {
            // A missing file is reported with the same start-failure message, with a missing-file
            // text in place of an exception message.
            if (!File.Exists(installerPath)) {
                TaskDialog.ShowMessage(MainWindow.Current,
                    string.Format(Tr.T("Upd_InstallerStartFailedBody"), Tr.T("Upd_InstallerMissingFile")),
                    Tr.T("Upd_InstallerStartFailedTitle"), TaskDialogCommonButtons.Close, TaskDialogIcon.Error);
                return;
            }
            // Gate first: a window close running the save prompt must not let the installer replace a running SOLROVIA.
            if (!AppCommands.PrepareWindowCloseForUpdateInstall()) return;
            try {
                // UseShellExecute lets Windows show an elevation prompt if the installer asks for
                // one, which a direct process start would not.
                Process.Start(new ProcessStartInfo(installerPath) { Arguments = InnoUpdateArguments, UseShellExecute = true });
            } catch (Exception ex) {
                // The installer never started, so release the skipped close for normal navigation/fail-safe cleanup.
                InteractiveContext.Current?.DocumentController?.ClearCloseApproval();
                TaskDialog.ShowMessage(MainWindow.Current,
                    string.Format(Tr.T("Upd_InstallerStartFailedBody"), ex.Message),
                    Tr.T("Upd_InstallerStartFailedTitle"), TaskDialogCommonButtons.Close, TaskDialogIcon.Error);
                return;
            }
            // Process.Start succeeded: hand over to Inno Setup. The application close skips prompts already answered by this flag.
            var win = MainWindow.Current; if (win is null) return;
            // Closing the main window begins the application close that was prepared above; with
            // no main window, nothing is closed here.
            win.Close();
        }
    }
