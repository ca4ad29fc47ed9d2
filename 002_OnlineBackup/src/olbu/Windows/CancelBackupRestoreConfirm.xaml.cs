using System.Windows;

namespace olbu.WizardControls
{
	/// <summary>
	/// Asks before the running backup or restore is stopped; the status page reads CancelClicked.
	/// </summary>
	public partial class CancelBackupRestoreConfirm : Window
	{
		public bool CancelClicked { get; private set; }

		public CancelBackupRestoreConfirm()
		{
			InitializeComponent();
		}

		private void Yes_Click(object sender, RoutedEventArgs e)
		{
			CancelClicked = true;
			DialogResult = true;
		}
	}
}
