/*
 * Holds constants for the wizard; its one member is the enum of numeric tracking codes.
 */
namespace QB1099Wizard.Utils
{
    public static class Constants
    {
        /// <summary>
        /// Underlying type is ulong, not int.
        /// </summary>
        public enum TrackingCode : ulong
        {
            /// <summary>
            /// Numbering starts at 97 and rises by one per member, so LearnMoreAbout1099Options is
            /// 98 and the last, SaveAndCloseInChooseFilingMethodScreen, is 116.
            /// </summary>
            GetStartedInPrepareAndFile1099Screen = 97,
            LearnMoreAbout1099Options,
            Edit1099VendorGridInfo,
            NeedMoreInfoInVendorScreen,
            SaveAndCloseInVendorScreen,
            ApplyAllPaymentsToBox7,
            ShowTheFilingThresholds,
            NeedMoreInfoInAccountMapingScreen,
            SaveAndCloseInAccountMapingScreen,
            UsedQuickZoomInReport,
            TotalIncludedReportColumnHeaderIconClicked,
            TotalExcludedReportColumnHeaderIconClicked,
            TotalPaidReportColumnHeaderIconClicked,
            NeedMoreInfoInReportScreen,
            SaveAndCloseInReportScreen,
            OrderFormsLinkClicked,
            Print1099s,
            Efile1099s,
            NeedMoreInfoInChooseFilingMethodScreen,
            SaveAndCloseInChooseFilingMethodScreen
        }
    }
}
