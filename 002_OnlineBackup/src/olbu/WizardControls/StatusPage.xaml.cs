/*
 * Drives the status screen of the backup wizard. It turns the current status code and the
 * persisted settings into the summary text, icon, date labels, progress area and button states,
 * and it starts manual backups and restores. Status reaches the page through the shared status
 * object's StatusChanged event and through SetStatus when the page comes back to the front; both
 * paths end in UpdateStatusDisplay, the one place that maps a code to the screen. Progress from
 * worker threads arrives through ProgressCallback and UpdateAnalyseProgress, which marshal control
 * updates onto the UI thread with the Dispatcher. Static fields such as BackupRestoreInProgress,
 * ManualBackupInProgress, ProgressValue and ProgressCaption carry state from the handlers that
 * start work to the later status codes that report its end, so a completion dialog appears only
 * for an operation this page saw.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Threading;

using System.Windows.Media.Animation;

using OnlineBackup;
using OnlineBackup.Biz_Logic;
using OnlineBackup.Utilities;



namespace olbu.WizardControls
{
    /// <summary>
    /// Interaction logic for StatusPage.xaml
    /// </summary>
    public partial class StatusPage : UserControl
    {

        /// <summary>
        /// InitializeComponent has to run first so the named controls exist before
        /// SetStatusInfoForState touches them. The page is then drawn once for the current status
        /// and subscribed to StatusChanged for every later change. The engine host check runs
        /// during construction, so its install prompt can appear while the page is still being
        /// built.
        /// </summary>
        public StatusPage()
        {
            InitializeComponent();
            // Points the proxy's progress delegate at UpdateAnalyseProgress, so analysis ticks
            // reported through the proxy move this page's progress bar.
            IBuEngHostProxy.sendprogressdelegate = new sendprogress(UpdateAnalyseProgress);
            CheckIfIBUEngHostisRunningAsSystem();

            // Update this page with the right information
            SetStatusInfoForState(OLBUStatus.GetInstance().Status);
            // Subscribe for future notifications on Status Change
            OLBUStatus.StatusChanged += new OLBUStatus.StatusChangeHander(StatusPage_StatusChanged);
        }

        /// <summary>
        /// Ignores every status change until setup is complete, so during first-run configuration
        /// the page keeps whatever SetStatus last drew.
        /// </summary>
        void StatusPage_StatusChanged(object sender, OLBUStatus.StatusChangeArgs args)
        {
            OLBUPersistedSettings settings = OLBUPersistedSettings.GetInstance();
            if (settings.SetupComplete)
            {
                SetStatusInfoForState(args.m_newStatus);
            }
        }

        // For use when the page is already loaded and a status change occurs
        private void SetStatusInfoForState(OLBUStatusValue status)
        {
            // Starts from the reported code; below it may be replaced by the persisted last-backup
            // status.
            OLBUStatusCode code = status.Code;
            OLBUPersistedSettings settings = OLBUPersistedSettings.GetInstance();
            // After setup, an unknown live code is replaced by the last persisted outcome, so the
            // page still shows the result of the previous run.
            if (settings.SetupComplete && code == OLBUStatusCode.UnknownState)
            {
                code = settings.LastBackupStatus;

                // Check if backup/restore is not really in progress but the status file still shows no results. Reset the status to 
                // setupcomplete
                if (((code == OLBUStatusCode.BackupInProgress) && !OnlineBackupManager.GetInstance().BackupInProgress) ||
                    ((code == OLBUStatusCode.RestoreInProgress) && !OnlineBackupManager.GetInstance().RestoreInProgress))
                {
                    // A persisted in-progress code with no matching live operation in the manager
                    // is out of date; it is rewritten to SetupComplete and saved, so the next
                    // start does not show a running backup or restore that does not exist.
                    settings.LastBackupStatus = OLBUStatusCode.SetupComplete;
                    settings.WriteDataToDisk();
                    code = settings.LastBackupStatus;
                }
                // Hides both progress areas and sets the shared progress value to zero, because
                // this fallback path never represents a running operation.
                ShowProgressUpdate(false, false, 0.0, "");
            }
            // An empty display message goes through the two-argument overload, which passes null.
            // A non-empty message reaches UpdateStatusDisplay, where only the BackupFailure branch
            // hands it to the confirmation dialog.
            if (status.DisplayMessage == string.Empty)
            {
                UpdateStatusDisplay(code, settings);
            }
            else
            {
                UpdateStatusDisplay(code, settings, status.DisplayMessage);
            }

            // For authentication and subscription errors the summary written by
            // UpdateStatusDisplay is overwritten here. These tests read the original status.Code
            // rather than the possibly substituted local code, so a persisted fallback code never
            // triggers them.
            if (status.IsError())
            {

                if ((status.Code == OLBUStatusCode.AuthError) ||
                    (status.Code == OLBUStatusCode.IPPAuthenticationNeeded) ||
                    (status.Code == OLBUStatusCode.UserNotSubscribed) ||
                    (status.Code == OLBUStatusCode.FileNotSubscribed) ||
                    (status.Code == OLBUStatusCode.SolutionAuthenticationNeeded))
                {
                    // A missing backup time takes priority. Among the remaining cases, the three
                    // subscription codes get the no-subscription text and the two authentication
                    // codes get the generic not-protected text.
                    if (settings.LastBackupTime == DateTime.MinValue)
                    {
                        OLBUSummary.Content = OlbuMainWindow.GetInstance().GetStringResource("StatusFirstLBUNotProtected");
                    }
                    else if (status.Code == OLBUStatusCode.SolutionAuthenticationNeeded || status.Code == OLBUStatusCode.FileNotSubscribed || status.Code == OLBUStatusCode.UserNotSubscribed)
                    {
                        OLBUSummary.Content = OlbuMainWindow.GetInstance().GetStringResource("StatusLBUNoSubscription");
                    }
                    else
                    {
                        OLBUSummary.Content = OlbuMainWindow.GetInstance().GetStringResource("StatusLBUNotProtected");
                    }
                    // The no-files suffix is added only after setup, which matches
                    // UpdateStatusDisplay, where the file count is queried only once setup is
                    // complete.
                    if (settings.SetupComplete && OLBUViewModel.Instance.GetNumberOfFilesToBackUp() == 0)
                    {
                        OLBUSummary.Content = OLBUSummary.Content + OlbuMainWindow.GetInstance().GetStringResource("StatusOLBUBackupNoFilesSelected");
                    }
                    if (settings.SetupComplete)
                    {
                        BackupTimeLabel.Content = OlbuMainWindow.GetInstance().GetStringResource("StatusOLBUNextBackupLabel");
                    }
                }
            }

            // Runs last, so whatever the status branches enabled, Restore stays disabled until
            // setup completes.
            if (!settings.SetupComplete)
            {
                RestoreNowBtn.IsEnabled = false;
            }

        }

        //
        // This function should be called when the Status page gets popped to the top of the stack
        // It updates based on current status
        //
        public void SetStatus(bool autoBackup)
        {
            // Both progress bars are hidden first. The display calls below decide what is shown
            // next.
            BackupProgressUpdate.Visibility = Visibility.Hidden;
            RestoreProgressUpdate.Visibility = Visibility.Hidden;
            OlbuMainWindow.GetInstance().CheckIfReadyToMoveOn();
            OLBUPersistedSettings settings = OLBUPersistedSettings.GetInstance();
            // Read once and reused for every no-files test in this method; a count of zero appends
            // the no-files suffix to the summary.
            long numFilesToBackup = OLBUViewModel.Instance.GetNumberOfFilesToBackUp();

            // Check for various cases
            if (settings.SetupComplete)
            {
                // We've completed setup but so we want to show the backup time
                if (settings.LastBackupTime == DateTime.MinValue)
                {
                    RestoreNowBtn.IsEnabled = false;
                }
                else
                {
                    RestoreNowBtn.IsEnabled = true;
                    ShowLastBackupDateTime(settings, false);
                }

                if (settings.LastBackupTime == DateTime.MinValue)
                {
                    //never backed up
                    OLBUSummary.Content = OlbuMainWindow.GetInstance().GetStringResource("StatusFirstLBUNotProtected");
                    if (numFilesToBackup == 0)
                    {
                        OLBUSummary.Content = OLBUSummary.Content + OlbuMainWindow.GetInstance().GetStringResource("StatusOLBUBackupNoFilesSelected");
                    }

                    // With autoBackup set and no backup running, the page draws the persisted
                    // status and immediately starts a manual backup. It then returns, so the
                    // summary lines below do not overwrite what the backup's own status changes
                    // draw.
                    if (autoBackup && (settings.LastBackupTime == DateTime.MinValue) && !OnlineBackupManager.GetInstance().BackupInProgress)
                    {
                        UpdateStatusDisplay(settings.LastBackupStatus, settings);
                        BackupNow_Click(null, null);
                        return;
                    }
                }
                else
                {
                    // The same automatic start as in the never-backed-up branch. Once a backup
                    // exists, autoBackup starts a backup whenever none is running.
                    if (autoBackup && !OnlineBackupManager.GetInstance().BackupInProgress)
                    {
                        UpdateStatusDisplay(settings.LastBackupStatus, settings);
                        BackupNow_Click(null, null);
                        return;
                    }
                    // This summary is provisional. UpdateStatusDisplay below replaces it for the
                    // codes whose branch writes the summary; SetupComplete with an existing backup
                    // time leaves it as is.
                    OLBUSummary.Content = OlbuMainWindow.GetInstance().GetStringResource("StatusLBUNotProtected");
                }
                if (numFilesToBackup == 0)
                {
                    OLBUSummary.Content = OLBUSummary.Content + OlbuMainWindow.GetInstance().GetStringResource("StatusOLBUBackupNoFilesSelected");
                }


                // ShowProgressUpdate runs after UpdateStatusDisplay, so even a persisted
                // in-progress code ends with both progress areas hidden on this path.
                UpdateStatusDisplay(settings.LastBackupStatus, settings);
                ShowProgressUpdate(false, false, 0.0, "");
            }
            else
            {
                // New install, setup still to be done
                if (settings.LastBackupTime == DateTime.MinValue)
                {
                    //never backed up
                    OLBUSummary.Content = OlbuMainWindow.GetInstance().GetStringResource("StatusFirstLBUNotProtected");
                }
                else
                {
                    //some problem stops the backup and we are not sure about that.
                    OLBUSummary.Content = OlbuMainWindow.GetInstance().GetStringResource("StatusLBUNotProtected");
                }
                // UpdateStatusDisplay is never called in the not-set-up branch, so only the
                // summary text changes here; the icon, labels and buttons keep their previous
                // state.
                if (numFilesToBackup == 0)
                {
                    OLBUSummary.Content = OLBUSummary.Content + OlbuMainWindow.GetInstance().GetStringResource("StatusOLBUBackupNoFilesSelected");
                }


            }
        }


        /// <summary>
        /// Called from the StatusPage constructor and before a manual backup.
        /// 
        /// 1. If no IBuEngHost process is found, clean up any leftover instances.
        /// 
        /// 2. If the service is not installed and running and setup is complete, check whether the service msi exists in commonprogramfiles.
        /// If so prompt the user to install the service. When the user accepts, clean up IBuEngHost, launch the service msi install
        /// and clean up IBuEngHost again.
        /// </summary>
        /// <returns></returns>
        static public bool CheckIfIBUEngHostisRunningAsSystem()
        {
            // 1. If no IBuEngHost process is found, clean up.
            String exeOwnerName = "IBuEngHost";
            // Returns false only when listing or cleaning the host processes throws. Every other
            // path returns true, including when the installer file is absent or the user declines,
            // so callers such as BackupNow_Click carry on in those cases.
            try
            {
                Process[] processlist = Process.GetProcessesByName(exeOwnerName);
                // Cleanup runs only when no process with that name exists; when at least one is
                // found, nothing is cleaned here.
                if ((null != processlist) && (processlist.Length == 0))
                {
                    // Still need to make sure there are no localsystem instances.
                    IBuEngHostProxy.CleanIBuEngHost(true);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("exception in StatusPage CheckIfIBUEngHostIsRunningAsSystem", ex);
                return false;
            }

            // 2. If the service is not installed and running, offer to install it once setup is done.
            if (false == IBuEngHostProxy.IsServiceInstalledAndRunning(IBuEngHostProxy.ServiceName))
            {
                // service is not running.

                // 3. check if its ok to install it. If config was done before, we should see the msi exists in commonprogramfiles.
                if (OLBUPersistedSettings.GetInstance().SetupComplete)
                {
                    // Config is done. Display msgbox to let the user know that service needs installation. 
                    String msiPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);
                    // The installer path is the common program files folder plus a fixed relative
                    // path; when that file is absent, no prompt is shown.
                    msiPath = msiPath + "\\Intuit\\DataProtect\\QBIDPServiceInstall.msi";
                    if (File.Exists(msiPath))
                    {
                        IDPAlert alert = new IDPAlert(IDPAlert.ButtonOptions.OKCancel, "NorvaTo - Action Required", "For best performance, NorvaTo needs to install\nand run a Windows Service.\n\nInstall the service now to optimize NorvaTo and\nhelp avoid common backup issues.", "You may need your Windows Administrator password to install the service.");
                        alert.SetTracking("InstallService?");
                        // An unanswered prompt closes itself after five minutes with the Cancel
                        // result, so an unattended start is not blocked forever.
                        alert.SetTimeout(IDPAlert.Results.Cancel, new TimeSpan(0, 5, 0));
                        alert.ShowDialog();

                        IDPAlert.Results result = alert.Result;
                        // Only OK leads to the clean, install and clean sequence. Cancel or the
                        // timeout falls through and the method returns true without installing.
                        if (result == IDPAlert.Results.OK)
                        {
                            // 1. kill the current localsystem instance holding the user pipe.
                            IBuEngHostProxy.CleanIBuEngHost(false);

                            // 2. elevate the msi to install the service. (elevation is the only way to install services).
                            IBuEngHostProxy.InstallQBIDPService(msiPath);

                            // 3. kill off the elevated process launched in #2 above since its no longer required.
                            IBuEngHostProxy.CleanIBuEngHost(true);
                            return true;
                        }
                    }
                }
            }

            return true;
        }


        /// <summary>
        /// Reads a value from a subkey of HKEY_LOCAL_MACHINE opened read-only; KeyName names the
        /// value and SubKeyName the key path. Returns -1 when either the subkey or the value is
        /// missing. Otherwise the object is unboxed straight to int, so the value must be stored as
        /// a 32-bit integer or the cast throws.
        /// </summary>
        private int ReadFromReg(String KeyName, String SubKeyName)
        {
            Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine;

            // Open a subKey as read-only
            Microsoft.Win32.RegistryKey sk = rk.OpenSubKey(SubKeyName);

            // If the RegistrySubKey doesn't exist -> (null)
            if (sk == null)
            {
                return -1;
            }
            else
            {
                object value = sk.GetValue(KeyName);

                if (value != null)
                    return (int)value;
                else
                    return -1;
            }
        }

        /// <summary>
        /// Shows the last backup as separate date and time labels, with OurDateFormat (full weekday
        /// and month names) and OurTimeFormat (12-hour clock with AM/PM designator). Both labels
        /// are hidden when HideIt is true or no backup time has been recorded.
        /// </summary>
        private void ShowLastBackupDateTime(OLBUPersistedSettings settings, bool HideIt)
        {
            if ((settings.LastBackupTime != DateTime.MinValue) && !HideIt)
            {
                BackupDate.Visibility = Visibility.Visible;
                BackupDate.Content = settings.LastBackupTime.ToString(OurDateFormat);
                BackupTime.Visibility = Visibility.Visible;
                BackupTime.Content = settings.LastBackupTime.ToString(OurTimeFormat);
            }
            else
            {
                BackupDate.Visibility = Visibility.Hidden;
                BackupTime.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Same pattern for the next scheduled backup, with the change-time link tied to the
        /// labels. The link is visible only while a next time is shown, and the in-progress branch
        /// of UpdateStatusDisplay passes HideIt true, which hides it during a backup.
        /// </summary>
        private void ShowNextBackupDateTime(OLBUPersistedSettings settings, bool HideIt)
        {
            if ((settings.NextBackupTime != DateTime.MinValue) && !HideIt)
            {
                BackupNextDate.Visibility = Visibility.Visible;
                BackupNextDate.Content = settings.NextBackupTime.ToString(OurDateFormat);
                BackupNextTime.Visibility = Visibility.Visible;
                BackupNextTime.Content = settings.NextBackupTime.ToString(OurTimeFormat);
                BackupTimeChangeLink.Visibility = Visibility.Visible;
            }
            else
            {
                BackupNextDate.Visibility = Visibility.Hidden;
                BackupNextTime.Visibility = Visibility.Hidden;
                BackupTimeChangeLink.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Convenience overload; a null message means no failure text is handed on to the
        /// confirmation dialog.
        /// </summary>
        private void UpdateStatusDisplay(OLBUStatusCode Status, OLBUPersistedSettings settings)
        {
            UpdateStatusDisplay(Status, settings, null);
        }

        /// <summary>
        /// Maps one status code to everything on the page. The file count is fetched only after
        /// setup; before that it stays 0, so any branch that tests it appends the no-files suffix.
        /// Most branches set the summary and icon, the label pair, the visibility and enabled state
        /// of each button and link, and reset the progress area. Completion branches also close out
        /// an operation this page saw, using the static flags, and may show modal dialogs. After
        /// the switch, backup-related codes are echoed as a balloon tip.
        /// </summary>
        private void UpdateStatusDisplay(OLBUStatusCode Status, OLBUPersistedSettings settings, String displayMessage)
        {
            long numFilesToBackup = 0;
            if (settings.SetupComplete)
            {
                numFilesToBackup = OLBUViewModel.Instance.GetNumberOfFilesToBackUp();
                if (Status == OLBUStatusCode.NoFilesSelectedForBackup)
                {
                    // For NoFilesSelectedForBackup with a non-zero count,
                    // CheckFileSetComposition(false) recomputes the count, and its result replaces
                    // the one used for the rest of this method.
                    if (numFilesToBackup > 0)
                        numFilesToBackup = OLBUViewModel.Instance.CheckFileSetComposition(false);
                }
            }

            switch (Status)
            {
                case OLBUStatusCode.RestoreInProgress:
                    BackupTimeLabel.Content = OlbuMainWindow.GetInstance().GetStringResource("StatusOLBURestoringFromBackupLabel");
                    // RestoreNow sets this flag when any selected file had a non-zero revision. In
                    // that case a fixed text replaces the single last-backup date and the time
                    // label is hidden.
                    if (RestoringFromVariousVersion)
                    {
                        BackupDate.Visibility = Visibility.Visible;
                        BackupDate.Content = "Selected versions";
                        BackupTime.Visibility = Visibility.Hidden;
                    }
                    else
                    {
                        ShowLastBackupDateTime(settings, false);
                    }
                    BackupNextTimeLabel.Content = OlbuMainWindow.GetInstance().GetStringResource("StatusOLBUNextBackupLabel");
                    ShowNextBackupDateTime(settings, false);
                    BackupViewHistoryLink.Visibility = Visibility.Hidden;
                    // While a restore runs, Restore is hidden and Backup Now stays visible but
                    // disabled. The restore progress area is shown, and its null caption leaves
                    // the current text untouched.
                    RestoreNowBtn.Visibility = Visibility.Hidden;
                    BackupNowBtn.Visibility = Visibility.Visible;
                    ShowProgressUpdate(false, true, 0.0, null);
                    BackupNowBtn.IsEnabled = false;
                    GoToSetupLink.IsEnabled = false;
                    ManageSubscriptionLink.IsEnabled = false;
                    break;
                case OLBUStatusCode.RestoreSuccess:
                    // Runs only when this page saw the restore running. The flag and the main
                    // window's restore mode are cleared, the confirmation dialog shows the outcome
                    // read from ConfirmOperationStatus, and that value is reset to SetupComplete
                    // afterwards so a later confirmation does not reuse it. When the one-time
                    // restore is finished the method returns at once, and none of the control
                    // updates below run.
                    if (BackupRestoreInProgress)
                    {
                        BackupRestoreInProgress = false;
                        OlbuMainWindow.GetInstance().RestoreMode = OlbuMainWindow.RestoreStatus.None;

                        OlbuMainWindow.ConfirmOperationStatus = OLBUStatusCode.RestoreSuccess;
                        ShowTaskConfirmation();
                        if (OLBUViewModel.Instance.CheckIfOneTimeRestoreIsDone())
                        {
                            return;
                        }
                        OlbuMainWindow.ConfirmOperationStatus = OLBUStatusCode.SetupComplete;
                    }

                    OlbuMainWindow.GetInstance().CheckIfReadyToMoveOn();
                    BackupTimeLabel.Content = OlbuMainWindow.GetInstance().GetStringResource("StatusOLBULastBackupLabel");
                    ShowLastBackupDateTime(settings, false);
                    BackupNextTimeLabel.Content = OlbuMainWindow.GetInstance().GetStringResource("StatusOLBUNextBackupLabel");
                    ShowNextBackupDateTime(settings, false);
                    BackupViewHistoryLink.Visibility = Visibility.Visible;
                    BackupViewHistoryLink.IsEnabled = true;
                    ShowProgressUpdate(false, false, 0, "");
                    BackupNowBtn.Visibility = Visibility.Visible;
                    BackupNowBtn.IsEnabled = true;
                    RestoreNowBtn.Visibility = Visibility.Visible;
                    RestoreNowBtn.IsEnabled = true;
                    GoToSetupLink.IsEnabled = true;
                    ManageSubscriptionLink.IsEnabled = true;
                    break;
                case OLBUStatusCode.RestoreSuccessWithErrors:
                    // Same close-out as RestoreSuccess, with the with-errors code shown in the
                    // confirmation dialog and the same early return once the one-time restore is
                    // done.
                    if (BackupRestoreInProgress)
                    {
                        OlbuMainWindow.ConfirmOperationStatus = OLBUStatusCode.RestoreSuccessWithErrors;
                        BackupRestoreInProgress = false;
                        OlbuMainWindow.GetInstance().RestoreMode = OlbuMainWindow.RestoreStatus.None;
                        ShowTaskConfirmation();
                        if (OLBUViewModel.Instance.CheckIfOneTimeRestoreIsDone())
                        {
                            return;
                        }
                        OlbuMainWindow.ConfirmOperationStatus = OLBUStatusCode.SetupComplete;
                    }

                    OlbuMainWindow.GetInstance().CheckIfReadyToMoveOn();
                    BackupTimeLabel.Content = OlbuMainWindow.GetInstance().GetStringResource("StatusOLBULastBackupLabel");
                    ShowLastBackupDateTime(settings, false);
                    BackupNextTimeLabel.Content = OlbuMainWindow.GetInstance().GetStringResource("StatusOLBUNextBackupLabel");
                    ShowNextBackupDateTime(settings, false);
                    BackupViewHistoryLink.Visibility = Visibility.Visible;
                    BackupViewHistoryLink.IsEnabled = true;
                    ShowProgressUpdate(false, false, 0, "");
                    BackupNowBtn.Visibility = Visibility.Visible;
                    BackupNowBtn.IsEnabled = true;
                    RestoreNowBtn.Visibility = Visibility.Visible;
                    RestoreNowBtn.IsEnabled = true;
                    GoToSetupLink.IsEnabled = true;
                    ManageSubscriptionLink.IsEnabled = true;
                    break;
                case OLBUStatusCode.RestoreFailed:
                    // Same close-out for a failed restore. ShowTaskConfirmation reads the failed
                    // code, so it can also offer the log upload when an exception was tracked.
                    if (BackupRestoreInProgress)
                    {
                        OlbuMainWindow.ConfirmOperationStatus = OLBUStatusCode.RestoreFailed;
                        BackupRestoreInProgress = false;
                        OlbuMainWindow.GetInstance().RestoreMode = OlbuMainWindow.RestoreStatus.None;
                        ShowTaskConfirmation();
                        if (OLBUViewModel.Instance.CheckIfOneTimeRestoreIsDone())
                        {
                            return;
                        }
                        OlbuMainWindow.ConfirmOperationStatus = OLBUStatusCode.SetupComplete;
                    }

                    OlbuMainWindow.GetInstance().CheckIfReadyToMoveOn();
                    BackupTimeLabel.Content = OlbuMainWindow.GetInstance().GetStringResource("StatusOLBULastBackupLabel");
                    ShowLastBackupDateTime(settings, false);
                    BackupNextTimeLabel.Content = OlbuMainWindow.GetInstance().GetStringResource("StatusOLBUNextBackupLabel");
                    ShowNextBackupDateTime(settings, false);
                    BackupViewHistoryLink.Visibility = Visibility.Visible;
                    BackupViewHistoryLink.IsEnabled = true;
                    ShowProgressUpdate(false, false, 0, "");
                    BackupNowBtn.Visibility = Visibility.Visible;
                    BackupNowBtn.IsEnabled = true;
                    RestoreNowBtn.Visibility = Visibility.Visible;
                    RestoreNowBtn.IsEnabled = true;
                    GoToSetupLink.IsEnabled = true;
                    ManageSubscriptionLink.IsEnabled = true;
                    break;
                // Manual start and running backup share one display. The next-backup labels are
                // hidden, the history link is visible but disabled, the backup progress area is
                // shown with its caption unchanged, and Backup Now is hidden so a second backup
                // cannot be started from here.
                case OLBUStatusCode.BackupInProgress:
                case OLBUStatusCode.ManualBackupStarted:
                    OLBUSummary.Content = OlbuMainWindow.GetInstance().GetStringResource("StatusBackupInProgress");
                    BackupTimeLabel.Content = OlbuMainWindow.GetInstance().GetStringResource("StatusOLBULastBackupLabel");
                    ShowLastBackupDateTime(settings, false);
                    BackupNextTimeLabel.Content = OlbuMainWindow.GetInstance().GetStringResource("StatusOLBUInProgress");
                    ShowNextBackupDateTime(settings, true);
                    BackupViewHistoryLink.Visibility = Visibility.Visible;
                    BackupViewHistoryLink.IsEnabled = false;
                    ShowProgressUpdate(true, false, 0.0, null);
                    BackupNowBtn.Visibility = Visibility.Hidden;
                    RestoreNowBtn.IsEnabled = false;
                    GoToSetupLink.IsEnabled = false;
                    ManageSubscriptionLink.IsEnabled = false;
                    break;
                case OLBUStatusCode.BackupSuccess:
                    StatusIconImage.Source = OlbuMainWindow.GetInstance().GetIconResource(OnlineBackup.Properties.Resources.Backup_good);
                    OLBUSummary.Content = OlbuMainWindow.GetInstance().GetStringResource("StatusLBUProtected");
                    if (numFilesToBackup == 0)
                    {
                        OLBUSummary.Content = OLBUSummary.Content + OlbuMainWindow.GetInstance().GetStringResource("StatusOLBUBackupNoFilesSelected");
                    }
                    // A full success sets the manager's retry counter to zero and clears the
                    // persisted rescheduled time, and both are saved. The failure branch below
                    // only prompts about a retry when that counter is above zero.
                    OnlineBackupManager.GetInstance().scheduledRetryCount = 0;
                    settings.RescheduledBackup = DateTime.MinValue;
                    settings.WriteDataToDisk();

                    OlbuMainWindow.GetInstance().CheckIfReadyToMoveOn();
                    BackupTimeLabel.Content = OlbuMainWindow.GetInstance().GetStringResource("StatusOLBULastBackupLabel");
                    ShowLastBackupDateTime(settings, false);
                    BackupNextTimeLabel.Content = OlbuMainWindow.GetInstance().GetStringResource("StatusOLBUNextBackupLabel");
                    ShowNextBackupDateTime(settings, false);
                    BackupViewHistoryLink.Visibility = Visibility.Visible;
                    BackupViewHistoryLink.IsEnabled = true;
                    ShowProgressUpdate(false, false, 0.0, "");
                    BackupNowBtn.Visibility = Visibility.Visible;
                    BackupNowBtn.IsEnabled = true;
                    RestoreNowBtn.Visibility = Visibility.Visible;
                    RestoreNowBtn.IsEnabled = true;
                    GoToSetupLink.IsEnabled = true;
                    ManageSubscriptionLink.IsEnabled = true;
                    // Only a backup this page saw running gets the close-out, which also updates
                    // the active-backup entry. The completion dialog is shown only when the backup
                    // was started with Backup Now.
                    if (BackupRestoreInProgress)
                    {
                        BackupRestoreInProgress = false;
                        QuickBaseDBPref.UpdateActiveBackupEntry(DateTime.MinValue);
                        if (ManualBackupInProgress)
                        {
                            ManualBackupInProgress = false;
                            OlbuMainWindow.ConfirmOperationStatus = OLBUStatusCode.BackupSuccess;
                            ShowTaskConfirmation();
                            OlbuMainWindow.ConfirmOperationStatus = OLBUStatusCode.SetupComplete;
                        }
                    }
                    break;
                case OLBUStatusCode.BackupSuccessWithErrors:
                case OLBUStatusCode.NoFilesSelectedForBackup:
                    StatusIconImage.Source = OlbuMainWindow.GetInstance().GetIconResource(OnlineBackup.Properties.Resources.Backup_error);
                    // The summary depends on the age of the last backup: none at all; newer than
                    // IDPSchedulerConfiguration.BackupBaseTimeInterval, which still counts as
                    // protected and switches the icon back to good; or older, which counts as not
                    // protected. For example, if the interval were 24 hours and the last backup
                    // was 5 hours ago, the middle case applies.
                    if (settings.LastBackupTime == DateTime.MinValue)
                    {
                        OLBUSummary.Content = OlbuMainWindow.GetInstance().GetStringResource("StatusFirstLBUNotProtected");
                    }
                    else if (((DateTime.Now - settings.LastBackupTime) < IDPSchedulerConfiguration.BackupBaseTimeInterval))
                    {
                        if (numFilesToBackup > 0)
                        {
                            // With files still selected, a recent partial result also resets the
                            // retry counter and rescheduled time and saves them, as a full success
                            // does.
                            OnlineBackupManager.GetInstance().scheduledRetryCount = 0;
                            settings.RescheduledBackup = DateTime.MinValue;
                            settings.WriteDataToDisk();
                            OLBUSummary.Content = OlbuMainWindow.GetInstance().GetStringResource("StatusLBU24HourProtected");
                        }
                        else
                        {
                            OLBUSummary.Content = OlbuMainWindow.GetInstance().GetStringResource("StatusLBUBackupSetNotDoneLabel");
                        }
                        StatusIconImage.Source = OlbuMainWindow.GetInstance().GetIconResource(OnlineBackup.Properties.Resources.Backup_good);
                    }
                    else
                    {
                        OLBUSummary.Content = OlbuMainWindow.GetInstance().GetStringResource("StatusLBUNotProtected");
                    }
                    if (numFilesToBackup == 0)
                    {
                        OLBUSummary.Content = OLBUSummary.Content + OlbuMainWindow.GetInstance().GetStringResource("StatusOLBUBackupNoFilesSelected");
                    }

                    OlbuMainWindow.GetInstance().CheckIfReadyToMoveOn();
                    BackupTimeLabel.Content = OlbuMainWindow.GetInstance().GetStringResource("StatusOLBULastBackupLabel");
                    ShowLastBackupDateTime(settings, false);
                    BackupNextTimeLabel.Content = OlbuMainWindow.GetInstance().GetStringResource("StatusOLBUNextBackupLabel");
                    ShowNextBackupDateTime(settings, false);
                    BackupViewHistoryLink.Visibility = Visibility.Visible;
                    BackupViewHistoryLink.IsEnabled = true;
                    ShowProgressUpdate(false, false, 0.0, "");
                    BackupNowBtn.Visibility = Visibility.Visible;
                    BackupNowBtn.IsEnabled = true;
                    RestoreNowBtn.Visibility = Visibility.Visible;
                    RestoreNowBtn.IsEnabled = true;
                    GoToSetupLink.IsEnabled = true;
                    ManageSubscriptionLink.IsEnabled = true;
                    // Unlike BackupSuccess, this branch updates the active-backup entry only for a
                    // backup started with Backup Now.
                    if (BackupRestoreInProgress)
                    {
                        BackupRestoreInProgress = false;
                        if (ManualBackupInProgress)
                        {
                            ManualBackupInProgress = false;
                            QuickBaseDBPref.CheckAndUpdateActiveBackup(false, DateTime.MinValue);
                            OlbuMainWindow.ConfirmOperationStatus = OLBUStatusCode.BackupSuccessWithErrors;
                            ShowTaskConfirmation();
                            OlbuMainWindow.ConfirmOperationStatus = OLBUStatusCode.SetupComplete;
                        }
                    }
                    break;
                case OLBUStatusCode.BackupCancelled:
                case OLBUStatusCode.BackupFailure:
                    StatusIconImage.Source = OlbuMainWindow.GetInstance().GetIconResource(OnlineBackup.Properties.Resources.Backup_error);

                    if (settings.LastBackupTime == DateTime.MinValue)
                    {
                        OLBUSummary.Content = OlbuMainWindow.GetInstance().GetStringResource("StatusFirstLBUNotProtected");
                    }
                    else if ((DateTime.Now - settings.LastBackupTime) < IDPSchedulerConfiguration.BackupBaseTimeInterval)
                    {
                        // Unlike the with-errors branch, a recent failure does not reset the retry
                        // counter, because the retry handling below reads it.
                        if (numFilesToBackup > 0)
                        {
                            OLBUSummary.Content = OlbuMainWindow.GetInstance().GetStringResource("StatusLBU24HourProtected");
                        }
                        else
                        {
                            OLBUSummary.Content = OlbuMainWindow.GetInstance().GetStringResource("StatusLBUBackupSetNotDoneLabel");
                        }
                        StatusIconImage.Source = OlbuMainWindow.GetInstance().GetIconResource(OnlineBackup.Properties.Resources.Backup_good);
                    }
                    else
                    {
                        OLBUSummary.Content = OlbuMainWindow.GetInstance().GetStringResource("StatusLBUNotProtected");
                    }
                    if (numFilesToBackup == 0)
                    {
                        OLBUSummary.Content = OLBUSummary.Content + OlbuMainWindow.GetInstance().GetStringResource("StatusOLBUBackupNoFilesSelected");
                    }

                    OlbuMainWindow.GetInstance().CheckIfReadyToMoveOn();
                    BackupTimeLabel.Content = OlbuMainWindow.GetInstance().GetStringResource("StatusOLBULastBackupLabel");
                    ShowLastBackupDateTime(settings, false);
                    BackupNextTimeLabel.Content = OlbuMainWindow.GetInstance().GetStringResource("StatusOLBUNextBackupLabel");
                    ShowNextBackupDateTime(settings, false);
                    BackupViewHistoryLink.Visibility = Visibility.Visible;
                    BackupViewHistoryLink.IsEnabled = true;
                    ShowProgressUpdate(false, false, 0.0, "");
                    BackupNowBtn.Visibility = Visibility.Visible;
                    BackupNowBtn.IsEnabled = true;
                    RestoreNowBtn.Visibility = Visibility.Visible;
                    RestoreNowBtn.IsEnabled = true;
                    GoToSetupLink.IsEnabled = true;
                    ManageSubscriptionLink.IsEnabled = true;
                    // Runs only when this page saw the backup running. A non-zero retry counter
                    // means a retry is expected, and the user is asked about the rescheduled time.
                    if (BackupRestoreInProgress)
                    {
                        BackupRestoreInProgress = false;
                        QuickBaseDBPref.CheckAndUpdateActiveBackup(false, DateTime.MinValue);
                        if (OnlineBackupManager.GetInstance().scheduledRetryCount > 0)
                        {
                            // The dialog timeout comes from a debug property parsed as a TimeSpan
                            // and is kept between one and ten minutes. A missing or unparsable
                            // value gives 10 minutes, anything above 10 minutes is capped at 10,
                            // and exactly zero becomes 1 minute. For example, "00:20:00" becomes
                            // 10 minutes and "00:03:00" stays 3 minutes.
                            string RetryWaitTime = OLBUDebugProperties.GetOLBUProperty("RetryBackupTime");
                            TimeSpan RetryTime = new TimeSpan(0, 10, 0);
                            if (!string.IsNullOrEmpty(RetryWaitTime))
                            {
                                if (!TimeSpan.TryParse(RetryWaitTime, out RetryTime))
                                {
                                    RetryTime = new TimeSpan(0, 10, 0);
                                }
                                else if (RetryTime > new TimeSpan(0, 10, 0))
                                {
                                    RetryTime = new TimeSpan(0, 10, 0);
                                }
                                else if (RetryTime == TimeSpan.Zero)
                                {
                                    RetryTime = new TimeSpan(0, 1, 0);
                                }
                            }
                            IDPSchedulerConfiguration.BackupType oneoff = IDPSchedulerConfiguration.BackupType.OneOffBackup;
                            DateTime nxtdatetime;
                            // Looks up the next run of the one-off backup. When none is scheduled,
                            // one is scheduled 30 minutes from now and that time is shown in the
                            // dialog.
                            bool retVal = (IDPSchedulerConfiguration.Instance.GetNextBackupTime(ref oneoff, out nxtdatetime));
                            if (!retVal)
                            {
                                Logger.WriteToLog("Oops - there should be a one-time backup scheduled but there isn't, scheduling", Logger.OLBULogLevel.INFO);
                                TimeSpan TimeForNowPlus30Mins = new TimeSpan(0, 30, 0);
                                nxtdatetime = DateTime.Now + TimeForNowPlus30Mins;
                                IDPSchedulerConfiguration.Instance.ScheduleOneTimeBackup(TimeForNowPlus30Mins);
                            }
                            // Halves the dialog timeout until it runs out before the rescheduled
                            // backup starts. For example, with a 10-minute timeout and the backup
                            // 7 minutes away, 10 is too long, halving gives 5, which ends first,
                            // so the loop stops at 5 minutes.
                            while (nxtdatetime < (DateTime.Now + RetryTime))
                            {
                                RetryTime = new TimeSpan(RetryTime.Ticks / 2);
                            }
                            IDPAlert alert = new IDPAlert(IDPAlert.ButtonOptions.OKSkipBackupNow, "Backup Rescheduled", "NorvaTo couldn't back up your data as scheduled.", "We’ve rescheduled your backup for: " + nxtdatetime.ToString()
                                + "\n\nClick OK to accept the new backup time, click Skip to skip this backup, or click Back Up Now to start your backup now.");
                            // When it times out, the alert returns OK, which keeps the rescheduled
                            // one-off backup. Skip removes the scheduled one-off task; Back Up Now
                            // (OtherAction) removes it as well and schedules a new one ten seconds
                            // out.
                            alert.SetTimeout(IDPAlert.Results.OK, RetryTime);
                            alert.SetTracking("BackupRescheduled");
                            alert.ShowDialog();

                            if (alert.Result != IDPAlert.Results.OK)
                            {
                                IDPSchedulerConfiguration.Instance.RemoveTaskFromScheduler("OneTimeBackupTsk");
                            }
                            if (alert.Result == IDPAlert.Results.OtherAction)
                            {
                                IDPSchedulerConfiguration.Instance.ScheduleOneTimeBackup(TimeSpan.FromSeconds(10));
                            }
                        }
                        if (ManualBackupInProgress)
                        {
                            ManualBackupInProgress = false;
                            // The confirmation shows the actual code, plus the display message for
                            // BackupFailure. It is not shown while a retry is pending, so the
                            // reschedule prompt is the only dialog. Both shared values are reset
                            // afterwards so the next confirmation starts clean.
                            OlbuMainWindow.ConfirmOperationStatus = Status;
                            if ((Status == OLBUStatusCode.BackupFailure) && displayMessage != null)
                            {
                                OlbuMainWindow.ConfirmOperationMessage = displayMessage;
                            }
                            if (OnlineBackupManager.GetInstance().scheduledRetryCount == 0)
                                ShowTaskConfirmation();

                            OlbuMainWindow.ConfirmOperationStatus = OLBUStatusCode.SetupComplete;
                            OlbuMainWindow.ConfirmOperationMessage = null;
                        }
                    }
                    break;
                case OLBUStatusCode.SetupComplete:
                    // SetupComplete carries no operation result, so every control is enabled. The
                    // summary and icon are written only when no backup exists yet, which also
                    // disables Restore; otherwise the caller's summary stays.
                    OlbuMainWindow.GetInstance().CheckIfReadyToMoveOn();
                    BackupTimeLabel.Content = OlbuMainWindow.GetInstance().GetStringResource("StatusOLBULastBackupLabel");
                    ShowLastBackupDateTime(settings, false);
                    BackupNextTimeLabel.Content = OlbuMainWindow.GetInstance().GetStringResource("StatusOLBUNextBackupLabel");
                    ShowNextBackupDateTime(settings, false);
                    BackupViewHistoryLink.Visibility = Visibility.Visible;
                    BackupViewHistoryLink.IsEnabled = true;
                    ShowProgressUpdate(false, false, 0.0, "");
                    BackupNowBtn.Visibility = Visibility.Visible;
                    BackupNowBtn.IsEnabled = true;
                    RestoreNowBtn.Visibility = Visibility.Visible;
                    RestoreNowBtn.IsEnabled = true;
                    GoToSetupLink.IsEnabled = true;
                    ManageSubscriptionLink.IsEnabled = true;
                    if (settings.LastBackupTime == DateTime.MinValue)
                    {
                        StatusIconImage.Source = OlbuMainWindow.GetInstance().GetIconResource(OnlineBackup.Properties.Resources.Backup_error);
                        OLBUSummary.Content = OlbuMainWindow.GetInstance().GetStringResource("StatusFirstLBUNotProtected");
                        if (numFilesToBackup == 0)
                        {
                            OLBUSummary.Content = OLBUSummary.Content + OlbuMainWindow.GetInstance().GetStringResource("StatusOLBUBackupNoFilesSelected");
                        }
                        RestoreNowBtn.IsEnabled = false;
                    }
                    break;
                default:
                    // Codes without a case of their own, such as AuthError and UnknownState, show
                    // the backup-needed icon and the backup-set-not-done text. When no backup
                    // exists, the icon switches to the error icon, the summary becomes the
                    // never-protected text and Restore is disabled.
                    StatusIconImage.Source = OlbuMainWindow.GetInstance().GetIconResource(OnlineBackup.Properties.Resources.Backup_needed);
                    OLBUSummary.Content = OlbuMainWindow.GetInstance().GetStringResource("StatusLBUBackupSetNotDoneLabel");
                    if (numFilesToBackup == 0)
                    {
                        OLBUSummary.Content = OLBUSummary.Content + OlbuMainWindow.GetInstance().GetStringResource("StatusOLBUBackupNoFilesSelected");
                    }

                    ShowLastBackupDateTime(settings, false);
                    BackupNextTimeLabel.Content = OlbuMainWindow.GetInstance().GetStringResource("StatusOLBUNextBackupLabel");
                    ShowNextBackupDateTime(settings, false);
                    BackupViewHistoryLink.Visibility = Visibility.Visible;
                    BackupViewHistoryLink.IsEnabled = true;
                    ShowProgressUpdate(false, false, 0.0, "");
                    BackupNowBtn.Visibility = Visibility.Visible;
                    BackupNowBtn.IsEnabled = true;
                    RestoreNowBtn.Visibility = Visibility.Visible;
                    RestoreNowBtn.IsEnabled = true;
                    GoToSetupLink.IsEnabled = true;
                    ManageSubscriptionLink.IsEnabled = true;
                    if (settings.LastBackupTime == DateTime.MinValue)
                    {
                        StatusIconImage.Source = OlbuMainWindow.GetInstance().GetIconResource(OnlineBackup.Properties.Resources.Backup_error);
                        if (settings.LastBackupTime == DateTime.MinValue)
                        {
                            OLBUSummary.Content = OlbuMainWindow.GetInstance().GetStringResource("StatusFirstLBUNotProtected");
                            if (numFilesToBackup == 0)
                            {
                                OLBUSummary.Content = OLBUSummary.Content + OlbuMainWindow.GetInstance().GetStringResource("StatusOLBUBackupNoFilesSelected");
                            }
                        }
                        else
                        {
                            OLBUSummary.Content = OlbuMainWindow.GetInstance().GetStringResource("StatusLBUNotProtected");
                            if (numFilesToBackup == 0)
                            {
                                OLBUSummary.Content = OLBUSummary.Content + OlbuMainWindow.GetInstance().GetStringResource("StatusOLBUBackupNoFilesSelected");
                            }
                        }
                        RestoreNowBtn.IsEnabled = false;
                    }
                    break;
                // Subscription and solution-authentication codes keep the setup and subscription
                // links enabled while Backup Now and Restore are disabled, and the error icon with
                // the no-subscription text is shown.
                case OLBUStatusCode.UserCancelledSubscription:
                case OLBUStatusCode.UserNotSubscribed:
                case OLBUStatusCode.FileNotSubscribed:
                case OLBUStatusCode.SolutionAuthenticationNeeded:
                    StatusIconImage.Source = OlbuMainWindow.GetInstance().GetIconResource(OnlineBackup.Properties.Resources.Backup_error);
                    OLBUSummary.Content = OlbuMainWindow.GetInstance().GetStringResource("StatusLBUNoSubscription");
                    OlbuMainWindow.GetInstance().CheckIfReadyToMoveOn();
                    BackupTimeLabel.Content = OlbuMainWindow.GetInstance().GetStringResource("StatusOLBULastBackupLabel");
                    ShowLastBackupDateTime(settings, false);
                    BackupNextTimeLabel.Content = OlbuMainWindow.GetInstance().GetStringResource("StatusOLBUNextBackupLabel");
                    ShowNextBackupDateTime(settings, false);
                    BackupViewHistoryLink.Visibility = Visibility.Visible;
                    BackupViewHistoryLink.IsEnabled = true;
                    ShowProgressUpdate(false, false, 0.0, "");
                    BackupNowBtn.Visibility = Visibility.Visible;
                    BackupNowBtn.IsEnabled = false;
                    RestoreNowBtn.Visibility = Visibility.Visible;
                    RestoreNowBtn.IsEnabled = false;
                    GoToSetupLink.IsEnabled = true;
                    ManageSubscriptionLink.IsEnabled = true;
                    break;
                case OLBUStatusCode.RestoreCancelled:
                    // A cancelled restore reports no result. The page goes back to its idle layout
                    // with the backup-set-not-done summary, changed to the never-protected text,
                    // with Restore disabled, when no backup exists.
                    OLBUSummary.Content = OlbuMainWindow.GetInstance().GetStringResource("StatusLBUBackupSetNotDoneLabel");
                    if (numFilesToBackup == 0)
                    {
                        OLBUSummary.Content = OLBUSummary.Content + OlbuMainWindow.GetInstance().GetStringResource("StatusOLBUBackupNoFilesSelected");
                    }

                    OlbuMainWindow.GetInstance().CheckIfReadyToMoveOn();
                    BackupTimeLabel.Content = OlbuMainWindow.GetInstance().GetStringResource("StatusOLBULastBackupLabel");
                    ShowLastBackupDateTime(settings, false);
                    BackupNextTimeLabel.Content = OlbuMainWindow.GetInstance().GetStringResource("StatusOLBUNextBackupLabel");
                    ShowNextBackupDateTime(settings, false);
                    BackupViewHistoryLink.Visibility = Visibility.Visible;
                    BackupViewHistoryLink.IsEnabled = true;
                    ShowProgressUpdate(false, false, 0.0, "");
                    BackupNowBtn.Visibility = Visibility.Visible;
                    BackupNowBtn.IsEnabled = true;
                    RestoreNowBtn.Visibility = Visibility.Visible;
                    RestoreNowBtn.IsEnabled = true;
                    GoToSetupLink.IsEnabled = true;
                    ManageSubscriptionLink.IsEnabled = true;
                    if (settings.LastBackupTime == DateTime.MinValue)
                    {
                        StatusIconImage.Source = OlbuMainWindow.GetInstance().GetIconResource(OnlineBackup.Properties.Resources.Backup_error);
                        if (settings.LastBackupTime == DateTime.MinValue)
                        {
                            OLBUSummary.Content = OlbuMainWindow.GetInstance().GetStringResource("StatusFirstLBUNotProtected");
                        }
                        else
                        {
                            OLBUSummary.Content = OlbuMainWindow.GetInstance().GetStringResource("StatusLBUNotProtected");
                        }
                        if (numFilesToBackup == 0)
                        {
                            OLBUSummary.Content = OLBUSummary.Content + OlbuMainWindow.GetInstance().GetStringResource("StatusOLBUBackupNoFilesSelected");
                        }
                        RestoreNowBtn.IsEnabled = false;

                    }
                    break;
            }
            // Only backup-related codes are echoed to the main window's balloon tip, with 60000 as
            // the duration argument, and only after setup. The summary is used only when it is a
            // non-empty string; concatenating a resource with the suffix produces a string.
            if ((Status == OLBUStatusCode.BackupInProgress) ||
                (Status == OLBUStatusCode.BackupCancelled) ||
                (Status == OLBUStatusCode.BackupFailure) ||
                (Status == OLBUStatusCode.BackupSuccess) ||
                (Status == OLBUStatusCode.BackupSuccessWithErrors) ||
                (Status == OLBUStatusCode.ManualBackupStarted) ||
                (Status == OLBUStatusCode.NoFilesSelectedForBackup))
            {
                if ((settings.SetupComplete) && (OLBUSummary != null))
                {
                    string messageBody = OLBUSummary.Content as String;
                    if (!String.IsNullOrEmpty(messageBody))
                    {
                        OLBUMainWindow.GetInstance().ShowBalloonTip(messageBody, 60000);
                    }
                }
            }
        }

        /// <summary>
        /// These delegate types match the signature of DependencyObject.SetValue, so a control's
        /// SetValue can be wrapped and run through Dispatcher.Invoke with a property and a value.
        /// </summary>
        private delegate void UpdateProgressBarDelegate(
            System.Windows.DependencyProperty dp, Object value);
        private delegate void UpdateTextBlockTextDelegate(
            System.Windows.DependencyProperty dp, Object value);
        private delegate void UpdateStackPanelVisibilityDelegate(
            System.Windows.DependencyProperty dp, Object value);


        /// <summary>
        /// Shows the backup area, the restore area or neither, and stores val in the static
        /// ProgressValue that ProgressCallback and UpdateAnalyseProgress later test. In a visible
        /// area a null caption leaves the text block unchanged; a hidden area stores the caption,
        /// even null, in ProgressCaption. The outer stack panels are always left visible with only
        /// their contents hidden, and a barber pole is collapsed whenever its area is hidden.
        /// </summary>
        private void ShowProgressUpdate(bool isBackupVisible, bool isRestoreVisible, double val, String captionstr)
        {
            // Do this always
            ProgressValue = val;
            // The backup bar gets the value here even when the restore area is the one being
            // shown; the restore bar gets it only in its hidden branch below.
            BackupProgressUpdate.Value = ProgressValue;
            if (captionstr != null)
            {
                ProgressCaption = captionstr;
                if (isBackupVisible)
                    BackupProgressTextBlock.Text = ProgressCaption;
                if (isRestoreVisible)
                    RestoreProgressTextBlock.Text = ProgressCaption;
            }

            if (isBackupVisible)
            {
                BackupProgressBarStackPanel.Visibility = Visibility.Visible;
                BackupProgressUpdate.Visibility = Visibility.Visible;
                BackupBarberPoleThum.Visibility = Visibility.Visible;
                BackupProgressTextBlock.Visibility = Visibility.Visible;
                BackupMinimize.Visibility = Visibility.Visible;
                BackupMinimize.Visibility = Visibility.Visible;
                BackupCancelLink.Visibility = Visibility.Visible;
            }
            else
            {
                ProgressCaption = captionstr;
                BackupProgressUpdate.Value = ProgressValue;
                BackupProgressUpdate.Visibility = Visibility.Hidden;
                BackupProgressTextBlock.Visibility = Visibility.Hidden;
                BackupMinimize.Visibility = Visibility.Hidden;
                BackupCancelLink.Visibility = Visibility.Hidden;
                BackupBarberPoleThum.Visibility = Visibility.Hidden;
                BackupBarberPole.Visibility = Visibility.Collapsed;
                BackupProgressBarStackPanel.Visibility = Visibility.Visible;
            }

            if (isRestoreVisible)
            {
                ProgressBarStackPanel.Visibility = Visibility.Visible;
                RestoreProgressUpdate.Visibility = Visibility.Visible;
                RestoreBarberPoleThum.Visibility = Visibility.Visible;
                RestoreProgressTextBlock.Visibility = Visibility.Visible;
                RestoreMinimize.Visibility = Visibility.Visible;
                RestoreMinimize.Visibility = Visibility.Visible;
                RestoreCancelLink.Visibility = Visibility.Visible;
            }
            else
            {
                ProgressCaption = captionstr;
                RestoreProgressUpdate.Value = ProgressValue;
                RestoreProgressUpdate.Visibility = Visibility.Hidden;
                RestoreProgressTextBlock.Visibility = Visibility.Hidden;
                RestoreMinimize.Visibility = Visibility.Hidden;
                RestoreCancelLink.Visibility = Visibility.Hidden;
                RestoreBarberPoleThum.Visibility = Visibility.Hidden;
                RestoreBarberPole.Visibility = Visibility.Collapsed;
                ProgressBarStackPanel.Visibility = Visibility.Visible;

            }
        }

        /// <summary>
        /// Puts the entries into the detail text of an OK alert, each followed by a newline. A null
        /// list shows nothing; an empty list still shows the alert with empty detail.
        /// </summary>
        private void ShowOKAlertWithList(string sTitle, string sIntro, string[] liststr)
        {
            string strsemmi = string.Empty;
            if (liststr != null)
            {
                foreach (string strt in liststr)
                    strsemmi = strsemmi + strt + "\n";
                IDPAlert alt = new IDPAlert(IDPAlert.ButtonOptions.OK, sTitle, sIntro, strsemmi);
                alt.ShowDialog();
            }
        }
        /// <summary>
        /// Shows a modal completion dialog for the operation named by
        /// OlbuMainWindow.ConfirmOperationStatus, so callers set that value before calling and
        /// reset it afterwards. The dialog is placed from the main window's corner using this
        /// page's size, and the page stays dimmed until this dialog and any follow-up dialogs are
        /// done.
        /// </summary>
        private void ShowTaskConfirmation()
        {
            BackupRestoreDone done = new BackupRestoreDone();
            this.Opacity = 0.5;
            done.Top = OlbuMainWindow.GetInstance().Top + ((this.Height - done.Height) / 2.0);
            done.Left = OlbuMainWindow.GetInstance().Left + ((this.Width - done.Width) / 2.0);
            done.Focus();
            done.ShowDialog();
            // If an exception was tracked during the operation, failed or partial backups and
            // restores lead to the log upload offer. The flag is cleared in every case, so each
            // tracked exception leads to at most one offer.
            if( OmnitureTracking.getInstance().TrackableExceptionFound)
            {
                if ((OlbuMainWindow.ConfirmOperationStatus == OLBUStatusCode.BackupFailure) ||
                           (OlbuMainWindow.ConfirmOperationStatus == OLBUStatusCode.BackupSuccessWithErrors))
                {
                    ShowExceptionUploadLogDialog(OlbuMainWindow.GetInstance().GetStringResource("ExceptionUploadLogDialogMessageBackup"));
                }
                else if ((OlbuMainWindow.ConfirmOperationStatus == OLBUStatusCode.RestoreFailed) ||
                    (OlbuMainWindow.ConfirmOperationStatus == OLBUStatusCode.RestoreSuccessWithErrors))
                {
                    ShowExceptionUploadLogDialog(OlbuMainWindow.GetInstance().GetStringResource("ExceptionUploadLogDialogMessageRestore"));
                }
                OmnitureTracking.getInstance().TrackableExceptionFound = false;
            }
            // After a successful backup, a debug property can show the three file lists read from
            // the preference store, one alert each. A survey is then started asynchronously for
            // successful backups and restores.
            if (OlbuMainWindow.ConfirmOperationStatus == OLBUStatusCode.BackupSuccess)
            {
                if (OLBUDebugProperties.GetOLBUPropertyBool("GetFileSetPrefsFromQuickBase", false))
                {
                    string[] FileSetList, QBList, OtherList;
                    OnlineBackup.Utilities.QuickBaseBackupPref.GetFileSetPrefFromQuickBase(out FileSetList, out QBList, out OtherList);
                    ShowOKAlertWithList("FileSet From QuickBase", "The FileSet selected for backup are:", FileSetList);
                    ShowOKAlertWithList("FenriVex files From QuickBase", "The FenriVex files selected for backup are:", QBList);
                    ShowOKAlertWithList("Custom Folders From QuickBase", "The Custom Folders selected for backup are:", OtherList);
                }
                NPSurveyUtils.ShowSurveyAsync(NPSurveyUtils.AccessPoint.BackupSuccess);
            }
            else if (OlbuMainWindow.ConfirmOperationStatus == OLBUStatusCode.RestoreSuccess)
            {
                NPSurveyUtils.ShowSurveyAsync(NPSurveyUtils.AccessPoint.RestoreSuccess);
            }
            this.Opacity = 1.0;
        }

        /// <summary>
        /// Offers the log upload at most once per MinDaysToCheckTrackableException whole days
        /// (default 90). The timestamp is saved before the dialog, so cancelling still starts a new
        /// waiting period. For example, a last offer 89 days and 23 hours ago counts as 89 days, so
        /// nothing is shown.
        /// </summary>
        private void ShowExceptionUploadLogDialog(string message)
        {
            OLBUPersistedSettings settings = OLBUPersistedSettings.GetInstance();
            int minDaysToCheckException = OLBUDebugProperties.GetOLBUPropertyInt("MinDaysToCheckTrackableException", 90);
            if (DateTime.Now.Subtract(settings.LastExceptionUploadLogTime).Days >= minDaysToCheckException)
            {

                OmnitureTracking.trackEvent(OmnitureTracking.EventToTrack.UpLoadExceptionError,
                                                OmnitureTracking.EventToTrackOperation.Begin, "");
                settings.LastExceptionUploadLogTime = DateTime.Now;
                settings.WriteDataToDisk();
                // The outcome of the upload dialog is tracked as the end of the event: SUCCESS as
                // success, ERROR as fail, and any other return code as cancel.
                CSUtils.UpLoadIDPLogFilesReturnCode dlgresult = CSUtils.UpLoadIDPLogFiles(OlbuMainWindow.GetInstance().GetStringResource("UploadExceptionErrorDlgCaption"), true, false, OlbuMainWindow.GetInstance().GetStringResource("UploadExceptionErrorDlgPageHeading"));
                if (dlgresult == CSUtils.UpLoadIDPLogFilesReturnCode.SUCCESS)
                {
                    OmnitureTracking.trackEvent(OmnitureTracking.EventToTrack.UpLoadExceptionError,
                                                OmnitureTracking.EventToTrackOperation.End,
                                                OmnitureTracking.EventToTrackResult.Success);
                }
                else if (dlgresult == CSUtils.UpLoadIDPLogFilesReturnCode.ERROR)
                {
                    OmnitureTracking.trackEvent(OmnitureTracking.EventToTrack.UpLoadExceptionError,
                                                OmnitureTracking.EventToTrackOperation.End,
                                                OmnitureTracking.EventToTrackResult.Fail);
                }
                else
                {
                    OmnitureTracking.trackEvent(OmnitureTracking.EventToTrack.UpLoadExceptionError,
                                                OmnitureTracking.EventToTrackOperation.End,
                                                OmnitureTracking.EventToTrackResult.Cancel);
                }
            }
        }

        private void dispatcherOp_Completed(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// When the page becomes visible with a one-time restore pending, the flag is cleared
        /// before the restore dialog opens, so showing the page again does not repeat it. If that
        /// restore was cancelled, CheckIfOneTimeRestoreIsDone is called and its result ignored.
        /// </summary>
        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                if (OLBUViewModel.Instance.SetupOneTimeRestore)
                {
                    OLBUViewModel.Instance.SetupOneTimeRestore = false;
                    RestoreNowBtn_Click(null, null);
                    if (OlbuMainWindow.GetInstance().OneTimeRestoreCancelled)
                    {
                        OLBUViewModel.Instance.CheckIfOneTimeRestoreIsDone();
                    }
                }
            }
        }
        /// <summary>
        /// Builds one RestoreJob for each run of consecutive selected files that share a file set
        /// name, then hands all jobs to the manager in one batch with overwrite without prompting.
        /// A set that comes back after another set starts a new job. For example, selected files in
        /// sets A, A, B, A give three jobs: A with two files, B with one, and A with one.
        /// </summary>
        public void RestoreNow(String selectedfolder)
        {

            String setname = null;
            List<String> path = new List<String>();
            List<long> filetimes = new List<long>();
            List<long> revisions = new List<long>();
            List<UInt64> fileids = new List<UInt64>();
            RestoreJob[] restoreJobs = null;
            // Reset before the scan; any selected file with a non-zero revision sets it again, and
            // the RestoreInProgress branch of UpdateStatusDisplay reads it.
            RestoringFromVariousVersion = false;

            // ProgressCallback later compares the caption against this exact text to switch to a
            // restoring caption once progress starts.
            ShowProgressUpdate(false, true, 0, "Analyzing files To Restore");
            BackupViewHistoryLink.Visibility = Visibility.Hidden;
            RestoreNowBtn.Visibility = Visibility.Hidden;
            BackupNowBtn.Visibility = Visibility.Visible;
            BackupNowBtn.IsEnabled = false;
            GoToSetupLink.IsEnabled = false;
            ManageSubscriptionLink.IsEnabled = false;
            // Get the list of files to restore
            foreach (FileRestoreDefinition fr in FileRestoreViewModel.Instance.RestoreFileListCollection)
            {

                if (fr.Selected)
                {
                    // A change of set name closes the job collected so far. On the first selected
                    // file setname is still null, so the name is only taken and no job is emitted.
                    if (string.IsNullOrEmpty(setname) || !fr.FileSetName.Equals(setname))
                    {
                        if ((path.Count() > 0) && !string.IsNullOrEmpty(setname))
                        {
                            if (restoreJobs == null)
                            {
                                // Array.Resize on a null array creates a new array of the
                                // requested length, so the first job gets a one-element array and
                                // each later job grows it by one.
                                Array.Resize(ref restoreJobs, 1);
                            }
                            else
                            {
                                Array.Resize(ref restoreJobs, restoreJobs.Length + 1);
                            }
                            restoreJobs[(restoreJobs.Length - 1)] = new RestoreJob(
                            path.ToArray(), filetimes.ToArray(), fileids.ToArray(), revisions.ToArray(),
                            selectedfolder, setname);

                            path.Clear();
                            filetimes.Clear();
                            revisions.Clear();
                            fileids.Clear();
                        }
                        setname = fr.FileSetName;
                    }
                    // Each file is recorded at the same index of four parallel lists: full path
                    // joined with a backslash, modification time as a UTC file time, revision, and
                    // file id.
                    path.Add(fr.FilePath + "\\" + fr.FileName);
                    filetimes.Add(Convert.ToInt64(fr.FileDate.ToFileTimeUtc()));
                    revisions.Add(Convert.ToInt64(fr.FileRevision));
                    if (fr.FileRevision != 0)
                    {
                        RestoringFromVariousVersion = true;
                    }
                    fileids.Add(Convert.ToUInt64(fr.FileID));
                }
            }
            // Emits the last run, which the loop never closes because no later set name follows
            // it.
            if ((path.Count() > 0) && !string.IsNullOrEmpty(setname))
            {
                if (restoreJobs == null)
                {
                    Array.Resize(ref restoreJobs, 1);
                }
                else
                {
                    Array.Resize(ref restoreJobs, restoreJobs.Length + 1);
                }
                restoreJobs[(restoreJobs.Length - 1)] = new RestoreJob(
                path.ToArray(), filetimes.ToArray(), fileids.ToArray(), revisions.ToArray(),
                selectedfolder, setname);
            }

            // An empty selection leaves restoreJobs null and is written to the log.
            if (restoreJobs == null)
            {
                Logger.WriteToLog("ERROR - No files selected for restore");
            }
            OnlineBackupManager.GetInstance().
                RestoreBatch(restoreJobs, OverwriteStatus.Overwrite_NoPrompt, OLBUMainWindow.GetInstance().ProgressCallback);
        }

        /// <summary>
        /// Marks an operation as started through the main window's status control, so the restore
        /// completion branches of UpdateStatusDisplay show their confirmation. The flag is static,
        /// so the same value is reached whichever instance is used. A failure to set it is logged
        /// and the dialog still opens.
        /// </summary>
        private void RestoreNowBtn_Click(object sender, RoutedEventArgs e)
        {
            cancelClicked = false;
            OnlineBackup.Utilities.OmnitureTracking.track(OnlineBackup.Utilities.OmnitureTracking.AccessPoint.RestoreBackup);
            try
            {
                if ((OlbuMainWindow.GetInstance() != null) && (OlbuMainWindow.GetInstance().StatusControl != null))
                    OlbuMainWindow.GetInstance().StatusControl.SetBackupRestoreInProgress(true);
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("Exception setting SetBackupRestoreInProgress in RestoreNowBtn_Click", ex);
            }

            // The restore mode is reset before the modal restore-list dialog. Only if it reads
            // InProgress after the dialog closes is the wizard panel swapped for the restore
            // panel.
            OlbuMainWindow.GetInstance().RestoreMode = OlbuMainWindow.RestoreStatus.None;
            RestoreListLoad listload = new RestoreListLoad();
            this.Opacity = 0.5;
            listload.Top = OlbuMainWindow.GetInstance().Top + ((this.Height - listload.Height) / 2.0);
            listload.Left = OlbuMainWindow.GetInstance().Left + ((this.Width - listload.Width) / 2.0);
            listload.ShowDialog();
            this.Opacity = 1.0;
            if (OlbuMainWindow.GetInstance().RestoreMode == OlbuMainWindow.RestoreStatus.InProgress)
            {
                OlbuMainWindow.GetInstance().WizardScreenPanel.Visibility = Visibility.Collapsed;
                OlbuMainWindow.GetInstance().RestoreScreenPanel.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Static, so every StatusPage instance shares it. It is set when a restore is started or a
        /// progress report arrives, and cleared when a completion code is shown.
        /// </summary>
        private static bool BackupRestoreInProgress = false;
        /// <summary>
        /// True only between a Backup Now click and that backup's completion code; it decides
        /// whether the backup completion branches show a dialog.
        /// </summary>
        private static bool ManualBackupInProgress = false;
        private static bool RestoringFromVariousVersion = false;
        /// <summary>
        /// Last progress percentage; 0 means no bytes have been reported yet, which
        /// UpdateAnalyseProgress requires and ProgressCallback uses to choose captions.
        /// </summary>
        private static double ProgressValue = 0.0;
        private static String ProgressCaption = "";
        private static String last_folder = "";
        public bool RestoreOverwriteOK = false;
        /// <summary>
        /// LastSetlist names the file set of the latest progress report, LastSetlistFileCount holds
        /// its file count from GetFileSetListCount, and AnalysingFileNumber counts analysed files
        /// against that count.
        /// </summary>
        private int LastSetlistFileCount = 0;
        private int AnalysingFileNumber = 0;
        private String LastSetlist = "";
        /// <summary>
        /// Result of the cancel confirmation; reset at the start of each click handler that starts
        /// or cancels work.
        /// </summary>
        private bool cancelClicked = false;
        /// <summary>
        /// Formats for the backup date and time labels, applied with the current culture.
        /// </summary>
        private String OurDateFormat = "dddd, MMMM d, yyyy";
        private String OurTimeFormat = "h:mm tt";

        /// <summary>
        /// Counts files for the analysis progress. In multi-select mode it is the quantity of the
        /// first file set whose name matches; otherwise it is the number of selected company files,
        /// whatever the name. Returns 0 when nothing matches.
        /// </summary>
        private int GetFileSetListCount(String filesetname)
        {
            int rc = 0;

            // Maybe we should build list
            if (OlbuMainWindow.GetInstance().MultiSelect)
            {
                // This should be an easier call
                foreach (FileSetDefinition q in OLBUViewModel.Instance.FileSetDefinitionCollection)
                {
                    if (q.FileSetName.Equals(filesetname))
                    {
                        rc = rc + q.FileSetQty;
                        break;
                    }
                }
            }
            else
            {
                foreach (CompanyFileDef n in OLBUViewModel.Instance.CompanyFileDefCollection)
                {
                    if (n.Selected)
                        ++rc;
                }
            }

            return rc;
        }

        /// <summary>
        /// Accessors over the static flag, used through the main window's status control.
        /// </summary>
        public void SetBackupRestoreInProgress(bool value)
        {
            StatusPage.BackupRestoreInProgress = value;
        }

        public bool GetBackupRestoreInProgress()
        {
            return StatusPage.BackupRestoreInProgress;
        }

        /// <summary>
        /// Progress report from a running backup or restore. The percentage is bytesCompleted over
        /// bytesToTransfer, rounded up, and 0 when there is nothing to transfer; for example 250 of
        /// 1000 bytes gives 25, and 1 of 3 gives 33.3, rounded up to 34. The value is stored and
        /// pushed to the bar on every call, while the caption is rebuilt only when a set name or an
        /// existing caption is present. Exceptions are logged rather than passed back to the
        /// caller.
        /// </summary>
        public void ProgressCallback(String Phase, String folder, String file, UInt64 bytesToTransfer, UInt64 bytesCompleted, String setName)
        {
            double val = 0;
            // Any progress report marks an operation as running, so the completion code that
            // follows is handled as one this page saw.
            BackupRestoreInProgress = true;
            try
            {
                if (bytesToTransfer > 0)
                {
                    val = System.Math.Ceiling((bytesCompleted / (double)bytesToTransfer) * 100);
                }
                StatusPage.ProgressValue = val;
                UpdateProgressBar(StatusPage.ProgressValue);
                if ((!String.IsNullOrEmpty(setName)) || (!String.IsNullOrEmpty(ProgressCaption)))
                {
                    if (!String.IsNullOrEmpty(setName))
                    {
                        if (OnlineBackupManager.GetInstance().BackupInProgress)
                        {
                            // A new set name restarts the analysis counter and fetches that set's
                            // file count.
                            if (LastSetlist != setName)
                            {
                                LastSetlistFileCount = GetFileSetListCount(setName);
                                AnalysingFileNumber = 0;
                            }
                            // Scanning swaps the bar for the barber pole and clears the
                            // uploaded-data flag. A reported folder is kept in last_folder; the
                            // caption shows the file with that folder when a file is given, and
                            // the set name otherwise.
                            if (Phase == "Scanning")
                            {
                                OnlineBackupManager.GetInstance().uploadedDataReported = false;

                                if (BackupBarberPole.Visibility != System.Windows.Visibility.Visible)
                                {
                                    StackPanelVisible(BackupProgressBarStackPanel, System.Windows.Visibility.Collapsed);
                                    StackPanelVisible(BackupBarberPole, System.Windows.Visibility.Visible);
                                }
                                if (!String.IsNullOrEmpty(folder))
                                {
                                    ProgressCaption = Phase + ": " + folder;
                                    last_folder = folder;
                                }
                                if (!String.IsNullOrEmpty(file) && !String.IsNullOrEmpty(last_folder))
                                {
                                    ProgressCaption = Phase + ": " + file + "\nin " + last_folder;
                                }
                                else
                                {
                                    ProgressCaption = Phase + ": " + setName;
                                }
                            }
                            else if (Phase == "Backing up")
                            {
                                // In the backing-up phase, anything under 1 percent still shows
                                // the barber pole and a scanning caption. From 1 percent on, the
                                // bar comes back and the manager's uploaded-data flag is set.
                                if (ProgressValue < 1)
                                {
                                    if (BackupBarberPole.Visibility != System.Windows.Visibility.Visible)
                                    {
                                        StackPanelVisible(BackupProgressBarStackPanel, System.Windows.Visibility.Collapsed);
                                        StackPanelVisible(BackupBarberPole, System.Windows.Visibility.Visible);
                                    }
                                    ProgressCaption = "Scanning for file changes in \"" + setName + "\"\n(This could take a while)";
                                }
                                else
                                {
                                    {
                                        OnlineBackupManager.GetInstance().uploadedDataReported = true;
                                        if (BackupProgressBarStackPanel.Visibility != System.Windows.Visibility.Visible)
                                        {
                                            StackPanelVisible(BackupProgressBarStackPanel, System.Windows.Visibility.Visible);
                                            StackPanelVisible(BackupBarberPole, System.Windows.Visibility.Collapsed);
                                        }
                                        ProgressCaption = Phase + ": " + setName;
                                    }
                                }
                            }
                            else // Analysing pass
                            {
                                // Any other phase counts as analysis: the count is fetched again,
                                // the counter restarts, and UpdateAnalyseProgress advances it by
                                // one.
                                LastSetlistFileCount = GetFileSetListCount(setName);
                                AnalysingFileNumber = 0;
                                UpdateAnalyseProgress();
                            }
                        }
                        else if (OnlineBackupManager.GetInstance().RestoreInProgress)
                        {
                            // For restores, anything under 2 percent is shown as the server
                            // preparing data, with the barber pole. From 2 percent on, the bar and
                            // a restoring caption are shown.
                            if (ProgressValue < 2)
                            {
                                if (RestoreBarberPole.Visibility != System.Windows.Visibility.Visible)
                                {
                                    StackPanelVisible(ProgressBarStackPanel, System.Windows.Visibility.Collapsed);
                                    StackPanelVisible(RestoreBarberPole, System.Windows.Visibility.Visible);
                                }
                                ProgressCaption = "The Server is preparing your data for \"" + setName + "\"\n(This could take a while)";
                            }
                            else
                            {
                                if (RestoreBarberPole.Visibility == System.Windows.Visibility.Visible)
                                {
                                    StackPanelVisible(RestoreBarberPole, System.Windows.Visibility.Collapsed);
                                    StackPanelVisible(ProgressBarStackPanel, System.Windows.Visibility.Visible);
                                }
                                ProgressCaption = "Restoring: " + setName;
                            }
                        }
                        // Kept so the next report can tell whether the set has changed.
                        LastSetlist = setName;
                    }
                    else
                    {
                        // Without a set name, the initial restore caption from RestoreNow becomes
                        // a generic restoring caption as soon as any progress is reported.
                        if (ProgressCaption == "Analyzing files To Restore" && (ProgressValue > 0.0))
                            ProgressCaption = "Restoring ";  // For multiple files in a setType, setName is provided after the first file in a fileset has been analyzed
                    }
                    string caption = ProgressCaption;
                    // The percentage is appended only when neither barber pole is visible; for
                    // example, at 25 percent the caption is followed by a space and "25%".
                    if ((RestoreBarberPole.Visibility != System.Windows.Visibility.Visible) &&
                        (BackupBarberPole.Visibility != System.Windows.Visibility.Visible))
                    {
                        caption = caption + " " + ((int)val) + "%";
                    }
                    UpdateProgressMsg(caption);
                }
            }
            catch (Exception e)
            {
                Logger.WriteToLog("Error in ProgressCallback. ", e);
            }
        }

        /// <summary>
        /// Advances the analysis bar by one file per call, but only while no bytes have been
        /// reported, that is while ProgressValue is exactly 0. For example, the third call for a
        /// set of 8 files gives 3/8 = 37.5, rounded up to 38. A zero count is fetched again for
        /// LastSetlist; if it is still zero the bar is left alone and only the caption changes.
        /// </summary>
        public void UpdateAnalyseProgress()
        {
            if (ProgressValue == 0.0)
            {
                AnalysingFileNumber++;
                if (LastSetlistFileCount == 0)
                {
                    LastSetlistFileCount = GetFileSetListCount(LastSetlist);
                }
                if (LastSetlistFileCount > 0)
                {
                    UpdateProgressBar(System.Math.Ceiling(AnalysingFileNumber / (double)LastSetlistFileCount * 100));
                }
                String caption = "";
                // The caption wording depends on an exact, case-sensitive match of the set name
                // against one literal.
                if (LastSetlist.Equals("FenriVex Data"))
                {
                    caption = "Checking " + LastSetlist + " files for back up.\nEnumerating files";
                }
                else
                {
                    caption = "Checking " + LastSetlist + " folders for back up.\nWriting backup criteria.";
                }

                UpdateProgressMsg(caption);
            }
        }

        /// <summary>
        /// Targets the backup bar while the manager reports a backup and the restore bar otherwise,
        /// and runs SetValue through Dispatcher.Invoke at Background priority. Invoke blocks the
        /// caller until the UI thread has run it, which lets worker-thread callbacks update
        /// controls owned by the UI thread.
        /// </summary>
        private void UpdateProgressBar(double percentProgress)
        {
            UpdateProgressBarDelegate d;
            if (OnlineBackupManager.GetInstance().BackupInProgress)
            {
                d = new UpdateProgressBarDelegate(BackupProgressUpdate.SetValue);
            }
            else
            {
                d = new UpdateProgressBarDelegate(RestoreProgressUpdate.SetValue);
            }
            this.Dispatcher.Invoke(d, System.Windows.Threading.DispatcherPriority.Background,
                ProgressBar.ValueProperty, percentProgress);

        }

        /// <summary>
        /// Same dispatch pattern for the caption text block, chosen by the same backup-or-restore
        /// test.
        /// </summary>
        private void UpdateProgressMsg(string msgstring)
        {
            UpdateTextBlockTextDelegate d;
            if (OnlineBackupManager.GetInstance().BackupInProgress)
            {
                d = new UpdateTextBlockTextDelegate(BackupProgressTextBlock.SetValue);
            }
            else
            {
                d = new UpdateTextBlockTextDelegate(RestoreProgressTextBlock.SetValue);
            }
            this.Dispatcher.Invoke(d, System.Windows.Threading.DispatcherPriority.Background,
                 TextBlock.TextProperty, msgstring);
        }

        /// <summary>
        /// Sets a panel's visibility through the dispatcher; ProgressCallback also passes both
        /// barber poles here, so they are stack panels as well.
        /// </summary>
        private void StackPanelVisible(StackPanel mySP, Visibility mySPVisibility)
        {
            UpdateStackPanelVisibilityDelegate u;
            u = new UpdateStackPanelVisibilityDelegate(mySP.SetValue);
            this.Dispatcher.Invoke(u, System.Windows.Threading.DispatcherPriority.Background,
                 StackPanel.VisibilityProperty, mySPVisibility);

        }


        /// <summary>
        /// Brings the selection state up to date before opening the setup page. In multi-select
        /// mode the default data set is refreshed and its selected flag and totals come from its
        /// file list; other selected sets get their counts computed on thread-pool threads.
        /// Navigation happens right away without waiting for that work, so those sets fill in
        /// later. Single-select mode only runs the default composition check.
        /// </summary>
        private void GotoSetup_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Go to setup screen
            OnlineBackup.Utilities.OmnitureTracking.track(OnlineBackup.Utilities.OmnitureTracking.AccessPoint.SetupBackup);
            OlbuMainWindow.GetInstance().OneTimeRestoreCancelled = false;
            if (OlbuMainWindow.GetInstance().MultiSelect)
            {
                foreach (FileSetDefinition fsd in OLBUViewModel.Instance.FileSetDefinitionCollection)
                {
                    if (fsd.FileSetName.Equals(OLBUViewModel.defaultQBData.Name))
                    {
                        // Only a default set that already has a file list is refreshed; its list
                        // is loaded from disk when empty and then cleaned by the composition
                        // check.
                        if (fsd.FileSetList != null)
                        {
                            if (fsd.FileSetList == null)
                                fsd.FileSetList = new OLBUSetList(OnlineBackupConstants.WorkingPath);
                            if (fsd.FileSetList.BackupFileList.Count() == 0)
                                fsd.FileSetList.LoadBackupSetList(OLBUViewModel.defaultQBData.Name);

                            // Files to remove even if not found because they are leftovers
                            // on disk from test code - based on static list but still removing so we dont keep running into it
                            OLBUViewModel.Instance.CheckQBFilesetComposition();
                            if (fsd.FileSetList.BackupFileList.Count() > 0)
                            {
                                // The persisted selected flag follows whether the list has any
                                // files and is written to disk only when it changes.
                                if (false == fsd.FileSetList.BackupSetSelected)
                                {
                                    fsd.FileSetList.BackupSetSelected = true;
                                    fsd.FileSetList.WriteBackupSetToDisk();
                                }
                            }
                            else
                            {
                                if (true == fsd.FileSetList.BackupSetSelected)
                                {
                                    fsd.FileSetList.BackupSetSelected = false;
                                    fsd.FileSetList.WriteBackupSetToDisk();
                                }
                            }

                            if (OlbuMainWindow.GetInstance().MultiSelect)
                            {
                                if (fsd.FileSetList.BackupFileList.Count() > 0)
                                {
                                    fsd.Selected = true;
                                    fsd.FileSetQty = fsd.FileSetList.BackupFileList.Count();
                                    fsd.FileSetSize = (long)fsd.FileSetList.BackupSetSize;
                                }
                                else
                                {
                                    fsd.Selected = false;
                                    fsd.FileSetQty = 0;
                                    fsd.FileSetSize = 0;
                                }
                                break;
                            }
                            break;
                        }
                    }
                }
                OLBUViewModel.Instance.CheckCustomFolder(null);
                // Start the calculations now in different threads
                foreach (FileSetDefinition fs in OLBUViewModel.Instance.FileSetDefinitionCollection)
                {
                    if (!fs.FileSetName.Equals(OLBUViewModel.defaultQBData.Name) && fs.Selected)
                    {
                        if (fs.FileSetList != null)
                        {
                            // One work item per selected set, running alongside the others and the
                            // setup page. It builds the set's rules file when none exists, with
                            // the default filter only for one set name, then reads how many files
                            // and bytes the rules select. A set stays selected only if both
                            // numbers are positive, and its persisted flag is written only when it
                            // changes.
                            ThreadPoolHelper.QueueUserWorkItem(new o<FileSetDefinition>(fs), (data => 
                            {
                                FileSetDefinition fs_inner = data.FileSet;
                                try
                                {
                                    string rulefile = System.IO.Path.Combine(OnlineBackupConstants.WorkingPath, fs_inner.FileSetName + ".rules");
                                    if (!System.IO.File.Exists(rulefile))
                                    {
                                        bool defaultFilter = false;
                                        if (fs_inner.FileSetName.Equals("FenriVex Data"))
                                        {
                                            defaultFilter = true;
                                        }
                                        OnlineBackupManager.GetInstance().BuildRulesFile(rulefile,
                                            fs_inner.FileSetList, defaultFilter);
                                    }
                                    UInt64 numFilesSelected = 0;
                                    UInt64 numBytesSelected = 0;
                                    if (System.IO.File.Exists(rulefile))
                                    {
                                        // Placeholder text, set only when a rules file exists to
                                        // read statistics from.
                                        fs_inner.FileSetMB = "Calculating ....";
                                        OnlineBackupManager.GetInstance().GetRuleFileStatistics(rulefile, ref numFilesSelected, ref numBytesSelected);
                                    }

                                    if (numFilesSelected > 0 && numBytesSelected > 0)
                                    {
                                        fs_inner.Selected = true;
                                        fs_inner.FileSetQty = (int)numFilesSelected;
                                        fs_inner.FileSetSize = (long)numBytesSelected;
                                    }
                                    else
                                    {
                                        fs_inner.Selected = false;
                                        fs_inner.FileSetQty = 0;
                                        fs_inner.FileSetSize = 0;
                                    }

                                    if (fs_inner.FileSetList.BackupSetSelected != fs_inner.Selected)
                                    {
                                        fs_inner.FileSetList.BackupSetSelected = fs_inner.Selected;
                                        fs_inner.FileSetList.WriteBackupSetToDisk();
                                    }

                                }
                                catch (Exception ex)
                                {
                                    // A failure is logged for that set alone; the set keeps
                                    // whatever values it had when the exception was thrown.
                                    Logger.WriteToLog("Error calculating size for {0}", fs_inner.FileSetName, ex);
                                }
                            }));
                        }
                    }
                    else if (fs.FileSetList != null && !fs.Selected)
                    {
                        // Unselected sets that have a list get their totals set to zero without
                        // any background work.
                        fs.FileSetQty = 0;
                        fs.FileSetSize = 0;
                    }
                }
                OlbuMainWindow.GetInstance().GoToPage(WizardController.ActivePage.BACKUP_MULTIQB);
            }
            else
            {
                OLBUViewModel.Instance.CheckQBFilesetComposition();
                OlbuMainWindow.GetInstance().GoToPage(WizardController.ActivePage.BACKUP_QB);
            }
        }

        /// <summary>
        /// Opens the feedback page in a modal browser window centred on the main window. The height
        /// is set after the position is computed, so the centring uses the window's earlier height.
        /// </summary>
        private void GetFeedBack_Click(object sender, MouseButtonEventArgs e)
        {
            OnlineBackup.Utilities.OmnitureTracking.track(OnlineBackup.Utilities.OmnitureTracking.AccessPoint.FeedbackLink);
            UpgradeDowngrade upgradeOnly = new UpgradeDowngrade();
            this.Opacity = 0.5;
            upgradeOnly.Title = "NorvaTo";
            upgradeOnly.Top = OlbuMainWindow.GetInstance().Top + ((OlbuMainWindow.GetInstance().Height - upgradeOnly.Height) / 2.0);
            upgradeOnly.Left = OlbuMainWindow.GetInstance().Left + ((OlbuMainWindow.GetInstance().Width - upgradeOnly.Width) / 2.0);
            upgradeOnly.Height = 570;
            upgradeOnly.Focus();
            upgradeOnly.Url = "http://feedback.example/";
            upgradeOnly.ShowDialog();
            this.Opacity = 1.0;
        }

        /// <summary>
        /// Opens the FAQ address from the main window through the shell; a failure, such as having
        /// no handler for it, is logged.
        /// </summary>
        private void GetHelp_Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                OnlineBackup.Utilities.OmnitureTracking.track(OnlineBackup.Utilities.OmnitureTracking.AccessPoint.HelpStatus);

                string appPath = OlbuMainWindow.GetInstance().HPTTFAQLink;
                System.Diagnostics.Process.Start(appPath);
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("Error launching FAQ", ex);
            }
        }

        /// <summary>
        /// After the time picker closes, the next-backup labels are read again from settings so a
        /// changed schedule shows at once. The survey starts asynchronously after the page is
        /// undimmed.
        /// </summary>
        private void ChangeBackupTime_MouseDown(object sender, MouseButtonEventArgs e)
        {
            OnlineBackup.Utilities.OmnitureTracking.track(OnlineBackup.Utilities.OmnitureTracking.AccessPoint.ChangeBackupTime);
            BackUpDateTimePicker bkup = new BackUpDateTimePicker();
            this.Opacity = 0.5;
            bkup.Top = OlbuMainWindow.GetInstance().Top + ((this.Height - bkup.Height) / 2.0);
            bkup.Left = OlbuMainWindow.GetInstance().Left + ((this.Width - bkup.Width) / 2.0);
            bkup.Focus();
            bkup.ShowDialog();
            ShowNextBackupDateTime(OLBUPersistedSettings.GetInstance(), false);
            this.Opacity = 1.0;
            OnlineBackup.NPSurveyUtils.ShowSurveyAsync(OnlineBackup.NPSurveyUtils.AccessPoint.ChangeBackupTime);
        }

        private void ViewHistory_MouseDown(object sender, MouseButtonEventArgs e)
        {
            OlbuMainWindow.GetInstance().GoToPage(WizardController.ActivePage.BACKUP_DETAILS);
            OnlineBackup.Utilities.OmnitureTracking.track(OnlineBackup.Utilities.OmnitureTracking.AccessPoint.ViewDetails);
        }

        /// <summary>
        /// Opens account management and compares the entitlement read from the cache before the
        /// dialog with a fresh read after it. If nothing changed, the method returns. Otherwise,
        /// once authentication is complete, the new entitlement sets the mode: the single-product
        /// entitlement switches to single select, purges data and opens single setup; the PC
        /// entitlements switch to multi-select and open multi setup; lapsed or unknown entitlements
        /// change nothing here.
        /// </summary>
        private void ManageSubscription_MouseDown(object sender, MouseButtonEventArgs e)
        {
            OnlineBackup.Utilities.OmnitureTracking.track(OnlineBackup.Utilities.OmnitureTracking.AccessPoint.ManageMySubscription);
            UpgradeDowngrade upgradeOnly = new UpgradeDowngrade();
            this.Opacity = 0.5;
            upgradeOnly.Top = OlbuMainWindow.GetInstance().Top + ((OlbuMainWindow.GetInstance().Height - upgradeOnly.Height) / 2.0);
            upgradeOnly.Left = OlbuMainWindow.GetInstance().Left + ((OlbuMainWindow.GetInstance().Width - upgradeOnly.Width) / 2.0);
            upgradeOnly.Focus();
            upgradeOnly.Url = OAuthHelper.OAuthSettings.Settings.URL_MANAGE_ACCOUNT;
            OnlineBackupEntitlements oldentitlement = OnlineBackupManager.GetInstance().GetUserEntitlement(OnlineBackupManager.EntitlementCheck.UseCachedValue);
            upgradeOnly.ShowDialog();
            // See if the entitlement has changed, and do the right thing
            OnlineBackupEntitlements currentsubscription = OnlineBackupManager.GetInstance().GetUserEntitlement(OnlineBackupManager.EntitlementCheck.ForceRead);

            this.Opacity = 1.0;
            if (currentsubscription == oldentitlement)
            {
                return;
            }

            OnlineBackupManager backupManager = OnlineBackupManager.GetInstance();
            if (backupManager.IsAuthenticationComplete())
            {
                OnlineBackupEntitlements entitlement = currentsubscription;
                switch (entitlement)
                {
                    // No subscription
                    case OnlineBackupEntitlements.Unknown:
                    case OnlineBackupEntitlements.Canceled:
                    case OnlineBackupEntitlements.NotSubscribed:
                    case OnlineBackupEntitlements.Expired:
                        break;
                    // Subscription changed to Qb only
                    case OnlineBackupEntitlements.FenriVexOnly:
                        // Start in single select mode
                        OlbuMainWindow.GetInstance().MultiSelect = false;
                        OlbuMainWindow.GetInstance().QBOnly = true;
                        // Moving to the FenriVex-only plan purges data before setup restarts in
                        // single-select mode.
                        OnlineBackupManager.GetInstance().purgeDataOnDowngrade();
                        OlbuMainWindow.GetInstance().GoToPage(WizardController.ActivePage.BACKUP_QB);
                        break;
                    case OnlineBackupEntitlements.EntirePC:
                    case OnlineBackupEntitlements.MultiPC:
                        OlbuMainWindow.GetInstance().MultiSelect = true;
                        OlbuMainWindow.GetInstance().QBOnly = false;
                        OlbuMainWindow.GetInstance().GoToPage(WizardController.ActivePage.BACKUP_MULTIQB);
                        break;
                }
            }
        }

        /// <summary>
        /// Asks for confirmation and cancels the current operation only when the dialog reports
        /// CancelClicked; the page is undimmed in either case.
        /// </summary>
        private void Cancel_MouseDown(object sender, MouseButtonEventArgs e)
        {
            cancelClicked = false;
            OnlineBackup.Utilities.OmnitureTracking.track(OnlineBackup.Utilities.OmnitureTracking.AccessPoint.BackupCancel);
            CancelBackupRestoreConfirm bkpcancel = new CancelBackupRestoreConfirm();
            this.Opacity = 0.5;
            bkpcancel.Top = OlbuMainWindow.GetInstance().Top + ((this.Height - bkpcancel.Height) / 2.0);
            bkpcancel.Left = OlbuMainWindow.GetInstance().Left + ((this.Width - bkpcancel.Width) / 2.0);
            bkpcancel.Focus();
            bkpcancel.ShowDialog();
            cancelClicked = bkpcancel.CancelClicked;
            if (cancelClicked)
                OnlineBackupManager.GetInstance().CancelCurrentOLBUOperation(false);

            this.Opacity = 1.0;
        }

        /// <summary>
        /// Twelve hours. It is passed by reference, together with the key below, to the server
        /// lookup in GetPhoneNumberSupport; because the field is static, anything the lookup writes
        /// back is shared by all calls.
        /// </summary>
        private static TimeSpan? PHONE_SUPPORT_EXPRESSION_CACHED_TIME_SPAN = new TimeSpan(12, 0, 0);
        public const string PHONE_SUPPORT_EXPRESSION = "PHONE_SUPPORT_EXPRESSION";

        /// <summary>
        /// Starts a manual backup. It is also called from SetStatus with null arguments, which it
        /// ignores. The button is disabled first, and nothing else happens unless the engine host
        /// check returns true. ManualBackupInProgress is set before the in-progress status, so the
        /// later completion code shows a dialog. If the file-set check finds nothing to back up, a
        /// completed-with-errors status is set, the flag is cleared and an alert explains why.
        /// </summary>
        public void BackupNow_Click(object sender, RoutedEventArgs e)
        {
            cancelClicked = false;
            BackupNowBtn.IsEnabled = false;
            OnlineBackup.Utilities.OmnitureTracking.track(OnlineBackup.Utilities.OmnitureTracking.AccessPoint.BackupNow);
            OnlineBackup.Utilities.BackupTrackingUtils.ReportBackupData();

            if (CheckIfIBUEngHostisRunningAsSystem() == true)
            {
                try
                {
                    StatusPage.ManualBackupInProgress = true;
                    // Setting the status raises StatusChanged; after setup, that redraws this
                    // page, which hides Backup Now and shows the backup progress area.
                    OLBUStatus.GetInstance().SetStatus(new OLBUStatusValue(OLBUStatusCode.BackupInProgress, string.Empty));
                    ShowProgressUpdate(true, false, 0.0, "Checking Backup Settings - This will take a minute or two...");
                    if (OLBUViewModel.Instance.CheckFileSetComposition(true) == 0)
                    {
                        OLBUStatus.GetInstance().SetStatus(new OLBUStatusValue(OLBUStatusCode.BackupSuccessWithErrors, string.Empty)); // only way to be able to do
                                                                                                                                       // manual backup again
                        StatusPage.ManualBackupInProgress = false;
                        IDPAlert alert = new IDPAlert(OlbuMainWindow.GetInstance().GetStringResource("AlertNoFilesToBackupTitle"),
                            OlbuMainWindow.GetInstance().GetStringResource("AlertNoFilesToBackupShort"),
                            OlbuMainWindow.GetInstance().GetStringResource("AlertNoFilesToBackupDetail"));
                        alert.ShowDialog();
                        return;
                    }
                    // Cleared so the first progress report counts as a new set and fetches its
                    // file count.
                    LastSetlist = "";
                    // The backup runs on a thread-pool thread with the main window's progress
                    // callbacks, shadow copy set to true and the scheduler flag set to false. An
                    // exception inside BackupAll is only logged there and never reaches this
                    // handler.
                    ThreadPoolHelper.QueueUserWorkItem(new q<bool, OnlineBackupManager.ProgressCallback, OnlineBackupManager.ProgressScanCallback, bool>(true, OLBUMainWindow.GetInstance().ProgressCallback, OLBUMainWindow.GetInstance().ProgressScanCallback, false), new WaitCallback<q<bool, OnlineBackupManager.ProgressCallback, OnlineBackupManager.ProgressScanCallback, bool>>((data) =>
                        {
                            try
                            {
                                bool useshadow = data.UseShadowCopy;
                                OnlineBackupManager.ProgressCallback progcallback = data.ProgCallBack;
                                OnlineBackupManager.ProgressScanCallback progscancallback = data.ProgScanCallback;
                                bool fromscheduler = data.FromSchedulerName;
                                OnlineBackup.OnlineBackupManager.GetInstance().BackupAll(useshadow, progcallback, progscancallback, fromscheduler);
                            }
                            catch (Exception ex)
                            {
                                Logger.WriteToLog("Error in BackupAll during manual backup", ex);
                            }
                        }));
                }
                catch (Exception ex)
                {
                    Logger.WriteToLog("Error starting manual backup", ex);
                }


            }
        }

        /// <summary>
        /// Hides the main window; the window itself is not closed.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            OlbuMainWindow.GetInstance().Hide();
        }

        /// <summary>
        /// Gets the support number from an expression: first a debug property, otherwise the server
        /// value for PHONE_SUPPORT_EXPRESSION using the cached span. The expression is evaluated,
        /// and its result is used if it is a non-empty string. In every other case the resource
        /// text is returned.
        /// </summary>
        private String GetPhoneNumberSupport()
        {
            string PhoneNumberSupport = OlbuMainWindow.GetInstance().GetStringResource("OLBUPhoneNumberSupportText");
            string expression = string.Empty;

            expression = OnlineBackup.OLBUDebugProperties.GetOLBUProperty("PhoneSupportExpression");

            if (string.IsNullOrEmpty(expression))
            {
                expression = CSUtils.GetExpressionFromServer(StatusPage.PHONE_SUPPORT_EXPRESSION, ref StatusPage.PHONE_SUPPORT_EXPRESSION_CACHED_TIME_SPAN);
            }

            if (!string.IsNullOrEmpty(expression))
            {
                String EvaluatedValue = ExpressionEvaluator.GetInstance().EvaluateExpression(expression) as String;
                if (!string.IsNullOrEmpty(EvaluatedValue))
                {
                    PhoneNumberSupport = EvaluatedValue;
                }
            }

            return PhoneNumberSupport;
        }

        /// <summary>
        /// Fills in the popup's number on each hover, then places the popup at an absolute screen
        /// point. The top is the window top plus the element's offset in this page plus the title
        /// height; the left is the window left plus the element's x minus half the sum of the
        /// element width and the background width.
        /// </summary>
        private void PhoneInfo_MouseEnter(object sender, MouseEventArgs e)
        {
            var PhoneNumberSupport = (TextBlock)PhoneInfoPopup.FindName("PhoneNumberSupport");
            var sNumber = GetPhoneNumberSupport();
            PhoneNumberSupport.Text = sNumber;
            PhoneInfoPopup.Visibility = Visibility.Visible;
            GeneralTransform gt = PhoneInfo.TransformToAncestor(this);
            Point p = gt.Transform(new Point(0, 0));
            PhoneInfoPopup.Placement = System.Windows.Controls.Primitives.PlacementMode.AbsolutePoint;
            PhoneInfoPopup.VerticalOffset = OlbuMainWindow.GetInstance().Top + p.Y + TheTitle.ActualHeight;
            PhoneInfoPopup.HorizontalOffset = OlbuMainWindow.GetInstance().Left + p.X - (PhoneInfo.ActualWidth + Rectangle_Background.Width) / 2;
            PhoneInfoPopup.StaysOpen = true;
            PhoneInfoPopup.IsOpen = true;
        }

        /// <summary>
        /// Hides and closes the popup that MouseEnter left open with StaysOpen set.
        /// </summary>
        private void PhoneInfo_MouseLeave(object sender, MouseEventArgs e)
        {
            PhoneInfoPopup.Visibility = Visibility.Collapsed;
            PhoneInfoPopup.StaysOpen = false;
            PhoneInfoPopup.IsOpen = false;
        }
    }
}
