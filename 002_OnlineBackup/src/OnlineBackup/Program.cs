/*
 * Starts the desktop backup client as a single instance. Main holds a machine-wide named mutex and
 * an InstanceLock, parses slash-style arguments into the shared ArgData, and then reconciles
 * persisted setup state. It then applies version migrations, refreshes scheduled tasks and may
 * prompt about interrupted or stale backups before deciding whether to run the main window at all.
 * Settings come from the OLBUPersistedSettings singleton, so CleanupSetupComplete must run before
 * Main reads SetupComplete. ScheduleRelaunchOfIDP and DeleteScheduledRelaunchOfIDP manage one
 * named scheduled task, and LaunchBinaryOnExit records a program that Main starts only after
 * releasing its locks.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;
using System.Security.Permissions;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Runtime.Serialization.Json;
using System.IO;
using System.Diagnostics;

using OnlineBackup;
using OnlineBackup.QB_Comm;
using OnlineBackup.Utilities;
using olbu;
using olbu.WizardControls;
using OnlineBackup.Biz_Logic;
using System.Web;
using TaskScheduler;

namespace OnlineBackup
{
    public static class Program
    {
        // Param for testing support
        private const string kCommandLineVersionParam = "CLV";

        // Params to indicate what we are starting
        public const string kFromStartupGroupParam = "Startup";
        /// <summary>
        /// PatchViaSrvc and PatchViaIDP only toggle a local flag inside ParseArgs; neither changes
        /// ArgData.
        /// </summary>
        private const string kPatchFromSrvcParam = "PatchViaSrvc";
        private const string kPatchFromIDPParam = "PatchViaIDP";
        private const string kFromOCDSucceededParam = "PatchSucceeded";
        private const string kFromOCDFailedParam = "PatchFailed";
        private const string kFromQBStartParam = "QBStart";
        public const string kFromUserStartParam = "UserStart";
        public const string kFromEntitlementAlertStartParam = "EntitlementAlert";
        private const string kSrvcUpdateResultParam = "Srvc";
        /// <summary>
        /// HToken carries a value after '='. ParseArgs stores it once in ArgData.HydrationToken and
        /// may switch the start state to QB-authenticated setup.
        /// </summary>
        private const string kHydrationTokenParam = "HToken";

        // Params to indicate initial UI state
        public const string kStartSetupParam = "Setup";
        private const string kStartAuthedSetupParam = "AuthSetup";
        private const string kStartFileOpenedParam = "FileOpened";
        private const string kStartBackupParam = "Backup";
        private const string kStartBackupHistParam = "BackupHist";
        private const string kStartRestoreParam = "Restore";
        private const string kStartStatusParam = "Status";
        private const string kStartQBAuthSetupParam = "QBAuthSetup";
        private const string kStartConfirmRealmParam = "ConfirmRealm";
        private const string kStartMiniAppCardParam = "MiniAppCard";
        private const string kStartAuthedPurchaseParam = "AuthedPurchase";
        public const string kStartIPPLoginParam = "IPPLogin";
        private const string kStartShowMiniStatusParam = "MiniStatus";
        
        // Params defined by service
        public const char kParamStartChar = '/';
        /// <summary>
        /// Only the first '=' splits name from value, so "/HToken=a=b" yields the name "HToken" and
        /// the value "a=b".
        /// </summary>
        public const char kParamSeparator = '=';

        /// <summary>
        /// Both task names fall through to the same case in ParseArgs, and the matched name itself
        /// is passed to the tracking call as the event.
        /// </summary>
        public const string kFromOCDWindowsTaskSrvc = "OCDRestartSvc";
        public const string kFromOCDWindowsTask = "OCDRestart";

        /// <summary>
        /// Used twice: prefixed with "Global\\" for the machine-wide mutex, and unprefixed as the
        /// InstanceLock name.
        /// </summary>
        private const string kAppMutex = "NorvaTo.Exe";   // mutex to prevent multiple process's

        /// <summary>
        /// Who launched the process. ParseArgs sets it, with later arguments overwriting earlier
        /// ones, and Main uses it to decide whether to open the window and whether to start without
        /// the icon.
        /// </summary>
        public enum StartedBy
        {
            kUser,
            kStartupGroup,
            kOCD_Success,
            kOCD_Failed,
            kQB,
            kUserViaQB,
            kIDPViaSubcriptionAlert
        }

        /// <summary>
        /// Initial UI state requested by arguments. Main may replace kStartNone with kStartLoadOnly
        /// when setup is complete, or with kStartQBWFileOpened for certain QB versions before
        /// setup.
        /// </summary>
        public enum StartState
        {
            kStartNone,
            kStartSetup,
            kStartAuthedSetup,
            kStartQBWFileOpened,
            kStartBackup,
            kStartBackupHist,
            kStartRestore,
            kStartStatus,
            kStartQBAuthSetup,
            kStartConfirmRealm,
            kStartMiniAppCard,
            kStartIPPLogin,
            kStartMiniStatus,
            kStartAuthedPurchase,
            kStartLoadOnly  // maintenance mode - service will close up shop
        }

        /// <summary>
        /// Launch settings filled in by ParseArgs and then adjusted by Main. The single instance is
        /// exposed to the rest of the app through Program.Args.
        /// </summary>
        public class ArgData
        {
            public StartedBy m_startedBy = StartedBy.kUser;
            public StartState m_startState = StartState.kStartNone;
            public DateTime m_startTime = DateTime.MinValue;
            /// <summary>
            /// Stays Other unless "/Setup=n" supplies a number. Any other value turns off both the
            /// QB-version check and the first hidden-icon rule in Main.
            /// </summary>
            public QBAccessPoints.AccessPoint m_accessPoint = QBAccessPoints.AccessPoint.Other;
            /// <summary>
            /// Stays 1 when no "/CLV" argument is given or when its value fails to parse.
            /// </summary>
            public int m_cmdLineVersion = 1;
            /// <summary>
            /// Holds at most one token: the setter refuses a second value and the getter clears it.
            /// </summary>
            private string m_hydrationToken = null;

            /// <summary>
            /// Peeks without consuming, unlike the HydrationToken getter; an empty string counts as
            /// absent here.
            /// </summary>
            internal bool HaveHydrationToken()
            {
                return !String.IsNullOrEmpty(m_hydrationToken);
            }

            internal string HydrationToken
            {
                // Read-once: returns the stored token and clears it, so a second read gets null
                // and HaveHydrationToken turns false.
                get
                {
                    String tmp = m_hydrationToken;
                    m_hydrationToken = null;
                    return tmp;
                }

                set
                {
                    // Only a non-null value blocks a new one, so a second "/HToken=..." argument
                    // throws here. ParseArgs runs inside Main's try, so that aborts startup with
                    // an "App failed" log entry.
                    if (m_hydrationToken != null)
                    {
                        throw new InvalidOperationException("Cannot set hydration token if one already exists");

                    }
                    m_hydrationToken = value;
                }

            }


        }
        /// <summary>
        /// Shared by ParseArgs (passed by ref) and by every later reader through Args; its fields
        /// are changed in place, never replaced.
        /// </summary>
        static private ArgData s_argData = new ArgData();
        static public ArgData Args { get { return s_argData; } }


        /// <summary>
        /// Start the program, parse args ( if any ), and Start the Online Backup UI
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Called before the single-instance check, so a second instance that exits early also
            // makes this call. DoneInitApplication is reached only on the path that opens the main
            // window.
            ActivityControl.Instance.StartInitApplication();

            bool createdNew = false;

            // Grants the World SID full control, so processes running under other accounts can
            // open the same Global mutex name.
            MutexSecurity mSec = new MutexSecurity();
            MutexAccessRule mSecRule = new MutexAccessRule( new SecurityIdentifier( WellKnownSidType.WorldSid, null ), MutexRights.FullControl, AccessControlType.Allow );
            mSec.AddAccessRule( mSecRule );
            // initiallyOwned is false, so the mutex is never acquired. Exclusivity comes from
            // createdNew, which is true only for the process that created the name while no other
            // handle to it was open. Keeping the handle open for the whole using block is what
            // makes later launches see false.
            using (new Mutex(false, "Global\\" + kAppMutex, out createdNew, mSec))
            using (InstanceLock instanceLock = new InstanceLock(kAppMutex))
            {
                // Both checks must pass. A second launch skips the whole block and exits without
                // logging or any UI.
                if ( createdNew && instanceLock.Taken )
                {
                    try
                    {
                        AppDomain myDomain = AppDomain.CurrentDomain;
                        // Covers exceptions that escape non-UI threads; the handler logs them and
                        // then runs the same exit logging as a normal shutdown.
                        myDomain.UnhandledException += new UnhandledExceptionEventHandler( Program.UnhandledNonUIThreadExceptionHandler );

                        Application.ApplicationExit += new EventHandler(Program.OnApplicationExit);

                        // Get versions
                        // Log App Start to enable correlation with luanch date and OCD's
                        string idpVersion = "1.51.21.4003";
                        string WindowsOS = Environment.OSVersion.VersionString;
                        string CSharp_Ver = Environment.Version.ToString();
                        // The version literal here is repeated in ParseArgs and
                        // PossiblyPerformUpdate. The OCD relaunch check reports Success only when
                        // its argument equals that string, and the migration code stamps it as
                        // LastIDPVersion.
                        Logger.WriteToLog( "*** App Start ***\r\nVersion: {0}, WindowsOS: {1}, .NET: {2}", idpVersion, WindowsOS, CSharp_Ver, Logger.OLBULogLevel.INFO );

                        // Parsing happens after handler registration and the start log line.
                        // Argument warnings therefore land in the log, and any parse exception
                        // reaches the catch below.
                        ParseArgs( args, ref s_argData );
                        s_argData.m_startTime = DateTime.Now;

                        Application.EnableVisualStyles();
                        // Must run before the first window is created, and the IDPAlert prompts
                        // below may create windows.
                        Application.SetCompatibleTextRenderingDefault(false);

                        // We are just bringing the application up and user is active so there is no automated backup to check.
                        QBInfo.GetInstance().SetQBMajorVersion("21");
                        // Set before Init so that QBProxy initializes without checking startup
                        // status.
                        OnlineBackup.QB_Comm.QBProxy.IgnoreStartupStatus = true;
                        OnlineBackup.QB_Comm.QBProxy.Init();

                        OnlineBackup.Utilities.BackupTrackingUtils.Initialize();

                        // Must run before SetupComplete is read below. It can flip SetupComplete
                        // either way based on entitlement and last status, and Main caches the
                        // result in a local.
                        CleanupSetupComplete();

                        // Runs after the cleanup, so migrations see the corrected SetupComplete;
                        // it does nothing when setup is incomplete.
                        PossiblyPerformUpdate();

                        OLBUPersistedSettings settings = OLBUPersistedSettings.GetInstance();
                        // Cached once and never re-read, so every later check in Main uses this
                        // snapshot even after settings are rewritten.
                        bool SetupComplete = settings.SetupComplete;
                        bool needToRestartBackup = false;

                        // Set when the user has already been asked about resuming, so the
                        // stale-backup prompt further down is not shown in the same launch.
                        bool madeStartRestartBackupDecision = false;
                        // A persisted BackupInProgress status at startup means the previous
                        // process ended in the middle of a backup.
                        if (SetupComplete && settings.LastBackupStatus == OLBUStatusCode.BackupInProgress)
                        {
                            madeStartRestartBackupDecision = true;
                            IDPAlert interruptedBackupAlert = new IDPAlert(IDPAlert.ButtonOptions.YesNo, "Backup Interrupted", 
                                                        "Do you want to resume the backup now?",
                                                        "NorvaTo detected that a backup was in progress and didn’t complete prior to shutdown.");

                            // The timeout is configured with Results.OK and ten minutes.
                            // needToRestartBackup below is true only when Result equals OK.
                            interruptedBackupAlert.SetTimeout(IDPAlert.Results.OK, new TimeSpan(0,10,0));
                            interruptedBackupAlert.SetTracking("ResumeInterruptedBackup");

                            interruptedBackupAlert.ShowDialog();

                            needToRestartBackup = (interruptedBackupAlert.Result == IDPAlert.Results.OK);

                            // reset status
                            settings.SetupComplete = true;
                            // Whatever the answer, settings are written back and a SetupComplete
                            // status is published before the scheduler work starts.
                            settings.WriteDataToDisk();
                            OLBUStatus.GetInstance().SetStatus(new OLBUStatusValue(OLBUStatusCode.SetupComplete));
                        }

                        if (SetupComplete)
                        {
                            // log UUID and DBID
                            Logger.WriteToLog("DBID: {0}", OLBUPersistedSettings.GetInstance().DBid, Logger.OLBULogLevel.INFO);

                            // With setup done and no start state requested, the process starts in
                            // kStartLoadOnly instead of showing a particular screen.
                            if (StartState.kStartNone == s_argData.m_startState)
                            {
                                s_argData.m_startState = StartState.kStartLoadOnly;
                            }
                        }

                        bool rescheduleBackup = false;
                        // Scheduler edits between BeginBatchOperation and EndBatchOperation are
                        // grouped and saved once with SaveConfig. The one-time makeup backup
                        // scheduled later is added after this batch has ended.
                        IDPSchedulerConfiguration scheduleObj = IDPSchedulerConfiguration.Instance;
                        scheduleObj.BeginBatchOperation();

                        // Initialized inside the batch so its changes are saved together with the
                        // three scheduling calls.
                        IDPSchedulerConfiguration.InitializeScheduler();

                        // All three scheduling calls always run; none short-circuits the others.
                        // Any one returning true sets rescheduleBackup, which later forces the app
                        // to run and can make background launches start without the icon.
                        if (scheduleObj.RescheduleMissedScheduledTasks())
                        {
                            rescheduleBackup = true;
                        }

                        if (scheduleObj.ScheduleInitialOCDItem())
                        {
                            rescheduleBackup = true;
                        }

                        if (scheduleObj.ScheduleInitialSurveyNotificationItem())
                        {
                            rescheduleBackup = true;
                        }

                        scheduleObj.EndBatchOperation(IDPSchedulerConfiguration.BatchEndOperation.SaveConfig);

                        if (SetupComplete)
                        {
                            // Runs only when setup is complete. A nonzero result from the memory
                            // diagnostic shows the alert, and the wait cursor is reset on both the
                            // alert path and the normal path.
                            Cursor.Current = Cursors.WaitCursor;
                            if (CSUtils.RunDiagnostics(CSUtils.DiagnosticType.Memory) != 0)
                            {
                                string additionalTracking = string.Empty;
                                try
                                {
                                    // Buckets for tracking: 40 MB gives "FreeMem<50", 75 MB gives
                                    // "FreeMem 50-100", 120 MB gives "FreeMem 100-150". 150 MB or
                                    // more, or an exception from the query, leaves the tracking
                                    // string empty.
                                    int mem = CSUtils.GetFreeMemoryInMB();
                                    if (mem < 50)
                                    {
                                        additionalTracking = "FreeMem<50";
                                    }
                                    else if (mem < 100)
                                    {
                                        additionalTracking = "FreeMem 50-100";
                                    }
                                    else if (mem < 150)
                                    {
                                        additionalTracking = "FreeMem 100-150";
                                    }
                                }
                                catch (Exception)
                                {
                                    // no ops
                                }
                                Cursor.Current = Cursors.Default;

                                IDPAlert memoryIssueMsg = new IDPAlert(IDPAlert.ButtonOptions.Close, "Not Enough Memory",
                                "Sorry, your computer may not have enough available memory (RAM) to run NorvaTo right now.",
                                "Try quitting any open applications, and then run NorvaTo again.\r\n\r\nIf the issue persists, you may need to install more RAM on your computer.");

                                memoryIssueMsg.SetTracking(additionalTracking);
                                // Nothing here exits the process; startup continues once
                                // ShowDialog returns.
                                memoryIssueMsg.SetTimeout(IDPAlert.Results.OK, new TimeSpan(0,1,0));

                                memoryIssueMsg.ShowDialog();
                            }
                            Cursor.Current = Cursors.Default;
                        }

                        // FBC 11968  IDP-Low: User get a message "More than 2 days ago" when LastBackUpSuccess Is blank!!!
                        // The NeedToReschduleBackupTask should return false in the case that the last backup date shown is empty.

                        if (!madeStartRestartBackupDecision && scheduleObj.NeedToRescheduleOutOfDateBackupTask())
                        {
                            // Skipped when the interrupted-backup prompt already ran. At this
                            // point needToRestartBackup is still false, so a Yes here is the only
                            // way it becomes true.
                            IDPAlert backupTooOldMsg = new IDPAlert(IDPAlert.ButtonOptions.YesNo, "Last Backup More Than 2 Days Ago",
                                                        "Do you want to start a backup now?",
                                                        "NorvaTo detected that the last scheduled backup occurred more than two days ago.");
                            backupTooOldMsg.SetTimeout(IDPAlert.Results.OK, new TimeSpan(0,10,0));
                            backupTooOldMsg.SetTracking("BackupOldMsg");
                            backupTooOldMsg.ShowDialog();

                            // if yes chosen, set it to need to run
                            needToRestartBackup = (backupTooOldMsg.Result == IDPAlert.Results.OK);
                        }

                        // rescedule first notification
                        if (SetupComplete && !OLBUPersistedSettings.GetInstance().UserNotifiedForLegacySubscription)
                        {
                            // Runs only for completed setups whose persisted flag says the user
                            // has not yet been notified about the legacy subscription.
                            LegacyOlbuUtils.Instance.ScheduleFirstNotification();
                        }

                        if (needToRestartBackup)
                        {   // app was launched to make up for missed backup - run now
                            // The makeup backup is scheduled one minute out through
                            // ScheduleOneTimeBackup; backupTime is computed only for the log line.
                            QuickBaseDBPref.CheckForPossibleActiveBackup();
                            TimeSpan patientence = new TimeSpan( 0,1,0 ); // wait one minutes to start the backup to allow setup to complete
                            DateTime backupTime = DateTime.Now + patientence;
                            scheduleObj.ScheduleOneTimeBackup( patientence );

                            // Setting rescheduleBackup keeps the process running even when it
                            // would otherwise have no reason to start.
                            rescheduleBackup = true;
                            Logger.WriteToLog("Scheduling makeup backup for: {0}", backupTime, Logger.OLBULogLevel.INFO);
                        }

                        // Applies only to a plain user launch before setup, with no argument that
                        // set a start state or an access point.
                        if (!SetupComplete && StartState.kStartNone == s_argData.m_startState && 
                            StartedBy.kUser == s_argData.m_startedBy &&
                            QBAccessPoints.AccessPoint.Other == s_argData.m_accessPoint )
                        {
                            // there are two versions of QB in the wild.  We need to discover the version to see if
                            // the user should be setup for QBW file based launch (Emerald R4/R5).
                            string qbVersion = QBSettings.GetInstance().QBVersion;
                            // Version sources are tried in order: QBSettings, then the persisted
                            // QBVersion. If the result is still empty or "0.0", the global
                            // "QBVersion" parameter is read, but only when FindLatestQB finds an
                            // install with a nonzero major version.
                            if (string.IsNullOrEmpty(qbVersion))
                            {
                                qbVersion = OLBUPersistedSettings.GetInstance().QBVersion.ToString();
                            }
                            if (string.IsNullOrEmpty(qbVersion) || "0.0" == qbVersion)
                            {
                                // the QB version might not be saved properly.  Try to obtain version from our DB discovery process.
                                QBRegEntry qbAppData = OCDUtils.FindLatestQB();
                                if (qbAppData != null && qbAppData.qbMajorVersion != 0)
                                {
                                    Version myQBVersion = (Version)ExpressionEvaluator.GetInstance().GetGlobalParam("QBVersion");
                                    if (myQBVersion != null)
                                    {
                                        qbVersion = myQBVersion.ToString();
                                    }
                                }
                            }

                            if (!string.IsNullOrEmpty(qbVersion))
                            {
                                // Prefix match: "21.0.4004.x" or "21.0.4005.x" switches to the
                                // QBW-file-opened start, which also forces the window to open and
                                // hides the icon below. Any other version leaves kStartNone.
                                if (qbVersion.StartsWith("21.0.4004") || qbVersion.StartsWith("21.0.4005"))
                                {
                                    Logger.WriteToLog("Changing the start state to kStartQBWFileOpened for this Emerald R4/R5 user", Logger.OLBULogLevel.INFO);
                                    s_argData.m_startState = StartState.kStartQBWFileOpened;
                                }
                            }
                        }

                        bool startWithoutIcon = false;
                        // First hidden-icon rule: setup is incomplete, the access point is Other,
                        // there is no start state, and something was rescheduled. Example: a
                        // startup-group launch whose RescheduleMissedScheduledTasks returned true
                        // qualifies; the same launch started by the user does not.
                        if (rescheduleBackup && !SetupComplete && QBAccessPoints.AccessPoint.Other == s_argData.m_accessPoint )
                        {
                            if ((StartedBy.kStartupGroup == s_argData.m_startedBy ||
                                 StartedBy.kOCD_Success == s_argData.m_startedBy ||
                                 StartedBy.kOCD_Failed == s_argData.m_startedBy)
                                && (StartState.kStartNone == s_argData.m_startState))
                            {
                                startWithoutIcon = true;
                                Logger.WriteToLog("Starting without icon", Logger.OLBULogLevel.INFO);
                            }
                        }
                        // Second rule: any pre-setup launch in the QBW-file-opened state also
                        // hides the icon, whether that state came from an argument or from the
                        // version check above.
                        if (!SetupComplete && StartState.kStartQBWFileOpened == s_argData.m_startState)
                        {
                            startWithoutIcon = true;
                            Logger.WriteToLog("Starting without icon", Logger.OLBULogLevel.INFO);
                        }

                        // Decides whether to run at all. Example: a startup-group launch before
                        // setup, with nothing rescheduled and no start state, matches none of
                        // these and exits after the log line. A completed setup always runs.
                        if (s_argData.m_startedBy == StartedBy.kUser || 
                            s_argData.m_startedBy == StartedBy.kUserViaQB || 
                            s_argData.m_startedBy == StartedBy.kIDPViaSubcriptionAlert || 
                            s_argData.m_startState == StartState.kStartQBWFileOpened || 
                            rescheduleBackup || 
                            SetupComplete)
                        {

                            // Host initialization runs on a pool thread while the window starts.
                            // Reset is always true, and the host process is started only when
                            // setup is complete.
                            ThreadPoolHelper.QueueUserWorkItem(new { Reset = true, StartHostProcess = SetupComplete }, data =>
                            {
                                bool reset = data.Reset;
                                bool startHostProcess = data.StartHostProcess;
                                IBuEngHostProxy.InitIBuEngHost( reset, startHostProcess );
                            });

                            AppDomain domain = AppDomain.CurrentDomain;
                            // Registered only on the run path, so host cleanup at process exit
                            // happens only when the host was initialized just above.
                            domain.ProcessExit += new EventHandler(CurrentDomain_ProcessExit);

                            // DoneInitApplication is called before Run blocks. Run returns when
                            // the main form closes, after which the using blocks release the
                            // locks.
                            Form mainForm = new OLBUMainWindow( startWithoutIcon );
                            ActivityControl.Instance.DoneInitApplication();
                            Application.Run(mainForm);
                        }
                        else
                        {
                            Logger.WriteToLog("Not starting app - no reason to run", Logger.OLBULogLevel.INFO);
                            // Short pause before returning; the locks are released as Main leaves
                            // the using blocks.
                            Thread.Sleep(500);
                        }
                    }
			        catch (Exception ex)
			        {
                        // Log errors to log for technical support
                        Logger.WriteToLog("App failed: ", ex);

                        // Any startup failure, including one thrown by ParseArgs, is logged and
                        // followed by a two-second pause before the locks are released and Main
                        // ends.
                        Thread.Sleep(2000);
			        }
                }
            }
            // Runs after both using blocks have disposed the mutex handle and the instance lock.
            // The path is checked again for existence, and any failure to start the process is
            // ignored.
            if( spawnBinary )
            {
                // launch process after we lose lock on shared binary
                try
                {
                    if (File.Exists(spawnBinaryPath))
                    {
                        if (!string.IsNullOrEmpty(spawnBinaryArg))
                        {
                            System.Diagnostics.Process.Start(spawnBinaryPath, spawnBinaryArg);
                        }
                        else
                        {
                            System.Diagnostics.Process.Start(spawnBinaryPath);
                        }
                    }
                }
                catch ( System.Exception )
                {
                }
            }
        }

        /// <summary>
        /// Records a program for Main to start at exit. The path counts only if it exists at the
        /// time of the call, while arguments are stored even when it does not. An empty binaryArgs
        /// leaves earlier arguments in place, and nothing runs until Main finishes.
        /// </summary>
        public static void LaunchBinaryOnExit( string binaryPath, string binaryArgs )
        {
            try
            {
                if (System.IO.File.Exists(binaryPath))
                {
                    spawnBinaryPath = binaryPath;
                    spawnBinary = true;
                }
                if( !string.IsNullOrEmpty(binaryArgs) )
                {
                    spawnBinaryArg = binaryArgs;
                }
            }
            catch
            {
            }
        }

#region Handlers
        /// <summary>
        /// Logs the exception, then runs the same exit tracking as a normal shutdown before
        /// pausing.
        /// </summary>
        private static void UnhandledNonUIThreadExceptionHandler(Object sender, UnhandledExceptionEventArgs e)
        {
            Exception theEx = (Exception)(e.ExceptionObject);
            Logger.WriteToLog("Unhandled exception", theEx);
            LogApplicationExit();
            // Give async logger chance to flush
            Thread.Sleep(1500);
        }

        /// <summary>
        /// Raised on normal shutdown; it shares LogApplicationExit with the unhandled-exception
        /// path.
        /// </summary>
        private static void OnApplicationExit(Object sender, EventArgs e)
        {
            LogApplicationExit();
        }

        /// <summary>
        /// Tracks AppExitDuringBackup only when setup is complete and a backup is running, then
        /// waits 1.5 seconds. The final 500 ms pause happens on every call.
        /// </summary>
        private static void LogApplicationExit()
        {
            Logger.WriteToLog("Application Exiting");
            if (OLBUPersistedSettings.GetInstance().SetupComplete)
            {
                if (OnlineBackupManager.GetInstance().BackupInProgress)
                {
                    OnlineBackup.Utilities.OmnitureTracking.trackEvent(OnlineBackup.Utilities.OmnitureTracking.EventToTrack.AppExitDuringBackup, OnlineBackup.Utilities.OmnitureTracking.EventToTrackOperation.Begin, OnlineBackup.Utilities.OmnitureTracking.EventToTrackResult.Success);
                    Thread.Sleep(1500);
                }
            }

            Thread.Sleep(500);
        }
#endregion // Misc. event Handlers

#region App Startup Utils
        /// <summary>
        /// Walks args in order, so later arguments overwrite earlier start states and launchers.
        /// The text up to the first '=' selects a case (case-sensitive), and the rest is the value.
        /// Example: "/Setup=3" gives name "Setup" and value "3"; "/Backup" gives name "Backup" and
        /// an empty value.
        /// </summary>
        private static bool ParseArgs( string[] args, ref ArgData argData)
        {
            bool myReturn = false; // optimism

            // Starts false, lives only for this call, and is set only by PatchViaSrvc and
            // PatchViaIDP. Its value in the PatchSucceeded and PatchFailed cases therefore depends
            // on which of those came earlier in the list.
            bool fromService = false;
            foreach (string arg in args)
            {
                string theParam = string.Empty;
                int separator = arg.IndexOf(kParamSeparator);
                string parameter = string.Empty;
                // An empty argument makes Substring(1) throw. An argument whose first character is
                // '=' gives a length of -1 below, which also throws. Either exception leaves
                // ParseArgs and is caught in Main.
                if (-1 == separator)
                {
                    // Param with no '=' sign
                    theParam = arg.Substring(1);
                }
                else
                {
                    // Param with an '=' sign
                    theParam = arg.Substring(1, separator -1);
                    parameter = arg.Substring(separator + 1);
                }

                switch (theParam)
                {
                    // Unknown names are only logged; parsing continues, and the final result
                    // becomes false.
                    default:
                        Logger.WriteToLog("Warning - Unknown argument passed to Data Protect: " + theParam, Logger.OLBULogLevel.INFO);
                        myReturn = true; // Log it but keep returning that I'm optimistic
                        break;

                    case kFromStartupGroupParam:
                        Logger.WriteToLog("Launching Data Protect from the startup group");
                        argData.m_startedBy = StartedBy.kStartupGroup;
                        break;

                    case kCommandLineVersionParam:
                        Logger.WriteToLog("Using cmd line version: {0}", parameter, Logger.OLBULogLevel.INFO);
                        if (parameter.Length > 0)
                        {
                            try
                            {
                                // A non-numeric value throws FormatException and an out-of-range
                                // one throws OverflowException; both are logged and ignored.
                                argData.m_cmdLineVersion = Convert.ToInt32(parameter);
                            }
                            catch (SystemException e)
                            {
                                Logger.WriteToLog("Exception parsing cmd line version value: {0}", parameter, e);
                            }
                        }
                        break;

                    // Starup window
                    case kPatchFromSrvcParam:
                        Logger.WriteToLog("Relaunching Data Protect from OCD launched by service");
                        fromService = true;

                        break;

                    case kPatchFromIDPParam:
                        Logger.WriteToLog("Relaunching Data Protect from OCD launched by IDP");
                        fromService = false;
                        break;

                    case kFromOCDSucceededParam:
                        string IDP_Ver = "1.51.21.4003";
                        Logger.WriteToLog("Relaunching Data Protect after successful OCD update, version: {0}", IDP_Ver, Logger.OLBULogLevel.INFO);
                            
                        argData.m_startedBy = StartedBy.kOCD_Success;
                        // Deletes the task named kScheduledIDPRelaunchCmdName. A failure is logged
                        // inside that method and does not affect parsing.
                        DeleteScheduledRelaunchOfIDP();

                        // Reports Success with the built-in version string; which event is tracked
                        // depends on fromService.
                        OmnitureTracking.trackEvent(fromService ? OmnitureTracking.EventToTrack.RelaunchIDPViaServiceAfterOCDUpdate : OmnitureTracking.EventToTrack.RelaunchIDPAfterOCDUpdate, OmnitureTracking.EventToTrackResult.Success, IDP_Ver);

                        break;

                    case kFromOCDFailedParam:
                        string IDP_Ver_currently_running = "1.51.21.4003";
                        Logger.WriteToLog("Relaunching Data Protect after failed OCD update, version: {0}", IDP_Ver_currently_running, Logger.OLBULogLevel.INFO);
                            
                        argData.m_startedBy = StartedBy.kOCD_Failed;
                        DeleteScheduledRelaunchOfIDP();

                        OmnitureTracking.trackEvent(fromService ? OmnitureTracking.EventToTrack.RelaunchIDPViaServiceAfterOCDUpdate : OmnitureTracking.EventToTrack.RelaunchIDPAfterOCDUpdate, OmnitureTracking.EventToTrackResult.Fail, IDP_Ver_currently_running);

                        break;

                    case kFromOCDWindowsTask:
                    case kFromOCDWindowsTaskSrvc:
                        string IDP_Version = parameter;
                        OmnitureTracking.EventToTrackResult result = (IDP_Version == "1.51.21.4003") ? OmnitureTracking.EventToTrackResult.Success : OmnitureTracking.EventToTrackResult.Fail;
                            
                        Logger.WriteToLog("Relaunching IDP via Windows Scheduled Task after OCD update, version: {0} {1}, {2}", IDP_Version, result.ToString(), theParam, Logger.OLBULogLevel.INFO);
                        OmnitureTracking.trackEvent(theParam, result.ToString(), IDP_Version);
                        DeleteScheduledRelaunchOfIDP();

                        break;

                    case kSrvcUpdateResultParam:
                        // Empty values are skipped silently; a nonempty value is logged and
                        // tracked as the end of a service update.
                        if (parameter.Length > 0)
                        {
                            Logger.WriteToLog("Service update result: {0}", parameter, Logger.OLBULogLevel.INFO);
                            OmnitureTracking.trackEvent(OmnitureTracking.EventToTrack.ServiceUpdate, OmnitureTracking.EventToTrackOperation.End, parameter);
                        }
                        break;

                    case kHydrationTokenParam:
                        if (parameter.Length > 0)
                        {
                            Logger.WriteToLog("Received hydration token", Logger.OLBULogLevel.INFO);
                            argData.HydrationToken = parameter;
                            OmnitureTracking.trackEvent(OmnitureTracking.EventToTrack.Activation, OmnitureTracking.EventToTrackOperation.Begin, "Hydrated");
                            // Only fills an empty start state, so a start-state argument later in
                            // the list still overrides QB-authenticated setup.
                            if (StartState.kStartNone == argData.m_startState)
                            {
                                argData.m_startState = StartState.kStartQBAuthSetup;
                            }
                        }
                        else
                        {
                            // A bare "/HToken" with no value is logged as an error and tracked as
                            // a failed activation; the start state is not changed.
                            Logger.WriteToLog("ERROR - Missing hydration token", Logger.OLBULogLevel.ERROR);
                            OmnitureTracking.trackEvent(OmnitureTracking.EventToTrack.Activation, OmnitureTracking.EventToTrackResult.Fail, "Hydrated");
                        }
                        break;

                    case kFromQBStartParam:
                        Logger.WriteToLog("Launching Data Protect via QB");
                        argData.m_startedBy = StartedBy.kQB;
                        break;

                    case kFromUserStartParam:
                        Logger.WriteToLog("Launching Data Protect via user action in QB");
                        argData.m_startedBy = StartedBy.kUserViaQB;
                        break;

                    // start state

                    case kStartSetupParam:
                        // Setup is the only start state that reads a value: the optional number
                        // after '=' becomes the access point.
                        Logger.WriteToLog("Launching Data Protect with start state: {0}, Access Point: {1}", theParam, parameter, Logger.OLBULogLevel.INFO);
                        argData.m_startState = StartState.kStartSetup;
                        if (parameter.Length > 0)
                        {
                            try
                            {
                                int accessPointNumber = Convert.ToInt32(parameter);
                                // Enum.ToObject does not check that the integer is a defined
                                // member, so an unknown number is stored as-is. A non-numeric
                                // value throws before this and leaves the access point unchanged.
                                argData.m_accessPoint = (QBAccessPoints.AccessPoint)Enum.ToObject(typeof(QBAccessPoints.AccessPoint), accessPointNumber);
                            }
                            catch (SystemException e)
                            {
                                Logger.WriteToLog("Exception parsing access point value ", e);
                            }
                        }
                        break;

                    case kStartAuthedSetupParam:
                        Logger.WriteToLog("Launching Data Protect with start state: {0}", theParam, Logger.OLBULogLevel.INFO);
                        argData.m_startState = StartState.kStartAuthedSetup;
                        break;

                    case kStartFileOpenedParam:
                        Logger.WriteToLog("Launching Data Protect with start state: {0}", theParam, Logger.OLBULogLevel.INFO);
                        argData.m_startState = StartState.kStartQBWFileOpened;
                        break;

                    case kStartBackupParam:
                        Logger.WriteToLog("Launching Data Protect with start state: {0}", theParam, Logger.OLBULogLevel.INFO);
                        argData.m_startState = StartState.kStartBackup;
                        break;

                    case kStartBackupHistParam:
                        Logger.WriteToLog("Launching Data Protect with start state: {0}", theParam, Logger.OLBULogLevel.INFO);
                        argData.m_startState = StartState.kStartBackupHist;
                        break;

                    case kStartRestoreParam:
                        Logger.WriteToLog("Launching Data Protect with start state: {0}", theParam, Logger.OLBULogLevel.INFO);
                        argData.m_startState = StartState.kStartRestore;
                        break;

                    case kStartStatusParam:
                        Logger.WriteToLog("Launching Data Protect with start state: {0}", theParam, Logger.OLBULogLevel.INFO);
                        argData.m_startState = StartState.kStartStatus;
                        break;

                    case kStartQBAuthSetupParam:
                        Logger.WriteToLog("Launching Data Protect with start state: {0}", theParam, Logger.OLBULogLevel.INFO);
                        argData.m_startState = StartState.kStartQBAuthSetup;
                        break;

                    case kStartConfirmRealmParam:
                        Logger.WriteToLog("Launching Data Protect with start state: {0}", theParam, Logger.OLBULogLevel.INFO);
                        argData.m_startState = StartState.kStartConfirmRealm;
                        break;

                    case kStartMiniAppCardParam:
                        Logger.WriteToLog("Launching Data Protect with start state: {0}", theParam, Logger.OLBULogLevel.INFO);
                        argData.m_startState = StartState.kStartMiniAppCard;
                        break;

                    case kStartAuthedPurchaseParam:
                        Logger.WriteToLog("Launching Data Protect with start state: {0}", theParam, Logger.OLBULogLevel.INFO);
                        argData.m_startState = StartState.kStartAuthedPurchase;
                        break;

                    case kFromEntitlementAlertStartParam:
                        Logger.WriteToLog("Launching Data Protect Started by: {0}", theParam, Logger.OLBULogLevel.INFO);
                        // Unlike its neighbours, this case sets the launcher rather than the start
                        // state, and it records the end of the subscription balloon alert.
                        argData.m_startedBy = StartedBy.kIDPViaSubcriptionAlert;
                        OmnitureTracking.trackEvent(OmnitureTracking.EventToTrack.SubscriptionBalloonAlert, OmnitureTracking.EventToTrackOperation.End, OmnitureTracking.EventToTrackResult.Success);
                        break;

                    case kStartIPPLoginParam:
                        Logger.WriteToLog("Launching Data Protect with start state: {0}", theParam, Logger.OLBULogLevel.INFO);
                        argData.m_startState = StartState.kStartIPPLogin;
                        break;

                    case kStartShowMiniStatusParam:
                        Logger.WriteToLog("Launching Data Protect with start state: {0}", theParam, Logger.OLBULogLevel.INFO);
                        argData.m_startState = StartState.kStartMiniStatus;
                        break;
                }
            }
            // Only logs; with zero arguments ArgData keeps its defaults: user launch, no start
            // state, access point Other.
            if (args.Length == 0)
            {
                Logger.WriteToLog("Launching Data Protect with no params", Logger.OLBULogLevel.INFO);
            }
            // Returns true when every name matched a case, and false if any did not.
            return !myReturn;
        }
        
        /// <summary>
        /// Passes false to CleanIBuEngHost, whereas startup passed reset true to InitIBuEngHost.
        /// </summary>
        private static void CurrentDomain_ProcessExit( object sender, EventArgs e )
        {
            IBuEngHostProxy.CleanIBuEngHost(false);
        }

        /// <summary>
        /// Big Brother may change user's subscription entitlement.  Cleanup if required
        /// </summary>
        private static void CleanupSetupComplete()
        {
            // LastBackupStatus is captured before any change, so the tracking strings can show
            // both the before and the after values.
            OLBUPersistedSettings settings = OLBUPersistedSettings.GetInstance();
            OLBUStatusCode lastBackupStatus = settings.LastBackupStatus;

            // When setup is incomplete, this may promote it to SetupComplete; when it is complete,
            // the else branch may demote it. Each change writes settings to disk and publishes the
            // new status.
            if (!settings.SetupComplete)
            {
                OnlineBackupEntitlements entitlement = settings.CurrentEntitlement;
                if (entitlement == OnlineBackupEntitlements.NotSubscribed ||
                    entitlement == OnlineBackupEntitlements.Expired ||
                    entitlement == OnlineBackupEntitlements.Canceled)
                {
                    // Applies only to unsubscribed, expired or canceled entitlements. When
                    // CheckSubscriptionStatus returns true, the transition is logged with values
                    // re-read from settings and the method returns, skipping the promotion check
                    // below.
                    if (OnlineBackupManager.GetInstance().CheckSubscriptionStatus(settings))
                    {
                        string trackString = string.Format("Transitioned from: {0}, to {1} and from {2} to {3}",
                                                            entitlement.ToString(), settings.CurrentEntitlement.ToString(),
                                                            lastBackupStatus.ToString(), settings.LastBackupStatus.ToString());

                        Logger.WriteToLog("Subscription Setup Change: {0}", trackString, Logger.OLBULogLevel.INFO);
                        OmnitureTracking.trackEvent(OmnitureTracking.EventToTrack.SubscriptionChange, 
                                                    OmnitureTracking.EventToTrackOperation.End, 
                                                    trackString);
                        return;
                    }
                }

                // Promotion needs all three: a last status of SolutionAuthenticationComplete or
                // BackupNotSetup, completed authentication, and an EntirePC or FenriVexOnly
                // entitlement. Example: BackupNotSetup with EntirePC and authentication done
                // becomes SetupComplete; the same case with Expired does not.
                if ((lastBackupStatus == OLBUStatusCode.SolutionAuthenticationComplete ||
                     lastBackupStatus == OLBUStatusCode.BackupNotSetup) &&
                    OnlineBackupManager.GetInstance().IsAuthenticationComplete() &&
                    (settings.CurrentEntitlement == OnlineBackupEntitlements.EntirePC ||
                     settings.CurrentEntitlement == OnlineBackupEntitlements.FenriVexOnly))
                {
                    settings.SetupComplete = true;

                    settings.LastBackupStatus = OLBUStatusCode.SetupComplete;
                    settings.WriteDataToDisk();
                    OLBUStatus.GetInstance().SetStatus(new OLBUStatusValue(OLBUStatusCode.SetupComplete));

                    string trackString = string.Format("Transitioned from {0} to SetupComplete", 
                                                       lastBackupStatus.ToString());
                    Logger.WriteToLog("Subscription Setup Change: {0}", trackString, Logger.OLBULogLevel.INFO);
                    OmnitureTracking.trackEvent(OmnitureTracking.EventToTrack.SubscriptionChange,
                                                OmnitureTracking.EventToTrackOperation.Begin,
                                                trackString);
                }
            }
            else
            {
                // subscribed

                // add other cases where the user subscribed and setup was restartd but subscription state has
                // changed to need a restart on access to the cloud, and clean up
                OnlineBackupEntitlements entitlement = settings.CurrentEntitlement;
                // Any single condition demotes. Example: a completed setup with entitlement
                // Expired ends with SetupComplete false and status UserNotSubscribed.
                if (lastBackupStatus == OLBUStatusCode.IPPAuthenticationNeeded ||
                    lastBackupStatus == OLBUStatusCode.SolutionAuthenticationNeeded ||
                    lastBackupStatus == OLBUStatusCode.UserCancelledSubscription ||
                    lastBackupStatus == OLBUStatusCode.UserNotSubscribed ||
                    entitlement == OnlineBackupEntitlements.Canceled ||
                    entitlement == OnlineBackupEntitlements.Expired ||
                    entitlement == OnlineBackupEntitlements.NotSubscribed)
                {
                    settings.SetupComplete = false;
                    settings.LastBackupStatus = OLBUStatusCode.UserNotSubscribed;
                    settings.WriteDataToDisk();
                    OLBUStatus.GetInstance().SetStatus(new OLBUStatusValue(OLBUStatusCode.UserNotSubscribed));

                    string trackString = string.Format("Transitioned from status: {0}, entitlement: {1}, to UserNotSubscribed",
                                                        lastBackupStatus.ToString(), entitlement.ToString());
                    Logger.WriteToLog("Subscription Setup Change: {0}", trackString, Logger.OLBULogLevel.INFO);

                    OmnitureTracking.trackEvent(OmnitureTracking.EventToTrack.SubscriptionChange,
                                                OmnitureTracking.EventToTrackOperation.End,
                                                trackString);
                }
            }
        }

        /// <summary>
        /// Runs once after an upgrade, and only for completed setups. It compares the stored
        /// LastIDPVersion with this build, runs each step whose threshold is above the stored
        /// version, then stamps this build's version. An exception thrown before the stamp is
        /// logged, and the migration is attempted again on the next launch.
        /// </summary>
        private static void PossiblyPerformUpdate()
        {
            try
            {
                OLBUPersistedSettings settings = OLBUPersistedSettings.GetInstance();
                if (settings.SetupComplete)
                {
                    Version thisIDPVersion = new Version("1.51.21.4003");
                    Version previousVersion = settings.LastIDPVersion;

                    if (previousVersion < thisIDPVersion)
                    {
                        Logger.WriteToLog("Performing update from version {0} to version {1}",
                                          previousVersion.ToString(), thisIDPVersion.ToString(), Logger.OLBULogLevel.INFO);

                        // perform updates - see change log for descriptions of updates
                        // compare each applicable version, performt he update and save it
                        // be sure to validate any persisted values
                        // each case expects prior case to have minor version increased

                        if (previousVersion < new Version("1.30.21.9999"))
                        {
                            Logger.WriteToLog("Performing update to version {0}", "1.30.21.9999", Logger.OLBULogLevel.INFO);

                            // Makes sure settings were read from disk before they are written
                            // back.
                            if (!settings.DataHasBeenRead)
                            {
                                settings.PopulateFromDisk();
                            }
                            settings.WriteDataToDisk();

                            // read and wirte backupset to update format and remove .inf/.inc extensions
                            OLBUSetList setList = new OLBUSetList(OnlineBackupConstants.WorkingPath);
                            // A null list means there are no sets to rewrite; otherwise each
                            // listed set is loaded and written back in turn.
                            string[] backupSetNames = setList.GetListOfBackupSets(false, true);
                            if (backupSetNames != null)
                            {
                                foreach (string name in backupSetNames)
                                {
                                    setList.LoadBackupSetList(name);
                                    setList.WriteBackupSetToDisk();
                                }
                            }
                        }

                        //
                        // version 1.29.21.4000 - Add tracking refresh time.
                        //
                        if (previousVersion < new Version("1.29.21.4000"))
                        {
                            Logger.WriteToLog("Performing update to version {0}", "1.29.21.4000", Logger.OLBULogLevel.INFO);

                            BackupTrackingUtils.IntializeUpgradeUser();
                        }

                        // Stamped only after every applicable step has completed without throwing.
                        settings.LastIDPVersion = thisIDPVersion;
                        settings.WriteDataToDisk();
                    }
                }
            }
            catch (Exception ex)
            {
                // eat exception
                Logger.WriteToLog("Error updating application: ", ex);
            }
        }

        /// <summary>
        /// Replaces any task named kScheduledIDPRelaunchCmdName with a run-once task that starts
        /// this assembly with args at restartTime under the current user. A failed delete is logged
        /// and creation still goes ahead. Any other failure, including a null task, is logged and
        /// the method returns normally.
        /// </summary>
        internal static void ScheduleRelaunchOfIDP( string args, DateTime restartTime )
        {
            try
            {
                Logger.WriteToLog("Scheduling IDP relaunch: {0}", restartTime.ToString(), Logger.OLBULogLevel.INFO);

                using (ScheduledTasks st = new ScheduledTasks())
                {
                    try
                    {
                        st.DeleteTask(kScheduledIDPRelaunchCmdName);
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteToLog("Error deleting scheduled task: {0}", kScheduledIDPRelaunchCmdName, ex);
                    }
                    using (Task newTask = st.CreateTask(kScheduledIDPRelaunchCmdName))
                    {
                        if (newTask != null)
                        {
                            // The task runs whatever file sits at the executing assembly's path
                            // when the trigger fires.
                            newTask.ApplicationName = System.Reflection.Assembly.GetExecutingAssembly().Location;
                            newTask.Creator = "NorvaTo";
                            newTask.Flags = TaskFlags.DeleteWhenDone | TaskFlags.SystemRequired | TaskFlags.RunOnlyIfLoggedOn;
                            newTask.Parameters = args;
                            // The account name is the domain and user joined by a backslash, or
                            // just the user name when the domain is empty; the password passed is
                            // null.
                            string accountName = System.Environment.UserDomainName;
                            if (!String.IsNullOrEmpty(accountName))
                            {
                                accountName += "\\";
                            }
                            accountName += System.Environment.UserName;
                            newTask.SetAccountInformation(accountName, null);

                            RunOnceTrigger trigger = new RunOnceTrigger(restartTime);
                            newTask.Triggers.Add(trigger);

                            newTask.Save();
                        }
                        else
                        {
                            // Thrown into the outer catch, which only logs it.
                            throw new OnlineBackupException(string.Format("Cannot create task: {0}", kScheduledIDPRelaunchCmdName));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("Error scheduling IDP relaunch", ex);
            }

        }

        /// <summary>
        /// Returns what DeleteTask reports, or false when opening the scheduler or deleting throws;
        /// both kinds of failure are logged. Called from the OCD relaunch cases in ParseArgs.
        /// </summary>
        internal static bool DeleteScheduledRelaunchOfIDP()
        {
            bool deleted = false;
            try
            {
                using (ScheduledTasks st = new ScheduledTasks())
                {
                    try
                    {
                        deleted = st.DeleteTask(Program.kScheduledIDPRelaunchCmdName);
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteToLog("Error deleting scheduled task: {0}", Program.kScheduledIDPRelaunchCmdName, ex);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("Error deleting scheduled IDP relaunch", ex);
            }
            return deleted;
        }
        /// <summary>
        /// Set only by LaunchBinaryOnExit and read once, at the end of Main.
        /// </summary>
        private static bool spawnBinary = false;
        private static string spawnBinaryPath = string.Empty;
        private static string spawnBinaryArg = string.Empty;
        /// <summary>
        /// One name shared by ScheduleRelaunchOfIDP and DeleteScheduledRelaunchOfIDP, so scheduling
        /// replaces, and deletion removes, the same task.
        /// </summary>
        private const string kScheduledIDPRelaunchCmdName = "IDP Relaunch";
#endregion
    }
}
