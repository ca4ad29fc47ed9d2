/*
 * Builds a dialog from a heading, a detail text and one of five button sets, stores in Result the
 * result mapped to the button that closed it, and can close itself after a delay. Each button's
 * click stores its result and closes the form. A timer that starts only once the form is shown
 * does the same with a preset result. On close the timer is disposed and, if a tracking name was
 * set, the answer is reported.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using OnlineBackup;
using OnlineBackup.Utilities;

namespace olbu.WizardControls
{
    /// <summary>
    /// The program's message box: a title, a short heading, a detail text and the buttons asked for.
    /// Yes, OK and Close give Results.OK; No, Cancel and Skip give Cancel; Back Up Now gives OtherAction.
    /// With SetTimeout the dialog closes by itself after the given time with the given result.
    /// </summary>
    public class IDPAlert : Form
    {
        public enum ButtonOptions { OK, OKCancel, YesNo, Close, OKSkipBackupNow }
        public enum Results { OK, Cancel, OtherAction }

        /// <summary>
        /// Buttons flow right to left, so the first one added sits rightmost: OKCancel shows OK to
        /// the left of Cancel.
        /// </summary>
        private readonly FlowLayoutPanel m_buttons = new FlowLayoutPanel();
        private Timer m_timer;
        private Results m_timeoutResult;
        private string m_tracking;

        public Results Result { get; private set; }

        public IDPAlert(string title, string heading, string detail)
            : this(ButtonOptions.OK, title, heading, detail)
        {
        }

        public IDPAlert(ButtonOptions buttons, string title, string heading, string detail)
        {
            Text = title;
            // Starts as Cancel, so closing through the title bar or Alt+F4 reads as Cancel.
            Result = Results.Cancel;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = true;
            TopMost = true;
            ClientSize = new Size(440, 200);

            Label headingLabel = new Label { Text = heading, Dock = DockStyle.Top, Height = 48, Padding = new Padding(12, 12, 12, 0) };
            headingLabel.Font = new Font(headingLabel.Font, FontStyle.Bold);
            Label detailLabel = new Label { Text = detail, Dock = DockStyle.Fill, Padding = new Padding(12, 4, 12, 4) };
            m_buttons.Dock = DockStyle.Bottom;
            m_buttons.Height = 44;
            m_buttons.FlowDirection = FlowDirection.RightToLeft;
            m_buttons.Padding = new Padding(8);

            // Each AddButton call makes its button the AcceptButton, so the last one added answers
            // Enter: OK, Yes or Close.
            switch (buttons)
            {
                case ButtonOptions.OK:
                    AddButton("OK", Results.OK);
                    break;
                case ButtonOptions.OKCancel:
                    AddButton("Cancel", Results.Cancel);
                    AddButton("OK", Results.OK);
                    break;
                case ButtonOptions.YesNo:
                    AddButton("No", Results.Cancel);
                    AddButton("Yes", Results.OK);
                    break;
                case ButtonOptions.Close:
                    AddButton("Close", Results.OK);
                    break;
                case ButtonOptions.OKSkipBackupNow:
                    AddButton("Back Up Now", Results.OtherAction);
                    AddButton("Skip", Results.Cancel);
                    AddButton("OK", Results.OK);
                    break;
            }
            // Docking runs from the last control added to the first: the heading takes the top,
            // the buttons take the bottom, and the detail label, added first, fills what is left.
            Controls.Add(detailLabel);
            Controls.Add(m_buttons);
            Controls.Add(headingLabel);
            // Gives initial focus to the Enter-default button; this is null if no button was
            // added.
            ActiveControl = (Control)AcceptButton;
        }

        private void AddButton(string text, Results result)
        {
            Button button = new Button { Text = text, AutoSize = true };
            button.Click += (s, e) => CloseWith(result);
            m_buttons.Controls.Add(button);
            AcceptButton = button;
        }

        private void CloseWith(Results result)
        {
            Result = result;
            Close();
        }

        /// <summary>The dialog closes itself with this result once the time has passed.</summary>
        public void SetTimeout(Results result, TimeSpan timeout)
        {
            m_timeoutResult = result;
            // The interval is clamped to between 1 and int.MaxValue milliseconds: TimeSpan.Zero
            // gives 1 ms, and 2.5 s gives 2500.
            m_timer = new Timer { Interval = (int)Math.Max(1, Math.Min(int.MaxValue, timeout.TotalMilliseconds)) };
            // Stops the timer first so the tick acts only once; the countdown itself begins in
            // OnShown.
            m_timer.Tick += (s, e) => { m_timer.Stop(); Logger.WriteToLog("Alert timed out: {0}", Text, Logger.OLBULogLevel.INFO); CloseWith(m_timeoutResult); };
        }

        /// <summary>Name under which the user's answer is tracked.</summary>
        public void SetTracking(string tracking)
        {
            m_tracking = tracking;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (m_timer != null)
                m_timer.Start();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            if (m_timer != null)
                m_timer.Dispose();
            // Reported only when a tracking name was set, with the result name and the dialog
            // title.
            if (!string.IsNullOrEmpty(m_tracking))
                OmnitureTracking.trackEvent("Alert_" + m_tracking, Result.ToString(), Text);
            base.OnFormClosed(e);
        }
    }
}
