using System;
using System.Collections.ObjectModel;

namespace olbu
{
	/// <summary>
	/// One backed-up file in the restore list. FileRevision is the index into FileRevinfo of the
	/// version to restore; 0 is the latest.
	/// </summary>
	public class FileRestoreDefinition : ModelBase
	{
		private string _fileName, _filePath, _fileSetName;
		private DateTime _fileDate, _fileModTime;
		private int _fileRevision;
		private UInt64 _fileID;
		private FileRevisionInfo[] _fileRevinfo;
		private bool _selected;

		public string FileName { get { return _fileName; } set { Set(ref _fileName, value, "FileName"); } }
		public string FilePath { get { return _filePath; } set { Set(ref _filePath, value, "FilePath"); } }
		public DateTime FileDate { get { return _fileDate; } set { Set(ref _fileDate, value, "FileDate"); } }
		public DateTime FileModTime { get { return _fileModTime; } set { Set(ref _fileModTime, value, "FileModTime"); } }
		public int FileRevision { get { return _fileRevision; } set { Set(ref _fileRevision, value, "FileRevision"); } }
		public UInt64 FileID { get { return _fileID; } set { Set(ref _fileID, value, "FileID"); } }
		public string FileSetName { get { return _fileSetName; } set { Set(ref _fileSetName, value, "FileSetName"); } }
		public FileRevisionInfo[] FileRevinfo { get { return _fileRevinfo; } set { Set(ref _fileRevinfo, value, "FileRevinfo"); } }
		public bool Selected { get { return _selected; } set { Set(ref _selected, value, "Selected"); } }

		/// <summary>
		/// One stored version of the file, as the revision picker lists it.
		/// </summary>
		public class FileRevisionInfo : ModelBase
		{
			private bool _revselected;

			public UInt32 revNum { get; set; }
			public DateTime backupTime { get; set; }
			public DateTime fileModTime { get; set; }
			public string filesizestr { get; set; }
			public bool Revselected { get { return _revselected; } set { Set(ref _revselected, value, "Revselected"); } }
		}
	}

	/// <summary>
	/// Holds the restore list that RestoreListLoad fills and the restore pages and
	/// StatusPage.RestoreNow read.
	/// </summary>
	public class FileRestoreViewModel
	{
		private static readonly FileRestoreViewModel _instance = new FileRestoreViewModel();
		private readonly ObservableCollection<FileRestoreDefinition> _restoreFileListCollection = new ObservableCollection<FileRestoreDefinition>();

		public static FileRestoreViewModel Instance { get { return _instance; } }

		public ObservableCollection<FileRestoreDefinition> RestoreFileListCollection { get { return _restoreFileListCollection; } }
	}
}
