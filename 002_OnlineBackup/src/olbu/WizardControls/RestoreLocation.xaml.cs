using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace olbu.WizardControls
{
	/// <summary>
	/// Last restore panel: the folder the chosen files are restored to. Restore hands the folder to
	/// the status page, which starts the restore and shows its progress.
	/// </summary>
	public partial class RestoreLocation : UserControl
	{
		public RestoreLocation()
		{
			InitializeComponent();
			RestoreFolder.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Restored Files");
		}

		private void Browse_Click(object sender, RoutedEventArgs e)
		{
			System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
			dialog.SelectedPath = RestoreFolder.Text;
			if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
			{
				RestoreFolder.Text = dialog.SelectedPath;
			}
		}

		private void Back_Click(object sender, RoutedEventArgs e)
		{
			OlbuMainWindow.GetInstance().RestoreLocationScreenPanel.Visibility = Visibility.Collapsed;
			OlbuMainWindow.GetInstance().RestoreScreenPanel.Visibility = Visibility.Visible;
		}

		private void RestoreNow_Click(object sender, RoutedEventArgs e)
		{
			OlbuMainWindow window = OlbuMainWindow.GetInstance();
			window.RestoreLocationScreenPanel.Visibility = Visibility.Collapsed;
			window.WizardScreenPanel.Visibility = Visibility.Visible;
			window.StatusControl.RestoreNow(RestoreFolder.Text);
		}
	}
}
