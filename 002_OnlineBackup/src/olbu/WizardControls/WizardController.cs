namespace olbu.WizardControls
{
	/// <summary>
	/// Keeps the wizard's current page and answers which page Back or Continue leads to. It names
	/// no WPF type, so the page rules can be used and tested without the window.
	/// </summary>
	public class WizardController
	{
		public enum ActivePage { NONE, SIGNIN, STATUS, BACKUP_QB, BACKUP_ALL, BACKUP_MULTIQB, BACKUP_DETAILS, FINISH, RESTORE, RESTORELOCATION };
		public enum Action { BACK, CONTINUE };

		private ActivePage currentPage = ActivePage.NONE;

		/// <summary>
		/// The owner is the wizard window that shows the pages; the controller only keeps the page state.
		/// </summary>
		public WizardController(object owner)
		{
		}

		public ActivePage getCurrentActivePage()
		{
			return currentPage;
		}

		public void setGotoPage(ActivePage page)
		{
			currentPage = page;
		}

		/// <summary>
		/// Returns the page the action leads to and makes it the current page. NONE means the
		/// action leads nowhere from this page (status, sign-in, finish and the restore panels,
		/// which have their own buttons), and the current page stays.
		/// </summary>
		public ActivePage getNextActivePage(Action action)
		{
			ActivePage next = ActivePage.NONE;
			switch (currentPage)
			{
				case ActivePage.BACKUP_QB:
					next = (action == Action.CONTINUE) ? ActivePage.FINISH : ActivePage.STATUS;
					break;
				case ActivePage.BACKUP_MULTIQB:
					next = (action == Action.CONTINUE) ? ActivePage.BACKUP_ALL : ActivePage.STATUS;
					break;
				case ActivePage.BACKUP_ALL:
					next = (action == Action.CONTINUE) ? ActivePage.FINISH : ActivePage.BACKUP_MULTIQB;
					break;
				case ActivePage.BACKUP_DETAILS:
					// The details page shows its Continue button as "Back".
					next = ActivePage.STATUS;
					break;
			}
			if (next != ActivePage.NONE)
			{
				currentPage = next;
			}
			return next;
		}
	}
}
