using System.Linq;
using System.Windows.Forms;
using SetUp.IPPCommonTypes;
using SetUp.IPPAPIs;
using DataSyncUtils;
using Intuit.CynoRen.SyncManagerServiceCommonTypes;
using ManagedCommon.Utils.Tracing;

namespace SetUp.QIM
{
    /// <summary>
    /// Identity manager around QB API asset.
    /// The sole purpose is that since we are geolocated than charter licensed SHIP, the Product SKU would be same for all the Charter flavors.
    /// Hence cache is purging would fail if we use just sku for all the platforms
    /// This routes all QIM services based on the parameters supplied.
    /// </summary>
    public class QBIdentityManager
    {

        private QBIdentityManager() 
        {
            m_QIMCache = new QBIdentityManagerCache();
        }

        public static QBIdentityManager Instance
        {
            get
            {
                // Every access makes sure the cache has been read from the database before it is
                // used.
                instance.LoadCacheIfNecessary();
                return instance;
            }
        }
        /// <summary>
        /// Lets load the table to memory here, especially if we have to take decisions
        /// </summary>
        private void LoadCacheIfNecessary()
        { 
            if (!m_QIMCache.IsLoaded())
            {
                m_QIMCache.LoadRecordFromDB();
            }

        }
        private static readonly QBIdentityManager instance = new QBIdentityManager();

        private QBIdentityManagerCache m_QIMCache;

        private readonly string UNKNOWN_QBLICENSE_KEY="unknown_license_key";
        private readonly string UNKNOWN_PRODUCTID = "unknown_product_id";


        /// <summary>
        /// Login against IPP using Company file configuration of QB license key and QB SKU
        /// </summary>
        /// <param name="userID"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public OAuthCredentials LoginAs(string userID, string password)
        {
            string qbLicenseKey = QBInformation.GetLicenseKey();
            string qbSku = QBInformation.GetProductId();
            // Missing key or product id fall back to fixed placeholder values instead of failing
            // the login.
            if(string.IsNullOrEmpty(qbLicenseKey)||string.IsNullOrEmpty(qbSku))
            {
                TraceMessage.Error("Unable to get QB License Key and ProductId.");
                qbLicenseKey = UNKNOWN_QBLICENSE_KEY;
                qbSku = UNKNOWN_PRODUCTID;
            }
            IPPAPIsConsumer opsManager = new IPPAPIsConsumer(qbLicenseKey, qbSku);
            LoginTokens theTokens = opsManager.Login(userID, password);
            // Tokens are cached for the user so GetOauthTokens can return them later without
            // another login.
            m_QIMCache.CacheSyncParameters(userID, theTokens.OAuthTokens, theTokens.OpaqueToken);
            return theTokens.OAuthTokens;
        }

        public OAuthCredentials CreateIPPAccount(RegisterIPPAccountRequest newUserReq)
        {
            string qbLicenseKey = QBInformation.GetLicenseKey();
            string qbSku = QBInformation.GetProductId();
            if (string.IsNullOrEmpty(qbLicenseKey) || string.IsNullOrEmpty(qbSku))
            {
                TraceMessage.Error("Unable to get QB License Key and ProductId.");
                qbLicenseKey = UNKNOWN_QBLICENSE_KEY;
                qbSku = UNKNOWN_PRODUCTID;
            }

            IPPAPIsConsumer opsManager = new IPPAPIsConsumer(qbLicenseKey, qbSku);
            LoginTokens theTokens = opsManager.RegisterIPPAccount(newUserReq);
            // Registration caches tokens under the new user id, just as login does.
            m_QIMCache.CacheSyncParameters(newUserReq.UserID, theTokens.OAuthTokens, theTokens.OpaqueToken);
            return theTokens.OAuthTokens;
        }

        /// <summary>
        /// Reset the identity manager cache
        /// </summary>
        public void CancelCompanyFileSetup()
        {
            m_QIMCache.ResetCache();
        }

        /// <summary>
        /// Show the login dialog and report whether the user confirmed it
        /// </summary>
        /// <returns></returns>
        public bool Login()
        {
            LoginUI loginDialog = new LoginUI();
            DialogResult dialogResult = loginDialog.ShowDialog();
            if (dialogResult == DialogResult.OK)
            {
                return true;
            }
            return false;
        }


        /// <summary>
        /// Fetch the last ipp user that logged in 
        /// </summary>
        /// <returns></returns>
        public string GetCurrentIAMUser()
        {
            QBIdentityManagerRecord rec = m_QIMCache.GetRecord();
            // No cached record gives an empty user id, not null.
            if(null!=rec)
            {
                return rec.IPPUserID;
            }
            else
            {
                return string.Empty;
            }

        }

        /// <summary>
        /// Get the oauth tokens. CALL login first to get the tokens for a current user.  The oAuth tokens will be rtrieved from the cache from login call
        /// and then oAuth tokens will be returned
        /// </summary>
        /// <returns></returns>
        public OAuthCredentials GetOauthTokens()
        {
            QBIdentityManagerRecord rec = m_QIMCache.GetRecord();
            if(null!=rec)
            {
                return rec.Credentials;
            }
            else
            {
                // Returns null without a record; callers such as SetoAuthCredentials must cope
                // with that.
                return null;
            }
        }

        /// <summary>
        /// Get the Opaque Tokens return from the Login or CreateIPPAccount call.
        /// </summary>
        /// <returns></returns>
        public string GetOpaqueToken()
        {
            QBIdentityManagerRecord rec = m_QIMCache.GetRecord();
            if (null != rec)
            {
                return rec.OpaqueToken;
               
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Log off or unlink the company file
        /// </summary>
        public void LogOff()
        {
                m_QIMCache.DeleteOAuthTokensForthisUser();
        }

        /// <summary>
        /// When user changes the switch identity and clears the identity , call this api
        /// </summary>
        public void RemoveUserIdentityInformation()
        {
            // Tokens are deleted first, then the stored user id, so nothing keeps a user name
            // after its tokens are gone.
            LogOff();

            //Remove UserName from txn table only.
            m_QIMCache.DeleteIPPUserIDForthisUser();
        }
    }
}
