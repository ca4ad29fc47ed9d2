using System.Collections.Generic;
using System.IO;
using OnlineBackup;
using OnlineBackup.QB_Comm;
using Xunit;

namespace OnlineBackup.Tests
{
    public class MRUFilesListTests
    {
        // The setup pages list these company files: the file open in the host comes first, the list
        // lasts between runs and files that are gone drop out.
        [Fact]
        public void OpenCompanyFileComesFirstAndVanishedFilesDropOut()
        {
            string savedWorkingPath = OnlineBackupConstants.WorkingPath;
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            try
            {
                OnlineBackupConstants.WorkingPath = Path.Combine(dir, "work");
                string a = Path.Combine(dir, "a.qbw"), b = Path.Combine(dir, "b.qbw");
                File.WriteAllText(a, "a");
                File.WriteAllText(b, "b");

                QBSettings.GetInstance().Filepath = a;
                Assert.Equal(new List<string> { a }, MRUFilesList.GetMRUList());
                QBSettings.GetInstance().Filepath = b;
                Assert.Equal(new List<string> { b, a }, MRUFilesList.GetMRUList());
                QBSettings.GetInstance().Filepath = a;
                Assert.Equal(new List<string> { a, b }, MRUFilesList.GetMRUList());

                File.Delete(a);
                QBSettings.GetInstance().Filepath = null;
                Assert.Equal(new List<string> { b }, MRUFilesList.GetMRUList());
            }
            finally
            {
                QBSettings.GetInstance().Filepath = null;
                OnlineBackupConstants.WorkingPath = savedWorkingPath;
                Directory.Delete(dir, true);
            }
        }
    }
}
