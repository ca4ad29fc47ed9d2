using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using QB1099Wizard.Utils;
using static QB1099Wizard.Utils.Constants;

namespace QB1099Wizard
{
    /// <summary>
    /// Screen 1: the wizard's start; Get Started moves to the vendor screen.
    /// </summary>
    public partial class PrepareAndFileView : UserControl
    {
        public event NavigateNextFromPrepareAndFileDelegate NextScreenNavigation;

        public PrepareAndFileView()
        {
            InitializeComponent();
        }

        private void btnGetStarted_Click(object sender, RoutedEventArgs e)
        {
            Tracking.TrackEvent(TrackingCode.GetStartedInPrepareAndFile1099Screen);
            NextScreenNavigation(null, null);
        }

        private void lblLearnMore_MouseUp(object sender, MouseButtonEventArgs e)
        {
            Tracking.TrackEvent(TrackingCode.LearnMoreAbout1099Options);
            HELPMANAGER.LaunchQBHelp("HAP_1099_OV");
        }
    }
}
