/*
 * Lays out the controls in code, prefilling the user id from QBIdentityManager; Sign In hands both
 * fields to IPPOperationMgr.IPPinstance.LoginAndGetOAuthTokens, and only a call that returns
 * without throwing sets DialogResult to OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using SetUp.IPPAPIs;
using ManagedCommon.Utils.Tracing;

namespace SetUp.QIM
{
    /// <summary>
    /// Sign-in dialog: signs the user in to IPP and closes with OK once the tokens are kept; a refused
    /// sign-in leaves it open with the service's message.
    /// </summary>
    public class LoginUI : Form
    {
        private TextBox userIdTextBox;
        private TextBox passwordTextBox;
        private Label messageLabel;
        private Button signInButton;
        private Button cancelButton;

        public LoginUI()
        {
            Text = "Sign in";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(320, 150);

            Controls.Add(new Label { Text = "User ID", Location = new Point(12, 15), AutoSize = true });
            userIdTextBox = new TextBox { Name = "userIdTextBox", Location = new Point(90, 12), Width = 218, Text = QBIdentityManager.Instance.GetCurrentIAMUser() };
            Controls.Add(new Label { Text = "Password", Location = new Point(12, 45), AutoSize = true });
            passwordTextBox = new TextBox { Name = "passwordTextBox", Location = new Point(90, 42), Width = 218, UseSystemPasswordChar = true };
            messageLabel = new Label { Name = "messageLabel", Location = new Point(12, 72), Size = new Size(296, 34), ForeColor = Color.DarkRed };
            signInButton = new Button { Name = "signInButton", Text = "Sign In", Location = new Point(152, 114) };
            // This button's DialogResult, together with CancelButton below, closes the form as
            // Cancel on a click or on Escape without any handler.
            cancelButton = new Button { Name = "cancelButton", Text = "Cancel", Location = new Point(233, 114), DialogResult = DialogResult.Cancel };
            signInButton.Click += new EventHandler(signInButton_Click);
            Controls.AddRange(new Control[] { userIdTextBox, passwordTextBox, messageLabel, signInButton, cancelButton });
            // Enter in either text box presses Sign In.
            AcceptButton = signInButton;
            CancelButton = cancelButton;
        }

        private void signInButton_Click(object sender, EventArgs e)
        {
            try
            {
                // Runs on the UI thread, so the form does not respond until the call returns.
                IPPOperationMgr.IPPinstance.LoginAndGetOAuthTokens(userIdTextBox.Text, passwordTextBox.Text);
                // Setting DialogResult on a form shown with ShowDialog hides it and returns OK to
                // the caller.
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                // Every exception is caught here, not only a refused sign-in; the password box is
                // not cleared, so the user can correct it and retry.
                TraceMessage.Error("Sign-in failed: " + ex.Message);
                messageLabel.Text = ex.Message;
            }
        }
    }
}
