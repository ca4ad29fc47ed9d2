using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace olbu.WizardControls
{
	/// <summary>
	/// Restore panel: the backed-up files (loaded by RestoreListLoad) to tick for restore, each
	/// with its versions (RestoreRevPicker). The window's restore buttons lead on to RestoreLocation.
	/// </summary>
	public partial class Restore : UserControl
	{
		public static Restore Instance { get; private set; }

		public Restore()
		{
			InitializeComponent();
			Instance = this;
			RestoreFileList.ItemsSource = FileRestoreViewModel.Instance.RestoreFileListCollection;
		}

		/// <summary>
		/// Shows in the master box whether all, none or some of the files are ticked.
		/// </summary>
		public void UpdateMasterSelect()
		{
			int selected = FileRestoreViewModel.Instance.RestoreFileListCollection.Count(f => f.Selected);
			if (selected == 0)
				MasterSelect.IsChecked = false;
			else if (selected == FileRestoreViewModel.Instance.RestoreFileListCollection.Count)
				MasterSelect.IsChecked = true;
			else
				MasterSelect.IsChecked = null;
		}

		private void MasterSelect_Click(object sender, RoutedEventArgs e)
		{
			bool select = MasterSelect.IsChecked == true;
			foreach (FileRestoreDefinition fr in FileRestoreViewModel.Instance.RestoreFileListCollection)
			{
				fr.Selected = select;
			}
		}

		private void Versions_Click(object sender, RoutedEventArgs e)
		{
			FileRestoreDefinition fr = (FileRestoreDefinition)((FrameworkContentElement)sender).DataContext;
			OLBUViewModel.Instance.PopulateRestoreRevList(fr, string.Empty);
			RestoreRevPicker picker = new RestoreRevPicker(fr);
			picker.Owner = OlbuMainWindow.GetInstance();
			picker.ShowDialog();
		}
	}
}
