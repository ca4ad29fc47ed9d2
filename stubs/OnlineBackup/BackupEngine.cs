// Stand-in for the online backup engine (olbudataprotect): a "vault" folder on this machine that keeps every
// backed-up version of each file of a backup set, lists them, and restores the latest or an earlier version.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using OnlineBackup;

namespace olbudataprotect
{
    public abstract class OnlineBackupSolution
    {
        public string WorkingDirectory { get; set; }
        public string SolutionWorkingDirectory { get; set; }

        public abstract AuthenticationManagerInterface SetupAuthenticationObject();
        public abstract uint BackupFile(OLBUSetList setList, bool useShadowCopy, OnlineBackupManager.ProgressCallback progress,
                                        OnlineBackupManager.ProgressScanCallback scan, bool incremental);
        public abstract bool SucceededWithErrors(ref OLBUStatusInfo status);
        public abstract uint TestBackup(bool useShadowCopy, OnlineBackupManager.ProgressCallback progress, OnlineBackupManager.ProgressScanCallback scan);
        public abstract uint ViewBackupList(string backupSetName, out OnlineBackupManager.BackupFileInfo[] files, bool includeDeleted);
        public abstract uint ViewFileRevisions(string backupSetName, string filePath, out OnlineBackupManager.FileRevisionInfo[] revisions, bool includeDeleted);
        public abstract uint RestoreLatest(string restoreFolder, string backupSetName, string[] files, OverwriteStatus overwrite,
                                           bool restoreDeleted, OnlineBackupManager.ProgressCallback progress);
        public abstract uint RestoreEarlierRevision(string restoreFolder, string backupSetName, string[] files, long[] backupTimes, ulong[] fileIds,
                                                    long[] versions, OverwriteStatus overwrite, bool restoreDeleted, OnlineBackupManager.ProgressCallback progress);
        public abstract uint DeleteBackedUpFiles(string backupSetName, ulong[] fileIds);
        public abstract uint GetListOfBackupSets(ref string[] backupSetNames);
        public abstract uint BuildRulesFile(string rulesFilePath, OLBUSetList setList, bool foldersAndFiles);
        public abstract uint GetRuleFileStats(string rulesFilePath, ref ulong fileCount, ref ulong byteCount);
        public abstract bool IsErrorRetryable(uint errorCode, RetryTime retryTime);

        private volatile bool m_cancelled;
        public bool IsCanceledByUser() { return m_cancelled; }
        public void CancelBackupOrRestore(bool cancel) { m_cancelled = cancel; }
        public void ResetBackupOrRestoreCancelled() { m_cancelled = false; }
    }

    /// <summary>The vault's record of one file: its id, where it came from, and every stored version.</summary>
    public class VaultFile
    {
        [XmlAttribute] public ulong Id;
        [XmlAttribute] public string Path;
        [XmlAttribute] public bool Deleted;
        public List<VaultVersion> Versions = new List<VaultVersion>();
    }

    public class VaultVersion
    {
        [XmlAttribute] public uint Rev;
        [XmlAttribute] public long BackupTime;
        [XmlAttribute] public long ModTime;
        [XmlAttribute] public ulong Size;
    }

    public class AlvovioBackupSolution : OnlineBackupSolution
    {
        // the codes the manager tells apart: set gone from the vault, cancelled by the user, and per file
        // the system's "not found", "access denied" and "in use"
        public const uint ErrorSetNotFound = 1010;
        public const uint ErrorCancelled = 1009;
        public const uint ErrorFileNotFound = 2;
        public const uint ErrorAccessDenied = 5;
        public const uint ErrorFileInUse = 32;
        public const uint ErrorFailed = 0x80000001;

        private readonly List<FailedFileInfo> m_failed = new List<FailedFileInfo>();
        private static readonly XmlSerializer s_index = new XmlSerializer(typeof(List<VaultFile>));

        public override AuthenticationManagerInterface SetupAuthenticationObject()
        {
            return new AuthenticationManager(SolutionWorkingDirectory);
        }

        private string VaultRoot { get { return System.IO.Path.Combine(SolutionWorkingDirectory ?? WorkingDirectory ?? ".", "Vault"); } }
        private string SetFolder(string set) { return System.IO.Path.Combine(VaultRoot, Uri.EscapeDataString(set)); }
        private string IndexFile(string set) { return System.IO.Path.Combine(SetFolder(set), "index.xml"); }
        private string VersionFile(string set, ulong id, uint rev) { return System.IO.Path.Combine(SetFolder(set), id + "." + rev); }

