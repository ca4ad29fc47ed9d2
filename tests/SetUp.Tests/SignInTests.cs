using System;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using DataSyncUtils;
using OAuthHelper;
using SetUp.IPPAPIs;
using SetUp.QIM;
using SetUp.Windows;
using Xunit;

namespace SetUp.Tests
{
    public class SignInTests : IDisposable
    {
        private readonly IPPServiceStandIn service = new IPPServiceStandIn();
        private readonly IPPOperationMgr ops = IPPOperationMgr.IPPinstance;

        public SignInTests()
        {
            service.AddAccount("jane@example.com", "secret");
            IPPAPIsConsumer.ServiceUrl = service.Url;
            // A fresh file name means no identity or sync state is stored for it yet.
            QBInformation.CompanyFile = "/companies/" + Guid.NewGuid().ToString("N") + ".qbw";
        }

        public void Dispose()
        {
            ops.CancelLogin();
            QBIdentityManager.Instance.RemoveUserIdentityInformation();
            service.Dispose();
        }

        /// <summary>Opens another company file and back, so the identity is read again from what was stored.</summary>
        private static QBIdentityManager Reopened()
        {
            string file = QBInformation.CompanyFile;
            QBInformation.CompanyFile = file + ".other";
            QBIdentityManager.Instance.GetCurrentIAMUser();
            QBInformation.CompanyFile = file;
            return QBIdentityManager.Instance;
        }

        [Fact]
        public void SignInKeepsTokensForTheFileStartsSyncAndSignOutClearsThem()
        {
            Assert.True(ops.LoginAndGetOAuthTokens("jane@example.com", "secret"));
            OAuthCredentials tokens = ops.GetoAuthCredentials();
            Assert.False(tokens.IsEmpty());
            Assert.Equal("jane@example.com", Reopened().GetCurrentIAMUser());
            Assert.Equal(tokens.AccessKey, QBIdentityManager.Instance.GetOauthTokens().AccessKey);
            Assert.NotEmpty(QBIdentityManager.Instance.GetOpaqueToken());

            Assert.True(ops.CreateIPPCompany("Example", false));
            // The created company is expected to use the realm the set-up reports for this file.
            Assert.Equal(QBInformation.GetRealmToBeUsedForSetup(), ops.IppRealmId);
            // Set-up without the start-sync option leaves the file out of sync; only after the
            // option is set does it record the file as synced, under the signed-in user.
            ops.StartSetupForCompanyFileAtNow();
            Assert.False(IPPOperationMgr.IsAlreadyInSync(QBInformation.CompanyFile));
            ops.IsStartSyncChecked = true;
            ops.StartSetupForCompanyFileAtNow();
            Assert.True(IPPOperationMgr.IsAlreadyInSync(QBInformation.CompanyFile));
            Assert.Equal("jane@example.com", IPPOperationMgr.GetSynUserName(QBInformation.CompanyFile));

            ops.CancelLogin();
            QBIdentityManager.Instance.RemoveUserIdentityInformation();
            Assert.Null(ops.GetoAuthCredentials());
            // After sign-out the stored user reads back as an empty string, not null.
            Assert.Equal("", Reopened().GetCurrentIAMUser());
            Assert.Null(QBIdentityManager.Instance.GetOauthTokens());
        }

        [Fact]
        public void RetriedSetUpReusesTheFilesRealm()
        {
            ops.LoginAndGetOAuthTokens("jane@example.com", "secret");
            ops.CreateIPPCompany("Example", false);
            string realm = ops.IppRealmId;
            // A second create for the same file returns the realm from the first.
            ops.CreateIPPCompany("Example", false);
            Assert.Equal(realm, ops.GetCompResponse().RealmId);
        }

        [Fact]
        public void LoginDialogShowsARefusalAndClosesWithOkAfterSignIn()
        {
            string refusal = null;
            int ticks = 0;
            // Login() shows a modal dialog and blocks this thread, so a Windows Forms timer, which
            // ticks inside the dialog's message loop, fills in and submits the form.
            Timer timer = new Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                Form dialog = Application.OpenForms.OfType<LoginUI>().FirstOrDefault();
                if (dialog == null)
                    return;
                // A dialog still open after ~10 s is closed, so Login() returns false and the test fails instead of hanging.
                if (++ticks > 50)
                {
                    dialog.Close();
                    return;
                }
                Control Find(string name) => dialog.Controls.Find(name, true)[0];
                Find("userIdTextBox").Text = "jane@example.com";
                // The first pass uses a wrong password; once a refusal has been seen, the right
                // one is used.
                Find("passwordTextBox").Text = refusal == null ? "wrong" : "secret";
                ((Button)Find("signInButton")).PerformClick();
                // Only the first message text is kept, which is the refusal shown after the wrong
                // password.
                refusal = refusal ?? Find("messageLabel").Text;
            };
            timer.Start();
            bool signedIn = QBIdentityManager.Instance.Login();
            timer.Dispose();

            Assert.Equal("Wrong user ID or password.", refusal);
            Assert.True(signedIn);
            Assert.Equal("jane@example.com", QBIdentityManager.Instance.GetCurrentIAMUser());
        }

        [Fact]
        public void WrongPasswordThrowsAndKeepsNoIdentity()
        {
            // A refused password surfaces as a WebException, and no identity is stored for the
            // file.
            Assert.Throws<WebException>(() => ops.LoginAndGetOAuthTokens("jane@example.com", "wrong"));
            Assert.Equal("", Reopened().GetCurrentIAMUser());
        }

        [Fact]
        public void ServiceDownFailsTheIPPCheckAndTheSignIn()
        {
            service.Dispose();
            Assert.False(IPPVisibilityMgrFactory.Instance(false).DoIPPCheck());
            Assert.Equal("IPP service is down. Please try later.", IPPVisibilityManagerErrCodes.GetLastError());
            Assert.Throws<WebException>(() => ops.LoginAndGetOAuthTokens("jane@example.com", "secret"));
        }
    }
}
