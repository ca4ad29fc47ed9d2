/*
 * Detects an older backup product on this machine, checks whether the user still subscribes to it,
 * and notifies the user once. Detection reads a current-user registry key for the install folder
 * and checks for the executable there. The subscription check asks the legacy engine through
 * IBuEngHostProxy and maps its return code to yes or no. Both answers are cached in tri-state
 * fields on one shared instance and are re-read only on request. The notification path always
 * persists that the user was notified.
 */
using System;
using Microsoft.Win32;
using System.IO;
using System.Security.AccessControl;
using System.Windows;
using System.Windows.Forms;

namespace OnlineBackup.Utilities
{
    public class LegacyOlbuUtils
    {
        #region Singleton Pattern
        private LegacyOlbuUtils()
        { }
        /// <summary>
        /// Created when the type initializes. The private constructor keeps this the only instance.
        /// </summary>
        private static LegacyOlbuUtils s_this = new LegacyOlbuUtils();

        public static LegacyOlbuUtils Instance
        {
            get
            {
                return s_this;
            }
        }
        #endregion // Singleton Pattern

        #region Member Props

        /// <summary>
        /// Yes bypasses the cached answer and queries the registry or engine again.
        /// </summary>
        public enum ForceReRead
        {
            No,
            Yes
        };

        public bool IsLegacyInstalled(ForceReRead forceReRead)
        {
            // Caches after the first read. The field is set to False before checking, so a failed
            // check leaves a definite not-installed answer rather than Uninitialized.
            if (m_legacyInstalled == TriStateBool.Uninitialized || forceReRead == ForceReRead.Yes)
            {
                m_legacyInstalled = TriStateBool.False;

                if (CheckIfLegacyInstalled())
                {
                    m_legacyInstalled = TriStateBool.True;
                }
            }

            return (m_legacyInstalled == TriStateBool.True);
        }

        
        public bool IsUserSubscribed(ForceReRead forceReRead)
        {
            // A forced re-read is passed on to IsLegacyInstalled, so both caches refresh together.
            // Without an installation the engine is never queried and the answer is cached as not
            // subscribed.
            if (m_legacySubscribed == TriStateBool.Uninitialized || forceReRead == ForceReRead.Yes)
            {
                m_legacySubscribed = TriStateBool.False;

                if (IsLegacyInstalled(forceReRead))
                {
                    if (CheckIfLegacySubscribed())
                    {
                        m_legacySubscribed = TriStateBool.True;
                    }
                }
            }

            return (m_legacySubscribed == TriStateBool.True);
        }

        #endregion // Member Props

        #region Member Funcs
        public void ScheduleFirstNotification()
        {
            // Uses the cached install state. When nothing is installed, the notified flag is saved
            // at once and ShowSurvey runs on the calling thread, blocking it until it returns.
            if (IsLegacyInstalled(LegacyOlbuUtils.ForceReRead.No))
            {
                OnlineBackup.Biz_Logic.IDPSchedulerConfiguration.Instance.ScheduleInitialLegacyItem();
            }
            else
            {
                // If legacy OLBU is not installed then there is nothing to notify.
                // Mark as notified
                OLBUPersistedSettings.GetInstance().UserNotifiedForLegacySubscription = true;
                OLBUPersistedSettings.GetInstance().WriteDataToDisk();

                // Show survey on first-time setup
                NPSurveyUtils.ShowSurvey(NPSurveyUtils.AccessPoint.SetupComplete);
            }
        }

        public enum LegacyNotifyResult
        {
            Notified,           // User acknowledged
            NoLongerSubscribed, // We discovered user is no longer subscribed
            DontWarnAgain       // User said don't warn again
        };