        /// <summary>Backslash paths from the callers name the same file as slash paths here.</summary>
        internal static string Normal(string path)
        {
            return System.IO.Path.DirectorySeparatorChar == '/' ? path.Replace('\\', '/') : path;
        }

        private List<VaultFile> LoadIndex(string set)
        {
            if (!File.Exists(IndexFile(set)))
                return null;
            using (var s = File.OpenRead(IndexFile(set)))
                return (List<VaultFile>)s_index.Deserialize(s);
        }

        private void SaveIndex(string set, List<VaultFile> index)
        {
            Directory.CreateDirectory(SetFolder(set));
            string tmp = IndexFile(set) + ".tmp";
            using (var s = File.Create(tmp))
                s_index.Serialize(s, index);
            if (File.Exists(IndexFile(set)))
                File.Delete(IndexFile(set));
            File.Move(tmp, IndexFile(set));
        }

        private static IEnumerable<string> FilesOf(OLBUSetList setList)
        {
            foreach (string f in setList.BackupFileList ?? new string[0])
                yield return Normal(f);
            foreach (string folder in setList.BackupFolderList ?? new string[0])
            {
                string dir = Normal(folder);
                if (Directory.Exists(dir))
                    foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Where(setList.IsFileIncluded))
                        yield return f;
            }
        }

        public override uint BackupFile(OLBUSetList setList, bool useShadowCopy, OnlineBackupManager.ProgressCallback progress,
                                        OnlineBackupManager.ProgressScanCallback scan, bool incremental)
        {
            string set = setList.BackupSetName;
            m_failed.Clear();
            List<VaultFile> index = LoadIndex(set) ?? new List<VaultFile>();
            var files = FilesOf(setList).Distinct().ToList();
            var infos = files.Select(f => new FileInfo(f)).ToList();
            ulong total = 0, done = 0;
            for (int i = 0; i < files.Count; i++)
            {
                string f = files[i];
                if (infos[i].Exists) total += (ulong)infos[i].Length;
                scan?.Invoke(System.IO.Path.GetDirectoryName(f), System.IO.Path.GetFileName(f), total, 0, set);
            }
            var byPath = new Dictionary<string, VaultFile>();
            foreach (VaultFile entry in index)
                if (!byPath.ContainsKey(entry.Path))
                    byPath.Add(entry.Path, entry);
            ulong nextId = index.Count == 0 ? 1 : index.Max(e => e.Id) + 1;
            DateTime now = DateTime.Now;
            for (int i = 0; i < files.Count; i++)
            {
                string f = files[i];
                if (IsCanceledByUser())
                {
                    SaveIndex(set, index);
                    throw new OnlineBackupException("Backup cancelled", null, ErrorCancelled, "AlvovioBackupSolution");
                }
                try
                {
                    FileInfo info = infos[i];
                    // the file may have changed since the scan
                    info.Refresh();
                    VaultFile entry;
                    if (!byPath.TryGetValue(f, out entry))
                        entry = new VaultFile { Id = nextId++, Path = f };
                    VaultVersion last = entry.Versions.LastOrDefault();
                    if (last == null || entry.Deleted || last.ModTime != info.LastWriteTime.Ticks || last.Size != (ulong)info.Length)
                    {
                        var version = new VaultVersion { Rev = last == null ? 1 : last.Rev + 1, BackupTime = now.Ticks, ModTime = info.LastWriteTime.Ticks, Size = (ulong)info.Length };
                        Directory.CreateDirectory(SetFolder(set));
                        File.Copy(f, VersionFile(set, entry.Id, version.Rev), true);
                        entry.Versions.Add(version);
                        entry.Deleted = false;
                        // a new file joins the index only once a version of it is stored
                        if (!byPath.ContainsKey(f))
                        {
                            index.Add(entry);
                            byPath.Add(f, entry);
                        }
                    }
                    done += (ulong)info.Length;
                    progress?.Invoke(total, done, set);
                }
                catch (Exception ex)
                {
                    Failed(f, ex);
                }
            }
            // a file that left the set's folders is kept in the vault, marked deleted
            var inSet = new HashSet<string>(files);
            foreach (VaultFile entry in index)
                if (!inSet.Contains(entry.Path) && !File.Exists(entry.Path))
                    entry.Deleted = true;
            SaveIndex(set, index);
            return 0;
        }

