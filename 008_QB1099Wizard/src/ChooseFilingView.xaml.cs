/*
 * Screen where the user picks how to file the 1099s. The e-file, print and order-forms actions
 * each log a tracking event and then ask the host program, through ProxyToQB, to open that filing
 * method. Back and Save and Close do no work here and only raise events for the containing wizard
 * to handle. The help link logs an event and opens a host help topic.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using QB1099Wizard.Utils;
using static QB1099Wizard.Utils.Constants;

namespace QB1099Wizard
{
    /// <summary>
    /// Screen 5: hands printing, e-filing or ordering forms to the host program.
    /// </summary>
    public partial class ChooseFilingView : UserControl
    {
        public event NavigateBackFromChooseFilingDelegate BackScreenNavigation;
        public event NavigateSaveCloseChooseFilingDelegate SaveCloseNavigation;

        public ChooseFilingView()
        {
            InitializeComponent();
        }

        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            // Handlers get a null sender and null arguments, so the event itself is the whole
            // message.
            BackScreenNavigation(null, null);
        }

        private void btnSaveAndClose_Click(object sender, RoutedEventArgs e)
        {
            // The event is logged before the wizard is told to save and close.
            Tracking.TrackEvent(TrackingCode.SaveAndCloseInChooseFilingMethodScreen);
            SaveCloseNavigation(null, null);
        }

        private void btnEfile_Click(object sender, RoutedEventArgs e)
        {
            Tracking.TrackEvent(TrackingCode.Efile1099s);
            new ProxyToQB().LaunchFilingMethod("EFile");
        }

        private void btnPrint_Click(object sender, RoutedEventArgs e)
        {
            Tracking.TrackEvent(TrackingCode.Print1099s);
            new ProxyToQB().LaunchFilingMethod("Print");
        }

        private void lblOrderForms_MouseUp(object sender, MouseButtonEventArgs e)
        {
            Tracking.TrackEvent(TrackingCode.OrderFormsLinkClicked);
            new ProxyToQB().LaunchFilingMethod("OrderForms");
        }

        private void lblHelp_MouseUp(object sender, MouseButtonEventArgs e)
        {
            Tracking.TrackEvent(TrackingCode.NeedMoreInfoInChooseFilingMethodScreen);
            HELPMANAGER.LaunchQBHelp("HAP_PAY_1099_EFILE");
        }
    }
}
