/*
 * Code-behind for the 1099 summary report screen. Each time its visibility changes, it asks the
 * shared QB1099DataRepository to rebuild the report rows. It then shows only the grid columns
 * named in the repository's QBReportColumns list and bolds the last row as a footer.
 * Double-clicking a data row passes the selected index to the repository's quick zoom, while the
 * header icons and the help label record tracking codes and open help topics. The Back, Continue
 * and Save-and-Close buttons only raise events, and the host handles navigation.
 */
using System.Windows;
using System.Windows.Controls;
using QB1099Wizard.Model;
using System.Windows.Media;
using System.Windows.Input;
using Microsoft.Windows.Controls;
using QB1099Wizard.Utils;

namespace QB1099Wizard
{
    public partial class Review1099SummaryView : UserControl
    {
        public event NavigateBackFromReview1099Delegate BackScreenNavigation;
        public event NavigateSaveCloseReview1099Delegate SaveCloseNavigation;
        public event NavigateNextFromReview1099Delegate NextScreenNavigation;

        public Review1099SummaryView()
        {
            InitializeComponent();
        }

        private void btnContinue_Click(object sender, RoutedEventArgs e)
        {
            NextScreenNavigation(null, null);
        }

        private void btnSaveAndClose_Click(object sender, RoutedEventArgs e)
        {
            SaveCloseNavigation(null, null);
        }

        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            BackScreenNavigation(null, null);
        }


        private void dGridReportSummary_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void ChangeColumnHeader()
        {
        }

       


        private void dGridReportSummary_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Starting from the element that was actually clicked, the loop climbs parents until
            // it finds a DataGridRow or reaches the root. Double-clicks on headers, scroll bars or
            // empty space therefore end with null and do nothing.
            DependencyObject dep = (DependencyObject)e.OriginalSource;
            // iteratively traverse the visual tree
            while ((dep != null) && !(dep is Microsoft.Windows.Controls.DataGridRow))
            {
                dep = VisualTreeHelper.GetParent(dep);
            }
            if (dep is Microsoft.Windows.Controls.DataGridRow)
            {
                // The index comes from the grid's selection, not from the row found above. It is
                // -1 when nothing is selected, and the check below skips that case.
                int Selectedindex = dGridReportSummary.SelectedIndex;
                if (Selectedindex >= 0)
                {
                    QB1099DataRepository.Instance.LaunchQuickZoom(Selectedindex);
                    Tracking.TrackEvent(Utils.Constants.TrackingCode.UsedQuickZoomInReport);
                }
                
            }


        }

        /// <summary>
        /// Function to set the filled details in report screen
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UserControl_IsVisibleChanged(object sender, 
            DependencyPropertyChangedEventArgs e)
        {
            try
            {
                bool blnColumnSelected = false;

                // The report collection is rebuilt before the column and footer work. This happens
                // on every visibility change, including when the view is being hidden.
                QB1099DataRepository.Instance.RefreshReportCollection();

                // Only grid columns 2 through 13 are toggled; lower columns and any beyond 13 keep
                // the visibility set in XAML. For example, if QBReportColumns holds entries with
                // _ActualColumn 3 and 7, columns 3 and 7 are shown and the other ten in the range
                // are hidden.
                for (int i = 2; i <= 13; i++)
                {
                    // The flag is reset for each column so that a match does not carry over to the
                    // next index.
                    blnColumnSelected = false;

                    //Find the selected report columns
                    foreach (QBReportColumn col in QB1099DataRepository.Instance.QBReportColumns)
                    {
                        if (col._ActualColumn == i)
                        {
                                blnColumnSelected = true;
                        }
                    }

                    //Hide the unselected column else show it
                    if (blnColumnSelected)
                    {
                        dGridReportSummary.Columns[i].Visibility = Visibility.Visible;
                    }
                    else
                    {
                        dGridReportSummary.Columns[i].Visibility = Visibility.Hidden;
                    }
                }

                //Set the footer row fonts
                int iCountNew = dGridReportSummary.Items.Count;
                // The last item is treated as the totals row. ContainerFromItem gives null when no
                // row has been generated for that item, hence the check. With an empty grid the
                // index is -1, and the failure lands in the catch below.
                System.Windows.Controls.Control ctrlFrom1 = dGridReportSummary.ItemContainerGenerator.ContainerFromItem(dGridReportSummary.Items[iCountNew - 1]) as Microsoft.Windows.Controls.DataGridRow;
                if (ctrlFrom1 != null)
                {
                    // The footer row is made bold and 60 units tall so it stands apart from the
                    // data rows.
                    ctrlFrom1.FontWeight = FontWeights.Bold;

                    ctrlFrom1.Height = 60;
                 }

                // Focus moves to the report grid only when every step above succeeds.
                dGridReportSummary.Focus();
            }
            catch (System.Exception ex)
            {
                // A failure in the refresh, column or footer steps is only traced. The view then
                // stays in whatever state it had reached.
                ManagedCommon.Utils.Tracing.TraceMessage.Error("Error" + ex.Message);
            }

        }

        private void lblHelp_MouseUp(object sender, MouseButtonEventArgs e)
        {
            Utils.Tracking.TrackEvent(Utils.Constants.TrackingCode.NeedMoreInfoInReportScreen);
            Utils.HELPMANAGER.LaunchQBHelp("HAP_1099_AMOUNTS");
        }

        private void dGridReportSummary_MouseUp(object sender, MouseButtonEventArgs e)
        {
            DependencyObject dep = (DependencyObject)e.OriginalSource;
            // iteratively traverse the visual tree
            while ((dep != null) && !(dep is DataGridHeaderBorder))
            {
                dep = VisualTreeHelper.GetParent(dep);
            }
            if (dep is DataGridHeaderBorder)
            {
                int Selectedindex = dGridReportSummary.SelectedIndex;
            }
        }

        /// <summary>
        /// Add WT Included Help
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Image_MouseDown_Included(object sender, MouseButtonEventArgs e)
        {
            // Each header icon records its own tracking code before opening its matching help
            // topic.
            Utils.Tracking.TrackEvent(Utils.Constants.TrackingCode.TotalIncludedReportColumnHeaderIconClicked);
            Utils.HELPMANAGER.LaunchQBHelp("HAP_1099_AMT_INCLUDE");

        }

        /// <summary>
        /// Add WT Excluded Help
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Image_MouseDown_Excluded(object sender, MouseButtonEventArgs e)
        {
            Utils.Tracking.TrackEvent(Utils.Constants.TrackingCode.TotalExcludedReportColumnHeaderIconClicked);
            Utils.HELPMANAGER.LaunchQBHelp("HAP_1099_AMT_EXCLUDE");
        }

        /// <summary>
        /// Add WT Paid Help
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Image_MouseDown_Paid(object sender, MouseButtonEventArgs e)
        {
            Utils.Tracking.TrackEvent(Utils.Constants.TrackingCode.TotalPaidReportColumnHeaderIconClicked);
            Utils.HELPMANAGER.LaunchQBHelp("HAP_1099_AMT_PAID");
        }
   }
}
