/*
 * Holds one backup set in memory and saves it as an XML file in a working folder, one file per
 * set, with the file name built from the escaped set name. LoadBackupSetList clears the lists and
 * refills them from that file. The Add, Remove, Set and Exclude methods change the lists in memory
 * only, and WriteBackupSetToDisk writes everything back. While a batch opened with
 * BeginBatchOperation is still open, the write is held until EndBatchOperation, which decides
 * whether to write. Each file or folder entry also gets a metadata entry, so the metadata
 * dictionary shows whether the set holds anything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace OnlineBackup
{
    /// <summary>
    /// A backup set: the files and folders to back up, the folders left out and the file-suffix
    /// rules, kept as "&lt;set name&gt;.xml" in the working folder.
    /// </summary>
    public class OLBUSetList
    {
        /// <summary>
        /// Tells EndBatchOperation whether closing the outermost batch writes the set. The value
        /// passed when closing an inner batch has no effect.
        /// </summary>
        public enum BatchEndOperation { SaveBackupSet, NoSave }

        /// <summary>
        /// Set name that IsFenriVexBackupSet compares against, ignoring case.
        /// IsSetListTier1Compliant requires a match.
        /// </summary>
        private const string FenriVexSetName = "FenriVex Data";
        /// <summary>
        /// SetFile appends this suffix and GetListOfBackupSets searches with it, so a change here
        /// affects both together.
        /// </summary>
        private const string SetFileExtension = ".xml";

        /// <summary>
        /// Folder holding the file of every set. WriteBackupSetToDisk creates it, and while it is
        /// missing GetListOfBackupSets returns no names.
        /// </summary>
        private readonly string m_directory;
        /// <summary>
        /// AddFileToBackupList keeps this list free of duplicates that differ only in case, and it
        /// gives each entry a metadata entry.
        /// </summary>
        private List<string> m_files = new List<string>();
        private List<string> m_folders = new List<string>();
        /// <summary>
        /// Folders whose contents IsFileIncluded rejects. AddFolderToBackupList takes a folder back
        /// out of this list.
        /// </summary>
        private List<string> m_excludeFolders = new List<string>();
        /// <summary>
        /// Suffixes. When this list is not empty, a file found under a set folder must end with one
        /// of them.
        /// </summary>
        private List<string> m_inclusions = new List<string>();
        private List<string> m_exclusions = new List<string>();
        /// <summary>
        /// Keyed by the path of every file and folder entry, with folders mapping to an empty
        /// string. The comparer ignores case like the list checks do, so Remove drops the entry
        /// whatever its casing.
        /// </summary>
        private Dictionary<string, string> m_metaData = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Depth of open batches. While it is above zero, WriteBackupSetToDisk does nothing.
        /// </summary>
        private int m_batchCounter;

        public string BackupSetName { get; set; }
        public string BackupSetDescription { get; set; }
        public bool BackupSetSelected { get; set; }

        public OLBUSetList(string directory)
        {
            m_directory = directory;
        }

        /// <summary>
        /// Builds new lists and a new dictionary, with the same comparer, so later changes to
        /// either instance leave the other alone. The batch depth is not copied and starts at zero.
        /// </summary>
        public OLBUSetList(OLBUSetList other) : this(other.m_directory)
        {
            BackupSetName = other.BackupSetName;
            BackupSetDescription = other.BackupSetDescription;
            BackupSetSelected = other.BackupSetSelected;
            m_files = new List<string>(other.m_files);
            m_folders = new List<string>(other.m_folders);
            m_excludeFolders = new List<string>(other.m_excludeFolders);
            m_inclusions = new List<string>(other.m_inclusions);
            m_exclusions = new List<string>(other.m_exclusions);
            m_metaData = new Dictionary<string, string>(other.m_metaData, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Each read returns a new array, so changing it does not change the set.
        /// </summary>
        public string[] BackupFileList
        {
            get { return m_files.ToArray(); }
        }

        public string[] BackupFolderList
        {
            get { return m_folders.ToArray(); }
        }

        /// <summary>
        /// Metadata of every file and folder in the set, keyed by path.
        /// </summary>
        public Dictionary<string, string> MetaDataForBackupSet
        {
            get { return m_metaData; }
        }

        /// <summary>
        /// Bytes of the files the set would back up.
        /// </summary>
        public ulong BackupSetSize
        {
            get
            {
                ulong size = 0;
                // Files named one by one are counted as listed, without the left-out-folder or
                // suffix rules. Paths that no longer exist are skipped, and every read goes to
                // disk.
                foreach (string file in m_files.Where(File.Exists))
                {
                    size += (ulong)new FileInfo(file).Length;
                }
                foreach (string folder in m_folders.Where(Directory.Exists))
                {
                    // Files under a set folder are searched through all subfolders and filtered by
                    // IsFileIncluded.
                    foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Where(IsFileIncluded))
                    {
                        size += (ulong)new FileInfo(file).Length;
                    }
                }
                return size;
            }
        }

        /// <summary>
        /// Whether a file found in one of the set's folders is backed up: not in a left-out
        /// folder, a suffix on the inclusion list (when there is one) and none on the exclusion list.
        /// </summary>
        public bool IsFileIncluded(string file)
        {
            // This test runs first, so a left-out folder wins over any suffix. Example: with
            // inclusions {".doc"} and exclusions {".tmp"}, "a.doc" passes, while "a.txt" and
            // "a.doc.tmp" fail. With no inclusions, every file that is not excluded passes.
            if (m_excludeFolders.Any(f => IsInFolder(file, f))) return false;
            if (m_inclusions.Count > 0 && !m_inclusions.Any(s => file.EndsWith(s, StringComparison.OrdinalIgnoreCase))) return false;
            return !m_exclusions.Any(s => file.EndsWith(s, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Replaces the contents with the stored set of that name (empty when none is stored).
        /// </summary>
        public void LoadBackupSetList(string setName)
        {
            // Clear leaves BackupSetName alone, so the name is assigned right after. With no
            // stored file, the instance ends up empty but named.
            Clear();
            BackupSetName = setName;
            string file = SetFile(setName);
            if (!File.Exists(file)) return;

            // A file that is not well-formed XML throws XmlException here, after the old contents
            // are already cleared. GetListOfBackupSets catches that exception.
            XElement root = XDocument.Load(file).Root;
            BackupSetDescription = (string)root.Attribute("Description");
            // A missing Description gives null, and a missing Selected gives false.
            BackupSetSelected = (bool?)root.Attribute("Selected") ?? false;
            // Elements with any other name are ignored. Entries keep the order they have in the
            // file.
            foreach (XElement e in root.Elements())
            {
                switch (e.Name.LocalName)
                {
                    // A File element without a MetaData attribute gets an empty string as its
                    // metadata.
                    case "File": m_files.Add(e.Value); m_metaData[e.Value] = (string)e.Attribute("MetaData") ?? string.Empty; break;
                    case "Folder": m_folders.Add(e.Value); m_metaData[e.Value] = string.Empty; break;
                    case "ExcludeFolder": m_excludeFolders.Add(e.Value); break;
                    case "Include": m_inclusions.Add(e.Value); break;
                    case "Exclude": m_exclusions.Add(e.Value); break;
                }
            }
        }

        public void WriteBackupSetToDisk()
        {
            // Nothing is written while a batch is open. EndBatchOperation calls this again once
            // the depth is back to zero.
            if (m_batchCounter > 0) return;
            // The ?? on the metadata keeps a null passed to AddFileToBackupList away from the
            // XAttribute constructor, which rejects null values.
            XElement root = new XElement("BackupSet",
                new XAttribute("Name", BackupSetName ?? string.Empty),
                new XAttribute("Description", BackupSetDescription ?? string.Empty),
                new XAttribute("Selected", BackupSetSelected),
                m_files.Select(f => new XElement("File", new XAttribute("MetaData", m_metaData[f] ?? string.Empty), f)),
                m_folders.Select(f => new XElement("Folder", f)),
                m_excludeFolders.Select(f => new XElement("ExcludeFolder", f)),
                m_inclusions.Select(s => new XElement("Include", s)),
                m_exclusions.Select(s => new XElement("Exclude", s)));
            Directory.CreateDirectory(m_directory);
            // The target file comes from the current BackupSetName. Writing after a rename creates
            // a new file and leaves the file of the old name in place.
            root.Save(SetFile(BackupSetName));
        }

        public void DeleteBackupSetList()
        {
            // Only the file of the current name is deleted. Clear keeps the name, so a later write
            // stores an empty set under it again.
            string file = SetFile(BackupSetName);
            if (File.Exists(file))
            {
                File.Delete(file);
            }
            Clear();
        }

        /// <summary>
        /// Names of the stored sets.
        /// </summary>
        /// <param name="selectedOnly">Only the sets selected for backup.</param>
        /// <param name="includeEmpty">Also the sets that hold no file or folder.</param>
        public string[] GetListOfBackupSets(bool selectedOnly, bool includeEmpty)
        {
            List<string> names = new List<string>();
            if (!Directory.Exists(m_directory)) return names.ToArray();
            foreach (string file in Directory.GetFiles(m_directory, "*" + SetFileExtension))
            {
                OLBUSetList set = new OLBUSetList(m_directory);
                try
                {
                    // The set name is rebuilt from the file name by undoing the escaping in
                    // SetFile, for example "My%20Set.xml" gives "My Set". The Name attribute
                    // inside the file is not read.
                    set.LoadBackupSetList(Uri.UnescapeDataString(Path.GetFileNameWithoutExtension(file)));
                }
                catch (System.Xml.XmlException)
                {
                    // A set file that is not well-formed XML is left out of the list instead of
                    // ending the listing.
                    continue;
                }
                // Empty means no file or folder entries. A set with only left-out folders or
                // suffix rules counts as empty, because those add no metadata.
                if ((!selectedOnly || set.BackupSetSelected) && (includeEmpty || set.m_metaData.Count > 0))
                {
                    names.Add(set.BackupSetName);
                }
            }
            return names.ToArray();
        }

        /// <returns>True when the file was not in the set yet.</returns>
        public bool AddFileToBackupList(string filePath, string xmlMetaData)
        {
            // The check ignores case, so "C:\A.qbw" and "c:\a.QBW" are the same entry. On a
            // duplicate, the existing metadata stays.
            if (m_files.Contains(filePath, StringComparer.OrdinalIgnoreCase)) return false;
            m_files.Add(filePath);
            m_metaData[filePath] = xmlMetaData;
            return true;
        }

        /// <returns>True when the folder was not in the set yet.</returns>
        public bool AddFolderToBackupList(string folder)
        {
            // This runs before the duplicate check, so re-adding a folder that is already in the
            // set still lifts its exclusion even though the method returns false.
            m_excludeFolders.RemoveAll(f => string.Equals(f, folder, StringComparison.OrdinalIgnoreCase));
            if (m_folders.Contains(folder, StringComparer.OrdinalIgnoreCase)) return false;
            m_folders.Add(folder);
            m_metaData[folder] = string.Empty;
            return true;
        }

        public void AddExcludeFolderToBackupList(string folder)
        {
            if (!m_excludeFolders.Contains(folder, StringComparer.OrdinalIgnoreCase))
            {
                m_excludeFolders.Add(folder);
            }
        }

        /// <summary>
        /// Removes a file or folder; with checkForSupportFile a company file's transaction log goes with it.
        /// </summary>
        public void RemoveFileOrFolderFromBackupList(string path, bool checkForSupportFile)
        {
            // Removes the path from both the file list and the folder list and drops its metadata.
            Remove(path);
            if (checkForSupportFile && IsCompanyFile(path))
            {
                // Example: removing "C:\Co.qbw" also removes "C:\Co.qbw.TLG", with matching that
                // ignores case.
                Remove(path + ".TLG");
            }
        }

        public void SetInclusion(string suffix)
        {
            if (!m_inclusions.Contains(suffix, StringComparer.OrdinalIgnoreCase)) m_inclusions.Add(suffix);
        }

        public void SetExclusion(string suffix)
        {
            if (!m_exclusions.Contains(suffix, StringComparer.OrdinalIgnoreCase)) m_exclusions.Add(suffix);
        }

        /// <summary>
        /// Adds the transaction log that sits beside each company file of the set.
        /// </summary>
        public void AddAdditionalFiles()
        {
            // ToList takes a snapshot because AddFileToBackupList grows m_files inside the loop,
            // and enumerating the live list would throw. A log already in the set is skipped by
            // the duplicate check.
            foreach (string file in m_files.Where(IsCompanyFile).ToList())
            {
                if (File.Exists(file + ".TLG"))
                {
                    AddFileToBackupList(file + ".TLG", string.Empty);
                }
            }
        }

        public bool IsFenriVexBackupSet()
        {
            return string.Equals(BackupSetName, FenriVexSetName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The company-files-only plan backs up the company file set holding company files and their logs only.
        /// </summary>
        public bool IsSetListTier1Compliant()
        {
            // Any folder entry fails the test, and every file must end in ".qbw" or ".qbw.tlg".
            // Logs added by AddAdditionalFiles end in ".qbw.TLG", which passes because case is
            // ignored. An empty file list passes All.
            return IsFenriVexBackupSet() && m_folders.Count == 0
                && m_files.All(f => IsCompanyFile(f) || f.EndsWith(".qbw.tlg", StringComparison.OrdinalIgnoreCase));
        }

        public void BeginBatchOperation()
        {
            m_batchCounter++;
        }

        public void EndBatchOperation(BatchEndOperation operation)
        {
            // Writing happens only when the outermost batch closes. Example: Begin, Begin,
            // End(SaveBackupSet) leaves depth 1 and writes nothing, then End(NoSave) brings it to
            // 0 and still writes nothing. An End without a matching Begin resets the depth to 0
            // and writes if asked.
            if (--m_batchCounter <= 0)
            {
                m_batchCounter = 0;
                if (operation == BatchEndOperation.SaveBackupSet)
                {
                    WriteBackupSetToDisk();
                }
            }
        }

        /// <summary>
        /// Writes a path under a user folder as "%Folder%\rest", so it can be found on another machine.
        /// </summary>
        public static string ToSpecialFolder(string path)
        {
            // The first folder in s_specialFolders that contains the path wins. UserProfile comes
            // last, so a path on the desktop gets the desktop token. Example: with the desktop at
            // "C:\Users\a\Desktop", "C:\Users\a\Desktop\x.txt" becomes "%DesktopDirectory%\x.txt",
            // and the separator stays because only the folder's length is cut off.
            foreach (Environment.SpecialFolder folder in s_specialFolders)
            {
                string local = Environment.GetFolderPath(folder);
                // Folders for which this machine returns an empty path are skipped.
                if (!string.IsNullOrEmpty(local) && IsInFolder(path, local))
                {
                    return "%" + folder + "%" + path.Substring(local.TrimEnd('\\', '/').Length);
                }
            }
            return path;
        }

        public static string ToLocalFolder(string path)
        {
            foreach (Environment.SpecialFolder folder in s_specialFolders)
            {
                string token = "%" + folder + "%";
                if (path.StartsWith(token, StringComparison.OrdinalIgnoreCase))
                {
                    // Puts this machine's folder in place of the token. The trailing separator is
                    // trimmed because the remainder already starts with one, so
                    // "%DesktopDirectory%\x.txt" maps back to "<desktop folder>\x.txt". A path
                    // without a known token is returned unchanged.
                    return Environment.GetFolderPath(folder).TrimEnd('\\', '/') + path.Substring(token.Length);
                }
            }
            return path;
        }

        /// <summary>
        /// Both conversions walk this array in order, and each token is the enum member's name.
        /// Putting a folder ahead of another folder that contains it changes which token a path
        /// gets.
        /// </summary>
        private static readonly Environment.SpecialFolder[] s_specialFolders =
        {
            Environment.SpecialFolder.MyDocuments, Environment.SpecialFolder.MyMusic, Environment.SpecialFolder.MyPictures,
            Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.Favorites, Environment.SpecialFolder.UserProfile
        };

        private static bool IsInFolder(string path, string folder)
        {
            // Trimming makes "C:\Data\" behave like "C:\Data". The separator check after the
            // prefix stops "C:\Database\x" from counting as inside "C:\Data". A path equal to the
            // folder counts as inside.
            folder = folder.TrimEnd('\\', '/');
            return path.StartsWith(folder, StringComparison.OrdinalIgnoreCase)
                && (path.Length == folder.Length || path[folder.Length] == '\\' || path[folder.Length] == '/');
        }

        private static bool IsCompanyFile(string path)
        {
            // Decided by the suffix alone, ignoring case. The file does not have to exist.
            return path.EndsWith(".qbw", StringComparison.OrdinalIgnoreCase);
        }

        private void Remove(string path)
        {
            m_files.RemoveAll(f => string.Equals(f, path, StringComparison.OrdinalIgnoreCase));
            m_folders.RemoveAll(f => string.Equals(f, path, StringComparison.OrdinalIgnoreCase));
            m_metaData.Remove(path);
        }

        private void Clear()
        {
            // BackupSetName and the batch depth are left as they are.
            BackupSetDescription = null;
            BackupSetSelected = false;
            m_files.Clear();
            m_folders.Clear();
            m_excludeFolders.Clear();
            m_inclusions.Clear();
            m_exclusions.Clear();
            m_metaData.Clear();
        }

        private string SetFile(string setName)
        {
            // Escaping keeps characters such as '\' or ':' in a set name out of the path, so "My
            // Set" gives "My%20Set.xml". A null name gives ".xml".
            return Path.Combine(m_directory, Uri.EscapeDataString(setName ?? string.Empty) + SetFileExtension);
        }
    }
}
