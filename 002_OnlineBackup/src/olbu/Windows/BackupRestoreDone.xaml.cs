using System.Windows;
using OnlineBackup;

namespace olbu.WizardControls
{
	/// <summary>
	/// Tells how the backup or restore the user started ended, from the status and message the
	/// status page leaves in OlbuMainWindow.ConfirmOperationStatus and ConfirmOperationMessage.
	/// </summary>
	public partial class BackupRestoreDone : Window
	{
		public BackupRestoreDone()
		{
			InitializeComponent();
			switch (OlbuMainWindow.ConfirmOperationStatus)
			{
				case OLBUStatusCode.BackupSuccess:
					ResultText.Text = "Your backup is complete.";
					break;
				case OLBUStatusCode.BackupSuccessWithErrors:
					ResultText.Text = "Your backup is complete, but some files could not be backed up.";
					break;
				case OLBUStatusCode.RestoreSuccess:
					ResultText.Text = "Your files are restored.";
					break;
				case OLBUStatusCode.RestoreSuccessWithErrors:
					ResultText.Text = "Your files are restored, but some files could not be restored.";
					break;
				case OLBUStatusCode.RestoreFailed:
					ResultText.Text = "Your files could not be restored.";
					break;
				default:
					ResultText.Text = "Your backup did not complete.";
					break;
			}
			DetailText.Text = OlbuMainWindow.ConfirmOperationMessage;
		}
	}
}
