/*
 * Identifies which wizard screen is shown; None means all are hidden.
 */
namespace QB1099Wizard.Model
{
    public enum VisibleWindow
    {
        PrepareAndFile,
        LearnMoreAbout,
        VerifyVendors,
        ReportVendor,
        ReviewSummary,
        ChooseFiling,
        None
    }
}