        public LegacyNotifyResult DisplayLegacyUpgradeNotification()
        {
            // Returns DontWarnAgain without re-checking when the user opted out earlier, and
            // NoLongerSubscribed when a forced re-read finds no subscription. Otherwise it shows
            // the message and returns Notified.
            LegacyNotifyResult result = LegacyNotifyResult.Notified;

            if (OLBUPersistedSettings.GetInstance().OneTimeMsgOptedOut_LegacyNotification)
            {
                // Exit now
                result = LegacyNotifyResult.DontWarnAgain;
                Logger.WriteToLog("User opted out of legacy OLBU subscription notification, skipping notification");
            }
            else
            {
                // Give it one more try
                // This will force a full reread of the state just in case something changed between open of
                // registration and procession of this handler.
                if (LegacyOlbuUtils.Instance.IsUserSubscribed(LegacyOlbuUtils.ForceReRead.Yes))
                {
                    Logger.WriteToLog("User still subscribed to legacy OLBU");
                    if (_InternalDisplayLegacyUpgradeNotification() == LegacyNotifyResult.DontWarnAgain)
                    {
                        result = LegacyNotifyResult.DontWarnAgain;
                        // Saving the opt-out makes later calls return DontWarnAgain at once.
                        OLBUPersistedSettings.GetInstance().OneTimeMsgOptedOut_LegacyNotification = true;
                        Logger.WriteToLog("User chose not to be notified in future about legacy OBLU subscription");
                    }
                }
                else
                {
                    result = LegacyNotifyResult.NoLongerSubscribed;
                    Logger.WriteToLog("User no longer subscribed to legacy OLBU");
                }
            }

            // Runs on every path, so the user counts as notified even when no message was shown.
            OLBUPersistedSettings.GetInstance().UserNotifiedForLegacySubscription = true;
            OLBUPersistedSettings.GetInstance().WriteDataToDisk();

            return result;
        }

        /// <summary>
        /// Shows a blocking information message box with a single OK button and returns the
        /// Notified default.
        /// </summary>
        public LegacyNotifyResult _InternalDisplayLegacyUpgradeNotification()
        {
            LegacyNotifyResult result = LegacyNotifyResult.Notified; //default

            String notificationMsg =
                "Thanks for signing up for NorvaTo!" + "\n\n" +
                "With NorvaTo, you no longer need your subscription to FenriVex Online Backup. You'll continue to be billed for it until you cancel the subscription." + "\n\n" +
                "To cancel FenriVex Online Backup, call 555 010 0199.";

            System.Windows.Forms.MessageBox.Show(notificationMsg, "NorvaTo", MessageBoxButtons.OK, MessageBoxIcon.Information);
            
            return result;
        }
        #endregion // Member Funcs

        #region Legacy registry queries

        /// <summary>
        /// Uninitialized marks a value not yet read in this process.
        /// </summary>
        private enum TriStateBool
        {
            Uninitialized = -1,
            False = 0,
            True = 1
        }

        #region SwapDrive related constant definitions

        // SwapDrive specific registry keys
        private const string kSWAPDRIVE_REGKEY_PATH = @"SOFTWARE\@Backup\OnlineBackup\CurrentVersion";
        private const string kSWAPDRIVE_REGKEY_INSTALL_ENTRY = "ProgramDirectory";

        // SwapDrive specific file names
        private const string kSWAPDRIVE_DLL_NAME = "BUEng.dll";
        private const string kSWAPDRIVE_EXE_NAME = "OnlineBackup.exe";

        // Legacy subscription check return codes
        private const uint kLEGACY_RESULT_SUCCESS = 0u;
        /// <summary>
        /// Together with zero for plain success, these are the codes CheckIfLegacySubscribed
        /// compares the engine result against.
        /// </summary>
        private const uint kLEGACY_RESULT_CALLER_SUCCESS = 536872925u;
        private const uint kLEGACY_RESULT_USER_CANCELED = 536873728u;
        private const uint kLEGACY_RESULT_TIMEOUT = 536873109u;

        #endregion

