/*
 * Holds the wizard's shared in-memory model as a lazily created singleton: vendor, account,
 * threshold and report lists, each paired with an ObservableCollection that the grids are given.
 * Data moves both ways between them: the Refresh...Collection methods copy the list into the
 * collection, sorting vendors and accounts first, and the Refresh...List methods copy the
 * collection back into the list after grid edits. Snapshots of vendors and accounts kept in cache
 * lists let GetModifiedVendors find edited vendors and ResetAccountMapping undo box changes, so a
 * snapshot must exist before editing starts. Report data arrives as an XML string in QBReportData,
 * and parseReportData turns it into columns and rows whose amounts are placed by cell position.
 * ReleaseRepository drops the singleton, so the next Instance access builds and subscribes a fresh
 * one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QB1099Wizard.DataAccess;
using ManagedCommon.Utils;
using ManagedCommon.Utils.Tracing;
using System.Collections.ObjectModel;
using System.Windows;
using System.Xml.Linq;
using System.IO;
using Common=QB1099Wizard.Utils.Constants;
using QB1099Wizard.Utils;
using System.Collections;

namespace QB1099Wizard.Model
{
    public class QB1099DataRepository
    {

        #region Private Fields

        /// <summary>
        /// One proxy per repository instance; InitializeRepository subscribes it to the repository
        /// events right after construction.
        /// </summary>
        private readonly ProxyToQb _proxyToQb;
        /// <summary>
        /// Raw XML report text that parseReportData reads; an empty value means there is nothing to
        /// parse.
        /// </summary>
        private string _qb1099ReportSummaryData;
        /// <summary>
        /// Backing field for Instance; ReleaseRepository sets it back to null so a later Instance
        /// call creates a new repository.
        /// </summary>
        public static QB1099DataRepository _qbDataRepository;
        private VisibleWindow _qbVisibleWindow;
        private WizardController _qbWizardController;

        /// <summary>
        /// Working lists; each is the source that the matching Refresh...Collection method copies
        /// into its observable collection.
        /// </summary>
        private List<QBReportEntity> _qbReportEntityList;
        private List<QBVendorEntity> _qbVendorEntityList;
        /// <summary>
        /// Report columns in header order; parseReportData rebuilds it and LaunchQuickZoom passes
        /// its Count on.
        /// </summary>
        public List<QBReportColumn> _qbReportColumsList;
        private List<QBAccountEntity> _qbAccountEntityList;
        private List<QBThresholdEntity> _qbThresholdEntityList;

        /// <summary>
        /// Snapshots used for change detection and reset; vendor entries are field-by-field copies,
        /// so later edits to the live vendors do not reach them.
        /// </summary>
        private List<QBVendorEntity> _qbVendorEntityListCache;
        private List<QBAccountEntity> _qbAccountEntityListCache;

        /// <summary>
        /// Collections the grids receive; the setters let them be replaced, and the refresh methods
        /// then fill whichever instance is current.
        /// </summary>
        ObservableCollection<QBReportEntity> _qbReportEntityCol;
        ObservableCollection<QBVendorEntity> _qbVendorEntityCol;
        ObservableCollection<QBAccountEntity> _qbAccountEntityCol;
        ObservableCollection<QBThresholdEntity> _qbThresholdEntityCol;

        private int _screenToNavigate;

        #endregion

        #region Initialization

        public IntPtr QBParent { get; set; }

        /// <summary>
        /// Hide the constructor for a singleton implementation
        /// </summary>
        private QB1099DataRepository()
        {
            _proxyToQb = new ProxyToQb();
            _qb1099ReportSummaryData = string.Empty;
            _screenToNavigate = 0;
            _qbWizardController = null;
            // The wizard starts on the PrepareAndFile window until QB1099VisibleWindow is set.
            _qbVisibleWindow = VisibleWindow.PrepareAndFile;

            _qbReportEntityList = new List<QBReportEntity>();
            _qbVendorEntityList = new List<QBVendorEntity>();
            _qbReportColumsList = new List<QBReportColumn>();
            _qbAccountEntityList = new List<QBAccountEntity>();
            _qbThresholdEntityList = new List<QBThresholdEntity>();

            _qbVendorEntityListCache = new List<QBVendorEntity>();
            _qbAccountEntityListCache = new List<QBAccountEntity>();

            _qbReportEntityCol = new ObservableCollection<QBReportEntity>();
            _qbVendorEntityCol = new ObservableCollection<QBVendorEntity>();
            _qbAccountEntityCol = new ObservableCollection<QBAccountEntity>();
            _qbThresholdEntityCol = new ObservableCollection<QBThresholdEntity>();
        }

        /// <summary>
        /// Resets the the repository singleton object
        /// </summary>
        public void ReleaseRepository()
        {
            try
            {
                // Only when a singleton exists; if Instance was never read, the factory data is
                // left as it is.
                if(_qbDataRepository != null)
                {
                    _qbDataRepository = null;
                    // Clears the factory's static vendor, account and threshold data together with
                    // the singleton, so a newly built repository does not see the previous data.
                    QB1099EntityFactory.QB1099VendorEntityData= null;
                    QB1099EntityFactory.QB1099AccountEntityData= null;
                    QB1099EntityFactory.QB1099ThresholdEntityData= null;
                }
            }
            catch (Exception ex)
            {
                ManagedCommon.Utils.Tracing.TraceMessage.Error("QB1099 Exception occured while resetting the repository object" +ex.Message);
            }
        }

        /// <summary>
        /// Initializes the repository class to load the model when loaded
        /// </summary>
        internal void InitializeRepository()
        {
            //Subscribe to the proxy's repository events.
            _proxyToQb.SubscribeToQB1099RepositoryEvents();
        }

        /// <summary>
        /// Gets the singleton instance of the class
        /// </summary>
        public static QB1099DataRepository Instance
        {
            get
            {
                // First access constructs the repository and subscribes it to proxy events; each
                // new instance subscribes once, here.
                if (_qbDataRepository == null)
                {
                    _qbDataRepository = new QB1099DataRepository();
                    _qbDataRepository.InitializeRepository();
                }
                return _qbDataRepository;
            }
        }

        /// <summary>
        /// Gets or sets the singleton instance of QBWizardController class
        /// </summary>
        public WizardController QBWizardController
        {
            get
            {
                if (_qbWizardController == null)
                {
                    // Created on first read when none has been assigned; a setter call with null
                    // makes the next read build a new one.
                    _qbWizardController = new WizardController();
                }
                return _qbWizardController;
            }
            set
            {
                _qbWizardController = value;
            }
        }

        /// <summary>
        /// Gets or sets the screen to navigate
        /// </summary>
        public int ScreenToNavigate
        {
            get
            {
                return _screenToNavigate;
            }
            set
            {
                _screenToNavigate = value;
            }
        }

        /// <summary>
        /// Gets or sets the current window 
        /// </summary>
        public VisibleWindow QB1099VisibleWindow
        {
            get
            {
                return _qbVisibleWindow;
            }
            set
            {
                _qbVisibleWindow = value;
            }
        }

        #endregion

        #region Vendor Grid Methods

        /// <summary>
        /// Creates a backup of the vendorcollection
        /// </summary>
        private void CreateVendorBackup()
        {
            // Cleared first so that repeated backups replace the snapshot instead of adding to it.
            _qbVendorEntityListCache.Clear();
            foreach (QBVendorEntity _qricVendorEntity in _qbVendorEntityList)
            {
                QBVendorEntity _qricVendorEntity1 = new QBVendorEntity();

                // Each field is copied onto a new object. Address is copied before Address2
                // because the Address setter splits the address and overwrites the second line;
                // assigning Address2 afterwards restores the copied value.
                _qricVendorEntity1.Id = _qricVendorEntity.Id;
                _qricVendorEntity1.Address = _qricVendorEntity.Address;
                _qricVendorEntity1.Address2 = _qricVendorEntity.Address2;
                _qricVendorEntity1.City = _qricVendorEntity.City;
                _qricVendorEntity1.Is1099 = _qricVendorEntity.Is1099;
                _qricVendorEntity1.Name = _qricVendorEntity.Name;
                _qricVendorEntity1.Phone = _qricVendorEntity.Phone;
                _qricVendorEntity1.State = _qricVendorEntity.State;
                _qricVendorEntity1.TaxID = _qricVendorEntity.TaxID;
                _qricVendorEntity1.Zip = _qricVendorEntity.Zip;
                _qbVendorEntityListCache.Add(_qricVendorEntity1);
            }
        }

        /// <summary>
        /// Refreshes the vendor Observable Collection
        /// </summary>
        public void RefreshVendorCollection()
        {
            // Sorts by SelectedIndex, which the vendor's Is1099 setter keeps at 0 for 1099 vendors
            // and 1 for the rest, so 1099 vendors come first; the orderby is stable, so each group
            // keeps its earlier order.
            _qbVendorEntityList = (from x in _qbVendorEntityList
                                   orderby x.SelectedIndex
                                   select x).ToList();

            // The collection is cleared and refilled instead of replaced, so anything already
            // holding this collection sees the new contents.
            _qbVendorEntityCol.Clear();
            foreach (QBVendorEntity _qricVendorEntity in _qbVendorEntityList)
            {
                _qbVendorEntityCol.Add(_qricVendorEntity);
            }

            // The snapshot is taken after the refresh, so GetModifiedVendors reports only edits
            // made after this point.
            CreateVendorBackup();
        }

        /// <summary>
        /// All vendors from the collection are added to the list
        /// </summary>
        public void RefreshVendorList()
        {
            // Reverse of RefreshVendorCollection: the list takes the collection's current contents
            // and order, for example after grid edits. No snapshot is taken here.
            _qbVendorEntityList.Clear();
            foreach (QBVendorEntity _qricVendorEntity in _qbVendorEntityCol)
            {
                _qbVendorEntityList.Add(_qricVendorEntity);
            }
        }

        /// <summary>
        /// Deletes the vendor with the specified id
        /// </summary>
        /// <param name="recNum">Id of the vendor which should be deleted</param>
        public void DeleteVendor(long recNum)
        {
            try
            {
                // Only the first vendor with the matching Id is removed.
                foreach (QBVendorEntity _qricVendorEntity in _qbVendorEntityList)
                {
                    if (_qricVendorEntity.Id == recNum)
                    {
                        // The break right after Remove is needed; continuing a foreach over a List
                        // after changing it throws InvalidOperationException.
                        _qbVendorEntityList.Remove(_qricVendorEntity);
                        // QBVendorEntity does not override Equals, so this removes by reference
                        // and only affects a cache entry that is the same object.
                        _qbVendorEntityListCache.Remove(_qricVendorEntity);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                ManagedCommon.Utils.Tracing.TraceMessage.Error("Exception in DeleteVendor: " + ex);
            }
        }

        /// <summary>
        /// Gets the vendors that differ from their backup copies
        /// </summary>
        /// <returns>A list of modified QBVendorEntity objects</returns>
        public List<QBVendorEntity> GetModifiedVendors()
        {
            List<QBVendorEntity> _qbEntity = new List<QBVendorEntity>();
            QBVendorEntity _qbVendorData;
            foreach (QBVendorEntity qbVendorEntity in _qbVendorEntityListCache)
            {
                 // For each snapshot, finds a live vendor with the same Id where at least one of
                 // the listed fields differs, and only these fields count. Example: snapshot Id 5
                 // "Acme" against live Id 5 "Acme Inc" returns the live object, so callers receive
                 // the edited vendors themselves.
                 _qbVendorData = _qbVendorEntityList.Find(delegate(QBVendorEntity qbVendor)
                                   {
                                       return qbVendor.Id == qbVendorEntity.Id &&
                                              (qbVendor.Name != qbVendorEntity.Name ||
                                              qbVendor.Address != qbVendorEntity.Address ||
                                              qbVendor.City != qbVendorEntity.City ||
                                              qbVendor.Is1099 != qbVendorEntity.Is1099 ||
                                              qbVendor.Phone != qbVendorEntity.Phone ||
                                              qbVendor.State != qbVendorEntity.State ||
                                              qbVendor.TaxID != qbVendorEntity.TaxID ||
                                              qbVendor.Zip != qbVendorEntity.Zip);

                                   });
                if (_qbVendorData != null)
                {
                    _qbEntity.Add(_qbVendorData);
                }

            }
            // The edit tracking event is raised only when at least one modified vendor was found.
            if (_qbEntity.Count > 0)
            {
                QB1099Wizard.Utils.Tracking.TrackEvent(Common.TrackingCode.Edit1099VendorGridInfo);
            }
            return _qbEntity;
        }

        /// <summary>
        /// Adds a new vendor to the collection
        /// </summary>
        /// <param name="newQBVendorEntity">Vendor to be added to the collection</param>
        public void AddNewVendor(QBVendorEntity newQBVendorEntity)
        {
            try
            {
                bool isUpdated = false;
                // Acts as an upsert keyed by Id; with no break, every entry with that Id gets the
                // new values.
                foreach (QBVendorEntity _qricVendorEntity in _qbVendorEntityList)
                {
                    if (_qricVendorEntity.Id == newQBVendorEntity.Id)
                    {
                        _qricVendorEntity.Name = newQBVendorEntity.Name;
                        _qricVendorEntity.Address = newQBVendorEntity.Address;
                        _qricVendorEntity.TaxID = newQBVendorEntity.TaxID;
                        _qricVendorEntity.Is1099 = newQBVendorEntity.Is1099;
                        _qricVendorEntity.Phone = newQBVendorEntity.Phone;
                        _qricVendorEntity.City = newQBVendorEntity.City;
                        _qricVendorEntity.State = newQBVendorEntity.State;
                        _qricVendorEntity.Zip = newQBVendorEntity.Zip;
                        isUpdated = true;
                    }
                }

                // A new vendor goes into both list and cache as the same object, so
                // GetModifiedVendors compares it with itself and does not report it.
                if (isUpdated == false)
                {
                    _qbVendorEntityList.Add(newQBVendorEntity);
                    _qbVendorEntityListCache.Add(newQBVendorEntity);
                }
            }
            catch (Exception ex)
            {
                ManagedCommon.Utils.Tracing.TraceMessage.Error("Exception in AddNewVendor: " + ex);
            }
        }

        /// <summary>
        /// Gets or sets the list of vendors
        /// </summary>
        public List <QBVendorEntity> QBVendorEntityList
        {
            get 
            {
                return _qbVendorEntityList;
            }
            set 
            {
                _qbVendorEntityList = value;
            }
        }

        /// <summary>
        /// Gets or sets the collection of vendors
        /// </summary>
        public ObservableCollection<QBVendorEntity> QBVendorEntityCol
        {
            get
            {
                return _qbVendorEntityCol;
            }
            set
            {
                _qbVendorEntityCol = value;
            }
        }

        /// <summary>
        /// Check for duplicate vendor names
        /// </summary>
        /// <param name="VendorID">ID of the vendor which should be added</param>
        /// <param name="VendorName">Name of the vendor to be added</param>
        /// <returns>Returns true if the vendor exist already else returns false</returns>
        public bool IsDuplicateVendorName(int VendorID, string VendorName)
        {
            bool isDuplicate = false;
            try
            {
                foreach (QBVendorEntity qricVendor in _qbVendorEntityList)
                {
                    // Skipping the vendor's own Id lets an existing vendor keep its name while
                    // being edited.
                    if (qricVendor.Id != VendorID)//Skip the vendor being checked
                    {
                        // Exact, case-sensitive comparison; "Acme" and "acme" do not count as
                        // duplicates.
                        if (qricVendor.Name == VendorName)
                        {
                            isDuplicate = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TraceMessage.Error("Exception caught in IsDuplicateVendorName: " + ex.Message);
            }
           
            return isDuplicate;
        }

        #endregion

        #region Account Grid Methods
        /// <summary>
        /// Resets the accounts to its previous values
        /// </summary>
        public void ResetAccountMapping()
        {
            // Restores only the Box of each account, matched by Id; accounts absent from the
            // snapshot keep their current box.
            foreach (QBAccountEntity _qbAccountEntityBackup in
                _qbAccountEntityListCache)
            {
                foreach (QBAccountEntity _qricAccountEntity in _qbAccountEntityList)
                {
                    if (_qricAccountEntity.Id == _qbAccountEntityBackup.Id)
                    {
                        _qricAccountEntity.Box = _qbAccountEntityBackup.Box;
                    }
                }
            }
            // Re-sorts the list and pushes it to the grid collection so the restored boxes become
            // visible.
            RefreshAccountCollection();
        }

        /// <summary>
        /// Maps all the accounts in the list to Box 7 value
        /// </summary>
        public void MapAllAccountsToBox7()
        {
            foreach (QBAccountEntity _qricAccountEntity in _qbAccountEntityList)
            {
                // Overwrites every account's box with this exact text, whatever it was before.
                _qricAccountEntity.Box = "BOX 7: NONEMPLOYEE COMPENSATION";
            }
            RefreshAccountCollection();
        }

        /// <summary>
        /// Creates a backup the account entity list
        /// </summary>
        public void CreateAccountBackup()
        {
            // Unlike the vendor backup, this is not called from RefreshAccountCollection; callers
            // must take the snapshot before edits or ResetAccountMapping has nothing to restore.
            _qbAccountEntityListCache.Clear();
            foreach (QBAccountEntity _qricAccountEntity in _qbAccountEntityList)
            {
                QBAccountEntity _qricAccountEntity1 = new QBAccountEntity();

                _qricAccountEntity1.Id = _qricAccountEntity.Id;
                _qricAccountEntity1.Account = _qricAccountEntity.Account;
                _qricAccountEntity1.Box = _qricAccountEntity.Box;
                _qbAccountEntityListCache.Add(_qricAccountEntity1);
            }
        }

        /// <summary>
        /// Deletes the account with the specified id
        /// </summary>
        /// <param name="recNum">Id of the account which should be deleted</param>
        public void DeleteAccount(long recNum)
        {
            try
            {
                // Same pattern as DeleteVendor: the first match by Id is removed, then break ends
                // the loop before the changed list is enumerated again.
                foreach (QBAccountEntity _discreteAccountEntity in _qbAccountEntityList)
                {
                    if (_discreteAccountEntity.Id == recNum)
                    {
                        _qbAccountEntityList.Remove(_discreteAccountEntity);
                        // Removal by reference; snapshot copies made by CreateAccountBackup are
                        // separate objects and are not affected.
                        _qbAccountEntityListCache.Remove(_discreteAccountEntity);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                ManagedCommon.Utils.Tracing.TraceMessage.Error("Exception in DeleteAccount: " + ex);
            }
        }

        /// <summary>
        /// Refreshes the account Observable Collection
        /// </summary>
        public void RefreshAccountCollection()
        {
            // Sorts by Account name with the default string ordering and replaces the list with
            // the sorted copy.
            _qbAccountEntityList = (from x in _qbAccountEntityList
                                    orderby x.Account
                                    select x).ToList();

            _qbAccountEntityCol.Clear();
            foreach (QBAccountEntity _qricAccountEntity in _qbAccountEntityList)
            {
                _qbAccountEntityCol.Add(_qricAccountEntity);
            }
        }

        /// <summary>
        /// All accounts from the collection are added to the list
        /// </summary>
        public void RefreshAccountList()
        {
            _qbAccountEntityList.Clear();
            foreach (QBAccountEntity _qricAccountEntity in _qbAccountEntityCol)
            {
                _qbAccountEntityList.Add(_qricAccountEntity);
            }
        }

        /// <summary>
        /// Gets a list of modified accounts
        /// </summary>
        /// <returns>A list of QBAccountEntity objects</returns>
        public List<QBAccountEntity> GetModifiedAccounts()
        {
            // Returns the live list itself, with every account rather than only changed ones, so
            // changes by the caller affect the repository's data.
            return _qbAccountEntityList;
        }

        /// <summary>
        /// Adds a new account to the collection
        /// </summary>
        /// <param name="newQBAccountEntity">Account to be added to the collection</param>
        public void AddNewAccount(QBAccountEntity newQBAccountEntity)
        {
            try
            {
                bool isUpdated = false;
                // Upsert keyed by Id; every account with a matching Id gets the new name and box.
                foreach (QBAccountEntity _qricAccountEntity in _qbAccountEntityList)
                {
                    if (_qricAccountEntity.Id == newQBAccountEntity.Id)
                    {
                        _qricAccountEntity.Account = newQBAccountEntity.Account;
                        _qricAccountEntity.Box = newQBAccountEntity.Box;
                        isUpdated = true;
                    }
                }

                // New accounts are added to both list and cache as one shared object.
                if (isUpdated == false)
                {
                    _qbAccountEntityList.Add(newQBAccountEntity);
                    _qbAccountEntityListCache.Add(newQBAccountEntity);
                }
            }
            catch (Exception ex)
            {
                ManagedCommon.Utils.Tracing.TraceMessage.Error("Exception in AddNewAccount: " + ex);
            }
        }

        /// <summary>
        /// Gets or sets the list of Accounts
        /// </summary>
        public List <QBAccountEntity> QBAccountEntity
        {
            get 
            {
                return _qbAccountEntityList;
            }
            set 
            {
                _qbAccountEntityList = value;
            }
        }

        /// <summary>
        /// Gets or sets the collection of Accounts
        /// </summary>
        public ObservableCollection<QBAccountEntity> QBAccountEntityCol
        {
            get
            {
                return _qbAccountEntityCol;
            }
            set
            {
                _qbAccountEntityCol = value;
            }
        }
        #endregion

        #region Threshold Grid Methods

        /// <summary>
        /// Gets or sets the list of Thresholds
        /// </summary>
        public List<QBThresholdEntity> QBThresholdEntityList
        {
            get
            {
                return _qbThresholdEntityList;
            }
            set
            {
                _qbThresholdEntityList = value;
            }
        }

        /// <summary>
        /// Gets or sets the collection of Thresholds
        /// </summary>
        public ObservableCollection<QBThresholdEntity> QBThresholdEntityCol
        {
            get
            {
                return _qbThresholdEntityCol;
            }
            set
            {
                _qbThresholdEntityCol = value;
            }
        }

        /// <summary>
        /// Refreshes the threshold collection with data from the List
        /// </summary>
        public void RefreshThresholdCollection()
        {
            // Copies in list order without sorting, unlike the vendor and account refreshes.
            _qbThresholdEntityCol.Clear();
            foreach (QBThresholdEntity _qricThresholdEntity in _qbThresholdEntityList)
            {
                _qbThresholdEntityCol.Add(_qricThresholdEntity);
            }

        }
        #endregion

        #region Report Grid Methods

        /// <summary>
        /// Gets or sets the raw report summary data
        /// </summary>
        public string QBReportData
        {
            get
            {
                return _qb1099ReportSummaryData;
            }
            set
            {
                _qb1099ReportSummaryData = value;
            }
        }

        /// <summary>
        /// Gets or sets the collection of Reports
        /// </summary>
        public ObservableCollection<QBReportEntity> QBReportEntityCol
        {
            get
            {
                return _qbReportEntityCol;
            }
            set
            {
                _qbReportEntityCol = value;
            }
        }

        /// <summary>
        /// Refreshes the report collection with data from the List
        /// </summary>
        public void RefreshReportCollection()
        {
            // Fills the report grid collection in row order as parseReportData built it.
            _qbReportEntityCol.Clear();
            foreach (QBReportEntity qbrEntity in _qbReportEntityList)
            {
                _qbReportEntityCol.Add(qbrEntity);
            }
        }

        /// <summary>
        /// Parses the report summary data into report columns and report entities
        /// </summary>
        public void parseReportData()
        {
            try
            {
                // On null or empty data nothing is cleared, so columns and rows from the previous
                // parse stay in place.
                if (!string.IsNullOrEmpty(_qb1099ReportSummaryData))
                {
                    int ColumnCount = 0;
                    int _actColumn=0;                    
                    TextReader tr = new StringReader(_qb1099ReportSummaryData);
                    // Malformed XML throws here and lands in the catch below, leaving the earlier
                    // lists untouched.
                    XDocument _qbReportDoc = XDocument.Load(tr);
                    
                    _qbReportColumsList.Clear();
                    IEnumerable<XElement> QBColumnHeader;                   
                    // Each ColumnHeaderField/Value becomes a column numbered from 0 in document
                    // order, so three headers get 0, 1 and 2.
                    QBColumnHeader = _qbReportDoc.Root.Elements("ColumnHeaderField").Elements("Value");
                    foreach (XElement qbColumn in QBColumnHeader)
                    {
                        QBReportColumn Reportcolumn = new QBReportColumn(qbColumn.Value.ToString(), ColumnCount);                        
                        _qbReportColumsList.Add(Reportcolumn);
                        ColumnCount += 1;                        
                    }
                    
                    // Rows are rebuilt from the RowHeaderField names, one report entity per name,
                    // in document order.
                    _qbReportEntityList.Clear();
                    QBReportEntity _qricReportEntity = null;
                    IEnumerable<XElement> QBRowHeader;
                    QBRowHeader = _qbReportDoc.Root.Elements("RowHeaderField").Elements("Name");
                    foreach (XElement qbRowheader in QBRowHeader)
                    {
                        _qricReportEntity = new QBReportEntity();
                        _qricReportEntity.Name = qbRowheader.Value.ToString();
                        this._qbReportEntityList.Add(_qricReportEntity);
                    }
                    int RowCount = 0;
                    IEnumerable<XElement> QBTaxID;
                    // TaxIDs are paired with rows by position: the first TaxID goes to the first
                    // name. More TaxIDs than names throws ArgumentOutOfRangeException, caught
                    // below.
                    QBTaxID = _qbReportDoc.Root.Elements("RowHeaderField").Elements("TaxID");
                    foreach (XElement qbTaxID in QBTaxID)
                    {
                        this._qbReportEntityList[RowCount].TaxID = qbTaxID.Value.ToString();
                        RowCount = RowCount + 1;
                    }
                    // The query is lazy: column, row and amount are parsed with the current
                    // culture only as the loop below runs, so a bad cell throws after earlier
                    // cells have already been applied.
                    var ourReportDataPerCell = from reportData in _qbReportDoc.Descendants("ReportDataPerCell")
                                               select new
                                               {
                                                   col = int.Parse(reportData.Element("column").Value),
                                                   row = int.Parse(reportData.Element("row").Value),
                                                   report = double.Parse(reportData.Element("ReportData").Value)
                                               };
                    int _row = 0;
                    int _col = 0;
                    double _rowValue = 0;
                    string Money =string.Empty;
                    foreach (var reportDataPerCell in ourReportDataPerCell)
                    {
                        _col = reportDataPerCell.col;
                        _row = reportDataPerCell.row;
                        _rowValue = reportDataPerCell.report;
                        // Cell column numbers start at 1: column 1 reads list index 0, and that
                        // column's _ActualColumn value decides where the amount is stored.
                        _actColumn = _qbReportColumsList[_col - 1]._ActualColumn;
                        // Non-zero cell rows are halved with integer division: row 0 stays 0, 2
                        // becomes 1, 4 becomes 2, and an odd row 3 also becomes 1. LaunchQuickZoom
                        // doubles the grid row back.
                        if (_row != 0)
                        {
                            _row /= 2;
                        }
                        // The amount is first rounded to two decimals, then reformatted with group
                        // separators; 1234.567 becomes "1234.57" and then "1,234.57" under a
                        // culture that uses commas for grouping.
                        Money = String.Format("{0:0.00}", _rowValue);
                        Money = String.Format("{0:N}", Double.Parse(Money));
                        // Indexes through the QBReportEntityList property, which returns the same
                        // list the row headers just filled.
                        QBReportEntityList[_row].SetAmount(_actColumn, Money);
                        // The row total is recomputed after every cell, so it is current once the
                        // loop ends.
                        QBReportEntityList[_row].SetTotal();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure is only logged; the lists keep whatever was filled before the
                // exception.
                ManagedCommon.Utils.Tracing.TraceMessage.Error("Error in QB1099 while parsing the report data" + ex.Message);
            }
        }

        /// <summary>
        /// Requests the report data and parses it
        /// </summary>
        public void GetReportData()
        {
            // Cleared first so stale text is not parsed again; parseReportData has work to do only
            // if the connector call puts new data into QBReportData.
            _qb1099ReportSummaryData = string.Empty;
            ProxyToQB connector = new ProxyToQB();
            connector.GetReportData();
            // Parsing runs right after the request returns, rebuilding columns and rows; the grid
            // collection is not refreshed here.
            parseReportData();
        }

        /// <summary>
        /// Gets or sets the list of Reports
        /// </summary>
        public List<QBReportEntity> QBReportEntityList
        {
            get
            {
                return _qbReportEntityList;
            }
            set
            {
                _qbReportEntityList = value;
            }
        }
        #endregion

        #region QuickZoom
        public void LaunchQuickZoom(int SelectedRow)
        {
            try
            {
                // Negative rows, such as no selection, are ignored.
                if (SelectedRow >= 0)
                {
                    if (SelectedRow != 0)
                    {
                        // Inverse of the halving in parseReportData: grid row 1 is sent as report
                        // row 2, row 3 as 6, and row 0 stays 0.
                        SelectedRow *= 2;
                    }
                    // The column count comes from the last parse, so it is 0 if no report has been
                    // parsed yet.
                    int ColCount = _qbReportColumsList.Count;
                    ProxyToQB connector = new ProxyToQB();
                    connector.GetQZReportCell(SelectedRow, ColCount);
                }
            }
            catch (Exception ex)
            {
                ManagedCommon.Utils.Tracing.TraceMessage.Error("Exception caught in LaunchQuickZoom :" + ex.Message);
            }
        }
        #endregion

        #region Dynamic Columns
        /// <summary>
        /// Gets or sets the collection
        /// </summary>
        public List<QBReportColumn> QBReportColumns
        {
            get
            {
                return _qbReportColumsList;
            }
            set
            {
                _qbReportColumsList = value;
            }
        }
        #endregion

    }
    }
