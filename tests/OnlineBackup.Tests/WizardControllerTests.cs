using olbu.WizardControls;
using Xunit;
using Page = olbu.WizardControls.WizardController.ActivePage;
using Act = olbu.WizardControls.WizardController.Action;

namespace OnlineBackup.Tests
{
    public class WizardControllerTests
    {
        // The setup path: company-file plan goes straight to finish, whole-PC plan passes the file-set page;
        // Back leads to the page before, and the details page's only button leads back to status.
        [Theory]
        [InlineData(Page.BACKUP_QB, Act.CONTINUE, Page.FINISH)]
        [InlineData(Page.BACKUP_QB, Act.BACK, Page.STATUS)]
        [InlineData(Page.BACKUP_MULTIQB, Act.CONTINUE, Page.BACKUP_ALL)]
        [InlineData(Page.BACKUP_MULTIQB, Act.BACK, Page.STATUS)]
        [InlineData(Page.BACKUP_ALL, Act.CONTINUE, Page.FINISH)]
        [InlineData(Page.BACKUP_ALL, Act.BACK, Page.BACKUP_MULTIQB)]
        [InlineData(Page.BACKUP_DETAILS, Act.CONTINUE, Page.STATUS)]
        public void NextPageBecomesCurrent(Page from, Act action, Page expected)
        {
            var wizard = new WizardController(null);
            wizard.setGotoPage(from);
            Assert.Equal(expected, wizard.getNextActivePage(action));
            Assert.Equal(expected, wizard.getCurrentActivePage());
        }

        // Pages whose buttons are hidden or that have their own buttons lead nowhere, and the page stays.
        [Theory]
        [InlineData(Page.NONE)]
        [InlineData(Page.STATUS)]
        [InlineData(Page.SIGNIN)]
        [InlineData(Page.FINISH)]
        [InlineData(Page.RESTORE)]
        public void NoNextPageKeepsCurrent(Page from)
        {
            var wizard = new WizardController(null);
            wizard.setGotoPage(from);
            Assert.Equal(Page.NONE, wizard.getNextActivePage(Act.CONTINUE));
            Assert.Equal(from, wizard.getCurrentActivePage());
        }
    }
}