        /// <summary>
        /// Caches for IsLegacyInstalled and IsUserSubscribed. Both start Uninitialized, so the
        /// first call reads the real state.
        /// </summary>
        private TriStateBool m_legacyInstalled = TriStateBool.Uninitialized;
        private TriStateBool m_legacySubscribed = TriStateBool.Uninitialized;

        private bool CheckIfLegacyInstalled()
        {
            bool result = false;

            String legacyInstallDirectory = String.Empty;

            try
            {
                RegistryKey userKey = Registry.CurrentUser;
                // Opened read-only with query rights only. A missing key yields null and counts as
                // not installed.
                RegistryKey swapDriveKey = userKey.OpenSubKey(kSWAPDRIVE_REGKEY_PATH,
                                                                RegistryKeyPermissionCheck.ReadSubTree,
                                                                RegistryRights.QueryValues);
                if (swapDriveKey != null)
                {
                    Logger.WriteToLog("Legacy OLBU registry entry exists", Logger.OLBULogLevel.TRACE);
                    legacyInstallDirectory = (string)swapDriveKey.GetValue(kSWAPDRIVE_REGKEY_INSTALL_ENTRY);
                    swapDriveKey.Close();
                }
            }
            catch (Exception e)
            {
                // A registry failure is logged and treated like a missing entry, so the method
                // returns false instead of throwing.
                Logger.WriteToLog("Got exception looking for legacy OLBU registry entry", e);
            }

            // Check install directory registry setting
            if (!String.IsNullOrEmpty(legacyInstallDirectory))
            {
                // Both checks pass. We know SwapDrive directory exists, let's verify whether the exe actually exists or not
                string legacyExePath = legacyInstallDirectory + kSWAPDRIVE_EXE_NAME;
                // The directory and file name are joined by plain concatenation, so the stored
                // directory must end with a separator. C:\Backup\ gives
                // C:\Backup\OnlineBackup.exe, but C:\Backup would give C:\BackupOnlineBackup.exe.
                if (File.Exists(legacyExePath))
                {
                    result = true;
                    Logger.WriteToLog("Legacy OLBU application found", Logger.OLBULogLevel.INFO);
                }
            }
 
            return result;
        }

        private bool CheckIfLegacySubscribed()
        {
            bool result = false;

            uint ipcCallResult = 0;
            //call the API
            try
            {
                // Any exception from the engine call counts as not subscribed.
                ipcCallResult = IBuEngHostProxy.Legacy_IsSubscribed();
            }
            catch (Exception e)
            {
                Logger.WriteToLog("Error checking for legacy OLBU subscription", e);
                return result;
            }

            //Treat all 'success' codes as successful. Also treat an error code that tells us the user had canceled as successful because even in that case we'd like to show a notification.
            if (ipcCallResult == kLEGACY_RESULT_SUCCESS || ipcCallResult == kLEGACY_RESULT_CALLER_SUCCESS)
            {
                Logger.WriteToLog("User is subscribed to legacy OLBU with return code: {0}", ipcCallResult, Logger.OLBULogLevel.INFO);
                result = true;
            }
            else if (ipcCallResult == kLEGACY_RESULT_USER_CANCELED)
            {
                Logger.WriteToLog("User is subscribed to legacy OLBU with return code: {0}", ipcCallResult, Logger.OLBULogLevel.INFO);
                result = true;
            }
            //Timeout error is returned while updating qverdict in background. In this case, there is a fair chance the user was subscribed and so treating this as success
            else if (ipcCallResult == kLEGACY_RESULT_TIMEOUT)
            {
                Logger.WriteToLog("Timed out during check for user subscription to legacy OLBU with return code: {0}", ipcCallResult, Logger.OLBULogLevel.INFO);
                result = true;
            }

            else
            {
                // Every other code, including any not listed above, counts as not subscribed.
                Logger.WriteToLog("User is NOT subscribed to legacy OLBU with return code: {0}", ipcCallResult, Logger.OLBULogLevel.INFO);
                result = false;
            }
            return result;
        }
        #endregion
    }
}
