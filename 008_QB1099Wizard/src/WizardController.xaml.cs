using System;
using System.Windows;
using System.Windows.Input;
using QB1099Wizard.Commands;
using QB1099Wizard.DataAccess;
using static QB1099Wizard.DataAccess.QB1099EntityFactory;
using QB1099Wizard.Model;
using QB1099Wizard.Utils;
using ManagedCommon.Utils.Tracing;

namespace QB1099Wizard
{
    /// <summary>
    /// One delegate type per view and button; each view raises these when its navigation button is
    /// clicked, and the controller below decides which view to show next.
    /// </summary>
    public delegate void NavigateNextFromPrepareAndFileDelegate(object sender, RoutedEventArgs e);

    public delegate void NavigateNextFromVendorDetailsDelegate(object sender, RoutedEventArgs e);
    public delegate void NavigateSaveCloseVendorDetailsDelegate(object sender, RoutedEventArgs e);
    public delegate void NavigateBackFromVendorDetailsDelegate(object sender, RoutedEventArgs e);

    public delegate void NavigateNextFromVendorPaymentsDelegate(object sender, RoutedEventArgs e);
    public delegate void NavigateSaveCloseVendorPaymentsDelegate(object sender, RoutedEventArgs e);
    public delegate void NavigateBackFromVendorPaymentsDelegate(object sender, RoutedEventArgs e);

    public delegate void NavigateNextFromReview1099Delegate(object sender, RoutedEventArgs e);
    public delegate void NavigateSaveCloseReview1099Delegate(object sender, RoutedEventArgs e);
    public delegate void NavigateBackFromReview1099Delegate(object sender, RoutedEventArgs e);

    public delegate void NavigateNextFromChooseFilingDelegate(object sender, RoutedEventArgs e);
    public delegate void NavigateSaveCloseChooseFilingDelegate(object sender, RoutedEventArgs e);
    public delegate void NavigateBackFromChooseFilingDelegate(object sender, RoutedEventArgs e);

    /// <summary>
    /// Interaction logic for WizardController.xaml
    /// This control acts like a Controller for the 1099 Wizard
    /// </summary>
    public partial class WizardController : System.Windows.Controls.UserControl
    {

        /// <summary>
        /// All five views are declared in XAML and overlap in one grid cell, so exactly one must be
        /// visible at a time; every navigation step hides all of them before showing the target
        /// view.
        /// </summary>
        public WizardController()
        {
            InitializeComponent();

            //Code to check if QB still holds object reference of Loaded Wizard(memory leak issue)
            //If it finds any, we call CloseWizard function
            this.Unloaded += new RoutedEventHandler(WizardController_Unloaded);

            //function to hide all the wizard views
            HideAllViews();

            //Wire up the  events which are raised when RightPane navigation buttons are clicked
            PrepareAndFileView.NextScreenNavigation += new NavigateNextFromPrepareAndFileDelegate(PrepareAndFileView_NextScreenNavigation);

            
            VerifyVendorsView.SaveCloseNavigation += new NavigateSaveCloseVendorDetailsDelegate(VerifyVendorsView_SaveCloseNavigation);
            VerifyVendorsView.BackScreenNavigation += new NavigateBackFromVendorDetailsDelegate(VerifyVendorsView_BackScreenNavigation);
            VerifyVendorsView.NextScreenNavigation += new NavigateNextFromVendorDetailsDelegate(VerifyVendorsView_NextScreenNavigation);

            ReportVendorPaymentView.SaveCloseNavigation += new NavigateSaveCloseVendorPaymentsDelegate(ReportVendorPaymentView_SaveCloseNavigation);
            ReportVendorPaymentView.BackScreenNavigation += new NavigateBackFromVendorPaymentsDelegate(ReportVendorPaymentView_BackScreenNavigation);
            ReportVendorPaymentView.NextScreenNavigation += new NavigateNextFromVendorPaymentsDelegate(ReportVendorPaymentView_NextScreenNavigation);

            Review1099SummaryView.SaveCloseNavigation += new NavigateSaveCloseReview1099Delegate(Review1099SummaryView_SaveCloseNavigation);
            Review1099SummaryView.BackScreenNavigation += new NavigateBackFromReview1099Delegate(Review1099SummaryView_BackScreenNavigation);
            Review1099SummaryView.NextScreenNavigation += new NavigateNextFromReview1099Delegate(Review1099SummaryView_NextScreenNavigation);
	
            ChooseFilingView.BackScreenNavigation += new NavigateBackFromChooseFilingDelegate(ChooseFilingView_BackScreenNavigation);
            ChooseFilingView.SaveCloseNavigation += new NavigateSaveCloseChooseFilingDelegate(ChooseFilingView_SaveCloseNavigation);
		
            //if this constructor is called by FenriVex code remembers the last visited screen i.e screen 3
            //In our case, this case never occurs as user has no access to this screen when no vendors are loaded
            //However, in corner case, if user saves and closes at screen 3, we save the last visited screen as 3.
            if (3 == QB1099DataRepository.Instance.ScreenToNavigate)
            {
                
                // Resuming at screen 3 runs the same save-and-load as moving Next from screen 2,
                // so the vendor, account and threshold data are in place before the payment view
                // shows.
                if (CanMoveToReportVendorView() == true) //called when user clicks on next from screen 2
                {
                    ReportVendorPaymentView.Visibility = System.Windows.Visibility.Visible;
                    // In this resumed mode the regular navigation buttons are hidden and only the
                    // threshold save button is shown.
                    ReportVendorPaymentView.btnBack.Visibility = System.Windows.Visibility.Hidden;
                    ReportVendorPaymentView.btnContinue.Visibility = System.Windows.Visibility.Hidden;
                    ReportVendorPaymentView.btnSaveAndClose.Visibility = System.Windows.Visibility.Hidden;
                    ReportVendorPaymentView.btnThresholdSave.Visibility = System.Windows.Visibility.Visible;
                    
                    QB1099DataRepository.Instance.QB1099VisibleWindow = VisibleWindow.ReportVendor;
                }
            }

            else
            {
                //In Non corner cases, remembers the last visited screen i.e screen 1
                PrepareAndFileView.Visibility = System.Windows.Visibility.Visible;
                // The visible-window value drives GetHelpID and NotifyReportDataRefresh, so it
                // must be set every time a view is shown.
                QB1099DataRepository.Instance.QB1099VisibleWindow = VisibleWindow.PrepareAndFile;
            }
        }

