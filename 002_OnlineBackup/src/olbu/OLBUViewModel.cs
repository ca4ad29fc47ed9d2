using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Collections;
using Microsoft.Win32;
using System.IO;
using System.Windows.Input;
using OnlineBackup;
using Microsoft.Practices.Composite.Wpf.Commands;
using System.Net;
using System.ComponentModel;
using System.Security.AccessControl;
using System.Windows;
using olbu.WizardControls;

namespace olbu
{
	/// <summary>
	/// Define data model that holds the file Set definition
	/// </summary>
	internal class OLBUViewModel : INotifyPropertyChanged
	{
		private static OLBUViewModel _instance;
		public bool SetupOneTimeRestore = false;

		private ICommand _ShowAddCompanyFileCommand;
		private string _AddCompanyFileName;
		private string _AddCompanyFileDescription;
		private bool SetupCompany;
		private ObservableCollection<FileSetDefinition> _fileSetDefinitionCollection;
		private ObservableCollection<CompanyFileDef> _companyFileDefCollection;
		private CompanyFileDef selectedItemCompanyFileList;

		#region Singleton

		/// <summary>
		/// Initializes the view model for the current plan.
		/// </summary>
		private OLBUViewModel()
		{
			_ShowAddCompanyFileCommand = new DelegateCommand<object>(OnShowAddCompanyFileCommandExecuted);
			_companyFileDefCollection = new ObservableCollection<CompanyFileDef>();
			// MultiSelect is checked before QBOnly, so when both are set only the file-set
			// collection is built. InitCollection builds the company-file rows itself for the
			// company-file set. When neither is set, both collections start empty.
			if (OlbuMainWindow.GetInstance().MultiSelect)
			{
				_fileSetDefinitionCollection = new ObservableCollection<FileSetDefinition>();
				InitCollection();
			}
			else if (OlbuMainWindow.GetInstance().QBOnly)
			{
				InitCompanyFileCollection();
			}
		}

		/// <summary>
		/// Singleton access.
		/// </summary>
		public static OLBUViewModel Instance
		{
			get
			{
				// The first access runs the constructor while holding this lock. The constructor
				// can show the recovery prompt, so other threads asking for Instance wait until
				// the user answers.
				lock (typeof(OLBUViewModel)) /* thread safe */
				{
					if (_instance == null)
						_instance = new OLBUViewModel();
					return _instance;
				}
			}
		}

		#endregion

		#region INotifyPropertyChanged Members

		/// <summary>
		/// Occurs when a property value changes.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// call this to fire property changed event.
		/// </summary>
		/// <param name="propertyName"></param>
		public void NotifyPropertyChanged(string propertyName)
		{
			if (this.PropertyChanged != null)
				this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}

		#endregion

		#region Show New Company File

		/// <summary>
		/// Shows new company file command.
		/// </summary>
		public ICommand ShowAddCompanyFileCommand { get { return _ShowAddCompanyFileCommand; } }

		/// <summary>
		/// Called when [show new company file command executed].
		/// </summary>
		/// <param name="parameter">The parameter.</param>
		private void OnShowAddCompanyFileCommandExecuted(object parameter)
		{
			// Description carries the file path and Name the display name. Both must be non-empty,
			// and any failure, such as a missing file, silently adds nothing.
			if (string.IsNullOrEmpty(AddCompanyFileName) || string.IsNullOrEmpty(AddCompanyFileDescription))
			{
				return;
			}
            try
            {
                FileInfo fi = new FileInfo(AddCompanyFileDescription);

                setupCompanyFileData(AddCompanyFileName, AddCompanyFileDescription,
                    string.Format("{0} MB", ((float)fi.Length / (1024 * 1024)).ToString("0.##")), fi.Length, false, FileExists.Yes);
            }
            catch (Exception)
            { }
		}

		/// <summary>
		/// Gets or sets the name of the add company file.
		/// </summary>
		/// <value>The name of the add company file.</value>
		public string AddCompanyFileName
		{
			get { return _AddCompanyFileName; }
			set
			{
				_AddCompanyFileName = value;
				NotifyPropertyChanged("AddCompanyFileName");
			}
		}

		/// <summary>
		/// Gets or sets the add company file description.
		/// </summary>
		/// <value>The add company file description.</value>
		public string AddCompanyFileDescription
		{
			get { return _AddCompanyFileDescription; }
			set
			{
				_AddCompanyFileDescription = value;
				NotifyPropertyChanged("AddCompanyFileDescription");
			}
		}
		#endregion

		#region FileSetDefinitionCollection
		/// <summary>
		/// Initializes a new instance of the <see cref="FileSetDefinitionCollection"/> class.
		/// </summary>
		public ObservableCollection<FileSetDefinition> FileSetDefinitionCollection
		{
			get
			{
				if (!(OlbuMainWindow.GetInstance().MultiSelect))
				{
					OnlineBackup.Logger.WriteToLog("CANNOT initialize FileSetDefinitionCollection since the stratum is not  FullPC", OnlineBackup.Logger.OLBULogLevel.INFO);
					return null;
				}

				if (_fileSetDefinitionCollection == null)
				{
					_fileSetDefinitionCollection = new ObservableCollection<FileSetDefinition>();
					InitCollection();
				}
				return _fileSetDefinitionCollection;
			}
		}
		#endregion

		#region CompanyFileDefCollection
		public ObservableCollection<CompanyFileDef> CompanyFileDefCollection
		{
			get
			{
				if (_companyFileDefCollection == null)
				{
					_companyFileDefCollection = new ObservableCollection<CompanyFileDef>();
					InitCompanyFileCollection();
				}
				return _companyFileDefCollection;
			}
		}

		/// <summary>
		/// Gets or sets the selected item company file list.
		/// </summary>
		/// <value>The selected item company file list.</value>
		public CompanyFileDef SelectedItemCompanyFileList
		{
			get
			{
				return selectedItemCompanyFileList;
			}
			set
			{
				if (!object.ReferenceEquals(selectedItemCompanyFileList, value))
				{
					// The old row is cleared before the new one is set. Each change goes through
					// def_PropertyChanged, which updates the company-file backup set.
					if (selectedItemCompanyFileList != null)
						selectedItemCompanyFileList.Selected = false;

					selectedItemCompanyFileList = value;
					if (selectedItemCompanyFileList != null)
						selectedItemCompanyFileList.Selected = true;
					NotifyPropertyChanged("SelectedItemCompanyFileList");
				}
			}
		}
		#endregion

		/// <summary>
		/// Populates the MRU from REG.
		/// </summary>
		/// <returns></returns>
		private List<string> PopulateMRUFromREG()
		{
			List<string> fList = new List<string>();

			const string sgRegMRU = "Software\\Intuit\\FenriVexCommon\\QBFinder";

			RegistryKey RegKey = Registry.CurrentUser.OpenSubKey(sgRegMRU);
			if (RegKey != null)
			{
				string[] lsData;
				string[] valNames = RegKey.GetValueNames();
				foreach (var sValName in valNames)
				{
					// Each value holds '|'-separated fields, and the first field is taken as the
					// file path. Split always returns at least one element, and only paths that
					// exist on disk are kept.
					lsData = RegKey.GetValue(sValName).ToString().Split('|');
					// If the reg key is invalid, don't update it.
					if (lsData.Count() > 0 && File.Exists(lsData[0]))
						fList.Add(lsData[0]);
				}
			}
			return fList;
		}

		private static List<string> removeDuplicates(List<string> inputList)
		{
			// The first occurrence is kept in original order. Keys use the default comparer, so
			// the match is case-sensitive: "C:\A.qbw" and "c:\a.qbw" both survive.
			Dictionary<string, int> uniqueStore = new Dictionary<string, int>();
			List<string> finalList = new List<string>();

			foreach (string currValue in inputList)
			{
				if (!uniqueStore.ContainsKey(currValue))
				{
					uniqueStore.Add(currValue, 0);
					finalList.Add(currValue);
				}
			}
			return finalList;
		}

		/// <summary>
		/// Flushes the network files.
		/// </summary>
		/// <param name="setList">The set list.</param>
		public void FlushNetworkFiles(OLBUSetList setList)
		{
			// Remove any network files
			if (setList != null && setList.BackupFileList.Count() > 0)
			{
				// Only UNC paths (starting with \\) are collected. Slots past i stay null and are
				// skipped below, and the list is not changed while it is being walked.
				string[] fileList = new string[setList.BackupFileList.Count()];
				int i = 0;
				foreach (var file in setList.BackupFileList)
				{
					if (file.StartsWith(@"\\"))
					{
						fileList[i++] = file;
					}
				}
				if (i > 0)
				{
					string Listing = "";
					foreach (var file in fileList)
					{
						if (!string.IsNullOrEmpty(file))
						{
							setList.RemoveFileOrFolderFromBackupList(file, false);
							Listing += file + "\n";
						}
					}
					// The set is written and the alert shown only when at least one network entry
					// was removed.
					setList.WriteBackupSetToDisk();
					olbu.WizardControls.IDPAlert alert = new olbu.WizardControls.IDPAlert(WizardControls.IDPAlert.ButtonOptions.OK, "NorvaTo\nNo Network Files Allowed", "In order to backup a network file, you need to first map the drive in your explorer, and then select this file using the drive rather than the network name.", Listing + "\nfile(s) removed from the backup list in the " + setList.BackupSetName + " set.");
					alert.SetTracking("FlushNetworkFiles");
					alert.ShowDialog();
				}
			}
		}

		/// <summary>
		/// Removes all but the QB files from the QB fileset list
		/// </summary>
		/// <param name="setList">The set list.</param>
		public void QBWOnlyFiles(OLBUSetList setList)
		{
			// Remove any missing files and files that are not .QBW
			if (setList != null && setList.BackupFileList.Count() > 0)
			{
				// The array is sized to the whole list. Unused slots stay null and are skipped by
				// the IsNullOrEmpty check below, and removal waits until the walk is finished.
				string[] rmFileList = new string[setList.BackupFileList.Count()];
				int i = 0;
				foreach (var file in setList.BackupFileList)
				{
					if (!File.Exists(file))
					{
						rmFileList[i++] = file;
					}
					else
					{
						// Only the last four characters are searched, after lower-casing.
						// "Books.QBW" is kept, while "Books.qbw.tlg" and "Books.qbb" are queued
						// for removal along with any path that no longer exists.
						int indexOfBackUp = file.ToLower().IndexOf(".qbw", file.Length - 4);
						if (indexOfBackUp == -1)
						{
							rmFileList[i++] = file;
						}
					}
				}
				if (i > 0)
				{
					foreach (var file in rmFileList)
					{
						if (!string.IsNullOrEmpty(file))
						{
							setList.RemoveFileOrFolderFromBackupList(file, false);
						}
					}
					setList.WriteBackupSetToDisk();                    
				}
			}
		}

