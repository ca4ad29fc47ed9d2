/*
 * Code-behind for the vendor verification screen. Its grid shows the repository's
 * QBVendorEntityCol and holds 1099 combo boxes. A mouse-up on the grid arms the updateItemsSource
 * flag. The next combo selection made with its dropdown open clears the flag and rebinds the grid
 * so the change shows. The navigation buttons only raise events for the host.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static QB1099Wizard.Utils.Constants;
using QB1099Wizard.Utils;
using QB1099Wizard.Model;
using ManagedCommon.Utils.Tracing;




namespace QB1099Wizard
{
    public partial class VerifyVendorsView : UserControl
    {


        public event NavigateBackFromVendorDetailsDelegate BackScreenNavigation;
        public event NavigateNextFromVendorDetailsDelegate NextScreenNavigation;
        public event NavigateSaveCloseVendorDetailsDelegate SaveCloseNavigation;
        /// <summary>
        /// The flag is set by a mouse-up in the grid and cleared when a combo selection rebinds the
        /// grid, so at most one rebind follows each click.
        /// </summary>
        bool updateItemsSource = false;

        public VerifyVendorsView()
        {
            
            InitializeComponent();
        }

        private void btnContinue_Click(object sender, RoutedEventArgs e)
        {
            NextScreenNavigation(null, null);
        }

        private void btnSaveAndClose_Click(object sender, RoutedEventArgs e)
        {
            Tracking.TrackEvent(TrackingCode.SaveAndCloseInVendorScreen);
            SaveCloseNavigation(null, null);
        }

        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            BackScreenNavigation(null, null);
        }

        private void lblHelp_MouseUp(object sender, MouseButtonEventArgs e)
        {
            Tracking.TrackEvent(TrackingCode.NeedMoreInfoInVendorScreen);
            HELPMANAGER.LaunchQBHelp("HAP_PREFS_1099_VENDORS");
        }

       
        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            this.dGridVendorDetails.Focus();
        }

        private void Combo1099_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox comboCol = sender as ComboBox;
            // Requiring an open dropdown limits the refresh to selections the user makes, not ones
            // caused by binding or by rows being rebuilt.
            if (comboCol != null && comboCol.IsDropDownOpen)
            {
                //Refresh the DataGrid after a selection, because the DataGrid is readonly.
                this.Cursor = System.Windows.Input.Cursors.Wait;
                if(updateItemsSource)
                {
                    try
                    {
                        updateItemsSource = false;
                        // The source is cleared before being set back to the same collection.
                        // Assigning the same instance alone would not change the property, so the
                        // grid would not regenerate its rows.
                        this.dGridVendorDetails.ItemsSource = null;
                        this.dGridVendorDetails.ItemsSource = QB1099DataRepository.Instance.QBVendorEntityCol;
                        
                    }
                    catch (Exception)
                    {
                    }
                }
                // The cursor returns to the arrow whether or not a rebind happened, because the
                // catch above ends normally.
                this.Cursor = System.Windows.Input.Cursors.Arrow;
            }
        }

        private void dGridVendorDetails_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if(!updateItemsSource)
            {
                updateItemsSource = true;
            }
        }


    }
}
