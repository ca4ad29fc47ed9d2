/*
 * Checks that the backup program's status, history and settings survive a write to disk and a read
 * back. Settings and history come from GetInstance singletons, so every test here works on the
 * same objects. Each test changes values in memory, writes them or sets a status, then re-reads
 * with PopulateFromDisk before it asserts, so the assertions see what was stored and not what was
 * held in memory. The settings reads, and the status update, are run through
 * ProgramState.OnWindowThread.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace OnlineBackup.Tests
{
    public class StatusHistoryTests
    {
        // Job 6: the outcome of a backup, with each set's result and failed files, is what the next run reads back.
        [Fact]
        public void BackupOutcomeIsReadBackOnTheNextRun()
        {
            OLBUPersistedSettings settings = OLBUPersistedSettings.GetInstance();
            OLBUHistory history = OLBUHistory.GetInstance();
            var outcome = new OLBUStatusValue(OLBUStatusCode.BackupSuccessWithErrors, "Backup finished with errors");
            // One set name maps to one status info, so the history event for this run should hold
            // exactly one detail line.
            outcome.StatusInfo = new Dictionary<string, OLBUStatusInfo>
            {
                { "Custom Data", new OLBUStatusInfo {
                    setListStatus = OLBUHistory.OLBUHistoryEventType.EventType_BackupSuccededWithErrors,
                    failedFiles = new[] { new FailedFileInfo { fileName = "ledger.xls", errorStr = "File is open", errorCode = 32 } },
                    detailInfo = "1 file was not backed up" } }
            };
            Thread.Sleep(1100); // the history keeps event times to the second, the first event of a second wins
            // Setting the status is the only write step: the history event and the settings' last
            // backup status are both expected to follow from this one call.
            ProgramState.OnWindowThread(() => OLBUStatus.GetInstance().SetStatus(outcome));

            history.PopulateFromDisk();
            // The newest event is taken as the last value of EventList; the one-second pause above
            // keeps it from sharing a second with an earlier test's event.
            OLBUHistory.OLBUHistoryEvent saved = history.EventList.Values.Last();
            Assert.Equal(OLBUHistory.OLBUHistoryEventType.EventType_BackupSuccededWithErrors, saved.eventType);
            Assert.Equal("Backup finished with errors", saved.eventSummary);
            // Assert.Single fails on zero or several lines and returns the only one, so the later
            // checks read that line directly.
            OLBUHistory.OLBUHistoryEventDetailLine line = Assert.Single(saved.eventDetails);
            Assert.Equal("Custom Data", line.setName);
            Assert.Equal("1 file was not backed up", line.detailInfo);
            FailedFileInfo failed = Assert.Single(line.fiInfo);
            Assert.Equal("ledger.xls", failed.fileName);
            Assert.Equal("File is open", failed.errorStr);
            // The error code is compared as an unsigned value, hence 32u.
            Assert.Equal(32u, failed.errorCode);

            // The settings are reloaded after the status change, so the assertion checks the
            // stored last backup status.
            ProgramState.OnWindowThread(() => settings.PopulateFromDisk());
            Assert.Equal(OLBUStatusCode.BackupSuccessWithErrors, settings.LastBackupStatus);
        }

        // The sign-in tokens are kept encrypted on disk and read back as they were.
        [Fact]
        public void TokensAreKeptEncrypted()
        {
            OLBUPersistedSettings settings = OLBUPersistedSettings.GetInstance();
            settings.IPPAccessToken = "access-token-4711";
            settings.IPPAccessTokenSecret = "access-secret-4712";
            settings.WriteDataToDisk();

            // The raw bytes of the settings file are decoded with the default encoding so the
            // plain token text can be searched for.
            byte[] stored = File.ReadAllBytes(Path.Combine(ProgramState.WorkFolder, "NorvaTo.SETTINGS2"));
            Assert.DoesNotContain("access-token-4711", Encoding.Default.GetString(stored));

            // Clearing the token in memory first means the value asserted below can only have come
            // from the file.
            settings.IPPAccessToken = null;
            ProgramState.OnWindowThread(() => settings.PopulateFromDisk());
            Assert.Equal("access-token-4711", settings.IPPAccessToken);
            Assert.Equal("access-secret-4712", settings.IPPAccessTokenSecret);
        }

        // A settings file that no longer decrypts is dropped, and the legacy copy written beside it is read instead.
        [Fact]
        public void DamagedSettingsFallBackToTheLegacyCopy()
        {
            OLBUPersistedSettings settings = OLBUPersistedSettings.GetInstance();
            settings.DBid = "dbid-kept";
            settings.WriteDataToDisk();
            string current = Path.Combine(ProgramState.WorkFolder, "NorvaTo.SETTINGS2");
            // Nine arbitrary bytes replace the file that was just written, so it can no longer be
            // read as settings.
            File.WriteAllBytes(current, new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9 });

            settings.DBid = null;
            ProgramState.OnWindowThread(() => settings.PopulateFromDisk());

            Assert.Equal("dbid-kept", settings.DBid);
            // The unreadable file is expected to be deleted by the read, not left in place.
            Assert.False(File.Exists(current));
        }
    }
}
