/*
 * Keeps backup statistics in the shared OLBUPersistedSettings instance and writes them to disk
 * after each change: attempts since the last full success, partial successes, the last success
 * time and the last report time. Attempt and partial calls increment counters, while a success
 * call resets both counters and stamps the time. Two initialization calls seed values for new or
 * upgraded setups. ReportBackupData sends the stats as a tracking event at most once per calendar
 * day, and Initialize hooks it to the scheduler's pre-work notification. Each method catches and
 * logs its own exceptions instead of throwing.
 */
using System;
using OnlineBackup.BackupUtils;
using OnlineBackup.Schedule;
using OnlineBackup.Interop;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using System.Windows.Forms;
using Utils;
using Services.Communication.OLBU.Schedule;

namespace OnlineBackup.Utilities
{
    internal class BackupTrackingUtils
    {
        static internal void RecordBackupAttempt()
        {
            try
            {
                OLBUPersistedSettings oLBUSettings = OLBUPersistedSettings.GetInstance();
                // This counter only grows here and is reset to zero by RecordBackupSuccess, so it
                // counts attempts since the last full success.
                oLBUSettings.BackupAttemptsSinceLastSuccessfulBackup += 1;
                oLBUSettings.WriteDataToDisk();

                Logger.WriteToLog("Recording another backup attempt, total: {0}", oLBUSettings.BackupAttemptsSinceLastSuccessfulBackup, Logger.OLBULogLevel.INFO);
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("Error recording backup attempt", ex);
            }
        }

        // Records the backup success.
        // lastBackupTime == DateTime.MinValue means we fake it
        static internal void RecordBackupSuccess(DateTime lastBackupTime)
        {
            try
            {
                OLBUPersistedSettings oLBUSettings = OLBUPersistedSettings.GetInstance();

                // optionally fake up a backup time
                if (lastBackupTime > DateTime.MinValue)
                {
                    // Any time later than MinValue is stored exactly as passed in.
                    oLBUSettings.LastSuccessfulBackupTime = lastBackupTime;
                }
                else
                {
                    oLBUSettings.LastSuccessfulBackupTime = DateTime.Now;
                }

                // Clearing both counters means the next daily report counts attempts and partials
                // from this success onward.
                oLBUSettings.BackupAttemptsSinceLastSuccessfulBackup = 0;
                oLBUSettings.PartialSuccessCount = 0;
                oLBUSettings.WriteDataToDisk();

                Logger.WriteToLog("Recording backup success", Logger.OLBULogLevel.INFO);
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("Error recording backup success", ex);
            }
        }

        // Records a partial backup success where at least one data file was backed up succesfully
        // Does not record success (lastSuccessfulBackupTime)
        // Also records the partial success

        static internal void RecordBackupPartialSuccess()
        {
            try
            {
                OLBUPersistedSettings oLBUSettings = OLBUPersistedSettings.GetInstance();

                // Neither the attempt counter nor the success time changes here. After three
                // attempts with one partial, for example, a report shows Attempts: 3 and Partials:
                // 1.
                oLBUSettings.PartialSuccessCount += 1;

                oLBUSettings.WriteDataToDisk();

                Logger.WriteToLog("Recording another partial backup success, total: {0}", oLBUSettings.PartialSuccessCount, Logger.OLBULogLevel.INFO);
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("Error recording backup partial success", ex);
            }
        }

