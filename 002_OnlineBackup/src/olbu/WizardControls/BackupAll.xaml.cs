using System.Windows;
using System.Windows.Controls;

namespace olbu.WizardControls
{
	/// <summary>
	/// Setup page for a whole-PC plan: the file sets (documents, pictures, custom folders ...) to back up.
	/// </summary>
	public partial class BackupAll : UserControl
	{
		public static BackupAll Instance { get; private set; }

		public BackupAll()
		{
			InitializeComponent();
			Instance = this;
			DataContext = OLBUViewModel.Instance;
		}

		/// <summary>
		/// Asks for a folder and adds it to the custom set. The view model calls this when the
		/// custom set is ticked while it has no folder.
		/// </summary>
		public void LoadCustomFolder()
		{
			OLBUViewModel.Instance.AddCustomFolders();
			ShowCustomFolders();
		}

		private void ShowCustomFolders()
		{
			FileSetDefinition custom = OLBUViewModel.Instance.FileSetDef(OLBUViewModel.defaultMyCustomData.Name);
			CustomFolderList.ItemsSource = (custom != null) ? custom.FileSetPath : null;
		}

		private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			if (IsVisible)
			{
				ShowCustomFolders();
			}
		}

		private void AddCustomFolder_Click(object sender, RoutedEventArgs e)
		{
			LoadCustomFolder();
		}

		private void RemoveCustomFolder_Click(object sender, RoutedEventArgs e)
		{
			if (CustomFolderList.SelectedItem != null)
			{
				OLBUViewModel.Instance.RemoveCustomFolder((string)CustomFolderList.SelectedItem);
				ShowCustomFolders();
			}
		}
	}
}
