using System.Windows;
using System.Windows.Controls;

namespace olbu.WizardControls
{
	/// <summary>
	/// Setup page for the company files to back up. On a company-file-only plan the view model
	/// keeps one ticked file (ticking one unticks the others); on a whole-PC plan (BackupMultiQB)
	/// any number may be ticked.
	/// </summary>
	public partial class BackupQB : UserControl
	{
		public BackupQB()
		{
			InitializeComponent();
			DataContext = OLBUViewModel.Instance;
		}

		private void AddCompanyFile_Click(object sender, RoutedEventArgs e)
		{
			OLBUViewModel.Instance.AddAnotherCompanyFile(OlbuMainWindow.GetInstance().MultiSelect);
		}
	}
}