        //Code execution reaches here when ‘X’ is not pressed to close the Wizard(called from close window function)
        //Whenever default close function is not executed, this event is raised
        //That means user has not explicity executed any of the save functions
        private void WizardController_Unloaded(object sender, RoutedEventArgs e)
        {
            //do not save the data
            //close should happen when user runs default close operation, no guarantee that this event will be raised
        }

        /// <summary>
        /// Sets the Focus on this control.  May not do anything useful to this control
        /// but can help to make behavior between (C#) and (C++/CLI) Wizard's consistant.
        /// </summary>
        public void SetFocus()
        {
            this.Focus();
        }

        /// <summary>
        /// Maps the current screen to its help topic id; returns an empty string for None or
        /// LearnMoreAbout, since neither has a case here.
        /// </summary>
        public string GetHelpID()
        {

            string helpId = String.Empty;

            switch (QB1099DataRepository.Instance.QB1099VisibleWindow)
            {
                case VisibleWindow.PrepareAndFile:
                    helpId = "HAP_1099_OV";
                    break;
                case VisibleWindow.VerifyVendors:
                    helpId = "HAP_PREFS_1099_VENDORS";
                    break;
                case VisibleWindow.ReportVendor:
                    helpId = "HAP_PAY_1099PREF_TABLE";
                    break;
                case VisibleWindow.ReviewSummary:
                    helpId = "HAP_1099_AMOUNTS";
                    break;
                case VisibleWindow.ChooseFiling:
                    helpId = "HAP_PAY_1099_EFILE";
                    break;
            }

            return helpId;
        }

        void PrepareAndFileView_NextScreenNavigation(object sender, RoutedEventArgs e)
        {
            // Every path through this handler, including the failure branch, resets the cursor to
            // Arrow; an exception thrown from the data loads would skip that reset.
            this.Cursor = Cursors.Wait;
            //all the operations are here which are executed before switching to next view 
            //hide the views first
            HideAllViews();

            // On failure the wizard stays on the current screen and only logs an error; the user
            // sees no message.
            if (CanMoveToVendorVerifyView() == true) //called when user clicks on next from screen 1
            {
                VerifyVendorsView.Visibility = System.Windows.Visibility.Visible;
                QB1099DataRepository.Instance.QB1099VisibleWindow = VisibleWindow.VerifyVendors;
            }

            else
            {
                TraceMessage.Error("Error in operation CanMoveToVendorVerifyView");
                //maintain the same page
                PrepareAndFileView.Visibility = System.Windows.Visibility.Visible;
                QB1099DataRepository.Instance.QB1099VisibleWindow = VisibleWindow.PrepareAndFile;
            }
            this.Cursor = Cursors.Arrow;
        }

        void VerifyVendorsView_BackScreenNavigation(object sender, RoutedEventArgs e)
        {
            //all the operations are here which are executed before switching to next view 
            //hide the views first
            HideAllViews();
            PrepareAndFileView.Visibility = System.Windows.Visibility.Visible;
            QB1099DataRepository.Instance.QB1099VisibleWindow = VisibleWindow.PrepareAndFile;
        }

