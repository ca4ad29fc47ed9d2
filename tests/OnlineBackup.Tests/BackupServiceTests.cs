using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using olbudataprotect;
using OnlineBackup.QB_Comm;
using OnlineBackup.StandIns;
using OnlineBackup.Utilities;
using Xunit;

namespace OnlineBackup.Tests
{
    /// <summary>
    /// The manager's sign-in, entitlement, restore, purge and legacy-notice jobs against the IPP/billing stand-in
    /// server (started here on 127.0.0.1) and the engine's vault folder.
    /// </summary>
    public class BackupServiceTests : IDisposable
    {
        private readonly IppServiceStandIn m_ipp = new IppServiceStandIn();
        private readonly string m_dir = Path.Combine(Path.GetTempPath(), "olbu-vault-" + Guid.NewGuid().ToString("N"));
        private readonly OnlineBackupManager m_manager;
        private readonly OLBUPersistedSettings m_settings;

        public BackupServiceTests()
        {
            m_manager = OnlineBackupManager.GetInstance();
            m_settings = OLBUPersistedSettings.GetInstance();
            Directory.CreateDirectory(m_dir);
        }

        public void Dispose()
        {
            ProgramState.SignOut();
            m_ipp.Dispose();
            Directory.Delete(m_dir, true);
        }

        // Job 2: the landing page's form takes a known account to an olbu.html page whose path carries the 9-character
        // DBID that the sign-in page's rules read; a wrong password gets none; autogrant grants only tokens the service issued.
        [Fact]
        public void SignInPagesLeadToTheAppAndItsTokens()
        {
            m_ipp.AddAccount("jane@example.com", "secret");
            using (var browser = new WebClient())
            {
                string landing = browser.DownloadString(QBAccessPoints.GetLandingPageURLForAccessPoint(QBAccessPoints.AccessPoint.DirectToIPPLogin));
                string action = OAuthHelper.OAuthSettings.Settings.IPP_HOST + Regex.Match(landing, "<form method=\"post\" action=\"([^\"]+)\"").Groups[1].Value;
                Func<string, string> signIn = password => Encoding.UTF8.GetString(browser.UploadValues(action,
                    new NameValueCollection { { "user", "jane@example.com" }, { "password", password } }));

                Assert.DoesNotContain("olbu.html", signIn("wrong"));
                string page = signIn("secret");
                // SignInBrowser_LoadCompletedProxy: the iframe's relative olbu.html address, made absolute against IPP_HOST
                Uri olbu = new Uri(OAuthHelper.OAuthSettings.Settings.IPP_HOST + Regex.Match(page, "iframe src=\"([^\"]*olbu.html)\"").Groups[1].Value);
                // DetermineAppNavigationState: 9 characters after "/db/" of a path ending in olbu.html
                string path = olbu.GetLeftPart(UriPartial.Path);
                Assert.EndsWith("olbu.html", path);
                Assert.Matches("^[a-zA-Z0-9]{9}/olbu.html$", path.Substring(path.IndexOf("/db/") + 4));
                Assert.Contains("Online backup", browser.DownloadString(olbu));
            }

            Assert.Null(ProgramState.Autogrant("not-issued", "IPPRequestToken"));
            ProgramState.SignIn();
        }

        // Nobody is subscribed until a plan is granted; the plan name decides the entitlement, and a withdrawn
        // plan is seen at the next forced check.
        [Fact]
        public void EntitlementFollowsTheBillingAnswer()
        {
            ProgramState.SignIn();
            Assert.Equal(OnlineBackupEntitlements.NotSubscribed, m_manager.GetUserEntitlement(OnlineBackupManager.EntitlementCheck.ForceRead));

            m_ipp.SetPlan(new IppServiceStandIn.Plan { PlanName = "Entire PC", AppId = "db1" });
            Assert.Equal(OnlineBackupEntitlements.EntirePC, m_manager.GetUserEntitlement(OnlineBackupManager.EntitlementCheck.ForceRead));

            m_ipp.SetPlan(null);
            Assert.Equal(OnlineBackupEntitlements.NotSubscribed, m_manager.GetUserEntitlement(OnlineBackupManager.EntitlementCheck.ForceRead));
        }

        // Without a plan the manager refuses to list or restore what the vault holds.
        [Fact]
        public void NoPlanNoRestore()
        {
            ProgramState.SignIn();
            string set = BackUpVersions();
            Assert.Null(m_manager.ViewBackupList(set, false));
        }

