using System;
using System.Linq;
using Intuit.Platform.Client.Core;

namespace OnlineBackup.Utilities
{
    /// <summary>
    /// The product's id in the account service's application list.
    /// </summary>
    public static class IdpIppApp
    {
        public const string MasterAppId = "NorvaTo";
    }

    /// <summary>
    /// Key/value records in the user's hosted tables ("&lt;DBid&gt;/(_dbid_Table)").
    /// </summary>
    public static class QuickBaseUtils
    {
        /// <summary>
        /// The records of the user's table whose key field holds keyValue, read through a session
        /// made with the user's tokens; null (and no context) when the user has no DBid.
        /// </summary>
        public static RecordSet GetQuickBaseRecordSet(string tableAlias, string keyFieldId, string keyValue, string recordIdFieldId,
                                                      string valueFieldId, out PlatformSessionContext context, string schemaVersion)
        {
            context = null;
            string dbid = OLBUPersistedSettings.GetInstance().DBid;
            if (string.IsNullOrEmpty(dbid))
            {
                return null;
            }
            context = CSUtils.GetSessionContext();
            context.AppToken = schemaVersion;
            return context.DoQuery(dbid + tableAlias, keyFieldId, keyValue);
        }

        public static bool UpdateQuickBaseRecord(PlatformSessionContext context, string table, Record record, string valueFieldId, string value)
        {
            record.SetFieldValueById(valueFieldId, value);
            return !string.IsNullOrEmpty(context.SaveRecord(table, record));
        }

        public static bool AddQuickBaseRecord(PlatformSessionContext context, string table, string keyFieldId, string keyValue, string valueFieldId, string value)
        {
            Record record = new Record();
            record.SetFieldValueById(keyFieldId, keyValue);
            record.SetFieldValueById(valueFieldId, value);
            return !string.IsNullOrEmpty(context.SaveRecord(table, record));
        }
    }

    /// <summary>
    /// What the machines of one account share in its hosted settings table: the machines that
    /// back up to it, and which of them runs a backup now ("machine|time").
    /// </summary>
    public static class QuickBaseDBPref
    {
        private const string SettingsTable = "/(_dbid_Settings)";
        private const string KeyFieldId = "6";
        private const string RecordIdFieldId = "3";
        private const string ValueFieldId = "7";
        private const string ActiveBackupKey = "ActiveBackup";
        private const string MachinesKey = "Machines";
        private const string SchemaVersion = "1";

        /// <summary>
        /// A backup another machine started this long ago is taken to be still running.
        /// </summary>
        private static readonly TimeSpan ActiveBackupTime = new TimeSpan(4, 0, 0);

        /// <returns>True when another machine of the account has a backup running.</returns>
        public static bool CheckForPossibleActiveBackup()
        {
            try
            {
                PlatformSessionContext context;
                return ActiveElsewhere(Find(ActiveBackupKey, out context));
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("Could not check for an active backup", ex);
                return false;
            }
        }

        private static bool ActiveElsewhere(Record record)
        {
            string[] entry = (Value(record) ?? string.Empty).Split('|');
            DateTime started;
            return entry.Length == 2 && entry[0] != Environment.MachineName
                && DateTime.TryParse(entry[1], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out started)
                && DateTime.Now - started < ActiveBackupTime;
        }

        /// <summary>
        /// Marks this machine's backup as started at that time; MinValue marks it ended.
        /// </summary>
        public static void UpdateActiveBackupEntry(DateTime started)
        {
            UpdateActiveBackupEntry(started, false);
        }

        /// <summary>
        /// Updates the active backup entry when it is this machine's (or free), so that a backup
        /// ending here never clears another machine's entry.
        /// </summary>
        public static void CheckAndUpdateActiveBackup(bool active, DateTime started)
        {
            UpdateActiveBackupEntry(active ? started : DateTime.MinValue, true);
        }

        private static void UpdateActiveBackupEntry(DateTime started, bool unlessActiveElsewhere)
        {
            try
            {
                PlatformSessionContext context;
                Record record = Find(ActiveBackupKey, out context);
                if (!unlessActiveElsewhere || !ActiveElsewhere(record))
                {
                    WriteValue(context, record, ActiveBackupKey, started == DateTime.MinValue ? string.Empty : Environment.MachineName + "|" + started.ToString("o"));
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("Could not update the active backup entry", ex);
            }
        }

        /// <summary>
        /// Adds this machine to the account's machines and shows how many there are.
        /// </summary>
        public static void HandleMultiPCUse()
        {
            try
            {
                PlatformSessionContext context;
                Record record = Find(MachinesKey, out context);
                string[] machines = Machines(record);
                if (!machines.Contains(Environment.MachineName))
                {
                    machines = machines.Concat(new[] { Environment.MachineName }).ToArray();
                    WriteValue(context, record, MachinesKey, string.Join("|", machines));
                }
                olbu.OlbuMainWindow.totalMachines = machines.Length;
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("Could not update the account's machines", ex);
            }
        }

        public static void RemovePCFromAppList()
        {
            try
            {
                PlatformSessionContext context;
                Record record = Find(MachinesKey, out context);
                WriteValue(context, record, MachinesKey, string.Join("|", Machines(record).Where(m => m != Environment.MachineName)));
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("Could not remove this machine from the account", ex);
            }
        }

        private static string[] Machines(Record record)
        {
            return (Value(record) ?? string.Empty).Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// The key's record (null when there is none) and the session it was read through (null
        /// when the user has no DBid).
        /// </summary>
        private static Record Find(string key, out PlatformSessionContext context)
        {
            RecordSet records = QuickBaseUtils.GetQuickBaseRecordSet(SettingsTable, KeyFieldId, key, RecordIdFieldId, ValueFieldId, out context, SchemaVersion);
            return records == null || records.Count == 0 ? null : records[0];
        }

        private static string Value(Record record)
        {
            return record == null ? null : record.GetFieldValueById(ValueFieldId);
        }

        private static void WriteValue(PlatformSessionContext context, Record record, string key, string value)
        {
            if (context == null)
            {
                return;
            }
            string table = OLBUPersistedSettings.GetInstance().DBid + SettingsTable;
            if (record != null)
            {
                QuickBaseUtils.UpdateQuickBaseRecord(context, table, record, ValueFieldId, value);
            }
            else
            {
                QuickBaseUtils.AddQuickBaseRecord(context, table, KeyFieldId, key, ValueFieldId, value);
            }
        }
    }
}
