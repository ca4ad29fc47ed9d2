/*
 * Runs as the WinForms host: a small status window plus an optional tray icon. The host opens the
 * WPF wizard on a page chosen from the start state, relays backup and scan progress to it, and
 * shuts the program down. Start-up and the Open actions map a start state to a page name through
 * StartPage, parse that name into the wizard's enum, then create the wizard or move it to the
 * page. Progress always updates this window's label, and it is forwarded to the wizard until a
 * failure sets the shared unavailable flag. Cross-thread calls go through RunOnWindow or through
 * the wizard's dispatcher.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using OnlineBackup.Utilities;

namespace OnlineBackup
{
    /// <summary>
    /// The long-lived host of the program: a small window with the tray icon that opens the setup/status
    /// wizard (the WPF olbu.OlbuMainWindow) on the page the start arguments ask for, takes the backup
    /// progress for it, and ends the program.
    /// Every method that names a WPF type is kept apart (OpenWizard, showOLBUPage, makeOLBUWindowActive,
    /// ForwardProgress, LogOut), so that the host itself runs where WPF cannot load; there the failure is logged
    /// and this window stays up.
    /// </summary>
    public class OLBUMainWindow : Form
    {
        /// <summary>
        /// The last host constructed; GetInstance and ExitApp rely on it, and it is null until one
        /// is built.
        /// </summary>
        private static OLBUMainWindow s_instance;
        private static bool s_aboutBoxOpen;
        /// <summary>
        /// Set once opening the wizard or forwarding progress fails; after that, Progress only
        /// updates this window's label, while TryOpenWizard still tries again on later calls.
        /// </summary>
        private static bool s_wizardUnavailable;

        private readonly bool m_startWithoutIcon;
        private readonly NotifyIcon m_notifyIcon;
        private readonly Label m_statusLabel = new Label();
        private readonly Label m_pageLabel = new Label();
        private readonly Label m_progressLabel = new Label();

        public OLBUMainWindow(bool startWithoutIcon)
        {
            s_instance = this;
            m_startWithoutIcon = startWithoutIcon;

            Text = "NorvaTo";
            ClientSize = new Size(420, 170);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Icon = SystemIcons.Application;

            // Top-docked controls stack with the last one added at the top, so this order shows
            // status, then page, then progress from the top down.
            foreach (Label label in new[] { m_progressLabel, m_pageLabel, m_statusLabel })
            {
                label.Dock = DockStyle.Top;
                label.Height = 40;
                label.Padding = new Padding(12, 8, 12, 0);
                Controls.Add(label);
            }
            // Exit is added first, so in the right-to-left flow it sits rightmost, with Open to
            // its left.
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
            Button exitButton = new Button { Text = "Exit", AutoSize = true };
            exitButton.Click += (s, e) => ExitApp();
            Button openButton = new Button { Text = "Open NorvaTo", AutoSize = true };
            openButton.Click += OpenStatus;
            buttons.Controls.Add(exitButton);
            buttons.Controls.Add(openButton);
            Controls.Add(buttons);
            ShowStatus();

            // Without the icon there is no menu, no balloon and no hide-on-close; the survey call
            // returns at once and balloon tips are only logged.
            if (!startWithoutIcon)
            {
                ContextMenu menu = new ContextMenu();
                menu.MenuItems.Add("Open NorvaTo", OpenStatus);
                menu.MenuItems.Add("About NorvaTo", (s, e) => ShowAbout());
                menu.MenuItems.Add("Log out", (s, e) => TryLogOut());
                menu.MenuItems.Add("Exit", (s, e) => ExitApp());
                m_notifyIcon = new NotifyIcon { Icon = SystemIcons.Application, Text = "NorvaTo", ContextMenu = menu, Visible = true };
                m_notifyIcon.DoubleClick += OpenStatus;
            }
            // StatusChanged may fire off the UI thread, so the label refresh is marshalled through
            // RunOnWindow.
            OLBUStatus.StatusChanged += (s, e) => RunOnWindow(ShowStatus);
            Logger.WriteToLog("IPP services at: {0}", OAuthHelper.OAuthSettings.Settings.IPP_HOST, Logger.OLBULogLevel.INFO);
        }

        public static OLBUMainWindow GetInstance()
        {
            return s_instance;
        }

        /// <summary>The wizard page (a WizardStart name) that a start state opens.</summary>
        public static string StartPage(Program.StartState startState)
        {
            // Each name must match a member of the wizard's WizardStart enum exactly, because
            // OpenWizard parses it; any state not listed here falls through to Setup.
            switch (startState)
            {
                case Program.StartState.kStartAuthedSetup: return "PostAuthSetup";
                case Program.StartState.kStartBackup: return "AutoBackup";
                case Program.StartState.kStartBackupHist:
                case Program.StartState.kStartRestore:
                case Program.StartState.kStartStatus:
                case Program.StartState.kStartMiniStatus: return "Status";
                case Program.StartState.kStartQBAuthSetup: return "HydratedActivation";
                case Program.StartState.kStartConfirmRealm: return "ConfirmRealm";
                case Program.StartState.kStartMiniAppCard: return "MiniAppCard";
                case Program.StartState.kStartIPPLogin: return "IPPLogin";
                case Program.StartState.kStartAuthedPurchase: return "HydratedPurchase";
                case Program.StartState.kStartQBWFileOpened:
                case Program.StartState.kStartLoadOnly: return "LoadOnly";
                default: return "Setup";
            }
        }

        /// <summary>
        /// This applies to every show, including the Show() in TryOpenWizard's failure path, so a
        /// window started without an icon stays hidden.
        /// </summary>
        protected override void SetVisibleCore(bool value)
        {
            // started only to keep the schedule: no window and no icon
            base.SetVisibleCore(value && !m_startWithoutIcon);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Opens the page for the state the program was started with, once the window has
            // loaded.
            TryOpenWizard(StartPage(Program.Args.m_startState));
        }

        /// <summary>Closing the window leaves the program running in the tray; Exit ends it.</summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only a close by the user becomes a hide, and only when a tray icon exists to bring
            // the window back; Application.Exit and closes without an icon go ahead.
            if (e.CloseReason == CloseReason.UserClosing && m_notifyIcon != null)
            {
                e.Cancel = true;
                Hide();
            }
            base.OnFormClosing(e);
        }

        private void OpenStatus(object sender, EventArgs e)
        {
            TryOpenWizard(StartPage(Program.StartState.kStartStatus));
        }

        private void TryOpenWizard(string page)
        {
            Logger.WriteToLog("Opening wizard page: {0}", page, Logger.OLBULogLevel.INFO);
            m_pageLabel.Text = "Page: " + page;
            try
            {
                // A WPF load failure surfaces when OpenWizard is compiled at its first call, so it
                // is thrown here and caught. A page name that Enum.Parse rejects lands in the same
                // catch.
                OpenWizard(page);
            }
            catch (Exception ex)
            {
                s_wizardUnavailable = true;
                Logger.WriteToLog("The wizard window could not be opened", ex);
                m_pageLabel.Text = "Page: " + page + " (the wizard window cannot be shown on this system)";
                // Shows this window so that the user sees the explanation in place of the wizard.
                Show();
            }
        }

        private void OpenWizard(string page)
        {
            showOLBUPage((olbu.OlbuMainWindow.WizardStart)Enum.Parse(typeof(olbu.OlbuMainWindow.WizardStart), page));
        }

        /// <summary>Shows the wizard on the given page, creating it the first time; LoadOnly loads it unseen.</summary>
        public void showOLBUPage(olbu.OlbuMainWindow.WizardStart start)
        {
            olbu.OlbuMainWindow wizard = olbu.OlbuMainWindow.GetInstance();
            if (wizard == null)
            {
                wizard = new olbu.OlbuMainWindow(start);
                // Lets the WPF window receive keyboard input while it runs under the WinForms
                // message loop; this is done once, when the wizard is created.
                System.Windows.Forms.Integration.ElementHost.EnableModelessKeyboardInterop(wizard);
            }
            else
            {
                wizard.GotoPage(start);
            }
            // LoadOnly creates the wizard or moves it to the page without showing it; a start for
            // an opened company file maps to this page.
            if (start != olbu.OlbuMainWindow.WizardStart.LoadOnly)
            {
                wizard.Show();
                wizard.Activate();
            }
        }

        private static void TryLogOut()
        {
            try
            {
                LogOut();
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("Logging out failed", ex);
            }
        }

        private static void LogOut()
        {
            olbu.OlbuMainWindow.LogOut();
        }

        public void makeOLBUWindowActive()
        {
            olbu.OlbuMainWindow wizard = olbu.OlbuMainWindow.GetInstance();
            if (wizard != null)
            {
                wizard.Show();
                // Brings a minimized wizard back to normal size before activating it.
                if (wizard.WindowState == System.Windows.WindowState.Minimized)
                    wizard.WindowState = System.Windows.WindowState.Normal;
                wizard.Activate();
            }
        }

        public void ProgressCallback(UInt64 bytesToTransfer, UInt64 bytesCompleted, String setName)
        {
            // A transfer has no folder or file, so those stay empty, and the bytes to transfer and
            // the bytes completed become the total and done values.
            Progress("Backing up", string.Empty, string.Empty, bytesToTransfer, bytesCompleted, setName);
        }

        public void ProgressScanCallback(string folder, string file, UInt64 byteCount, UInt64 deltaByteCount, String setName)
        {
            Progress("Scanning", folder, file, byteCount, deltaByteCount, setName);
        }

        private void Progress(string phase, string folder, string file, UInt64 total, UInt64 done, string setName)
        {
            // The percentage is rounded up: 1 of 3 bytes gives 33.3, shown as 34%. A zero total
            // shows no percentage and avoids dividing by zero.
            RunOnWindow(() => m_progressLabel.Text = phase + ": " + setName + (total > 0 ? string.Format(" ({0:0}%)", Math.Ceiling(done * 100.0 / total)) : string.Empty));
            // After one failure, forwarding is skipped for the rest of the run.
            if (s_wizardUnavailable)
                return;
            try
            {
                ForwardProgress(phase, folder, file, total, done, setName);
            }
            catch (Exception ex)
            {
                s_wizardUnavailable = true;
                Logger.WriteToLog("Progress could not be shown in the wizard", ex);
            }
        }

        private static void ForwardProgress(string phase, string folder, string file, UInt64 total, UInt64 done, string setName)
        {
            olbu.OlbuMainWindow wizard = olbu.OlbuMainWindow.GetInstance();
            if (wizard != null)
                wizard.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (wizard.StatusControl != null)
                        wizard.StatusControl.ProgressCallback(phase, folder, file, total, done, setName);
                }));
        }

        public void ShowBalloonTip(string text, int timeout)
        {
            RunOnWindow(() =>
            {
                Logger.WriteToLog("Balloon: {0}", text, Logger.OLBULogLevel.INFO);
                // With no tray icon, the text is only logged.
                if (m_notifyIcon != null)
                    m_notifyIcon.ShowBalloonTip(timeout, "NorvaTo", text, ToolTipIcon.Info);
            });
        }

        /// <summary>Invites an eligible user to the survey; clicking the balloon opens it.</summary>
        public void ShowBalloonSurveyNotification()
        {
            if (m_notifyIcon == null || !NPSurveyUtils.isEligible())
                return;
            RunOnWindow(() =>
            {
                // Removing before adding keeps exactly one subscription, however often the survey
                // is offered.
                m_notifyIcon.BalloonTipClicked -= SurveyBalloonClicked;
                m_notifyIcon.BalloonTipClicked += SurveyBalloonClicked;
                m_notifyIcon.ShowBalloonTip(60000, "NorvaTo", "Tell us what you think of NorvaTo: click here to take a short survey.", ToolTipIcon.Info);
            });
        }

        private void SurveyBalloonClicked(object sender, EventArgs e)
        {
            // Unsubscribes so that clicks on later balloons, such as ordinary status tips, do not
            // open the survey.
            m_notifyIcon.BalloonTipClicked -= SurveyBalloonClicked;
            NPSurveyUtils.ShowSurveyAsync(NPSurveyUtils.AccessPoint.Notification);
        }

        public static bool IsAboutBoxOpen()
        {
            return s_aboutBoxOpen;
        }

        private void ShowAbout()
        {
            // IsAboutBoxOpen reads this flag while the blocking message box is up; finally resets
            // it even if showing the box throws.
            s_aboutBoxOpen = true;
            try
            {
                MessageBox.Show("NorvaTo 1.51.21.4003\r\nOnline backup of your company files.", "About NorvaTo");
            }
            finally
            {
                s_aboutBoxOpen = false;
            }
        }

        /// <summary>Ends the program from any thread.</summary>
        public static void ExitApp()
        {
            OLBUMainWindow host = s_instance;
            // Marshals to the window thread when a live host exists; otherwise the program exits
            // directly on the caller's thread.
            if (host != null && !host.IsDisposed)
            {
                host.RunOnWindow(() =>
                {
                    // Hides the tray icon before exiting so it does not linger in the notification
                    // area.
                    if (host.m_notifyIcon != null)
                        host.m_notifyIcon.Visible = false;
                    Application.Exit();
                });
            }
            else
            {
                Application.Exit();
            }
        }

        private void ShowStatus()
        {
            OLBUPersistedSettings settings = OLBUPersistedSettings.GetInstance();
            // DateTime.MinValue means no backup has run; an incomplete setup takes precedence over
            // both time texts.
            m_statusLabel.Text = "Status: " + settings.LastBackupStatus +
                (!settings.SetupComplete ? ", setup not complete" :
                 settings.LastBackupTime == DateTime.MinValue ? ", no backup yet" : ", last backup: " + settings.LastBackupTime);
        }

        private void RunOnWindow(Action action)
        {
            if (IsDisposed)
                return;
            // BeginInvoke needs a window handle, so before the handle exists the action runs
            // directly on the calling thread. After that, the action is queued and not waited for.
            if (IsHandleCreated && InvokeRequired)
                BeginInvoke(action);
            else
                action();
        }
    }
}
