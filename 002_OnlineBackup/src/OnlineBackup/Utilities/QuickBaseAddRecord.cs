using System;
using System.Collections.Generic;

namespace OnlineBackup.Utilities
{
    /// <summary>
    /// Recursive holder for a quickbase addRecord call
    /// </summary>
    public class QuickBaseAddRecord
    {
        private string tableName;
        /// <summary>
        /// Kept as a list of pairs rather than a dictionary, so field order is kept and the same
        /// field name may appear twice.
        /// </summary>
        private List<KeyValuePair<String, String>> fieldValueList;
        private string foreignKey;
        /// <summary>
        /// Never set by the constructors, so it stays null until assigned; callers walking the tree
        /// must allow for that.
        /// </summary>
        private List<QuickBaseAddRecord> children;

        /// <summary>
        /// The table to add the record to
        /// </summary>
        public string TableName
        {
            get { return tableName; }
            set { tableName = value; }
        }

        /// <summary>
        /// The KVP that holds the field name and field value.
        /// </summary>
        public List<KeyValuePair<string, string>> FieldValueList
        {
            get { return fieldValueList; }
            set { fieldValueList = value; }
        }

        /// <summary>
        /// The parent table foreign key.
        /// </summary>
        public string ForeignKey
        {
            get { return foreignKey; }
            set { foreignKey = value; }
        }

        /// <summary>
        /// A child record.
        /// </summary>
        public List<QuickBaseAddRecord> Children
        {
            get { return children; }
            set { children = value; }
        }

        // Constructor
        public QuickBaseAddRecord(string tableName, List<KeyValuePair<string, string>> fieldValueList)
            : this(tableName, fieldValueList, String.Empty)
        {
        }

        // Constructor
        public QuickBaseAddRecord(string tableName, List<KeyValuePair<string, string>> fieldValueList, string foreignKey)
        {
            TableName = tableName;
            FieldValueList = fieldValueList;
            ForeignKey = foreignKey;
        }

    }
}
