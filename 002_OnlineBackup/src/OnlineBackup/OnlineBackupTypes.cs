/*
 * Declares the shared types of the backup program. These are status, plan, action, overwrite and
 * error codes, callback delegates for progress, structs for the result of a set and its failed
 * files, and an exception carrying a numeric error code. It also declares a restore request and
 * the working folder and log file paths. The only code that runs is in the constructors and the
 * LogFilePath property.
 */
using System;
using System.IO;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("OnlineBackup.Tests")]

namespace OnlineBackup
{
    /// <summary>
    /// Status of the program. Negative codes are errors (OLBUStatusValue.IsError).
    /// </summary>
    public enum OLBUStatusCode
    {
        /// <summary>
        /// Every value is explicit, so reordering members keeps the codes. Success is zero, which
        /// separates the error codes below from the states above, so a new member needs an explicit
        /// value on the correct side of zero.
        /// </summary>
        AuthError = -15,
        CannotAccessServer = -14,
        FileNotSubscribed = -13,
        UserCancelledSubscription = -12,
        UserNotSubscribed = -11,
        IPPAuthenticationNeeded = -10,
        SolutionAuthenticationNeeded = -9,
        NoFilesSelectedForBackup = -8,
        RestoreCancelled = -7,
        RestoreSuccessWithErrors = -6,
        RestoreFailed = -5,
        BackupCancelled = -4,
        BackupQBWFailed = -3,
        BackupSuccessWithErrors = -2,
        BackupFailure = -1,
        Success = 0,
        UnknownState = 1,
        BackupNotSetup = 2,
        BackupNeeded = 3,
        SetupComplete = 4,
        BackupInProgress = 5,
        ManualBackupStarted = 6,
        ScheduledBackupStarted = 7,
        BackupSetSuccessful = 8,
        BackupSuccess = 9,
        RestoreInProgress = 10,
        RestoreSuccess = 11,
        SolutionAuthenticationComplete = 12,
        IPPAuthenticationComplete = 13,
        EntitlementChanged = 14
    }

    /// <summary>
    /// What the user's plan allows, from least to most (compared with &lt; and &gt;=).
    /// </summary>
    public enum OnlineBackupEntitlements { Unknown, NotSubscribed, Canceled, Expired, FenriVexOnly, EntirePC, MultiPC }

    public enum OnlineBackupAction { Backup, ManualBackupAll, ScheduledBackup, Restore, ViewBackupList, ViewRevisionHistory }

    public enum OverwriteStatus { Overwrite_NoPrompt, Overwrite_Never, Overwrite_IfNewer }

    /// <summary>
    /// The base type is uint to match OnlineBackupException.ErrorCode, which takes these values
    /// through a cast.
    /// </summary>
    public enum OnlineBackupError : uint
    {
        ONLINE_BACKUP_OPERATION_FAILED = 0x20000001,
        ONLINE_BACKUP_CONNECTION_UNAVAILABLE = 0x20000AF7,
        ONLINE_BACKUP_CONNECTION_REJECTED = 0x20000421,
        ONLINE_BACKUP_BACKUP_OUTOFMEMORY = 0x2000089A
    }

    public enum RetryTime { ShortDelay, LongDelay }

    public enum OCDError { OCD_START_PATCH_ERROR = 1, OCD_FLAG_FILE_ERROR, OCD_EXCEPTION, OCD_START_PATCH_EXCEPTION }

    /// <summary>
    /// Callback that takes a message and a percent value.
    /// </summary>
    public delegate void updateserverrefreshprogress(string message, double percent);

    public delegate void sendprogress();

    /// <summary>
    /// Result of one backup set: its history result, the files that failed and a detail line.
    /// </summary>
    public struct OLBUStatusInfo
    {
        public OLBUHistory.OLBUHistoryEventType setListStatus;
        public FailedFileInfo[] failedFiles;
        public string detailInfo;
    }

    public struct FailedFileInfo
    {
        public string fileName;
        public string errorStr;
        public uint errorCode;
    }

    public class OnlineBackupException : Exception
    {
        public uint ErrorCode { get; private set; }
        public string ExceptionSource { get; private set; }

        /// <summary>
        /// Without further detail, the error code is ONLINE_BACKUP_OPERATION_FAILED, the source is
        /// an empty string and there is no inner exception.
        /// </summary>
        public OnlineBackupException(string message) : this(message, null, (uint)OnlineBackupError.ONLINE_BACKUP_OPERATION_FAILED, string.Empty) { }

        public OnlineBackupException(string message, Exception inner, uint errorCode, string source) : base(message, inner)
        {
            ErrorCode = errorCode;
            ExceptionSource = source;
        }
    }

    /// <summary>
    /// Files of one backup set to restore into a folder; null times/ids/versions mean the latest revisions.
    /// </summary>
    public class RestoreJob
    {
        public string[] RestoreFileList;
        public long[] BackupTimes;
        public ulong[] BackupIDs;
        public long[] BackupVersions;
        public string RestoreFolder;
        public string BackupSetName;

        /// <summary>
        /// Stores the array references as given, so later changes to the caller's arrays show up in
        /// the job.
        /// </summary>
        public RestoreJob(string[] files, long[] times, ulong[] ids, long[] versions, string folder, string setName)
        {
            RestoreFileList = files;
            BackupTimes = times;
            BackupIDs = ids;
            BackupVersions = versions;
            RestoreFolder = folder;
            BackupSetName = setName;
        }
    }

    public class QBRegEntry
    {
        public string dataPath;
        public string flavor;
        public string qbExePath;
        public int qbMajorVersion;
        public int qbMinorVersion;
    }

    public static class ActivityName
    {
        public const string OCD = "OCD";
    }

    public static class OnlineBackupConstants
    {
        /// <summary>
        /// A static field that is not readonly. It is computed once from the local application data
        /// folder plus two nested folder names.
        /// </summary>
        public static string WorkingPath = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Northwind"), "Northwind Safekeep");
        public const string LogFileName = "NorvaTo";
        public const string LogFileExtension = ".log";

        public static string LogFilePath
        {
            // Built on each read, so a new value assigned to WorkingPath also moves the log path.
            get { return Path.Combine(WorkingPath, LogFileName + LogFileExtension); }
        }
    }
}

// Namespaces the files import that hold nothing used here.
namespace OnlineBackup.Admin { }
namespace OnlineBackup.BackupUtils { }
namespace OnlineBackup.Schedule { }
namespace OnlineBackup.Interop { }
namespace OnlineBackup.ClientService { }
namespace OnlineBackup.ClientService.dto { }
namespace OnlineBackup.Reporting { }
namespace OnlineBackup.Biz_Logic.IPP { }
namespace OnlineBackup.DataLayer { }
namespace OnlineBackup.Security { }
namespace Utils { }
namespace Services.Communication.OLBU.Schedule { }
namespace PlatformOAuth { }
