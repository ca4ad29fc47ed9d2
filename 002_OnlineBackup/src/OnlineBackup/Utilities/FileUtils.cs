using System;
using System.IO;
using System.Security.AccessControl;

namespace OnlineBackup.Utilities
{
	// This module provides helper methods for directories and files.
	public class FileUtils
	{
		public enum CopyDepth { FilesOnly }

        #region CreateDirectory
        /// <summary>
        /// Throws for a null or empty path. Returns whether the directory exists afterwards, and
        /// creation errors are logged, not thrown. The new folder copies all ACL sections from the
        /// template folder when one is given.
        /// </summary>
        public static bool CreateDirectory(string path, string pathToFolderForSecurityTemplate)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentNullException("path");
            }

            if (false == Directory.Exists(path))
            {
                try
                {
                    if (!string.IsNullOrEmpty(pathToFolderForSecurityTemplate))
                    {
                        DirectorySecurity security = new DirectorySecurity(pathToFolderForSecurityTemplate, AccessControlSections.All);

                        Directory.CreateDirectory(path, security);
                    }
                    else
                    {
                        Directory.CreateDirectory(path);
                    }
                }
                catch (Exception e)
                {
                    Logger.WriteToLog("Error creating directory: {0}", path, Logger.OLBULogLevel.INFO);
                    Logger.WriteToLog("Error creating directory", e);
                }
            }
            
            return Directory.Exists(path);
        }
        #endregion

		// This method will copy all the files in sourceFolder to destinationFolder.
		// NOTE: We don't recurse into the subdirectories in sourceFolder
		public static bool CopyFiles(string sourceFolder,
									string destinationFolder,
									CopyDepth copyDepth)
		{
			bool copyOk = true;
			
			// Files - copy from the local folder to the destination
			foreach (string localFilePathName in Directory.GetFiles(sourceFolder))
			{
				try
				{
					string localFilename = Path.GetFileName(localFilePathName);
					string destinationFilePathName = Path.Combine(destinationFolder, localFilename);
					File.Copy(localFilePathName, destinationFilePathName, false /* Overwrite existing file if true */);
				}
				catch (Exception e)
				{
					Logger.WriteToLog("Error copying file to {0}", destinationFolder, e);
					copyOk = false;
					break;
				}
			}

			return copyOk;
		}

	}
}
