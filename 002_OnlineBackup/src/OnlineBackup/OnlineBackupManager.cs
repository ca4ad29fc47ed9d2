/*
 * Runs online backup and restore through one shared manager object that wraps a backup-solution
 * implementation and an authentication object. Public calls first check authentication and
 * entitlement and load or build per-set file lists. They then queue the actual backup or restore
 * on a thread-pool worker, which reports progress through callbacks, records each set's outcome in
 * a status dictionary, publishes an overall status and schedules a one-time retry after retryable
 * failures. Caller threads and workers both read and write the cached set list, the in-progress
 * flags and the persisted settings. Entitlement results are cached for a day and retried on web
 * errors before falling back to the stored plan. The remaining members rebuild local set lists
 * from remote file-set preferences or from the server's file listing.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Threading;
using System.Linq;

using OAuthHelper;
using OnlineBackup;
using static OnlineBackup.Logger;
using OnlineBackup.Utilities;
using olbudataprotect;
using OnlineBackup.Biz_Logic;

namespace OnlineBackup
{
    /// <summary>
    /// One instance per process, reached through GetInstance. Most public operations go through
    /// m_backupImpl for transfers, through m_authImpl for tokens and through m_settings for state
    /// that must survive a restart.
    /// </summary>
    public class OnlineBackupManager
    {
        #region Private Implementation

        /// <summary>
        /// Supplies the OAuth endpoint URLs from the shared OAuth settings. Each getter reads its
        /// setting when called, so a value changed in the settings is seen on the next read.
        /// </summary>
        private class AppCenterOAuthUrls : Intuit.Platform.Client.OAuth.IOAuthUrls
        {
            public string AccessTokenUrl
            {
                get { return OAuthHelper.OAuthSettings.Settings.URL_ACCESS_TOKEN; }
            }

            public string AuthorizeRequestUrl
            {
                // The authorize URL is the only one built here: the app-center base setting with
                // the fixed /AuthMgr/Authorize path appended. If the base already ends with a
                // slash, the result contains two.
                get { return OAuthHelper.OAuthSettings.Settings.IPP_APPCENTER + "/AuthMgr/Authorize"; }
            }

            public string DynamicKeyRetrievalUrl
            {
                get { return OAuthHelper.OAuthSettings.Settings.URL_DYNAMIC_KEY; }
            }

            public string RequestTokenUrl
            {
                get { return OAuthHelper.OAuthSettings.Settings.URL_REQUEST_TOKEN; }
            }
        }

        /// <summary>
        /// Holds the single instance. GetInstance creates it on first use and returns the same
        /// object after that.
        /// </summary>
        private static OnlineBackupManager s_this = null;

        /// <summary>
        /// Optional sink for progress text during server and preference rebuilds. Every caller
        /// checks it for null first. GetListOfBackupSets catches and logs exceptions thrown by the
        /// sink. In RebuildLocalBackupSetList and RebuildFileSetFromQuickBase such exceptions end
        /// in those methods' catch blocks, and PopulateLocalBackupFileSetFromServer passes them on
        /// to its caller.
        /// </summary>
        public static updateserverrefreshprogress updateserverrefreshprogressdelegate;

        /// <summary>
        /// The solution object that performs transfers, listings, deletes and cancellation. It is
        /// created in the constructor and not replaced afterwards.
        /// </summary>
        private OnlineBackupSolution m_backupImpl;
        /// <summary>
        /// Cached set list shared by the single-set operations. It is reloaded only when the
        /// requested set name differs, and it is set to null after a whole set is deleted.
        /// PopulateLocalBackupFileSetFromServer, RebuildFileSetFromQuickBase and
        /// DeleteLocalBackupFileSet each declare a local with the same name, which hides this field
        /// inside those methods.
        /// </summary>
        private OLBUSetList m_setList;
        private OLBUHistory m_history;
        /// <summary>
        /// Set to true by PopulateLocalBackupFileSetFromServer and by RebuildFileSetFromQuickBase
        /// after they rebuild a set. This class only sets it and never clears it.
        /// </summary>
        private bool m_SetListRestored = false;
        /// <summary>
        /// Reset to empty when a backup worker starts, then set to the name of each set as it
        /// begins. A later reader therefore sees the last set the worker reached. The cap-exceeded
        /// log line includes it.
        /// </summary>
        private string m_SetListBeenBackedUp = "";

        /// <summary>
        /// Created by the solution through SetupAuthenticationObject at the end of the constructor.
        /// Every authentication check and token call goes through it.
        /// </summary>
        private AuthenticationManagerInterface m_authImpl;
        /// <summary>
        /// Persisted settings singleton. Almost every assignment to it is followed by
        /// WriteDataToDisk, so changes are stored immediately and not at shutdown.
        /// </summary>
        private OLBUPersistedSettings m_settings;
        
        /// <summary>
        /// Base folder for set lists built through WorkingDirectory. It also becomes the solution's
        /// working folder unless the debug folder property overrides that.
        /// </summary>
        private string m_workFolder = OnlineBackupConstants.WorkingPath;

        // true if a backup is currently in progress, false otherwise
        private bool m_backupInProgress = false;

        // true if a restore is currently in progress, false otherwise
        private bool m_restoreInProgress = false;

        /// <summary>
        /// Read only after a set finishes with result 0. True labels the set
        /// EventType_BackupSuccessful and false labels it EventType_BackupNoChange. The worker does
        /// not reset it between sets or runs.
        /// </summary>
        public bool uploadedDataReported = false; // Initialize as false, set as true when uploading starts

        /// <summary>
        /// Incremented by RescheduleBackupAfterException. Set back to 0 on cancellation, on the
        /// cap-exceeded error and on non-retryable failures. BackupAll clears the stored
        /// RescheduledBackup time only while this is 0, so a pending retry time survives until the
        /// chain ends.
        /// </summary>
        public int scheduledRetryCount = 0; // if backup fails, will reschedule - this sets max number of retries

        /// <summary>
        /// Prefix on backup failure log lines, so they can be found in the log.
        /// RESTORE_EXCEPTION_PREFIX plays the same role for restores.
        /// </summary>
        private static string BACKUP_EXCEPTION_PREFIX = "#BE#";
        /// <summary>
        /// Passed by reference to GetExpressionFromServer as the cache lifetime of the outage
        /// expression, here two hours.
        /// </summary>
        private static TimeSpan? OUTAGE_ETA_EXPRESSION_CACHED_TIME_SPAN = new TimeSpan(2, 0, 0);
        public const string OUTAGE_ETA_EXPRESSION = "OUTAGE_ETA_EXPRESSION";

        /// <summary>
        /// Limit on rescheduled retries for OnlineBackupException failures that the solution
        /// reports as retryable. It is also the denominator in the "Retry # n/3" text.
        /// </summary>
        private int scheduledMaxRetryCount = 3; // if backup fails, will reschedule upto this number of attempts

        private static string RESTORE_EXCEPTION_PREFIX = "#RE#";

        // Resume from sleep - flag used for resuming from sleep
        // set to true when StatusControl_StateChanged detects power 
        // source change to MS_PM_SYSTEM_RESUMING_AUTOMATIC, and
        // resets it to false if a backup is already running or 
        // once a backup has been restarted in backup worker thread
        private bool m_resumeFromSleep = false;

        // used to check for connectivity ignoring cache; when cache expires, refetch
        private static readonly TimeSpan ENTITLEMENT_EXPIRY_TIME_SPAN = new TimeSpan(24, 0, 0);

        // number of entitlement check attempts
        public const int IPP_ENTITLEMENT_MAX_RETRY = 2;
        /// <summary>
        /// Retry count used when the caller accepts a cached plan on error. One retry means two
        /// attempts; the default of 2 gives three. Each retry waits 15 seconds first.
        /// </summary>
        public const int IPP_ENTITLEMENT_MAX_RETRY_FOR_USE_CACHED = 1;

        // defer the check only for this many days before returning an error.
        public const int ENTITLEMENT_CHECK_DEFER_MAX_DAYS = 5;

        // defer the check only for this many attempts before returning an error.
        public const int ENTITLEMENT_CHECK_DEFER_MAX_ATTEMPTS = 50;

        public const string USE_NEW_ENTITLEMENT = "USE_NEW_ENTITLEMENT";
        private static TimeSpan? USE_NEW_ENTITLEMENT_CACHED_TIME_SPAN = new TimeSpan(1, 0, 0, 0);

        // mode to force SubscriptionInfo vs. use cache
        public enum EntitlementCheck
        {
            /// <summary>
            /// Always queries the billing service, whatever the cached value or its age.
            /// </summary>
            ForceRead,
            /// <summary>
            /// Uses the stored plan unless it is Unknown, is more than 24 hours old, or the
            /// IgnoreEntitlementCache debug property is set.
            /// </summary>
            UseCachedValue,
        }

        #endregion Private Implementation

        #region Singleton Implementation

        /// <summary>
        /// The constructor order matters. Persisted settings and history are loaded first, then the
        /// solution object gets its directories, and only then is it asked for the authentication
        /// object, so that object is built from a configured solution.
        /// </summary>
        private OnlineBackupManager()
        {
            m_settings = OLBUPersistedSettings.GetInstance();
            m_history = OLBUHistory.GetInstance();

            OnlineBackupSolution backup = null;

            // The concrete solution object. Its WorkingDirectory is always the default folder;
            // only its SolutionWorkingDirectory can come from the debug property.
            backup = new AlvovioBackupSolution();
            backup.WorkingDirectory = this.WorkingDirectory;

            // Becomes true only when the debug folder property was non-empty and the setter
            // accepted it without throwing.
            bool bNoDebugWSetup = false;

            string workdir = OLBUDebugProperties.GetOLBUProperty("AlvovioWorkingFolder");

            if (!String.IsNullOrEmpty(workdir))
            {
                // A failure of the setter for the debug folder is ignored on purpose. The flag
                // then stays false, and the default folder is applied below.
                try
                {
                    backup.SolutionWorkingDirectory = workdir;
                    bNoDebugWSetup = true;
                }
                catch (Exception) { }            
            }

            if (!bNoDebugWSetup)
            {
                backup.SolutionWorkingDirectory = this.WorkingDirectory;
            }

            m_backupImpl = backup;
            // Must come after m_backupImpl is assigned. FetchCredentialsCallbackProc and every
            // authentication check use the object returned here.
            m_authImpl = m_backupImpl.SetupAuthenticationObject();
        }

        /// <summary>
        /// Creates the manager on the first call and returns the same object afterwards. The first
        /// call therefore loads persisted settings and history and builds the solution object.
        /// </summary>
        public static OnlineBackupManager GetInstance()
        {
            if (s_this == null)
            {
                s_this = new OnlineBackupManager();
            }

            return s_this;
        }

        #endregion Singleton Implementation

        #region Public Interface Definition

        /// <summary>
        /// One stored revision of a file, as returned by ViewFileRevisions. GetRevisionInfo logs
        /// each field at trace level.
        /// </summary>
        public struct FileRevisionInfo
        {
            public UInt32 revNum;
            public DateTime backupTime;
            public DateTime fileModTime;
            public UInt64 sizeInBytes;
            public String metadata;
        }

        /// <summary>
        /// One file in a server backup listing. RestoreInternal joins filePath, a backslash and
        /// fileName into a full path. PopulateLocalBackupFileSetFromServer adds the backslash only
        /// when filePath lacks one.
        /// </summary>
        public struct BackupFileInfo
        {
            public string fileName;
            public DateTime backupTime;
            public DateTime fileModTime;
            public string filePath;
            public bool fileIsDeleted;
            public UInt64 fileID;
            public UInt64 sizeInBytes;
        }
        
        /// <summary>
        /// Supplied by the UI and passed to the authentication object through
        /// FetchCredentialsCallbackProc.
        /// </summary>
        public delegate String FetchCredentialsCallback(String requestToken, String oauthSecret);

        /// <summary>
        /// Byte progress per set. Backup and restore workers first call it with (0, 0, setName) as
        /// each set starts. DefaultProgressCallback replaces a null callback.
        /// </summary>
        public delegate void ProgressCallback(UInt64 bytesToTransfer, UInt64 bytesCompleted, String setName);
        /// <summary>
        /// Progress of the file scan. The backup worker first calls it with empty folder and file
        /// names and zero counts for each set.
        /// </summary>
        public delegate void ProgressScanCallback(string folder, string file, UInt64 byteCount, UInt64 deltaByteCount, String setName);

        /// <summary>
        /// Write-only. A null value is ignored, so the previously set callback stays in effect.
        /// </summary>
        public FetchCredentialsCallback FetchCredentialsCallbackProc
        {
            set
            {
                if (value != null)
                {
                    m_authImpl.SetFetchCredentialsCallback(value);                    
                }              
            }
        }

        public string WorkingDirectory
        {
            get
            {
                return m_workFolder;
            }
        }

        /// <summary>
        /// Can differ from WorkingDirectory when the debug folder property is set. The
        /// not-enough-disk-space history message names this folder.
        /// </summary>
        public string SolutionWorkingDirectory
        {
            get
            {
                return m_backupImpl.SolutionWorkingDirectory;
            }
        }

        public bool BackupInProgress
        {
            get
            {
                return m_backupInProgress;
            }
        }

        public bool RestoreInProgress
        {
            get
            {
                return m_restoreInProgress;
            }
        }

        /// <summary>
        /// Used for data protect setup wizard, lets setup wizard know, how many times backupall needs to be called
        /// </summary>
        public string SetListBeenBackedUp
        {
            // Reset and updated by BackupFileInternal as it moves through the sets, so callers see
            // the set being processed or the last one reached.
            get { return m_SetListBeenBackedUp; }
            set { m_SetListBeenBackedUp = value; }
        }

        /// <summary>
        /// Used for data protect setup wizard, lets setup wizard know, whether setlist has been restored
        /// </summary>
        public bool SetListRestored
        {
            // Also set to true inside PopulateLocalBackupFileSetFromServer and
            // RebuildFileSetFromQuickBase after a rebuild.
            get { return m_SetListRestored; }
            set { m_SetListRestored = value;}
        }

        public bool ResumeFromSleep
        {
            get { return m_resumeFromSleep;  }
            set { m_resumeFromSleep = value; }
        }

        /// <summary>
        /// Retrieves revision information for a particular file path, with a boolean to indicate whether or not
        /// file entries that have been marked deleted should also be included in the information.
        /// </summary>
        public FileRevisionInfo[] GetRevisionInfo(string filePath, string backupSetName, bool includeDeleted)
        {
            // Returns null when the action is not permitted, when the set does not exist on the
            // server, or after any logged exception. Errors are never thrown to the caller.
            FileRevisionInfo[] revInfo = null;

            using (FunctionalityWrapper ol = new FunctionalityWrapper())
            {

                // The check may prompt for IPP or solution authentication, because this is not a
                // scheduled backup, and it may contact the billing service.
                if (VerifyCanPerformOLBUAction(OnlineBackupAction.ViewRevisionHistory))
                {
                    ol.Result("Getting revision info for :" + filePath, OLBULogLevel.TRACE);
                    try
                    {
                        // Fills revInfo through the out parameter. If the call throws, revInfo
                        // keeps whatever it held, and that is null unless the call assigned it
                        // before throwing.
                        m_backupImpl.ViewFileRevisions(backupSetName, filePath, out revInfo, includeDeleted);
                    }
                    catch (OnlineBackupException e)
                    {
                        // if the backupset list has been deleted from the server
                        if (e.ErrorCode == 1010)
                        {
                            ol.Result("Backup set: " + backupSetName + " does not exist on the server.", OLBULogLevel.INFO);
                            // Error code 1010 is the only one treated as a normal outcome here:
                            // the set is reported as missing and null is returned. Other codes are
                            // logged with the code in hex.
                            revInfo = null;
                        }
                        else
                        {
                            // The code is padded to eight hex digits: an ErrorCode of 1001 prints
                            // as "0x000003E9".
                            Logger.WriteToLog("Online Backup Exception :" + e.Message + " Error code: " + "0x" + e.ErrorCode.ToString("X").PadLeft(8, '0') +
                                          " Source: " + e.ExceptionSource, e);
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.WriteToLog("Exception in Online Backup Manager GetRevisionInfo():", e);
                    }

                    // Either branch only logs. The caller tells "no revisions" from "error" only
                    // by whatever it logged, because both return null.
                    if (revInfo == null)
                    {
                        ol.Result("No revision info found for :" + filePath, OLBULogLevel.TRACE);
                    }
                    else
                    {
                        ol.Result("Revision info successfully fetched for : " + filePath);
                        ol.Result("File Revision List for :" + filePath, OLBULogLevel.TRACE);
                        ol.Result("", OLBULogLevel.TRACE);

                        int i = 0;
                        foreach (FileRevisionInfo revInfo1 in revInfo)
                        {
                            ol.Result("Revision Number:" + revInfo1.revNum, OLBULogLevel.TRACE);
                            ol.Result("Backup Time:" + revInfo1.backupTime, OLBULogLevel.TRACE);
                            ol.Result("Last Modified Time:" + revInfo1.fileModTime, OLBULogLevel.TRACE);
                            ol.Result("Revision Size:" + revInfo1.sizeInBytes, OLBULogLevel.TRACE);
                            ol.Result("", OLBULogLevel.TRACE);
                            i++;
                        }
                    }
                }
            }
            // Returned after the using block ends, so the wrapper's disposal has already run.
            return revInfo;
        }

        public void BackupFile(String backupSetName, bool useShadowCopy, ProgressCallback progCallBack, ProgressScanCallback progScanCallBack)
        {
            // Checks permission before touching the set list, then queues the work and returns at
            // once. The outcome arrives later through OLBUStatus, not through this call.
            if (VerifyCanPerformOLBUAction(OnlineBackupAction.Backup))
            {
                using (FunctionalityWrapper ol = new FunctionalityWrapper())
                {
                    ol.Result("Beginning backup for fileset :" + backupSetName, OLBULogLevel.TRACE);

                    // Reuse rule shared by the single-set methods: reload only when a different
                    // set name is requested. Otherwise the in-memory list, including unsaved
                    // changes, is backed up as is.
                    if (m_setList != null)
                    {
                        if (m_setList.BackupSetName != backupSetName)
                        {
                            m_setList.LoadBackupSetList(backupSetName);
                        }
                    }
                    else
                    {
                        m_setList = new OLBUSetList(WorkingDirectory);
                        m_setList.LoadBackupSetList(backupSetName);
                    }

                    // Called on each backup run before queueing, here for the single set and in
                    // BackupAll for every loaded set.
                    m_setList.AddAdditionalFiles();

                    BackupState state = new BackupState();
                    state.setLists = new OLBUSetList[1];
                    state.setLists[0] = m_setList;
                    state.useShadowCopy = useShadowCopy;
                    state.progCallBack = progCallBack;
                    state.progScanCallBack = progScanCallBack;

                    // The worker receives the shared m_setList object itself. BackupAll passes
                    // lists built with new OLBUSetList(tempList) instead. Exceptions in the worker
                    // never reach this caller.
                    ThreadPool.QueueUserWorkItem(BackupFileInternal, state);
                }
            }
        }

        /// <summary>
        /// BackupState is a struct and is boxed when passed to the thread pool. The worker unboxes
        /// a copy, so assignments to it there, such as forcing useShadowCopy, do not affect the
        /// caller's value.
        /// </summary>
        private struct BackupState
        {
            public bool useShadowCopy;
            public OLBUSetList[] setLists;
            public ProgressCallback progCallBack;
            public ProgressScanCallback progScanCallBack;
        }

        /// <summary>
        /// Thread-pool body of every backup. It guards against overlap with m_backupInProgress,
        /// prevents sleep, lowers priority, then backs up each selected set in order while filling
        /// a per-set outcome dictionary. Exceptions that leave the set loop are sorted into cancel,
        /// cap-exceeded, reschedule or failure. The finally block clears the flag, and after a
        /// normal end the flags below choose the overall status.
        /// </summary>
        private void BackupFileInternal(Object stateInfo)
        {
            using (FunctionalityWrapper ol = new FunctionalityWrapper())
            {
                ol.Result("Entering BackupThread", OLBULogLevel.TRACE);
                // RAMPPATCH02 - this flag is used to determine
                // whether or not some backups were successful,
                // and to be used to overrride result of backup operation
                bool bsomesuccessful = false;
                // Set to true whenever a set ends with errors or fails: a nonzero result, one of
                // the three tolerated exception codes, or succeeded-with-errors. It is not a
                // success indicator.
                bool bsuccess = false;
                // Set when the solution reports that a clean run still had failed files. It forces
                // a partial-success summary and selects partial results in the exception path.
                bool succeededWithErrors = false;
                // Set only while scanning one set's failed files for a listed .qbw file, and
                // cleared again as soon as the QBW status has been published.
                bool bqbwfailure = false; // flag to indicate a QBW file failed to backup
                // Cleared before the guard check. A rejected second request therefore also blanks
                // the value that the running backup set.
                SetListBeenBackedUp = "";

                // Keyed by set name. Add throws on a duplicate key, so two set lists with the same
                // name stop the run through the outer catch as a generic failure.
                Dictionary<string, OLBUStatusInfo> statusList = new Dictionary<string, OLBUStatusInfo>();

                // don't start backup if backup is already in progress
                // this should never happen, but just to be sure
                if (m_backupInProgress)
                {
                    ol.Result("Backup request made while backup already in progress.");
                    return;
                }

                // Set only after the guard. Every return below this point is inside the try, so
                // the finally block clears the flag on every path.
                m_backupInProgress = true;
                // Clears any cancel request left over from an earlier operation, so it does not
                // stop this backup in the first set.
                ResetOperationCancelledState();

                // The sleep preventer stays active until the end of this using block, which covers
                // the final status publishing as well.
                using(SleepPreventer sp = new SleepPreventer())
                {
					sp.PreventSleep();
                    // lower thread priority so that in case there is SysTray UI this thread does not
                    // cause a "hung" system.
                    // Note that the priority should go back to normal by the end in the
                    // after completion testing of m_backupInProgress

                    bool changedThreadPriority = false;

                    // Lowering priority is on unless the LowPriorityRunBackup debug property turns
                    // it off. changedThreadPriority records whether the change succeeded, so the
                    // finally block restores Normal only in that case.
                    if (OLBUDebugProperties.GetOLBUDebugPropertyBool("LowPriorityRunBackup", true))
                    {
                        try
                        {
                            Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
                            changedThreadPriority = true;
                        }
                        catch (Exception e) { Logger.WriteToLog("Unable to adjust thread priority", e); }
                    }

                    // trackable event
                    OnlineBackup.Utilities.OmnitureTracking.trackEvent(
                        OnlineBackup.Utilities.OmnitureTracking.EventToTrack.Backup,
                        OnlineBackup.Utilities.OmnitureTracking.EventToTrackOperation.Begin,
                        OnlineBackup.Utilities.OmnitureTracking.EventToTrackResult.Success);
                    // Reset so that a trackable exception from an earlier operation is not counted
                    // against this run.
                    OnlineBackup.Utilities.OmnitureTracking.getInstance().TrackableExceptionFound = false;

                    String setName = "";
                    try
                    {
                        // The state is unboxed inside the try, so a wrong state type is caught
                        // below as a generic backup failure.
                        BackupState state = (BackupState)stateInfo;
                        // The caller's shadow-copy choice is overridden for every set.
                        state.useShadowCopy = true; // hardcode this to always try for shadow copy

                        // set the OLBU's status
                        OLBUStatus.GetInstance().SetStatus(new OLBUStatusValue(OLBUStatusCode.BackupInProgress, String.Empty));

                        // Null callbacks become the empty defaults, so the loop can call progCall
                        // and progScan without null checks.
                        ProgressCallback progCall = (state.progCallBack == null) ? DefaultProgressCallback : state.progCallBack;
                        ProgressScanCallback progScan = (state.progScanCallBack == null) ? DefaultProgressScanCallback : state.progScanCallBack;

                        // With a null array the loop is skipped, all flags stay false, and the
                        // summary below publishes "Backup failed."
                        if (state.setLists != null)
                        {
                            //Initialize status information for log
                            foreach (OLBUSetList setlist in state.setLists)
                            {
                                OLBUStatusInfo statinfo;

                                // Every set starts as BackupNotStarted. Sets never reached because
                                // of a cancel or rethrow keep that entry in the published
                                // dictionary.
                                statinfo.setListStatus = OLBUHistory.OLBUHistoryEventType.EventType_BackupNotStarted;
                                statinfo.failedFiles = null;
                                statinfo.detailInfo = String.Empty;
                                // The key comes from each list's BackupSetName. A null entry in
                                // setLists would throw here before the loop's own null check is
                                // reached.
                                statusList.Add(setlist.BackupSetName, statinfo);
                            }

                            #region Backup
                            TimeSpan outageTS = GetOutageTimeSpan();

                            // Index-based so the sleep-resume path can step i back and run the
                            // same set again.
                            for (int i = 0; i < state.setLists.Length; i++)
                            {
                                OLBUSetList setList = state.setLists[i];
                                // BackupAll sizes its array to every root set, so trailing null
                                // slots are normal; unselected sets are skipped as well.
                                if (setList != null && setList.BackupSetSelected)
                                {
                                    setName = setList.BackupSetName;
                                    try
                                    {
                                        // Cleared before each set, so only a wake from sleep
                                        // during this set's transfer can make its failure
                                        // retryable. After a retry the flag is false again, which
                                        // allows at most one sleep retry per wake.
                                        ResumeFromSleep = false;
                                        // Records the set being worked on for the setup wizard and
                                        // for the cap-exceeded log.
                                        SetListBeenBackedUp = setName;

                                        // check for cancel in loop
                                        if (m_backupImpl.IsCanceledByUser())
                                        {
                                            // Cancellation is checked only between sets. A cancel
                                            // during a transfer surfaces as an exception from
                                            // BackupFile and is handled by the cancel codes in the
                                            // outer catch.
                                            m_backupImpl.CancelBackupOrRestore(false);

                                            OLBUStatusValue backupCancel = new OLBUStatusValue(OLBUStatusCode.BackupCancelled,
                                                DateTime.Now.ToString() + " Backup cancelled by user while backing up " + setName);
                                            backupCancel.StatusInfo = statusList;

                                            OLBUStatus.GetInstance().SetStatus(backupCancel);

                                            Logger.WriteToLog("User canceled backup.");
                                            OnlineBackup.Utilities.OmnitureTracking.trackEvent(
                                                OnlineBackup.Utilities.OmnitureTracking.EventToTrack.Backup,
                                                OnlineBackup.Utilities.OmnitureTracking.EventToTrackOperation.End,
                                                OnlineBackup.Utilities.OmnitureTracking.EventToTrackResult.Cancel
                                                );
                                            // Returning inside the try still runs the finally
                                            // block, but skips the summary and final tracking
                                            // below. The cancel status published here is the last
                                            // word.
                                            return;
                                        }

                                        ol.Result("File set " + setName + " Backup Beginning.");

                                        //RAMPPATCH33 - remove setting the progress value to 0 (and showing the progress bar)
                                        progCall(0, 0, setName);
                                        // Resets the UI progress for the new set before any bytes
                                        // move.
                                        progScan(String.Empty, String.Empty, 0, 0, setName);

                                        // Debug hook: throws when the ForcedBackupException
                                        // property names this set, so the exception paths can be
                                        // exercised.
                                        OLBUDebugProperties.ThrowExceptionIfForced("ForcedBackupException", setName);
                                        
                                        // Result 0 means the set completed. Any other value is
                                        // recorded only through bsuccess, and the dictionary entry
                                        // stays BackupNotStarted.
                                        UInt32 result = m_backupImpl.BackupFile(setList, state.useShadowCopy, progCall, progScan, true);

                                        // A zero result can still carry failed files, which
                                        // SucceededWithErrors reports below.
                                        if (result == 0)  // no errors
                                        {
                                            bsomesuccessful = true;
                                            // Updated and saved after every clean set, so the
                                            // summary messages show the time of the last set that
                                            // succeeded.
                                            m_settings.LastBackupTime = DateTime.Now;
                                            m_settings.WriteDataToDisk();

                                            OLBUStatusInfo currentStatus;
                                            currentStatus.failedFiles = null;
                                            currentStatus.detailInfo = String.Empty;
                                            // No change detected and a real upload both count as
                                            // success for bsomesuccessful; only the history label
                                            // differs.
                                            if (uploadedDataReported)
                                            {
                                                currentStatus.setListStatus = OLBUHistory.OLBUHistoryEventType.EventType_BackupSuccessful;
                                                ol.Result("File set " + setName + " Backed up Successfully.");
                                            }
                                            else
                                            {
                                                currentStatus.setListStatus = OLBUHistory.OLBUHistoryEventType.EventType_BackupNoChange;
                                                ol.Result("File set " + setName + " No file changes.");
                                            }

                                            // Passed by reference: the solution may fill
                                            // currentStatus.failedFiles and detail text for this
                                            // set.
                                            if (m_backupImpl.SucceededWithErrors(ref currentStatus))
                                            {
                                                // determine if we have a QBW failure within a FenriVex set
                                                if (setName.Equals("FenriVex Data"))
                                                {
                                                    // Runs only for the reserved data set matched by its
                                                    // literal name. The flag is cleared before scanning
                                                    // so that one set's result does not carry into the
                                                    // next.
                                                    bqbwfailure = false;

                                                    // Sized to the whole file list, but only the first
                                                    // numQBW slots are filled, each with the lower-cased
                                                    // file name of a listed .qbw file.
                                                    string[] tmpArray = new string[setList.BackupFileList.Count()];  // RAMP2.1 UPDATE to remove hard-coded iterator
                                                    int numQBW = 0;
                                                    foreach (string filename in setList.BackupFileList)
                                                    {
                                                        if (Path.GetExtension(filename).ToLower().Equals(".qbw"))
                                                        {
                                                            tmpArray[numQBW++] = Path.GetFileName(filename).ToLower();
                                                        }
                                                    }

                                                    // Only file names are compared, in lower case, not
                                                    // full paths. A failed "c:\a\Books.QBW" therefore
                                                    // matches a listed "d:\b\books.qbw". The scan stops
                                                    // at the first match.
                                                    foreach (FailedFileInfo failedFile in currentStatus.failedFiles)
                                                    {
                                                        if (Path.GetExtension(failedFile.fileName).ToLower().Equals(".qbw"))
                                                        {
                                                            for (int j = 0; j < numQBW; j++)
                                                            {
                                                                if (tmpArray[j].Equals(Path.GetFileName(failedFile.fileName).ToLower()))
                                                                {
                                                                    bqbwfailure = true;
                                                                    break;
                                                                }
                                                            }

                                                            if (bqbwfailure)
                                                                break;
                                                        }
                                                    }
                                                }

                                                // A matching failure publishes BackupQBWFailed
                                                // immediately and relabels the set, instead of
                                                // waiting for the end-of-run summary.
                                                if (bqbwfailure)
                                                {
                                                    OLBUStatusValue backupStatusQBW = new OLBUStatusValue(OLBUStatusCode.BackupQBWFailed, 
                                                        m_settings.LastBackupTime.ToString() + " Backup failed at least one QBW file in the " + setName);
                                                    backupStatusQBW.StatusInfo = statusList;

                                                    OLBUStatus.GetInstance().SetStatus(backupStatusQBW);
                                                    currentStatus.setListStatus = OLBUHistory.OLBUHistoryEventType.EventType_BackupQBWFailed;
                                                    // Cleared right after publishing, so the summary
                                                    // after the loop treats this set like any other
                                                    // succeeded-with-errors set.
                                                    bqbwfailure = false;

                                                    OnlineBackup.Utilities.OmnitureTracking.trackEvent(
                                                        OnlineBackup.Utilities.OmnitureTracking.EventToTrack.BackupSet,
                                                        OnlineBackup.Utilities.OmnitureTracking.EventToTrackOperation.End,
                                                        OnlineBackup.Utilities.OmnitureTracking.EventToTrackResult.FailQBW
                                                        );                                                    
                                                }
                                                else
                                                {
                                                    currentStatus.setListStatus = OLBUHistory.OLBUHistoryEventType.EventType_BackupSuccededWithErrors;
                                                }

                                                Logger.WriteToLog("Backup succeeded with errors: ");

                                                foreach (FailedFileInfo failedFile in currentStatus.failedFiles)
                                                {
                                                    Logger.WriteToLog(failedFile.fileName + " could not be backed up: " + failedFile.errorStr);
                                                }

                                                // Makes the summary report partial success even when
                                                // every set returned 0.
                                                succeededWithErrors = true; // need this so we can check later to override result of backup operation.

                                                // Also marks the run as having errors, which the
                                                // tracking result at the end uses.
                                                bsuccess = true;
                                            }

                                            // Remove followed by Add replaces the NotStarted
                                            // entry. Remove does nothing if the key is absent, so
                                            // Add cannot collide here.
                                            statusList.Remove(setName);
                                            statusList.Add(setName, currentStatus);

                                            //we process succeeded and succeeded with errors seperately
                                            {
                                                //Online Backup doesn't reload from disk, so we need to remove failed files and write to disk   
                                                try
                                                {
                                                    bool bHasRedundant = false;
                                                    // Same literal set name as above: in that set .qbw
                                                    // entries are kept in the local list after the run.
                                                    bool bQBBackup = setName.Equals("FenriVex Data");                                                    
                                                    // All entries are taken from the list before any
                                                    // removal starts.
                                                    string [] tmpFilelist = setList.BackupFileList;

                                                    // After a set backs up with no errors, every listed
                                                    // file is dropped from the local list, except .qbw
                                                    // files in the FenriVex set. The list is written
                                                    // back only if something was dropped.
                                                    foreach (String successfulFile in tmpFilelist)
                                                    {
                                                        // The extension test ignores case. For any other set
                                                        // every entry is removed, so the set's local list is
                                                        // emptied after a clean run.
                                                        if ((!bQBBackup) || (!String.Equals(Path.GetExtension(successfulFile), ".qbw", StringComparison.CurrentCultureIgnoreCase)))
                                                        {
                                                            // false skips the support-file check when removing.
                                                            setList.RemoveFileOrFolderFromBackupList(successfulFile, false);//checkforSupportFile
                                                            bHasRedundant = true;
                                                        }                                                                                                           
                                                    }
                                                    
                                                    // The list is written only when at least one entry
                                                    // was removed, which avoids a disk write for a
                                                    // reserved set that holds only .qbw files.
                                                    if (bHasRedundant)
                                                    {
                                                        setList.WriteBackupSetToDisk();                                                        
                                                    }
                                                }
                                                catch (Exception e)
                                                {
                                                    // A failure to update the local list is logged and
                                                    // does not change the set's recorded outcome.
                                                    Logger.WriteToLog("Error updating set list: {0}", setName, e);
                                                }
                                            }
                                                                                       
                                        }
                                        else // result was != 0, success was not achieved
                                        {
                                            // No exception here: the set is counted only in
                                            // bsuccess, tracked as a failure with its numeric
                                            // result, and the loop goes on.
                                            bsuccess = true;
                                            OnlineBackup.Utilities.OmnitureTracking.trackEvent(
                                                OnlineBackup.Utilities.OmnitureTracking.EventToTrack.BackupSet,
                                                OnlineBackup.Utilities.OmnitureTracking.EventToTrackOperation.End,
                                                OnlineBackup.Utilities.OmnitureTracking.EventToTrackResult.Fail + ":" + result.ToString()
                                                );
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        // Three codes are tolerated per set and the loop moves on.
                                        // Any other OnlineBackupException goes on to the sleep
                                        // check and then is rethrown.
                                        if (e is OnlineBackupException)
                                        {
                                            if ((e as OnlineBackupException).ErrorCode == 536873199 ||
                                                (e as OnlineBackupException).ErrorCode == 2 ||
                                                (e as OnlineBackupException).ErrorCode == 32)
                                            {
                                                // Continue to next folder
                                                OLBUStatusInfo currentStatus;
                                                // Only the detail text differs between the three
                                                // codes; each is recorded as EventType_BackupFailed.
                                                currentStatus.failedFiles = null;
                                                currentStatus.setListStatus = OLBUHistory.OLBUHistoryEventType.EventType_BackupFailed;

                                                // The {0} placeholder is passed to the logger
                                                // together with setName.
                                                string msg = "BackupSet:{0}";

                                                // Code 2 takes the FileNotFoundHistory text and code
                                                // 32 the FileIsOpenHistory text; both add the
                                                // machine count to the log text. The remaining
                                                // tolerated code takes the not-enough-disk-space
                                                // text with the solution folder filled in.
                                                if ((e as OnlineBackupException).ErrorCode == 2)
                                                {
                                                    // file not found
                                                    currentStatus.detailInfo = olbu.OlbuMainWindow.GetInstance().GetStringResource("FileNotFoundHistory");
                                                    msg = String.Format("{0} MC:{1} ", msg, olbu.OlbuMainWindow.totalMachines);
                                                }
                                                else if ((e as OnlineBackupException).ErrorCode == 32)
                                                {
                                                    // file is open
                                                    currentStatus.detailInfo = olbu.OlbuMainWindow.GetInstance().GetStringResource("FileIsOpenHistory");
                                                    msg = String.Format("{0} MC:{1} ", msg, olbu.OlbuMainWindow.totalMachines);
                                                }
                                                else  
                                                {
                                                    // not enough disk space
                                                    currentStatus.detailInfo = String.Format(olbu.OlbuMainWindow.GetInstance().GetStringResource("NotEnoughDiskSpaceHistory"), SolutionWorkingDirectory);
                                                }

                                                // Logged with the backup prefix even though the run
                                                // continues, so these sets show up in the same log
                                                // search as fatal failures.
                                                Logger.WriteToLog(BACKUP_EXCEPTION_PREFIX + msg, setName, e);
                                                bsuccess = true;
                                                statusList.Remove(setName);
                                                statusList.Add(setName, currentStatus);                                                
                                                // Skips the sleep-retry check and the rethrow, so
                                                // later sets still run.
                                                continue;
                                            }
                                        }

                                        // if backup has been resumed from sleep, we need to check the exception thrown
                                        // if the server has been restarted, a web exception or a SOAP exception may be
                                        // thrown - if it is, we need to retry the backup from the beginning
                                        if (ResumeFromSleep)
                                        {
                                            // Set only when the machine woke during this set and
                                            // the failure looks like a dropped connection.
                                            bool retry = false;

                                            if (e is OnlineBackupException)
                                            {
                                                OnlineBackupException ole = e as OnlineBackupException;
                                                // Among OnlineBackupException codes only 1013 and
                                                // ONLINE_BACKUP_CONNECTION_REJECTED count as
                                                // resumable.
                                                if (ole != null && (ole.ErrorCode == 1013 ||
                                                    ole.ErrorCode == (UInt32)OnlineBackupError.ONLINE_BACKUP_CONNECTION_REJECTED)) { retry = true; }
                                            }
                                            else if (e is System.Web.Services.Protocols.SoapException || e is System.Net.WebException)
                                            {
                                                if (e.Message != null)
                                                {
                                                    // SOAP and web exceptions are matched on message
                                                    // text: a WebException whose message contains "timed
                                                    // out" is retried, one that only says "refused" is
                                                    // not.
                                                    if (e.Message.Contains("connection was closed") || e.Message.Contains("timed out"))
                                                    {
                                                        retry = true;
                                                    }
                                                }
                                            }

                                            // in this case, need to redo the backup of the individual set,
                                            // just decrement the loop counter and continue
                                            if (retry)
                                            {
                                                // i-- with continue repeats the same index. Because
                                                // ResumeFromSleep is cleared again at the top of the
                                                // retry, a second failure of that set is rethrown
                                                // unless another wake is detected.
                                                i--;
                                                OnlineBackup.Utilities.OmnitureTracking.trackEvent(
                                                    OnlineBackup.Utilities.OmnitureTracking.EventToTrack.BackupRetryDueToSleep,
                                                    OnlineBackup.Utilities.OmnitureTracking.EventToTrackOperation.Begin,
                                                    OnlineBackup.Utilities.OmnitureTracking.EventToTrackResult.Success
                                                );
                                                continue; // skip the catch code at the bottom of the loop
                                            }
                                        }

                                        Logger.WriteToLog("Rethrowing exception", e);
                                        // Rethrowing ends the whole loop: later sets are not
                                        // attempted and the outer catch decides the run's status.
                                        throw;  // rethrow exception for upper level catches to handle
                                    }
                                }
                            }
                            #endregion
                        }                        
                    }
                    catch (Exception ex)
                    {
                        // Sorts the failure into one of four outcomes. Each outcome fills result,
                        // resultString and statusVal, and each one except reschedule also clears
                        // the retry chain in settings.
                        String result;
                        // Default text; every branch below replaces it before it is used.
                        string resultString = " An error occurred while backing up " + setName + "please try again later.";
                        OLBUStatusValue statusVal = null;
                        bool exceptionTrackable = false;

                        // Three codes are treated as user cancellation, one as the storage cap
                        // being exceeded, and the rest are rescheduled or failed depending on
                        // retryability and the retry count.
                        if (ex is OnlineBackupException)
                        {
                            OnlineBackupException ole = (OnlineBackupException)ex;
                            if (ole.ErrorCode == 1009 || ole.ErrorCode == 536870914 || ole.ErrorCode == 536873141)
                            {
                                // Cancellation also ends any retry chain, so a cancelled run is
                                // not retried automatically.
                                scheduledRetryCount = 0;    // if canceled reset the retry counter
                                m_settings.RescheduledBackup = DateTime.MinValue; // reset rescheduled backup
                                m_settings.WriteDataToDisk();

                                result = olbu.OlbuMainWindow.GetInstance().GetStringResource("BackupCancelledResult");
                                resultString = olbu.OlbuMainWindow.GetInstance().GetStringResource("BackupCancelledHistory") + setName;

                                statusVal = new OLBUStatusValue(OLBUStatusCode.BackupCancelled, resultString);

                                OnlineBackup.Utilities.OmnitureTracking.trackEvent(
                                    OnlineBackup.Utilities.OmnitureTracking.EventToTrack.Backup,
                                    OnlineBackup.Utilities.OmnitureTracking.EventToTrackOperation.End,
                                    OnlineBackup.Utilities.OmnitureTracking.EventToTrackResult.Cancel);
                            }
                            else if (ole.ErrorCode == 536873173)
                            {
                                // Cap-exceeded is not rescheduled: the retry count and the stored
                                // retry time are cleared.
                                scheduledRetryCount = 0;    // no need to retry if an error that can't be resolved quickly occurs
                                m_settings.RescheduledBackup = DateTime.MinValue;
                                m_settings.WriteDataToDisk();

                                result = olbu.OlbuMainWindow.GetInstance().GetStringResource("CapExceededResult");  
                                // More than one machine selects the multi-machine history text;
                                // both texts take the set name.
                                if (olbu.OlbuMainWindow.totalMachines > 1)
                                {
                                    resultString = String.Format(olbu.OlbuMainWindow.GetInstance().GetStringResource("CapExceededHistoryMultiMachine"), setName);
                                }
                                else
                                {
                                    resultString = String.Format(olbu.OlbuMainWindow.GetInstance().GetStringResource("CapExceededHistory"), setName);
                                }

                                statusVal = new OLBUStatusValue(OLBUStatusCode.BackupFailure, resultString, olbu.OlbuMainWindow.GetInstance().GetStringResource("CapExceededDisplay"));

                                OnlineBackup.Utilities.OmnitureTracking.trackEvent(
                                    OnlineBackup.Utilities.OmnitureTracking.EventToTrack.Backup,
                                    OnlineBackup.Utilities.OmnitureTracking.EventToTrackOperation.End,
                                    OnlineBackup.Utilities.OmnitureTracking.EventToTrackResult.Exception);

                                // Logs the machine count and the set that was being backed up,
                                // using the backup prefix.
                                Logger.WriteToLog(BACKUP_EXCEPTION_PREFIX + "_MC_" + Convert.ToString(olbu.OlbuMainWindow.totalMachines) + "|FS: " + SetListBeenBackedUp, ex);
                            }
                            else if (scheduledRetryCount < scheduledMaxRetryCount && 
                                     m_backupImpl.IsErrorRetryable(ole.ErrorCode, RetryTime.LongDelay))                   //RAMPPATCH40
                            {
                                // any custom retryable errors that we need to allow beyond the setting in the GCS will go here
                                // if the error is retryable, need to reschedule the backup
                                RescheduleBackupAfterException(out result, out resultString, ref scheduledRetryCount, out statusVal, succeededWithErrors, bsomesuccessful, ex, setName);                              
                            }
                            else
                            {
                                // OnlineBackupException that is not retryable, or retryable after
                                // the count has reached scheduledMaxRetryCount (3), fails outright
                                // and resets the chain.
                                scheduledRetryCount = 0;    // clear out retry count, exceptions already trapped by now
                                m_settings.RescheduledBackup = DateTime.MinValue; // reset rescheduled backup
                                m_settings.WriteDataToDisk();

                                // trackable event
                                exceptionTrackable = true;

                                result = "OB Exception  Source:" + ole.ExceptionSource;
                                resultString = "Backup failed while backing up " + setName;

                                // Out-of-memory from the solution adds an extra history line to
                                // the user-facing text.
                                if (ole.ErrorCode == (uint)OnlineBackupError.ONLINE_BACKUP_BACKUP_OUTOFMEMORY)
                                {
                                    resultString = resultString + ". \r\n" + olbu.OlbuMainWindow.GetInstance().GetStringResource("OutOfMemoryHistory");
                                }

                                // Any earlier clean or partly clean set downgrades the run from
                                // failure to success with errors.
                                if (succeededWithErrors || bsomesuccessful)
                                {
                                    statusVal = new OLBUStatusValue(OLBUStatusCode.BackupSuccessWithErrors, resultString);
                                }
                                else
                                {
                                    statusVal = new OLBUStatusValue(OLBUStatusCode.BackupFailure, resultString);
                                }
                            }
                        }
                        else if (ex is System.Net.WebException && ex.Message != null &&
                            (ex.Message.Contains("timed out") || ex.Message.Contains("connection was closed")
                                    || ex.Message.Contains("Unable to connect")
                                    || ex.Message.Contains("request was aborted")
                                    || ex.Message.Contains("remote name could not be resolved")
                                    ) ||
                                    ex is System.Web.Services.Protocols.SoapException && ex.Message != null &&
                                    (ex.Message.Contains("Timeout expired") || ex.Message.Contains("connection was closed")
                                    || ex.Message.Contains("unable to process request")))
                        {
                            // Web or SOAP errors whose message matches one of the listed phrases
                            // are rescheduled. This path does not check scheduledRetryCount
                            // against the maximum.
                            RescheduleBackupAfterException(out result, out resultString, ref scheduledRetryCount, out statusVal, succeededWithErrors, bsomesuccessful, ex, setName);
                        }
                        else
                        {
                            // trackable event
                            exceptionTrackable = true;

                            // Any other exception type fails the run and clears the retry chain,
                            // like the non-retryable branch above.
                            scheduledRetryCount = 0;    // clear out retry count, exceptions already trapped by now
                            m_settings.RescheduledBackup = DateTime.MinValue; // reset rescheduled backup
                            m_settings.WriteDataToDisk();

                            result = "Generic Exception";
                            resultString = "Backup failed while backing up " + setName;

                            // Only a managed OutOfMemoryException adds the extra history line
                            // here.
                            if (ex is OutOfMemoryException) // allows for better error reporting for an uncommon error
                            {
                                resultString = resultString + ". \r\n" + olbu.OlbuMainWindow.GetInstance().GetStringResource("OutOfMemoryHistory");
                            }

                            if (succeededWithErrors || bsomesuccessful)
                            {
                                statusVal = new OLBUStatusValue(OLBUStatusCode.BackupSuccessWithErrors, resultString);
                            }
                            else
                            {
                                statusVal = new OLBUStatusValue(OLBUStatusCode.BackupFailure, resultString);
                            }
                        }

                        // Generic and non-retryable failures are logged with the backup prefix and
                        // tracked as partial or exception. Cancel, cap-exceeded and reschedule
                        // only write result through the wrapper, apart from their own logging.
                        if (exceptionTrackable)
                        {
                            // trackable event
                            OnlineBackup.Utilities.OmnitureTracking.EventToTrackResult trackResult = OnlineBackup.Utilities.OmnitureTracking.EventToTrackResult.Exception;

                            if (succeededWithErrors || bsomesuccessful)
                            {
                                trackResult = OnlineBackup.Utilities.OmnitureTracking.EventToTrackResult.Partial;
                            }

                            Logger.WriteToLog(BACKUP_EXCEPTION_PREFIX + result, ex);
                            OnlineBackup.Utilities.OmnitureTracking.trackEvent(
                                OnlineBackup.Utilities.OmnitureTracking.EventToTrack.Backup, 
                                OnlineBackup.Utilities.OmnitureTracking.EventToTrackOperation.End,
                                trackResult);
                        }
                        else
                        {
                            ol.Result(result);
                        }

                        // statusVal is assigned on every branch, including by
                        // RescheduleBackupAfterException's out parameter, so it is not null here.
                        // The dictionary shows each set's outcome up to the failure.
                        statusVal.StatusInfo = statusList;

                        // set the OLBU's status
                        OLBUStatus.GetInstance().SetStatus(statusVal);
                        // Returns inside the catch, so the summary after the finally block is
                        // skipped for every exception path.
                        return;
                    }
                    finally
                    {
                        // no longer backing up
                        m_backupInProgress = false;

                        // change thread priority back to normal
                        // don't want this parallel process causing issues at the end
                        try
                        {
                            // Restores Normal only when priority was lowered, and only after the
                            // in-progress flag is cleared.
                            if (changedThreadPriority)
                            {
                                Thread.CurrentThread.Priority = ThreadPriority.Normal;
                            }
                        }
                        catch (Exception e) { Logger.WriteToLog("Unable to readjust thread priority", e); }
                    }

                    // set the OLBU's status
                    // RAMPPATCH02 - need to know if we had some succeed, otherwise final result is still partial success
                    // even if they all failed and bsuccess == false - so we need to know if anything succeeded 
                    // there is no way to distinguish it, other than bsomesuccessful
                    if (succeededWithErrors || (bsomesuccessful && bsuccess))
                    {
                        // With bqbwfailure false, which is how the loop leaves it, a run with
                        // errors publishes BackupSuccessWithErrors and records a partial success.
                        // Example: set A returns 0 and set B returns 5, so bsomesuccessful and
                        // bsuccess are both true, giving partial.
                        if (!bqbwfailure)
                        {
                            OLBUStatusValue backupStatusPartial = new OLBUStatusValue(OLBUStatusCode.BackupSuccessWithErrors,
                                m_settings.LastBackupTime.ToString() + " Backup partially completed.");
                            backupStatusPartial.StatusInfo = statusList;
                            OLBUStatus.GetInstance().SetStatus(backupStatusPartial);
                            OnlineBackup.Utilities.BackupTrackingUtils.RecordBackupPartialSuccess();                            
                        }
                        else
                        {
                            OLBUStatusValue backupStatusFailure = new OLBUStatusValue(OLBUStatusCode.BackupFailure, DateTime.Now.ToString() + " Backup failed.");
                            backupStatusFailure.StatusInfo = statusList;
                            OLBUStatus.GetInstance().SetStatus(backupStatusFailure);
                        }
                    }
                    else if (!bsomesuccessful || bqbwfailure)
                    {
                        // Reached when no set ended clean, for example every set returned nonzero
                        // or none was selected. Note that a run of tolerated-code failures alone
                        // also lands here.
                        OLBUStatusValue backupStatus = new OLBUStatusValue(OLBUStatusCode.BackupFailure, DateTime.Now.ToString() + " Backup failed.");
                        backupStatus.StatusInfo = statusList;
                        OLBUStatus.GetInstance().SetStatus(backupStatus);
                    }
                    else
                    {
                        // Only when every attempted set returned 0 with no failed files. The time
                        // shown is LastBackupTime, the moment the last clean set finished.
                        OLBUStatusValue backupStatus = new OLBUStatusValue(OLBUStatusCode.BackupSuccess, m_settings.LastBackupTime.ToString() + " Backup successfully completed.");
                        backupStatus.StatusInfo = statusList;
                        OLBUStatus.GetInstance().SetStatus(backupStatus);
                        OnlineBackup.Utilities.BackupTrackingUtils.RecordBackupSuccess(m_settings.LastBackupTime);
                    }

                    // Success, partial or fail is chosen separately from the published status and
                    // sent as the run's end event.
                    OnlineBackup.Utilities.OmnitureTracking.EventToTrackResult trackingResult = OnlineBackup.Utilities.OmnitureTracking.EventToTrackResult.Success;

                    if (bsomesuccessful || succeededWithErrors)
                    {
                        // Any errors or failures alongside a success make the tracked result
                        // Partial.
                        if (bsuccess || succeededWithErrors)
                        {
                            trackingResult = OnlineBackup.Utilities.OmnitureTracking.EventToTrackResult.Partial;
                        }                        
                    }
                    else // !bsomesuccessful
                    {
                        // Nothing succeeded, so the run is tracked as failed, matching the failure
                        // status published above.
                        trackingResult = OnlineBackup.Utilities.OmnitureTracking.EventToTrackResult.Fail;
                    }
                    // track the result of the backup
                    OnlineBackup.Utilities.OmnitureTracking.trackEvent(
                        OnlineBackup.Utilities.OmnitureTracking.EventToTrack.Backup,
                        OnlineBackup.Utilities.OmnitureTracking.EventToTrackOperation.End,
                        trackingResult
                        );      
                }
            }
        }        

        /// <summary>
        /// Returns the wait before a retry: until the end of an announced outage plus a random
        /// spread, or 30 minutes. The outage expression comes from the OutageExpression debug
        /// property, then from the server (cached two hours and saved to settings when non-empty),
        /// then from the last saved value. Example: now 10:00, outage ends 12:00 local, random 45,
        /// so the wait is 2 h 45 min.
        /// </summary>
        public TimeSpan GetOutageTimeSpan()
        {
            TimeSpan waitTime = TimeSpan.MinValue;

            // A debug value replaces the server lookup entirely and is not saved to settings.
            string outType = OLBUDebugProperties.GetOLBUProperty("OutageExpression");
            if (String.IsNullOrEmpty(outType))
            {
                // The cache lifetime is passed by reference, so the server helper may change the
                // shared static.
                outType = CSUtils.GetExpressionFromServer(OUTAGE_ETA_EXPRESSION, ref OUTAGE_ETA_EXPRESSION_CACHED_TIME_SPAN);
                if (!string.IsNullOrEmpty(outType))
                {
                    m_settings.OutageExpression = outType;
                    m_settings.WriteDataToDisk();
                }
            }

            if (String.IsNullOrEmpty(outType))
            {
                // The saved value is the fallback, so an outage announced earlier still applies
                // when the server cannot be reached.
                outType = m_settings.OutageExpression;
            }

            if (!String.IsNullOrEmpty(outType))
            {
                // MinValue serves as "no usable time": it stays so when the expression yields
                // nothing or cannot be parsed.
                DateTime udateTime = DateTime.MinValue;

                // The expression evaluator must return a string; any other result type becomes
                // null through the as cast and is ignored.
                string fortime = ExpressionEvaluator.GetInstance().EvaluateExpression(outType) as string;
                if (!string.IsNullOrEmpty(fortime))
                {
                    // An unparseable date is swallowed and treated as no outage.
                    try
                    {
                        // utc date time
                        udateTime = DateTime.Parse(fortime);
                    }
                    catch
                    {
                        udateTime = DateTime.MinValue;
                    }                   
                }

                // ToLocalTime treats a parsed value without time-zone information as UTC, which is
                // what the comment above assumes.
                if (udateTime != DateTime.MinValue)
                {
                    DateTime localudateTime = udateTime.ToLocalTime();

                    // local date time
                    DateTime localnowTime = DateTime.Now;

                    // A past or present outage time gives no outage wait, and the default 30
                    // minutes applies below.
                    if (localudateTime.CompareTo(localnowTime) > 0) // outage time is future from now
                    {
                        // Add random delay of up to 120 min, to avoid queuing up of backup
                        int randomMins = (new Random(udateTime.Millisecond)).Next(120);

                        // Next(120) yields 0 to 119 minutes, seeded from the millisecond part of
                        // the parsed time.
                        localudateTime = localudateTime.AddMinutes(randomMins);

                        // The wait is measured from the local current time to the shifted local
                        // outage end.
                        waitTime = localudateTime.Subtract(localnowTime);
                    }
                }
            }

            // The default applies when there is no expression, no parse, or no future time.
            if (waitTime == TimeSpan.MinValue)
            {
                waitTime = new TimeSpan(0, 30, 0);
            }

            return waitTime;
        }

        /// <summary>
        /// Fills the log text, the user text and the status for a rescheduled run, increments the
        /// retry count and books a one-time backup. The ref parameter hides the field of the same
        /// name; callers pass that field, so the increment updates it. bSuccess receives the
        /// caller's bsomesuccessful.
        /// </summary>
        private void RescheduleBackupAfterException(out String resultString, out String userFacingResultString, ref int scheduledRetryCount, out OLBUStatusValue status, bool succeededWithErrors, bool bSuccess, Exception ex, String setlistname)
        {
            if (ex is OnlineBackupException)
            {
                resultString = "OB Exception  Source:" + (ex as OnlineBackupException).ExceptionSource;
            }
            else
            {
                resultString = "Exception ";
            }

            // User text starts with a space because a timestamp is prefixed to it when the status
            // is built.
            userFacingResultString = " Backup failed while backing up " + setlistname;

            // Counts before scheduling, so the first retry is numbered 1 in the text and in
            // tracking.
            scheduledRetryCount++; // increment scheduled retry count

            // A RetryBackupTime debug value overrides the outage calculation and is clamped to
            // between 2 and 30 minutes.
            string retryTimeStr = OLBUDebugProperties.GetOLBUProperty("RetryBackupTime");

            // Also the default when the debug text cannot be parsed.
            TimeSpan span = new TimeSpan(0, 30, 0);

            if (!String.IsNullOrEmpty(retryTimeStr))
            {
                if (!TimeSpan.TryParse(retryTimeStr, out span))
                {
                    // TryParse sets span to zero on failure, so the 30-minute value must be
                    // assigned again here.
                    span = new TimeSpan(0, 30, 0); // 30 Minutes on failure
                }
                else if (span > new TimeSpan(0, 30, 0))
                {
                    // Example: "01:00:00" is cut to 30 minutes.
                    span = new TimeSpan(0, 30, 0);  // Disallow longer than 30 min for any retry
                }
                else if (span < new TimeSpan(0, 2, 0))
                {
                    // Example: "00:01:00" is raised to 2 minutes.
                    span = new TimeSpan(0, 2, 0);  // Disallow shorter than 2 min for any retry
                }
            }
            else
            {
                // Without the debug property the outage calculation decides, and it can exceed 30
                // minutes during an outage.
                span = GetOutageTimeSpan();
            }

            // Re-Schedule One Time Event Handling
            IDPSchedulerConfiguration.Instance.ScheduleOneTimeBackup(span);

            // Saved so that BackupAll, which clears this only while scheduledRetryCount is 0, can
            // tell a retry chain is pending.
            m_settings.RescheduledBackup = DateTime.Now + span;
            m_settings.WriteDataToDisk();

            // Retries 1 to 3 each have their own tracking event; any higher count sends none here.
            switch (scheduledRetryCount)
            {
                case 1:
                    OnlineBackup.Utilities.OmnitureTracking.trackEvent(
                        OnlineBackup.Utilities.OmnitureTracking.EventToTrack.RunBackupRetry,
                        OnlineBackup.Utilities.OmnitureTracking.EventToTrackOperation.First,
                        OnlineBackup.Utilities.OmnitureTracking.EventToTrackResult.Success);
                    break;
                case 2:
                    OnlineBackup.Utilities.OmnitureTracking.trackEvent(
                        OnlineBackup.Utilities.OmnitureTracking.EventToTrack.RunBackupRetry,
                        OnlineBackup.Utilities.OmnitureTracking.EventToTrackOperation.Second,
                        OnlineBackup.Utilities.OmnitureTracking.EventToTrackResult.Success);
                    break;
                case 3:
                    OnlineBackup.Utilities.OmnitureTracking.trackEvent(
                        OnlineBackup.Utilities.OmnitureTracking.EventToTrack.RunBackupRetry,
                        OnlineBackup.Utilities.OmnitureTracking.EventToTrackOperation.Third,
                        OnlineBackup.Utilities.OmnitureTracking.EventToTrackResult.Success);
                    break;
            }

            String retryDescription = string.Empty;

            // Only the Hours and Minutes components are shown. A 2 h 45 min span reads "Scheduled
            // in 2 hour(s)" and a 45 min span "Scheduled in 45 minute(s)".
            if (span.Hours > 0)
            {
                retryDescription = String.Format(" - Retry # {0}/{1}  Scheduled in {2} hour(s)",
                    scheduledRetryCount, scheduledMaxRetryCount, span.Hours);
            }
            else
            {
                retryDescription = String.Format(" - Retry # {0}/{1}  Scheduled in {2} minute(s)",
                    scheduledRetryCount, scheduledMaxRetryCount, span.Minutes);
            }

            // The retry note is appended to the user text as well as to the log line.
            userFacingResultString += retryDescription;

            // Logged with the backup prefix, so retries are found with the same search as
            // failures.
            Logger.WriteToLog(BACKUP_EXCEPTION_PREFIX + resultString + retryDescription, ex);

            // trackable event
            OnlineBackup.Utilities.OmnitureTracking.trackEvent(
                OnlineBackup.Utilities.OmnitureTracking.EventToTrack.Backup,
                OnlineBackup.Utilities.OmnitureTracking.EventToTrackOperation.End,
                OnlineBackup.Utilities.OmnitureTracking.EventToTrackResult.Retry);

            // Partial success before the failure keeps the status as success with errors even
            // though a retry is booked.
            if (succeededWithErrors || bSuccess)
            {
                status = new OLBUStatusValue(OLBUStatusCode.BackupSuccessWithErrors, DateTime.Now.ToString() + userFacingResultString);
            }
            else
            {
                status = new OLBUStatusValue(OLBUStatusCode.BackupFailure, DateTime.Now.ToString() + userFacingResultString);
            }
        }

        /// <summary>
        /// Returns null when the action is not permitted or the set is absent on the server (code
        /// 1010). Other OnlineBackupException errors are logged and rethrown, and any other
        /// exception is wrapped with code 1001.
        /// </summary>
        public BackupFileInfo[] ViewBackupList(string backupSetName, bool includeDeleted)
        {
            // The permission check may prompt for authentication and query entitlement before any
            // listing is made.
            bool stat = VerifyCanPerformOLBUAction(OnlineBackupAction.ViewBackupList);
            if (!stat)
                return null;

            BackupFileInfo[] fileList = null;

            // The wrapper is disposed on both the return and the throw paths.
            using (FunctionalityWrapper ol = new FunctionalityWrapper())
            {
                ol.Result("Viewing list of backups for backup set " + backupSetName, OLBULogLevel.TRACE);

                UInt32 result = 0;
                try
                {
                    // A nonzero result without an exception returns whatever fileList was set to,
                    // and skips the logging below.
                    result = m_backupImpl.ViewBackupList(backupSetName, out fileList, includeDeleted);
                }
                catch (Exception e)
                {
                    if (e is OnlineBackupException)
                    {
                        OnlineBackupException ole = (OnlineBackupException)e;
                        // if the backupset list has been deleted from the server
                        if (ole.ErrorCode == 1010) { fileList = null;}
                        else
                        {
                            // Only codes other than 1010 reach here. The original exception object
                            // is rethrown to the caller.
                            Logger.WriteToLog("Online Backup Exception :" + ole.Message + " Error code: " + "0x" + ole.ErrorCode.ToString("X").PadLeft(8, '0') + " Source: " + ole.ExceptionSource, ole);
                            throw e;
                        }
                    }
                    else { Logger.WriteToLog("Exception in Online Backup Manager ViewBackupList(): ", e); throw new OnlineBackupException(e.Message, e, 1001, "OnlineBackupManager"); }                    
                }

                // Per-file details are written only at EXTREME log level, even though some of the
                // lines use TRACE level.
                if (result == 0 && fileList != null)
                {
                    if (Logger.LogLevel >= OLBULogLevel.EXTREME)
                    {
                        Logger.WriteToLog("Backup List:", OLBULogLevel.TRACE);
                        foreach (BackupFileInfo fileInfo in fileList)
                        {
                            Logger.WriteToLog("", OLBULogLevel.EXTREME);
                            Logger.WriteToLog("Backup File: '" + fileInfo.fileName + "' - File path: " + fileInfo.filePath, OLBULogLevel.TRACE);
                            Logger.WriteToLog("Backup Time: " + fileInfo.backupTime, OLBULogLevel.EXTREME);
                            Logger.WriteToLog("File has been deleted: " + fileInfo.fileIsDeleted + ", FileID: " + fileInfo.fileID, OLBULogLevel.EXTREME);
                        }
                    }
                    // The count in this message is the length of the returned array.
                    Logger.WriteToLog("Successfully fetched backup list of {0} files for backup set {1}", fileList.Length, backupSetName, OLBULogLevel.INFO);
                }
            }
            return fileList;
        }

        /// <summary>
        /// Restore from the latest backups to the specified folder
        /// </summary>
        /// <param name="restoreFolder">Path to the restore folder</param>
        /// <param name="overwriteStatus">Status to indicate if existing folder should be overwritten</param>
        /// <param name="progCallBack">Progress Reporting Callback for restore</param>
        public void RestoreLatest(String restoreFolder, String backupSetName, OverwriteStatus overwriteStatus, ProgressCallback progCallBack)
        {
            //RAMPPATCH33
            RestoreLatest(restoreFolder,null, backupSetName, overwriteStatus, progCallBack);          
        }

        /// <summary>
        /// Builds one job with no times or IDs. A null restoreFileList makes the worker fetch the
        /// set's current listing and restore all of it. Deleted files are never included from here.
        /// </summary>
        public void RestoreLatest(String restoreFolder, String[] restoreFileList, String backupSetName, OverwriteStatus overwriteStatus, ProgressCallback progCallBack)
        {
           // Only the start is logged; restore errors surface later through OLBUStatus.
           using (FunctionalityWrapper ol = new FunctionalityWrapper())
            {
                ol.Result("Beginning restore for fileset :" + backupSetName + " in " + restoreFolder, OLBULogLevel.TRACE);
                RestoreState state = new RestoreState();

                state.restoreJobs = new RestoreJob[1];
                state.restoreJobs[0] = new RestoreJob(restoreFileList, null, null, null, restoreFolder, backupSetName);

                state.progCallBack = progCallBack;
                state.restoreDeleted = false;
                state.overwriteStatus = overwriteStatus;

                // Queued on the latest-revision adapter, so RestoreInternal runs with latest set
                // to true.
                ThreadPool.QueueUserWorkItem(RestoreLatestInternal, state);
            }
        }

        /// <summary>
        /// Adapter binding latest to true. RestoreLatest and RestoreAll queue it.
        /// </summary>
        private void RestoreLatestInternal(Object restoreState)
        {
            // Shared with the earlier-revision adapter; only the flag differs.
            RestoreInternal(restoreState, true);
        }

        /// <summary>
        /// The file list and the time, ID and version arrays are handed over as they are. The
        /// worker requires the list and the times to be non-null and stops otherwise.
        /// </summary>
        public void RestoreEarlier(String restoreFolder, String[] restoreFileList, Int64[] backupTimes, UInt64[] backupIDs, Int64[] backupVersions,
                                string backupSetName, bool restoreDeleted, OverwriteStatus overwriteStatus, ProgressCallback progCallBack)
        {
           using (FunctionalityWrapper ol = new FunctionalityWrapper())
            {
                ol.Result("Beginning restore for previous revisions ", OLBULogLevel.TRACE);

                RestoreState state = new RestoreState();
                state.restoreJobs = new RestoreJob[1];
                // A single job carries all selected revisions of one set.
                state.restoreJobs[0] = new RestoreJob(restoreFileList, backupTimes, backupIDs, backupVersions, restoreFolder, backupSetName);
                // Unlike RestoreLatest, the caller decides whether deleted files are included.
                state.restoreDeleted = restoreDeleted;
                state.overwriteStatus = overwriteStatus;
                state.progCallBack = progCallBack;

                // Runs on the thread pool; the method returns before any checks are made.
                ThreadPool.QueueUserWorkItem(RestoreEarlierInternal, state);
            }
        }

        /// <summary>
        /// Adapter binding latest to false. RestoreEarlier and RestoreBatch queue it.
        /// </summary>
        private void RestoreEarlierInternal(Object restoreState)
        {
            RestoreInternal(restoreState, false);
        }

        /// <summary>
        /// Boxed when queued; the worker unboxes its own copy.
        /// </summary>
        private struct RestoreState
        {
            public RestoreJob[] restoreJobs;
            public ProgressCallback progCallBack;
            public OverwriteStatus overwriteStatus;
            public bool restoreDeleted;
        }

        /// <summary>
        /// Worker for every restore. It guards against overlap, checks permission inside the
        /// worker, runs the jobs in order with a cancel check before each, records each set's
        /// result, and publishes an overall status. A return inside the try, after a failed
        /// permission check or a cancel, still clears the in-progress flag in the finally block.
        /// </summary>
        private void RestoreInternal(Object restoreState, bool latest)
        {
            using (FunctionalityWrapper ol = new FunctionalityWrapper())
            {
                // The latest flag appears in the log, which tells the two entry points apart.
                ol.Result("Entering Restore Thread, latest:" + latest, OLBULogLevel.TRACE);
                // RAMPPATCH02 - this flag is used to determine
                // whether or not some backups were successful,
                // and to be used to overrride result of backup operation
                bool bsomesuccessful = false;
                // As in backup, this becomes true when any job returns nonzero; it marks failure,
                // not success.
                bool bsuccess = false;

                // Keyed by BackupSetName. Two jobs for the same set make Add throw, and the run
                // then ends in the catch path.
                Dictionary<string, OLBUStatusInfo> statusList = new Dictionary<string, OLBUStatusInfo>();

                // Don't start restore if restore is already in progress.
                // This should never happen, but just to be sure.
                if (m_restoreInProgress)
                {
                    // A second request is dropped without publishing a status.
                    ol.Result("Restore request made while restore already in progress.  New restore request aborted.");
                    return;
                }

                // The flag is set before the permission check, so a request refused by that check
                // still blocks a concurrent one until the finally block runs.
                m_restoreInProgress = true;
                // Clears a cancel left over from an earlier backup or restore.
                ResetOperationCancelledState();

                // Keeps the machine awake for the whole restore, including status publishing.
                using (SleepPreventer sp = new SleepPreventer())
                {
                    sp.PreventSleep();

                    String setName = "";
                    try
                    {
                        #region Verify Can Restore
                        // Unlike backup, the check runs on the worker thread, so any
                        // authentication prompt it triggers starts from there.
                        bool stat = VerifyCanPerformOLBUAction(OnlineBackupAction.Restore);

                        // A refused check returns silently: no status is published for this
                        // request.
                        if (!stat)
                            return;
                        #endregion Verify Can Restore

                        //track the start
                        // trackable event
                        OnlineBackup.Utilities.OmnitureTracking.trackEvent(
                            OnlineBackup.Utilities.OmnitureTracking.EventToTrack.Restore,
                            OnlineBackup.Utilities.OmnitureTracking.EventToTrackOperation.Begin,
                            OnlineBackup.Utilities.OmnitureTracking.EventToTrackResult.Success);
                        OnlineBackup.Utilities.OmnitureTracking.getInstance().TrackableExceptionFound = false;

                        // set the OLBU's status
                        OLBUStatus.GetInstance().SetStatus(new
                                OLBUStatusValue(OLBUStatusCode.RestoreInProgress, String.Empty));

                        // Unboxed inside the try, so a wrong state type ends as a restore failure
                        // status.
                        RestoreState state = (RestoreState)restoreState;

                        // return URIList in the separate variables
                        string[] RestoreFileList = null;
                        //RAMPPATCH33
                        ProgressCallback progCall = null;

                        // A null callback is replaced by the empty default, so later calls need no
                        // null check.
                        if (state.progCallBack == null)
                        {
                            progCall = DefaultProgressCallback;
                        }
                        else
                        {
                            progCall = state.progCallBack;
                        }

                        // An empty or null job array is turned into an exception, which publishes
                        // RestoreFailed through the catch block.
                        if (state.restoreJobs == null || state.restoreJobs.Length == 0)
                        {
                            Logger.WriteToLog("Nothing to restore: restoreJobs empty", OLBULogLevel.INFO);
                            // Thrown on purpose so the catch block publishes the failure status
                            // for an empty request.
                            throw new OnlineBackupException("Nothing to restore: restoreJobs empty");
                        }

                        #region Retore
                        // Jobs run in array order; RestoreAll builds them in the order of
                        // GetListOfBackupSets.
                        foreach (RestoreJob restoreJob in state.restoreJobs)
                        {
                            setName = restoreJob.BackupSetName;
                            // check for cancel in loop
                            if (m_backupImpl.IsCanceledByUser())
                            {
                                // Cancellation is checked only between jobs. A cancel during a
                                // transfer arrives as exception code 1009.
                                m_backupImpl.CancelBackupOrRestore(false);

                                OLBUStatusValue restoreCancel = new OLBUStatusValue(OLBUStatusCode.RestoreCancelled, DateTime.Now.ToString()
                                        + " Restore cancelled by user while restoring " + restoreJob.BackupSetName);
                                restoreCancel.StatusInfo = statusList;
                                OLBUStatus.GetInstance().SetStatus(restoreCancel);

                                Logger.WriteToLog("User canceled restore.");
                                OnlineBackup.Utilities.OmnitureTracking.trackEvent(
                                    OnlineBackup.Utilities.OmnitureTracking.EventToTrack.Restore,
                                    OnlineBackup.Utilities.OmnitureTracking.EventToTrackOperation.End,
                                    OnlineBackup.Utilities.OmnitureTracking.EventToTrackResult.Cancel
                                    );
                                // Returning here still runs the finally block, but skips the
                                // summary, so the cancel status stands.
                                return;
                            }

                            // Latest restores with no list take every file in the set's current
                            // server listing.
                            if (latest)
                            {
                                // A caller-supplied list is used as given; only a null list
                                // triggers the server listing.
                                if (restoreJob.RestoreFileList == null)
                                {
                                    BackupFileInfo[] backupList = null;

                                    // The listing re-runs the permission check. A listing error
                                    // other than a missing set is thrown and ends the whole
                                    // restore through the catch block.
                                    backupList = ViewBackupList(restoreJob.BackupSetName, false);
                                    // An empty or missing listing leaves RestoreFileList as it was
                                    // before this job.
                                    if (backupList != null && backupList.Length > 0)
                                    {
                                        RestoreFileList = new string[backupList.Length];
                                        int index = 0;
                                        foreach (BackupFileInfo backuplist in backupList)
                                        {
                                            // Example: filePath "C:\Data" and fileName "a.txt"
                                            // give "C:\Data\a.txt". A filePath that already ends
                                            // with a backslash gives a doubled one.
                                            RestoreFileList[index] = backuplist.filePath + "\\"
                                                                            + backuplist.fileName;
                                            index++;
                                        }
                                    }
                                }
                                else
                                {
                                    // Copied so the restore call below takes the same variable in
                                    // both cases.
                                    RestoreFileList = restoreJob.RestoreFileList;
                                }
                            }
                            else
                            {
                                // Earlier-revision restores need both the file list and the times;
                                // IDs and versions may be null here.
                                if (restoreJob.RestoreFileList == null || restoreJob.BackupTimes == null)
                                {
                                    Logger.WriteToLog("Cannot restore previous revisions for backup set: "
                                        + restoreJob.BackupSetName + " Either file list or backup time list is null.");
                                    // break leaves the whole loop, not just this job: later jobs
                                    // are skipped, and the summary counts only jobs already
                                    // finished.
                                    break;
                                }
                            }

                            // RAMPPATCH33 - removing setting progress to 0 to remove progress, because during restore
                            // we don't want progress all the time
                            ol.Result("File set " + restoreJob.BackupSetName + " Restore Beginning.");
                            // Starts the set's progress at zero before the transfer.
                            progCall(0, 0, restoreJob.BackupSetName);
                            
                            // Debug hook that throws for a chosen set, so the restore failure path
                            // can be tested.
                            OLBUDebugProperties.ThrowExceptionIfForced("ForcedRestoreException", restoreJob.BackupSetName);

                            UInt32 ret = 0;

                            // The same restoreDeleted flag from the state applies to every job in
                            // the run.
                            if (latest)
                            {
                                ret = m_backupImpl.RestoreLatest(restoreJob.RestoreFolder, restoreJob.BackupSetName, RestoreFileList, state.overwriteStatus,
                                     state.restoreDeleted, progCall);
                            }
                            else
                            {
                                // The job's parallel arrays are passed on unchanged; matching
                                // their lengths is left to the solution.
                                ret = m_backupImpl.RestoreEarlierRevision(restoreJob.RestoreFolder, restoreJob.BackupSetName, restoreJob.RestoreFileList,
                                    restoreJob.BackupTimes, restoreJob.BackupIDs, restoreJob.BackupVersions, state.overwriteStatus, state.restoreDeleted, progCall);
                            }

                            OLBUStatusInfo currentStatus;
                            currentStatus.failedFiles = null;
                            currentStatus.detailInfo = String.Empty;
                            // A zero result marks the set as restored and the run as having at
                            // least one success.
                            if (ret == 0)
                            {
                                ol.Result("Restore earlier revision of backup set: " + restoreJob.BackupSetName + " successful.");
                                bsomesuccessful = true;
                                currentStatus.setListStatus = OLBUHistory.OLBUHistoryEventType.EventType_RestoreSuccessful;
                            }
                            else
                            {
                                // A nonzero result is recorded as failed for the set, and the loop
                                // continues.
                                bsuccess = true;
                                currentStatus.setListStatus = OLBUHistory.OLBUHistoryEventType.EventType_RestoreFailed;
                            }
                            
                            // Add, not replace: the first duplicate set name throws and stops the
                            // run.
                            statusList.Add(restoreJob.BackupSetName, currentStatus);
                        }
                        #endregion
                    }
                    catch (Exception ex)
                    {
                        // Default text for failures; a cancel replaces it.
                        String resultString = " An error occured while restoring '" + setName + "' Please try again later.";
                        OLBUStatusValue statusVal = null;

                        OnlineBackup.Utilities.OmnitureTracking.EventToTrackResult trackResult =
                            OnlineBackup.Utilities.OmnitureTracking.EventToTrackResult.Exception;

                        // Only code 1009 counts as a cancel here, whereas the backup worker also
                        // accepts two other codes.
                        if (ex is OnlineBackupException &&
                            (ex as OnlineBackupException).ErrorCode == 1009)
                        {
                            OnlineBackupException e = (OnlineBackupException)ex;
                            resultString = " Restore cancelled by user.";
                            statusVal = new OLBUStatusValue(OLBUStatusCode.RestoreCancelled, DateTime.Now.ToString()
                                + " Restore cancelled by user");
                            ol.Result(resultString);

                            trackResult = OnlineBackup.Utilities.OmnitureTracking.EventToTrackResult.Cancel;
                        }
                        else
                        {
                            // If any job already succeeded, the failure is published as success
                            // with errors and tracked as Partial.
                            if (bsomesuccessful)
                            {
                                statusVal = new OLBUStatusValue(OLBUStatusCode.RestoreSuccessWithErrors, DateTime.Now.ToString() + resultString);
                                trackResult = OnlineBackup.Utilities.OmnitureTracking.EventToTrackResult.Partial;
                            }
                            else
                            {
                                statusVal = new OLBUStatusValue(OLBUStatusCode.RestoreFailed, DateTime.Now.ToString() + resultString);
                            }

                            // Cancellations are not logged with the restore prefix; only real
                            // failures are.
                            Logger.WriteToLog(RESTORE_EXCEPTION_PREFIX + "Restore Exception", ex);
                        }

                        // One end event per run, with Exception, Partial or Cancel as the result.
                        OnlineBackup.Utilities.OmnitureTracking.trackEvent(
                            OnlineBackup.Utilities.OmnitureTracking.EventToTrack.Restore,
                            OnlineBackup.Utilities.OmnitureTracking.EventToTrackOperation.End,
                            trackResult);

                        statusVal.StatusInfo = statusList;
                        // set the OLBU's status
                        OLBUStatus.GetInstance().SetStatus(statusVal);
                        // Skips the summary below, so the status set here stays in place.
                        return;
                    }
                    finally
                    {
                        // no longer restoring
                        m_restoreInProgress = false;
                    }

                    //RAMPPATCH2 need to store if any restores succeeded
                    {
                        // Summary after a normal end. Example: two jobs, one returns 0 and one
                        // returns 7, so bsomesuccessful and bsuccess are both true, giving
                        // RestoreSuccessWithErrors.
                        OLBUStatusValue statusValue;
                        OnlineBackup.Utilities.OmnitureTracking.EventToTrackResult trackResult =
                           OnlineBackup.Utilities.OmnitureTracking.EventToTrackResult.Success;

                        // If no job succeeded, including the case where the loop broke on the
                        // first job, the run is published as failed.
                        if (bsomesuccessful)
                        {
                            // bsuccess true here means at least one job returned nonzero.
                            if (bsuccess)
                            {
                                statusValue = new OLBUStatusValue(OLBUStatusCode.RestoreSuccessWithErrors, DateTime.Now.ToString()
                                    + " Restore partially completed.");
                                trackResult = OnlineBackup.Utilities.OmnitureTracking.EventToTrackResult.Partial;
                            }
                            else
                            {
                                statusValue = new OLBUStatusValue(OLBUStatusCode.RestoreSuccess, DateTime.Now.ToString()
                                    + " Restore successfully completed.");
                            }
                        }
                        else
                        {
                            // Also covers a run where the early break skipped every job, leaving
                            // the dictionary empty.
                            statusValue = new OLBUStatusValue(OLBUStatusCode.RestoreFailed, DateTime.Now.ToString() + " Restore failed.");
                            trackResult = OnlineBackup.Utilities.OmnitureTracking.EventToTrackResult.Fail;
                        }
                        // The dictionary holds one entry per job that ran.
                        statusValue.StatusInfo = statusList;
                        OLBUStatus.GetInstance().SetStatus(statusValue);

                        OnlineBackup.Utilities.OmnitureTracking.trackEvent(
                            OnlineBackup.Utilities.OmnitureTracking.EventToTrack.Restore,
                            OnlineBackup.Utilities.OmnitureTracking.EventToTrackOperation.End,
                            trackResult
                            );
                    }
                }
            }
        }

        /// <summary>
        /// Deletes the files with the supplied fileIDs from the backup set.  If fileIDs is null,
        /// the entire backup set will be deleted.
        /// </summary>
        /// <param name="backupSetName">The backup set containing the fileIDs</param>
        /// <param name="fileIDs">IDs of the files to be deleted or null to delete the entire backup set</param>
        /// <param name="fileNameList">Paths of the files to be deleted.  This is needed for updating the local file list.</param>
        public void DeleteBackedUpFiles(string backupSetName, UInt64[] fileIDs, string[] fileNameList)
        {
            // The arguments must be either both null, which deletes the whole set, or both
            // non-null with equal lengths, which deletes those files. Any other combination throws
            // before the server is called. Local cleanup happens only when the server reports
            // success or a missing set (1010).
            try
            {
                // The file names are used only for the local list; the server call uses the IDs
                // alone.
                if (fileIDs != null && fileNameList != null)
                {
                    // Example: three IDs with two names throw before the server is called.
                    if (fileNameList.Length != fileIDs.Length)
                        throw new OnlineBackupException("Incorrect arguments for DeleteBackedUpFiles.");

                }
                else if ((fileIDs != null && fileNameList == null) ||
                    (fileIDs == null && fileNameList != null))
                {
                    // Exactly one null array is rejected the same way.
                    throw new OnlineBackupException("Incorrect arguments for DeleteBackedUpFiles.");
                }

                Logger.WriteToLog("Deleting files from backup set " + backupSetName + " from online service.", OLBULogLevel.TRACE);

                // Null fileIDs asks the solution to delete the entire set.
                UInt32 result = m_backupImpl.DeleteBackedUpFiles(backupSetName, fileIDs);

                // backup set or file does not exist anymore
                // just make sure we get rid of it locally
                if (result == 0 || result == 1010)
                {
                    // Result 1010 is treated like success, so a set already gone on the server is
                    // still cleaned up locally.
                    Logger.WriteToLog("Deleting backup set " + backupSetName + " from local repository", OLBULogLevel.TRACE);

                    // Same reuse rule as the other single-set methods.
                    if (m_setList != null)
                    {
                        if (m_setList.BackupSetName != backupSetName)
                        {
                            m_setList.LoadBackupSetList(backupSetName);
                        }
                    }
                    else
                    {
                        m_setList = new OLBUSetList(WorkingDirectory);
                        m_setList.LoadBackupSetList(backupSetName);
                    }

                    // Removes each named entry, then writes the list once.
                    if (fileNameList != null)
                    {
                        foreach (String filePath in fileNameList)
                        {
                            m_setList.RemoveFileOrFolderFromBackupList(filePath, false);
                        }
                        // Written once after all removals.
                        m_setList.WriteBackupSetToDisk();
                    }
                    else
                    {
                        // Whole-set delete removes the local list file and drops the cache, so the
                        // next single-set call reloads from disk.
                        m_setList.DeleteBackupSetList();
                        m_setList = null;
                    }
                }
            }
            catch (Exception e)
            {
                if (e is OnlineBackupException)
                {
                    OnlineBackupException ole = (OnlineBackupException)e;

                    // An exception carrying 1010 gets the same local delete, using a freshly
                    // loaded list, and is not rethrown.
                    if (ole.ErrorCode == 1010)
                    {
                        // A new list replaces the cached one, whatever set the cache held before.
                        m_setList = new OLBUSetList(WorkingDirectory);
                        m_setList.LoadBackupSetList(backupSetName);
                        m_setList.DeleteBackupSetList();
                        m_setList = null;
                    }
                    else
                    {
                        Logger.WriteToLog("Online Backup Exception :" + ole.Message + " Error code: " + ole.ErrorCode.ToString("X").PadLeft(8, '0') +
                                     " Source: " + ole.ExceptionSource, ole);

                        // Other codes are logged in hex and rethrown; the success line below is
                        // not written.
                        throw;
                    }
                }
                else
                {
                    Logger.WriteToLog("Exception in Online Backup Manager DeleteBackedUpFiles(): ", e);
                    // Non-OnlineBackupException errors are rethrown unchanged, not wrapped.
                    throw;
                }
            }
            // Reached after a return code other than 0 or 1010 as well, since such codes do not
            // throw.
            Logger.WriteToLog("Successfully deleted backup set: " + backupSetName);
        }

        /// <summary>
        ///  Adds a file to the back set list.
        /// </summary>
        /// <param name="filePath">Full path of file to be added.</param>
        /// <param name="xmlMetaData">Desired XML metadata to be added</param>
        /// <param name="backupSetName">Name of the backup set to add the file to.</param>
        /// <param name="persistChange">If true, immediately write it to local filelist.xml file</param>
        public void AddFileToBackupList(string filePath, string xmlMetaData, string backupSetName, bool persistChange)
        {
            // Adds the file, with optional metadata, to the cached set list. Without persistChange
            // the change lives only in m_setList until a later write of that list.
            try
            {
                if (m_setList != null)
                {
                    if (m_setList.BackupSetName != backupSetName)
                    {
                        m_setList.LoadBackupSetList(backupSetName);
                    }
                }
                else
                {
                    m_setList = new OLBUSetList(WorkingDirectory);
                    m_setList.LoadBackupSetList(backupSetName);
                }

                // The metadata string is stored with the file entry. AddMetaDataToFile calls this
                // same path.
                m_setList.AddFileToBackupList(filePath, xmlMetaData);
                // Other methods that write the cached list, such as
                // RemoveFileOrFolderFromBackupList, also save changes left unsaved here.
                if (persistChange == true)
                {
                    m_setList.WriteBackupSetToDisk();
                }
            }
            catch (Exception e)
            {
                if (e is OnlineBackupException)
                {
                    throw;
                }
                // Any other exception type is wrapped with code 1001, so callers deal with one
                // exception type.
                throw new OnlineBackupException(e.Message, e, 1001, "OnlineBackupManager");
            }
        }

        /// <summary>
        /// OBSOLETE - had to be renamed, making AddFileToBackupList equal to this function
        /// </summary>
        public void AddMetaDataToFile(string filePath, string xmlMetaData, string backupSetName, bool persistChange)
        {
            // Alias with identical behaviour, kept for existing callers.
            AddFileToBackupList(filePath, xmlMetaData, backupSetName, persistChange);
        }

        /// <summary>
        /// Removes one entry from the cached set list and always writes it to disk.
        /// checkforsupportfile is passed through to the set list.
        /// </summary>
        public void RemoveFileOrFolderFromBackupList(string filePath, string backupSetName, bool checkforsupportfile)
        {
            try
            {
                if (m_setList != null)
                {
                    if (m_setList.BackupSetName != backupSetName)
                    {
                        m_setList.LoadBackupSetList(backupSetName);
                    }
                }
                else
                {
                    m_setList = new OLBUSetList(WorkingDirectory);
                    m_setList.LoadBackupSetList(backupSetName);
                }

                // The same call the backup worker makes with false after a clean run.
                m_setList.RemoveFileOrFolderFromBackupList(filePath, checkforsupportfile);
                // Saving here also writes any unsaved additions made earlier to the same cached
                // list.
                m_setList.WriteBackupSetToDisk();
            }
            catch (Exception e)
            {
                if (e is OnlineBackupException)
                {
                    throw;
                }
                else
                {
                    // Wrapped with code 1001, as in AddFileToBackupList.
                    throw new OnlineBackupException(e.Message, e, 1001, "OnlineBackupManager");
                }
            }
        }

        /// <summary>
        /// The returned array of names must be used to create object defined by other
        /// methods in the interface since system sets are hidden in the solution.  This is
        /// in contrast, for example, with metadata where one can get an object handle for
        /// a file and make changes in it and have it take affect in the file system.
        /// </summary>
        public String[] GetListOfBackupSets()
        {
            // Local set files come first. Only when none exist, and the IgnoreAlvovioBackupData
            // debug property is off and solution authentication is set up, are the remote file-set
            // preferences and then the server asked. Local sets are then rebuilt from the names
            // found. The names are returned even if the rebuild fails.
            String[] cachedSetNames = null;

            #region get from local cache
            try
            {
                // Creates the cached list on first use, so later single-set calls reuse it.
                if (m_setList == null)
                {
                    m_setList = new OLBUSetList(WorkingDirectory);
                }
                // A local read error leaves cachedSetNames null, which allows the remote lookup
                // below.
                cachedSetNames = m_setList.GetListOfBackupSets(false, false);
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("Error getting local backup set", ex);
            }            
            #endregion

            // A debug switch that disables the remote lookup, so only local sets are returned.
            bool ignoreAlvovioBackupData = OLBUDebugProperties.GetOLBUPropertyBool("IgnoreAlvovioBackupData", false);

            if (!ignoreAlvovioBackupData)
            {
                // Any local set suppresses the remote lookup entirely.
                if (cachedSetNames == null || cachedSetNames.Count() <= 0)
                {
                    // Without solution authentication the method returns the empty or null local
                    // result.
                    if (m_authImpl.IsSolutionAuthenticationSetup())
                    {
                        //get list of backup sets from server
                        UInt32 result = 1;

                        // The result code starts at 1, so the rebuild runs only if one of the
                        // sources below succeeds.
                        if (updateserverrefreshprogressdelegate != null)
                        {
                            try
                            {
                                updateserverrefreshprogressdelegate("Checking on the backup server for pre-existing backup Sets...", 0);
                            }
                            catch (Exception ex)
                            {
                                Logger.WriteToLog("Error updating progress on getting backup sets from the server. ", ex);
                            }
                        }

                        try
                        {
                            // Filled by the preference read; here only the set names are used.
                            string[] readQBBackupFileSetArr = null;
                            string[] readCustomBackupFileSetArr = null;

                            //First read the SetList from QuickBase
                            //If online backup server is down
                            QuickBaseBackupPref.GetFileSetPrefFromQuickBase(out cachedSetNames, out readQBBackupFileSetArr, out readCustomBackupFileSetArr);
                            // Preference names are preferred and counted as success without asking
                            // the server; the server list is fetched only when they are empty.
                            if (cachedSetNames == null || cachedSetNames.Count() == 0)
                                result = m_backupImpl.GetListOfBackupSets(ref cachedSetNames);
                            else
                                result = 0;
                        }
                        catch (Exception e)
                        {
                            Logger.WriteToLog("Error checking server for backup sets", e);
                        }

                        // A nonzero server result or null names skips the rebuild and returns what
                        // was found.
                        if (result == 0 && cachedSetNames != null)
                        {
                            if (updateserverrefreshprogressdelegate != null)
                            {
                                try
                                {
                                    updateserverrefreshprogressdelegate("Found pre-existing backup Sets on the backup server", 0);
                                }
                                catch (Exception ex)
                                {
                                    Logger.WriteToLog("Error updating progress on getting backup sets from the server. ", ex);
                                }
                            }

                            try
                            {
                                // The rebuild first deletes local sets (none exist at this point),
                                // then repopulates them from preferences or the server.
                                RebuildLocalBackupSetList(cachedSetNames);
                            }
                            catch (Exception ex)
                            {
                                Logger.WriteToLog("Error rebuilding local backup set", ex);
                            }                            
                            
                        }
                    }
                }
            }

            // May be null when no source produced names.
            return cachedSetNames;
        }

        // RAMPPATCH36 - helper to do cancel code
        private bool TrapCancel()
        {
            // Used by BackupAll between loading steps. On a pending cancel it stops the solution's
            // work, publishes BackupCancelled and returns true, so the caller returns at once.
            if (m_backupImpl.IsCanceledByUser())
            {
                m_backupImpl.CancelBackupOrRestore(false);
                OLBUStatus.GetInstance().SetStatus(new OLBUStatusValue
                    (OLBUStatusCode.BackupCancelled, String.Empty));
                return true;
            }

            // False means no cancel is pending and the caller continues loading.
            return false;

        }

        /// <summary>
        /// Backs up all list sets in the file
        /// </summary>
        /// <param name="progCallBack">Progress Reporting Callback for backup</param>
        public OLBUStatusCode BackupAll(bool useShadowCopy, ProgressCallback progCallBack, ProgressScanCallback progScanCallBack, bool fromScheduler)
        {
            // Stays empty unless the failure carries an inner WebException. The final failure
            // status then has blank text.
            string strResult = string.Empty;
            string statusDisplay = string.Empty;

            try
            {
                // Records the start time of an active backup in the remote preferences before any
                // checks.
                OnlineBackup.Utilities.QuickBaseDBPref.UpdateActiveBackupEntry(DateTime.Now);
                // Defaults to a manual run; the scheduler flag below switches both the status and
                // the action.
                OLBUStatusValue newStatus = new OLBUStatusValue(OLBUStatusCode.ManualBackupStarted, "Manual backup started.");
                OnlineBackupAction action = OnlineBackupAction.ManualBackupAll;

                try
                {
                    // Marks the status control busy. A UI error is only logged and does not stop
                    // the backup.
                    if (olbu.OlbuMainWindow.GetInstance() != null &&
                        olbu.OlbuMainWindow.GetInstance().StatusControl != null)
                    {
                        olbu.OlbuMainWindow.GetInstance().StatusControl.SetBackupRestoreInProgress(true);
                    }
                }
                catch (Exception ex) { Logger.WriteToLog("Exception setting SetBackupRestoreInProgress", ex); }

                // Scheduled runs use a different action, which makes the permission check fail
                // instead of prompting.
                if (fromScheduler)
                {
                    newStatus = new OLBUStatusValue(OLBUStatusCode.ScheduledBackupStarted, "Scheduled backup started.");
                    action = OnlineBackupAction.ScheduledBackup;
                }

                // Checks authentication, entitlement and, for the single-set plan, the set count
                // and tier compliance.
                bool stat = VerifyCanPerformOLBUAction(action);

                if (!stat)
                {
                    // Any refused check, not only a missing solution login, is reported as
                    // SolutionAuthenticationNeeded.
                    OLBUStatus.GetInstance().SetStatus(new OLBUStatusValue(OLBUStatusCode.SolutionAuthenticationNeeded, String.Empty));
                    return OLBUStatusCode.SolutionAuthenticationNeeded;
                }

                // A fresh run clears the stored retry time; during a retry chain it is kept.
                if (scheduledRetryCount == 0)
                {
                    m_settings.RescheduledBackup = DateTime.MinValue; // reset rescheduled backup
                    m_settings.WriteDataToDisk();
                }

                // With setup incomplete nothing below runs, and the method falls through to the
                // BackupFailure return with empty text.
                if (m_settings.SetupComplete)
                {
                    if (m_setList == null)
                    {
                        m_setList = new OLBUSetList(WorkingDirectory);
                    }

                    // Counted as an attempt before any set is examined, even if the run later
                    // finds nothing to back up.
                    OnlineBackup.Utilities.BackupTrackingUtils.RecordBackupAttempt();

                    // The root set names drive the three passes below.
                    string[] rootList = m_setList.GetListOfBackupSets(true, true);

                    // No root sets, or a composition check that returns 0, ends the call with
                    // NoFilesSelectedForBackup and queues nothing.
                    if (rootList == null || rootList.Count() == 0 || olbu.OLBUViewModel.Instance.CheckFileSetComposition(true) == 0)
                    {
                        OLBUStatus.GetInstance().SetStatus(new OLBUStatusValue(OLBUStatusCode.NoFilesSelectedForBackup, String.Empty));
                        return OLBUStatusCode.NoFilesSelectedForBackup;
                    }

                    // numSetLists is also the next free slot in tempLists; numToBackup sums
                    // metadata entries across the loaded sets.
                    int numSetLists = 0;
                    long numToBackup = 0;

                    // Already known to be non-null here; the selection is saved to the remote
                    // preferences before loading.
                    if (rootList != null)
                    {
                        olbu.OLBUViewModel.SaveFileSetSettingsToQuickBase(rootList);
            
                        // RAMPLATEST - cancel before trying to do any work
                        m_backupImpl.CancelBackupOrRestore(false);

                        // RAMP2.1 UPDATE remove hard-coded iteration max
                        if (rootList.Count() > 0)
                        {
                            // The array is sized to every root set, but it is filled FenriVex
                            // sets first, then the others. Unfilled slots stay null, and
                            // BackupFileInternal skips null entries.
                            OLBUSetList[] tempLists = new OLBUSetList[rootList.Count()];

                            // RAMPPATCH40 CANCEL BACKUP NOW
                            #region Remove all un-existing files
                            try
                            {
                                // Pruning pass: each set is loaded and every entry for which
                                // File.Exists is false is removed, with a write after each
                                // removal. File.Exists is also false for directory paths and for
                                // paths the process cannot read.
                                foreach (string setListName in rootList)
                                {
                                    // RAMPPATCH36 - canceled BEFORE loading each setlist rather than after they are loaded
                                    if (TrapCancel()) { return OLBUStatusCode.BackupCancelled; }

                                    // Each pass loads its own fresh copy of the set, so changes
                                    // from the pruning pass are seen only through disk.
                                    OLBUSetList tempList = new OLBUSetList(WorkingDirectory);
                                    tempList.LoadBackupSetList(setListName);

                                    // Each entry is handled in its own try, so one bad entry does
                                    // not stop pruning the rest.
                                    foreach (string fileInfo in tempList.BackupFileList)
                                    {
                                        try
                                        {
                                            // Example: a set listing two files, one deleted, is
                                            // written once with the remaining file.
                                            if (!File.Exists(fileInfo))
                                            {
                                                // The write follows immediately, so each removal is
                                                // saved even if a later entry fails.
                                                tempList.RemoveFileOrFolderFromBackupList(fileInfo, false);
                                                tempList.WriteBackupSetToDisk();
                                            }
                                        }
                                        catch (Exception ex) { Logger.WriteToLog("Exception while removing file " + fileInfo
                                            + " from: " + tempList.BackupSetName, ex); }
                                    }
                                }
                            }
                            catch (Exception ex) { Logger.WriteToLog("Exception in Remove un-existing files", ex); }
                            #endregion

                            #region Load SetLists from QB
                            // Two loading passes fill tempLists with sets that pass
                            // IsFenriVexBackupSet first and all others second, so the worker backs
                            // those sets up before the rest.
                            try
                            {
                                // Any exception in this pass is logged and the remaining pass
                                // still runs, so the run may go ahead with only some sets loaded.
                                foreach (string setListName in rootList)
                                {
                                    if (TrapCancel()) { return OLBUStatusCode.BackupCancelled; } // CANCEL - FINAL STEP

                                    OLBUSetList tempList = new OLBUSetList(WorkingDirectory);
                                    tempList.LoadBackupSetList(setListName);

                                    // Only sets this test accepts are loaded in this pass.
                                    if (tempList.IsFenriVexBackupSet())
                                    {
                                        // Extra files are added to the loaded copy before it is
                                        // stored for the worker.
                                        tempList.AddAdditionalFiles();
                                        // The worker gets a list built from tempList through the
                                        // OLBUSetList constructor.
                                        tempLists[numSetLists] = new OLBUSetList(tempList);
                                        numToBackup += tempList.MetaDataForBackupSet.Count;
                                        numSetLists++;
                                    }
                                }

                                // Last cancel check after the first loading pass.
                                if (TrapCancel()) { return OLBUStatusCode.BackupCancelled; }
                            }
                            catch (Exception ex) { Logger.WriteToLog("Exception in load in QB setlists", ex); }
                            #endregion

                            #region Load SetLists from Custom
                            try
                            {
                                foreach (string setListName in rootList)
                                {
                                    if (TrapCancel()) { return OLBUStatusCode.BackupCancelled; } // CANCEL - FINAL STEP

                                    OLBUSetList tempList = new OLBUSetList(WorkingDirectory);
                                    tempList.LoadBackupSetList(setListName);

                                    // The complement of the first pass, so each root set is placed
                                    // exactly once when both passes finish.
                                    if (!tempList.IsFenriVexBackupSet())
                                    {
                                        tempList.AddAdditionalFiles();
                                        tempLists[numSetLists] = new OLBUSetList(tempList);
                                        numToBackup += tempList.MetaDataForBackupSet.Count;
                                        numSetLists++;
                                    }
                                }
                            }
                            catch (Exception ex) { Logger.WriteToLog("Exception in load in non QB setlists", ex); }
                            #endregion


                            // Requires at least one loaded set and a non-zero metadata count.
                            // Example: two sets whose metadata counts are both 0 give
                            // NoFilesSelectedForBackup.
                            if (numSetLists > 0 && numToBackup > 0)
                            {
                                // Final cancel check before the worker is queued.
                                if (TrapCancel()) { return OLBUStatusCode.BackupCancelled; }   // CANCEL - FINAL STEP BEFORE ASYNC THREAD

                                // tempLists is handed over as is, trailing null slots included,
                                // and the worker skips those.
                                BackupState state = new BackupState();

                                state.setLists = new OLBUSetList[tempLists.Count()];
                                state.setLists = tempLists;
                                // Null callbacks are allowed; the worker swaps in the empty
                                // defaults.
                                state.progCallBack = progCallBack;
                                state.progScanCallBack = progScanCallBack;
                                state.useShadowCopy = useShadowCopy;

                                // The started status is published before queueing. The worker and
                                // the line below then both set BackupInProgress, in no fixed
                                // order.
                                OLBUStatus.GetInstance().SetStatus(newStatus);

                                // The caller's useShadowCopy travels in the state but is
                                // overridden to true by the worker.
                                ThreadPool.QueueUserWorkItem(BackupFileInternal, state);

                                // The return value tells the caller only that the run was queued.
                                OLBUStatus.GetInstance().SetStatus(new OLBUStatusValue(OLBUStatusCode.BackupInProgress, String.Empty));
                                return OLBUStatusCode.BackupInProgress;
                            }

                            else
                            {
                                OLBUStatus.GetInstance().SetStatus(new OLBUStatusValue(OLBUStatusCode.NoFilesSelectedForBackup, String.Empty));
                                return OLBUStatusCode.NoFilesSelectedForBackup;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure in the steps above ends here and falls through to the BackupFailure
                // status below.
                Logger.WriteToLog("Exception in BackupAll", e);

                // Only an inner WebException yields connection-error texts; every other error is
                // published with blank text.
                if (e.InnerException != null)
                {
                    if (e.InnerException is System.Net.WebException)
                    {
                        strResult = olbu.OlbuMainWindow.GetInstance().GetStringResource("ConnectionErrorDisplay");
                        statusDisplay = olbu.OlbuMainWindow.GetInstance().GetStringResource("ConnectionErrorHistory");
                    }
                }
            }

            // Also reached without an exception when setup is not complete.
            OLBUStatus.GetInstance().SetStatus(new OLBUStatusValue(OLBUStatusCode.BackupFailure, statusDisplay, strResult));
            return OLBUStatusCode.BackupFailure;
        }       

        /// <summary>
        /// Runs the given jobs through the earlier-revision path with deleted files included. Every
        /// job needs a file list and backup times; the first job without them stops the rest.
        /// </summary>
        public void RestoreBatch(RestoreJob[] restoreJobs, OverwriteStatus overwriteStatus, ProgressCallback progCallBack)
        {
            RestoreState state = new RestoreState();
            state.restoreJobs = restoreJobs;
            state.overwriteStatus = overwriteStatus;
            state.progCallBack = progCallBack;
            // Always true for batch restores.
            state.restoreDeleted = true;
            // The earlier-revision adapter; a batch never uses the latest path.
            ThreadPool.QueueUserWorkItem(RestoreEarlierInternal, state);
        }

        /// <summary>
        /// Restores the latest revision of every set named by GetListOfBackupSets into one folder.
        /// Nothing is queued and nothing is reported when no sets are found.
        /// </summary>
        public void RestoreAll(string restoreFolder, OverwriteStatus overwriteStatus, ProgressCallback progCallBack)
        {
            // This call may rebuild local sets from preferences or the server when none exist
            // locally.
            String[] backupSets = GetListOfBackupSets();

            if (backupSets != null && backupSets.Count() > 0)
            {
                // One job per set, in the order the names were returned.
                RestoreJob[] restoreJobs = new RestoreJob[backupSets.Count()];

                int setNum = 0;
                foreach (String set in backupSets)
                {
                    // A null file list makes the worker fetch each set's current listing.
                    restoreJobs[setNum] = new RestoreJob(null, null, null, null, restoreFolder, set);
                    setNum++;
                }
                // Jobs without file lists restore the latest revision of every file in their set.
                ThreadPool.QueueUserWorkItem(RestoreLatestInternal, new RestoreState { restoreJobs = restoreJobs, overwriteStatus = overwriteStatus, progCallBack = progCallBack });
            }
        }

        /// <summary>
        /// Runs the solution login, then the IPP login, each only when it is missing or when
        /// forceReAuth is true. Errors are logged and rethrown.
        /// </summary>
        public bool Authenticate(bool forceReAuth)
        {
            // True when neither step runs. Otherwise it holds the result of the last step that
            // ran.
            bool returnVal = true;

            try
            {
                // The solution step runs first, and its result is kept only if the IPP step is
                // skipped.
                if (!m_authImpl.IsSolutionAuthenticationSetup() || forceReAuth)
                {
                    returnVal = m_authImpl.AuthenticateForSolution();
                }
                // Runs even when the solution step returned false.
                if (!m_authImpl.IsIPPAuthenticationSetup() || forceReAuth)
                {
                    returnVal = m_authImpl.AuthenticateForIPP();
                }
            }
            catch (Exception e)
            {
                if (e is OnlineBackupException)
                {
                    OnlineBackupException ole = (OnlineBackupException)e;
                    Logger.WriteToLog("Online Backup Exception :" + ole.Message + " Error code: " + "0x" + ole.ErrorCode.ToString("X").PadLeft(8, '0') +
                                   " Source: " + ole.ExceptionSource, ole);
                }
                else
                {
                    Logger.WriteToLog("Unable to authenticate: ", e);
                }
                // Rethrown unchanged after logging.
                throw;
            }
            
            // Example: solution missing and IPP present, so the solution step's result is
            // returned.
            return returnVal;
        }

        /// <summary>
        /// Requests a cancel only while a backup or restore is flagged, or when forced. The workers
        /// see it at their next check between sets or as a cancel error from the solution.
        /// </summary>
        public void CancelCurrentOLBUOperation(bool forceCancel)
        {
            // Without force and with nothing running, the call does nothing.
            if (m_backupInProgress || m_restoreInProgress || forceCancel)
            {
                m_backupImpl.CancelBackupOrRestore(true);
            }
        }

        /// <summary>
        /// Reads the solution's cancel state, which the workers also poll between sets.
        /// </summary>
        public bool IsCurrentOLBUOperationCancelled()
        {
            return m_backupImpl.IsCanceledByUser();
        }

        /// <summary>
        /// Both workers call this at start, so a cancel left from an earlier run does not carry
        /// over.
        /// </summary>
        public void ResetOperationCancelledState()
        {
            m_backupImpl.ResetBackupOrRestoreCancelled();
        }

        /// <summary>
        /// Empty default used when a caller passes no progress callback.
        /// </summary>
        public void DefaultProgressCallback(UInt64 bytesToTransfer, UInt64 bytesCompleted, String setName)
        {
        }

        /// <summary>
        /// Empty default for scan progress.
        /// </summary>
        public void DefaultProgressScanCallback(string folder, string file, UInt64 bytesToTransfer, UInt64 bytesCompleted, String setName)
        {
        }

        /// <summary>
        ///  Checks the subscription status (OLBU + IPP) and returns true upon either set up notifications/triggers if
        ///  plan level has changed OR if plan has expired, a timer will be set up to trigger a check later 
        /// </summary>
        public bool CheckSubscriptionStatus(OLBUPersistedSettings settings)
        {
            // Needs all four stored IPP tokens to be non-empty before anything happens. Otherwise
            // it returns false without a network call.
            bool retVal = false;

            if (!string.IsNullOrEmpty(settings.IPPAccessToken) &&
                !string.IsNullOrEmpty(settings.IPPAccessTokenSecret) &&
                !string.IsNullOrEmpty(settings.IPPRequestToken) &&
                !string.IsNullOrEmpty(settings.IPPRequestTokenSecret))
            {
                // Forces a fresh billing query regardless of cache age.
                OnlineBackupEntitlements newEntitlement = GetUserEntitlement(OnlineBackupManager.EntitlementCheck.ForceRead);

                // Only these two plan values start the schedule. Any other result, including
                // MultiPC and Unknown, returns false and changes nothing.
                if (newEntitlement == OnlineBackupEntitlements.EntirePC ||
                    newEntitlement == OnlineBackupEntitlements.FenriVexOnly)
                {
                    retVal = true;
                    // Saves the fetched plan, so a downgrade from one of the two plans to the
                    // other is picked up.
                    settings.CurrentEntitlement = newEntitlement;    // update to plan type (QB only or entire PC) in case of edge case downgrade scenario

                    // entitled to use service - start schedulers 
                    IDPSchedulerConfiguration schedule = IDPSchedulerConfiguration.Instance;

                    DateTime nextBackup = DateTime.MinValue;

                    // With no schedule, the next backup is booked five minutes from now.
                    if (!schedule.GetNextScheduledBackup(out nextBackup))
                    {
                        nextBackup = DateTime.Now + new TimeSpan(0, 5, 0);
                        schedule.ScheduleNextBackup(nextBackup);
                        settings.NextBackupTime = nextBackup;
                    }

                    // A past-due time is moved forward in whole days until it lies in the future.
                    // Example: due Monday 10:00, now Wednesday 13:00, gives Thursday 10:00.
                    if (nextBackup < DateTime.Now) // past due backup 
                    {
                        // Adds one day per iteration, keeping the original time of day.
                        for (; nextBackup.CompareTo(DateTime.Now) < 0; nextBackup += new TimeSpan(1, 0, 0, 0))
                        {
                        }
                        // The moved time is booked and also stored in settings.
                        schedule.ScheduleNextBackup(nextBackup);
                        settings.NextBackupTime = nextBackup;
                    }

                    // Marks setup complete even when the plan was set up outside this
                    // application's wizard.
                    settings.SetupComplete = true; // in case we are in edge case setup of online services Plan Only, set setupcomplete to true - boost straight to 2nd run screen
                    settings.WriteDataToDisk();

                    // Published after the settings are saved.
                    OLBUStatus.GetInstance().SetStatus(new OLBUStatusValue(OLBUStatusCode.SetupComplete));
                }
            }

            return retVal;
        }

        /// <summary>
        /// Shortcut that never falls back to the cached plan on network errors.
        /// </summary>
        public OnlineBackupEntitlements GetUserEntitlement(EntitlementCheck forceCheck)
        {
            return GetUserEntitlement(forceCheck,false);            
        }

        /// <summary>
        /// Returns the stored plan unless a fresh read is needed: a forced read, an Unknown stored
        /// value, a last check more than 24 hours ago, or the IgnoreEntitlementCache debug
        /// property. The stored CurrentEntitlement is not changed here; callers decide whether to
        /// save the result.
        /// </summary>
        public OnlineBackupEntitlements GetUserEntitlement(EntitlementCheck forceCheck, bool useCachedOnError)
        {            
            // Starts from the stored plan, which is returned as is when no fresh read happens.
            OnlineBackupEntitlements retVal = m_settings.CurrentEntitlement;            
            
            //Read debug property to bypass the cache
            bool bIgnoreEntitlementCache = OLBUDebugProperties.GetOLBUPropertyBool("IgnoreEntitlementCache", false);
            // True whenever a fresh read is needed, under any of the four conditions.
            bool bEntitlementCacheExpired = false;

            // Example: last check 25 hours ago with UseCachedValue, so a fresh read is made.
            if ((forceCheck == EntitlementCheck.ForceRead) ||
                (retVal == OnlineBackupEntitlements.Unknown) ||
                (DateTime.Now - m_settings.LastEntitlementCheckDate > ENTITLEMENT_EXPIRY_TIME_SPAN) || bIgnoreEntitlementCache)
            {
                bEntitlementCacheExpired = true;
            }

            if (bEntitlementCacheExpired)
            {
                // useCachedOnError decides both the retry count and whether a failed read may fall
                // back to the stored plan.
                retVal = GetUserEntitlementInternal(useCachedOnError);
            }

            return retVal;
        }       

        /// <summary>
        /// Before reading, a stored paid plan may skip the check until a configured date. The date
        /// comes from the SkipCheckEntitlementDate debug property or, failing that, from the server
        /// expression SKIP_ENTITLEMENT_DATE. Otherwise the read runs with one retry when cached
        /// fallback is allowed and two when it is not.
        /// </summary>
        private OnlineBackupEntitlements GetUserEntitlementInternal(bool useCachedOnError)
        {
            // Stays empty when there is no stored paid plan, so no skip is possible.
            string skipEntitlementDate = "";
            DateTime skipUntilDate = DateTime.MinValue;

            // The skip applies only when this stored value is one of the two paid plans tested
            // below.
            OnlineBackupEntitlements prevEntitlement = m_settings.CurrentEntitlement;

            // GRAPH: user cancel IDP -> user choose QB Plus to agree survey -> 1st time QB backup
            //                        -> user choose "i do not agree" to the survey -> user Reinstall IDP                        
            if (prevEntitlement == OnlineBackupEntitlements.EntirePC || prevEntitlement == OnlineBackupEntitlements.FenriVexOnly)
            {
                try
                {
                    // The debug property takes priority over the server expression.
                    skipEntitlementDate = OLBUDebugProperties.GetOLBUProperty("SkipCheckEntitlementDate");
                    if (String.IsNullOrEmpty(skipEntitlementDate))
                    {
                        // Fetched with the expression helper's default cache behaviour.
                        skipEntitlementDate = CSUtils.GetExpressionFromServer("SKIP_ENTITLEMENT_DATE");
                    }
                }
                catch (Exception ex) { Logger.WriteToLog("Could not get SKIP_ENTITLEMENT_DATE", ex); }

                // A parse failure is logged and leaves skipUntilDate at MinValue, which never
                // skips.
                if (!String.IsNullOrEmpty(skipEntitlementDate))
                {
                    try
                    {
                        // Parsed with the current culture's date rules.
                        skipUntilDate = DateTime.Parse(skipEntitlementDate);
                    }
                    catch (Exception ex) { Logger.WriteToLog("Coulp not Parse SkipEntitlementDate value from the server", ex); }
                }
            }
            
            // Example: the skip date is next Friday and the stored plan is paid, so the stored
            // plan is returned without any network call.
            if (DateTime.Now < skipUntilDate)
            {
                // Checked again because skipUntilDate is only set inside the paid-plan branch
                // above.
                if (prevEntitlement == OnlineBackupEntitlements.EntirePC || prevEntitlement == OnlineBackupEntitlements.FenriVexOnly)
                {
                    OnlineBackup.Utilities.OmnitureTracking.trackEvent(
                            OnlineBackup.Utilities.OmnitureTracking.EventToTrack.EntitlementClient,
                            "Skipped", "SkipEntitlementDate " + skipUntilDate.ToString());

                    // The log records that the cached plan was used instead of a server read.
                    Logger.WriteToLog("SkipEntitlementDate:" + skipUntilDate.ToString() + " GetUserEntitlementInternal will use the cache value.");
                    return prevEntitlement;
                }
            }

            // Example: useCachedOnError false gives retryCount 2, which means up to three reads,
            // 15 seconds apart.
            return GetUserEntitlementInternal((useCachedOnError? IPP_ENTITLEMENT_MAX_RETRY_FOR_USE_CACHED : IPP_ENTITLEMENT_MAX_RETRY), useCachedOnError);
        }

        /// <summary>
        /// Two server calls: billing status, then plan values. Only a status of OK or GRACE goes on
        /// to map the plan name. A web failure retries by calling GetUserEntitlementInternal with
        /// one fewer retry. When retries run out it either falls back to the stored plan or throws,
        /// depending on the deferral limits. entitlementChecked starts true and becomes false only
        /// on a fallback or another exception.
        /// </summary>
        private OnlineBackupEntitlements GetUserEntitlementManagedInternal(int retryCount, bool useCachedOnError, out bool entitlementChecked)
        {
            OnlineBackupEntitlements retVal = OnlineBackupEntitlements.Unknown;            
            // Left true on the retry path as well, because that path returns the nested call's
            // value directly.
            entitlementChecked = true;

            try
            {
                Logger.WriteToLog("Checking User Billing info.");

                string status = string.Empty;
                int ippbillresult = 0;
                string errmsg = "";

                // This inner try only tracks and logs before rethrowing; the outer catches below
                // decide the outcome.
                try
                {
                    // The billing status string is empty when the helper reports an error through
                    // ippbillresult.
                    status = CSUtils.GetBillingStatusManaged(out ippbillresult, out errmsg);

                    // Error codes are examined only when no status string came back.
                    if (String.IsNullOrEmpty(status) && ippbillresult != 0)
                    {
                        switch (ippbillresult)
                        {
                           // Code 100 maps to NotSubscribed and publishes the not-subscribed
                           // status.
                           case 100:
                            Logger.WriteToLog("No plans exist for this application.");
                            retVal = OnlineBackupEntitlements.NotSubscribed;
                            OLBUStatus.GetInstance().SetStatus(new OLBUStatusValue(OLBUStatusCode.UserNotSubscribed, "No NorvaTo plan exists for this user"));                            
                            break;
                           // Code 2 maps to Canceled and publishes the cancelled-subscription
                           // status.
                           case 2:
                            Logger.WriteToLog("User has cancelled this application.");
                            retVal = OnlineBackupEntitlements.Canceled;
                            OLBUStatus.GetInstance().SetStatus(new OLBUStatusValue(OLBUStatusCode.UserCancelledSubscription, String.Empty));
                            break;
                            // Codes 152 and 280 map to Expired with the "no longer active" text.
                            case 152:
                            case 280:
                              Logger.WriteToLog("User's application has been suspended.");
                              retVal = OnlineBackupEntitlements.Expired;
                              OLBUStatus.GetInstance().SetStatus(new OLBUStatusValue(OLBUStatusCode.UserNotSubscribed, "NorvaTo no longer active."));                            
                              break;
 
                            // Code 151 maps to Expired with the "plan has expired" text.
                            case 151:
                              Logger.WriteToLog("User's application has been suspended.");
                              retVal = OnlineBackupEntitlements.Expired;
                              OLBUStatus.GetInstance().SetStatus(new OLBUStatusValue(OLBUStatusCode.UserNotSubscribed, "NorvaTo plan has expired."));                            

                              break;

                           // Code 3 only logs and leaves the plan Unknown; no status is published.
                           case 3:
                            {
                                string errmsg1 = "This user has not been granted permission to use this application: Error code: " + "0x" + ippbillresult.ToString("X").PadLeft(8, '0') + " " + errmsg;
                                Logger.WriteToLog(errmsg1);
                                retVal = OnlineBackupEntitlements.Unknown;
                            }
                            break;
                            // Any other code becomes a WebException so that the retry logic in the
                            // outer catch handles it.
                            default:
                            {
                                String status1 = "IPP error in Entitlement check: Error code: " + "0x" + ippbillresult.ToString("X").PadLeft(8, '0') + " " + errmsg;
                                Logger.WriteToLog(status1);
                                retVal = OnlineBackupEntitlements.Unknown;
                                // Thrown inside this try: the inner catch tracks and rethrows it,
                                // and the WebException catch below retries.
                                throw new System.Net.WebException(status1);
                            }
                        }
                    }

                }
                catch (Exception e_imp)
                {
                    // Tracked as a failure of the first call before the exception moves on.
                    OnlineBackup.Utilities.OmnitureTracking.trackEvent(
                        OnlineBackup.Utilities.OmnitureTracking.EventToTrack.EntitlementClient,
                        OnlineBackup.Utilities.OmnitureTracking.EventToTrackOperation.First,
                        OnlineBackup.Utilities.OmnitureTracking.EventToTrackResult.Exception
                        );
                    Logger.WriteToLog("Error getting Billing Status", e_imp);
                    // Rethrown so the outer handlers choose between retry, fallback and Unknown.
                    throw;
                }

                // Sent even when a code above already decided the plan, because only thrown errors
                // skip it.
                OnlineBackup.Utilities.OmnitureTracking.trackEvent(
                    OnlineBackup.Utilities.OmnitureTracking.EventToTrack.EntitlementClient,
                    OnlineBackup.Utilities.OmnitureTracking.EventToTrackOperation.First,
                    OnlineBackup.Utilities.OmnitureTracking.EventToTrackResult.Success
                    );

                // The comparison ignores case. Any other status, including an empty one after a
                // handled code, goes to the cancelled-subscription branch below.
                if (status != null &&
                    (status.Equals("OK", StringComparison.CurrentCultureIgnoreCase) ||
                    status.Equals("GRACE", StringComparison.CurrentCultureIgnoreCase)))
                {
                    Logger.WriteToLog("User has active plan, checking entitlement.");
                    string currentplanname = string.Empty;
                    // Inner try for the second call; it tracks, logs and rethrows like the first.
                    try
                    {
                        // Returns the plan name; a nonzero code below can decide the result
                        // without it.
                        currentplanname = CSUtils.GetEntitlementValuesManaged(out ippbillresult, out errmsg);

                        // The same code mapping as the billing call, except that codes 280 and 3
                        // set nothing here.
                        if (ippbillresult != 0)
                        {
                            switch (ippbillresult)
                            {
                             case 100:
                              //log the error message
                                Logger.WriteToLog("No plans exist for this application.");
                                retVal = OnlineBackupEntitlements.NotSubscribed;
                                OLBUStatus.GetInstance().SetStatus(new OLBUStatusValue(OLBUStatusCode.UserNotSubscribed, "No NorvaTo plan exists for this user"));
                              break;

                            case 2:
                              Logger.WriteToLog("User has cancelled this application.");
                              retVal = OnlineBackupEntitlements.Canceled;
                              OLBUStatus.GetInstance().SetStatus(new OLBUStatusValue(OLBUStatusCode.UserCancelledSubscription, String.Empty));

                              break;

                              case 152:
                              Logger.WriteToLog("User's application has been suspended.");
                              retVal = OnlineBackupEntitlements.Expired;
                              OLBUStatus.GetInstance().SetStatus(new OLBUStatusValue(OLBUStatusCode.UserNotSubscribed, "NorvaTo no longer active."));
                              break;

                            
                              case 151:
                              Logger.WriteToLog("User's application has been suspended.");
                              OLBUStatus.GetInstance().SetStatus(new OLBUStatusValue(OLBUStatusCode.UserNotSubscribed, "NorvaTo plan has expired."));
                              retVal = OnlineBackupEntitlements.Expired;

                              break;

                              // Code 3 only logs and leaves retVal Unknown, so the plan-name
                              // mapping below still runs.
                              case 3:
                                Logger.WriteToLog("This user has not been granted permission to use this application.");
                                break;
                              // Any other code is raised as a WebException so the retry logic
                              // handles it.
                              default:
                              {                                                                
                                String userNotEntitlementMesg = "IPP error in Entitlement check: Error code: " + "0x" + ippbillresult.ToString("X").PadLeft(8, '0') + "  " + errmsg;
                                Logger.WriteToLog(userNotEntitlementMesg);
                                // Thrown inside the inner try, then tracked and rethrown to the
                                // retry handler.
                                throw new System.Net.WebException(userNotEntitlementMesg);
                              }
                            }
                        }

                    }
                    catch (Exception e_imp)
                    {
                        OnlineBackup.Utilities.OmnitureTracking.trackEvent(
                            OnlineBackup.Utilities.OmnitureTracking.EventToTrack.EntitlementClient,
                            OnlineBackup.Utilities.OmnitureTracking.EventToTrackOperation.Second,
                            OnlineBackup.Utilities.OmnitureTracking.EventToTrackResult.Exception
                            );
                        Logger.WriteToLog("Error checking Entitlement", e_imp);
                        // Rethrown so the outer catch decides the outcome.
                        throw;
                    }

                    OnlineBackup.Utilities.OmnitureTracking.trackEvent(
                        OnlineBackup.Utilities.OmnitureTracking.EventToTrack.EntitlementClient,
                        OnlineBackup.Utilities.OmnitureTracking.EventToTrackOperation.Second,
                        OnlineBackup.Utilities.OmnitureTracking.EventToTrackResult.Success
                        );

                    // Plan names are mapped only when no error code has decided the result.
                    if (retVal == OnlineBackupEntitlements.Unknown)
                    {
                        // Exact, case-sensitive matches map to the three plan values.
                        switch (currentplanname)
                        {
                            case "Company Data":
                                retVal = OnlineBackupEntitlements.FenriVexOnly;
                                break;
                            case "Entire PC":
                                retVal = OnlineBackupEntitlements.EntirePC;
                                break;
                            case "Multi-PC":
                                retVal = OnlineBackupEntitlements.MultiPC;
                                break;
                            // Any other name containing "Expired" means Expired. Anything else is
                            // thrown as OnlineBackupException, which the general catch below turns
                            // into Unknown with entitlementChecked false.
                            default:
                                {
                                    if (currentplanname.Contains("Expired"))
                                    {
                                        retVal = OnlineBackupEntitlements.Expired;
                                    }
                                    else
                                    {
                                        Logger.WriteToLog("Unexpected plan name: " + currentplanname);
                                        // Thrown outside the inner try, so it goes straight to the
                                        // general handler at the end of this method.
                                        throw new OnlineBackupException("Unrecognized Plan Name: " + currentplanname);
                                    }
                                    break;
                                }
                        }
                    }

                    // User details are fetched only once per process: while the UserEmail global
                    // parameter holds a value, this is skipped.
                    Object e = ExpressionEvaluator.GetInstance().GetGlobalParam("UserEmail");
                    if (e == null || String.IsNullOrEmpty((String)e))
                    {
                        try
                        {
                            // A failure to fetch user details is only logged and does not affect
                            // the plan result.
                            OnlineBackup.Utilities.CSUtils.IAUserInfo info = OnlineBackup.Utilities.CSUtils.GetCurrentUserInfoManaged();

                            if (info != null)
                            {
                                if (!String.IsNullOrEmpty(info.Email))
                                {
                                    // The three global parameters are registered only when an
                                    // email is present.
                                    ExpressionEvaluator.GetInstance().AddGlobalParam("UserLogin", info.Login);
                                    ExpressionEvaluator.GetInstance().AddGlobalParam("UserEmail", info.Email);
                                    ExpressionEvaluator.GetInstance().AddGlobalParam("UserName", info.FirstName + " " + info.LastName);

                                    // Read user info from IA when there is a changed
                                    m_settings.UserLogin = info.Login;
                                    // Name is first and last name joined by one space; the
                                    // settings are saved immediately after.
                                    m_settings.UserName = info.FirstName + " " + info.LastName;
                                    m_settings.UserEmail = info.Email;

                                    m_settings.WriteDataToDisk();
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.WriteToLog("Error retrieving user email", ex);
                        }
                    }

                    // Logged for every status of OK or GRACE, including when an error code left
                    // the plan Unknown.
                    Logger.WriteToLog("Valid plan detected: " + retVal.ToString());
                }
                else
                {
                    // Any status other than OK or GRACE is logged and reported as a cancelled
                    // subscription; retVal stays as set above, Unknown when no code applied.
                    Logger.WriteToLog("User has canceled their subscription, Billing status: {0}", status, OLBULogLevel.INFO);
                    // set the OLBU's status
                    OLBUStatus.GetInstance().SetStatus(new OLBUStatusValue(OLBUStatusCode.UserCancelledSubscription, String.Empty));
                }

            }
            catch (System.Net.WebException ex)
            {
                // do retry here
                if (retryCount > 0)
                {
                    // wait for 15 seconds before next attempt
                    Logger.WriteToLog("WebException in Entitlement check, Retry:" + Convert.ToString(retryCount), ex);
                    // Blocks the calling thread for 15 seconds before retrying, and that thread
                    // may be a backup or restore worker.
                    System.Threading.Thread.Sleep(15000);
                    // The nested call makes its own settings updates and write. Its result is
                    // returned directly, and this level's entitlementChecked stays true.
                    return GetUserEntitlementInternal(retryCount = retryCount - 1, useCachedOnError);
                }
                else
                {                    
                    // Fallback to the stored plan only when the caller allowed it, there have been
                    // no more than 50 deferrals, and no more than 5 whole days have passed since
                    // the last real check. Example: 10 deferrals and 3 days, so fall back; 51
                    // deferrals or 6 days, so throw.
                    if (!useCachedOnError 
                        || m_settings.EntitlementCheckDeferredCount > ENTITLEMENT_CHECK_DEFER_MAX_ATTEMPTS
                        || DateTime.Now.Subtract(m_settings.LastEntitlementCheckDate).Days > ENTITLEMENT_CHECK_DEFER_MAX_DAYS)
                    {
                        // Logged with the remaining retry count, which is 0 here.
                        Logger.WriteToLog("WebException in Entitlement Check: " + Convert.ToString(retryCount), ex);

                        // set the OLBU's status
                        OLBUStatus.GetInstance().SetStatus(new OLBUStatusValue(OLBUStatusCode.CannotAccessServer, String.Empty));

                        // This is thrown from inside a catch, so it leaves this method.
                        // GetUserEntitlementInternal's general handler then catches it, logs it,
                        // counts a deferral and returns Unknown, after CannotAccessServer has been
                        // published.
                        throw new OnlineBackupException("Exception getting Entitlement Status", ex,
                            (UInt32)OnlineBackupError.ONLINE_BACKUP_CONNECTION_UNAVAILABLE, "OnlineBackupManager.GetUserEntitlementInternal");
                    }
                    else
                    {
                        // Marks the result as deferred, so the caller increments the deferred
                        // count instead of recording a check.
                        entitlementChecked = false;    
                        // The stored plan is returned unchanged as the fallback.
                        retVal = m_settings.CurrentEntitlement;
                    }
                }
            }
            catch (Exception e)
            {
                // Any other failure, such as an unrecognised plan name, returns Unknown and counts
                // as a deferral.
                entitlementChecked = false;    
                Logger.WriteToLog("Exception in Entitlement check:", e);                
            }

            // Unknown unless a code, a plan name or the fallback set it.
            return retVal;
        }


        /// <summary>
        /// Wraps the read and then keeps the bookkeeping: a real check stores the time and resets
        /// the deferred count, while a deferral increments the count. It also refreshes the
        /// subscription expiry date and saves settings. Each nested retry level does all of this
        /// once.
        /// </summary>
        private OnlineBackupEntitlements GetUserEntitlementInternal(int retryCount, bool useCachedOnError)
        {
            // Stays Unknown when the read throws something other than a handled WebException.
            OnlineBackupEntitlements retVal = OnlineBackupEntitlements.Unknown;
            // Overwritten by the out parameter when the read returns normally.
            bool entitlementChecked = true;

            try
            {
                // Retries normally happen inside this call; the catches below handle what escapes
                // it.
                retVal = GetUserEntitlementManagedInternal(retryCount, useCachedOnError, out entitlementChecked);
            }
            catch (System.Net.WebException ex)
            {
                // do retry here
                if (retryCount > 0)
                {
                    // wait for 15 seconds before next attempt
                    Logger.WriteToLog("WebException in Entitlement check, Retry:" + Convert.ToString(retryCount), ex);
                    // Same 15-second wait and recursion as in the read method.
                    System.Threading.Thread.Sleep(15000);
                    // The nested call does its own bookkeeping and write before returning here.
                    return GetUserEntitlementInternal(retryCount = retryCount - 1, useCachedOnError);
                }
                else
                {                    
                    // Same deferral limits: more than 50 deferrals or more than 5 whole days ends
                    // the fallback.
                    if (!useCachedOnError 
                        || m_settings.EntitlementCheckDeferredCount > ENTITLEMENT_CHECK_DEFER_MAX_ATTEMPTS
                        || DateTime.Now.Subtract(m_settings.LastEntitlementCheckDate).Days > ENTITLEMENT_CHECK_DEFER_MAX_DAYS)
                    {
                        Logger.WriteToLog("WebException in Entitlement Check: " + Convert.ToString(retryCount), ex);

                        // set the OLBU's status
                        OLBUStatus.GetInstance().SetStatus(new OLBUStatusValue(OLBUStatusCode.CannotAccessServer, String.Empty));

                        // Thrown out of this method to the caller after CannotAccessServer is
                        // published.
                        throw new OnlineBackupException("Exception getting Entitlement Status", ex,
                            (UInt32)OnlineBackupError.ONLINE_BACKUP_CONNECTION_UNAVAILABLE, "OnlineBackupManager.GetUserEntitlementInternal");
                    }
                    else
                    {
                        entitlementChecked = false;    
                        retVal = m_settings.CurrentEntitlement;
                    }
                }
            }
            catch (Exception e)
            {
                // Includes the OnlineBackupException raised by the read method when the deferral
                // limits are exceeded.
                entitlementChecked = false;    
                Logger.WriteToLog("Exception in Entitlement check:", e);                
            }

            // If not deferring, then update entitlement date. Otherwise, update another counter
            if (entitlementChecked)
            {
                // Starts a new 24-hour cache window for GetUserEntitlement.
                m_settings.LastEntitlementCheckDate = DateTime.Now;
                // A real check clears the deferral count that bounds the fallback.
                m_settings.EntitlementCheckDeferredCount = 0;
            }
            else
            {
                // Counts toward the 50-deferral limit checked on the next failure.
                m_settings.EntitlementCheckDeferredCount = m_settings.EntitlementCheckDeferredCount + 1;
            }

            // get the subscription expiration date - need to do here due to managed code differences
            try
            {
                // Read on every check; an empty result leaves the stored date unchanged.
                string subExprDate = CSUtils.GetSubscriptionExpirationDate();

                if (!String.IsNullOrEmpty(subExprDate))
                {
                    // A parse error is caught below and only logged.
                    m_settings.SubscriptionExpirationDate = DateTime.Parse(subExprDate);                     
                }                
            }
            catch (Exception e) { Logger.WriteToLog("Error getting subscription expire date", e); }

            // Saves the check time or deferral count together with any new expiry date.
            m_settings.WriteDataToDisk();

            return retVal;
        }

        /// <summary>
        /// Passed straight to the authentication object.
        /// </summary>
        public String GetIPPRequestToken()
        {
            return m_authImpl.GetIPPRequestToken();
        }

        /// <summary>
        /// A null verifier returns false without calling the authentication object.
        /// </summary>
        public bool SetupIPPConnection(String IPPVerifier)
        {
            bool stat = false;

            // Only a non-null verifier reaches the connection setup.
            if (IPPVerifier != null)
            {
                stat = m_authImpl.SetupIPPConnection(IPPVerifier);
            }

            // Only after a successful connection is the plan read fresh and saved.
            if (stat)
            {
                // A forced read; any network fallback rules still apply inside it.
                m_settings.CurrentEntitlement = GetUserEntitlement(OnlineBackupManager.EntitlementCheck.ForceRead);
                m_settings.WriteDataToDisk();
            }

            return stat;            
        }

        /// <summary>
        /// Passed straight to the authentication object.
        /// </summary>
        public String GetSolutionRequestToken()
        {    
            return m_authImpl.GetSolutionRequestToken();
        }

        /// <summary>
        /// Null means a silent login with the stored values; a non-null verifier completes an
        /// interactive login.
        /// </summary>
        public bool SetupSolutionAuthentication(String solutionVerifier)
        {                        
            // If verifier is null, this is our attempt to fetch the credentials without 
            // user involvement - we just fetch the values that should already have been 
            // stored in the repository...
            if (solutionVerifier == null)
            {
                // Uses the values already stored, without asking the user.
                return m_authImpl.AuthenticateForSolution();            
            }

            // A verifier from the user completes the solution connection.
            return m_authImpl.SetupSolutionConnection(solutionVerifier);
        }

        /// <summary>
        /// True only when both logins are set up.
        /// </summary>
        public bool IsAuthenticationComplete()
        {
            // Both checks are made on the authentication object on every call; nothing is cached
            // here.
            return ((m_authImpl.IsIPPAuthenticationSetup() && m_authImpl.IsSolutionAuthenticationSetup()));
        }

        /// <summary>
        /// Passed straight to the authentication object.
        /// </summary>
        public bool IsIPPAuthenticationSetup()
        {
            return m_authImpl.IsIPPAuthenticationSetup();
        }

        /// <summary>
        /// Passed straight to the authentication object.
        /// </summary>
        public bool IsSolutionAuthenticationSetup()
        {
            return m_authImpl.IsSolutionAuthenticationSetup();
        }

        #endregion Public Interface Definition

        #region Private Methods

        /// <summary>
        /// Order: IPP login, solution login, entitlement, then, for manual or scheduled backups on
        /// the single-data-set plan, the set count and tier check. Interactive actions may prompt
        /// for a missing login; scheduled backups never prompt and fail with a status instead.
        /// </summary>
        private bool VerifyCanPerformOLBUAction(OnlineBackupAction action)
        {
            // Each stage runs only while the earlier ones have passed.
            bool result = true;

            // do is this first, in case we need to reauth a scheduled backup
            if (!m_authImpl.IsIPPAuthenticationSetup())
            {
                // Any action other than a scheduled backup may start the interactive IPP login.
                if (action != OnlineBackupAction.ScheduledBackup)
                {
                    result = m_authImpl.AuthenticateForIPP();
                }
                else
                {
                    // A scheduled backup publishes IPPAuthenticationNeeded and stops here.
                    OLBUStatus.GetInstance().SetStatus(new OLBUStatusValue(OLBUStatusCode.IPPAuthenticationNeeded, String.Empty));
                    Logger.WriteToLog("IPP Authentication required during scheduled backup.  Must authenticate to continue.");
                    result = false;
                }
            }
            // Skipped when the IPP stage has already failed.
            if (result && !m_authImpl.IsSolutionAuthenticationSetup())
            {
                // Interactive actions may start the solution login.
                if (action != OnlineBackupAction.ScheduledBackup)
                {
                    result = m_authImpl.AuthenticateForSolution();
                }
                else
                {
                    // A scheduled backup fails with SolutionAuthenticationNeeded instead.
                    result = false;
                    OLBUStatus.GetInstance().SetStatus(new OLBUStatusValue(OLBUStatusCode.SolutionAuthenticationNeeded, String.Empty));
                    Logger.WriteToLog("Solution authentication required during scheduled backup.  Must authenticate to continue.");
                }
            }
            
            // The entitlement stage runs only after both logins are in place.
            if (result)
            {
                // May read the plan from the server or use the stored one, and may publish
                // EntitlementChanged.
                result = CheckEntitlement(action);
            }

            // for backup, we need to verify that the number of filesets do not
            // exceed the tiers entitlement
            if (result)
            {
                // The tier check applies to backups started through BackupAll, manual or
                // scheduled; single-set backups use a different action.
                if (action == OnlineBackupAction.ManualBackupAll ||
                    action == OnlineBackupAction.ScheduledBackup)
                {
                    // On the FenriVex-only plan, more than one set blocks backup. A single set
                    // must also pass the Tier1 check.
                    if (m_settings.CurrentEntitlement == OnlineBackupEntitlements.FenriVexOnly)
                    {
                        // check for more than one set
                        String[] rootList = GetListOfBackupSets();
                        // A null list, or an empty one, leaves result true.
                        if (rootList != null)
                        {
                            // Example: two root sets on this plan refuse the backup and publish
                            // EntitlementChanged.
                            if (rootList.Count() > 1)
                            {
                                result = false;
                            }
                            else
                            {
                                // With exactly one set, the result comes from that set's tier
                                // check.
                                foreach (string setListName in rootList)
                                {
                                    // Uses the constant working path, which is the same default
                                    // that WorkingDirectory starts from.
                                    OLBUSetList tempList = new OLBUSetList(OnlineBackupConstants.WorkingPath);
                                    tempList.LoadBackupSetList(setListName);

                                    // check for a single set in the PC, lets check to see if it meets QB reqs for backup
                                    result = tempList.IsSetListTier1Compliant();
                                }                                
                            }
                        }

                        // A refusal is logged and published as EntitlementChanged.
                        if (!result)
                        {
                            Logger.WriteToLog("User's QB only plan does not entitle them to Backup this set of files.");
                            OLBUStatus.GetInstance().SetStatus(new OLBUStatusValue(OLBUStatusCode.EntitlementChanged, String.Empty));
                        }
                    }
                }
            }

            // True only when every stage that ran passed.
            return result;
        }

        /// <summary>
        /// Allows an action when the plan is a valid one. Restores additionally require the fetched
        /// plan to be at least the stored one in the enum's order. When the fetched plan differs
        /// from the stored one and is not Unknown, it publishes EntitlementChanged and saves the
        /// new plan.
        /// </summary>
        private bool CheckEntitlement(OnlineBackupAction action)
        {
            // False unless the fetched plan passes the checks below.
            bool result = false;

            // Uses the cache and allows falling back to the stored plan on network errors, so
            // short server outages do not block backups.
            OnlineBackupEntitlements ent = GetUserEntitlement(EntitlementCheck.UseCachedValue,true);
            // The stored plan read after the fetch; GetUserEntitlement does not update it.
            OnlineBackupEntitlements currEnt = m_settings.CurrentEntitlement;

            // NotSubscribed, Canceled, Expired and Unknown all refuse every action.
            if (ent != OnlineBackupEntitlements.NotSubscribed &&
                ent != OnlineBackupEntitlements.Canceled &&
                ent != OnlineBackupEntitlements.Expired &&
                ent != OnlineBackupEntitlements.Unknown)
            {
                // For restore and only allow if ent >= currEnt
                if (action == OnlineBackupAction.Restore)
                {
                    // Compares the enum values' order. Example: a fetched plan equal to the stored
                    // one passes.
                    if (ent >= currEnt)
                    {
                        result = true;
                    }
                }
                // For other operations, always allow to do what was done previously
                else
                {
                    // Backups and other actions need only a valid plan.
                    result = true;
                }
            }

            // Example: stored Unknown and fetched EntirePC publish the change and store EntirePC.
            // A fetched Unknown never overwrites the stored value.
            if (currEnt != ent && ent != OnlineBackupEntitlements.Unknown)
            {
                OLBUStatus.GetInstance().SetStatus(new OLBUStatusValue(OLBUStatusCode.EntitlementChanged, String.Empty));
                Logger.WriteToLog("Change in entitlement detected. Was: " + currEnt.ToString() + " Now is: " + ent.ToString());

                // Saved at once, so the next check compares against the new plan.
                m_settings.CurrentEntitlement = ent;
                m_settings.WriteDataToDisk();
            }

            return result;
        }

        //IDP-1038 Do this to avoid continous retries.
        public void purgeDataOnDowngrade()
        {
            // Asks the server for every set and deletes each one entirely, locally and remotely.
            // The first exception ends the loop, and it is only logged.
            try
            {
                string[] backupSetArray = null;
                // The return code is not checked; a null array skips the deletes.
                m_backupImpl.GetListOfBackupSets(ref backupSetArray);
                if (backupSetArray != null)
                {
                    foreach (string set in backupSetArray)
                    {
                        // Null arguments delete the whole set and drop the cached list.
                        DeleteBackedUpFiles(set, null, null);
                    }
                }

            }            
            catch (OnlineBackupException e)
            {
                // Error codes are logged in hex, as elsewhere in this class.
                Logger.WriteToLog("Online Backup Exception :" + e.Message + " Error code: " + "0x" + e.ErrorCode.ToString("X").PadLeft(8, '0') +
                                   " Source: " + e.ExceptionSource, e);
            }            
            catch (Exception e)
            {
                // Other exceptions are only logged, so the caller cannot tell whether some sets
                // were left.
                Logger.WriteToLog("Exception in Online Backup Manager purgedata()", e);
            }
        }
        #endregion Private Methods

        #region Solution Interface Definition used by internal functions

        /// <summary>
        /// Test backup, to find files failing to backup  
        /// </summary>
        public UInt32 TestBackup(bool useShadowCopy, ProgressCallback progCallback, ProgressScanCallback progScanCallback)
        {
            // Starts as the operation-failed code, so an exception returns that code instead of
            // throwing.
            UInt32 ret = (UInt32)OnlineBackupError.ONLINE_BACKUP_OPERATION_FAILED;
            try
            {
                // Whatever the solution returns is passed through unchanged.
                ret = m_backupImpl.TestBackup(useShadowCopy, progCallback, progScanCallback);
            }
            catch (OnlineBackupException e)
            {
                Logger.WriteToLog("Online Backup Exception :" + e.Message + " Error code: " + "0x" + e.ErrorCode.ToString("X").PadLeft(8, '0') +
                                   " Source: " + e.ExceptionSource, e);                
            }            
            catch (Exception e)
            {
                Logger.WriteToLog("Exception in Online Backup Manager TestBackup()", e);
            }
            // Either the solution's code or the failure code set above.
            return ret;
        }

        /// <summary>
        /// Build Rules file
        /// </summary>
        public UInt32 BuildRulesFile(string rulesFilePath, OLBUSetList backupSetList, bool foldersandfiles)
        {
            // Returns 0 when skipped because of a null set list or an empty path, and also after a
            // logged exception, the same value as a successful build.
            UInt32 ret = 0;
            try
            {
                // Both arguments must be present for the solution to be called.
                if (backupSetList != null && !String.IsNullOrEmpty(rulesFilePath))
                    ret = m_backupImpl.BuildRulesFile(rulesFilePath, backupSetList, foldersandfiles);
            }
            catch (OnlineBackupException e)
            {
                Logger.WriteToLog("Online Backup Exception :" + e.Message + " Error code: " + "0x" + e.ErrorCode.ToString("X").PadLeft(8, '0') +
                                   " Source: " + e.ExceptionSource, e);                
            }            
            catch (Exception e)
            {
                Logger.WriteToLog("Exception in Online Backup Manager BuildRulesFile()", e);
            }
            return ret;
        }

        /// <summary>
        /// Get rules file stats
        /// </summary>
        public UInt32 GetRuleFileStatistics(string rulesFilePath, ref ulong filecount, ref ulong bytecount)
        {
            // Returns 0 when the path is empty or after a logged exception; the counters keep
            // their incoming values in those cases.
            UInt32 ret = 0;
            try
            {
               // The counters are passed by reference and filled only when the solution is called.
               if (!String.IsNullOrEmpty(rulesFilePath))
                  ret = m_backupImpl.GetRuleFileStats(rulesFilePath, ref filecount, ref bytecount);
            }
            catch (OnlineBackupException e)
            {
                Logger.WriteToLog("Online Backup Exception :" + e.Message + " Error code: " + "0x" + e.ErrorCode.ToString("X").PadLeft(8, '0') +
                                   " Source: " + e.ExceptionSource, e);                
            }            
            catch (Exception e)
            {
                Logger.WriteToLog("Exception in Online Backup Manager GetRulesFileStatistics()", e);
            }
            return ret;
        }


        /// <summary>
        /// Copies the server's file listing into the local set, but only when the local set is
        /// empty. Returns the number of server entries added, or 0 when nothing was copied.
        /// </summary>
        public int PopulateLocalBackupFileSetFromServer(string setName, bool includeDeleted)
        {
            // The listing may be refused (null) or throw. A throw passes to the caller, because
            // this method has no catch.
            BackupFileInfo[] prevBackupFileSet = ViewBackupList(setName, includeDeleted);
            // Stays 0 unless the local set was empty, and that 0 is what is returned.
            double filesInSet = 0;
            
            if (prevBackupFileSet != null)
            {
                // This local hides the shared m_setList field, so the cached list is not touched.
                OLBUSetList  m_setList = new OLBUSetList(OnlineBackupConstants.WorkingPath);
                m_setList.LoadBackupSetList(setName);

                //if local set is emtpy, then populate the local set
                if (m_setList.BackupSetSize == 0)
                {
                    // Text shown with each progress update for this set.
                    string fileCountPrefix = "Checking on the backup server for previous files in \"" + setName + "\" ";
                    // A double, so the percentage below is computed in floating point.
                    filesInSet = prevBackupFileSet.Length;
                    double filesListed = 0;
                    double progress = 0;

                    foreach (BackupFileInfo bkupFileInfo in prevBackupFileSet)
                    {
                        string path = bkupFileInfo.filePath;

                        // The separator is added only when missing.
                        if (!bkupFileInfo.filePath.EndsWith("\\"))
                        {
                            path = bkupFileInfo.filePath + "\\";
                        }

                        filesListed++;
                        // Entries are added with empty metadata.
                        m_setList.AddFileToBackupList(path + bkupFileInfo.fileName, "");

                        // Example: three files give 34, 67 and 100, since Math.Ceiling(33.33) is
                        // 34.
                        progress = Math.Ceiling(filesListed / filesInSet * 100);

                        if (updateserverrefreshprogressdelegate != null)
                        {
                            updateserverrefreshprogressdelegate(fileCountPrefix,progress);
                        }
                    }

                    // Written once after all entries are added.
                    m_setList.WriteBackupSetToDisk();

                    // Tells the setup wizard that a set was rebuilt.
                    SetListRestored = true;
                }
            }

            // return found set files
            return (int)filesInSet;
        }

        /// <summary>
        /// Rebuilds only the reserved data set from the preference file list. Returns the number of
        /// files added, or 0 when there are none or on any logged error.
        /// </summary>
        public int RebuildQBFileSetFromQuickBase()
        {
            int setFilesInSet = 0;
            string[] QBBAckUpFileSet = null;
            string[] customfileset = null;
            string[] setListArr = null;

            try
            {
                //Read qb and custom backup fileset from quickbase
                QuickBaseBackupPref.GetFileSetPrefFromQuickBase(out setListArr,out QBBAckUpFileSet,out customfileset);

                // An empty or missing file list skips the rebuild and returns 0.
                if (QBBAckUpFileSet != null && QBBAckUpFileSet.Count() > 0)
                {                
                    // The reserved set name; RebuildFileSetFromQuickBase has a branch that matches
                    // this name.
                    string[] BackupSetList = new string[] { "FenriVex Data" };
                    // No custom list is passed, so only the file branch can add entries.
                    setFilesInSet = RebuildFileSetFromQuickBase(BackupSetList, QBBAckUpFileSet, null);
                }

                // A zero count is logged for diagnosis but not reported otherwise.
                if (setFilesInSet == 0) { Logger.WriteToLog("No files and or filesets returned by RebuildQBFileSetFromQuickBase()"); }
            }
            catch (Exception e) { Logger.WriteToLog("Exception in Online Backup Manager RebuildQBFileSetFromQuickBase():", e); }

            // 0 after any exception.
            return setFilesInSet;
        }



        /// <summary>
        /// Reads all set names and both lists from preferences and rebuilds every named set.
        /// </summary>
        public int ReadandRebuildFileSetFromQuickBase()
        {
            int setFilesInSet = 0;
            string[] QBBAckUpFileSet = null;
            string[] customfileset = null;
            string[] setListArr = null;

            try
            {
                //Read qb and custom backup fileset from quickbase
                QuickBaseBackupPref.GetFileSetPrefFromQuickBase(out setListArr, out QBBAckUpFileSet, out customfileset);

                // Without set names nothing is rebuilt and 0 is returned.
                if (setListArr != null && setListArr.Count() > 0)
                {
                    // Both the file and folder lists are passed, so each set's branch has its
                    // input.
                    setFilesInSet = RebuildFileSetFromQuickBase(setListArr, QBBAckUpFileSet, customfileset);
                }

                // The count is logged whenever it is non-negative, zero included.
                if (setFilesInSet >= 0) { Logger.WriteToLog("   " + setFilesInSet + " files and or filesets returned by ReadandRebuildFileSetFromQuickBase()"); }
            }
            catch (Exception e) { Logger.WriteToLog("Exception in Online Backup Manager ReadandRebuildFileSetFromQuickBase():", e); }

            // Sum of files and folders added, or 0 after an exception.
            return setFilesInSet;
        }

        /// <summary>
        /// Handles each named set by kind. The reserved data set gets files that still exist,
        /// "Custom Data" gets folders that pass the permission check, and other names take folders,
        /// filters and a description from the default set definitions. A set is saved and selected
        /// only if it ends with entries. Returns the total entries added.
        /// </summary>
        public int RebuildFileSetFromQuickBase(string[] BackupSetList, string[] qbFileSetList, string[] customFileSetList)
        {
            // Files for the reserved set plus folders for the other sets, summed over all sets.
            int noOffilesIn = 0;

            try
            {
                // The same object as this instance, since GetInstance returns the shared manager.
                OnlineBackupManager obu = null;

                obu = OnlineBackupManager.GetInstance();

                // Never changed, so every set reports progress 0.
                double fileCountValue = 0;

                // for each backup set
                foreach (string setName in BackupSetList)
                {
                    //update progress
                    String fileCountPrefix = "Checking on the backup server for previous files in \"" + setName + "\" ";

                    // One progress message per set, before that set is loaded.
                    if (updateserverrefreshprogressdelegate != null)
                    {
                        updateserverrefreshprogressdelegate(fileCountPrefix, fileCountValue);
                    }

                    // A local that hides the shared field; each set gets a fresh list.
                    OLBUSetList m_setList = null;
                    m_setList = new OLBUSetList(OnlineBackupConstants.WorkingPath);
                    // Loads any existing local list for the name, so entries added below come on
                    // top of it.
                    m_setList.LoadBackupSetList(setName);
                    // FenriVex files are added only if they still exist on disk. The set is
                    // saved and selected only if at least one file remained.
                    if (setName.Equals("FenriVex Data", StringComparison.CurrentCultureIgnoreCase))
                    {
                       // A null file list leaves the reserved set untouched and uncounted.
                       if (qbFileSetList != null)
                       {
                          foreach (string qbfile in qbFileSetList)
                          {
                             // Files missing on disk are skipped, so stale preference entries are
                             // not restored.
                             if (File.Exists(qbfile))
                             {
                                m_setList.AddFileToBackupList(qbfile, "");
                             }
                          }
                          // The count includes entries that were already in the loaded list.
                          if (m_setList.BackupFileList.Count() > 0)
                          {
                             m_setList.BackupSetDescription = olbu.OLBUViewModel.defaultQBData.Description;
                             m_setList.BackupSetSelected = true;
                             m_setList.WriteBackupSetToDisk();
                             // Adds the list's full file count to the total.
                             noOffilesIn += m_setList.BackupFileList.Count();
                          }
                       }
                    }
                    else if (setName.Equals("Custom Data", StringComparison.CurrentCultureIgnoreCase))
                    {
                        // A null folder list leaves the custom set untouched.
                        if (customFileSetList != null)
                        {
                            // update the set list
                            foreach (string folder in customFileSetList)
                            {
                                // This folder is added.. So that the name picked from QB looks same as that of one in FileSetsStore
                                if (olbu.OLBUViewModel.checkFolderPermission(folder))
                                {
                                    // Only folders that pass the permission check are added.
                                    m_setList.AddFolderToBackupList(folder);
                                }
                            }

                            // Saved and selected only when at least one folder is listed.
                            if (m_setList.BackupFolderList.Count() > 0)
                            {
                                m_setList.BackupSetDescription = olbu.OLBUViewModel.defaultMyCustomData.Description;
                                m_setList.BackupSetSelected = true;
                                m_setList.WriteBackupSetToDisk();
                                noOffilesIn += m_setList.BackupFolderList.Count();
                            }
                        }
                    }
                    else //E.g:Pictures, musics..profiles..outlook or any other default custom sets.
                    {
                        // Looks up the set's defaults by case-insensitive name match. A name with
                        // no match gets no folders from here.
                        for (int i = 0; i < olbu.OLBUViewModel.defaultSetListDef.Length; i++) // Fetch from seperated list
                        {
                            // Every matching definition is applied, in array order.
                            if (olbu.OLBUViewModel.defaultSetListDef[i].Name.Equals(setName, StringComparison.CurrentCultureIgnoreCase)) //Check for match 
                            {
                                // A first suffix of "*" means no suffix filter, so nothing is set.
                                // Example: {"*"} leaves exclusions empty, while {".tmp", ".bak"}
                                // adds both.
                                if (olbu.OLBUViewModel.defaultSetListDef[i].Exclusionsuffix != null && olbu.OLBUViewModel.defaultSetListDef[i].Exclusionsuffix[0] != "*")
                                {
                                    foreach (string exclsuf in olbu.OLBUViewModel.defaultSetListDef[i].Exclusionsuffix)
                                    {
                                        m_setList.SetExclusion(exclsuf);
                                    }
                                }

                                // The same "*" rule applies to inclusions.
                                if (olbu.OLBUViewModel.defaultSetListDef[i].Inclusionsuffix != null && olbu.OLBUViewModel.defaultSetListDef[i].Inclusionsuffix[0] != "*")
                                {
                                    foreach (string inclsuf in olbu.OLBUViewModel.defaultSetListDef[i].Inclusionsuffix)
                                    {
                                        m_setList.SetInclusion(inclsuf);
                                    }
                                }

                                // Excluded folders are added before the included folders.
                                if (olbu.OLBUViewModel.defaultSetListDef[i].ExcludePath != null)
                                {
                                    foreach (string exclpath in olbu.OLBUViewModel.defaultSetListDef[i].ExcludePath)
                                    {
                                        m_setList.AddExcludeFolderToBackupList(exclpath);
                                    }
                                }

                                // The definition's folders become the set's backup folders.
                                if (olbu.OLBUViewModel.defaultSetListDef[i].Path != null)
                                {
                                    foreach (string path in olbu.OLBUViewModel.defaultSetListDef[i].Path)
                                    {
                                        m_setList.AddFolderToBackupList(path);
                                    }

                                }

                                // The description comes from the matching definition.
                                m_setList.BackupSetDescription = olbu.OLBUViewModel.defaultSetListDef[i].Description;

                            }
                        }


                        // Saved and selected only when at least one folder is listed, including
                        // any folders already in the loaded list.
                        if (m_setList.BackupFolderList.Count() > 0)
                        {
                            m_setList.BackupSetSelected = true;
                            m_setList.WriteBackupSetToDisk();
                            noOffilesIn += m_setList.BackupFolderList.Count();
                        }
                    }
                    // Set for every set processed, even one that ended up with no entries.
                    obu.SetListRestored = true;
                }
            }
            catch (Exception e) { Logger.WriteToLog("Exception in Online Backup Manager RebuildFileSetFromQuickBase():", e); }

            // 0 after an exception, whatever had been added before it.
            return noOffilesIn;
        }


        /// <summary>
        /// Deleted downloaded setname.xml files in local folder
        /// </summary>
        public void DeleteLocalBackupFileSet(string setName)
        {
            // Loads the named set into a fresh list only so that it can be deleted; the shared
            // m_setList is not touched.
            OLBUSetList m_setList = new OLBUSetList(OnlineBackupConstants.WorkingPath);
            m_setList.LoadBackupSetList(setName);
            // Removes the set's local list file.
            m_setList.DeleteBackupSetList();
            m_setList = null;
        }

        /// <summary>
        /// Rebuild local backup set list, by going to the backup and download the filelist.xml and local folders for each backupset.       
        /// </summary>
        public void RebuildLocalBackupSetList(string[] serverBackupSetList)
        { 
            // Deletes every local set, then rebuilds sets from remote preferences. If that adds
            // nothing, it rebuilds them from the server's listings. Errors are logged and not
            // thrown, so the caller cannot tell a partial rebuild from a complete one.
            try
            {
                string[] backupSetArr = null;

                // Created only so the local set names can be listed.
                if (m_setList == null)
                {
                    m_setList = new OLBUSetList(OnlineBackupConstants.WorkingPath);
                }

                if(updateserverrefreshprogressdelegate != null)
                {
                    updateserverrefreshprogressdelegate("Resetting list of local backup sets...",0);
                }

                // The same listing flags that GetListOfBackupSets uses.
                backupSetArr = m_setList.GetListOfBackupSets(false, false);

                // delete sets
                if (backupSetArr != null)
                {
                    // Every local set is deleted first, whatever the later steps manage to
                    // restore.
                    foreach (String set in backupSetArr)
                    {
                        // Each delete loads the set into its own list object.
                        DeleteLocalBackupFileSet(set);
                    }
                }

                int setFilesInSet = 0;
                string[] readQBBackupFileSetArr = null;
                string[] readCustomBackupFileSetArr = null;

                //First read the SetList from QuickBase
                
                //If online backup server is down
                QuickBaseBackupPref.GetFileSetPrefFromQuickBase(out backupSetArr, out readQBBackupFileSetArr, out readCustomBackupFileSetArr);
                // Preferences are tried first; an empty result leaves the count at 0.
                if (backupSetArr != null && backupSetArr.Count() > 0)
                    setFilesInSet = RebuildFileSetFromQuickBase(backupSetArr, readQBBackupFileSetArr, readCustomBackupFileSetArr);                                    

                // When the preference rebuild added nothing, the sets are rebuilt from the backup
                // service, which is asked for their names only when the caller gave none.
                if (setFilesInSet == 0)
                {
                    // The server's result code is not checked; only the returned names matter.
                    long result = 0;                    
                    // Caller-supplied names are used as given; the server is asked only when none
                    // were given.
                    if (serverBackupSetList == null || serverBackupSetList.Count() == 0)
                        result = m_backupImpl.GetListOfBackupSets(ref serverBackupSetList);

                    // Each set is filled from its server listing only if its local list is empty,
                    // which it is after the deletes above.
                    if (serverBackupSetList != null && serverBackupSetList.Count() > 0)
                    {                        
                        // build up local vaults based on response
                        foreach (string setName in serverBackupSetList)
                        {
                            // RAMPPATCH34
                            setFilesInSet = PopulateLocalBackupFileSetFromServer(setName, true);
                        }
                    }
                }

            }
            catch (OnlineBackupException e)
            {
                // An OnlineBackupException ends the rebuild where it stands; sets already deleted
                // stay deleted.
                Logger.WriteToLog("Online Backup Exception :" + e.Message + " Error code: " + "0x" + e.ErrorCode.ToString("X").PadLeft(8, '0') +
                                   " Source: " + e.ExceptionSource, e);
            }
            catch (Exception e)
            {
                // Any other exception is logged the same way and not thrown.
                Logger.WriteToLog("Exception in Online Backup Manager RebuildLocalBackupSetList():", e);
            }
        }

        #endregion
    }
}
