/*
 * Decides whether the running application should be upgraded, rolled back or left alone, finds a
 * matching local patch, and launches it. GetOCDInfo turns a debug or server update expression
 * (GetUpdateOperation) into an OCDInfo. Where it needs a local patch, it scans the registry for QB
 * installs (GetQBDataPathList and GetPathRegistryEntryHelper) and compares the file versions found
 * under each install's OCD folder. CheckAndUpgradeApplication runs that decision on a new STA
 * thread and either calls StartPatch or starts a channel download, whose completion handler runs
 * the check again. StartPatch moves onto the main window's thread, tries handing the patch to the
 * service through flag files, and otherwise launches the patch exe directly; either way it
 * schedules a relaunch and exits the app. Shared state is the static QBVersions list, the
 * persisted QBVersion setting and the single download dispatcher field.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Microsoft.Win32;
using System.Diagnostics;
using System.Threading;
using System.Security.AccessControl;
using System.Security.Principal;
using OnlineBackup.Admin;
using System.Windows.Threading;
using System.Windows.Forms;
using OnlineBackup.Utilities;
using olbu;

namespace OnlineBackup 
{
    /// <summary>
    /// Every member is static, so the class keeps no per-instance state; all coordination goes
    /// through the static fields below and the persisted settings singleton.
    /// </summary>
    class OCDUtils
    {
        /// <summary>
        /// Names of the values read from each flavor subkey: Path holds an executable file path,
        /// QBVersion a digit string such as 23012, and DataPath a directory.
        /// </summary>
        private const String PathRegistryKey = "Path";
        private const String QBVersionRegistryKey = "QBVersion";
        private const String DataPathRegistryKey = "DataPath";
        /// <summary>
        /// Folders appended to an install's data path. The patch tree and the rollback tree differ
        /// only in the OCD versus ROLLBACK segment, and RollbackAvalailable builds its paths by
        /// swapping that text.
        /// </summary>
        internal const String OcdFolderOffset = "Components\\DataProtect\\OCD\\";
        internal const String RollBackFolderOffset = "Components\\DataProtect\\ROLLBACK\\";
        
        /// <summary>
        /// ApplicationExeName is the file whose version identifies a patch. PatchApplicationExeName
        /// is the exe that gets launched, and PatchApplicationName is the same name without
        /// extension, as Process.GetProcessesByName expects.
        /// </summary>
        internal const String ApplicationExeName = "NorvaTo.exe";
        internal const String PatchApplicationExeName = "IDPPatch.exe";
        internal const String PatchApplicationName = "IDPPatch";
        
        /// <summary>
        /// kServiceName is the name passed to IBuEngHostProxy.IsServiceInstalledAndRunning; the
        /// service exe is looked up by kServiceExeName in the same folder as this application's
        /// exe.
        /// </summary>
        public const String kServiceName = "QBIDPService";
        internal const String kServiceExeName = "QBIDPService" + ".exe";
        /// <summary>
        /// Name of the flag file that hands the patch folder to the service;
        /// AddQBIDPServiceFlagFile builds its destFile from the same literal.
        /// </summary>
        internal const String kStartPatchFlagFile = "QBIDTCredentials.erin";
        internal const String kCurrentIDPUser = "CurrentIDP.user";

        /// <summary>
        /// WaitFileIOInterval is the pause after each directory, file or ACL change;
        /// WaitPatchProcInterval is both the initial delay and the polling period used while
        /// waiting for the patch process to appear.
        /// </summary>
        internal const int WaitFileIOInterval = 250; // ms
        internal const int WaitPatchProcInterval = 5000; // ms (5 secs)

        /// <summary>
        /// Registry paths under HKEY_LOCAL_MACHINE that are scanned for installs, listed newest
        /// first. Their order sets the scan order, which decides which entry wins when versions
        /// tie.
        /// </summary>
        private static List<String> QBVersions;
        /// <summary>
        /// Install folder names combined with a base folder in PatchExePaths to form the allowed
        /// patch exe paths.
        /// </summary>
        private static readonly String[] kQBVersionPathNames = { "FenriVex 2013", "FenriVex 2012", "FenriVex 2011",
                                                                 "FenriVex Enterprise Solutions 13.0", "FenriVex Enterprise Solutions 12.0",
                                                                 "FenriVex Enterprise Solutions 11.0" };
        /// <summary>
        /// Dispatcher of the STA thread that sits in Dispatcher.Run while a download is in
        /// progress; it is null whenever no such loop is running.
        /// </summary>
        private static Dispatcher s_downloadDispatcher = null;

        /// <summary>
        /// The static constructor fills QBVersions before any static member runs, so the registry
        /// scans never see an empty list.
        /// </summary>
        static OCDUtils()
        {
            QBVersions = new List<String>();
            QBVersions.Add(@"Software\Intuit\FenriVex\23.0");    
            QBVersions.Add(@"Software\Intuit\FenriVex\22.0");
            QBVersions.Add(@"Software\Intuit\FenriVex\21.0");
        }

        /// <summary>
        /// Returns only the major part of the OS version, so 6.0 and 6.1 both give 6.
        /// </summary>
        static private int GetOSVersion()
        {
            return Environment.OSVersion.Version.Major;
        }

        /// <summary>
        /// Builds the list of path endings that a patch exe must match. Each install folder name is
        /// combined with a base folder. On major version 5 the base is the full
        /// CommonApplicationData path, which gives 6 entries. Otherwise two drive-less relative
        /// bases are used, which gives 12 entries, and they only work because ValidatePatchExePath
        /// matches by suffix.
        /// </summary>
        static private ArrayList PatchExePaths()
        {
            int version = GetOSVersion();

            ArrayList pathList = new ArrayList();

            if (version == (int)OperatingSystemVersions.WinXP)
            {
                String allUsers = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                AddQBOCDPaths(allUsers + @"\Intuit\", ref pathList);
            }
            else
            {
                AddQBOCDPaths(@"ProgramData\Intuit\", ref pathList);
                AddQBOCDPaths(@"Users\All Users\Intuit\", ref pathList);
            }

            return pathList;
        }

        /// <summary>
        /// Appends one path per entry in kQBVersionPathNames, each ending in the OCD folder and the
        /// patch exe name.
        /// </summary>
        static private void AddQBOCDPaths(String basePath, ref ArrayList pathList)
        {
            foreach (String qbVersionName in kQBVersionPathNames)
            {
                pathList.Add(basePath + qbVersionName + @"\Components\DataProtect\OCD\IDPPatch.exe");
            }
        }

        /// <summary>
        /// Returns true only when patchExePath ends with one of the allowed endings. For example,
        /// "C:\ProgramData\...\Components\DataProtect\OCD\IDPPatch.exe" passes when its tail
        /// matches an entry. string.EndsWith here is case-sensitive, so a path that differs only in
        /// letter case is rejected.
        /// </summary>
        static bool ValidatePatchExePath(String patchExePath)
        {
            bool valid = false;

            // Always validate the path
            ArrayList pathList = PatchExePaths();
            for (int i = 0; i < pathList.Count; ++i)
            {
                if (patchExePath.EndsWith((String)pathList[i]))
                {
                    valid = true;
                    break;                
                }
            }

            return valid;
        }

        /// <summary>
        /// Opens the key at HKEY_LOCAL_MACHINE\version and treats each subkey as a flavor. A flavor
        /// becomes a QBRegEntry only when its KeyName value resolves to an existing directory.
        /// Almost every failure is swallowed per subkey, so the result is whatever could be read,
        /// possibly an empty list, and never an exception.
        /// </summary>
        private static List<QBRegEntry> GetPathRegistryEntryHelper(string version, string KeyName, bool getFromAllSkus)
        {
            RegistryKey HKLM = Registry.LocalMachine;

            // OpenSubKey returns null for a missing key, in which case the empty list is returned.
            RegistryKey rk = HKLM.OpenSubKey(version);
            List<QBRegEntry> list = new List<QBRegEntry>();
            if (rk != null)
            {
                string[] subKeys = null;
                try
                {
                    // If the subkey names cannot be read, the method gives up on this whole key
                    // and returns the empty list.
                    subKeys = rk.GetSubKeyNames();
                }
                catch (System.Exception ex)
                {
                    return list;
                }

                
                for (int i = 0; i < subKeys.Length; i++)
                {
                    try
                    {
                        // If the subkey cannot be opened, subKey is null and the GetValue call
                        // below throws; the inner catch then skips this flavor.
                        RegistryKey subKey = rk.OpenSubKey(subKeys[i]);
                                                
                        string value = "";
                        try
                        {
                            object value1 = subKey.GetValue(KeyName);
                            // Flavors without the requested value are skipped rather than
                            // producing an entry with an empty path.
                            if (value1 == null)
                            {
                                continue;
                            }
                            value = value1.ToString();
                        }
                        catch (Exception ex)
                        {                            
                            continue;
                        }

                        try
                        {
                            String dataPath = "";

                            // Some older path format saves the whole exe file path in this registry, we need to get just directory path
                            if (KeyName.CompareTo(PathRegistryKey) == 0)
                            {
                                // The Path value holds an exe file path, so only its directory is
                                // kept; for example, "C:\X\app.exe" gives "C:\X". DataPath values
                                // are used unchanged.
                                dataPath = System.IO.Path.GetDirectoryName(value);
                            }
                            else
                            {
                                dataPath = value;
                            }
                                                        
                            // Only directories that exist on disk produce entries, so a stale
                            // registry value is ignored.
                            if (System.IO.Directory.Exists(dataPath))
                            {
                                QBRegEntry entry = new QBRegEntry();
                                entry.dataPath = dataPath;
                                // The flavor is the subkey name itself, which is later passed to
                                // ChannelUpdateManager.
                                entry.flavor = subKeys[i];

                                try
                                {
                                    // qbExePath stores the folder of the Path value, not the exe
                                    // file, even when KeyName is DataPath.
                                    object qbExePath = subKey.GetValue(PathRegistryKey);
                                    if (qbExePath != null)
                                    {
                                        entry.qbExePath = System.IO.Path.GetDirectoryName(qbExePath.ToString());                                        
                                    }
                                    
                                    object QBVersion = subKey.GetValue(QBVersionRegistryKey);
                                    if (QBVersion != null)
                                    {
                                        // The value is split after two characters; for example,
                                        // "23012" gives major 23 and minor 12. A value shorter
                                        // than two characters or one that is not numeric throws
                                        // here. The empty catch below swallows it, and the entry
                                        // is still added with its major and minor versions unset.
                                        String versionInfo = QBVersion.ToString();

                                        //QBVersion containts the version of QB in the form of nnnnn
                                        //where nn is the main version number and nnn is the minor version no.
                                        entry.qbMajorVersion = Convert.ToInt32(versionInfo.Substring(0, 2));
                                        entry.qbMinorVersion = Convert.ToInt32(versionInfo.Substring(2));
                                    }
                                }
                                catch (System.Exception ex){}

                                // The entry is added even when reading the exe path or the version
                                // failed, so callers must allow for an empty qbExePath or zero
                                // versions.
                                list.Add(entry);
                                // With getFromAllSkus false, the scan stops after the first flavor
                                // that yields an existing directory.
                                if (getFromAllSkus == false)
                                    break;                                
                            }
                        }
                        catch (System.Exception ex)
                        {
                            
                        }
                    }
                    catch (System.Exception ex)
                    {
                        
                    }
                }
            }
            return list;
        }

        // Do not actually start the patch if QBIDPService if the version is too old
        public static bool CanServiceRunPatch()
        {
            // Returns true only when the service exe beside this application reports a file
            // version at or above minVersionForServicePatch.
            bool success = false;
            Version serviceVersion = null;
            // Version.CompareTo compares the major, minor, build and revision parts in that order.
            Version minVersionForServicePatch = new Version("1.26.21.4000");

            try
            {                                
                // The service exe is expected in the folder of Application.ExecutablePath, not in
                // the patch folder.
                String servicePath = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), kServiceExeName);
                serviceVersion = GetVersionFromFile(servicePath);
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("ERROR get the service path and/or version ", ex); // IDPPatch may be removed during OCD, thus we can't use the Patch path
                return success;
            }

            try
            {
                // If the service exe is missing, GetVersionFromFile returns null. CompareTo on
                // null then throws a NullReferenceException, which the catch below logs, and the
                // method returns false.
                if (serviceVersion.CompareTo(minVersionForServicePatch) >= 0)
                {
                    success = true;
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("ERROR comparing the service version ", ex);
                return success;
            }

            return success;
        }

        /// <summary>
        /// Returns the version of ApplicationExeName in path when it is newer than currentVersion,
        /// or equal to it if includeSameVersion is set; otherwise it returns null. A missing file,
        /// an unreadable version or any exception also gives null.
        /// </summary>
        static Version CheckForNewVersion(String path, Version currentVersion, bool includeSameVersion)
        {
            Version newVersion = null;
            try
            {
                String appPath = Path.Combine(path, ApplicationExeName);
                Version pathVersion = GetVersionFromFile(appPath);

                if (pathVersion != null)
                {
                    // compare starts at -1, so a null currentVersion treats any readable file
                    // version as newer.
                    int compare = -1;
                    if (currentVersion != null)
                    {
                        compare = currentVersion.CompareTo(pathVersion);
                    }

                    if (compare < 0 || (includeSameVersion && compare <= 0))
                    {
                        newVersion = pathVersion;
                    }
                }
            }
            catch (Exception ex) { }

            return newVersion;
        }

        private static List<QBRegEntry> GetQBDataPathList()
        {        
            // Gathers entries for every flavor under every QBVersions key, using DataPath, in
            // QBVersions order and then subkey order; that order decides ties in the callers.
            List<QBRegEntry> qbLocationList = new List<QBRegEntry>();
            try
            {
                foreach (String temp in QBVersions)
                {                
                    qbLocationList.AddRange(GetPathRegistryEntryHelper(temp, OCDUtils.DataPathRegistryKey, true));
                }
            }
            catch (Exception ex)
            { /*Suppress any exception*/ }
            return qbLocationList;
        }

        /// <summary>
        /// Picks the install whose exe folder exists and whose QB major and minor versions are
        /// highest, stores that QB version in the persisted settings, and returns the entry, or
        /// null if there is none.
        /// </summary>
        public static QBRegEntry FindLatestQB()
        {
            QBRegEntry ocdPathEntry = null;
            List<QBRegEntry> qbLocationList = null;
                        
            if (qbLocationList == null)
            {
                qbLocationList = GetQBDataPathList();
            }

            int qbMajorVersion = 0;
            int qbMinorVersion = 0;

            for (int i = 0; i < qbLocationList.Count; i++)
            {
                try
                {
                    // The existence check uses qbExePath, so an entry whose Path value was missing
                    // or unreadable cannot be chosen.
                    string qb_dataPath = qbLocationList[i].qbExePath;

                    if (System.IO.Directory.Exists(qb_dataPath))
                    {
                        //Select path for latest QB
                        if (qbMajorVersion < qbLocationList[i].qbMajorVersion ||
                            (qbMajorVersion == qbLocationList[i].qbMajorVersion && qbMinorVersion < qbLocationList[i].qbMinorVersion))
                        {
                            // The comparison is strict, so among installs with equal versions the
                            // first one in list order is kept.
                            ocdPathEntry = qbLocationList[i];
                            qbMajorVersion = ocdPathEntry.qbMajorVersion;
                            qbMinorVersion = ocdPathEntry.qbMinorVersion;
                        }                        
                    }
                }
                catch (System.Exception ex)
                {
                    Logger.WriteToLog("Error finding latest QB version", ex);
                }
            }

            // Nothing is saved when the minor version is 0, for example when the value was
            // "23000", because both parts must be positive.
            if (qbMajorVersion > 0 && qbMinorVersion > 0)
            {
                //To save the QB version in the IDP settings file                
                OLBUPersistedSettings ps = OLBUPersistedSettings.GetInstance();
                if (ps != null)
                {
                    // Example: major 23 and minor 12 format as "23.0.0000.012", which parses to
                    // Version 23.0.0.12. Minor 4050 formats as "23.0.0004.050".
                    string qbVersionString = string.Format("{0,0:D2}.0.{1,0:D4}.{2,0:D3}", qbMajorVersion, qbMinorVersion / 1000, qbMinorVersion % 1000);
                    Version qbVersion = new Version(qbVersionString);

                    // Version inequality compares values, so settings are written to disk only
                    // when the QB version actually changed.
                    if (ps.QBVersion != qbVersion)
                    {
                        ps.QBVersion = qbVersion;
                        ps.WriteDataToDisk();
                    }

                    // Registers the QB version as a global parameter named "QBVersion" in the same
                    // ExpressionEvaluator that GetUpdateOperation uses to evaluate the update
                    // expression.
                    OnlineBackup.Utilities.ExpressionEvaluator.GetInstance().AddGlobalParam(OCDUtils.QBVersionRegistryKey, qbVersion);
                }
            }

            return ocdPathEntry;
        }

        /// <summary>
        /// On entry, newVersion is the version to beat; on return it is the version of the chosen
        /// patch's ApplicationExeName. The method returns the install whose OCD folder holds the
        /// newest strictly newer patch. If there is none and includeSameVersion is set, it accepts
        /// an equal version instead. It also records the highest QB version among installs that
        /// have an OCD folder.
        /// </summary>
        private static QBRegEntry GetPathDetailsOfNewOcdPatch(ref Version newVersion, bool includeSameVersion)
        {
            QBRegEntry ocdPathEntry = null;
            List<QBRegEntry> qbLocationList = null;
            bool FromOLBU = true;

            // If we came from OLBU, it has added windows registry entries,
            // so directly read from windows registry
            if (qbLocationList == null)
            {
                qbLocationList = GetQBDataPathList();
            }

            // This version represents the version of our app.  We will only
            // consider a path for the to return if this version is newer than this value or if the
            // directory is where IDP is installed.  The exceptional case of the second case is
            // if no path is found newer than this version and IDP is installed
            Version ourVersion = newVersion;

            //Variables to store the qb version
            int qbMajorVersion = 0;
            int qbMinorVersion = 0;

            for (int i = 0; i < qbLocationList.Count; i++)
            {
                try
                {
                    string patchPath = String.Empty;
                    if (FromOLBU == true)
                    {
                        // The patch folder is the data path plus Components\DataProtect\OCD\.
                        patchPath = Path.Combine(qbLocationList[i].dataPath, OcdFolderOffset);
                    }
                    else
                    {
                        patchPath = qbLocationList[i].dataPath;
                    }

                    // Only installs that have an OCD folder count, both for the QB version
                    // tracking and for the patch search.
                    if (System.IO.Directory.Exists(patchPath))
                    {
                        //Track the latest QB version
                        if (qbMajorVersion < qbLocationList[i].qbMajorVersion ||
                            (qbMajorVersion == qbLocationList[i].qbMajorVersion && qbMinorVersion < qbLocationList[i].qbMinorVersion))
                        {
                            qbMajorVersion = qbLocationList[i].qbMajorVersion;
                            qbMinorVersion = qbLocationList[i].qbMinorVersion;
                        }                                                

                        // ourVersion rises with each match, so the final result is the newest
                        // patch across all installs whatever their order. For example, running 1.0
                        // with installs holding 1.2 and then 1.1 still returns 1.2. Because equal
                        // versions are rejected here, the first of several equal patches wins.
                        Version patchVersion = CheckForNewVersion(patchPath, ourVersion, false);
                        if (patchVersion != null)
                        {
                            //Update the latest version so far
                            ourVersion = patchVersion;
                            //Update the latest version generated by the app
                            newVersion = ourVersion;
                            ocdPathEntry = qbLocationList[i];
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    Logger.WriteToLog("Error finding ocd folder", ex);
                }
            }

            //save the QB version number in the IDP setting file
            OLBUPersistedSettings ps = OLBUPersistedSettings.GetInstance();
            // This uses the same format and save rules as FindLatestQB, but the QB version here
            // comes only from installs with an OCD folder, so it can differ from the one
            // FindLatestQB saves.
            if (ps != null && qbMajorVersion > 0 && qbMinorVersion > 0)
            {
                string qbVersionString = string.Format("{0,0:D2}.0.{1,0:D4}.{2,0:D3}", qbMajorVersion, qbMinorVersion / 1000, qbMinorVersion % 1000);
                Version qbVersion = new Version(qbVersionString);

                if (ps.QBVersion != qbVersion)
                {
                    ps.QBVersion = qbVersion;
                    ps.WriteDataToDisk();
                }

                OnlineBackup.Utilities.ExpressionEvaluator.GetInstance().AddGlobalParam(OCDUtils.QBVersionRegistryKey, qbVersion);
            }
            
            // The second pass runs only when no strictly newer patch was found and the caller
            // allows the same version.
            if (ocdPathEntry == null)
            {
                if (includeSameVersion)
                {
                    // newVersion was not changed by the first pass, so this resets ourVersion to
                    // the version the caller passed in.
                    ourVersion = newVersion;
                    // see if there's a patch file in a qb install dir
                    for (int i = 0; i < qbLocationList.Count; i++)
                    {
                        try
                        {
                            string patchPath = String.Empty;
                            if (FromOLBU == true)
                            {
                                patchPath = Path.Combine(qbLocationList[i].dataPath, OcdFolderOffset);
                            }
                            else
                            {
                                patchPath = qbLocationList[i].dataPath;
                            }

                            if (System.IO.Directory.Exists(patchPath))
                            {
                                // Equal versions are accepted and ourVersion moves up to each
                                // match, so among patches of the same version the last one in list
                                // order wins. For example, running 1.2 with two installs both at
                                // 1.2 returns the later install.
                                Version patchVersion = CheckForNewVersion(patchPath, ourVersion, includeSameVersion);
                                if (patchVersion != null)
                                {
                                    //Update the latest version so far
                                    ourVersion = patchVersion;
                                    //Update the latest version generated by the app
                                    newVersion = ourVersion;                                    
                                    ocdPathEntry = qbLocationList[i];
                                }
                            }
                        }
                        catch (System.Exception ex)
                        {
                            Logger.WriteToLog("Error finding ocd folder (same version ok)", ex);
                        }
                    }
                }
            }

            return ocdPathEntry;
        }

        /// <summary>
        /// newVersion starts as the running ProductVersion. If no patch is found it stays at that
        /// version and patchExePath stays empty, so callers must check the return value before
        /// using either.
        /// </summary>
        private static bool PatchAvailableInternal(out String patchExePath, out Version newVersion, bool andSameVersion)
        {
            bool available = false;

            patchExePath = String.Empty;
            newVersion = new Version(Application.ProductVersion);

            QBRegEntry patchEntry = GetPathDetailsOfNewOcdPatch(ref newVersion, andSameVersion);
            // The entry's dataPath does not include the OCD folder, so the offset is appended
            // again below.
            String patchPath = patchEntry != null ? patchEntry.dataPath : null;

            Logger.WriteToLog("checking for OCD Patch");
            if (!String.IsNullOrEmpty(patchPath))
            {
                Logger.WriteToLog("OCD patch path: {0}", patchPath, Logger.OLBULogLevel.INFO);
                String patchFileName = PatchApplicationExeName;
                String ocdPath = Path.Combine(patchPath, OCDUtils.OcdFolderOffset);
                // This gives dataPath\Components\DataProtect\OCD\IDPPatch.exe.
                patchExePath = Path.Combine(ocdPath, patchFileName);

                // The search only checked for the OCD folder and ApplicationExeName, so the
                // launcher exe itself must also be present.
                if (File.Exists(patchExePath))
                {
                    available = true;
                    Logger.WriteToLog("Using patch app: {0}", patchExePath, Logger.OLBULogLevel.TRACE);
                }
                else
                {
                    Logger.WriteToLog("ERROR - No OCD patch executable: {0}", patchExePath, Logger.OLBULogLevel.INFO);
                }
            }
            else
            {
                Logger.WriteToLog("No OCD patch path", Logger.OLBULogLevel.INFO);
            }

            return available;
        }

        /// <summary>
        /// Public wrapper that returns exactly what PatchAvailableInternal produces, passing the
        /// out values through locals.
        /// </summary>
        public static bool PatchAvailable(out String patchExePath, out Version newVersion, bool includeSameVersion)
        {
            bool available = false;
            String patchExePathFromFunction = String.Empty;
            Version newVersionFromFunction = null;

            available = PatchAvailableInternal(out patchExePathFromFunction, out newVersionFromFunction, includeSameVersion);

            patchExePath = patchExePathFromFunction;
            newVersion = newVersionFromFunction;

            return available;
        }

        /// <summary>
        /// Returns a Rollback result only when a local patch at the running version or newer
        /// exists, the service is installed, running and new enough, and both rollback files exist.
        /// In every other case it returns None.
        /// </summary>
        public static OCDInfo RollbackAvalailable()
        {
            OCDInfo result = new OCDInfo(UpdateType.None); 
            Version newVersion = null;
            String patchPath = String.Empty;

            if (PatchAvailableInternal(out patchPath, out newVersion, true))
            {
                if (IBuEngHostProxy.IsServiceInstalledAndRunning(kServiceName) && CanServiceRunPatch()) // no rollback if IDP service is either not installed or not running or too old to handle 
                {
                    Logger.WriteToLog("The current available patch is {0}", patchPath, Logger.OLBULogLevel.TRACE);
                    // String.Replace changes every occurrence of "OCD" in the path. For example,
                    // "...\DataProtect\OCD\IDPPatch.exe" becomes
                    // "...\DataProtect\ROLLBACK\IDPPatch.exe", and the second call then turns that
                    // into "...\ROLLBACK\" plus ApplicationExeName.
                    string rollbackPatchPathString = patchPath.Replace("OCD", "ROLLBACK");
                    string rollbackExePath = rollbackPatchPathString.Replace(PatchApplicationExeName, ApplicationExeName);
                    if (File.Exists(rollbackPatchPathString) && File.Exists(rollbackExePath))
                    {
                        // The reported version is that of the rollback folder's application exe,
                        // not the version of the patch found above. It is null if that version
                        // cannot be read.
                        newVersion = OCDUtils.GetVersionFromFile(rollbackExePath);
                        Logger.WriteToLog("The current RollBack patch is Version: {0}, Path: {1}", newVersion, rollbackPatchPathString, Logger.OLBULogLevel.INFO);
                        result = new OCDInfo(UpdateType.Rollback, newVersion, rollbackPatchPathString);
                    }
                    else
                    {
                        Logger.WriteToLog("There is NO Rollback available at: {0}", rollbackPatchPathString, Logger.OLBULogLevel.INFO);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Writes two files into two nested folders under CommonApplicationData: a temp file
        /// holding patchFilePath and a user file holding the current user and domain. Both are
        /// opened to the local Users group, and the temp file is then copied to the flag file.
        /// Returns true only when that copy succeeds.
        /// </summary>
        public static bool AddQBIDPServiceFlagFile(String patchFilePath)
        {
            Logger.WriteToLog("Creating trigger file: {0}", kStartPatchFlagFile, Logger.OLBULogLevel.INFO);

            bool success = false;

            // Get the path
            String commonAppPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            commonAppPath = commonAppPath + @"\Intuit";

            // A failure to create a folder is only logged; the file writes below then fail, and
            // the outer catch returns false.
            if (!Directory.Exists(commonAppPath))
            {
                try
                {
                    Directory.CreateDirectory(commonAppPath);
                    Thread.Sleep(WaitFileIOInterval);
                }
                catch (Exception ex)
                {
                    Logger.WriteToLog("Exception creating app data path: {0}", commonAppPath, ex);
                }
            }

            commonAppPath = commonAppPath + @"\NorvaTo";

            if (!Directory.Exists(commonAppPath))
            {
                try
                {
                    Directory.CreateDirectory(commonAppPath);
                    Thread.Sleep(WaitFileIOInterval);
                }
                catch (Exception ex)
                {
                    Logger.WriteToLog("Exception creating app data path: {0}", commonAppPath, ex);
                }
            }
            // The temp file and the flag file differ only by extension; destFile has the
            // kStartPatchFlagFile name.
            String tempFile = commonAppPath + @"\QBIDTCredentials.nire";
            String destFile = commonAppPath + @"\QBIDTCredentials.erin";
            String userFile = commonAppPath + @"\" + OCDUtils.kCurrentIDPUser;

            try
            {
                // Delete any old files
                if (File.Exists(tempFile))
                {
                    File.Delete(tempFile);
                    Thread.Sleep(WaitFileIOInterval);
                }
                
                // Create the patchEXEPath into a file
                using (StreamWriter writer = File.CreateText(tempFile))
                {
                    // The content is exactly the string passed in; StartPatchWithService passes
                    // the patch folder, not the exe path.
                    writer.Write(patchFilePath);
                    writer.Close();
                }

                if (File.Exists(tempFile)) // set perimisions for all users for what we do to the temp file
                {
                    try
                    {
                        // This is to make sure the security access for the folder
                        // - ACL changes are not propagating quickly
                        FileSecurity acl = File.GetAccessControl(tempFile);
                        // Grants the local Users group full control. ACL failures are logged but
                        // do not stop the steps that follow.
                        acl.AddAccessRule(new FileSystemAccessRule("Users", FileSystemRights.FullControl, AccessControlType.Allow));
                        File.SetAccessControl(tempFile, acl);
                        Thread.Sleep(WaitFileIOInterval);
                    }
                    catch (UnauthorizedAccessException uaex)
                    {
                        Logger.WriteToLog("Temp file unauthorized access exception", uaex.ToString(), Logger.OLBULogLevel.INFO);
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteToLog("Temp file acl exception", ex);
                    }
                }

                 // Delete any old files
                if (File.Exists(userFile))
                {
                    File.Delete(userFile);
                    Thread.Sleep(WaitFileIOInterval);
                }

                // Write the current user into a file
                using (StreamWriter writer = File.CreateText(userFile))
                {
                    // Written as "user|DOMAIN|", with a trailing separator after the domain.
                    writer.Write(SystemInformation.UserName + "|" + SystemInformation.UserDomainName + "|");
                    writer.Close();
                }

                if (File.Exists(userFile)) // set perimisions for all users for what we do to the temp file
                {
                    try
                    {
                        FileSecurity acl = File.GetAccessControl(userFile);
                        acl.AddAccessRule(new FileSystemAccessRule("Users", FileSystemRights.FullControl, AccessControlType.Allow));
                        File.SetAccessControl(userFile, acl);
                        Thread.Sleep(WaitFileIOInterval);
                    }
                    catch (UnauthorizedAccessException uaex)
                    {
                        Logger.WriteToLog("userFile file unauthorized access exception", uaex.ToString(), Logger.OLBULogLevel.INFO);
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteToLog("Temp file acl exception", ex);
                    }
                }

                // The flag file is produced last, copied with overwrite from a temp file that is
                // already complete, so it appears only after the user file is written.
                if (File.Exists(tempFile))
                {
                    File.Copy(tempFile, destFile, true);
                    success = true;
                    Thread.Sleep(WaitFileIOInterval);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("Flag file creation exception", ex);
            }

            return success;
        }

        /// <summary>
        /// Waits one interval, then polls up to 10 more times, so it gives up after about 55
        /// seconds (5 s + 10 x 5 s). Any running process named PatchApplicationName counts as
        /// success.
        /// </summary>
        private static bool DidServiceStartPatch()
        {
            bool success = false;

            // Delay for a bit - this should be the min time for service to start the patch
            Thread.Sleep(WaitPatchProcInterval);

            // See if the patch process is already running
            int tries = 0;
            while (tries < 10 && Process.GetProcessesByName(PatchApplicationName).Length < 1)
            {
                Thread.Sleep(WaitPatchProcInterval);
                tries++;
            }

            // Verify
            Process[] prorNet = Process.GetProcessesByName(PatchApplicationName);
            if (prorNet != null && prorNet.Length > 0)
            {
                success = true;
            }

            return success;
        }

        /// <summary>
        /// Runs when the channel download ends. It first shuts down the download dispatcher so the
        /// STA thread can leave Dispatcher.Run. A download counts as successful only when status is
        /// empty and error is 0.
        /// </summary>
        private static void UpdateCompleteHandler(String status, int error)
        {
            StopDownloadDispatcher();
            if (String.IsNullOrEmpty(status) && error == 0)
            {
                Logger.WriteToLog("OCD download complete", Logger.OLBULogLevel.INFO);

                // track event
                OmnitureTracking.trackEvent(OmnitureTracking.EventToTrack.OCDDownload,
                    OmnitureTracking.EventToTrackOperation.End, OmnitureTracking.EventToTrackResult.Success);

                // While a backup or restore is in progress, the downloaded patch is not applied,
                // and nothing here schedules a retry.
                if (!OnlineBackupManager.GetInstance().BackupInProgress && !OnlineBackupManager.GetInstance().RestoreInProgress)
                {
                    // Passing doForceUpdate false means that if the check still asks for a
                    // Download, it only logs a warning instead of starting another download.
                    CheckAndUpgradeApplication(false, false);
                }
                else
                {
                    Logger.WriteToLog("Skipping OCD update after download due to backup or restore", Logger.OLBULogLevel.INFO);
                }
            }
            else
            {
                Logger.WriteToLog("Unable to download the update error is {0}", error, Logger.OLBULogLevel.INFO);
                // track event
                OmnitureTracking.trackEvent(OmnitureTracking.EventToTrack.OCDDownload,
                    OmnitureTracking.EventToTrackOperation.End, OmnitureTracking.EventToTrackResult.Fail);
            }
        }

        /// <summary>
        /// Returns true only when the service was handed the patch and the patch process appeared;
        /// the app is already exiting by then. On false, StartPatch falls back to launching the
        /// patch directly.
        /// </summary>
        private static bool StartPatchWithService(String patchExePath, Version newVersion)
        {
            // SafeToShutdownOLBUApp opens the OCD patching activity. Each outcome below closes it
            // with DoneActivity, passing an OCDError code on failure.
            if (SafeToShutdownOLBUApp())
            {
                try
                {
                    // track event
                    OmnitureTracking.trackEvent(OmnitureTracking.EventToTrack.OCDViaService,
                        OmnitureTracking.EventToTrackOperation.Begin, newVersion.ToString());

                    // Get path and add the "flag" file to trigger service to actual start the patcher                
                    String patchFilePath = Path.GetDirectoryName(patchExePath);
                    if (AddQBIDPServiceFlagFile(patchFilePath))
                    {
                        if (DidServiceStartPatch())
                        {
                            // The relaunch is scheduled before the app exits and marked as a
                            // service-driven restart.
                            ScheduleWindowsRestartTask(true, newVersion);
                            Logger.WriteToLog("Launching patch exe", Logger.OLBULogLevel.INFO);

                            ActivityControl.Instance.DoneActivity(ActivityName.OCD, ActivityType.Patching); // we don't need to wait for OLBU to shut down to complete the ICS, this is ok here
                            StopApplicationforUpgrade();

                            return true;
                        }
                        else
                        {
                            Logger.WriteToLog("ERROR - unable to launch patch exe");
                            ActivityControl.Instance.DoneActivity(ActivityName.OCD, ActivityType.Patching, (int)OCDError.OCD_START_PATCH_ERROR);

                            // track event
                            OmnitureTracking.trackEvent(OmnitureTracking.EventToTrack.OCDViaService,
                                OmnitureTracking.EventToTrackResult.Fail, newVersion.ToString());
                        }
                    }
                    else
                    {
                        Logger.WriteToLog("ERROR - unable to add patch launch flag file");
                        ActivityControl.Instance.DoneActivity(ActivityName.OCD, ActivityType.Patching, (int)OCDError.OCD_FLAG_FILE_ERROR);

                        // track event
                        OmnitureTracking.trackEvent(OmnitureTracking.EventToTrack.OCDViaService,
                            OmnitureTracking.EventToTrackResult.Fail, newVersion.ToString());
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteToLog("Unable to start the patch exe", ex);
                    ActivityControl.Instance.DoneActivity(ActivityName.OCD, ActivityType.Patching, (int)OCDError.OCD_EXCEPTION);
                     
                    // track event
                    OmnitureTracking.trackEvent(OmnitureTracking.EventToTrack.OCDViaService,
                        OmnitureTracking.EventToTrackResult.Exception, newVersion.ToString());
                }
            }

            return false;
        }

        /// <summary>
        /// The single-argument overload always forces the download step.
        /// </summary>
        public static void CheckAndUpgradeApplication(bool calledAtStartup)
        {
            CheckAndUpgradeApplication(calledAtStartup, true);
        }

        /// <summary>
        /// Runs the check and any download on a new STA thread, so the caller returns at once. The
        /// thread lives until CheckAndUpgradeApplicationSTA returns, which includes any time spent
        /// in the download dispatcher loop.
        /// </summary>
        public static void CheckAndUpgradeApplication(bool calledAtStartup, bool doForceUpdate)
        {
            // Creating a thread with STA mode
            Thread USKThread = new Thread(new ParameterizedThreadStart(CheckAndUpgradeApplicationSTA));
            USKThread.SetApartmentState(ApartmentState.STA);
            USKThread.Start(doForceUpdate);
        }

        /// <summary>
        /// Exact value equality with the running ProductVersion; null gives false.
        /// </summary>
        public static bool IsThisOurVersion(Version versionToCheck)
        {
            Version ourVersion = new Version(Application.ProductVersion);
            return versionToCheck != null && versionToCheck == ourVersion;
        }

        /// <summary>
        /// A missing or unreadable file gives a null version and therefore false.
        /// </summary>
        public static bool IsThisOurVersion(String idpExePath)
        {
            Version ourVersion = GetVersionFromFile(idpExePath);
            return IsThisOurVersion(ourVersion);
        }

        /// <summary>
        /// True only for a version strictly greater than the running ProductVersion; null gives
        /// false.
        /// </summary>
        public static bool IsThisVersionNewer(Version newerVersion)
        {
            Version ourVersion = new Version(Application.ProductVersion);
            return newerVersion != null && newerVersion.CompareTo(ourVersion) > 0;
        }

        public static bool IsThisVersionNewer(String idpExePath)
        {
            Version ourVersion = GetVersionFromFile(idpExePath);
            return IsThisVersionNewer(ourVersion);
        }

        /// <summary>
        /// Builds a four-part Version from the file version fields, not the product version. A
        /// missing file returns null, and an exception is logged and also returns null.
        /// </summary>
        public static Version GetVersionFromFile(String path)
        {
            Version version = null;
            try
            {
                if (File.Exists(path))
                {
                    FileVersionInfo fv = FileVersionInfo.GetVersionInfo(path);
                    version = new Version(fv.FileMajorPart.ToString() + "." + fv.FileMinorPart + "." + fv.FileBuildPart + "." + fv.FilePrivatePart);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("Unable to get version from: {0}", path, ex);
            }

            return version;
        }

        /// <summary>
        /// Returns version and patch path in OCDInfo:
        ///  *************************************************
        ///  Update type | patch path | version
        ///  *************************************************
        ///  Unknown | null | null
        ///  Rollback | patchPath | rollbackVersion
        ///  None | null | null
        ///  Update | patchPath | latestVersion
        ///  Download | null | version
        ///  *************************************************
        /// </summary>
        /// <returns>OCDInfo(UpdateType.Unknown) if there was an error</returns>
        public static OCDInfo GetOCDInfo()
        {
            // Starts as Unknown; any branch that leaves it unchanged is turned into None before
            // returning.
            OCDInfo ocdInfo = new OCDInfo(UpdateType.Unknown);

            // After setup the server's or debug expression decides the result; before setup, only
            // the local patch scan does.
            if (OLBUPersistedSettings.GetInstance().SetupComplete == true)
            {
                Version updateVersion = null;
                UpdateType updateType = GetUpdateOperation(out updateVersion);

                switch (updateType)
                {
                    case UpdateType.Unknown:
                        {
                            break;
                        }

                    case UpdateType.Rollback: // Rollback: check if it's really time to rollback
                        {
                            // RollbackAvalailable still returns None if no rollback files exist or
                            // the service cannot run the patch.
                            ocdInfo = RollbackAvalailable();
                            break;
                        }

                    case UpdateType.None:
                        {
                            ocdInfo = new OCDInfo(UpdateType.None);
                            break;
                        }

                    case UpdateType.Update: // Update: check if a patch is already available locally
                        {
                            if (updateVersion != null)
                            {
                                // A requested version equal to the running one means the update is
                                // already applied.
                                if (IsThisOurVersion(updateVersion)) // version we are running just updated
                                {
                                    ocdInfo = new OCDInfo(UpdateType.None);
                                }
                                else if (IsThisVersionNewer(updateVersion)) // Remote version is actually newer
                                {
                                    // The local search excludes the running version, so only a
                                    // strictly newer patch can satisfy the request.
                                    Version newVersion = null;
                                    String patchPath = String.Empty;
                                    if (PatchAvailableInternal(out patchPath, out newVersion, false))
                                    {
                                        ocdInfo = new OCDInfo(UpdateType.Update, newVersion, patchPath);
                                        // The local search picks the newest patch, which can
                                        // differ from the requested version. For example, with
                                        // running 1.26, requested 1.27 and a local 1.28, the
                                        // result is an Update to 1.28 and the mismatch is logged.
                                        if (newVersion != updateVersion)
                                        {
                                            Logger.WriteToLog("Update: Found vers {0} locally, but {1} is requested", newVersion, updateVersion, Logger.OLBULogLevel.INFO);
                                        }
                                    }
                                    else
                                    {
                                        // No suitable local patch gives a Download result carrying
                                        // the requested version and an empty path.
                                        ocdInfo = new OCDInfo(UpdateType.Download, updateVersion);
                                    }
                                }
                                else
                                {
                                    // An older requested version leaves the result Unknown, which
                                    // the final check turns into None.
                                    Logger.WriteToLog("Warning: Older version found in control string: {0}", updateVersion, Logger.OLBULogLevel.INFO);
                                }
                            }

                            break;
                        }
                    default:
                        {
                            break;
                        }
                }
            }
            else
            {
                // We have to check subscription and see if IDP can run, 
                // if it can run, then IDP setup is complete and Update Expression won't be None
                OLBUPersistedSettings ps = OLBUPersistedSettings.GetInstance();
                OnlineBackupManager.GetInstance().CheckSubscriptionStatus(ps);

                // If someone uninstalls and installs us, we need to find the latest patch.
                Version updateVersion = null;
                String patchPath = String.Empty;
                // Outside completed setup, any local patch strictly newer than the running version
                // is used, whatever the server expression says.
                if (PatchAvailableInternal(out patchPath, out updateVersion, false))
                {
                    ocdInfo = new OCDInfo(UpdateType.Update, updateVersion, patchPath);
                }
                else
                {
                    ocdInfo = new OCDInfo(UpdateType.None);                    
                }
            }

            // This ensures callers never receive Unknown, despite the summary above.
            if (ocdInfo.UpdateType == UpdateType.Unknown)
            {
                ocdInfo = new OCDInfo(UpdateType.None);
            }

            Logger.WriteToLog("GetOCDInfo returned: {0}", ocdInfo.ToString(), Logger.OLBULogLevel.INFO);
            return ocdInfo;
        }

        /// <summary>
        /// Returns UpdateType. Has a valid result only when called after setup is complete.
        /// If op is OCDUtils.UpdateType.Update, updateToVersion contains the target version
        /// </summary>
        private static UpdateType GetUpdateOperation(out Version updateToVersion)
        {
            // Stays Unknown when there is no expression, when it evaluates to empty, or when the
            // result cannot be parsed as a version.
            UpdateType updateType = UpdateType.Unknown;
            updateToVersion = null;

            // A non-empty debug property "UpdateTask" takes precedence over the server's
            // "UPDATE_TASK" expression.
            String UpdateTask = OLBUDebugProperties.GetOLBUProperty("UpdateTask");
            if (string.IsNullOrEmpty(UpdateTask))
            {
                UpdateTask = Utilities.CSUtils.GetExpressionFromServer("UPDATE_TASK");
            }

            if (!String.IsNullOrEmpty(UpdateTask))
            {
                Logger.WriteToLog("Update Expression is  " + UpdateTask);
                // A result that is not a string makes this cast throw an InvalidCastException,
                // which is not caught in this method.
                String value = (String)Utilities.ExpressionEvaluator.GetInstance().EvaluateExpression(UpdateTask);

                if (!String.IsNullOrEmpty(value))
                {
                    // Upper-casing lets "no_update" and "rollback" match as well.
                    String updateTask = value.ToUpper();
                    Logger.WriteToLog("Update Action is  " + updateTask);

                    if (updateTask.Equals("NO_UPDATE"))
                    {
                        updateType = UpdateType.None;
                    }
                    else if (updateTask.Equals("ROLLBACK"))
                    {
                        updateType = UpdateType.Rollback;
                    }
                    else //Update to version X
                    {
                        try
                        {
                            updateToVersion = new Version(updateTask); // this could thrown an argument exception
                            updateType = UpdateType.Update;
                        }
                        catch (Exception ex)
                        {
                            Logger.WriteToLog("Unable to validate the version string '" + updateTask + "' for update", ex);
                            updateType = UpdateType.Unknown;
                        }
                    }
                }
            }

            return updateType;
        }

        private static void CheckAndUpgradeApplicationSTA(Object data)
        {
            // The thread argument is the boxed doForceUpdate flag passed to Thread.Start.
            bool doForceUpdate = (bool)data;
            // Every exception on this thread is caught and logged below, so a failure never
            // escapes the thread.
            try
            {                
                OCDInfo ocdInfo  = GetOCDInfo();
                if (ocdInfo.UpdateType != UpdateType.None && ocdInfo.UpdateType != UpdateType.Unknown)
                {
                    if (ocdInfo.UpdateType == UpdateType.Update || ocdInfo.UpdateType == UpdateType.Rollback)
                    {
                        // Update and Rollback both go through StartPatch; for Rollback, the path
                        // points at the patch in the ROLLBACK folder.
                        StartPatch(ocdInfo.Path, ocdInfo.Version);
                    }
                    else if (ocdInfo.UpdateType == UpdateType.Download)
                    {
                        if (doForceUpdate)
                        {
                            QBRegEntry ocdPathEntry = null;
                            try
                            {
                                // A download is tied to the newest install found by exe folder,
                                // which can differ from the install whose OCD folder the patch
                                // search used.
                                ocdPathEntry = FindLatestQB();
                            }
                            catch (Exception ex)
                            {
                                Logger.WriteToLog("Unable to GetPathDetailsOfNewOcdPatch", ex);
                            }

                            // Without an install that has an exe folder, no download starts and
                            // nothing is logged.
                            if (ocdPathEntry != null && !string.IsNullOrEmpty(ocdPathEntry.qbExePath))
                            {
                                // track event
                                OmnitureTracking.trackEvent(OmnitureTracking.EventToTrack.OCDDownload,
                                    OmnitureTracking.EventToTrackOperation.Begin, ocdInfo.Version.ToString());

                                Logger.WriteToLog("ocdPathEntry.qbMajorVersion is  " + ocdPathEntry.qbMajorVersion + "ocdPathEntry.flavor is  " + ocdPathEntry.flavor + "ocdPathEntry.qbExePath is  " + ocdPathEntry.qbExePath);
                                // The manager receives the chosen install's major QB version, its
                                // flavor (the registry subkey name) and its exe folder.
                                ChannelUpdateManager cManager = new ChannelUpdateManager("DataProtect", true, ocdPathEntry.qbMajorVersion, ocdPathEntry.flavor, ocdPathEntry.qbExePath);
                                // The handler is attached before UpdateNow, so a completion raised
                                // during that call is not missed.
                                cManager.UpdateCompleted += UpdateCompleteHandler;
                                cManager.UpdateNow();

                                // This call blocks in a message loop until UpdateCompleteHandler
                                // or application exit stops the dispatcher.
                                StartDownloadDispatcher();
                            }
                        }
                        else
                        {
                            Logger.WriteToLog("Warning: Need to download OCD but doForceDownload if false", Logger.OLBULogLevel.INFO);
                        }                        
                    }
                }                
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("Something went wrong when trying to update", ex);
            }
        }

        /// <summary>
        /// Shuts down any previous loop, records this thread's dispatcher, hooks application exit
        /// so the loop cannot outlive the app, and then blocks in Dispatcher.Run.
        /// </summary>
        private static void StartDownloadDispatcher()
        {
            StopDownloadDispatcher();
            Logger.WriteToLog("Starting download dispatcher", Logger.OLBULogLevel.INFO);
            s_downloadDispatcher = Dispatcher.CurrentDispatcher;
            Application.ApplicationExit += new EventHandler(OnApplicationExit);
            Dispatcher.Run();
        }

        /// <summary>
        /// The field is cleared before the shutdown request, so a later call, for example
        /// completion followed by exit, does nothing. BeginInvokeShutdown only queues the shutdown
        /// and does not wait for it.
        /// </summary>
        private static void StopDownloadDispatcher()
        {
            if (s_downloadDispatcher != null)
            {
                Dispatcher tempDispatcher = s_downloadDispatcher;
                s_downloadDispatcher = null;
                Logger.WriteToLog("Stopping download dispatcher", Logger.OLBULogLevel.INFO);
                tempDispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
            }            
        }

        private static void OnApplicationExit(object sender, EventArgs e)
        {
            StopDownloadDispatcher();
        }

        /// <summary>
        /// Matches StartPatch's signature so that StartPatch can post itself to the main window's
        /// thread.
        /// </summary>
        delegate void PatchDelegate(String patchExePath, Version newVersion);

        /// <summary>
        /// Does nothing when there is no main window. Off the UI thread it posts itself to that
        /// thread and returns at once, so the patch launch runs only on the UI thread. It is
        /// silently skipped while a backup or restore is in progress.
        /// </summary>
        public static void StartPatch(String patchExePath, Version newVersion)
        {
            // Note : Any async calls launching the patch should not directly invoke 
            //        this method because we need the following code to be seralized.
            if (OLBUMainWindow.GetInstance() != null)
            {
                if (OLBUMainWindow.GetInstance().InvokeRequired)
                {
                    Logger.WriteToLog("Starting patch on main thread", Logger.OLBULogLevel.INFO);
                    PatchDelegate foo = StartPatch;
                    OLBUMainWindow.GetInstance().BeginInvoke(foo, new object[] { patchExePath, newVersion });
                }
                else
                {
                    if (!OnlineBackupManager.GetInstance().BackupInProgress && !OnlineBackupManager.GetInstance().RestoreInProgress)
                    {
                        bool serviceIsRunning = IBuEngHostProxy.IsServiceInstalledAndRunning(OCDUtils.kServiceName);
                        bool OCDViaService = false;
                        // The service route is tried only when the service is running and at least
                        // the minimum version. If it returns false, the patch is launched
                        // directly.
                        if (serviceIsRunning && CanServiceRunPatch())
                        {
                            OCDViaService = StartPatchWithService(patchExePath, newVersion);
                        }

                        if (!OCDViaService)
                        {
                            StartPatchWithoutService(patchExePath, newVersion);
                        }
                    }
                }
            }
        } // end StartPatch()

        /// <summary>
        /// Launches the patch exe hidden with the argument "StartPatch", schedules a relaunch,
        /// closes the activity, and exits the app. If SafeToShutdownOLBUApp refuses, it only logs.
        /// </summary>
        private static void StartPatchWithoutService(String patchExePath, Version newVersion)
        {
            if (SafeToShutdownOLBUApp())
            {
                try
                {
                    // track event
                    OmnitureTracking.trackEvent(OmnitureTracking.EventToTrack.OCD,
                        OmnitureTracking.EventToTrackOperation.Begin, newVersion.ToString());

                    Logger.WriteToLog("About to start the patch program for upgrade.");

                    ProcessStartInfo info = new ProcessStartInfo();
                    info.WindowStyle = ProcessWindowStyle.Hidden;
                    info.Arguments = "StartPatch";
                    info.FileName = patchExePath;

                    Process process = Process.Start(info);

                    IntPtr h = process.Handle;

                    // Marks the relaunch as a restart without the service.
                    ScheduleWindowsRestartTask(false, newVersion);

                    ActivityControl.Instance.DoneActivity(ActivityName.OCD, ActivityType.Patching); // we don't need to wait for OLBU to shut down to complete the ICS, this is ok here
                    StopApplicationforUpgrade();
                }
                catch (System.ComponentModel.Win32Exception we)
                {
                    Logger.WriteToLog("Error starting the patch exe", we);
                }
                catch (Exception ex)
                {
                    Logger.WriteToLog("Unable to start the patch exe", ex);
                    ActivityControl.Instance.DoneActivity(ActivityName.OCD, ActivityType.Patching, (int)OCDError.OCD_START_PATCH_EXCEPTION);
                     
                    // track event
                    OmnitureTracking.trackEvent(OmnitureTracking.EventToTrack.OCD,
                        OmnitureTracking.EventToTrackResult.Exception, newVersion.ToString());
                }
            }
            else
            {
                Logger.WriteToLog("Skipping OCD upgrade since application should not be shutdown now.");
            }
        }

        private static void ScheduleWindowsRestartTask(bool ocdViaSrvc, Version newVersion)
        {
            if (OLBUPersistedSettings.GetInstance().SetupComplete)
            {
                bool isAboutBoxOpen = OLBUMainWindow.IsAboutBoxOpen();

                // check if the user has launched about box or IDP main window
                bool isMainWindowVisibleToUser = isAboutBoxOpen || (OlbuMainWindow.GetInstance() != null && OlbuMainWindow.GetInstance().IsVisible);

                // if the main window of IDP is visible to the user, then we show the look and feel window once it is restarted
                String autoRunStr = isMainWindowVisibleToUser ? "UserStart" : "Startup";
                String setupStr = isMainWindowVisibleToUser ? "/Setup" : String.Empty; //{IMP:SP-3} We do not want to show setup if the user has not explicity launched the IDP
                String restartTask = ocdViaSrvc ? "OCDRestartSvc" : "OCDRestart";

                string parameters = String.Format("/{0} {1} /{2}={3}", autoRunStr, setupStr, restartTask, newVersion);

                // Schedule the relaunch task using task scheduler
                Program.ScheduleRelaunchOfIDP(parameters, DateTime.Now.AddMinutes(2));
            }
        } // end ScheduleWindowsRestartTask()

        /// <summary>
        /// Logs and then calls OLBUMainWindow.ExitApp, so the caller should have finished its own
        /// bookkeeping first.
        /// </summary>
        private static void StopApplicationforUpgrade()
        {
            Logger.WriteToLog("Shutting down app to patch", Logger.OLBULogLevel.INFO);
            OLBUMainWindow.ExitApp();
        }

        /// <summary>
        /// Any exception from BeginActivity is treated as "patching may not start". On success the
        /// OCD patching activity stays open, and the caller must end it with DoneActivity.
        /// </summary>
        private static bool SafeToShutdownOLBUApp()
        {
            bool doIt = true;
            try
            {
                ActivityControl.Instance.BeginActivity(ActivityName.OCD, ActivityType.Patching, true);
            }
            catch (Exception ex)
            {
                doIt = false;
                Logger.WriteToLog("OCD Patching cannot start", ex);
            }

            return doIt;
        }

        /// <summary>
        /// Major OS version numbers; XP and Server 2003 both report major version 5, so those two
        /// constants share a value.
        /// </summary>
        public static class OperatingSystemVersions
        {
            public const int WinXP      = 5;
            public const int Win2003    = 5;
            public const int WinVista   = 6;
        };

        /// <summary>
        /// Represents the state of current application upgrade
        /// </summary>
        public enum UpdateType : int
        {
            /// <summary>
            /// Unknown never leaves GetOCDInfo. Download means no local patch was found, and
            /// Rollback means a rollback patch was found.
            /// </summary>
            Unknown   =  -2,
            Rollback  =  -1,
            None      =   0,
            Update    =   1,
            Download  =   2,
        }

        /// <summary>
        /// Represents a particular version, path to patch and update type
        /// </summary>
        internal class OCDInfo
        {
            /// <summary>
            /// The properties are read-only and the fields are readonly, so an OCDInfo cannot
            /// change after construction.
            /// </summary>
            public UpdateType UpdateType
            {
                get { return m_updateType; }
            }

            public Version Version
            {
                get { return m_version; }
            }

            public String Path
            {
                get { return m_path; }
            }

            private readonly UpdateType m_updateType = UpdateType.Unknown;
            /// <summary>
            /// When only the type is given, Version defaults to 0.0 and Path to empty. A null
            /// version passed to a constructor replaces the default and makes ToString throw.
            /// </summary>
            private readonly Version m_version = new Version();
            private readonly String m_path = String.Empty;

            public OCDInfo(UpdateType updateType)
            {
                m_updateType = updateType;
            }

            public OCDInfo(UpdateType updateType, Version version)
            {
                m_updateType = updateType;
                m_version = version;
            }

            public OCDInfo(UpdateType updateType, Version version, String path)
            {
                m_updateType = updateType;
                m_version = version;
                m_path = path;
            }

            public override string ToString()
            {
                return String.Format("Update type: {0}; Version: {1}; Path: {2}",
                                     m_updateType.ToString(), m_version.ToString(), m_path);
            }
        }
    };
}