        // this is ONLY called when the user sets up the completely new SKU 
        // it sets all of the params so that everything is consistent
        static internal void InitializeForNewUser()
        {
            try
            {
                OLBUPersistedSettings oLBUSettings = OLBUPersistedSettings.GetInstance();
                // The guard makes repeat calls harmless, since it acts only while no report time
                // is stored. Stamping the report time with now also makes ReportBackupData skip
                // today, so the first report comes the next day.
                if (oLBUSettings.LastBackupReportTime == DateTime.MinValue)
                {
                    oLBUSettings.LastBackupReportTime = DateTime.Now;
                    oLBUSettings.BackupAttemptsSinceLastSuccessfulBackup = 0;
                    oLBUSettings.PartialSuccessCount = 0;
                    oLBUSettings.WriteDataToDisk();

                    Logger.WriteToLog("Initializing backup stats for new user", Logger.OLBULogLevel.INFO);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("Error initializing backup stats for new user", ex);
            }
        }

        // relies on constraint that LastSuccessfulBackupTime is never set to DateTime.Min
        // so that we can tell when this is an upgrade
        static internal void IntializeUpgradeUser()
        {
            try
            {
                OLBUPersistedSettings oLBUSettings = OLBUPersistedSettings.GetInstance();


                // All three conditions must hold: setup is complete, no success time is stored,
                // and the last status was a success. Copying LastBackupTime then makes later calls
                // skip this block, unless LastBackupTime is itself MinValue.
                if (oLBUSettings.SetupComplete && oLBUSettings.LastSuccessfulBackupTime == DateTime.MinValue
                        && oLBUSettings.LastBackupStatus == OLBUStatusCode.BackupSuccess)
                {
                    oLBUSettings.LastSuccessfulBackupTime = oLBUSettings.LastBackupTime;
                    oLBUSettings.WriteDataToDisk();

                    Logger.WriteToLog("Initializing backup stats for upgrade user", Logger.OLBULogLevel.INFO);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("Error initializing backup stats for upgrade user", ex);
            }
        }        

        /// <summary>
        /// Reports backup tracking data via omniture
        /// </summary>
        static internal void ReportBackupData()
        {
            // cal only once per day
            try
            {
                OLBUPersistedSettings oLBUSettings = OLBUPersistedSettings.GetInstance();

                if (oLBUSettings.SetupComplete)
                {
                    // Comparing dates rather than times limits reporting to once per calendar day.
                    // A MinValue report time always passes this check.
                    if (oLBUSettings.LastBackupReportTime.Date < DateTime.Today)
                    {
                        // record it first to ensure at-most-once
                        oLBUSettings.LastBackupReportTime = DateTime.Now;
                        // If trackEvent throws after this write, the catch only logs the error and
                        // the day still counts as reported.
                        oLBUSettings.WriteDataToDisk();

                        // tracking data
                        int secondsSinceLastSuccess = -1;
                        // The value stays -1 when no success has ever been recorded, so the report
                        // can tell "never" apart from zero days.
                        if (oLBUSettings.LastSuccessfulBackupTime > DateTime.MinValue)
                        {
                            // Counts whole calendar days, ignoring time of day. A success on the
                            // 3rd at 23:00 gives 2 when today is the 5th.
                            secondsSinceLastSuccess = (DateTime.Today - oLBUSettings.LastSuccessfulBackupTime.Date).Days;
                        }

                        // For example, this produces "Days: 2; Attempts: 3; Partials: 1".
                        string eventValue = String.Format("Days: {0}; Attempts: {1}; Partials: {2}",
                            secondsSinceLastSuccess, oLBUSettings.BackupAttemptsSinceLastSuccessfulBackup, oLBUSettings.PartialSuccessCount);

                        // Report the info  
                        Logger.WriteToLog("Reporting backup stats for user: {0}", eventValue, Logger.OLBULogLevel.INFO);

                        OmnitureTracking.trackEvent(OmnitureTracking.EventToTrack.BackupStats,
                            OmnitureTracking.EventToTrackOperation.Begin, eventValue);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("Error reporting backup stats", ex);
            }
        }

        /// <summary>
        /// Initialize the object.
        /// </summary>
        static internal void Initialize()
        {
            try
            {
                // register for scheduled notifications
                OnlineBackup.Biz_Logic.Scheduler.AboutToDoScheduledWork += new  OnlineBackup.Biz_Logic.Scheduler.WorkNotificationHandler(ScheduledItemNotificaiton);
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("Error initializing BackupTrackingUtils", ex);
            }
        }

        // sends the report when the agent is running
        private static void ScheduledItemNotificaiton(OnlineBackup.Biz_Logic.Scheduler.SchedulerNotificationArgs args)
        {
            // The notification arguments are ignored, because any scheduled work triggers the
            // daily check.
            BackupTrackingUtils.ReportBackupData();
        }
    }
}
