namespace QB1099Wizard.DataAccess
{
    /// <summary>
    /// Holds the entity-data objects that move vendors, accounts and thresholds between the
    /// company file and the repository. ReleaseRepository sets them to null; the next use makes
    /// new ones.
    /// </summary>
    public static class QB1099EntityFactory
    {
        static QBVendorEntityData _vendorEntityData;
        static QBAccountEntityData _accountEntityData;
        static QBThresholdEntityData _thresholdEntityData;

        public static QBVendorEntityData QB1099VendorEntityData
        {
            get { return _vendorEntityData ?? (_vendorEntityData = new QBVendorEntityData()); }
            set { _vendorEntityData = value; }
        }

        public static QBAccountEntityData QB1099AccountEntityData
        {
            get { return _accountEntityData ?? (_accountEntityData = new QBAccountEntityData()); }
            set { _accountEntityData = value; }
        }

        public static QBThresholdEntityData QB1099ThresholdEntityData
        {
            get { return _thresholdEntityData ?? (_thresholdEntityData = new QBThresholdEntityData()); }
            set { _thresholdEntityData = value; }
        }
    }
}
