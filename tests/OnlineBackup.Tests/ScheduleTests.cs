/*
 * Drives the scheduler configuration. Its file is pointed into the shared work folder before the
 * instance is taken. Each test's scheduled and one-time backup tasks are removed afterwards, so
 * the next test starts without them.
 */
using System;
using System.IO;
using System.Threading;
using OnlineBackup.Biz_Logic;
using Xunit;

namespace OnlineBackup.Tests
{
    public class ScheduleTests : IDisposable
    {
        private readonly IDPSchedulerConfiguration m_config;

        public ScheduleTests()
        {
            IDPSchedulerConfiguration.schedulerFileName = Path.Combine(ProgramState.WorkFolder, "IDPScheduler.cfg");
            m_config = IDPSchedulerConfiguration.Instance;
        }

        public void Dispose()
        {
            m_config.RemoveTaskFromScheduler(IDPSchedulerConfiguration.ScheduledBackupTaskID);
            m_config.RemoveTaskFromScheduler(IDPSchedulerConfiguration.OneTimeBackupTaskID);
        }

        // Job 3: the backup time chosen at setup is kept in the scheduler configuration and read by the next start.
        [Fact]
        public void ChosenBackupTimeIsReadByTheNextStart()
        {
            DateTime next = DateTime.Now.AddHours(3);
            Assert.True(m_config.ScheduleNextBackup(next));

            // A fresh Scheduler drops what is held in memory, so the time must come back from the
            // file, as it would at the next start, and match to the tick.
            m_config.IDPSheduler = new Scheduler();
            Assert.True(m_config.ReadSchedulerConfig());

            DateTime read;
            Assert.True(m_config.GetNextScheduledBackup(out read));
            Assert.Equal(next, read);
        }

        // Job 4: recording the time of a one-time backup leaves the daily backup's timer running.
        [Fact]
        public void DailyBackupGoesOnAfterAOneTimeBackup()
        {
            int runs = 0;
            // The task is first due in 2 s and repeats every 2 s. The callback runs on the
            // scheduler's thread, hence the interlocked count.
            var daily = new SchedulerItem(IDPSchedulerConfiguration.ScheduledBackupTaskID, DateTime.Now.AddSeconds(2), DateTime.MinValue,
                TimeSpan.FromSeconds(2), SchedulerItemType.BackupType, null,
                item => { Interlocked.Increment(ref runs); return SchedulerItem.WorkResult.WorkPerformed; });
            m_config.ScheduleTask(daily, true);

            DateTime oneTimeBackup = DateTime.Now;
            Assert.True(m_config.SaveLastBackupTime(oneTimeBackup));

            Assert.True(ProgramState.WaitFor(() => runs > 0, 10));
            DateTime last;
            Assert.True(m_config.GetLastBackupTime(out last));
            Assert.Equal(oneTimeBackup, last);
        }

        // A one-time backup (the retry of a failed one) moves only to a sooner time.
        [Fact]
        public void OneTimeBackupMovesOnlyToASoonerTime()
        {
            // The backup is planned 5 h ahead. A one-time backup in 2 h is sooner and accepted. 3
            // h is later than that 2 h and refused. 1 h is sooner again and accepted.
            m_config.ScheduleNextBackup(DateTime.Now.AddHours(5));
            Assert.True(m_config.ScheduleOneTimeBackup(TimeSpan.FromHours(2)));
            Assert.False(m_config.ScheduleOneTimeBackup(TimeSpan.FromHours(3)));
            Assert.True(m_config.ScheduleOneTimeBackup(TimeSpan.FromHours(1)));

            var kind = IDPSchedulerConfiguration.BackupType.OneOffBackup;
            DateTime next;
            Assert.True(m_config.GetNextBackupTime(ref kind, out next));
            // The kept one-time time is about an hour from now; one minute either side allows for
            // the time the calls took.
            Assert.InRange(next, DateTime.Now.AddMinutes(59), DateTime.Now.AddMinutes(61));
        }
    }
}
