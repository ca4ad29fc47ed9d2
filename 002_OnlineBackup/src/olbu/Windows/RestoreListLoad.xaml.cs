using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using OnlineBackup;

namespace olbu.WizardControls
{
	/// <summary>
	/// Reads the list of backed-up files from the backup service while showing which set and file
	/// it is at. When files were found it marks the restore as started, and the status page then
	/// shows the Restore panel.
	/// </summary>
	public partial class RestoreListLoad : Window
	{
		public static RestoreListLoad Instance { get; private set; }

		private bool listLoaded = false;

		public RestoreListLoad()
		{
			InitializeComponent();
			Instance = this;
		}

		/// <summary>
		/// Called by OLBUViewModel.PopulateBackedUpFiles from the loading thread.
		/// </summary>
		public void UpdateProgressLabel(string text)
		{
			Dispatcher.BeginInvoke(new Action(() => ProgressLabel.Text = text));
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			ThreadPool.QueueUserWorkItem(state =>
			{
				List<FileRestoreDefinition> files = new List<FileRestoreDefinition>();
				uint[] statusCodes = new uint[OLBUViewModel.defaultSetListDef.Length];
				bool allRead = false;
				try
				{
					allRead = OLBUViewModel.Instance.PopulateBackedUpFiles(files, true, true, statusCodes);
				}
				catch (Exception ex)
				{
					Logger.WriteToLog("Error reading the list of backed-up files", ex);
				}
				Dispatcher.BeginInvoke(new Action(() => ListLoaded(files, allRead)));
			});
		}

		/// <summary>
		/// The files are moved into the bound collection on the window's thread.
		/// </summary>
		private void ListLoaded(List<FileRestoreDefinition> files, bool allRead)
		{
			listLoaded = true;
			FileRestoreViewModel.Instance.RestoreFileListCollection.Clear();
			foreach (FileRestoreDefinition fr in files)
			{
				FileRestoreViewModel.Instance.RestoreFileListCollection.Add(fr);
			}
			bool cancelled = OnlineBackupManager.GetInstance().IsCurrentOLBUOperationCancelled();
			if (files.Count > 0 && !cancelled)
			{
				OlbuMainWindow.GetInstance().RestoreMode = OlbuMainWindow.RestoreStatus.InProgress;
				Restore.Instance.UpdateMasterSelect();
			}
			else if (!cancelled)
			{
				new IDPAlert(Title, allRead ? "No backed-up files were found." : "The list of backed-up files could not be read.", string.Empty).ShowDialog();
			}
			Close();
		}

		/// <summary>
		/// Closing the window while the list loads acts as Cancel; it closes once the load has stopped.
		/// </summary>
		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			if (!listLoaded)
			{
				e.Cancel = true;
				Cancel_Click(sender, null);
			}
		}

		private void Cancel_Click(object sender, RoutedEventArgs e)
		{
			CancelButton.IsEnabled = false;
			// No restore runs yet, so the cancel is forced; PopulateBackedUpFiles stops at its next check.
			OnlineBackupManager.GetInstance().CancelCurrentOLBUOperation(true);
		}
	}
}
