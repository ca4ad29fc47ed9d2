using System.Collections.ObjectModel;
using System.Windows;

namespace olbu.WizardControls
{
	/// <summary>
	/// Lists the backed-up versions of one file (newest first, as PopulateRestoreRevList reads
	/// them) and makes the chosen one the version to restore.
	/// </summary>
	public partial class RestoreRevPicker : Window
	{
		public static RestoreRevPicker Instance { get; private set; }

		public ObservableCollection<FileRestoreDefinition.FileRevisionInfo> RestoreRevCollection { get; private set; }

		private FileRestoreDefinition file;

		public RestoreRevPicker(FileRestoreDefinition fileToRestore)
		{
			InitializeComponent();
			Instance = this;
			file = fileToRestore;
			RestoreRevCollection = new ObservableCollection<FileRestoreDefinition.FileRevisionInfo>();
			FileNameText.Text = file.FilePath + "\\" + file.FileName;
			if (file.FileRevinfo != null)
			{
				foreach (FileRestoreDefinition.FileRevisionInfo rev in file.FileRevinfo)
				{
					RestoreRevCollection.Add(rev);
					RevList.Items.Add("Backed up " + rev.backupTime + ", modified " + rev.fileModTime + ", " + rev.filesizestr);
					if (rev.Revselected)
					{
						RevList.SelectedIndex = RevList.Items.Count - 1;
					}
				}
			}
		}

		private void OK_Click(object sender, RoutedEventArgs e)
		{
			int index = RevList.SelectedIndex;
			if (index >= 0)
			{
				// Selecting one version deselects the others (OLBUViewModel.Rev_PropertyChanged).
				RestoreRevCollection[index].Revselected = true;
				file.FileRevision = index;
				file.FileDate = RestoreRevCollection[index].backupTime;
				file.Selected = true;
			}
			DialogResult = true;
		}
	}
}
