/*
 * Saves and restores the backup file-set preferences as XML in a key/value settings table reached
 * through QuickBaseUtils. SaveFileSetPrefToQuickBase builds two FileSetPrefQuickBase payloads from
 * the caller's lists and the shared OLBUPersistedSettings instance. It serializes each payload to
 * UTF-8 XML and updates or adds one record per key. GetFileSetPrefFromQuickBase reads the
 * FileSetPref2 record first and falls back to FileSetPref, then deserializes it and returns the
 * lists. It also writes the stored times and attachment flag back into the persisted settings and
 * the scheduler. QuickBase writes need settings.DBid, because the full table alias is built from
 * it.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.ServiceModel;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Windows;
using System.Windows.Forms;

using Microsoft.Win32;
using Intuit.Platform.Client.OAuth;
using Intuit.Platform.Client.Core;

using OnlineBackup.Biz_Logic;
using OnlineBackup.ClientService;
using OnlineBackup.ClientService.dto;
using OnlineBackup.Reporting;
using OnlineBackup.Biz_Logic.IPP;
using OnlineBackup.DataLayer;
using PlatformOAuth;
using OnlineBackup.Security;

namespace OnlineBackup.Utilities
{
    /// <summary>
    /// Payload stored as the value of one settings record. XmlSerializer writes its public
    /// read-write properties as child elements of a FileSetSettings root, and a list left null is
    /// still null when read back. Both times are plain strings produced by DateTime.ToString and
    /// read with DateTime.Parse, so they depend on the current culture.
    /// </summary>
    [XmlRoot("FileSetSettings")]
    public class FileSetPrefQuickBase
    {
        private string[] selectedFileSet;
        private string[] qbFileSetList;
        private bool qbAttachedDoc;
        private string[] customFileSetList;
        private string scheduleBackupTime;
        private string lastSuccessfulBackupTime;
        public string[] SelectedFileSet
        {
            get { return selectedFileSet; }
            set { selectedFileSet = value; }
        }
        public string[] QBFileSetList
        {
            get { return qbFileSetList; }
            set { qbFileSetList = value; }
        }
        public bool QBAttachedDoc
        {
            get { return qbAttachedDoc; }
            set { qbAttachedDoc = value; }
        }
        public string[] CustomFileSetList
        {
            get { return customFileSetList; }
            set { customFileSetList = value; }
        }
        public string ScheduleBackupTime
        {
            get { return scheduleBackupTime; }
            set { scheduleBackupTime = value; }
        }
        public string LastSuccessfulBackupTime
        {
            get { return lastSuccessfulBackupTime; }
            set { lastSuccessfulBackupTime = value; }
        }        
    }


    /// <summary>
    /// Static helpers only. The constants give the settings table alias, the two record keys, the
    /// field ids for key, value and record id, and the schema version used in each OAuth
    /// environment.
    /// </summary>
    public class QuickBaseBackupPref
    {
        /// <summary>
        /// This relative alias is passed to record lookups. Update and add calls instead use DBid
        /// joined with it, as built by QuickBaseFileSetPref_GetSettingsTableAlias.
        /// </summary>
        private const string SETTINGS_TABLE_ALIAS = "/(_dbid_Settings)";

        /// <summary>
        /// FileSetPref holds the folder lists exactly as passed in. FileSetPref2 holds them after
        /// OLBUSetList.ToSpecialFolder, and reads try FileSetPref2 first.
        /// </summary>
        private const string FILESETPREF_KEY_NAME = "FileSetPref";
        private const string FILESETPREF_2_KEY_NAME = "FileSetPref2";

        /// <summary>
        /// Field ids of the settings table, used in every lookup, update and add below.
        /// </summary>
        private const string keyFieldId = "6";
        private const string valueFieldId = "7";
        private const string recordIdFieldId = "3";
        private const string IPP_APP_SCHEMA_FOR_SETTINGS = "1.38";
        private const string IPP_APP_SCHEMA_FOR_SETTINGS_RTB = "1.33";
        private const string IPP_APP_SCHEMA_FOR_SETTINGS_QA = "1.33";

        /// <summary>
        /// Writes the current file-set choices to both settings records. A null or empty array
        /// leaves the matching payload property null. Every exception is logged and swallowed, so a
        /// failure on the first record also skips the second, and the caller gets no signal.
        /// </summary>
        public static void SaveFileSetPrefToQuickBase(string[] selectedFileSet, string[] qbFileSetList, string[] customFileSetList)
        {
            try
            {
                OLBUPersistedSettings settings = OLBUPersistedSettings.GetInstance();

                // reverting back the FileSet name to the local language for setting QuickBase
                FileSetPrefQuickBase fileSetPref = new FileSetPrefQuickBase();
                FileSetPrefQuickBase fileSetPref2 = new FileSetPrefQuickBase();

                // The selected set goes unchanged into both payloads; only the folder lists differ
                // between them.
                if (null != selectedFileSet && selectedFileSet.Length > 0)
                {
                    fileSetPref.SelectedFileSet = selectedFileSet;
                    fileSetPref2.SelectedFileSet = selectedFileSet;
                }
                if (null != qbFileSetList && qbFileSetList.Length > 0)
                {
                    fileSetPref.QBFileSetList = qbFileSetList;

                    // Each entry is mapped with ToSpecialFolder for the second payload only.
                    // GetFileSetPrefFromQuickBase applies ToLocalFolder to these entries when it
                    // reads FileSetPref2 back.
                    string[] qbFileSetListSpecialFolder = new string[qbFileSetList.Length];
                    for (int i = 0; i < qbFileSetList.Length; i++)
                    {
                        qbFileSetListSpecialFolder[i] = OLBUSetList.ToSpecialFolder(qbFileSetList[i]);
                    }
                    fileSetPref2.QBFileSetList = qbFileSetListSpecialFolder;
                }
                // The attachment flag comes from the persisted settings, not from the arguments.
                // Only the value 1 counts as true.
                if (1 == settings.IncludeAttachDocs)
                {
                    fileSetPref.QBAttachedDoc = true;
                    fileSetPref2.QBAttachedDoc = true; 
                }
                else
                {
                    fileSetPref.QBAttachedDoc = false;
                    fileSetPref2.QBAttachedDoc = false; 
                }

                if (null != customFileSetList && customFileSetList.Length > 0)
                {
                    fileSetPref.CustomFileSetList = customFileSetList;
                    string[] customFileSetListSpecialFolder = new string[customFileSetList.Length];
                    for (int i = 0; i < customFileSetList.Length; i++)
                    {
                        customFileSetListSpecialFolder[i] = OLBUSetList.ToSpecialFolder(customFileSetList[i]);
                    }
                    fileSetPref2.CustomFileSetList = customFileSetListSpecialFolder;
                }
                // Both times are taken from the persisted settings at save time and copied as
                // strings into both payloads.
                DateTime scheduleBackUpTime = settings.NextBackupTime;
                fileSetPref.ScheduleBackupTime = settings.NextBackupTime.ToString();
                fileSetPref2.ScheduleBackupTime = settings.NextBackupTime.ToString();

                DateTime lastSuccessfulBackupTime = settings.LastSuccessfulBackupTime;
                fileSetPref.LastSuccessfulBackupTime = settings.LastSuccessfulBackupTime.ToString();
                fileSetPref2.LastSuccessfulBackupTime = settings.LastSuccessfulBackupTime.ToString();
                
                // QuickBase: Save FileSetPref
                string fSPref = SerializeObject<FileSetPrefQuickBase>(Encoding.UTF8, fileSetPref);

                RecordSet recordSet = null;
                PlatformSessionContext context = null;
                // Picks the schema version by OAuth environment. RTB and QA each have their own
                // constant, and any other environment gets the default. The same choice is
                // repeated in GetFileSetPrefFromQuickBase.
                string ippSchemaVersion = (OLBUDebugProperties.OAuthEnvironment == OAuthHelper.OAuthEnvironment.RTB_IPP) ? IPP_APP_SCHEMA_FOR_SETTINGS_RTB : (OLBUDebugProperties.OAuthEnvironment == OAuthHelper.OAuthEnvironment.QA_IPP) ? IPP_APP_SCHEMA_FOR_SETTINGS_QA : IPP_APP_SCHEMA_FOR_SETTINGS;
                // Looks up records whose key field equals FileSetPref. The returned context is
                // reused for the update or add that follows.
                recordSet = QuickBaseUtils.GetQuickBaseRecordSet(
                                                            SETTINGS_TABLE_ALIAS,
                                                            keyFieldId,
                                                            FILESETPREF_KEY_NAME,
                                                            recordIdFieldId,
                                                            valueFieldId,
                                                            out context,
                                                            ippSchemaVersion);

                // Exactly one match is updated in place. Any other outcome (null, zero or several
                // matches) takes the add branch, which adds only when a context came back and DBid
                // is set.
                if ((null != recordSet) && (recordSet.Count == 1))
                {
                    Record record = recordSet[0];
                    QuickBaseFileSetPref_UpdateRecord(context, record, valueFieldId, fSPref);
                }
                else
                {
                    if (null != context)
                    {
                        if (settings.DBid != null)
                        {
                            QuickBaseFileSetPref_AddRecord(context, keyFieldId, FILESETPREF_KEY_NAME, valueFieldId, fSPref);
                        }
                    }
                }


                // QA: Saving the original FileSet Name
                string fSPref2 = SerializeObject<FileSetPrefQuickBase>(Encoding.UTF8, fileSetPref2);

                RecordSet recordSet2 = null;
                PlatformSessionContext context2 = null;
                // Same lookup then update-or-add sequence for FileSetPref2, with its own context.
                recordSet2 = QuickBaseUtils.GetQuickBaseRecordSet(
                                                            SETTINGS_TABLE_ALIAS,
                                                            keyFieldId,
                                                            FILESETPREF_2_KEY_NAME,
                                                            recordIdFieldId,
                                                            valueFieldId,
                                                            out context2,
                                                            ippSchemaVersion);

                if ((null != recordSet2) && (recordSet2.Count == 1))
                {
                    Record record2 = recordSet2[0];
                    QuickBaseFileSetPref_UpdateRecord(context2, record2, valueFieldId, fSPref2);
                }
                else
                {
                    if (null != context2)
                    {
                        if (settings.DBid != null)
                        {
                            QuickBaseFileSetPref_AddRecord(context2, keyFieldId, FILESETPREF_2_KEY_NAME, valueFieldId, fSPref2);
                        }
                    }
                }
            }


            catch (Exception ex)
            {
                // Covers serialization and both QuickBase round trips.
                Logger.WriteToLog("Could not save FileSetPrefs to QuickBase", ex);
            }
        }

        /// <summary>
        /// Returns DBid followed by the table alias, or an empty string when the settings instance
        /// or DBid is null. On an empty string, the update and add helpers skip the QuickBase call
        /// and report false.
        /// </summary>
        private static string QuickBaseFileSetPref_GetSettingsTableAlias()
        {
            string settingsTableAlias = string.Empty;
            OLBUPersistedSettings settings = OLBUPersistedSettings.GetInstance();
            if ((null != settings) && (null != settings.DBid))
            {
                settingsTableAlias = settings.DBid + SETTINGS_TABLE_ALIAS;
            }
            return settingsTableAlias;
        }

        /// <summary>
        /// Writes keyFieldValue, the serialized XML, into the value field of an existing record.
        /// Returns false without calling QuickBaseUtils when no alias can be built.
        /// </summary>
        private static bool QuickBaseFileSetPref_UpdateRecord(PlatformSessionContext context, Record rec, string valueFieldId, string keyFieldValue)
        {
            bool success = false;
            string settingsTableAlias = QuickBaseFileSetPref_GetSettingsTableAlias();
            if (!string.IsNullOrEmpty(settingsTableAlias))
            {
                success = QuickBaseUtils.UpdateQuickBaseRecord(context, settingsTableAlias, rec, valueFieldId, keyFieldValue);
            }
            return success;
        }

        /// <summary>
        /// Creates a record holding the key name and the XML value in the given fields. Returns
        /// false when no alias can be built.
        /// </summary>
        private static bool QuickBaseFileSetPref_AddRecord(PlatformSessionContext context, string keyFieldId, string keyFieldName, string valueFieldId, string keyFieldValue)
        {
            bool success = false;
            string settingsTableAlias = QuickBaseFileSetPref_GetSettingsTableAlias();
            if (!string.IsNullOrEmpty(settingsTableAlias))
            {
                success = QuickBaseUtils.AddQuickBaseRecord(context, settingsTableAlias, keyFieldId, keyFieldName, valueFieldId, keyFieldValue);
            }
            return success;
        }

        /// <summary>
        /// Reads the stored preferences back. All three outputs start as null and stay null when no
        /// single record is found, when the stored value is empty, or when a step throws, since the
        /// outer catch only logs. As a side effect it updates LastSuccessfulBackupTime, possibly
        /// LastBackupTime, the scheduler and IncludeAttachDocs, then saves the settings to disk.
        /// </summary>
        public static void GetFileSetPrefFromQuickBase(out string[] selectedFileSet, out string[] qbFileSetList, out string[] customFileSetList)
        {
            selectedFileSet = null;
            qbFileSetList = null;
            customFileSetList = null;

            bool isFileSetPref2 = false;      // Original FileSet name with special characters

            try
            {
                // Over-ride IPP schema version
                string ippSchemaVersion = (OLBUDebugProperties.OAuthEnvironment == OAuthHelper.OAuthEnvironment.RTB_IPP) ? IPP_APP_SCHEMA_FOR_SETTINGS_RTB : (OLBUDebugProperties.OAuthEnvironment == OAuthHelper.OAuthEnvironment.QA_IPP) ? IPP_APP_SCHEMA_FOR_SETTINGS_QA : IPP_APP_SCHEMA_FOR_SETTINGS;

                RecordSet recordSet = null;
                OLBUPersistedSettings settings = OLBUPersistedSettings.GetInstance();

                PlatformSessionContext context = null;

                // The FileSetPref2 lookup has its own catch, so a failure here still lets the
                // FileSetPref fallback run.
                try
                {
                    recordSet = QuickBaseUtils.GetQuickBaseRecordSet(
                                                            SETTINGS_TABLE_ALIAS,
                                                            keyFieldId,
                                                            FILESETPREF_2_KEY_NAME,
                                                            recordIdFieldId,
                                                            valueFieldId,
                                                            out context,
                                                            ippSchemaVersion);

                    if ((null != recordSet) && (recordSet.Count == 1))
                    {
                        isFileSetPref2 = true;
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteToLog("Could not read FileSetPrefs 2 from QuickBase", ex);
                }

                // Didnt get from the Filesetpref2, get it from filesetpref1
                if (!isFileSetPref2)
                {
                    recordSet = null;   // clearing before recordset before assigning new record set

                    // Fallback to the first key. Unlike the lookup above, an exception here goes
                    // to the outer catch and ends the method with null outputs.
                    recordSet = QuickBaseUtils.GetQuickBaseRecordSet(
                                                            SETTINGS_TABLE_ALIAS,
                                                            keyFieldId,
                                                            FILESETPREF_KEY_NAME,
                                                            recordIdFieldId,
                                                            valueFieldId,
                                                            out context,
                                                            ippSchemaVersion);
                }

                if ((null != recordSet) && (recordSet.Count == 1))
                {
                    Record record = recordSet[0];
                    // The value field holds the XML written by SaveFileSetPrefToQuickBase.
                    string fSPrefs = record.GetFieldValueById(valueFieldId);

                    if ((null != fSPrefs) && (fSPrefs.Length > 0))
                    {
                        FileSetPrefQuickBase fileSetPref = DeserializeObject<FileSetPrefQuickBase>(Encoding.UTF8, fSPrefs);

                        // The selected set is returned as stored in either record; only the two
                        // folder lists go through ToLocalFolder.
                        selectedFileSet = fileSetPref.SelectedFileSet;

                        if (isFileSetPref2)
                        {
                            if (null != fileSetPref.QBFileSetList)
                            {
                                qbFileSetList = new string[fileSetPref.QBFileSetList.Length];
                                for (int i = 0; i < fileSetPref.QBFileSetList.Length; i++)
                                {
                                    // Reverses the ToSpecialFolder mapping that was applied when
                                    // FileSetPref2 was saved.
                                    qbFileSetList[i] = OLBUSetList.ToLocalFolder(fileSetPref.QBFileSetList[i]);
                                }
                            }

                            if (null != fileSetPref.CustomFileSetList)
                            {
                                customFileSetList = new string[fileSetPref.CustomFileSetList.Length];
                                for (int i = 0; i < fileSetPref.CustomFileSetList.Length; i++)
                                {
                                    customFileSetList[i] = OLBUSetList.ToLocalFolder(fileSetPref.CustomFileSetList[i]);
                                }
                            }
                        }

                        else
                        {
                            // FileSetPref stored the lists as given, so they are returned without
                            // mapping.
                            qbFileSetList = fileSetPref.QBFileSetList;
                            customFileSetList = fileSetPref.CustomFileSetList;
                        }
                        if (!string.IsNullOrEmpty(fileSetPref.LastSuccessfulBackupTime))
                        {
                            settings.LastSuccessfulBackupTime = DateTime.Parse(fileSetPref.LastSuccessfulBackupTime);
                            // When no last backup time exists yet, it is set one second after the
                            // last successful one. For example, a last success at 10:00:00 gives
                            // 10:00:01.
                            if (settings.LastBackupTime == DateTime.MinValue)
                            {
                                settings.LastBackupTime = settings.LastSuccessfulBackupTime + new System.TimeSpan(0, 0, 1);
                            }
                        }

                        if (!string.IsNullOrEmpty(fileSetPref.ScheduleBackupTime))
                        {
                            DateTime scheduleBackupTime = DateTime.Parse(fileSetPref.ScheduleBackupTime);
                            // Moves the stored time forward one whole day at a time, keeping the
                            // time of day, until it is no longer earlier than now. For example, a
                            // stored Monday 02:00 with now at Thursday 15:00 steps through
                            // Tuesday, Wednesday and Thursday 02:00 and ends at Friday 02:00.
                            while ( DateTime.Compare(scheduleBackupTime, DateTime.Now) < 0)    // sehedule time is past date
                            {
                                scheduleBackupTime += new TimeSpan(1, 0, 0, 0);                 // Add one day till you get future date.
                            }

                            
                            // The scheduler is asked for its own next backup before the
                            // rolled-forward time is applied.
                            IDPSchedulerConfiguration scheduler = IDPSchedulerConfiguration.Instance;
                            DateTime nextBackupTime = DateTime.MinValue;
                            scheduler.GetNextScheduledBackup(out nextBackupTime);

                            if (nextBackupTime == DateTime.MinValue)    //other wise QB schedule time will override the IPP next backup time always
                            {
                                scheduler.ScheduleNextBackup(scheduleBackupTime);
                            }
                        }

                        // Mirrors the save side, where only IncludeAttachDocs == 1 becomes true.
                        if (fileSetPref.QBAttachedDoc)
                        {
                            settings.IncludeAttachDocs = 1;
                        }
                        else
                        {
                            settings.IncludeAttachDocs = 0;
                        }
                        // Persists the values changed above. This is reached only when a non-empty
                        // value was found.
                        settings.WriteDataToDisk();
                    }
                }               
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("Could not read FileSetPrefs from QuickBase", ex);
            }
        }
    
        /// <summary>
        /// Turns the XML string back into a T using the same encoding as SerializeObject. An empty
        /// string gives no bytes, so the method returns default(T), which is null for
        /// FileSetPrefQuickBase. Any parse or type error is logged and also gives default(T).
        /// </summary>
        private static T DeserializeObject<T>(Encoding encoding, string xml)
        {
            try
            {
                byte[] byteArray = StringToByteArray(encoding, xml);

                if (null != byteArray && byteArray.Length > 0)
                {
                    MemoryStream memStream = new MemoryStream();
                    memStream.Write(byteArray, 0, byteArray.Length);
                    // Rewinds so the reader starts at the first byte just written.
                    memStream.Position = 0;

                    if (null != memStream && memStream.Length > 0)
                    {
                        XmlReaderSettings readerSettings = new XmlReaderSettings();
                        // With DTDs prohibited, a DTD in the stored value makes the reader throw,
                        // which ends in the catch below. With no resolver, no external resources
                        // are fetched while reading.
                        readerSettings.DtdProcessing = DtdProcessing.Prohibit;
                        readerSettings.XmlResolver = null;
                        using (XmlReader xmlReader = XmlReader.Create(memStream, readerSettings))
                        {
                            XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));
                            return (T)(xmlSerializer.Deserialize(xmlReader));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.WriteToLog("Failed to De-serialize", e);
            }

            return default(T);
        }

        /// <summary>
        /// Serializes obj to XML through an XmlTextWriter using the given encoding, then returns
        /// the bytes decoded with the same encoding. On any exception it logs and returns
        /// string.Empty, which the save path would still store.
        /// </summary>
        private static string SerializeObject<T>(Encoding encoding, T obj)
        {
            try
            {
                MemoryStream memStream = new MemoryStream();

                using (XmlTextWriter xmlWriter = new XmlTextWriter(memStream, encoding))
                {
                    XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));
                    xmlSerializer.Serialize(xmlWriter, obj);
                    // The stream is taken from the writer before the using block closes it.
                    // MemoryStream.ToArray still returns the contents after the stream is closed.
                    memStream = (MemoryStream)xmlWriter.BaseStream;
                }

                return ByteArrayToString(encoding, memStream.ToArray());
            }
            catch (Exception e)
            {
                Logger.WriteToLog("Failed to De-serialize", e);
                return string.Empty;
            }
        }

        /// <summary>
        /// Must use the same Encoding as ByteArrayToString for a value to survive the round trip.
        /// </summary>
        private static byte[] StringToByteArray(Encoding encoding, string xml)
        {
            return encoding.GetBytes(xml);
        }

        private static string ByteArrayToString(Encoding encoding, byte[] byteArray)
        {
            return encoding.GetString(byteArray);
        }
    }
}
