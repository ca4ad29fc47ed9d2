/*
 * Keeps one scheduler configuration for the application: an XML-serialized Scheduler of timed
 * items, each keyed by a fixed string ID, plus the routines that create, move and run those items.
 * InitializeScheduler loads the saved Scheduler from disk and calls EnableAll with
 * DoScheduledActivity as the callback. Each firing goes through DoScheduledActivity, which
 * dispatches on the item type to a Perform method that does the work and sets the item's next
 * interval. Most changes to an item remove it and add it back on the Scheduler, and
 * SaveSchedulerConfig writes the Scheduler to disk. A nesting counter of batch operations holds
 * back saves until the outermost EndBatchOperation, so a compound update ends in one write.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Xml.Serialization;
using OnlineBackup.Utilities;
using System.Threading;

namespace OnlineBackup.Biz_Logic
{
	/// <summary>
	/// Sealed, with a constructor that has no access modifier and so is private; Instance is the
	/// only way to obtain an object.
	/// </summary>
	public sealed class IDPSchedulerConfiguration
	{
		/// <summary>
		/// Keys for HasItem, RemoveItemFromScheduler and the ItemID checks in the Perform methods;
		/// the regular and one-time backups share BackupType and are told apart only by these IDs.
		/// </summary>
		public const String ScheduledBackupTaskID = "BackupTsk";
		public const String OneTimeBackupTaskID = "OneTimeBackupTsk";
		public const String OCDTaskID = "OCDTsk";
		public const String LegacyNotifyTaskID = "LegacyNotifyTsk";
		public const String SurveyNotificationTaskID = "SurveyNotificationTsk";

        /// <summary>
        /// Static and mutable, so the current value is read each time PerformBackupAndReschedule,
        /// PerformOCDAndReschedule or PerformLegacyAndReschedule sets a new interval.
        /// </summary>
        public static TimeSpan BackupBaseTimeInterval = new TimeSpan(24,0,0);
        public static TimeSpan OCDBaseTimeInterval = new TimeSpan(24,0,0);
        public static TimeSpan LegacyNotficationBaseTimeInterval = new TimeSpan(7, 0, 0, 0);

		/// <summary>
		/// Volatile so the unlocked first null check in Instance sees a fully published reference.
		/// </summary>
		static volatile IDPSchedulerConfiguration instance;
		static object s_lock = new Object();
		public Scheduler IDPSheduler;
		/// <summary>
		/// Computed once, when the type is initialized; ReadSchedulerConfig and SaveSchedulerConfig
		/// both use this path.
		/// </summary>
		public static String schedulerFileName = OnlineBackupConstants.WorkingPath + "\\IDPScheduler.cfg";
		
		/// <summary>
		/// Passed by ref to GetNextBackupTime to choose which backup item to look at and, on
		/// return, to report which one supplied the time.
		/// </summary>
		public enum BackupType 
		{
			RegularScheduled = 0,
			OneOffBackup = 1,
			Any = 2
		}

		/// <summary>
		/// Tells EndBatchOperation whether the outermost end should write the Scheduler to disk.
		/// </summary>
		public enum BatchEndOperation
		{
			SaveConfig = 0,
			DontSaveConfig = 1
		}

		IDPSchedulerConfiguration()
		{
			// Sets an empty Scheduler before any config is read; ReadSchedulerConfig may replace
			// it.
			IDPSheduler = new Scheduler();
		}

		public static IDPSchedulerConfiguration Instance
		{
			get
			{
	            if (instance == null)
				{
					lock (s_lock)
					{
	                    // Second check inside the lock, so two threads that both pass the first
	                    // check still create only one instance.
	                    if (instance == null)
						{
	                        instance = new IDPSchedulerConfiguration();
							// Creates two nested folders under the user's local application data
							// folder, each level only if it is missing; this runs only when the
							// instance is first created.
							string schedConfigPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
							schedConfigPath += @"\Northwind";
							if (!Directory.Exists(schedConfigPath))
							{
								Directory.CreateDirectory(schedConfigPath);
							}
							schedConfigPath += @"\Northwind Safekeep";
							if (!Directory.Exists(schedConfigPath))
							{
								Directory.CreateDirectory(schedConfigPath);
							}
				        }
					}
				}
	            return instance;
	        }
		}

        public SchedulerItem.WorkResult DoScheduledActivity(SchedulerItem item)
        {
			// OnWorkCompleted below is still reached when a Perform method throws, because the
			// catch logs the exception and does not rethrow it.
			IDPSheduler.OnAboutToDoWork(item);

			// Stays WorkNotPerformed for an item type the switch does not handle, and when the
			// chosen Perform method throws.
			SchedulerItem.WorkResult result = SchedulerItem.WorkResult.WorkNotPerformed;
			try
			{
				switch (item.ItemType)
				{
					case SchedulerItemType.BackupType:
						result = PerformBackupAndReschedule(item);
						break;
					case SchedulerItemType.OCDType:
						result = PerformOCDAndReschedule(item);
						break;
					case SchedulerItemType.LegacyNotificationType:
						result = PerformLegacyAndReschedule(item);
						break;
					case SchedulerItemType.BalloonSurveyType:
						result = PerformBalloonSurveyAndReschedule(item);
						break;
				}
			}
			catch (Exception e)
			{
				Logger.WriteToLog("Error while doing work: {0}", ((SchedulerItemType)item.ItemType).ToString(), e);
			}
			IDPSheduler.OnWorkCompleted(item, result);

			return result;
        }

		public bool ReadSchedulerConfig()
        {
			bool succeeded = false;
            // The serializer is built outside the try, so an exception while constructing it goes
            // to the caller rather than to the log.
            XmlSerializer xmlSer = new XmlSerializer(typeof(Scheduler));

            try
            {
	            // A missing file is not an error: the method returns false and keeps whatever
	            // Scheduler is already present, which is the constructor's empty one on a first
	            // read.
	            if (File.Exists(schedulerFileName))
	            {
                    using (TextReader textReader = new StreamReader(schedulerFileName))
                    {
                        IDPSheduler = (Scheduler)xmlSer.Deserialize(textReader);
                        succeeded = true;
                    }
				}
            }
            catch (FileNotFoundException)
            {
				// Covers the file disappearing between the Exists check and the open.
				succeeded = false;
            }
            catch (Exception e)
            {
				Logger.WriteToLog("Error reading scheduler config file", e);
				succeeded = false;
            }

            // Leaves a usable Scheduler after any outcome, including deserialization that yields
            // null.
            if (IDPSheduler == null) IDPSheduler = new Scheduler();
			return succeeded;
        }

		/// <summary>
		/// Nesting depth of batch operations; at zero, SaveSchedulerConfig writes immediately.
		/// </summary>
		int m_batchModeCounter = 0;
		public void BeginBatchOperation()
		{
			Logger.WriteToLog("Beginning batch operation, level: {0}", m_batchModeCounter, Logger.OLBULogLevel.INFO);
			// The logged value is the depth before the increment, so the outermost Begin logs
			// level 0.
			m_batchModeCounter++;
		}

		public void EndBatchOperation(BatchEndOperation operation)
		{
			Logger.WriteToLog("Ending batch operation, level: {0}", m_batchModeCounter-1, Logger.OLBULogLevel.INFO);
			// Only the call that brings the depth to zero can save. Example: Begin, Begin, End,
			// End gives depths 1, 2, 1, 0, and only the last End writes the file when passed
			// SaveConfig. An unmatched End drives the depth negative; it is logged, reset to zero,
			// and the save still happens.
			if (--m_batchModeCounter <= 0)
			{
				if (m_batchModeCounter < 0)
				{
					Logger.WriteToLog("Error - Too many EndBatchOperation calls, m_batchModeCounter = {0}", m_batchModeCounter, Logger.OLBULogLevel.INFO);
					m_batchModeCounter = 0;
				}
				if (operation == BatchEndOperation.SaveConfig)
				{
					SaveSchedulerConfig();
				}
			}
		}

		public bool InBatchOperation()
		{
			return (m_batchModeCounter > 0);
		}

		public void SaveSchedulerConfig()
		{
			// Inside a batch the write is skipped, not queued; the changes reach disk only when a
			// matching EndBatchOperation receives SaveConfig.
			if (InBatchOperation())
			{
				return;
			}
			XmlSerializer xmlSer = new XmlSerializer(typeof(Scheduler));
			// StreamWriter replaces the whole file with the current Scheduler.
			using (TextWriter textWriter = new StreamWriter(schedulerFileName))
			{
				xmlSer.Serialize(textWriter, IDPSheduler);
			}

		}

		public void StartScheduler(SchedulerItem.DoWorkDelegate cbk)
		{
			// The batch makes enabling all items end in a single save.
			BeginBatchOperation();
			IDPSheduler.EnableAll(cbk);
			EndBatchOperation(BatchEndOperation.SaveConfig);
		}


		/// <summary>
		/// Neither this method nor RemoveTaskFromScheduler saves; the change is persisted by a
		/// later SaveSchedulerConfig.
		/// </summary>
		public void ScheduleTask(SchedulerItem item, bool enable)
		{
			IDPSheduler.AddItemToScheduler(item, enable);
		}

		public void RemoveTaskFromScheduler(String id)
		{
			IDPSheduler.RemoveItemFromScheduler(id);
		}

		public bool ScheduleInitialOCDItem()
		{
			bool scheduled = false;
            // Instance is this same object, since only Instance creates one, so
            // scheduler.IDPSheduler and IDPSheduler are used interchangeably here.
            IDPSchedulerConfiguration scheduler = IDPSchedulerConfiguration.Instance;
            SchedulerItem item = scheduler.IDPSheduler.HasItem(IDPSchedulerConfiguration.OCDTaskID);
			// An existing OCD item is left as it is, so repeated calls keep the loaded schedule;
			// true is returned only when a new item was added.
			if (item == null)
			{
				// OCD start in 2 min
				item = new SchedulerItem(OCDTaskID, DateTime.Now, DateTime.MinValue, new TimeSpan(0, 2, 0),
				                         SchedulerItemType.OCDType, null, scheduler.DoScheduledActivity);
				IDPSheduler.AddItemToScheduler(item, true);
				scheduled = true;
				Logger.WriteToLog("Scheduling OCD task for: {0} {1}", item.NextScheduledTime.ToShortDateString(),
					                  item.NextScheduledTime.ToShortTimeString(), Logger.OLBULogLevel.INFO);
			}

			return scheduled;
		}

        public bool ScheduleInitialLegacyItem()
        {
            bool scheduled = false;
            IDPSchedulerConfiguration scheduler = IDPSchedulerConfiguration.Instance;
            SchedulerItem item = scheduler.IDPSheduler.HasItem(IDPSchedulerConfiguration.LegacyNotifyTaskID);
            // Same pattern as the OCD item: a new item is added only if none is found, with a
            // one-minute interval.
            if (item == null)
            {
                // Legacy notify in 1 minute
                TimeSpan startTime = new TimeSpan(0, 1, 0);

                item = new SchedulerItem(LegacyNotifyTaskID, DateTime.Now, DateTime.MinValue, startTime,
                                         SchedulerItemType.LegacyNotificationType, null, scheduler.DoScheduledActivity);
                scheduler.ScheduleTask(item, true);
                scheduled = true;
            }
            return scheduled;
        }

		public bool ScheduleInitialBackupItem()
		{
			bool scheduled = false;
            IDPSchedulerConfiguration scheduler = IDPSchedulerConfiguration.Instance;
			SchedulerItem item = scheduler.IDPSheduler.HasItem(IDPSchedulerConfiguration.ScheduledBackupTaskID);
			// A new backup item is created only when none exists; a loaded schedule keeps its own
			// time.
			if (item == null)
			{
				// First backup in 5 min
				SchedulerItem newItem = new SchedulerItem(ScheduledBackupTaskID, DateTime.Now, DateTime.MinValue,
				                                          new TimeSpan(0, 5, 0), 
				                                          SchedulerItemType.BackupType, 
				                                          null,
				                                          scheduler.DoScheduledActivity);
				IDPSheduler.AddItemToScheduler(newItem, true);
				scheduled = true;
			}
			return scheduled;
		}

        public bool ScheduleInitialSurveyNotificationItem()
        {
            bool scheduled = false;

            // Before setup is complete, nothing is scheduled and false is returned.
            if (OLBUPersistedSettings.GetInstance().SetupComplete)
            {
                IDPSchedulerConfiguration scheduler = IDPSchedulerConfiguration.Instance;
                SchedulerItem item = scheduler.IDPSheduler.HasItem(IDPSchedulerConfiguration.SurveyNotificationTaskID);
                DateTime now = DateTime.Now;
                Random rand = new Random();

                // In order to spread out the load on the servers, We will do a randon time between
                // 10AM and 5PM, but it needs to happen on the next day.
                int hourToWait = rand.Next(10, 17) - now.Hour;
                // Zero or less means the drawn hour has begun or passed today; adding 24 gives a
                // wait of 11 to 24 hours.
                if (hourToWait <= 0)
                {
                    hourToWait = hourToWait + 24;
                }

                if (item == null)
                {
                    // SurveyNotification time based on above logic
                    item = new SchedulerItem(SurveyNotificationTaskID, DateTime.Now, DateTime.MinValue, new TimeSpan(hourToWait, 0, 0),
                                             SchedulerItemType.BalloonSurveyType, null, scheduler.DoScheduledActivity);
                }
                else
                {
                    // Unlike the other initial methods, an existing survey item is re-timed:
                    // removed, given the new interval counted from now, and added back.
                    RemoveTaskFromScheduler(SurveyNotificationTaskID);
                    item.Interval = new TimeSpan(hourToWait, 0, 0);
                    item.NextScheduledTime = DateTime.Now;
                }
                // The new or re-timed item is added enabled; no save happens here.
                IDPSheduler.AddItemToScheduler(item, true);
                scheduled = true;
            }
            return scheduled;
        }

        public bool ScheduleNextBackup(DateTime nextBackup)
        {
            bool scheduled = true;

            // The batch holds back any SaveSchedulerConfig until the End below, which writes once
            // after the item is replaced.
            BeginBatchOperation();
            IDPSchedulerConfiguration scheduler = IDPSchedulerConfiguration.Instance;
            SchedulerItem item = scheduler.IDPSheduler.HasItem(IDPSchedulerConfiguration.ScheduledBackupTaskID);
            if (item != null)
            {
                item.NextScheduledTime = nextBackup;
                // The interval is the gap from now to the requested time. Example: at 20:00,
                // asking for 02:00 tomorrow gives 6 hours.
                item.Interval = nextBackup - DateTime.Now;
                item.AdjustNextScheduledTimeForDaylightSavings();
                // The item is re-registered with its new time and interval.
                scheduler.IDPSheduler.RemoveItemFromScheduler(IDPSchedulerConfiguration.ScheduledBackupTaskID);
                scheduler.IDPSheduler.AddItemToScheduler(item, true);
            }
            else
            {
                // With no regular item, a new one is created at nextBackup with the same
                // gap-from-now interval.
                item = new SchedulerItem(ScheduledBackupTaskID, nextBackup, DateTime.MinValue,
                    nextBackup - DateTime.Now, SchedulerItemType.BackupType, null,
                    scheduler.DoScheduledActivity);
                scheduler.IDPSheduler.AddItemToScheduler(item, true);
            }
            EndBatchOperation(BatchEndOperation.SaveConfig);
            return scheduled;
        }

        public bool GetNextScheduledBackup(out DateTime nextBackup)
        {
            BackupType backupType = BackupType.RegularScheduled;
            // Requests only the regular item, so a pending one-time backup is not considered.
            return GetNextBackupTime(ref backupType, out nextBackup);
        }

        public bool GetNextBackupTime(ref BackupType backupType, out DateTime nextBackup)
        {
            bool gotTime = false;
            SchedulerItem item = null;
            nextBackup = DateTime.MinValue;

            // OneOffBackup skips the regular item; both RegularScheduled and Any look it up, and
            // when it is found, backupType is set to RegularScheduled.
            if (backupType != BackupType.OneOffBackup)
            {
                item = IDPSheduler.HasItem(ScheduledBackupTaskID);
                if (item != null)
                {
                    nextBackup = item.NextScheduledTime;
                    backupType = BackupType.RegularScheduled;
                    gotTime = true;
                }
            }

            // Tested after the first block may have changed backupType, so the one-time item is
            // looked at only when the caller did not pass RegularScheduled and no regular time was
            // taken above.
            if (backupType != BackupType.RegularScheduled)
            {
                item = IDPSheduler.HasItem(OneTimeBackupTaskID);
                // A one-time item whose time has passed is ignored; a future one is used only if
                // no time is set yet or it is earlier. Example: called with OneOffBackup and a
                // one-time item due in an hour, that time is returned and backupType stays
                // OneOffBackup.
                if (item != null && item.NextScheduledTime > DateTime.Now)
                {
                    if (nextBackup == DateTime.MinValue || item.NextScheduledTime < nextBackup)
                    {
                        nextBackup = item.NextScheduledTime;
                        backupType = BackupType.OneOffBackup;
                        gotTime = true;
                    }
                }
            }
            return gotTime;
        }

        public bool SaveLastBackupTime(DateTime lastBackup)
        {
            bool saved = false;
            // Returns false and stores nothing when there is no regular backup item.
            SchedulerItem item = IDPSheduler.HasItem(ScheduledBackupTaskID);
            if (item != null)
            {
                BeginBatchOperation();
                item.LastTime = lastBackup;
                // The item is removed and added again so the stored copy carries the new
                // LastTime. Its timer keeps the next daily run.
                IDPSheduler.RemoveItemFromScheduler(ScheduledBackupTaskID);
                IDPSheduler.AddItemToScheduler(item, true);
                EndBatchOperation(BatchEndOperation.SaveConfig);
                saved = true;
            }
            return saved;
        }

        public bool GetLastBackupTime(out DateTime lastBackup)
        {
            bool gotTime = false;
            lastBackup = DateTime.MinValue;
            SchedulerItem item = IDPSheduler.HasItem(ScheduledBackupTaskID);
            if (item != null)
            {
                // True means only that the item exists; LastTime can be DateTime.MinValue, which
                // NeedToRescheduleOutOfDateBackupTask tests for.
                lastBackup = item.LastTime;
                gotTime = true;
            }
            return gotTime;
        }

        public bool ScheduleOneTimeBackup(TimeSpan timeFromNow)
        {
            bool scheduled = false;
            DateTime now = DateTime.Now;
            SchedulerItem item = IDPSheduler.HasItem(OneTimeBackupTaskID);
            if (item == null)
            {
                // The new item is added but not saved here; it reaches disk at the next
                // SaveSchedulerConfig.
                SchedulerItem newItem = new SchedulerItem(OneTimeBackupTaskID, now, DateTime.MinValue,
                                                         timeFromNow,
                                                         SchedulerItemType.BackupType,
                                                         null,
                                                         DoScheduledActivity);
                IDPSheduler.AddItemToScheduler(newItem, true);
                scheduled = true;
            }
            else
            {
                // An existing one-time item is moved only if its time has passed or the new
                // request is sooner. Example: an item due in 3 hours and a request of 1 hour moves
                // it to now plus 1 hour; a request of 5 hours leaves it and returns false.
                if (item.NextScheduledTime < now || now + timeFromNow < item.NextScheduledTime)
                {
                    item.NextScheduledTime = now + timeFromNow;
                    item.Interval = timeFromNow;
                    // The batch makes the remove and the add end in a single save.
                    BeginBatchOperation();
					IDPSheduler.RemoveItemFromScheduler(OneTimeBackupTaskID);
                    IDPSheduler.AddItemToScheduler(item, true);
                    EndBatchOperation(BatchEndOperation.SaveConfig);
                    scheduled = true;
                }
            }
            return scheduled;
        }

        bool RescheduleMissedOCDTask()
        {
            bool missed = false;
            // This check runs only while setup is not complete.
            if (!OLBUPersistedSettings.GetInstance().SetupComplete)
            {
                // If OCD was not scheduled in the last 24 hours, then run it again...
                // otherwise continue on as normal
                SchedulerItem ocdItem = IDPSheduler.HasItem(IDPSchedulerConfiguration.OCDTaskID);
                TimeSpan nextOCDTime = new TimeSpan(24, 0, 0);
                // An item with no recorded run (LastTime of DateTime.MinValue) also counts as
                // older than 24 hours. Example: a last run 30 hours ago gets the item re-armed to
                // run 2 minutes from now.
                if (ocdItem != null && DateTime.Now - ocdItem.LastTime > nextOCDTime)
                {
                    missed = true;

                    RemoveTaskFromScheduler(OCDTaskID);
                    ocdItem.Interval = new TimeSpan(0, 2, 0);
                    ocdItem.NextScheduledTime = DateTime.Now + ocdItem.Interval;
                    IDPSheduler.AddItemToScheduler(ocdItem,true);

                    Logger.WriteToLog("Scheduling OCD task for: {0} {1}", ocdItem.NextScheduledTime.ToShortDateString(),
                                      ocdItem.NextScheduledTime.ToShortTimeString(), Logger.OLBULogLevel.INFO);
                }

            }
            return missed;
        }

        bool RescheduleMissedBackupTask()
        {
            bool missed = false;
            if (OLBUPersistedSettings.GetInstance().SetupComplete)
            {
                DateTime nextBackup = DateTime.MinValue;
                // Counts as missed when there is no regular item or its time is already past.
                if (!GetNextScheduledBackup(out nextBackup) || nextBackup < DateTime.Now)
                {
                    missed = true;
                    // The default is ten minutes from now; if a preferred time of day is stored,
                    // it replaces that time on the same date. Example: at 14:00 with a stored
                    // 02:00, today's 02:00 has passed, so the backup goes to 02:00 tomorrow.
                    nextBackup = DateTime.Now + new TimeSpan(0, 10, 0);
                    if (OLBUPersistedSettings.GetInstance().NextBackupTime != DateTime.MinValue)
                    {
                        nextBackup = nextBackup.Date + OLBUPersistedSettings.GetInstance().NextBackupTime.TimeOfDay;
                        if (nextBackup < DateTime.Now)
                        {
                            nextBackup += new TimeSpan(1, 0, 0, 0);	// + 1 day
                        }
                    }
                    // ScheduleNextBackup persists the change through its own batch, unless an
                    // outer batch is still open.
                    ScheduleNextBackup(nextBackup);
                    Logger.WriteToLog("Can't find scheduled backup, scheduling a new one for: {0}", nextBackup, Logger.OLBULogLevel.INFO);
                }
            }
            return missed;
        }

        public bool NeedToRescheduleOutOfDateBackupTask()
        {
            bool rescheduleNeeded = false;
            if (OLBUPersistedSettings.GetInstance().SetupComplete)
            {
				DateTime lastBackup = DateTime.MinValue;
                if (GetLastBackupTime(out lastBackup))
                {
					// The item must have a recorded LastTime; without one the method returns
					// false, even if the persisted settings hold a backup time.
					if (lastBackup != DateTime.MinValue)
					{
						DateTime lastBackupTime = OLBUPersistedSettings.GetInstance().LastBackupTime;
						// Uses the later of the item's and the settings' last backup times.
						if (lastBackupTime > lastBackup)
						{
							lastBackup = lastBackupTime;
						}

						Logger.WriteToLog("Last backup: {0}", lastBackup, Logger.OLBULogLevel.INFO);
						// Example: 50 hours since the last backup sets the flag on a Tuesday but
						// not on a Monday; 80 hours sets it on any day.
						TimeSpan timeAgo = DateTime.Now - lastBackup;

						// If it's been over 48 hours since the last backup and today is not a Monday or
						// it's been over 72 hours since the last backup, then remind the user that they
						// may need to backup now...
						if (timeAgo > new TimeSpan(72, 0, 0) ||
							(timeAgo > new TimeSpan(48, 0, 0) && DateTime.Today.DayOfWeek != DayOfWeek.Monday ))
						{
							rescheduleNeeded = true;
						}
					}				   
                }
            }
            return rescheduleNeeded;
        }

		public bool RescheduleMissedScheduledTasks()
		{
			bool rescheduled = false;
            // Both checks always run, as separate ifs, so a missed OCD task does not stop the
            // backup check.
            if (RescheduleMissedOCDTask())
            {
                rescheduled = true;
            }
			if (RescheduleMissedBackupTask())
			{
				rescheduled = true;
			}
			return rescheduled;
		}

		private SchedulerItem.WorkResult PerformBackupAndReschedule(SchedulerItem item)
		{
			SchedulerItem.WorkResult result = SchedulerItem.WorkResult.WorkNotPerformed;
			DateTime now = DateTime.Now;
			// alway reschedule
			if (item.ItemID == ScheduledBackupTaskID)
			{
				// The regular item is re-armed for now plus the base interval before the busy
				// check below, so the next run is set even when this one does not start; the retry
				// counter is reset here too.
				TimeSpan TimerInterval = BackupBaseTimeInterval;

				item.NextScheduledTime = now + TimerInterval;
				item.LastTime = now;
				item.Interval = TimerInterval;
				item.AdjustNextScheduledTimeForDaylightSavings();	// hackish approach, a little inaccurate
				item.EnableTimer(true);
				OnlineBackupManager.GetInstance().scheduledRetryCount = 0;
			}
			else if (item.ItemID == OneTimeBackupTaskID)
			{
				// need to remove the onetimebackup, since since BackupAll only returns control if backup is aborted
				// after the scheduledBackuptask.
				RemoveTaskFromScheduler(item.ItemID);
				// The one-time run is recorded as the regular item's last backup time, and only if
				// a regular item exists.
				SaveLastBackupTime(now);
			}

			// With neither backup nor restore running, the backup starts on its own thread and
			// this method returns at once with WorkPerformed. During a restore, a one-time backup
			// is set for an hour later; during a backup alone nothing is rescheduled and the
			// result stays WorkNotPerformed.
			if (!OnlineBackupManager.GetInstance().BackupInProgress &&
				!OnlineBackupManager.GetInstance().RestoreInProgress)
			{
				olbu.WizardControls.StatusPage.CheckIfIBUEngHostisRunningAsSystem();
				ThreadStart thrd = BackupAllSTA;
				Thread thrd2 = new Thread(thrd);
				// The apartment state has to be set before Start, because .NET does not allow
				// changing it once the thread is running.
				thrd2.SetApartmentState(ApartmentState.STA);
				thrd2.Start();

				result = SchedulerItem.WorkResult.WorkPerformed;
			}
			else if (OnlineBackupManager.GetInstance().RestoreInProgress)
			{
				ScheduleOneTimeBackup(new TimeSpan(1, 0, 0));
			}
			return result;
		}

		void BackupAllSTA()
		{
			// If another backup may be active, the run is deferred one hour through the one-time
			// item instead of calling BackupAll.
			if (OnlineBackup.Utilities.QuickBaseDBPref.CheckForPossibleActiveBackup())
			{
				ScheduleOneTimeBackup(new TimeSpan(1, 0, 0));
				return;
			}

			OnlineBackupManager.GetInstance().BackupAll(true, 
				OLBUMainWindow.GetInstance().ProgressCallback, 
				OLBUMainWindow.GetInstance().ProgressScanCallback, 
				true);
		}

		private SchedulerItem.WorkResult PerformOCDAndReschedule(SchedulerItem item)
		{
			SchedulerItem.WorkResult result = SchedulerItem.WorkResult.WorkNotPerformed;
			DateTime now = DateTime.Now;
			// While busy, the item retries in one hour and the upgrade check is not run.
			if (OnlineBackupManager.GetInstance().BackupInProgress ||
				OnlineBackupManager.GetInstance().RestoreInProgress)
			{
				Logger.WriteToLog("Skipping OCD task since we are busy!");
				Logger.WriteToLog("Scheduling next OCD task in 1 hour.");

				item.Interval = new TimeSpan(1, 0, 0);
				item.LastTime = now;
				item.EnableTimer(true);
			}
			else
			{
				Logger.WriteToLog("Scheduling next OCD task.");

				// The next run is armed before the upgrade check, so if that check throws, an
				// exception DoScheduledActivity catches, the item is still rescheduled.
				item.Interval = OCDBaseTimeInterval;
				item.LastTime = now;
				item.EnableTimer(true);

				Logger.WriteToLog("Starting OCD task.");
				OCDUtils.CheckAndUpgradeApplication(false);

				result = SchedulerItem.WorkResult.WorkPerformed;
			}
			return result;
		}

        private SchedulerItem.WorkResult PerformLegacyAndReschedule(SchedulerItem item)
        {
            SchedulerItem.WorkResult result = SchedulerItem.WorkResult.WorkNotPerformed;
            // Before setup is complete, the item is removed and reported as performed, so it does
            // not fire again.
            if (OLBUPersistedSettings.GetInstance().SetupComplete)
            {

                DateTime now = DateTime.Now;
                Logger.WriteToLog("Starting legacy OLBU notification task");
                if (OnlineBackupManager.GetInstance().BackupInProgress ||
                    OnlineBackupManager.GetInstance().RestoreInProgress)
                {
                    Logger.WriteToLog("Rescheduling legacy OLBU notification task due to backup or restore in progress");
                    item.LastTime = now;
                    item.Interval = new TimeSpan(1, 0, 0);
                    item.EnableTimer(true);
                }
                else
                {
                    result = SchedulerItem.WorkResult.WorkPerformed;

                    // Legacy notification will reset the legacy notification timer itself, if necessary.
                    switch (OnlineBackup.Utilities.LegacyOlbuUtils.Instance.DisplayLegacyUpgradeNotification())
                    {
                        // Any other result changes nothing here.
                        default:
                            break;
                        case OnlineBackup.Utilities.LegacyOlbuUtils.LegacyNotifyResult.Notified:
                            item.LastTime = now;
                            item.Interval = LegacyNotficationBaseTimeInterval;
                            item.EnableTimer(true);
                            break;
                        case OnlineBackup.Utilities.LegacyOlbuUtils.LegacyNotifyResult.NoLongerSubscribed:
                            // Fallthrough intentional
                        case OnlineBackup.Utilities.LegacyOlbuUtils.LegacyNotifyResult.DontWarnAgain:
                            // Both results end notifications by removing the item.
                            RemoveTaskFromScheduler(LegacyNotifyTaskID);
                            break;
                    }
                }
            }
            else
            {
                result = SchedulerItem.WorkResult.WorkPerformed;
                RemoveTaskFromScheduler(LegacyNotifyTaskID);
            }
            return result;
        }

        private SchedulerItem.WorkResult PerformBalloonSurveyAndReschedule(SchedulerItem item)
        {
            SchedulerItem.WorkResult result = SchedulerItem.WorkResult.WorkNotPerformed;

            DateTime now = DateTime.Now;
            Logger.WriteToLog("Starting Balloon Survey Notification task");
            if (OnlineBackupManager.GetInstance().BackupInProgress || OnlineBackupManager.GetInstance().RestoreInProgress)
            {
                Logger.WriteToLog("Rescheduling Balloon Survey notification task due to backup or restore in progress");
                item.LastTime = now;
                item.Interval = new TimeSpan(1, 0, 0);
                item.EnableTimer(true);
            }
            else
            {
                // The next run is armed before the notification is shown.
                result = SchedulerItem.WorkResult.WorkPerformed;
                item.LastTime = now;

                Random rand = new Random();

                // In order to spread out the load on the servers, We will do a randon time between
                // 10AM and 5PM on the next day
                int hourToWait = rand.Next(10, 17) - now.Hour + 24;


                // The wait is the drawn hour, 10 to 16, minus the current hour plus 24, giving 11
                // to 40 hours. Example: at 15:00 with a draw of 11 the wait is 20 hours, which
                // fires at 11:00 the next day.
                item.Interval = new TimeSpan(hourToWait, 0, 0);
                item.EnableTimer(true);

                Logger.WriteToLog("Starting Balloon Survey Notification.");
                // Balloon Survey notification will reset the notification timer itself, if necessary.
                if (OLBUMainWindow.GetInstance() != null)
                {
                    OLBUMainWindow.GetInstance().ShowBalloonSurveyNotification();
                }
            }
            return result;
        }

		public static void InitializeScheduler()
        {
			IDPSchedulerConfiguration s = Instance;
            // The read result is ignored: when no file can be read, the current Scheduler is
            // started, and StartScheduler then saves it, which creates the file.
            s.ReadSchedulerConfig();

            s.StartScheduler(s.DoScheduledActivity);
        }
	}
}