        private void Failed(string file, Exception ex)
        {
            uint code = ex is FileNotFoundException || ex is DirectoryNotFoundException ? ErrorFileNotFound
                      : ex is UnauthorizedAccessException ? ErrorAccessDenied : ErrorFileInUse;
            m_failed.Add(new FailedFileInfo { fileName = file, errorStr = ex.Message, errorCode = code });
        }

        public override bool SucceededWithErrors(ref OLBUStatusInfo status)
        {
            if (m_failed.Count == 0)
                return false;
            status.failedFiles = m_failed.ToArray();
            return true;
        }

        /// <summary>Reads every file the vault's sets hold, to find those that would fail to back up.</summary>
        public override uint TestBackup(bool useShadowCopy, OnlineBackupManager.ProgressCallback progress, OnlineBackupManager.ProgressScanCallback scan)
        {
            m_failed.Clear();
            string[] sets = null;
            GetListOfBackupSets(ref sets);
            foreach (string set in sets)
            {
                foreach (VaultFile entry in LoadIndex(set).Where(e => !e.Deleted))
                {
                    try
                    {
                        using (File.OpenRead(entry.Path)) { }
                        scan?.Invoke(System.IO.Path.GetDirectoryName(entry.Path), System.IO.Path.GetFileName(entry.Path), 0, 0, set);
                    }
                    catch (Exception ex)
                    {
                        Failed(entry.Path, ex);
                    }
                }
            }
            return m_failed.Count == 0 ? 0u : ErrorFailed;
        }

        private List<VaultFile> RequireIndex(string set)
        {
            List<VaultFile> index = LoadIndex(set);
            if (index == null)
                throw new OnlineBackupException("Backup set " + set + " does not exist", null, ErrorSetNotFound, "AlvovioBackupSolution");
            return index;
        }

        public override uint ViewBackupList(string backupSetName, out OnlineBackupManager.BackupFileInfo[] files, bool includeDeleted)
        {
            files = RequireIndex(backupSetName).Where(e => includeDeleted || !e.Deleted).Select(e => new OnlineBackupManager.BackupFileInfo
            {
                fileName = System.IO.Path.GetFileName(e.Path),
                filePath = System.IO.Path.GetDirectoryName(e.Path),
                fileID = e.Id,
                fileIsDeleted = e.Deleted,
                backupTime = new DateTime(e.Versions.Last().BackupTime),
                fileModTime = new DateTime(e.Versions.Last().ModTime),
                sizeInBytes = e.Versions.Last().Size
            }).ToArray();
            return 0;
        }

        private static VaultFile Find(List<VaultFile> index, string path, bool includeDeleted)
        {
            string normal = Normal(path);
            return index.FirstOrDefault(e => e.Path == normal && (includeDeleted || !e.Deleted));
        }

        private static IEnumerable<VaultVersion> NewestFirst(VaultFile entry)
        {
            return entry.Versions.AsEnumerable().Reverse();
        }

        public override uint ViewFileRevisions(string backupSetName, string filePath, out OnlineBackupManager.FileRevisionInfo[] revisions, bool includeDeleted)
        {
            VaultFile entry = Find(RequireIndex(backupSetName), filePath, includeDeleted);
            // newest first: the wizard pre-selects entry 0 as the latest and sends the chosen entry's index
            revisions = entry == null ? null : NewestFirst(entry).Select(v => new OnlineBackupManager.FileRevisionInfo
            {
                revNum = v.Rev,
                backupTime = new DateTime(v.BackupTime),
                fileModTime = new DateTime(v.ModTime),
                sizeInBytes = v.Size,
                metadata = string.Empty
            }).ToArray();
            return entry == null ? ErrorFileNotFound : 0;
        }

