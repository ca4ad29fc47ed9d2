namespace olbu
{
	// The state objects handed to ThreadPoolHelper.QueueUserWorkItem by the wizard.

	/// <summary>A file set whose counts are worked out on a pool thread.</summary>
	public class o<T>
	{
		public o(T fileSet) { FileSet = fileSet; }
		public T FileSet { get; private set; }
	}

	/// <summary>The selection to apply to every company file row.</summary>
	public class r<T>
	{
		public r(T select) { Select = select; }
		public T Select { get; private set; }
	}

	/// <summary>The backup preferences saved to QuickBase.</summary>
	public class t<TNames, TFiles, TFolders>
	{
		public t(TNames backupSetNames, TFiles qbFileSetList, TFolders customFolderList)
		{
			BackupSetNames = backupSetNames;
			QBFileSetList = qbFileSetList;
			CustomFolderList = customFolderList;
		}
		public TNames BackupSetNames { get; private set; }
		public TFiles QBFileSetList { get; private set; }
		public TFolders CustomFolderList { get; private set; }
	}

	/// <summary>The arguments of a manual OnlineBackupManager.BackupAll.</summary>
	public class q<TShadow, TProgress, TScan, TScheduler>
	{
		public q(TShadow useShadowCopy, TProgress progCallBack, TScan progScanCallback, TScheduler fromSchedulerName)
		{
			UseShadowCopy = useShadowCopy;
			ProgCallBack = progCallBack;
			ProgScanCallback = progScanCallback;
			FromSchedulerName = fromSchedulerName;
		}
		public TShadow UseShadowCopy { get; private set; }
		public TProgress ProgCallBack { get; private set; }
		public TScan ProgScanCallback { get; private set; }
		public TScheduler FromSchedulerName { get; private set; }
	}
}
