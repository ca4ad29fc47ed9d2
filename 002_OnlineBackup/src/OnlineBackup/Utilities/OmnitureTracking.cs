/*
 * Records usage by logging, at TRACE level, every page or event reported to it. Each trackEvent
 * overload turns its enum arguments into their identifier names and passes them to the string
 * overload, which writes the single log line. The one shared instance carries only the
 * TrackableExceptionFound flag, which code elsewhere sets and reads.
 */
using System;

namespace OnlineBackup.Utilities
{
    /// <summary>
    /// Usage tracking. There is no tracking service here: each page, access point and event is
    /// written to the log, where support reads it.
    /// </summary>
    public class OmnitureTracking
    {
        /// <summary>
        /// The identifiers themselves are what appear in the log, so renaming a member changes the
        /// logged text.
        /// </summary>
        public enum AccessPoint
        {
            BackupCancel, BackupNow, ChangeBackupTime, FeedbackLink, HelpStatus, ManageMySubscription, RestoreBackup,
            SelectCustomData, SelectDesktop, SelectFavorites, SelectMyDocuments, SelectMyMusic, SelectMyPictures,
            SetupBackup, SignInPage, ViewDetails
        }

        public enum EventToTrack
        {
            Activation, AppExitDuringBackup, Backup, BackupRetryDueToSleep, BackupSet, BackupStats, EntitlementClient,
            Hydration, LogOutDueToCorruptedSettings, Logout, OAuthClient, OAuthSymantec, OCD, OCDDownload, OCDViaService,
            RelaunchIDPAfterOCDUpdate, RelaunchIDPViaServiceAfterOCDUpdate, Restore, RunBackupRetry, ServiceUpdate,
            SubscriptionBalloonAlert, SubscriptionChange, SubscriptionStatusViaTokens, UpLoadExceptionError
        }

        public enum EventToTrackOperation { Begin, End, First, Second, Third }

        public enum EventToTrackResult { Success, Fail, FailQBW, Partial, Cancel, Exception, Retry, Timeout }

        /// <summary>
        /// The instance is created once, when the type initializes, and every getInstance call
        /// returns it.
        /// </summary>
        private static readonly OmnitureTracking s_instance = new OmnitureTracking();

        /// <summary>
        /// Set when an exception was logged; the status page then offers to upload the logs.
        /// </summary>
        public bool TrackableExceptionFound { get; set; }

        public static OmnitureTracking getInstance()
        {
            return s_instance;
        }

        /// <summary>
        /// The page is logged under the enum's identifier; for example, AccessPoint.BackupNow logs
        /// "Track page: BackupNow".
        /// </summary>
        public static void track(AccessPoint accessPoint)
        {
            trackPage(accessPoint.ToString());
        }

        public static void trackPage(string page)
        {
            Logger.WriteToLog("Track page: {0}", page, Logger.OLBULogLevel.TRACE);
        }

        /// <summary>
        /// Every overload ends up here. For example, trackEvent(EventToTrack.Backup,
        /// EventToTrackOperation.Begin, EventToTrackResult.Success) logs "Track event: Backup Begin
        /// Success".
        /// </summary>
        public static void trackEvent(string eventName, string operation, string value)
        {
            Logger.WriteToLog("Track event: {0} {1} {2}", eventName, operation, value, Logger.OLBULogLevel.TRACE);
        }

        public static void trackEvent(EventToTrack eventName, string operation, string value)
        {
            trackEvent(eventName.ToString(), operation, value);
        }

        public static void trackEvent(EventToTrack eventName, EventToTrackOperation operation, string value)
        {
            trackEvent(eventName.ToString(), operation.ToString(), value);
        }

        /// <summary>
        /// A result takes the operation's place in the log line, so the value appears as the third
        /// word.
        /// </summary>
        public static void trackEvent(EventToTrack eventName, EventToTrackResult result, string value)
        {
            trackEvent(eventName.ToString(), result.ToString(), value);
        }

        public static void trackEvent(EventToTrack eventName, EventToTrackOperation operation, EventToTrackResult result)
        {
            trackEvent(eventName.ToString(), operation.ToString(), result.ToString());
        }
    }
}