        /// <summary>
        /// Vendor edits are written before the wizard closes, so Save and Close on screen 2 keeps
        /// them.
        /// </summary>
        void VerifyVendorsView_SaveCloseNavigation(object sender, RoutedEventArgs e)
        {
            
            //call to update child entities and close wizard
            QB1099VendorEntityData.Update1099EntityData();
            CloseWizard();
        }

        void VerifyVendorsView_NextScreenNavigation(object sender, RoutedEventArgs e)
        {
            this.Cursor = Cursors.Wait;
            //all the operations are here which are executed before switching to next view 
            //hide the views first
            HideAllViews();

            if (CanMoveToReportVendorView() == true) //called when user clicks on next from screen 2
            {
                ReportVendorPaymentView.Visibility = System.Windows.Visibility.Visible;
                QB1099DataRepository.Instance.QB1099VisibleWindow = VisibleWindow.ReportVendor;
            }
            else
            {
                TraceMessage.Error("Operation CanMoveToReportVendorView Failed");

                //keep the views as it was
                VerifyVendorsView.Visibility = System.Windows.Visibility.Visible;
                QB1099DataRepository.Instance.QB1099VisibleWindow = VisibleWindow.VerifyVendors;
            }
            this.Cursor = Cursors.Arrow;
        }

        void ReportVendorPaymentView_BackScreenNavigation(object sender, RoutedEventArgs e)
        {
            //all the operations are here which are executed before switching to next view 
            //hide the views first
            HideAllViews();
            VerifyVendorsView.Visibility = System.Windows.Visibility.Visible;
            QB1099DataRepository.Instance.QB1099VisibleWindow = VisibleWindow.VerifyVendors;
        }

        /// <summary>
        /// Only the account mapping and threshold data are written here; vendor data was already
        /// written on the way into this screen.
        /// </summary>
        void ReportVendorPaymentView_SaveCloseNavigation(object sender, RoutedEventArgs e)
        {
            //call to update child entities and close wizard
            QB1099AccountEntityData.Update1099EntityData();
            QB1099ThresholdEntityData.Update1099EntityData();
            CloseWizard();
        }

        void ReportVendorPaymentView_NextScreenNavigation(object sender, RoutedEventArgs e)
        {
            this.Cursor = Cursors.Wait;
            //all the operations are here which are executed before switching to next view 
            //hide the views first
            HideAllViews();

            if (CanMoveToReviewSummaryView() == true) //called when user clicks on next from screen 3
            {
                Review1099SummaryView.Visibility = System.Windows.Visibility.Visible;
                QB1099DataRepository.Instance.QB1099VisibleWindow = VisibleWindow.ReviewSummary;
            }
            else
            {
                TraceMessage.Error("Operation CanMoveToReviewSummaryView Failed");

                //display the views as it was
                ReportVendorPaymentView.Visibility = System.Windows.Visibility.Visible;
                QB1099DataRepository.Instance.QB1099VisibleWindow = VisibleWindow.ReportVendor;
            }

            this.Cursor = Cursors.Arrow;
        }

        void Review1099SummaryView_BackScreenNavigation(object sender, RoutedEventArgs e)
        {
            //all the operations are here which are executed before switching to next view 
            //hide the views first
            HideAllViews();
            ReportVendorPaymentView.Visibility = System.Windows.Visibility.Visible;
            QB1099DataRepository.Instance.QB1099VisibleWindow = VisibleWindow.ReportVendor;
        }

        void Review1099SummaryView_NextScreenNavigation(object sender, RoutedEventArgs e)
        {
            this.Cursor = Cursors.Wait;
            //all the operations are here which are executed before switching to next view 
            //hide the views first
            HideAllViews();

            if (CanMoveToChooseFilingView() == true) //called when user clicks on next from screen 4
            {
                ChooseFilingView.Visibility = System.Windows.Visibility.Visible;
                QB1099DataRepository.Instance.QB1099VisibleWindow = VisibleWindow.ChooseFiling;
            }

            else
            {
                TraceMessage.Error("Operation CanMoveToChooseFilingView Failed");

                //display the views as it was
                Review1099SummaryView.Visibility = System.Windows.Visibility.Visible;
                QB1099DataRepository.Instance.QB1099VisibleWindow = VisibleWindow.ReviewSummary;
            }

            this.Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// Nothing is written from the summary or filing screens because earlier steps have already
        /// saved their data.
        /// </summary>
        void Review1099SummaryView_SaveCloseNavigation(object sender, RoutedEventArgs e)
        {
            //close wizard
            CloseWizard();
        }


        void ChooseFilingView_BackScreenNavigation(object sender, RoutedEventArgs e)
        {
            //all the operations are here which are executed before switching to next view 
            //hide the views first
            HideAllViews();
            Review1099SummaryView.Visibility = System.Windows.Visibility.Visible;
            QB1099DataRepository.Instance.QB1099VisibleWindow = VisibleWindow.ReviewSummary;
        }

        void ChooseFilingView_SaveCloseNavigation(object sender, RoutedEventArgs e)
        {
            //There is no data to back up here, simply close the wizard
            CloseWizard();
        }

        /// <summary>
        /// Raised when the control is unloaded; releases the data model repository.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            //Release the data model repository and call to clean up temporary objects.
            QB1099DataRepository.Instance.ReleaseRepository();
        }


