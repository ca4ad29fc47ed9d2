using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;

namespace OnlineBackup.Biz_Logic
{
    public enum SchedulerItemType { BackupType, OCDType, LegacyNotificationType, BalloonSurveyType }

    /// <summary>
    /// The scheduled items; saved and read by IDPSchedulerConfiguration with XmlSerializer.
    /// </summary>
    public class Scheduler
    {
        public class SchedulerNotificationArgs : EventArgs
        {
        }

        public delegate void WorkNotificationHandler(SchedulerNotificationArgs args);

        /// <summary>
        /// Raised before an item's work is done.
        /// </summary>
        public static event WorkNotificationHandler AboutToDoScheduledWork;

        private List<SchedulerItem> m_items = new List<SchedulerItem>();

        public List<SchedulerItem> Items
        {
            get { return m_items; }
            set { m_items = value ?? new List<SchedulerItem>(); }
        }

        public void AddItemToScheduler(SchedulerItem item, bool enable)
        {
            lock (m_items)
            {
                m_items.RemoveAll(i => i.ItemID == item.ItemID);
                m_items.Add(item);
            }
            item.EnableTimer(enable);
            IDPSchedulerConfiguration.Instance.SaveSchedulerConfig();
        }

        public void RemoveItemFromScheduler(string itemID)
        {
            lock (m_items)
            {
                foreach (SchedulerItem item in m_items.Where(i => i.ItemID == itemID))
                {
                    item.EnableTimer(false);
                }
                m_items.RemoveAll(i => i.ItemID == itemID);
            }
            IDPSchedulerConfiguration.Instance.SaveSchedulerConfig();
        }

        public SchedulerItem HasItem(string itemID)
        {
            lock (m_items) return m_items.FirstOrDefault(i => i.ItemID == itemID);
        }

        /// <summary>
        /// Starts the timers of all items (read from the configuration) with the given work.
        /// </summary>
        public void EnableAll(SchedulerItem.DoWorkDelegate doWork)
        {
            lock (m_items)
            {
                foreach (SchedulerItem item in m_items)
                {
                    item.DoWork = doWork;
                    item.EnableTimer(true);
                }
            }
        }

        public void OnAboutToDoWork(SchedulerItem item)
        {
            WorkNotificationHandler handler = AboutToDoScheduledWork;
            if (handler != null)
            {
                handler(new SchedulerNotificationArgs());
            }
        }

        /// <summary>
        /// Keeps the times the work has set (next run, last run) in the configuration.
        /// </summary>
        public void OnWorkCompleted(SchedulerItem item, SchedulerItem.WorkResult result)
        {
            IDPSchedulerConfiguration.Instance.SaveSchedulerConfig();
        }
    }

    /// <summary>
    /// A piece of work done once its timer runs out: at NextScheduledTime when that is still
    /// ahead, else Interval from when the timer is started.
    /// </summary>
    public class SchedulerItem
    {
        public enum WorkResult { WorkNotPerformed, WorkPerformed }

        public delegate WorkResult DoWorkDelegate(SchedulerItem item);

        private Timer m_timer;

        public string ItemID { get; set; }
        public SchedulerItemType ItemType { get; set; }
        public DateTime NextScheduledTime { get; set; }
        public DateTime LastTime { get; set; }
        public string Data { get; set; }

        [XmlIgnore]
        public TimeSpan Interval { get; set; }

        /// <summary>
        /// Interval as ticks, for the configuration file.
        /// </summary>
        public long IntervalTicks
        {
            get { return Interval.Ticks; }
            set { Interval = new TimeSpan(value); }
        }

        [XmlIgnore]
        public DoWorkDelegate DoWork { get; set; }

        public SchedulerItem() { }

        public SchedulerItem(string itemID, DateTime nextScheduledTime, DateTime lastTime, TimeSpan interval,
                             SchedulerItemType itemType, string data, DoWorkDelegate doWork)
        {
            ItemID = itemID;
            NextScheduledTime = nextScheduledTime;
            LastTime = lastTime;
            Interval = interval;
            ItemType = itemType;
            Data = data;
            DoWork = doWork;
        }

        public void EnableTimer(bool enable)
        {
            lock (this)
            {
                if (m_timer != null)
                {
                    m_timer.Dispose();
                    m_timer = null;
                }
                if (!enable) return;

                DateTime now = DateTime.Now;
                if (NextScheduledTime <= now)
                {
                    NextScheduledTime = now + (Interval > TimeSpan.Zero ? Interval : TimeSpan.Zero);
                }
                TimeSpan due = NextScheduledTime - now;
                // Timers run at most about 49 days ahead; a later time re-arms when that passes.
                m_timer = new Timer(OnTimer, null, due.TotalMilliseconds > int.MaxValue - 1 ? int.MaxValue - 1 : (long)due.TotalMilliseconds, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Keeps the wall-clock time of the next run when daylight saving time starts or ends before it.
        /// </summary>
        public void AdjustNextScheduledTimeForDaylightSavings()
        {
            TimeSpan shift = TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now) - TimeZone.CurrentTimeZone.GetUtcOffset(NextScheduledTime);
            NextScheduledTime += shift;
            Interval += shift;
        }

        private void OnTimer(object state)
        {
            lock (this)
            {
                if (NextScheduledTime > DateTime.Now.AddSeconds(1))
                {
                    EnableTimer(true);
                    return;
                }
                // The time has come: a re-armed timer counts Interval from now.
                NextScheduledTime = DateTime.Now;
            }
            DoWorkDelegate doWork = DoWork;
            try
            {
                if (doWork != null)
                {
                    doWork(this);
                }
            }
            catch (Exception ex)
            {
                // Work runs on a timer thread, where an exception would end the program.
                Logger.WriteToLog("Scheduled work failed: {0}", ItemID, ex);
            }
        }
    }
}
