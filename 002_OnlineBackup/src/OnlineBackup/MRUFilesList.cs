using System.Collections.Generic;
using System.IO;
using OnlineBackup.QB_Comm;

namespace OnlineBackup
{
	/// <summary>
	/// The company files open in the host program: the one open now, when it exists.
	/// </summary>
	public static class MRUFilesList
	{
		public static List<string> GetMRUList()
		{
			List<string> list = new List<string>();
			string openFile = QBSettings.GetInstance().Filepath;
			if (!string.IsNullOrEmpty(openFile) && File.Exists(openFile))
				list.Add(openFile);
			return list;
		}
	}
}
