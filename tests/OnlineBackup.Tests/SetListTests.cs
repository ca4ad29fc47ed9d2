/*
 * Builds backup sets the way setup does, kept under the shared working path. Checks what the
 * manager lists, and how a set's rules pick the files that are backed up and counted in its size.
 * Also checks how a company file is tied to its transaction log and how paths in the user's
 * folders are stored.
 */
using System;
using System.IO;
using System.Linq;
using olbudataprotect;
using Xunit;

namespace OnlineBackup.Tests
{
    public class SetListTests : IDisposable
    {
        private readonly string m_files = Path.Combine(Path.GetTempPath(), "olbu-sets-" + Guid.NewGuid().ToString("N"));

        public SetListTests()
        {
            // The cache subfolder is made here so the first test can exclude it as a folder.
            Directory.CreateDirectory(Path.Combine(m_files, "cache"));
        }

        public void Dispose()
        {
            Directory.Delete(m_files, true);
        }

        /// <summary>
        /// The helper's name hides System.IO.File inside this class, which is why it writes through
        /// the full name.
        /// </summary>
        private string File(string name, string content)
        {
            string path = Path.Combine(m_files, name);
            System.IO.File.WriteAllText(path, content);
            return path;
        }

        // Job 3: the sets made during setup (a folder with its rules, a company file) are what the manager lists,
        // and their rules decide what is backed up.
        [Fact]
        public void SetsMadeAtSetupAreListedWithTheirRules()
        {
            File("notes.txt", "12345");
            File("scratch.tmp", "ignored");
            File(Path.Combine("cache", "page.txt"), "ignored");
            string company = File("books.qbw", "company");

            var documents = new OLBUSetList(OnlineBackupConstants.WorkingPath);
            documents.LoadBackupSetList("Test Documents");
            documents.BackupSetDescription = "My documents";
            // Two rules follow: files ending in ".tmp" and the whole cache folder are left out. Of
            // the four files written, only notes.txt and books.qbw stay in.
            documents.SetExclusion(".tmp");
            documents.AddExcludeFolderToBackupList(Path.Combine(m_files, "cache"));
            Assert.True(documents.AddFolderToBackupList(m_files));
            // Adding the same folder a second time is refused.
            Assert.False(documents.AddFolderToBackupList(m_files));
            documents.BackupSetSelected = true;
            documents.WriteBackupSetToDisk();
            OnlineBackupManager.GetInstance().AddFileToBackupList(company, "<company/>", "Test Company", true);

            string[] listed = OnlineBackupManager.GetInstance().GetListOfBackupSets();
            Assert.Contains("Test Documents", listed);
            Assert.Contains("Test Company", listed);

            var read = new OLBUSetList(OnlineBackupConstants.WorkingPath);
            read.LoadBackupSetList("Test Documents");
            Assert.Equal("My documents", read.BackupSetDescription);
            Assert.True(read.BackupSetSelected);
            Assert.Equal(new[] { m_files }, read.BackupFolderList);
            // The size counts only the kept files: 5 bytes of "12345" plus 7 of "company" gives
            // 12. The excluded .tmp and cache files add nothing.
            Assert.Equal((ulong)("12345".Length + "company".Length), read.BackupSetSize);
            var engine = new AlvovioBackupSolution { SolutionWorkingDirectory = OnlineBackupManager.GetInstance().SolutionWorkingDirectory };
            Assert.Equal(0u, engine.BackupFile(read, true, null, null, true));
            engine.ViewBackupList("Test Documents", out OnlineBackupManager.BackupFileInfo[] backedUp, false);
            // The names are sorted, since the order the vault lists files in is not relied on.
            // DeleteBackedUpFiles then clears those vault copies.
            Assert.Equal(new[] { "books.qbw", "notes.txt" }, backedUp.Select(f => f.fileName).OrderBy(n => n).ToArray());
            engine.DeleteBackedUpFiles("Test Documents", null);
            read.LoadBackupSetList("Test Company");
            Assert.Equal(new[] { company }, read.BackupFileList);
            Assert.Equal("<company/>", read.MetaDataForBackupSet[company]);
            Assert.False(read.BackupSetSelected);
            // The company set, left unselected, is absent from this listing, though the manager's
            // listing above includes it.
            Assert.DoesNotContain("Test Company", read.GetListOfBackupSets(true, false));

            OnlineBackupManager.GetInstance().DeleteLocalBackupFileSet("Test Documents");
            OnlineBackupManager.GetInstance().DeleteLocalBackupFileSet("Test Company");
            Assert.DoesNotContain("Test Documents", OnlineBackupManager.GetInstance().GetListOfBackupSets());
        }

        // The company file set backs up each company file with its transaction log, they leave the set together,
        // and only such a set meets the company-files-only plan.
        [Fact]
        public void CompanyFileGoesWithItsLog()
        {
            string company = File("firm.qbw", "company");
            string log = File("firm.qbw.TLG", "log");
            var set = new OLBUSetList(OnlineBackupConstants.WorkingPath);
            set.LoadBackupSetList("FenriVex Data");
            set.AddFileToBackupList(company, string.Empty);

            // AddAdditionalFiles brings in firm.qbw.TLG beside the company file. A set of just
            // these two passes the tier-1 check, and adding a folder makes it fail.
            set.AddAdditionalFiles();
            Assert.Equal(new[] { company, log }, set.BackupFileList);
            Assert.True(set.IsSetListTier1Compliant());
            set.AddFolderToBackupList(m_files);
            Assert.False(set.IsSetListTier1Compliant());

            // Removing the company file with true takes its log out too. That leaves only the
            // folder as a metadata key, so the metadata holds folders as well as files.
            set.RemoveFileOrFolderFromBackupList(company, true);
            Assert.Empty(set.BackupFileList);
            Assert.Equal(new[] { m_files }, set.MetaDataForBackupSet.Keys.ToArray());
        }

        // Paths in the user's folders are kept in a form another machine maps to its own folders.
        [Fact]
        public void UserFolderPathsArePortable()
        {
            string documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            string inDocuments = Path.Combine(documents, "Taxes", "2026.xls");

            // A path under Documents is stored with the %MyDocuments% prefix, and ToLocalFolder
            // maps it back. A temp path outside the user's folders is kept as it is.
            string portable = OLBUSetList.ToSpecialFolder(inDocuments);
            Assert.StartsWith("%MyDocuments%", portable);
            Assert.Equal(inDocuments, OLBUSetList.ToLocalFolder(portable));
            Assert.Equal(m_files, OLBUSetList.ToSpecialFolder(m_files));
        }
    }
}