		private void NormalizeFenriVexSetList(OLBUSetList qbList)
		{
			try
			{
				// Remove any network files
				FlushNetworkFiles(qbList);

				// Remove any files not ending in .QBW - we've already auto included the 
				// supporting files
				QBWOnlyFiles(qbList);

				// The one-file limit applies only in QBOnly mode and only when more than one entry
				// survives the two filters above.
				bool limitReached = OlbuMainWindow.GetInstance().QBOnly && qbList.BackupFileList.Count() > 1;

				// Remove all but one .QBW filename
				if (limitReached)
				{
					string[] rmFileList = new string[qbList.BackupFileList.Count()];
					int i = 0;
					{
						if (qbList.BackupFileList.Count() > 1)
						{
							// Every entry except the last is queued for removal. With three
							// entries, indices 0 and 1 are queued and index 2 stays. After the
							// loop i equals Count - 1, which is what the i > 0 check below tests.
							for (i = 0; i < qbList.BackupFileList.Count() - 1; i++)
							{
								rmFileList[i] = qbList.BackupFileList[i];
							}
						}
					}
					if (i > 0)
					{
						string Listing = "";
						int fileCount = 0;
						foreach (var file in rmFileList)
						{
							if (!string.IsNullOrEmpty(file))
							{
								qbList.RemoveFileOrFolderFromBackupList(file, false);
								// The alert lists at most 15 names. The sixteenth removed file
								// adds a single "....." line and later ones add nothing to the
								// text, but every queued file is still removed from the set.
								if (fileCount == 15)
								{
									Listing += ".....\n";
									fileCount++;
								}
								else if (fileCount < 15)
								{
									Listing += file + "\n";
									fileCount++;
								}
							}
						}
						qbList.WriteBackupSetToDisk();
						
                        olbu.WizardControls.IDPAlert alert = new olbu.WizardControls.IDPAlert(WizardControls.IDPAlert.ButtonOptions.OK, "NorvaTo", "Your plan only allows to backup ONE company file.", Listing + "\n" +  "company file(s) removed from your backup list, because your plan allows for ONE company file only" + "\n" + "Please review the current selection with \"Change Backup Settings\" before your next scheduled or manual backup.");
                        alert.SetTracking("MultipleQBWFilesSelected");
                        alert.ShowDialog();

					}
				}



			}
			catch (Exception ex)
			{
				OnlineBackup.Logger.WriteToLog("Error normalizing QB fileset", ex);
			}
		}
		/// <summary>
		/// Checks if previously backed up files exist on the server.
		/// </summary>
		/// <returns></returns>
		public bool CheckIfOneTimeRestoreIsDone()
		{
			if (OnlineBackup.OnlineBackupManager.GetInstance().SetListRestored)
			{
				// The restored flag is consumed here, so the jump to the backup page happens once
				// per restore.
				OnlineBackup.OnlineBackupManager.GetInstance().SetListRestored = false;
				if (OlbuMainWindow.GetInstance().MultiSelect)
					OlbuMainWindow.GetInstance().GoToPage(WizardController.ActivePage.BACKUP_MULTIQB);
				else
					OlbuMainWindow.GetInstance().GoToPage(WizardController.ActivePage.BACKUP_QB);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Initializes the company file collection.
		/// </summary>
		public void InitCompanyFileCollection()
		{
			List<string> fList = new List<string>();

			//Try populating the file list from the MRU
			try
			{
				// The MRU list from the backup manager is preferred, and the registry is read only
				// when that list is empty. Duplicates are removed after either source, keeping
				// first-seen order.
				fList = OnlineBackup.MRUFilesList.GetMRUList();
				if (fList.Count() < 1)
				{
					fList = PopulateMRUFromREG();
				}
				fList = removeDuplicates(fList);
			}
			catch (Exception ex)
			{
				OnlineBackup.Logger.WriteToLog("Error getting MRU list", ex);
			}



			// While SetupCompany is true, defSet_PropertyChanged returns before its deselect
			// handling. Selection changes made during this method therefore do not delete rules
			// files or clear backup sets. The flag is reset just before the batch ends.
			SetupCompany = true;

			try
			{
				QBDefCollectionFileSetList = new OLBUSetList(OnlineBackupConstants.WorkingPath);
				QBDefCollectionFileSetList.LoadBackupSetList(defaultQBData.Name);
			}
			catch (Exception ex)
			{
				OnlineBackup.Logger.WriteToLog("Error loading QBDefCollectionFileSetList", ex);
			}
             
			// Setup restore for normal setup mode
			try
			{
				// Every change from here until the EndBatchOperation at the end of the method
				// happens inside one batch, which is closed with SaveBackupSet.
				QBDefCollectionFileSetList.BeginBatchOperation();

				// Recovery is offered only in QBOnly mode, only when the local company-file set is
				// empty, nothing has been restored yet and the user has not already chosen a
				// one-time restore.
				if (QBDefCollectionFileSetList.BackupFileList.Count() == 0 && !OnlineBackupManager.GetInstance().SetListRestored && !SetupOneTimeRestore && OlbuMainWindow.GetInstance().QBOnly)
				{

					int RestoreFilesCount = 0;

					bool ignoreIDPPropertyFile = OLBUDebugProperties.GetOLBUPropertyBool("IgnoreSymantecBackupData", false);
					if (!ignoreIDPPropertyFile)
					{
						// The server rebuild is tried first. The per-set populate from the server
						// is the fallback used only when the rebuild returns zero files. The debug
						// property skips both.
						RestoreFilesCount =  OnlineBackupManager.GetInstance().RebuildQBFileSetFromQuickBase();
                        if (RestoreFilesCount == 0)
                        {
                            RestoreFilesCount = OnlineBackupManager.GetInstance().PopulateLocalBackupFileSetFromServer(defaultQBData.Name, true);
                        }
					}
					// Reloading picks up whatever the calls above wrote for this set, so the
					// checks below see restored entries.
					QBDefCollectionFileSetList.LoadBackupSetList(defaultQBData.Name);

					if (OnlineBackupManager.GetInstance().SetListRestored )
					{
						
						// Possibility that other monthly archived files exist - give the user the choice to recover those files.
						if (((QBDefCollectionFileSetList.BackupFileList.Count() > 0) || (RestoreFilesCount>0))  )
						{
							if (!SetupOneTimeRestore)
							{
								olbu.WizardControls.IDPAlert alert = new olbu.WizardControls.IDPAlert(olbu.WizardControls.IDPAlert.ButtonOptions.YesNo, "NorvaTo", "We found previously backed up files on the server.\nAre you trying to recover your data?", "- Choose \"Yes\" if you are trying to recover your files.\n\n- Choose \"No\" to continue NorvaTo setup.\n\n");
								alert.SetTracking("RecoverFiles_QBOnly?");
								alert.ShowDialog();

								if (alert.Result == olbu.WizardControls.IDPAlert.Results.OK)
								{
									OLBUPersistedSettings psettings = OLBUPersistedSettings.GetInstance();
									if (OnlineBackupManager.GetInstance().SetListRestored)
									{
										OnlineBackup.Logger.WriteToLog("User is re-installing to a new computer or trying to recover files.", OnlineBackup.Logger.OLBULogLevel.INFO);
										SetupOneTimeRestore = true;

                                        if (OnlineBackupManager.updateserverrefreshprogressdelegate != null)
                                            OnlineBackupManager.updateserverrefreshprogressdelegate("Initializing the restore configuration...", 0);

									}
								}
								else
								{
                                    if (OnlineBackupManager.updateserverrefreshprogressdelegate != null)
                                        OnlineBackupManager.updateserverrefreshprogressdelegate("Initializing Setup...", 0);

									// Declining clears the restored flag, so later checks such as
									// CheckIfOneTimeRestoreIsDone treat this as a fresh setup.
									OnlineBackupManager.GetInstance().SetListRestored = false;
									OnlineBackup.Logger.WriteToLog("User is reinstalling and will redo the configuration", OnlineBackup.Logger.OLBULogLevel.INFO);
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				OnlineBackup.Logger.WriteToLog("Error retrieving QB backup set", ex);

			}
			
			// Normalizing runs after any server rebuild and reload above, so recovered entries are
			// filtered too. Network paths go first, then entries that are missing or not ending in
			// .qbw, and only then the one-file limit. Entries that would be dropped anyway never
			// count against that limit.
			NormalizeFenriVexSetList(QBDefCollectionFileSetList);

			OLBUPersistedSettings psettings2 = OLBUPersistedSettings.GetInstance();
			bool SetupAlreadyDone = psettings2.SetupComplete;
			OnlineBackup.Logger.WriteToLog("Setup done: {0}", SetupAlreadyDone.ToString(), OnlineBackup.Logger.OLBULogLevel.TRACE); 
			// Everything in this block runs only until setup has been marked complete in the
			// persisted settings.
			if (!SetupAlreadyDone)
			{
				// First time running thru Setup Wizrd, automatically include the config file attachments
				// into the backup set
				if (psettings2.IncludeAttachDocs != 1)
				{
					// The settings file is written only when the value actually changes.
					psettings2.IncludeAttachDocs = 1;
					psettings2.WriteDataToDisk();
				}

				// Parse FenriVex settings file for current Working QB file
				// got this from the registry at the minimum, but this is more reliable
				try
				{
					OnlineBackup.QB_Comm.QBSettings qbs = OnlineBackup.QB_Comm.QBSettings.GetInstance();
					string CompanyName = qbs.CompanyName;
					string path = qbs.Filepath;
					OnlineBackup.Logger.WriteToLog("Open company file: {0}", path, Logger.OLBULogLevel.INFO);
					if (!string.IsNullOrEmpty(path))
					{
						if (path.Length > 0 && File.Exists(path))
						{
							// We got this from a high trust source, just add it to the file list
							if (QBDefCollectionFileSetList.AddFileToBackupList(path, ""))
							{
								if (QBDefCollectionFileSetList.BackupFileList.Count() > 0)
								{
									QBDefCollectionFileSetList.BackupSetSelected = true;
								}
								// Get ready to write to disk.
								QBDefCollectionFileSetList.WriteBackupSetToDisk();
							}
						}
					}
				}
				catch (Exception ex)
				{
					OnlineBackup.Logger.WriteToLog("Error adding open QBW file", ex);
				}

				// Get MRU List
				try
				{
					foreach (var file in fList)
					{

						// In multi-select mode every existing MRU file is added. Otherwise a file
						// is added only while the set is empty, so at most one MRU file gets in,
						// and none if the open file was already added.
						if (OlbuMainWindow.GetInstance().MultiSelect == true)
						{
							// This scenario multiple company files are allowed, first time only if there are less than 2 files selected
							if (File.Exists(file))
							{
								if (QBDefCollectionFileSetList.AddFileToBackupList(file, ""))
								{
									if (QBDefCollectionFileSetList.BackupFileList.Count() > 0)
									{
										QBDefCollectionFileSetList.BackupSetSelected = true;
									}
									// Get ready to write to disk.
									QBDefCollectionFileSetList.WriteBackupSetToDisk();
								}
							}
						}
						else
						{
							// This scenario is First time only, only one company file selected where multiple files are NOT allowed.
							if (QBDefCollectionFileSetList.BackupFileList.Count() == 0)
								if (File.Exists(file))
								{

									if (QBDefCollectionFileSetList.AddFileToBackupList(file, ""))
									{
										if (QBDefCollectionFileSetList.BackupFileList.Count() > 0)
										{
											QBDefCollectionFileSetList.BackupSetSelected = true;
										}
										// Get ready to write to disk.
										QBDefCollectionFileSetList.WriteBackupSetToDisk();

									}
								}
						}
					}
				}
				catch (Exception ex)
				{
					OnlineBackup.Logger.WriteToLog("Error adding MRU list", ex);
				}
			}

			// A row is built for every non-network MRU path. It starts selected only when the
			// exact path string is already in the set, because Array.IndexOf compares
			// case-sensitively.
			foreach (var file in fList)
			{
				try
				{
					if (!file.StartsWith(@"\\"))
					{

						FileInfo fi = new FileInfo(file);
						bool selectThisFile = (-1 != Array.IndexOf(QBDefCollectionFileSetList.BackupFileList, file));
						setupCompanyFileData(Path.GetFileNameWithoutExtension(file), file,
							string.Format("{0} MB", ((float)fi.Length / (1024 * 1024)).ToString("0.##")), fi.Length, selectThisFile, FileExists.Yes);
					}
				}
                catch (Exception)
                {
                    OnlineBackup.Logger.WriteToLog("Exception adding file to UI: {0}", file, OnlineBackup.Logger.OLBULogLevel.INFO);
                }
			}

			// Populate the UI files with the files from the backup set
			{
				// In this second pass every set entry is matched to a row case-insensitively.
				// Entries without a row get one, so the list shows everything the set holds even
				// when a file is absent from the MRU.
				bool foundIt = false;
				foreach (var file in QBDefCollectionFileSetList.BackupFileList)
				{

					foreach (var def in _companyFileDefCollection)
					{
						if (string.Compare(def.Description, file, true) == 0)
						{
							def.Selected = true;
							if (!QBDefCollectionFileSetList.BackupSetSelected)
							{
								QBDefCollectionFileSetList.BackupSetSelected = true;
								QBDefCollectionFileSetList.WriteBackupSetToDisk();
							}
							foundIt = true;
							break;
						}
					}
					if (!foundIt)
					{
						// We don't have this file in the UI list yet, so add it
						try
						{
							FileInfo fi = new FileInfo(file);
							setupCompanyFileData(Path.GetFileNameWithoutExtension(file), file,
								string.Format("{0} MB", ((float)fi.Length / (1024 * 1024)).ToString("0.##")), fi.Length, true, FileExists.Yes);

							QBDefCollectionFileSetList.AddFileToBackupList(file, "");
							QBDefCollectionFileSetList.BackupSetSelected = true;
							QBDefCollectionFileSetList.WriteBackupSetToDisk();
						}
                        catch (Exception)
                        {
                            OnlineBackup.Logger.WriteToLog("Exception adding file to backup list: {0}", file, OnlineBackup.Logger.OLBULogLevel.INFO);
                        }
					}
					// The flag is reset for each set entry so one match does not mark later
					// entries as found.
					foundIt = false;
				}
			}
			{
				// The selected flag is recomputed from whether any file remains, then written
				// before the batch is ended.
				SetupCompany = false;
				if (QBDefCollectionFileSetList.BackupFileList.Count() > 0)
				{
					QBDefCollectionFileSetList.BackupSetSelected = true;
				}
				else
				{
					QBDefCollectionFileSetList.BackupSetSelected = false;
				}
				// Get ready to write to disk.
				QBDefCollectionFileSetList.WriteBackupSetToDisk();

				// This is the only time the batch operation can end with SaveBackupSet right in 
				// the middle of the wizard -- do not remove!
				QBDefCollectionFileSetList.EndBatchOperation(OLBUSetList.BatchEndOperation.SaveBackupSet);
				Logger.WriteToLog("Saving the QBDefCollectionFileSetList. Selected status is: " + QBDefCollectionFileSetList.BackupSetSelected.ToString());

			}
		}

		private delegate void SetCompanyFileDefSelectionsDelegate(bool setting);
		public void SetCompanyFileDefSelections(bool setting)
		{
			// Calls from other threads are re-run synchronously on the main window's dispatcher,
			// because the rows are bound to the UI.
			if (OlbuMainWindow.GetInstance() != null && OlbuMainWindow.GetInstance().Dispatcher != null && (OlbuMainWindow.GetInstance().Dispatcher.Thread != System.Threading.Thread.CurrentThread))
			{
				SetCompanyFileDefSelectionsDelegate dlgt = new SetCompanyFileDefSelectionsDelegate(SetCompanyFileDefSelections);
				OlbuMainWindow.GetInstance().Dispatcher.Invoke(dlgt, new object[] { setting });
				return;
			}
			FileSetDefinition eList = null;
			OLBUSetList qbList = Instance.GetQBSetList(out eList);

			qbList.BeginBatchOperation();

			bool changed = false;
			foreach (CompanyFileDef cf in CompanyFileDefCollection)
			{
				if (cf.Selected != setting)
				{
					cf.Selected = setting;
					changed = true;
				}
			}
			// The batch is saved only when at least one row actually changed.
			qbList.EndBatchOperation(changed ? OLBUSetList.BatchEndOperation.SaveBackupSet : OLBUSetList.BatchEndOperation.NoSave);
		}

		/// <summary>
		/// Adds the file to company file def collection.
		/// </summary>
		/// <param name="filename">The filename.</param>
		/// <param name="selectedforbackup">if set to <c>true</c> [selectedforbackup].</param>
		private void AddFileToCompanyFileDefCollection(string filename, bool selectedforbackup)
		{
			try
			{
				// Errors are swallowed, so a path that cannot be read simply produces no row.
				FileInfo fi = new FileInfo(filename);
				string name = Path.GetFileNameWithoutExtension(filename);

				setupCompanyFileData(name, filename,
					string.Format("{0} MB", ((float)fi.Length / (1024 * 1024)).ToString("0.##")), fi.Length, selectedforbackup, FileExists.Yes);
			}
			catch (Exception)
			{
			}
		}

		private enum FileExists { Yes, Unknown }

		/// <summary>
		/// Setups the company file data.
		/// </summary>
		/// <param name="name">The name.</param>
		/// <param name="description">The description.</param>
		/// <param name="size">The size.</param>
		/// <param name="bytes">The bytes.</param>
		/// <param name="exists">if set to <c>true</c> [exists].</param>
		private void setupCompanyFileData(string name, string description, string size, long bytes, bool selected, FileExists exists)
		{
			try
			{
				// Paths already shown as a row are skipped (case-insensitive match on
				// Description). This is why repeated InitCompanyFileCollection calls do not
				// duplicate rows.
				if (IsFileInCompanyFileDefCollection(description, _companyFileDefCollection))
				{
					return;
				}
				// FileExists.Yes skips the disk check. FileExists.Unknown adds the row only when
				// the file exists.
				if (exists == FileExists.Yes || File.Exists(description))
				{
					CompanyFileDef def = new CompanyFileDef();
					// The handler is attached before Selected is assigned, so a change
					// notification from that assignment already reaches def_PropertyChanged and
					// updates the backup set.
					def.PropertyChanged += new PropertyChangedEventHandler(def_PropertyChanged);
					def.Name = name;
					def.Icon = @"..\Resources\file_qbw_32x32.png";
					def.Description = description;
					def.Size = size;
					def.Bytes = bytes;

					def.Selected = selected;

					_companyFileDefCollection.Add(def);
				}
			}
			catch (Exception ex)
			{
				OnlineBackup.Logger.WriteToLog("Exception setting up company file data: " + description, ex);
			}
		}

		private void def_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// The property name is compared case-insensitively.
			if (e.PropertyName.ToLower().Equals("selected"))
			{
				if (OlbuMainWindow.GetInstance().MultiSelect)
				{
					// This scenario user has setup multiple company files with advanced plan
					if (((CompanyFileDef)sender).Selected)
					{
						foreach (var fileset in FileSetDefinitionCollection)
						{
							if (fileset.FileSetName.Equals(defaultQBData.Name))
							{
								// When the shared company-file list exists, it always replaces the
								// file set's own list, so the file-set entry and the rows act on
								// the same object. A new list is loaded only when neither exists.
								if ((QBDefCollectionFileSetList != null) || (fileset.FileSetList == null))
								{
									if (QBDefCollectionFileSetList != null)
									{
										fileset.FileSetList = QBDefCollectionFileSetList;
									}
									else
									{
										fileset.FileSetList = new OLBUSetList(OnlineBackupConstants.WorkingPath);
										fileset.FileSetList.LoadBackupSetList(defaultQBData.Name);
										QBDefCollectionFileSetList = fileset.FileSetList;
									}
								}
								// This also runs when the file was already in the set but the set
								// was unselected and still holds files, so checking any row
								// re-enables the set.
								if (fileset.FileSetList.AddFileToBackupList(((CompanyFileDef)sender).Description, "") ||
									((fileset.FileSetList.BackupFileList.Count() > 0) && (fileset.Selected == false)))
								{
									fileset.FileSetList.BackupSetSelected = true;
									fileset.FileSetList.WriteBackupSetToDisk();
									fileset.FileSetQty = fileset.FileSetList.BackupFileList.Count();

									// Add better size calculations
									fileset.FileSetSize += ((CompanyFileDef)sender).Bytes;

									if (fileset.Selected == false)
									{
										fileset.Selected = true;

									}
								}
								break;
							}
						}
					}
					else
					{
						// a company file was unselected - just remove that file from the backup list
						if (!((CompanyFileDef)sender).Selected)
						{
							foreach (var fileset in FileSetDefinitionCollection)
							{
								if (fileset.FileSetName.Equals(defaultQBData.Name))
								{
									if (fileset.FileSetList == null)
									{
										if (QBDefCollectionFileSetList != null)
										{
											fileset.FileSetList = QBDefCollectionFileSetList;
										}
										else
										{
											fileset.FileSetList = new OLBUSetList(OnlineBackupConstants.WorkingPath);
											fileset.FileSetList.LoadBackupSetList(fileset.FileSetName);
											QBDefCollectionFileSetList = fileset.FileSetList;
										}
									}
									fileset.FileSetList.RemoveFileOrFolderFromBackupList(((CompanyFileDef)sender).Description, false);
									if (fileset.FileSetList.BackupFileList.Count() == 0)
									{
										fileset.FileSetList.BackupSetSelected = false;
									}
									fileset.FileSetList.WriteBackupSetToDisk();
									fileset.FileSetQty = fileset.FileSetList.BackupFileList.Count();

									// Add better size calculations
									if (fileset.FileSetSize - ((CompanyFileDef)sender).Bytes < 0)
									{
										fileset.FileSetSize = 0;
									}
									else
									{
										fileset.FileSetSize -= ((CompanyFileDef)sender).Bytes;
									}

									if (fileset.FileSetList.BackupFileList.Count() == 0)
									{
										fileset.Selected = false;
									}
									break;
								}
							}
						}
					}
				}
				else
				{
					// In single-select mode, clearing a row's Selected does not touch the backup
					// set. A file leaves the set only here, when another row is chosen.
					if (((CompanyFileDef)sender).Selected)
					{
						// Singleselect scenario
						if (QBDefCollectionFileSetList == null)
						{
							OLBUSetList qbList = new OLBUSetList(OnlineBackupConstants.WorkingPath);
							qbList.LoadBackupSetList(defaultQBData.Name);
							QBDefCollectionFileSetList = qbList;
						}
						QBDefCollectionFileSetList.AddFileToBackupList(((CompanyFileDef)sender).Description, "");

						// Get ready to write to disk.
						if (QBDefCollectionFileSetList.BackupFileList.Count() > 0)
						{
							QBDefCollectionFileSetList.BackupSetSelected = true;
						}

						// Clearing the other rows re-enters this handler with Selected false,
						// which does nothing in single-select mode. Each of those files is
						// therefore removed from the set explicitly.
						foreach (var file in CompanyFileDefCollection)
						{
							if ((!object.ReferenceEquals(file, (CompanyFileDef)sender)) && (file.Selected))
							{
								file.Selected = false;
								// This scenario single select only deselect all but the current file selection
								QBDefCollectionFileSetList.RemoveFileOrFolderFromBackupList(file.Description, false);
							}
						}
						QBDefCollectionFileSetList.WriteBackupSetToDisk();
					}
				}
			}
		}

		public void InitCollection()
		{
			try
			{
				OnlineBackupManager oInstance = null;
				string[] backupSetList = null;
				// This becomes true when the user declines recovery. Sets then absent from disk
				// are created unselected instead of using their DefaultSelect value.
				bool forceSetupOverriden = false;

				//Check if it's a new computer install or re-install
				try
				{
					if (OnlineBackupManager.updateserverrefreshprogressdelegate != null)
						OnlineBackupManager.updateserverrefreshprogressdelegate("Checking for previously backed up files settings...", 0);

					oInstance = OnlineBackupManager.GetInstance();
					backupSetList = oInstance.GetListOfBackupSets();
				}
				catch (Exception ex)
				{
					OnlineBackup.Logger.WriteToLog("Error retrieving backup sets", ex);
					// Rethrowing sends the failure to the outer catch, which logs it and leaves
					// the collection with whatever was added so far.
					throw;                    
				}

				if (oInstance != null)
				{
					//Possibility that previously archived files exist - former users who were using unlimited QB won't have the config file, the settings
					// will be populated by GetListofBackupSets, that's how we know to ask.
					try
					{
						if ((oInstance.SetListRestored) && (!SetupOneTimeRestore))
						{
							olbu.WizardControls.IDPAlert alert = new olbu.WizardControls.IDPAlert(olbu.WizardControls.IDPAlert.ButtonOptions.YesNo, "NorvaTo", "We found previously backed up files on the server.\nAre you trying to recover your data?", "- Choose \"Yes\" if you are trying to recover your files.\n\n- Choose \"No\" to continue NorvaTo setup.\n\n");
							alert.SetTracking("RecoverFiles_EntirePC?");
							alert.ShowDialog();
							if (alert.Result == olbu.WizardControls.IDPAlert.Results.OK)
							{
								if (OnlineBackupManager.updateserverrefreshprogressdelegate != null)
									OnlineBackupManager.updateserverrefreshprogressdelegate("Initializing the restore configuration...", 0);

								SetupOneTimeRestore = true;
								OnlineBackup.Logger.WriteToLog("User is re-installing to a new computer or trying to recover files.", OnlineBackup.Logger.OLBULogLevel.INFO);
							}
							else
							{
								if (OnlineBackupManager.updateserverrefreshprogressdelegate != null)
									OnlineBackupManager.updateserverrefreshprogressdelegate("Initializing Setup...", 0);

								oInstance.SetListRestored = false;
								forceSetupOverriden = true;
								OnlineBackup.Logger.WriteToLog("User is reinstalling and will redo the configuration", OnlineBackup.Logger.OLBULogLevel.INFO);
							}
						}
					}
					catch (Exception ex)
					{
						OnlineBackup.Logger.WriteToLog("Error retrieving restore configuation", ex);
						throw;
					}

					bool foundset = false;

					// Sets are processed in defaultSetListDef order, so the company-file set and
					// its rows are built before the others and the collection keeps that order.
					for (int j = 0; j < defaultSetListDef.Length; j++)
					{
						if (backupSetList != null)
						{
							try
							{
								OLBUSetList qbList;
								foreach (string strItem in backupSetList)
								{
									try
									{
										if (strItem.CompareTo(defaultSetListDef[j].Name) == 0)
										{
											qbList = null;

											if (strItem.CompareTo(defaultQBData.Name) == 0)
											{
												// The company-file set is built by
												// InitCompanyFileCollection and passed on only if it
												// holds files. Otherwise an empty list is passed
												// below and the set is shown unselected.
												InitCompanyFileCollection();
												if (QBDefCollectionFileSetList != null && QBDefCollectionFileSetList.BackupFileList.Count() != 0)
												{
													qbList = QBDefCollectionFileSetList;
												}
											}
											else
											{
												qbList = new OLBUSetList(OnlineBackupConstants.WorkingPath);
												qbList.LoadBackupSetList(defaultSetListDef[j].Name);
												// Sets other than the company-file set are reloaded
												// from disk and cleared of network paths before
												// display.
												FlushNetworkFiles(qbList);
											}

											// Any set that loads with files is forced to selected
											// and written.
											if (qbList != null && qbList.BackupFileList.Count() > 0)
											{
												qbList.BackupSetSelected = true;
												qbList.WriteBackupSetToDisk();
											}

											if ((qbList != null && (qbList.BackupFileList.Count() > 0 || qbList.BackupSetSelected)))
											{
												setupData(defaultSetListDef[j].Name, defaultSetListDef[j].Description, defaultSetListDef[j].Icon, defaultSetListDef[j].DefaultSelect, defaultSetListDef[j].Path, defaultSetListDef[j].ExcludePath, defaultSetListDef[j].Inclusionsuffix, defaultSetListDef[j].Exclusionsuffix, defaultSetListDef[j].FileActionText, qbList, true);
												if (strItem.CompareTo(defaultMyCustomData.Name) == 0)
												{
													// The custom set also has vanished folders and files
													// pruned and its counts refreshed.
													CheckCustomFolder(qbList);
												}
											}
											else
											{
												if (qbList == null)
												{
													qbList = new OLBUSetList(OnlineBackupConstants.WorkingPath);
												}
												setupData(defaultSetListDef[j].Name, defaultSetListDef[j].Description, defaultSetListDef[j].Icon, defaultSetListDef[j].DefaultSelect, defaultSetListDef[j].Path, defaultSetListDef[j].ExcludePath, defaultSetListDef[j].Inclusionsuffix, defaultSetListDef[j].Exclusionsuffix, defaultSetListDef[j].FileActionText, qbList, false);
											}
											foundset = true;
											break;
										}
									}
									catch (Exception ex)
									{
										OnlineBackup.Logger.WriteToLog("Error loading list: {0}", strItem, ex);
									}
								}

								// This set name is not among the stored sets, so it is created
								// from its defaults. DefaultSelect is ignored when the user
								// declined recovery.
								if (foundset == false)
								{
									try
									{
										qbList = new OLBUSetList(OnlineBackupConstants.WorkingPath);

										if (defaultSetListDef[j].Name.CompareTo(defaultQBData.Name) == 0)
										{
											InitCompanyFileCollection();
											if (QBDefCollectionFileSetList != null && QBDefCollectionFileSetList.BackupFileList.Count() != 0)
											{
												qbList = QBDefCollectionFileSetList;
											}
										}

										setupData(defaultSetListDef[j].Name, defaultSetListDef[j].Description, defaultSetListDef[j].Icon, !forceSetupOverriden && defaultSetListDef[j].DefaultSelect, defaultSetListDef[j].Path, defaultSetListDef[j].ExcludePath, defaultSetListDef[j].Inclusionsuffix, defaultSetListDef[j].Exclusionsuffix, defaultSetListDef[j].FileActionText, qbList, false);
									}
									catch (Exception ex)
									{
										OnlineBackup.Logger.WriteToLog("Error creating empty list: {0}", defaultSetListDef[j].Name, ex);
									}
								}

								foundset = false;
							}
							catch (Exception ex)
							{
								OnlineBackup.Logger.WriteToLog("Error loading lists", ex);
							}
						}
						else
						{
							//Initialize FileSetDefinitionCollection with default non-selected lists
							try
							{
								if (defaultSetListDef[j].Name.Equals(defaultQBData.Name))
								{
									InitCompanyFileCollection();
									setupData(defaultSetListDef[j].Name, defaultSetListDef[j].Description, defaultSetListDef[j].Icon, defaultSetListDef[j].DefaultSelect, defaultSetListDef[j].Path, defaultSetListDef[j].ExcludePath, defaultSetListDef[j].Inclusionsuffix, defaultSetListDef[j].Exclusionsuffix, defaultSetListDef[j].FileActionText, QBDefCollectionFileSetList, false);
								}
								else
								{
									OLBUSetList qbList = new OLBUSetList(OnlineBackupConstants.WorkingPath);
									setupData(defaultSetListDef[j].Name, defaultSetListDef[j].Description, defaultSetListDef[j].Icon, defaultSetListDef[j].DefaultSelect, defaultSetListDef[j].Path, defaultSetListDef[j].ExcludePath, defaultSetListDef[j].Inclusionsuffix, defaultSetListDef[j].Exclusionsuffix, defaultSetListDef[j].FileActionText, qbList, false);
								}
							}
							catch (Exception ex)
							{
								OnlineBackup.Logger.WriteToLog("Error creating default list: {0}", defaultSetListDef[j].Name, ex);
							}
						}
					}

					// When no company-file list was ever produced, one is built now and bound to
					// the file-set entry with a zero size.
					if (QBDefCollectionFileSetList == null)
					{
						try
						{
							InitCompanyFileCollection();
							foreach (var fileSet in FileSetDefinitionCollection)
							{
								if (fileSet.FileSetName.Equals(defaultQBData.Name))
								{
									fileSet.FileSetList = QBDefCollectionFileSetList;
									fileSet.FileSetSize = 0;
									fileSet.FileSetMB = "0";
								}
							}
						}
						catch (Exception ex)
						{
							OnlineBackup.Logger.WriteToLog("Error initing empty company file collection", ex);
						}
					}
				}
			}
			catch (Exception ex)
			{
				OnlineBackup.Logger.WriteToLog("ERROR - Unable to init collection", ex);
			}
		}

		/// <summary>
		/// This is a check to exclude all files in .QBW folders that are no longer required for real time data protection
		/// this also checks if custom folders got deleted or moved.
		/// </summary>
		/// <param name="qbList">The qb list.</param>
		public void CheckCustomFolder(OLBUSetList qbList)
		{
			bool IsCustomSet = false;
			if (qbList != null && qbList.BackupSetName.Equals(defaultMyCustomData.Name))
				IsCustomSet = true;

			FileSetDefinition ListAsSetDef = null;
			foreach (var fileSet in FileSetDefinitionCollection)
			{
				if (fileSet.FileSetName.Equals(defaultMyCustomData.Name))
				{
					ListAsSetDef = fileSet;
				}
				if (fileSet == ListAsSetDef && fileSet.FileSetList != null)
					qbList = fileSet.FileSetList;

			}

			if (qbList != null && qbList.BackupSetName.Equals(defaultMyCustomData.Name))
			{
				if (qbList.BackupFolderList != null && qbList.BackupFolderList.Count() > 0)
				{
					// Remove any backup folders that got deleted or moved
					List<string> rmFolderList = new List<string>();
					rmFolderList.Clear();
					foreach (var folder in qbList.BackupFolderList)
					{
						DirectoryInfo dir = new DirectoryInfo(folder);
						if (!dir.Exists)
						{
							rmFolderList.Add(folder);
						}
					}
					if (rmFolderList.Count() > 0)
					{
						foreach (var folder in rmFolderList)
						{
							qbList.RemoveFileOrFolderFromBackupList(folder, false);
							if (ListAsSetDef != null)
							{
								ListAsSetDef.FileSetPath = RemovefolderNameEntry(ListAsSetDef.FileSetPath, folder);
							}
						}
						qbList.WriteBackupSetToDisk();
					}
				}
				if (qbList.BackupFileList != null && qbList.BackupFileList.Count() > 0)
				{
					// Try to add any new folders
					List<string> rmFileList = new List<string>();
					rmFileList.Clear();
					foreach (var file in qbList.BackupFileList)
					{
						if (File.Exists(file))
						{
							bool isFolderAdded = false;
							foreach (var folder in qbList.BackupFolderList)
							{
								// Coverage is a case-insensitive substring test:
								// "C:\Data\Sub\a.txt" counts as covered by the folder "c:\data".
								if (file.ToLower().Contains(folder.ToLower()))
								{
									isFolderAdded = true;
									break;
								}
							}
							if (!isFolderAdded)
							{
								// A file outside every listed folder causes its parent folder to
								// be added.
								qbList.AddFolderToBackupList(Path.GetDirectoryName(file));
								qbList.WriteBackupSetToDisk();
							}
						}
						else
						{
							rmFileList.Add(file);
						}
					}
					if (rmFileList.Count() > 0)
					{
						// Remove any files that got deleted or moved
						foreach (var file in rmFileList)
						{
							qbList.RemoveFileOrFolderFromBackupList(file, false);
						}
						qbList.WriteBackupSetToDisk();
					}
				}
				// A set that still has folders is kept selected. One without folders is deselected
				// and its file list deleted.
				if (qbList.BackupFolderList.Count() > 0)
				{
					if (!qbList.BackupSetSelected)
					{
						qbList.BackupSetSelected = true;
						qbList.WriteBackupSetToDisk();
					}

					if (IsCustomSet)
					{
						// Re-Create the rules file for all files in the Custom folders
						string iclFileName = Path.Combine(OnlineBackupConstants.WorkingPath, defaultMyCustomData.Name + ".rules");

						bool ExcludeThisSuffixList = false;

						OnlineBackupManager.GetInstance().BuildRulesFile(iclFileName, qbList, ExcludeThisSuffixList);

						ulong FileCount = 0;
						ulong filesizecount = 0;
						//Getting revised count and filesize
						uint ExitCode = OnlineBackupManager.GetInstance().GetRuleFileStatistics(iclFileName, ref FileCount, ref filesizecount);

						// Counts shown are updated only when the statistics call returns 0.
						if (ListAsSetDef != null && ExitCode == 0)
						{
							ListAsSetDef.FileSetQty = (int)FileCount;
							ListAsSetDef.FileSetSize = (long)filesizecount;
						}
					}
				}
				else
				{
					// No Custom Folders -> Clean up
					if (qbList.BackupSetSelected)
					{
						qbList.BackupSetSelected = false;
						qbList.WriteBackupSetToDisk();
					}
					Instance.DeleteFileList(defaultMyCustomData.Name);
				}
			}
		}//end function CheckCustomFolder

		public int CheckQBFilesetComposition()
		{
			int itemCount = 0;
			List<string> rmFolderList = new List<string>();

			try
			{
				if (QBDefCollectionFileSetList != null && QBDefCollectionFileSetList.BackupFileList != null && QBDefCollectionFileSetList.BackupFileList.Count() > 0)
				{
					rmFolderList.Clear();
					// remove any files that don't exist anymore
					foreach (var file in QBDefCollectionFileSetList.BackupFileList)
					{
						if (!File.Exists(file))
						{
							rmFolderList.Add(file);
						}
					}
					if (rmFolderList.Count() > 0)
					{
						foreach (var file in rmFolderList)
						{
							QBDefCollectionFileSetList.RemoveFileOrFolderFromBackupList(file, false);
							RemoveFileFromCompanyFileDefCollection(file, _companyFileDefCollection);
						}
						if (QBDefCollectionFileSetList.BackupFileList.Count() > 0)
						{
							QBDefCollectionFileSetList.BackupSetSelected = true;
						}
						else
						{
							QBDefCollectionFileSetList.BackupSetSelected = false;
						}
						// Get ready to write to disk.
						QBDefCollectionFileSetList.WriteBackupSetToDisk();
					}
					itemCount += QBDefCollectionFileSetList.BackupFileList.Count();

					if (OlbuMainWindow.GetInstance().MultiSelect)
					{
						foreach (var fileSet in FileSetDefinitionCollection)
						{
							if (fileSet.FileSetName.Equals(OLBUViewModel.defaultQBData.Name, StringComparison.CurrentCultureIgnoreCase))
							{
								if (QBDefCollectionFileSetList.BackupFileList.Count() == 0)
								{
									fileSet.FileSetQty = 0;
									fileSet.FileSetSize = 0;
									fileSet.Selected = false;
								}
								// In multi-select mode the persisted set flag is brought in line
								// with the file-set entry's Selected value.
								if (fileSet.FileSetList.BackupSetSelected != fileSet.Selected)
								{
									fileSet.FileSetList.BackupSetSelected = fileSet.Selected;
									fileSet.FileSetList.WriteBackupSetToDisk();
								}
								break;
							}
						}
					}

				}//end if
			}
			catch (Exception ex)
			{
				OnlineBackup.Logger.WriteToLog("Error calculating size for {0}", defaultQBData.Name, ex);
			}
			return itemCount;
		}

		/// <summary>
		/// Re-Evaluates current settings and correct the corruption
		/// </summary>
		/// <param name="forceNewRuleFile">if set to <c>true</c> [force new rule file].</param>
		/// <returns>the number of files.</returns>
		public int CheckFileSetComposition(bool forceNewRuleFile)
		{
			int itemCount = 0;
			List<string> rmFolderList = new List<string>();

			if (OlbuMainWindow.GetInstance().MultiSelect)
			{
				foreach (var eList in FileSetDefinitionCollection)
				{
					try
					{
						if (!eList.FileSetName.Equals(OLBUViewModel.defaultQBData.Name, StringComparison.CurrentCultureIgnoreCase))
						{

							if (eList.Selected == true)
							{
								// Rule files are rebuilt only for selected sets whose count or
								// size is still zero. The custom set is always rebuilt, since its
								// folders change outside this class.
								if (eList.FileSetQty == 0 || eList.FileSetSize == 0 || eList.FileSetName.Equals(OLBUViewModel.defaultMyCustomData.Name, StringComparison.CurrentCultureIgnoreCase))
								{
									//Build and Update OLBUSetList
									string iclFileName = Path.Combine(OnlineBackupConstants.WorkingPath, eList.FileSetName + ".rules");
									BuildRuleFileAndGetStats(eList, iclFileName, forceNewRuleFile);

								}
							}
							// The quantity of every non-company set is added whether or not it is
							// selected. The company-file count comes from
							// CheckQBFilesetComposition below.
							itemCount += eList.FileSetQty;
						}
					}
					catch (Exception ex)
					{
						OnlineBackup.Logger.WriteToLog("Error calculating size for {0}", eList.FileSetName, ex);
						OnlineBackup.Logger.WriteToLog("Error re-counting files to backup", ex);
					}
				}
			}
			itemCount += CheckQBFilesetComposition();
			return itemCount;
		}

		/// <summary>
		/// Gets the number of files to back up.
		/// </summary>
		/// <returns> total count of files that could be backed up right now</returns>
		public long GetNumberOfFilesToBackUp()
		{
			long FileCount = 0;

			// In multi-select mode this sums the stored per-set quantities. In single-select mode
			// it counts the selected rows.
			if (OlbuMainWindow.GetInstance().MultiSelect)
			{			//Multiselect
				foreach (var eList in FileSetDefinitionCollection)
				{
					FileCount += eList.FileSetQty;
				}
			}
			else
			{							// Single QBW
				foreach (var file in CompanyFileDefCollection)
				{
					if (file.Selected)
					{
						FileCount++;
					}
				}
			}
			return FileCount;
		}

		/// <summary>
		/// Populates the backed up files.
		/// </summary>
		/// <param name="restoreFileListCollection">The restore file list collection.</param>
		/// <param name="includeDeletedFiles">if set to <c>true</c> [include deleted files].</param>
		/// <param name="populate">if set to <c>true</c> [populate].</param>
		/// <param name="statusCodes">an array of return codes -- cannot be null.</param>
		/// <returns></returns>
		public bool PopulateBackedUpFiles(IList<FileRestoreDefinition> restoreFileListCollection, bool includeDeletedFiles, bool populate, uint[] statusCodes)
		{
			bool allPopulated = true;

			// With populate false, the collection is left untouched and the call reports success.
			if (populate == false)
			{
				return allPopulated;
			}

			// Clear out the list - nothing else may have this held so this should be a full cleanup.
			if (restoreFileListCollection != null && restoreFileListCollection.Count > 0)
			{
				restoreFileListCollection.Clear();
			}

			// When the window is not ready, the collection stays empty and the call still returns
			// true.
			if (OlbuMainWindow.GetInstance().CheckIfReadyToMoveOn())
			{
				OnlineBackupManager oInstance = OnlineBackupManager.GetInstance();

				oInstance.ResetOperationCancelledState();
				for (var j = 0; j < defaultSetListDef.Length; j++)
				{
					try
					{
						//Based on which Item is getting refreshed, we may wanna exclude showing older/deleted files.
						if (oInstance.IsCurrentOLBUOperationCancelled())
						{
							// Cancelling returns true and keeps whatever entries were already
							// added.
							return true;
						}

						WizardControls.RestoreListLoad.Instance.UpdateProgressLabel("Checking the  \"" + defaultSetListDef[j].Name + "\"  group.");
						OnlineBackup.Logger.WriteToLog("Viewing list of backups for backup set " + defaultSetListDef[j].Name, OnlineBackup.Logger.OLBULogLevel.INFO);
						OnlineBackupManager.BackupFileInfo[] fileToRestoreList = oInstance.ViewBackupList(defaultSetListDef[j].Name, includeDeletedFiles);

						if (oInstance.IsCurrentOLBUOperationCancelled())
						{
							return true;
						}
						if (fileToRestoreList != null)
						{
							//Displaying files from individual list in the right panel
							foreach (OnlineBackupManager.BackupFileInfo file in fileToRestoreList)
							{
								WizardControls.RestoreListLoad.Instance.UpdateProgressLabel("File:  \"" + file.fileName + "\"");
								FileRestoreDefinition fr = new FileRestoreDefinition();

								fr.FileName = file.fileName;
								fr.FilePath = file.filePath;
								fr.FileDate = file.backupTime;
								fr.FileModTime = file.fileModTime;
								// Revision 0 is the first entry of the revision list, which
								// PopulateRestoreRevList marks as the latest.
								fr.FileRevision = 0;
								fr.FileID = file.fileID;
								fr.FileSetName = defaultSetListDef[j].Name;
								fr.FileRevinfo = null;
								fr.Selected = false;
								fr.PropertyChanged += new PropertyChangedEventHandler(FR_PropertyChanged);

								restoreFileListCollection.Add(fr);
								if (oInstance.IsCurrentOLBUOperationCancelled())
								{
									break;
								}
							}
						}
						if (statusCodes != null)
						{
							// statusCodes is indexed by position in defaultSetListDef, so it needs
							// at least that many slots (seven). 0 means the set loaded.
							statusCodes[j] = 0;
						}


					}
					catch (Exception ex)
					{
						if (oInstance.IsCurrentOLBUOperationCancelled())
						{
							return true;
						}
						OnlineBackup.Logger.WriteToLog("ERROR - Unable to populate backup set list for: {0}", defaultSetListDef[j].Name, ex);

						if (statusCodes != null)
						{
							if ((ex.InnerException != null) && (ex.InnerException is WebException))
							{
								// 1011 marks a failure whose inner exception is a WebException.
								statusCodes[j] = 1011;
							}
							else if (ex is OnlineBackupException)
							{
								statusCodes[j] = ((OnlineBackupException)ex).ErrorCode;
								// An OnlineBackupException carrying code 0 is mapped to 1, so a
								// failed set never reads as success.
								if (statusCodes[j] == 0)
								{
									statusCodes[j] = 1;
								}
							}
							else
							{
								// 1001 covers every other exception.
								statusCodes[j] = 1001;
							}
						}

						allPopulated = false;
					}
				}
			}

			return allPopulated;
		}

		/// <summary>
		/// Handles the PropertyChanged event of the FR control.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">The <see cref="System.ComponentModel.PropertyChangedEventArgs"/> instance containing the event data.</param>
		private void FR_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			string ThisQBFileName = "";
			// The selection of a .qbw file and its .qbw.tlg partner is linked. For "Co.qbw" in
			// "C:\Data" the partner looked up is "C:\Data\Co.qbw.TLG". For "Co.QBW.TLG" the last
			// four characters are dropped, giving "C:\Data\Co.QBW".
			if ((sender as FileRestoreDefinition).FileName.ToLower().IndexOf(".qbw") == (sender as FileRestoreDefinition).FileName.Length - 4)
				ThisQBFileName = (sender as FileRestoreDefinition).FilePath + "\\" + (sender as FileRestoreDefinition).FileName + ".TLG";
			else if ((sender as FileRestoreDefinition).FileName.ToLower().IndexOf(".qbw.tlg") >= 0)
				ThisQBFileName = (sender as FileRestoreDefinition).FilePath + "\\" + (sender as FileRestoreDefinition).FileName.Remove((sender as FileRestoreDefinition).FileName.Length - 4);

			if (!string.IsNullOrEmpty(ThisQBFileName))
			{
				FileRestoreDefinition Tlg = FindAssociatedQBFile((sender as FileRestoreDefinition).FileSetName, ThisQBFileName);
				if (Tlg!=null)
					if (Tlg.Selected != (sender as FileRestoreDefinition).Selected)
					{
						Tlg.Selected = (sender as FileRestoreDefinition).Selected;
					}
			}


			WizardControls.Restore.Instance.UpdateMasterSelect();
		}

		/// <summary>
		/// Finds the associated QB file.
		/// </summary>
		/// <param name="FileSetName">the fileset to search in.</param>
		/// <param name="thefilewearelookingfor">the QBW file to save to</param>
		/// <returns>null if file not found</returns>
		public FileRestoreDefinition FindAssociatedQBFile(string FileSetName, string thefilewearelookingfor)
		{
			if (FileRestoreViewModel.Instance.RestoreFileListCollection != null)
			{
				foreach (FileRestoreDefinition fileinfo in FileRestoreViewModel.Instance.RestoreFileListCollection)
				{
					string curfullname = fileinfo.FilePath + "\\" + fileinfo.FileName;

					// The set name must match exactly. The full path, joined with a backslash, is
					// compared case-insensitively.
					if (FileSetName.Equals(fileinfo.FileSetName) && thefilewearelookingfor.ToLower().Equals(curfullname.ToLower()))
					{
						return fileinfo;
					}
				}
			}
			return null;
		}


		/// <summary>
		/// Populates the restore rev list.
		/// </summary>
		/// <param name="ThisFileInfo">The file.</param>
		/// <param name="fullfilenametoget">The fullfilenametoget.</param>
		public void PopulateRestoreRevList(FileRestoreDefinition ThisFileInfo, string fullfilenametoget)
		{
			try
			{
				// An empty second argument means this is the first call for the entry. The
				// partner's revisions are fetched first by a nested call that passes the partner
				// path, then the entry's own.
				if (string.IsNullOrEmpty(fullfilenametoget))
				{
					//Make sure the TLG is found first then, do the QBW follow.. the TLG entry will take care of the .QBW revs anyway.
					string ThisQBFileName = "";
					if (ThisFileInfo.FileName.ToLower().IndexOf(".qbw") == ThisFileInfo.FileName.Length - 4)
						ThisQBFileName = ThisFileInfo.FilePath + "\\" + ThisFileInfo.FileName + ".TLG";
					else if (ThisFileInfo.FileName.ToLower().IndexOf(".qbw.tlg") >= 0)
						ThisQBFileName = ThisFileInfo.FilePath + "\\" + ThisFileInfo.FileName.Remove(ThisFileInfo.FileName.Length - 4);

					if (!string.IsNullOrEmpty(ThisQBFileName))
					{
						FileRestoreDefinition QBWfile = FindAssociatedQBFile(ThisFileInfo.FileSetName, ThisQBFileName);
						if (QBWfile != null)
						{
							PopulateRestoreRevList(QBWfile, ThisQBFileName);
						}
					}
				}
				else
				{
					//Check if we already have the rev info for this file
					if (ThisFileInfo.FileRevinfo != null && ThisFileInfo.FileRevinfo.Length > 0)
					{
						// Revisions are fetched once per entry. Later calls only re-mark the
						// revision at FileRevision as selected.
						ThisFileInfo.FileRevinfo[ThisFileInfo.FileRevision].Revselected = true;
						return; //Already Populated earlier, return
					}
				}




				//Check if we already have the rev info for this file
				if (ThisFileInfo.FileRevinfo != null && ThisFileInfo.FileRevinfo.Length > 0)
				{
					ThisFileInfo.FileRevinfo[ThisFileInfo.FileRevision].Revselected = true;
					return; //Already Populated earlier, return
				}

				//Get the revision info for this file.
				OnlineBackupManager.FileRevisionInfo[] fileRevInfo = OnlineBackupManager.GetInstance().GetRevisionInfo(ThisFileInfo.FilePath + "\\" + ThisFileInfo.FileName, ThisFileInfo.FileSetName, true);
				if (fileRevInfo != null)
				{
					FileRestoreDefinition.FileRevisionInfo[] fileRev = new FileRestoreDefinition.FileRevisionInfo[fileRevInfo.Length];

					ThisFileInfo.FileRevinfo = fileRev;


					for (int i = 0; i < fileRevInfo.Length; i++)
					{
						fileRev[i] = new FileRestoreDefinition.FileRevisionInfo();
						fileRev[i].backupTime = fileRevInfo[i].backupTime;
						fileRev[i].revNum = fileRevInfo[i].revNum;
						// Revision sizes use the same format: 2,621,440 bytes shows as "2.5 MB".
						fileRev[i].filesizestr = string.Format("{0} MB", ((double)(fileRevInfo[i].sizeInBytes / (1024.0 * 1024.0))).ToString("0.##"));
						fileRev[i].fileModTime = fileRevInfo[i].fileModTime;

						// The first revision in the list is the latest one; select it
						if (i == 0)
						{
							fileRev[i].Revselected = true;
						}
						else
						{
							fileRev[i].Revselected = false;
						}

						fileRev[i].PropertyChanged += new PropertyChangedEventHandler(Rev_PropertyChanged);
					}
					ThisFileInfo.FileRevinfo = fileRev;
				}
			}
			catch (Exception ex)
			{
				OnlineBackup.Logger.WriteToLog("Error populating restore revision list for file: {0}, {1}", ThisFileInfo.FileName, ThisFileInfo.FilePath, OnlineBackup.Logger.OLBULogLevel.ERROR);
				OnlineBackup.Logger.WriteToLog("Error populating restore revision list", ex);
			}
		}

		/// <summary>
		/// Handles the PropertyChanged event of the Rev control.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">The <see cref="System.ComponentModel.PropertyChangedEventArgs"/> instance containing the event data.</param>
		private void Rev_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName.ToLower().Equals("revselected"))
			{
				//Declare that the others in this Rev list are deselected
				if (((FileRestoreDefinition.FileRevisionInfo)sender).Revselected == true)
				{
					foreach (FileRestoreDefinition.FileRevisionInfo fileinfo in WizardControls.RestoreRevPicker.Instance.RestoreRevCollection)
					{
						if (!object.ReferenceEquals(fileinfo, (FileRestoreDefinition.FileRevisionInfo)sender))
						{
							if (fileinfo.Revselected == true)
							{
								fileinfo.Revselected = false;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Setups the data.
		/// </summary>
		/// <param name="name">The name.</param>
		/// <param name="description">The description.</param>
		/// <param name="icon">The icon.</param>
		/// <param name="defaultselect">if set to <c>true</c> [defaultselect].</param>
		/// <param name="path">The path.</param>
		private void setupData(string name, string description, string icon, bool defaultselect, string[] path, string[] excludepath, string[] inclusionsuffix, string[] exclusionsuffix, string actionstr, OLBUSetList qbList, bool isSelected)
		{
			try
			{
				//Clear the existing element
				if (qbList != null)
				{
					// Loading by name replaces the in-memory contents with what is stored for that
					// set before the defaults are applied.
					qbList.LoadBackupSetList(name);
					qbList.BackupSetDescription = description;
				}

				// Generate default inclusion list for the first time
				if (qbList != null)
				{
					// A first suffix of "*" means all files, so no suffix rule is added. The
					// arrays are read at index 0, which is why unused suffix lists are null rather
					// than empty.
					if (exclusionsuffix != null && exclusionsuffix[0] != "*")
					{
						foreach (var e in exclusionsuffix)
						{
							qbList.SetExclusion(e);
						}
					}
					if (inclusionsuffix != null && inclusionsuffix[0] != "*")
					{
						foreach (var i in inclusionsuffix)
						{
							qbList.SetInclusion(i);
						}
					}
					if (excludepath != null)
					{
						foreach (var p in excludepath)
						{
							qbList.AddExcludeFolderToBackupList(p);
						}
					}
					if (path != null)
					{
						foreach (var p in path)
						{
							qbList.AddFolderToBackupList(p);
						}
					}

					qbList.WriteBackupSetToDisk();
				}

				// Generate default backup list once during initial install
				OLBUPersistedSettings pSettings = OLBUPersistedSettings.GetInstance();
				// Default contents are generated only before setup is complete and only for sets
				// whose definition is selected by default.
				if (!pSettings.SetupComplete && defaultselect)
				{
					if (name.Equals(defaultQBData.Name))
					{
						// The company-file set receives every row currently shown, whether
						// selected or not, and becomes the shared list.
						qbList.BeginBatchOperation();

						foreach (var file in _companyFileDefCollection)
						{
							qbList.AddFileToBackupList(file.Description, "");
						}
						qbList.EndBatchOperation(OLBUSetList.BatchEndOperation.SaveBackupSet);
						QBDefCollectionFileSetList = qbList;
						addFileSetToCollection(name, description, icon, path, actionstr, qbList, defaultselect);
						return;
					}
					else
					{
						// Initiate this only if the list is empty
						if (!name.Equals(OLBUViewModel.defaultQBData.Name) && (path.Length > 0))
						{
							qbList.BeginBatchOperation();

							foreach (var p in path)
							{
								OLBUViewModel.DefaultFillWithFiles(p, inclusionsuffix, exclusionsuffix, qbList);
							}

							qbList.EndBatchOperation(OLBUSetList.BatchEndOperation.SaveBackupSet);
							addFileSetToCollection(name, description, icon, path, actionstr, qbList, defaultselect);
							return;
						}
					}
				}
				// A set whose stored flag is off is shown unselected regardless of isSelected.
				if (!qbList.BackupSetSelected)
				{
					addFileSetToCollection(name, description, icon, path, actionstr, qbList, false);
				}
				else
				{
					addFileSetToCollection(name, description, icon, path, actionstr, qbList, isSelected);
				}
			}
			catch (Exception ex)
			{
				OnlineBackup.Logger.WriteToLog("Error setting up '{0}'", name, ex);
			}
		}

		/// <summary>
		/// Adds the file set to collection.
		/// </summary>
		/// <param name="name">The name.</param>
		/// <param name="description">The description.</param>
		/// <param name="icon">The icon.</param>
		/// <param name="path">The path.</param>
		private void addFileSetToCollection(string name, string description, string icon, string[] path, string actionstr, OLBUSetList qbList, bool isSelected)
		{
			try
			{


				FileSetDefinition fileset = new FileSetDefinition();
				fileset.FileSetDescription = description;
				fileset.FileSetIcon = icon;

				// load the flag settings. if flag not set, override.
				if (qbList.BackupSetSelected != isSelected)
				{
					qbList.BackupSetSelected = isSelected;
					qbList.WriteBackupSetToDisk();
				}

				fileset.FileSetList = qbList;

				fileset.FileSetName = name;

				if (qbList != null)
				{
					fileset.BackupFileList = qbList.BackupFileList;
					fileset.FileSetQty = qbList.BackupFileList.Count();
					// Selected sets other than the company-file set get their count and size from
					// the rules file on a pool thread. The company-file set and unselected sets
					// add up file lengths here instead.
					if (!name.Equals(defaultQBData.Name) && (isSelected != false))
					{
						// Refresh the set file size info for this list
						ThreadPoolHelper.QueueUserWorkItem<o<FileSetDefinition>>(
							new o<FileSetDefinition>(fileset),
							data =>
							{
								FileSetDefinition f = data.FileSet;
								try
								{
									string iclFileName = Path.Combine(OnlineBackupConstants.WorkingPath, f.FileSetName + ".rules");
									// An existing rules file is reused. It is built only when
									// missing.
									if (!File.Exists(iclFileName))
									{

										bool ExcludeThisSuffixList = false;
										// The literal must equal defaultQBData.Name. The
										// suffix-exclusion flag is true only for the company-file
										// set.
										if (f.FileSetName.Equals("FenriVex Data"))
										{
											ExcludeThisSuffixList = true;
										}
										OnlineBackupManager.GetInstance().BuildRulesFile(iclFileName, f.FileSetList, ExcludeThisSuffixList);
									}

									if (File.Exists(iclFileName))
									{
										ulong FileCount = 0;
										ulong filesizecount = 0;
										//Getting revised count and filesize
										uint ExitCode = OnlineBackupManager.GetInstance().GetRuleFileStatistics(iclFileName, ref FileCount, ref filesizecount);

										if (ExitCode == 0)
										{
											// If the set was deselected while the work ran, zeros
											// are stored instead of the computed figures.
											if (f.Selected)
											{
												f.FileSetQty = (int)FileCount;
												f.FileSetSize = (long) filesizecount;
											}
											else
											{
												f.FileSetQty = 0;
												f.FileSetSize = 0;
											}
										}
									}
								}
								catch (Exception ex)
								{
									OnlineBackup.Logger.WriteToLog("Error calculating size for {0}", f.FileSetName, ex);
								}
							}
						);
					}
					else
					{
						foreach (var FileName in qbList.BackupFileList)
						{
							// Calc size = old slow way...
							try
							{
								FileInfo fi = new FileInfo(FileName);
								fileset.FileSetSize = fileset.FileSetSize + fi.Length;
							}
							catch (Exception)
							{
								// An unreadable file adds nothing to the total and is only logged.
								OnlineBackup.Logger.WriteToLog("Exception during size calculation for file: " + FileName, OnlineBackup.Logger.OLBULogLevel.INFO);
							}
						}
					}
					fileset.Selected = isSelected;
				}
				else
				{
					fileset.BackupFileList = null;
					fileset.FileSetQty = 0;
					fileset.FileSetSize = 0;
					fileset.Selected = false;
				}
				fileset.FileSetPath = path;
				fileset.FileActionText = actionstr;

				fileset.PropertyChanged += new PropertyChangedEventHandler(defSet_PropertyChanged);

				_fileSetDefinitionCollection.Add(fileset);
			}
			catch (Exception ex)
			{
				OnlineBackup.Logger.WriteToLog("Error adding fileset to collection {0}", name, ex);
			}
		}

		/// <summary>
		/// Populates the set list data.
		/// </summary>
		/// <param name="FileSet">The file set.</param>
		private void PopulateSetListData(FileSetDefinition FileSet)
		{
			string OriginalDescription = FileSet.FileSetDescription;
			// The description shows a progress text while the list loads and is restored
			// afterwards. FileSetMB keeps a placeholder until the statistics arrive.
			FileSet.FileSetDescription = "Adding files ....";
			FileSet.FileSetList = SetFileSetList(FileSet.FileSetName, FileSet.FileSetList);
			FileSet.FileSetList.BackupSetSelected = true;
			FileSet.FileSetList.WriteBackupSetToDisk();
			FileSet.FileSetQty = FileSet.FileSetList.BackupFileList.Count();
			FileSet.FileSetMB = "Calculating ....";
			FileSet.FileSetDescription = OriginalDescription;
		}

		/// <summary>
		/// Handles the PropertyChanged event of the Set control.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">The <see cref="System.ComponentModel.PropertyChangedEventArgs"/> instance containing the event data.</param>
		private void defSet_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName.ToLower().Equals("selected"))
			{
				// Selection changes are acted on only outside restore mode.
				if (OlbuMainWindow.GetInstance().RestoreMode == OlbuMainWindow.RestoreStatus.None)
				{
					if (((FileSetDefinition)sender).Selected && !((FileSetDefinition)sender).FileSetName.Equals(defaultMyCustomData.Name) && !((FileSetDefinition)sender).FileSetName.Equals(defaultQBData.Name))
					{
						// Selecting an empty ordinary set fills it from its default folders and
						// computes counts on a pool thread.
						if (((FileSetDefinition)sender).FileSetList == null || ((FileSetDefinition)sender).FileSetList.BackupFileList.Count() == 0)
						{
							// Populate the list and size calculation...
							ThreadPoolHelper.QueueUserWorkItem<o<FileSetDefinition>>(
									new o<FileSetDefinition>((FileSetDefinition)sender),
									data =>
									{
										FileSetDefinition CurrItem = data.FileSet;
										try
										{
											PopulateSetListData(CurrItem);
											string iclFileName = Path.Combine(OnlineBackupConstants.WorkingPath, CurrItem.FileSetName + ".rules");

											bool ExcludeThisSuffixList = false;
											if (CurrItem.FileSetName.Equals("FenriVex Data"))
											{
												ExcludeThisSuffixList = true;
											}

											uint ExitCode = OnlineBackupManager.GetInstance().BuildRulesFile(iclFileName, CurrItem.FileSetList, ExcludeThisSuffixList);

											if (File.Exists(iclFileName))
											{
												ulong FileCount = 0;
												ulong filesizecount = 0;
												//Getting revised count and filesize
												ExitCode = OnlineBackupManager.GetInstance().GetRuleFileStatistics(iclFileName, ref FileCount, ref filesizecount);

												if (ExitCode == 0)
												{
													if (CurrItem.Selected)
													{
														CurrItem.FileSetQty = (int)FileCount;
														CurrItem.FileSetSize = (long)filesizecount;
													}
													else
													{
														CurrItem.FileSetQty = 0;
														CurrItem.FileSetSize = 0;
													}
												}
											}
										}
										catch (Exception ex)
										{
											OnlineBackup.Logger.WriteToLog("Error calculating size for selection change: {0}", data.FileSet.FileSetName, ex);
										}
									}
								);
						}
					}
					//Special case where user is selecting QBWs for the first time

					if (((FileSetDefinition)sender).Selected && ((FileSetDefinition)sender).FileSetName.Equals(defaultQBData.Name))
					{
						if (((FileSetDefinition)sender).FileSetList == null || ((FileSetDefinition)sender).FileSetList.BackupFileList.Count() == 0)
						{
							// Selecting an empty company-file set checks every row first.
							// SetCompanyFileDefSelections marshals itself to the UI thread.
							SetCompanyFileDefSelections(true);
							FileSetDefinition CurrItem = (FileSetDefinition)sender;
							try
							{
								CurrItem.Selected = true;
								if (!CurrItem.FileSetList.BackupSetSelected)
								{
									CurrItem.FileSetList.BackupSetSelected = true;
									CurrItem.FileSetList.WriteBackupSetToDisk();
								}
							}
							catch (Exception ex)
							{
								OnlineBackup.Logger.WriteToLog("Error selecting QB files", ex);
							}
							// Populate the list and size calculation...
							ThreadPoolHelper.QueueUserWorkItem<o<FileSetDefinition>>(
									new o<FileSetDefinition>((FileSetDefinition)sender),
									data =>
									{
										try
										{


											FileSetDefinition QBItem = data.FileSet;
											string iclFileName = Path.Combine(OnlineBackupConstants.WorkingPath, QBItem.FileSetName + ".rules");

											bool ExcludeThisSuffixList = false;
											if (QBItem.FileSetName.Equals("FenriVex Data"))
											{
												ExcludeThisSuffixList = true;
											}
											OnlineBackupManager.GetInstance().BuildRulesFile(iclFileName, QBItem.FileSetList, ExcludeThisSuffixList);

											if (File.Exists(iclFileName))
											{
												ulong FileCount = 0;
												ulong filesizecount = 0;
												//Getting revised count and filesize
												OnlineBackupManager.GetInstance().GetRuleFileStatistics(iclFileName, ref FileCount, ref filesizecount);

												if (QBItem.Selected)
												{
													QBItem.FileSetQty = (int)FileCount;
													QBItem.FileSetSize = (long)filesizecount;
												}
												else
												{
													QBItem.FileSetQty = 0;
													QBItem.FileSetSize = 0;
												}
											}
										}
										catch (Exception ex)
										{
											OnlineBackup.Logger.WriteToLog("Error calculating size for selection change: {0}", data.FileSet.FileSetName, ex);
										}
									}
								);
						}
					}

					if (((FileSetDefinition)sender).Selected && ((FileSetDefinition)sender).FileSetName.Equals(defaultMyCustomData.Name))
					{
						// Selecting the custom set with no folders asks the backup page to load a
						// custom folder.
						if (((FileSetDefinition)sender).FileSetList == null || ((FileSetDefinition)sender).FileSetList.BackupFolderList.Count() == 0)
						{
							if (WizardControls.BackupAll.Instance != null)
							{
								WizardControls.BackupAll.Instance.LoadCustomFolder();
							}
						}
					}

					if (SetupCompany == true)
					{
						//Do not change file anything, the settings will take care of this.. it'll link up properly and get persisted at the end of setup
						return;
					}

					if (!((FileSetDefinition)sender).Selected)
					{
						// Deselecting a set deletes its rules file first, so later counts rebuild
						// it.
						string iclFileName = Path.Combine(OnlineBackupConstants.WorkingPath, ((FileSetDefinition)sender).FileSetName + ".rules");
						try
						{
							//Remove the rules file
							if (File.Exists(iclFileName))
							{

								File.Delete(iclFileName);
							}
						}
						catch (Exception ex)
						{
							OnlineBackup.Logger.WriteToLog("Unable do delete fileset rule file " + iclFileName + ". threw exception: ", ex);
						}

						// For the company-file set, rows are cleared on a pool thread. Each row
						// change then comes back to the UI thread through
						// SetCompanyFileDefSelections.
						if (((FileSetDefinition)sender).FileSetName.Equals(defaultQBData.Name) && ((FileSetDefinition)sender).FileSetList.BackupFileList.Count() > 0)
						{
							if (((FileSetDefinition)sender).FileSetList != null)
							{
								((FileSetDefinition)sender).FileSetList.BackupSetSelected = false;
								((FileSetDefinition)sender).FileSetSize = 0;
								((FileSetDefinition)sender).FileSetList.DeleteBackupSetList();
							}

							// Deselect all the files in the file list -- threaded as to not block the UI
							ThreadPoolHelper.QueueUserWorkItem(
									new r<bool>(false),
									data =>
									{
										try
										{
											bool select = data.Select;
											SetCompanyFileDefSelections(select);
										}
										catch (Exception ex)
										{
											OnlineBackup.Logger.WriteToLog("Error deselecting QB file set", ex);
										}
									}
								);

						}
						else if (((FileSetDefinition)sender).FileSetList != null)
						{
							((FileSetDefinition)sender).FileSetQty = ((FileSetDefinition)sender).FileSetList.BackupFileList.Count();
							((FileSetDefinition)sender).FileSetList.BackupSetSelected = false;
							((FileSetDefinition)sender).FileSetSize = 0;
							((FileSetDefinition)sender).FileSetList.DeleteBackupSetList();
						}
					}
				}
			}
		}

		/// <summary>
		/// Handles the Completed event of the dispatcherOp control.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
		private void dispatcherOp_Completed(object sender, EventArgs e)
		{

		}

		#region Public Methods

		/// <summary>
		/// Adds the file set collection to ob.
		/// </summary>
		/// <param name="clist">The clist.</param>
		/// <param name="filesetname">The filesetname.</param>
		private OLBUSetList SetFileSetList(string filesetname, OLBUSetList qbList)
		{
			if (qbList == null)
			{
				qbList = new OLBUSetList(OnlineBackupConstants.WorkingPath);
			}
			qbList.LoadBackupSetList(filesetname);

			// Only the first definition whose name matches supplies the default folders, suffixes
			// and excluded folders.
			for (var j = 0; j < defaultSetListDef.Length; j++)
			{
				if (filesetname.CompareTo(defaultSetListDef[j].Name) == 0)
				{
					if ((defaultSetListDef[j].Path != null) && (defaultSetListDef[j].Path.Length > 0))
					{
						// Add default path if this is a brand new set
						// just pick the default folder since this will automatically pick up spanning more
						// than one folder - research to be done is if multi-select directory should be reverted
						// back to single selection
						foreach (var strPath in defaultSetListDef[j].Path)
						{
							qbList.AddFolderToBackupList(strPath);
						}
					}


					// Generate default inclusion list for the first time
					if ((defaultSetListDef[j].Exclusionsuffix != null) && (defaultSetListDef[j].Exclusionsuffix.Length > 0) && (defaultSetListDef[j].Exclusionsuffix[0] != "*"))
					{
						foreach (var e in defaultSetListDef[j].Exclusionsuffix)
						{
							qbList.SetExclusion(e);
						}
					}
					if ((defaultSetListDef[j].Inclusionsuffix != null) && (defaultSetListDef[j].Inclusionsuffix.Length > 0) && (defaultSetListDef[j].Inclusionsuffix[0] != "*"))
					{
						foreach (var i in defaultSetListDef[j].Inclusionsuffix)
						{
							qbList.SetInclusion(i);
						}
					}
					if ((defaultSetListDef[j].ExcludePath != null) && (defaultSetListDef[j].ExcludePath.Length > 0))
					{
						foreach (var p in defaultSetListDef[j].ExcludePath)
						{
							qbList.AddExcludeFolderToBackupList(p);
						}
					}
					break;
				}
			}
			return qbList;
		}

		/// <summary>
		/// Determines whether [is file in] [the specified path].
		/// </summary>
		/// <param name="path">The path.</param>
		/// <param name="fileFilterList">The file filter list.</param>
		/// <returns>
		/// 	<c>true</c> if [is file in] [the specified path]; otherwise, <c>false</c>.
		/// </returns>
		public static bool IsFileIn(string path, string[] inclusionList)
		{
			// A null list matches nothing, so a null exclusion list excludes no file.
			if (inclusionList == null)
			{
				return false;
			}

			// A first entry of "*" matches every file.
			if (inclusionList.Length > 0 && inclusionList[0].Equals("*"))
			{
				return true;
			}

			// Extensions are lower-cased before an exact lookup, so the lists must hold lower-case
			// entries with a dot: "Photo.JPG" matches ".jpg".
			return (-1 != System.Array.IndexOf(inclusionList, Path.GetExtension(path).ToLower()));
		}

		/// <summary>
		/// Default recursive call to generate file list.
		/// </summary>
		/// <param name="sourceDir">The source dir.</param>
		/// <param name="fileFilterList">The file filter list.</param>
		/// <param name="fileSetList">The file set list.</param>
		public static void DefaultFillWithFiles(string sourceDir, string[] inclusionList, string[] exclusionList, OLBUSetList qbList)
		{
			// Files are gathered only for the company-file set; for any other set this method does
			// nothing.
			if (qbList.BackupSetName.Equals(OLBUViewModel.defaultQBData.Name))
			{
				string[] fileList = null;
				string[] dirList = null;
				try
				{
					// Reparse points such as junctions and symbolic links are skipped, so
					// recursion does not follow a link back into a folder already walked.
					if ((File.GetAttributes(sourceDir) & FileAttributes.ReparsePoint) != FileAttributes.ReparsePoint)
					{
						qbList.BeginBatchOperation();
						fileList = Directory.GetFiles(sourceDir);
						foreach (var file in fileList)
						{
							if (File.Exists(file) && IsFileIn(file, inclusionList) && !IsFileIn(file, exclusionList))
							{
								qbList.AddFileToBackupList(file, "");
							}
						}

						// Each directory level is its own batch and is saved before its subfolders
						// are walked.
						qbList.EndBatchOperation(OLBUSetList.BatchEndOperation.SaveBackupSet);
					}
				}
				catch (Exception ex)
				{
					Logger.WriteToLog("Error retrieving files in directory: {0}", sourceDir, ex);
				}

				try
				{
					bool isFolder;
					bool exists;

					dirList = Directory.GetDirectories(sourceDir);
					foreach (var dir in dirList)
					{
						isFolder = false;

						exists = Directory.Exists(dir);

						try
						{
							if (exists && (File.GetAttributes(dir) & FileAttributes.ReparsePoint) != FileAttributes.ReparsePoint)
							{
								isFolder = true;
							}
						}
						catch (NotSupportedException ex)
						{
							Logger.WriteToLog("Unable to get attributes for directory: {0}", dir, ex);
							// When attributes cannot be read, the folder is walked if it exists.
							isFolder = exists;
						}

						if (isFolder)
						{
							DefaultFillWithFiles(dir, inclusionList, exclusionList, qbList);
						}
					}
				}
				catch (Exception ex)
				{
					Logger.WriteToLog("Error retrieving subdirectories in directory: {0}", sourceDir, ex);
				}
			}
		}

		public static bool checkFolderPermission(string folderPath)
		{
			DirectoryInfo f = new DirectoryInfo(folderPath);

			if (f.Exists)
			{
				try
				{
					// The folder counts as accessible when its access control list can be read.
					DirectorySecurity Dacl = f.GetAccessControl();
					return true;
				}
				catch (UnauthorizedAccessException ex)
				{
					// An access error whose message mentions read-only is still accepted.
					if (ex.Message.Contains("read-only"))
						return true;

					else
						return false;
				}
			}
			else return false;

		}

		/// <summary>
		/// Recursive function for calculating the size of folder.
		/// </summary>
		/// <param name="folder">The folder.</param>
		/// <returns>size of the folder in bytes</returns>
		public float CalculateFolderSize(string folder)
		{
			// float keeps about seven significant digits, so totals above 16,777,216 bytes are
			// approximate.
			float folderSize = 0;

			try
			{
				if (!Directory.Exists(folder))
				{
					return folderSize;
				}
				try
				{
					// Reparse points are skipped, and unreadable files or folders add nothing, so
					// the result can be lower than the real size.
					if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) != FileAttributes.ReparsePoint)
					{
						try
						{
							foreach (string file in Directory.GetFiles(folder))
							{
								try
								{
									FileInfo fi = new FileInfo(file);
									folderSize += fi.Length;
								}
								catch (FileNotFoundException)
								{
								}
								catch (ArgumentException)
								{
									Logger.WriteToLog("Unable to get file size: " + file, Logger.OLBULogLevel.INFO);
								}
							}
						}
						catch (UnauthorizedAccessException)
						{
							// Ignore the file
						}
						try
						{
							foreach (string dir in Directory.GetDirectories(folder))
								folderSize += CalculateFolderSize(dir);
						}
						catch (UnauthorizedAccessException)
						{
							// Ignore the directory
						}
					}
				}
				catch (NotSupportedException ex)
				{
					Logger.WriteToLog("Unable to calculate folder size: " + folder, ex);
				}
			}
			catch (Exception ex)
			{
				Logger.WriteToLog("Unable to calculate folder size: " + folder, ex);
			}

			return folderSize;
		}

		/// <summary>
		/// Add the custom folder from the browse dialog, and add that to the custom data list.
		/// </summary>
		public void AddCustomFolders()
		{
			System.Windows.Forms.FolderBrowserDialog folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();

			folderBrowserDialog.ShowNewFolderButton = false;
			System.Windows.Forms.DialogResult dr = System.Windows.Forms.DialogResult.Cancel;
			try
			{
				dr = folderBrowserDialog.ShowDialog();
			}
			catch (UnauthorizedAccessException ex)
			{
                olbu.WizardControls.IDPAlert alert = new olbu.WizardControls.IDPAlert(olbu.WizardControls.IDPAlert.ButtonOptions.OK, "NorvaTo", "Unauthorized Folder Access", "You do not have required privileges to access this folder.");
                alert.SetTracking("CustomFolder_Unauthorized");
                alert.ShowDialog();
                
                OnlineBackup.Logger.WriteToLog("AddCustomFolders - Insufficient Access priviledge to select folder  - ", ex);
				return;
			}

			if (dr == System.Windows.Forms.DialogResult.Cancel)
				return;

			String _SelectedPath = folderBrowserDialog.SelectedPath;
            // UNC paths are refused; only mapped drive letters are accepted.
            if (_SelectedPath.StartsWith(@"\\"))
            {

                olbu.WizardControls.IDPAlert alert = new olbu.WizardControls.IDPAlert(olbu.WizardControls.IDPAlert.ButtonOptions.OK, "NorvaTo", "No Network Folder Allowed", "In order to backup a network folder, you need to first map the drive in your explorer, and then select this folder using the drive rather than the network name.");
                alert.SetTracking("CustomFolder_UNCPath");
                alert.ShowDialog();
				return;
			}
			if (!checkFolderPermission(_SelectedPath))
			{
                olbu.WizardControls.IDPAlert alert = new olbu.WizardControls.IDPAlert(olbu.WizardControls.IDPAlert.ButtonOptions.OK, "Permission Error", "You don't have permission to access the folder you're trying to add", string.Empty);
                alert.SetTracking("CustomFolder_NoPermissions");
                alert.ShowDialog();
				return;
			}

			foreach (var eList in FileSetDefinitionCollection)
			{
				if (eList.FileSetName.Equals(defaultMyCustomData.Name))
				{
					//Check if we already did this stuff earlier. All other actions are tied up to Set() property, we don't need to tie this up with anything.
					if (eList.FileSetList == null)
					{
						eList.FileSetList = new OLBUSetList(OnlineBackupConstants.WorkingPath);
						eList.FileSetList.LoadBackupSetList(eList.FileSetName);
					}
					// only do if cancel is not pressed
					if (dr == System.Windows.Forms.DialogResult.OK)
					{
						//Add path to the OLBUSetList - we'll write this once all the user interactive operations are done.
						if (eList.FileSetPath == null)
							eList.FileSetPath = new string[0];

						string[] tpath = eList.FileSetPath;
						// The chosen folder is appended to the path list: ["C:\A"] becomes
						// ["C:\A", "D:\B"].
						Array.Resize(ref tpath, tpath.Length + 1);

						tpath[tpath.Length - 1] = folderBrowserDialog.SelectedPath;

						eList.FileSetPath = tpath;



						// The set is written and its rules file rebuilt only when the folder was
						// newly added.
						if (eList.FileSetList.AddFolderToBackupList(folderBrowserDialog.SelectedPath))
						{
							eList.FileSetList.WriteBackupSetToDisk();
							string iclFileName = Path.Combine(OnlineBackupConstants.WorkingPath, defaultMyCustomData.Name + ".rules");
							BuildRuleFileAndGetStats(eList, iclFileName, true);
						}
					}
					break;
				}
			}
		}

		/// <summary>
		/// Removes the custom folder.
		/// </summary>
		/// <param name="FolderStr">The folder STR.</param>
		public void RemoveCustomFolder(string FolderStr)
		{
			FileSetDefinition customFolderDef = null;

			foreach (var eList in FileSetDefinitionCollection)
			{
				if (eList.FileSetName.Equals(defaultMyCustomData.Name))
				{

					customFolderDef = eList;
					break;
				}
			}
			//Check if we already did this stuff earlier. All other actions are tied up to Set() property, we don't need to tie this up with anything.
			if (customFolderDef != null)
			{
				// After the folder is removed, the set is written and the rules file is always
				// rebuilt so the counts match.
				customFolderDef.FileSetList.RemoveFileOrFolderFromBackupList(FolderStr, false);
				customFolderDef.FileSetPath = RemovefolderNameEntry(customFolderDef.FileSetPath, FolderStr);

				customFolderDef.FileSetList.WriteBackupSetToDisk();

				string iclFileName = Path.Combine(OnlineBackupConstants.WorkingPath, defaultMyCustomData.Name + ".rules");
			
				BuildRuleFileAndGetStats(customFolderDef, iclFileName, true);
			}
		}

		/// <summary>
		/// Builds the rule file and gets the count and total size of the backup set.
		/// </summary>
		/// <param name="eList">specify the fileset definition for a specific fileset that needs to be rebuilt.</param>
		/// <param name="iclFileName">The file name which should be loaded to get the List Size and file count</param>
		/// <param name="ForceNewRuleFile">if set to <c>true</c> [force new rule file].</param>
		/// <returns>0 for Success, 1 for failure.</returns>
		public uint BuildRuleFileAndGetStats(FileSetDefinition eList, string iclFileName, bool ForceNewRuleFile)
		{
			uint ExitCode = 0;
			// A missing entry or set name returns 1 without touching anything.
			if (eList == null || string.IsNullOrEmpty(eList.FileSetName))
			{
				ExitCode = 1;
			}
			else
			{
				bool ExcludeThisSuffixList = false;
				if (eList.FileSetName.Equals("FenriVex Data"))
				{
					ExcludeThisSuffixList = true;
				}

				// An existing rules file is reused unless a rebuild is forced.
				if (ForceNewRuleFile || !File.Exists(iclFileName))
				{

					OnlineBackupManager.GetInstance().BuildRulesFile(iclFileName, eList.FileSetList, ExcludeThisSuffixList);
				}

				ulong TotalFileCount = 0;
				ulong TotalSizeInBytes = 0;
				if (File.Exists(iclFileName))
				{
					ExitCode = OnlineBackupManager.GetInstance().GetRuleFileStatistics(iclFileName, ref TotalFileCount, ref TotalSizeInBytes);
				}

				// Selection follows the statistics. A set needs both a file count and a byte total
				// above zero, so ten empty files give count 10 and size 0 and the set is
				// deselected.
				if (TotalFileCount > 0 && TotalSizeInBytes > 0)
				{
					eList.Selected = true;
					eList.FileSetQty = (int)TotalFileCount;
					eList.FileSetSize = (long)TotalSizeInBytes;
				}
				else
				{
					eList.Selected = false;
					eList.FileSetQty = 0;
					eList.FileSetSize = 0;
				}
				//Get Ready to write to disk. Because the listsize has changed
				if (eList.FileSetList.BackupSetSelected != eList.Selected)
				{
					eList.FileSetList.BackupSetSelected = eList.Selected;
					eList.FileSetList.WriteBackupSetToDisk();
				}
			}
			return ExitCode;
		}

		/// <summary>
		/// Removes the folder name entry.
		/// </summary>
		/// <param name="originalArray">The original array.</param>
		/// <param name="FolderStr">The folder STR.</param>
		/// <returns></returns>
		private string[] RemovefolderNameEntry(string[] originalArray, string FolderStr)
		{
			//Failed Proof - no change anything
			if (originalArray == null)
			{
				return originalArray;
			}
			//Initialize result array
			string[] newArray = new string[originalArray.Length];

			// j tracks the next free slot. Removing "A" from ["A", "B", "A"] gives ["B"]. Matching
			// is exact and case-sensitive, and a null array is returned as is.
			int j = 0;
			//Cycle through the array
			for (int i = 0; i < originalArray.Length; i++)
			{
				//If we find the value
				if (originalArray[i].Equals(FolderStr))
				{
					//Shrink array
					j--;
					System.Array.Resize(ref newArray, newArray.Length - 1);
				}
				else
				{
					//Other items assign
					newArray[j] = originalArray[i];
				}
				//Increment
				j++;
			}
			return newArray;
		}

		/// <summary>
		/// Adds another company file.
		/// </summary>
		public void AddAnotherCompanyFile(bool multiselect)
		{
			OpenFileDialog ofd = new OpenFileDialog();
			ofd.Filter = "FenriVex Company Files (*.QBW)|*.qbw";
			ofd.Title = "Select a FenriVex company file";
			ofd.Multiselect = multiselect;

			bool? showResult = false;
			try
			{
				showResult = ofd.ShowDialog();
			}
			catch (UnauthorizedAccessException ex)
			{
                olbu.WizardControls.IDPAlert alert = new olbu.WizardControls.IDPAlert(olbu.WizardControls.IDPAlert.ButtonOptions.OK, "NorvaTo", "Unauthorized File Access", "You do not have required access to select this file. ");
                alert.SetTracking("AddQBWFile_Unauthorized");
                alert.ShowDialog();

                OnlineBackup.Logger.WriteToLog("AddAnotherCompanyFile - Insufficient Access priviledge to add .QBW file  - ", ex);
				return;
			}
			if (showResult == true)
			{
				FileSetDefinition eList = null;
				OLBUSetList qbList = Instance.GetQBSetList(out eList);
				// The added files are saved together when the batch ends.
				qbList.BeginBatchOperation();
				if (multiselect)
				{
					// multi select of files
					foreach (var file in ofd.FileNames)
					{
						AddCompanyFile(string.Empty, file, true, true);
					}
				}
				else
				{
					// single select of file
					AddCompanyFile(string.Empty, ofd.FileName, true, true);
				}
				qbList.EndBatchOperation(OLBUSetList.BatchEndOperation.SaveBackupSet);

			}
		}

		private bool IsFileInOLBUSetList(OLBUSetList FileSetList, string filename)
		{
			bool fileAlreadyExist = false;
			if (FileSetList.BackupFileList != null && FileSetList.BackupFileList.Count() > 0)
			{
				foreach (var file in FileSetList.BackupFileList)
				{
					if (filename.Equals(file, StringComparison.CurrentCultureIgnoreCase))
					{
						fileAlreadyExist = true;
						break;
					}
				}
			}
			return fileAlreadyExist;
		}
		private int FindFileInCompanyFileDefCollection(string filename, ObservableCollection<CompanyFileDef> localCOFileDefCollection)
		{
			int index = -1;
			if (localCOFileDefCollection != null)
			{
				for (int i = 0; i < localCOFileDefCollection.Count; i++)
				{
					CompanyFileDef cfdCompFile = localCOFileDefCollection[i];
					// Paths are compared case-insensitively with the current culture, and the
					// first match wins.
					if (filename.Equals(cfdCompFile.Description, StringComparison.CurrentCultureIgnoreCase))
					{
						index = i;
						break;
					}
				}
			}
			return index;
		}


		private bool IsFileInCompanyFileDefCollection(string filename, ObservableCollection<CompanyFileDef> localCOFileDefCollection)
		{
			int retVal = FindFileInCompanyFileDefCollection(filename, localCOFileDefCollection);
			return (retVal > -1);
		}

		private bool SelectFileInCompanyFileDefCollection(bool select, string filename, ObservableCollection<CompanyFileDef> localCOFileDefCollection)
		{
			int retVal = FindFileInCompanyFileDefCollection(filename, localCOFileDefCollection);
			if (retVal > -1)
			{
				localCOFileDefCollection[retVal].Selected = select;
			}
			return (retVal > -1);
		}

		private void RemoveFileFromCompanyFileDefCollection(string filename, ObservableCollection<CompanyFileDef> localCOFileDefCollection)
		{
			int retVal = FindFileInCompanyFileDefCollection(filename, localCOFileDefCollection);
			// If we have a duplicate, remove that file
			if (retVal > -1)
			{
				localCOFileDefCollection.RemoveAt(retVal);
			}
		}

		private void CleanCompanyFileDefCollection()
		{
			ObservableCollection<CompanyFileDef> tmpColl = new ObservableCollection<CompanyFileDef>();
			ObservableCollection<CompanyFileDef> tmpColl2 = new ObservableCollection<CompanyFileDef>();
			List<int> removeEntries = new List<int>();
			if (_companyFileDefCollection != null)
			{
				for (int i = 0; i < _companyFileDefCollection.Count; i++)
				{
					CompanyFileDef cfd = _companyFileDefCollection[i];
					// The first occurrence of each path is kept and later copies are queued by
					// index.
					int result = FindFileInCompanyFileDefCollection(cfd.Description, tmpColl);
					// If we have a duplicate, remove that file
					if (result == -1)
					{
						tmpColl.Add(cfd);
					}
					else
					{
						removeEntries.Add(i);
						OnlineBackup.Logger.WriteToLog("Found a duplicate entry in company file list: {0}", cfd.Description, OnlineBackup.Logger.OLBULogLevel.INFO);
						if (cfd.Selected || (tmpColl[result].Selected))
						{
							if (!IsFileInCompanyFileDefCollection(cfd.Description, tmpColl2))
							{
								tmpColl2.Add(cfd);
							}
						}
					}
				}
				if (removeEntries.Count > 0)
				{
					// Indices are removed from highest to lowest so earlier indices stay valid.
					for (int i = removeEntries.Count - 1; i >= 0; i--)
					{
						_companyFileDefCollection.RemoveAt(removeEntries[i]);
					}
				}
				// If any copy was selected, the surviving row is selected afterwards. Rows [A
				// unselected, B, a selected] leave A selected.
				if (tmpColl2.Count > 0)
				{
					foreach (CompanyFileDef cfd in tmpColl2)
					{
						SelectFileInCompanyFileDefCollection(true, cfd.Description, _companyFileDefCollection);
					}
				}
			}
		}

		private OLBUSetList GetQBSetList(out FileSetDefinition eList)
		{
			OLBUSetList qbList = null;
			eList = null;
			// In single-select mode eList stays null and the shared list is loaded lazily, so
			// callers must not use eList in that mode.
			if (OlbuMainWindow.GetInstance().MultiSelect == false)
			{
				//	eList not set for single QBW
				if (QBDefCollectionFileSetList == null)
				{
					QBDefCollectionFileSetList = new OLBUSetList(OnlineBackupConstants.WorkingPath);
					QBDefCollectionFileSetList.LoadBackupSetList(defaultQBData.Name);
				}
				qbList = QBDefCollectionFileSetList;
			}
			else
			{
				eList = FileSetDef(defaultQBData.Name);
				if (eList.FileSetList == null)
				{
					eList.FileSetList = new OLBUSetList(OnlineBackupConstants.WorkingPath);
				}
				// An empty list on the file-set entry is replaced by the shared list, or loaded
				// from disk and made the shared list.
				if ((eList.FileSetList.BackupFileList == null) || (eList.FileSetList.BackupFileList.Count() == 0))
				{
					if (QBDefCollectionFileSetList != null)
					{
						eList.FileSetList = QBDefCollectionFileSetList;
					}
					else
					{
						eList.FileSetList.LoadBackupSetList(defaultQBData.Name);
						QBDefCollectionFileSetList = eList.FileSetList;
					}
				}
				qbList = eList.FileSetList;
			}
			return qbList;
		}
		/// <summary>
		/// Used for MULTI and Single select. A new file has been found add it to the main list.
		/// Called right after user selects a file using the file browser. This should resulting in circular statement since this happens.
		/// </summary>
		/// <param name="filename">The filename.</param>
		public void AddCompanyFile(string companyName, string filename, bool allowUI, bool selectedforbackup)
		{

			// UNC paths are refused. A message is shown only when allowUI is true.
			if (filename.StartsWith(@"\\"))
			{

                if (allowUI) MessageBox.Show("In order to backup a network file, you need to first map the drive in your explorer," + "\n" + "and then select this file using the drive rather than the network name.", "No Network Files Allowed", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
			}
			try
			{
				FileSetDefinition eList = null;
				OLBUSetList qbList = GetQBSetList(out eList);

				if (OlbuMainWindow.GetInstance().QBOnly)
				{
					if (qbList != null)
					{
						if (IsFileInCompanyFileDefCollection(filename, _companyFileDefCollection))
						{
							// When the row exists and the file is already in the set, only
							// duplicate rows are cleaned up.
							if (selectedforbackup && IsFileInOLBUSetList(qbList, filename))
							{
								CleanCompanyFileDefCollection();
								return;
							}
							else
							{
								// Checking an existing row lets def_PropertyChanged add the file
								// to the set.
								SelectFileInCompanyFileDefCollection(true, filename, _companyFileDefCollection);
							}
						}
						else
						{
							AddFileToCompanyFileDefCollection(filename, selectedforbackup);
						}
					}
				}
				else
				{
					// Outside QBOnly mode the file is added to the set here, and the size grows by
					// the row's byte count.
					if (IsFileInCompanyFileDefCollection(filename, _companyFileDefCollection))
					{
						if (selectedforbackup && IsFileInOLBUSetList(qbList, filename))
						{
							CleanCompanyFileDefCollection();
							return;
						}

						if (qbList.AddFileToBackupList(filename, ""))
						{
							// Get ready to write to disk.
							qbList.WriteBackupSetToDisk();

							eList.FileSetQty = qbList.BackupFileList.Count();

							// Add better size calculations
							int retVal = FindFileInCompanyFileDefCollection(filename, _companyFileDefCollection);
							if (retVal > -1)
							{
								eList.FileSetSize += _companyFileDefCollection[retVal].Bytes;
							}
						}
					}
					else
					{
						AddFileToCompanyFileDefCollection(filename, selectedforbackup);

						// Get ready to write to disk.
						qbList.WriteBackupSetToDisk();

						eList.FileSetQty = qbList.BackupFileList.Count();

						// Add better size calculations
						int retVal = FindFileInCompanyFileDefCollection(filename, _companyFileDefCollection);
						if (retVal > -1)
						{
							eList.FileSetSize += _companyFileDefCollection[retVal].Bytes;
						}
					}
				}
			}
			catch (Exception ex)
			{

				OnlineBackup.Logger.WriteToLog("Exception While trying to add file: " + filename + " to the " + OLBUViewModel.defaultQBData.Name + " FileSet.", OnlineBackup.Logger.OLBULogLevel.INFO);
				OnlineBackup.Logger.WriteToLog("Error adding QBW file to backup set", ex);
			}
		}

		/// <summary>
		/// Get Current  FileSetDefinition for the name supplied.
		/// </summary>
		/// <param name="filesetname">The filesetname.</param>
		public FileSetDefinition FileSetDef(string filesetname)
		{
			foreach (var fileSet in FileSetDefinitionCollection)
			{
				if (fileSet.FileSetName.Equals(filesetname))
				{
					return fileSet;
				}
			}
			return null;
		}

		/// <summary>
		/// Deletes the file list.
		/// </summary>
		/// <param name="filesetname">The filesetname.</param>
		public void DeleteFileList(string filesetname)
		{
			foreach (var fileSet in FileSetDefinitionCollection)
			{
				if (fileSet.FileSetName.Equals(filesetname))
				{
					fileSet.FileSetList.DeleteBackupSetList();
					fileSet.FileSetQty = fileSet.FileSetList.BackupFileList.Count();
					fileSet.FileSetSize = 0;
					// A set left empty after deletion is deselected and its list reference
					// dropped.
					if (fileSet.FileSetList.BackupFileList.Count() == 0)
					{
						fileSet.Selected = false;
						fileSet.FileSetList = null;
					}
				}
			}
		}
		#endregion Methods

		/// <summary>
		/// Saves the file set settings to quick base.
		/// </summary>
		/// <param name="backupSetNames">The backup set names.</param>
		private delegate void StringArrayDelegate(string[] stringArray);

		public static void SaveFileSetSettingsToQuickBase(string[] backupSetNames)
		{
			// Calls from other threads are re-run synchronously on the main window's thread.
			if (OnlineBackup.OLBUMainWindow.GetInstance().InvokeRequired)
			{
				StringArrayDelegate dlgt = new StringArrayDelegate(SaveFileSetSettingsToQuickBaseInternal);
				OnlineBackup.OLBUMainWindow.GetInstance().Invoke(dlgt, new object[] { backupSetNames });
				return;
			}
			SaveFileSetSettingsToQuickBaseInternal(backupSetNames);
		}

		private static void SaveFileSetSettingsToQuickBaseInternal(string[] backupSetNames)
		{
			if (backupSetNames != null)
			{
				//  Save the settings for backup pref...
				try
				{
					// Each list stays null when its set name is not passed in or its list is
					// missing.
					string[] backupQBWList = null;
					string[] backupCustomFolderList = null;

					if (OlbuMainWindow.GetInstance().MultiSelect)
					{

						//	Save fenrivex backup file list...
						if (-1 != Array.IndexOf(backupSetNames, defaultQBData.Name))
						{
							foreach (var eList in Instance.FileSetDefinitionCollection)
							{
								if (eList.FileSetName.Equals(defaultQBData.Name))
								{
									if (eList.FileSetList != null)
									{
										backupQBWList = eList.FileSetList.BackupFileList;
										break;
									}
								}
							}
						}//end if(-1 !=

						if (-1 != Array.IndexOf(backupSetNames, defaultMyCustomData.Name))
						{
							foreach (var eList in Instance.FileSetDefinitionCollection)
							{
								if (eList.FileSetName.Equals(defaultMyCustomData.Name))
								{
									if (eList.FileSetList != null)
									{
										backupCustomFolderList = eList.FileSetList.BackupFolderList;
										break;
									}
								}
							}
						}
					}
					else
					{
						// In single-select mode only a non-empty company-file list is sent, and no
						// custom folders.
						if (-1 != Array.IndexOf(backupSetNames, defaultQBData.Name))
						{
							if (QBDefCollectionFileSetList != null && QBDefCollectionFileSetList.BackupFileList != null && QBDefCollectionFileSetList.BackupFileList.Count() > 0)
								backupQBWList = QBDefCollectionFileSetList.BackupFileList;
						}

					}

					// The lists are gathered on the UI thread, and the save runs on a pool thread.
					ThreadPoolHelper.QueueUserWorkItem<t<string[], string[], string[]>>(new t<string[], string[], string[]>(backupSetNames, backupQBWList, backupCustomFolderList),
						data =>
						{
							try
							{
								// Don't block the UI here...
								OnlineBackup.Utilities.QuickBaseBackupPref.SaveFileSetPrefToQuickBase(data.BackupSetNames, data.QBFileSetList, data.CustomFolderList);
							}
							catch (Exception ex)
							{
								OnlineBackup.Logger.WriteToLog("Error saving file set prefs to QuickBase", ex);
							}
						}
					);
				}
				catch (Exception ex)
				{
					OnlineBackup.Logger.WriteToLog("Exception while trying to save the Backup Prefs to Quickbase", ex);



				}
			}
		}

		/// <summary>
		/// These folder paths are read once, when the type is initialized.
		/// </summary>
		private static string[] MyDesktopPath = new string[] { Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory) };
		private static string[] MyFavoritesPath = new string[] { Environment.GetFolderPath(Environment.SpecialFolder.Favorites) };
		private static string[] MyDocumentsPath = new string[] { Environment.GetFolderPath(System.Environment.SpecialFolder.Personal) };
		/// <summary>
		/// This resolves to the same folder as MyDocumentsPath.
		/// </summary>
		private static string[] MyFinancialPath = new string[] { Environment.GetFolderPath(Environment.SpecialFolder.Personal) };
		private static string[] MyMediaPath = { Environment.GetFolderPath(Environment.SpecialFolder.MyMusic), Environment.GetFolderPath(Environment.SpecialFolder.MyPictures) };
		private static string[] MyMusicPath = new string[] { Environment.GetFolderPath(System.Environment.SpecialFolder.MyMusic) };
		private static string[] MyPicturesPath = new string[] { Environment.GetFolderPath(Environment.SpecialFolder.MyPictures) };


		private static string[] defaultMultiMediafiles = { ".jpg", ".jpeg", ".gif", ".bmp", ".png", ".mp3", ".m4a", ".wav", ".rm", ".mid", ".midi", ".wma", ".ogg", ".rma", ".3g2", ".3gp", ".asf", ".asx", ".avi", ".flv", ".mov", ".mp4", ".mpg", ".swf", ".vob", ".wmv" };
		private static string[] defaultFinancialfiles = { ".qdf", ".tax", ".qpb" };
		private static string[] allfiles = { "*" };
		/// <summary>
		/// A null list makes IsFileIn match nothing. setupData reads element 0 of a non-null suffix
		/// list, so an empty array would throw there.
		/// </summary>
		private static string[] nofiles = null; // not to be set as "{}" messes up the logic


		/// <summary>
		/// DefaultDataSet is a struct, so defaultSetListDef holds copies made at type
		/// initialization. Later assignments to these fields do not reach that array, though the
		/// path and suffix arrays inside are shared.
		/// </summary>
		public static DefaultDataSet defaultQBData = new DefaultDataSet("FenriVex Data", "FenriVex company files and other supporting files", @"..\Resources\file_qbw_32x32.png", true, null, null, "", allfiles, allfiles);
		/// <summary>
		/// My Documents excludes the music and pictures folders and multimedia suffixes.
		/// </summary>
		public static DefaultDataSet defaultMyDocumentsData = new DefaultDataSet("My Documents", "All files in your documents folder excluding My Music, My Pictures, My Videos folders", @"..\Resources\24x24-business.png", true, MyDocumentsPath, MyMediaPath, "", allfiles, defaultMultiMediafiles);
		public static DefaultDataSet defaultMyDesktopData = new DefaultDataSet("Desktop", "All the files on your desktop", @"..\Resources\24x24-folder.png", false, MyDesktopPath, null, "", allfiles, nofiles);
		public static DefaultDataSet defaultMyFavoritesData = new DefaultDataSet("Favorites", "All Internet shortcuts in your Favorites folder", @"..\Resources\24x24_Bookmark.png", false, MyFavoritesPath, null, "", allfiles, nofiles);
		public static DefaultDataSet defaultMyPictureData = new DefaultDataSet("My Pictures", "Photos and image files such as JPG, BMP, and PNG from your My Pictures folder", @"..\Resources\24x24-image.png", false, MyPicturesPath, null, "", defaultMultiMediafiles, nofiles);
		public static DefaultDataSet defaultMyMusicData = new DefaultDataSet("My Music", "Music files such as MP3, M4A formats in your My Music folder", @"..\Resources\24x24-image.png", false, MyMusicPath, null, "", defaultMultiMediafiles, nofiles);


		/// <summary>
		/// The custom set has no default folders. Its folders come from AddCustomFolders.
		/// </summary>
		public static DefaultDataSet defaultMyCustomData = new DefaultDataSet("Custom Data", "A customized set of folders you want to include in the backup", @"..\Resources\24x24_Jobs.png", false, null, null, "Add a custom folder", allfiles, nofiles);

		// provide a list of fileset definitions - new user gets all this added to the 
		// list of backup sets by default.
		public static DefaultDataSet[] defaultSetListDef = { defaultQBData,defaultMyDocumentsData, defaultMyMusicData, defaultMyPictureData, defaultMyDesktopData, defaultMyFavoritesData, defaultMyCustomData };

		//Local to Model since the file system watcher all use this
		private static OLBUSetList QBDefCollectionFileSetList = null;


		#region Nested Types

		/// <summary>
		/// Define FileSetDefinition that holds the data.
		/// </summary>
		public struct DefaultDataSet
		{
			// Fields
			private string _name;
			private string _description;
			private string _icon;
			private bool _defaultselect;
			private string[] _path;
			private string[] _excludepath;
			private string _fileactiontext;
			private string[] _inclusionsuffix;
			private string[] _exclusionsuffix;



			#region Accessor Functions
			public string Name
			{
				get { return _name; }
				set { _name = value; }
			}

			/// <summary>
			/// Gets or sets the description.
			/// </summary>
			/// <value>The description.</value>
			public string Description
			{
				get { return _description; }
				set { _description = value; }
			}

			/// <summary>
			/// Gets or sets the icon.
			/// </summary>
			/// <value>The icon.</value>
			public string Icon
			{
				get { return _icon; }
				set { _icon = value; }
			}

			/// <summary>
			/// Gets or sets the default select.
			/// </summary>
			/// <value>The default select.</value>
			public bool DefaultSelect
			{
				get { return _defaultselect; }
				set { _defaultselect = value; }
			}

			/// <summary>
			/// Gets or sets the path.
			/// </summary>
			/// <value>The path.</value>
			public string[] Path
			{
				get { return _path; }
				set { _path = value; }
			}

			/// <summary>
			/// Gets or sets the exclude path, this is mostly used for complex subfolder exclusions.
			/// </summary>
			/// <value>The exclude path.</value>
			public string[] ExcludePath
			{
				get { return _excludepath; }
				set { _excludepath = value; }
			}

			/// <summary>
			/// Gets or sets the file action text.
			/// </summary>
			/// <value>The file action text.</value>
			public string FileActionText
			{
				get { return _fileactiontext; }
				set { _fileactiontext = value; }
			}

			/// <summary>
			/// This is used to pre define includes based on file suffixes
			/// </summary>
			/// <value>The inclusionsuffix.</value>
			public string[] Inclusionsuffix
			{
				get { return _inclusionsuffix; }
				set { _inclusionsuffix = value; }
			}
			/// <summary>
			/// This is used to exclude files by suffix
			/// </summary>
			/// <value>The exclusionsuffix.</value>
			public string[] Exclusionsuffix
			{
				get { return _exclusionsuffix; }
				set { _exclusionsuffix = value; }
			}

			#endregion

			/// <summary>
			/// Initializes a new instance of the <see cref="DefaultDataSet"/> struct.
			/// </summary>
			/// <param name="name">The name.</param>
			/// <param name="description">The description.</param>
			/// <param name="iconresource">The iconresource.</param>
			/// <param name="defaultselect">if set to <c>true</c> [defaultselect].</param>
			/// <param name="defaultpath">The defaultpath.</param>
			/// <param name="excludepath">The excludepath.</param>
			/// <param name="fileactiontext">The fileactiontext.</param>
			/// <param name="inclusionsuffix">The inclusionsuffix.</param>
			/// <param name="exclusionsuffix">The exclusionsuffix.</param>
			public DefaultDataSet(string name, string description, string iconresource, bool defaultselect, string[] defaultpath, string[] excludepath, string fileactiontext, string[] inclusionsuffix, string[] exclusionsuffix)
			{
				_name = name;
				_description = description;
				_icon = iconresource;
				_defaultselect = defaultselect;
				_path = defaultpath;
				_excludepath = excludepath;
				_fileactiontext = fileactiontext;
				_inclusionsuffix = inclusionsuffix;
				_exclusionsuffix = exclusionsuffix;
			}
		}
		#endregion Nested Types
	}

}