        /// <summary>
        /// Each CanMoveTo method does the save and load for its step and always returns true, so
        /// the failure branches in the navigation handlers are never reached unless a method
        /// throws.
        /// </summary>
        private bool CanMoveToVendorVerifyView()
        {
            bool canMoveNext = false;
            //load the data again if user has saved changes in temp file
            QB1099VendorEntityData.Load1099EntityData();

            canMoveNext = true;
            return canMoveNext;
        }
        
        /// <summary>
        /// Order matters: vendor changes are written first, then accounts and thresholds are
        /// reloaded, then the threshold collection is rebuilt from the loaded data.
        /// </summary>
        private bool CanMoveToReportVendorView()
        {
            bool canMoveNext = false;

            //perform the file write operation in temporary file
            //user has changed field type
            //verify if we can move next coz we need to process the temporary file
            QB1099VendorEntityData.Update1099EntityData();
            QB1099AccountEntityData.Load1099EntityData(); 
            QB1099ThresholdEntityData.Load1099EntityData();

            QB1099DataRepository.Instance.RefreshThresholdCollection();

            canMoveNext = true;
            return canMoveNext;
        }

         
        /// <summary>
        /// Account mappings are written before the report data is fetched, so the summary reflects
        /// the mapping the user just edited.
        /// </summary>
        private bool CanMoveToReviewSummaryView()
        {
            bool canMoveNext = false;
            //perform the file write operation in temporary file
            QB1099AccountEntityData.Update1099EntityData();
            QB1099ThresholdEntityData.Update1099EntityData();
            
            //Get All the report data to show in Review stmt screen
            QB1099DataRepository.Instance.GetReportData();

            canMoveNext = true;
            return canMoveNext;
        }

        private bool CanMoveToChooseFilingView()
        {
            bool canMoveNext = false;

            canMoveNext = true;
            return canMoveNext;
        }

        /// <summary>
        /// Also resets the visible-window value to None; callers must set it again after showing a
        /// view.
        /// </summary>
        private void HideAllViews()
        {
            ChooseFilingView.Visibility = System.Windows.Visibility.Hidden;
            VerifyVendorsView.Visibility = System.Windows.Visibility.Hidden;
            PrepareAndFileView.Visibility = System.Windows.Visibility.Hidden;
            Review1099SummaryView.Visibility = System.Windows.Visibility.Hidden;
            ReportVendorPaymentView.Visibility = System.Windows.Visibility.Hidden;

            //none of the window is visible now
            QB1099DataRepository.Instance.QB1099VisibleWindow = VisibleWindow.None;
        }

        /// <summary>
        /// Only refreshes when the summary screen is visible. Setting it Hidden and then Visible
        /// again makes the view react to its visibility changing and redraw with the new report
        /// data.
        /// </summary>
        public void NotifyReportDataRefresh()
        {
            try
            {
                if (QB1099DataRepository.Instance.QB1099VisibleWindow == VisibleWindow.ReviewSummary)
                {
                    QB1099DataRepository.Instance.GetReportData();
                    Review1099SummaryView.Visibility = System.Windows.Visibility.Hidden;
                    Review1099SummaryView.Visibility = System.Windows.Visibility.Visible;
                }

            }
            catch (Exception ex)
            {
                // Errors are only logged, so a failed refresh leaves the previous report data on
                // screen.
                TraceMessage.Error("Exception in NotifyReportDataRefresh" + ex.Message);
            }
        }

        /// <summary>
        /// Views are hidden before the wizard is unloaded; any failure is logged and swallowed, so
        /// the wizard may remain open.
        /// </summary>
        private void CloseWizard()
        {
            try
            {
                ProxyToQB qbProxy = new ProxyToQB();
                //Hide all control before closing the wizard
                this.HideAllViews();
                qbProxy.Unload1099Wizard();

            }
            catch (Exception ex)
            {
                TraceMessage.Error("Exception while closing the user control" + ex.Message);
            }
        }
    }
}
