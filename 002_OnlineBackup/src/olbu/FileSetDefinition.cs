using OnlineBackup;

namespace olbu
{
	/// <summary>
	/// One backup set as the setup pages show it: its OLBUSetList plus the counts shown beside it.
	/// </summary>
	public class FileSetDefinition : ModelBase
	{
		private string _name, _description, _icon, _mb, _actionText;
		private OLBUSetList _list;
		private int _qty;
		private long _size;
		private string[] _path, _backupFileList;
		private bool _selected;

		public string FileSetName { get { return _name; } set { Set(ref _name, value, "FileSetName"); } }
		public string FileSetDescription { get { return _description; } set { Set(ref _description, value, "FileSetDescription"); } }
		public string FileSetIcon { get { return _icon; } set { Set(ref _icon, value, "FileSetIcon"); } }
		public OLBUSetList FileSetList { get { return _list; } set { Set(ref _list, value, "FileSetList"); } }
		public int FileSetQty { get { return _qty; } set { Set(ref _qty, value, "FileSetQty"); } }
		public string FileSetMB { get { return _mb; } set { Set(ref _mb, value, "FileSetMB"); } }
		public string[] FileSetPath { get { return _path; } set { Set(ref _path, value, "FileSetPath"); } }
		public string FileActionText { get { return _actionText; } set { Set(ref _actionText, value, "FileActionText"); } }
		public string[] BackupFileList { get { return _backupFileList; } set { Set(ref _backupFileList, value, "BackupFileList"); } }
		public bool Selected { get { return _selected; } set { Set(ref _selected, value, "Selected"); } }

		/// <summary>
		/// Total bytes of the set. Setting it also replaces FileSetMB (for example "Calculating ....")
		/// with the size in the "2.5 MB" form used elsewhere in the wizard.
		/// </summary>
		public long FileSetSize
		{
			get { return _size; }
			set
			{
				Set(ref _size, value, "FileSetSize");
				FileSetMB = string.Format("{0} MB", (value / (1024.0 * 1024.0)).ToString("0.##"));
			}
		}
	}
}
