/*
 * Runs the manager's restore jobs, with a billing plan granted before every test and the sign-in
 * cleared after it. One test backs up two sets twice each and restores all of them to a new
 * folder. The other backs up a set whose list lives outside the manager's working folder, then
 * checks that the manager rebuilds it from the backup service once its local sets are gone.
 */
using System;
using System.IO;
using olbudataprotect;
using OnlineBackup.StandIns;
using Xunit;

namespace OnlineBackup.Tests
{
    public class RestoreTests : IDisposable
    {
        private readonly IppServiceStandIn m_service = new IppServiceStandIn();
        private readonly string m_files = Path.Combine(Path.GetTempPath(), "olbu-restore-" + Guid.NewGuid().ToString("N"));

        public RestoreTests()
        {
            // The plan is granted before SignIn so the signed-in manager sees an entitlement;
            // without a plan the manager refuses to list or restore.
            m_service.SetPlan(new IppServiceStandIn.Plan { PlanName = "Entire PC", AppId = "dbid-1" });
            Directory.CreateDirectory(m_files);
        }

        public void Dispose()
        {
            ProgramState.SignOut();
            m_service.Dispose();
            Directory.Delete(m_files, true);
        }

        // Job 5: "restore all" brings back the latest version of every file of every backup set.
        [Fact]
        public void RestoreAllBringsBackEverySet()
        {
            OnlineBackupManager manager = ProgramState.SignIn();
            var vault = new AlvovioBackupSolution { SolutionWorkingDirectory = manager.SolutionWorkingDirectory };
            foreach (string setName in new[] { "Restore Letters", "Restore Sheets" })
            {
                string file = Path.Combine(m_files, setName + ".txt");
                File.WriteAllText(file, "first " + setName);
                var set = new OLBUSetList(manager.WorkingDirectory);
                set.LoadBackupSetList(setName);
                set.AddFileToBackupList(file, string.Empty);
                set.BackupSetSelected = true;
                set.WriteBackupSetToDisk();
                // Each set gets two versions, and only the second, "second <set name>", must come
                // back from the restore.
                Assert.Equal(0u, vault.BackupFile(set, false, null, null, true));
                File.WriteAllText(file, "second " + setName);
                Assert.Equal(0u, vault.BackupFile(set, false, null, null, true));
            }

            string target = Path.Combine(m_files, "restored");
            try
            {
                manager.RestoreAll(target, OverwriteStatus.Overwrite_NoPrompt, null);
                // The restore finishes on other threads, so the test waits up to 30 s for a
                // restored file. Both files are read only after that wait.
                Assert.True(ProgramState.WaitFor(() => File.Exists(Path.Combine(target, "Restore Sheets.txt")), 30));
                Assert.Equal("second Restore Letters", File.ReadAllText(Path.Combine(target, "Restore Letters.txt")));
                Assert.Equal("second Restore Sheets", File.ReadAllText(Path.Combine(target, "Restore Sheets.txt")));
            }
            finally
            {
                // Deleting the sets waits until no restore is running, so the removal doesn't
                // overlap the restore's work.
                ProgramState.WaitFor(() => !manager.RestoreInProgress, 30);
                manager.DeleteLocalBackupFileSet("Restore Letters");
                manager.DeleteLocalBackupFileSet("Restore Sheets");
            }
        }

        // After a reinstall there are no local sets: they are rebuilt from what the backup service holds.
        [Fact]
        public void SetsComeBackFromTheBackupServiceAfterReinstall()
        {
            OnlineBackupManager manager = ProgramState.SignIn();
            var vault = new AlvovioBackupSolution { SolutionWorkingDirectory = manager.SolutionWorkingDirectory };
            // The set list is made in the test's file folder, not the manager's working folder.
            // The set reaches the manager's side only through the backup made below.
            var oldMachine = new OLBUSetList(m_files);
            oldMachine.LoadBackupSetList("Reinstall Letters");
            string file = Path.Combine(m_files, "letter.txt");
            File.WriteAllText(file, "letter");
            oldMachine.AddFileToBackupList(file, string.Empty);
            Assert.Equal(0u, vault.BackupFile(oldMachine, false, null, null, true));
            try
            {
                DeleteLocalSets(manager);

                // With no local sets left, the name is expected from what the backup service
                // holds. Loading it under the working folder then yields the one backed-up file.
                Assert.Contains("Reinstall Letters", manager.GetListOfBackupSets());
                var rebuilt = new OLBUSetList(manager.WorkingDirectory);
                rebuilt.LoadBackupSetList("Reinstall Letters");
                Assert.EndsWith("letter.txt", Assert.Single(rebuilt.BackupFileList));
            }
            finally
            {
                // Clears the rebuilt set as well, so it doesn't stay in the shared working folder
                // for later tests.
                DeleteLocalSets(manager);
            }
        }

        private static void DeleteLocalSets(OnlineBackupManager manager)
        {
            foreach (string name in new OLBUSetList(manager.WorkingDirectory).GetListOfBackupSets(false, true))
            {
                manager.DeleteLocalBackupFileSet(name);
            }
        }
    }
}
