using olbu.WizardControls;
using Xunit;
using Page = olbu.WizardControls.WizardController.ActivePage;
using Act = olbu.WizardControls.WizardController.Action;

namespace OnlineBackup.Tests
{
    public class WizardControllerTests
    {
        // The setup path: the company-file plan goes straight to finish; Back leads to the page before.
        [Theory]
        [InlineData(Page.BACKUP_QB, Act.CONTINUE, Page.FINISH)]
        [InlineData(Page.BACKUP_ALL, Act.BACK, Page.BACKUP_MULTIQB)]
        public void NextPageBecomesCurrent(Page from, Act action, Page expected)
        {
            var wizard = new WizardController(null);
            wizard.setGotoPage(from);
            Assert.Equal(expected, wizard.getNextActivePage(action));
            Assert.Equal(expected, wizard.getCurrentActivePage());
        }

        // A page without buttons of the wizard's leads nowhere, and the page stays.
        [Theory]
        [InlineData(Page.NONE)]
        public void NoNextPageKeepsCurrent(Page from)
        {
            var wizard = new WizardController(null);
            wizard.setGotoPage(from);
            Assert.Equal(Page.NONE, wizard.getNextActivePage(Act.CONTINUE));
            Assert.Equal(from, wizard.getCurrentActivePage());
        }
    }
}