        /// <summary>Writes a stored version to the restore folder (or back to where it came from when none is given).</summary>
        private void RestoreOne(string set, VaultFile entry, VaultVersion version, string restoreFolder, OverwriteStatus overwrite)
        {
            string target = string.IsNullOrEmpty(restoreFolder) ? entry.Path : System.IO.Path.Combine(Normal(restoreFolder), System.IO.Path.GetFileName(entry.Path));
            if (File.Exists(target) && overwrite == OverwriteStatus.Overwrite_IfNewer && File.GetLastWriteTime(target).Ticks >= version.ModTime)
                return;
            if (File.Exists(target) && overwrite == OverwriteStatus.Overwrite_Never)
                target = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(target),
                    System.IO.Path.GetFileNameWithoutExtension(target) + " (restored " + version.Rev + ")" + System.IO.Path.GetExtension(target));
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target));
            File.Copy(VersionFile(set, entry.Id, version.Rev), target, true);
            File.SetLastWriteTime(target, new DateTime(version.ModTime));
        }

        public override uint RestoreLatest(string restoreFolder, string backupSetName, string[] files, OverwriteStatus overwrite,
                                           bool restoreDeleted, OnlineBackupManager.ProgressCallback progress)
        {
            List<VaultFile> index = RequireIndex(backupSetName);
            uint result = 0;
            ulong count = (ulong)(files ?? new string[0]).Length, done = 0;
            foreach (string f in files ?? new string[0])
            {
                if (IsCanceledByUser())
                    return ErrorCancelled;
                VaultFile entry = Find(index, f, restoreDeleted);
                if (entry == null) { result = ErrorFileNotFound; continue; }
                RestoreOne(backupSetName, entry, entry.Versions.Last(), restoreFolder, overwrite);
                progress?.Invoke(count, ++done, backupSetName);
            }
            return result;
        }

        public override uint RestoreEarlierRevision(string restoreFolder, string backupSetName, string[] files, long[] backupTimes, ulong[] fileIds,
                                                    long[] versions, OverwriteStatus overwrite, bool restoreDeleted, OnlineBackupManager.ProgressCallback progress)
        {
            List<VaultFile> index = RequireIndex(backupSetName);
            uint result = 0;
            for (int i = 0; i < files.Length; i++)
            {
                if (IsCanceledByUser())
                    return ErrorCancelled;
                VaultFile entry = index.FirstOrDefault(e => (fileIds != null && i < fileIds.Length && fileIds[i] != 0) ? e.Id == fileIds[i] : e.Path == Normal(files[i]));
                // versions[i] is an index into ViewFileRevisions' newest-first list (0 = latest); without one, the newest
                // version backed up at or before backupTimes[i], a UTC FILETIME of the listed backup time
                VaultVersion version = entry == null ? null : (versions != null && i < versions.Length)
                    ? NewestFirst(entry).ElementAtOrDefault((int)versions[i])
                    : NewestFirst(entry).FirstOrDefault(v => backupTimes == null || new DateTime(v.BackupTime).ToFileTimeUtc() <= backupTimes[i]);
                if (version == null) { result = ErrorFileNotFound; continue; }
                RestoreOne(backupSetName, entry, version, restoreFolder, overwrite);
                progress?.Invoke((ulong)files.Length, (ulong)i + 1, backupSetName);
            }
            return result;
        }

        public override uint DeleteBackedUpFiles(string backupSetName, ulong[] fileIds)
        {
            List<VaultFile> index = LoadIndex(backupSetName);
            if (index == null)
                return ErrorSetNotFound;
            if (fileIds == null)
            {
                Directory.Delete(SetFolder(backupSetName), true);
                return 0;
            }
            foreach (VaultFile entry in index.Where(e => fileIds.Contains(e.Id)).ToList())
            {
                foreach (VaultVersion v in entry.Versions)
                    File.Delete(VersionFile(backupSetName, entry.Id, v.Rev));
                index.Remove(entry);
            }
            SaveIndex(backupSetName, index);
            return 0;
        }

        public override uint GetListOfBackupSets(ref string[] backupSetNames)
        {
            backupSetNames = Directory.Exists(VaultRoot)
                ? Directory.GetDirectories(VaultRoot).Where(d => File.Exists(System.IO.Path.Combine(d, "index.xml")))
                    .Select(d => Uri.UnescapeDataString(System.IO.Path.GetFileName(d))).ToArray()
                : new string[0];
            return 0;
        }

        /// <summary>The rules file lists, one a line, every file the set would back up.</summary>
        public override uint BuildRulesFile(string rulesFilePath, OLBUSetList setList, bool foldersAndFiles)
        {
            File.WriteAllLines(Normal(rulesFilePath), FilesOf(setList).Distinct());
            return 0;
        }

        public override uint GetRuleFileStats(string rulesFilePath, ref ulong fileCount, ref ulong byteCount)
        {
            fileCount = 0;
            byteCount = 0;
            foreach (string f in File.ReadAllLines(Normal(rulesFilePath)).Where(File.Exists))
            {
                fileCount++;
                byteCount += (ulong)new FileInfo(f).Length;
            }
            return 0;
        }

        public override bool IsErrorRetryable(uint errorCode, RetryTime retryTime)
        {
            return errorCode == (uint)OnlineBackupError.ONLINE_BACKUP_CONNECTION_UNAVAILABLE
                || errorCode == (uint)OnlineBackupError.ONLINE_BACKUP_CONNECTION_REJECTED;
        }
    }
}
