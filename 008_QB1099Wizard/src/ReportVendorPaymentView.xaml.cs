/*
 * Code-behind for a wizard screen where vendor payment accounts are mapped to 1099 boxes. Its
 * Back, Continue and Save-and-Close buttons only raise events for whoever hosts the view. The box
 * 7 check box calls the shared QB1099DataRepository singleton directly, and the help labels go to
 * HELPMANAGER and Tracking. A clickable label shows or hides the threshold grid, and the label's
 * own caption is the only record of which state the grid is in.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using QB1099Wizard.Model;
using static QB1099Wizard.Utils.Constants;
using QB1099Wizard.Utils;
using System.Windows.Input;

namespace QB1099Wizard
{
    public partial class ReportVendorPaymentView : UserControl
    {
        /// <summary>
        /// These events are raised with a null sender and null arguments, so a handler learns only
        /// which button was pressed and gets no data.
        /// </summary>
        public event NavigateBackFromVendorPaymentsDelegate BackScreenNavigation;
        public event NavigateNextFromVendorPaymentsDelegate NextScreenNavigation;
        public event NavigateSaveCloseVendorPaymentsDelegate SaveCloseNavigation;

        public ReportVendorPaymentView()
        {
            InitializeComponent();

            // The threshold grid starts hidden. The toggle below shows it whenever the label's
            // caption is anything other than the Hide text.
            this.dGridAccThreshold.Visibility = Visibility.Hidden;
        }

        private void lblHideThresholds_MouseUp(object sender, MouseButtonEventArgs e)
        {
            String Text=this.lblHideThresholds.Content.ToString();
            // The caption is upper-cased before the compare, so its case does not matter. Each
            // branch writes the opposite caption back, so the next click reverses the state.
            if (Text.ToUpper() == "HIDE THE FILLING THRESHOLDS")
            {
                Text = "Show the Filling Thresholds";

               this.imgEditThreshold.Visibility = Visibility.Hidden;
               this.pthImageSeperator.Visibility = Visibility.Hidden;

               this.dGridAccThreshold.Visibility = Visibility.Hidden;
            }
            else
            {
                // Only the show direction is recorded in tracking.
                Tracking.TrackEvent(TrackingCode.ShowTheFilingThresholds);
                Text = "Hide the Filling Thresholds";

                this.imgEditThreshold.Visibility = Visibility.Hidden;
                this.pthImageSeperator.Visibility = Visibility.Hidden;

                this.dGridAccThreshold.Visibility = Visibility.Visible;
            }
            // Writing the caption back is what stores the toggle state for the next click.
            this.lblHideThresholds.Content = Text.ToString();
        }

        private void btnContinue_Click(object sender, RoutedEventArgs e)
        {
            NextScreenNavigation(null, null);
        }

        private void btnSaveAndClose_Click(object sender, RoutedEventArgs e)
        {
            Tracking.TrackEvent(TrackingCode.SaveAndCloseInAccountMapingScreen);
            SaveCloseNavigation(null, null);
        }

        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            BackScreenNavigation(null, null);
        }

        private void checkAllToBox7_Checked(object sender, RoutedEventArgs e)
        {
            Tracking.TrackEvent(TrackingCode.ApplyAllPaymentsToBox7);
            // Checking the box maps every account to box 7 in the shared repository, so other
            // screens that read the repository see the change at once.
            QB1099DataRepository.Instance.MapAllAccountsToBox7();
        }

        private void checkAllToBox7_Unchecked(object sender, RoutedEventArgs e)
        {
            // Unchecking does not reverse the box 7 call step by step; it asks the repository to
            // reset the whole account mapping.
            QB1099DataRepository.Instance.ResetAccountMapping();
        }

        private void btnThresholdSave_Click(object sender, RoutedEventArgs e)
        {
            // The threshold save button raises the same Save-and-Close event as the main button,
            // but without a tracking call.
            SaveCloseNavigation(null, null);
        }

        private void lblTellUsMore_MouseUp(object sender, MouseButtonEventArgs e)
        {
            HELPMANAGER.LaunchQBHelp("HAP_PAY_1099PREF_TABLE");
        }

        /// <summary>
        /// This label and label4 open the same thresholds help topic.
        /// </summary>
        private void label3_MouseUp(object sender, MouseButtonEventArgs e)
        {
            HELPMANAGER.LaunchQBHelp("HAP_PAYROLL_1099_THRESHHOLDS");
        }

        private void label4_MouseUp(object sender, MouseButtonEventArgs e)
        {
            HELPMANAGER.LaunchQBHelp("HAP_PAYROLL_1099_THRESHHOLDS");
        }
        private void lblHelp_MouseUp(object sender, MouseButtonEventArgs e)
        {
            Tracking.TrackEvent(TrackingCode.NeedMoreInfoInAccountMapingScreen);
            HELPMANAGER.LaunchQBHelp("HAP_PAY_1099PREF_TABLE");
        }

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // IsVisibleChanged fires both when the view appears and when it is hidden, so the
            // mapping grid takes focus in both cases.
            dgAccoutnMapping.Focus();
        }
    }
}
