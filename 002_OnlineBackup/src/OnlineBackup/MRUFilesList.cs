using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OnlineBackup.QB_Comm;

namespace OnlineBackup
{
	/// <summary>
	/// The company files most recently open in the host program, newest first. Each call adds the
	/// file open now, drops files that no longer exist and keeps the list in the working folder.
	/// </summary>
	public static class MRUFilesList
	{
		private const int MaxEntries = 10;
		private const string MRUFileName = "MRUFiles.txt";

		public static List<string> GetMRUList()
		{
			string mruPath = Path.Combine(OnlineBackupConstants.WorkingPath, MRUFileName);
			List<string> list = new List<string>();
			string openFile = QBSettings.GetInstance().Filepath;
			if (!string.IsNullOrEmpty(openFile))
				list.Add(openFile);
			if (File.Exists(mruPath))
				list.AddRange(File.ReadAllLines(mruPath));

			list = list.Where(f => File.Exists(f)).Distinct(StringComparer.OrdinalIgnoreCase).Take(MaxEntries).ToList();
			try
			{
				Directory.CreateDirectory(OnlineBackupConstants.WorkingPath);
				File.WriteAllLines(mruPath, list.ToArray());
			}
			catch (Exception ex)
			{
				Logger.WriteToLog("Unable to save the company file list", ex);
			}
			return list;
		}
	}
}