        // Versions are listed newest first, and the version the wizard picks from that list comes back through the
        // manager's batch restore, sent as StatusPage.RestoreNow sends it: index into the list, FILETIME UTC.
        [Fact]
        public void BackedUpVersionsAreListedAndRestored()
        {
            m_ipp.SetPlan(new IppServiceStandIn.Plan { PlanName = "Entire PC", AppId = "db1" });
            ProgramState.SignIn();
            string set = BackUpVersions();

            OnlineBackupManager.BackupFileInfo entry = Assert.Single(m_manager.ViewBackupList(set, false));
            Assert.Equal("company.qbw", entry.fileName);
            string path = entry.filePath + "\\" + entry.fileName;
            OnlineBackupManager.FileRevisionInfo[] revisions = m_manager.GetRevisionInfo(path, set, true);
            Assert.Equal(new uint[] { 3, 2, 1 }, revisions.Select(r => r.revNum).ToArray());

            string earlier = Path.Combine(m_dir, "earlier");
            m_manager.RestoreBatch(new[] { new RestoreJob(new[] { path }, new[] { revisions[1].backupTime.ToFileTimeUtc() },
                new[] { entry.fileID }, new long[] { 1 }, earlier, set) }, OverwriteStatus.Overwrite_NoPrompt, null);
            Assert.Equal("second", WaitForFile(Path.Combine(earlier, "company.qbw")));
        }

        // Job 7: on a downgrade the manager purges every set the vault holds.
        [Fact]
        public void DowngradePurgesTheVaultsSets()
        {
            BackUpVersions();
            m_manager.purgeDataOnDowngrade();
            string[] left = null;
            new AlvovioBackupSolution { SolutionWorkingDirectory = m_manager.SolutionWorkingDirectory }.GetListOfBackupSets(ref left);
            Assert.Empty(left);
        }

        // Job 9: the older product is installed but its subscription check refuses: the notice answers
        // not subscribed and is kept as given.
        [Fact]
        public void LegacyNoticeFindsNoSubscription()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey("SOFTWARE\\@Backup\\OnlineBackup\\CurrentVersion"))
                key.SetValue("ProgramDirectory", m_dir + Path.DirectorySeparatorChar);
            File.WriteAllText(Path.Combine(m_dir, "OnlineBackup.exe"), "");
            try
            {
                m_settings.UserNotifiedForLegacySubscription = false;
                Assert.Equal(LegacyOlbuUtils.LegacyNotifyResult.NoLongerSubscribed, LegacyOlbuUtils.Instance.DisplayLegacyUpgradeNotification());
                Assert.True(LegacyOlbuUtils.Instance.IsLegacyInstalled(LegacyOlbuUtils.ForceReRead.No));
                m_settings.UserNotifiedForLegacySubscription = false;
                ProgramState.OnWindowThread(() => m_settings.PopulateFromDisk());
                Assert.True(m_settings.UserNotifiedForLegacySubscription);
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree("SOFTWARE\\@Backup", false);
            }
        }

        private string BackUpVersions()
        {
            string file = Path.Combine(m_dir, "data", "company.qbw");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            OLBUSetList setList = new OLBUSetList(m_dir) { BackupSetName = "Set " + Guid.NewGuid().ToString("N"), BackupSetSelected = true };
            setList.AddFileToBackupList(file, string.Empty);
            OnlineBackupSolution engine = new AlvovioBackupSolution { SolutionWorkingDirectory = m_manager.SolutionWorkingDirectory };

            File.WriteAllText(file, "first");
            File.SetLastWriteTime(file, DateTime.Now.AddMinutes(-5));
            Assert.Equal(0u, engine.BackupFile(setList, true, null, null, true));
            File.WriteAllText(file, "second");
            File.SetLastWriteTime(file, DateTime.Now.AddMinutes(-2));
            Assert.Equal(0u, engine.BackupFile(setList, true, null, null, true));
            File.WriteAllText(file, "third");
            Assert.Equal(0u, engine.BackupFile(setList, true, null, null, true));
            return setList.BackupSetName;
        }

        private string WaitForFile(string path)
        {
            ProgramState.WaitFor(() => !m_manager.RestoreInProgress && File.Exists(path), 30);
            return File.ReadAllText(path);
        }
    }
}
