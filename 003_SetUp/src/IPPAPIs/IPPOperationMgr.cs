using System;
using System.Linq;
using DataSyncUtils;
using Intuit.CynoRen.SyncManagerServiceConsumer;
using Intuit.CynoRen.SyncManagerServiceCommonTypes;
using SetUp.IPPCommonTypes;
using SetUp.QIM;
using ManagedCommon.Utils.Tracing;
using SetUp.Utils;





namespace SetUp.IPPAPIs
{
    /// <summary>
    /// Manager for all IPP API related operations like login, create company, logout 
    /// </summary>
    public class IPPOperationMgr
    {

        /// <summary>
        /// Shared client for ping, user lookup and company creation; its tokens must be kept in
        /// step with oAuthCrens after every login, registration or reload.
        /// </summary>
        private IPPAPIsConsumer ippAPIUsr;
        private bool canWeSkipThis;
        private string ippRealmId = string.Empty;

        private IPPOperationMgr()
        {
            // The consumer is built once with the licence key and product id read at construction,
            // so later changes to either are not picked up by this instance.
            ippAPIUsr = new IPPAPIsConsumer(QBInformation.GetLicenseKey(),QBInformation.GetProductId());
            oAuthCrens = new OAuthCredentials();
            cmpRspns = new CompanyResponse();
        }

        public string IppRealmId
        {
            get { return ippRealmId; }
            set { ippRealmId = value; }
        }

        /// <summary>
        /// Singleton access to Operations manager. 
        /// </summary>
        public static IPPOperationMgr IPPinstance
        {
            get
            {
                // Lazy creation without a lock; callers on more than one thread could each build
                // an instance.
                if (ippInstance == null)
                {
                    ippInstance = new IPPOperationMgr();
                }
                return ippInstance;
            }
        }

        /// <summary>
        /// Helper to get the OAuth credentials retrieved during the login
        /// </summary>
        /// <returns></returns>
        public OAuthCredentials GetoAuthCredentials()
        {
            return oAuthCrens;
        }

        public void SetoAuthCredentials()
        {
            // Tokens are reloaded from the identity cache only when missing or incomplete, so
            // tokens already held are never overwritten here.
            if ((oAuthCrens == null) || (oAuthCrens.AccessKey == null) || (oAuthCrens.AccessKeySecret == null))
            {
                oAuthCrens = QBIdentityManager.Instance.GetOauthTokens();
                // The consumer gets the same credentials object so its calls use the reloaded
                // tokens.
                ippAPIUsr.OAuthTokens = oAuthCrens;
            }
        }

        /// <summary>
        /// Helper to get the Company asset information retrieved during company create call
        /// </summary>
        /// <returns></returns>
        public CompanyResponse GetCompResponse()
        {
            return cmpRspns;
        }

        public Boolean IsStartSyncChecked
        {
            get
            {
                return m_bIsStartSyncChecked;
            }
            set
            {
                m_bIsStartSyncChecked = value;
            }
        }
        /// <summary>
        /// Do the login and retrieve the oauth token which are retrieved from configurator
        /// </summary>
        /// <param name="userID">IPP userID</param>
        /// <param name="password">IPP password</param>
        /// <returns></returns>
        public Boolean LoginAndGetOAuthTokens(string userID, string password)
        {
            // Always true; a failed login surfaces only through what LoginAs throws or returns,
            // not through this value.
            Boolean resultLogin = true;
            oAuthCrens = QBIdentityManager.Instance.LoginAs(userID, password);
            //Need to record that the tokens are empty. otherwise the first call fails and go for re-login on second attempt.
            ippAPIUsr.OAuthTokens = oAuthCrens;

            return resultLogin;
        }

      
        /// <summary>
        /// On the fly we want to reset this variable.  There are multiple paths to the same code and will cause problems
        /// </summary>
        public void ResetIPPOpsMgr()
        {
            // Clears the sync request so a later flow does not start synchronisation because an
            // earlier path set it.
            IsStartSyncChecked = false;
        }
        public Boolean CreateIPPAccount(RegisterIPPAccountRequest newUserReq)
        {
            // Always true, as with login; the outcome is carried by the returned credentials.
            Boolean resultCreateIPPAccount = true;
            oAuthCrens = QBIdentityManager.Instance.CreateIPPAccount(newUserReq);
            ippAPIUsr.OAuthTokens = oAuthCrens;

            return resultCreateIPPAccount;
        }

        /// <summary>
        /// Get the Last Logged IAM User
        /// </summary>
        /// <returns></returns>
        public static string GetCurrentIAMUser()
        {
            return QBIdentityManager.Instance.GetCurrentIAMUser();
        }

        /// <summary>
        /// Helper to check IPP health
        /// </summary>
        /// <returns></returns>
        public Boolean PingIPPHealth()
        {
            return ippAPIUsr.PingIPP();
        }

        /// <summary>
        /// Helper to check user name available.
        /// </summary>
        /// <param name="userID"></param>
        /// <returns></returns>
        public Boolean CheckUsrExists(string userID)
        {
            Boolean retVal = false;
            retVal = ippAPIUsr.DoesUserExists(userID);
            return retVal;
        }


        /// <summary>
        /// Bring up the IPPDataSync window when requested for Add existing company
        /// </summary>
        public void StartSetupForCompanyFileAtFileOpen()
        {
            // Synchronisation starts only when the user asked for it; otherwise this call does
            // nothing.
            if (IsStartSyncChecked)
            {
                CompanyFileSyncStarter companyFileSyncStarter = CompanyFileSyncStarter.Instance();
                // Uses the realm from the last company response, so CreateIPPCompany must have run
                // first or the realm may be empty.
                companyFileSyncStarter.SetSyncParameters(this.GetoAuthCredentials(), this.GetCompResponse().RealmId); 
                companyFileSyncStarter.StartSetupForCompanyFileAtFileOpen();
            }
        }

        /// <summary>
        /// Bring up the IPPDataSync window when requested for Add new company
        /// </summary>
        public void StartSetupForCompanyFileAtNow()
        {
            if (IsStartSyncChecked)
            {
                CompanyFileSyncStarter companyFileSyncStarter = CompanyFileSyncStarter.Instance();
                companyFileSyncStarter.SetSyncParameters(this.GetoAuthCredentials(), this.GetCompResponse().RealmId); 
                companyFileSyncStarter.StartSetupForCompanyFileNow();
            }
        }

        /// <summary>
        /// At this point we cannot assume anything. We will consult the configurator and make the decision if we can skip the web screens in those flows
        /// also wait for the result of login to see if we need to show the rest of the web flows
        /// </summary>
        /// <returns>Whether we process the setup flow as sign login screen or go direct to sync screen</returns>
        public Boolean CanWeSkipThis()
        {
            return canWeSkipThis;
        }

        /// <summary>
        /// Action taken from the webview result .. whether we can skip login conditionally or not
        /// </summary>
        /// <param name="bOktoSkip"></param>
        public void SetSkipThis(Boolean bOktoSkip)
        {
            canWeSkipThis = bOktoSkip;
        }

        /// <summary>
        /// Cancel the login action for some reason
        /// </summary>
        public void CancelLogin()
        {
            IsStartSyncChecked=false;  
            // The identity cache is cleared before the local tokens are dropped;
            // SetoAuthCredentials will then find nothing to reload until a new login.
            QBIdentityManager.Instance.CancelCompanyFileSetup();      // reset all the cache 
            oAuthCrens = null;
        }
        
        /// <summary>
        /// Create a company with the params.  This will set the response back to the class instance 
        /// </summary>
        /// <param name="strCompanyFile"></param>
        /// <param name="bSample"></param>
        /// <returns></returns>
        public Boolean CreateIPPCompany(string strCompanyFile, Boolean bSample)
        {

            // A realm saved for setup takes priority, so a retried setup reuses the online company
            // instead of creating a second one.
            string realmToBeUsedForSetup = QBInformation.GetRealmToBeUsedForSetup();
            bool bCreateCompanyResult = true;
            if (string.IsNullOrEmpty(realmToBeUsedForSetup))
            {
            CompanyRequest cmpReq = new CompanyRequest();
            cmpReq.CompanyName = strCompanyFile;
            cmpReq.IsSample = bSample;
            cmpRspns = ippAPIUsr.CreateCompany(cmpReq);

                // The new realm is stored at once so a repeat call takes the reuse branch.
                QBInformation.SetRealmToBeUsedForSetup(cmpRspns.RealmId);
            }
            else
            {
                TraceMessage.Info( "Found a RealmToBeUsedForSetup in cf_sysinfo, re-using: " + realmToBeUsedForSetup);
                // If the held response belongs to another realm or has none, it is replaced by one
                // carrying only the saved realm id.
                if (string.IsNullOrEmpty(cmpRspns.RealmId) ||cmpRspns.RealmId !=  realmToBeUsedForSetup)
                {
                    TraceMessage.Info(string.Format("RelamToBeUsedForSetup={0} is not same as current company response realm", realmToBeUsedForSetup));
                    cmpRspns = new CompanyResponse();
                    cmpRspns.RealmId = realmToBeUsedForSetup;
                }
            }
            
            // IppRealmId keeps its previous value when the response has no realm.
            if (!string.IsNullOrEmpty(cmpRspns.RealmId))
            {
                IppRealmId = cmpRspns.RealmId;
            }
            return bCreateCompanyResult;
        }

        public static Boolean IsAlreadyInSync(string companyfile)
        {
            try
            {
                // The companyfile argument is not used; the answer comes from the application
                // state alone.
                return SetUp.Utils.FEATURESBRIDGE.IsDataSyncSetupComplete();
                
            }
            catch (Exception ex)
            {
                TraceMessage.Error("error occured in IsAlreadyInSync event"+ex.ToString());
            }
            // Any failure reads as not in sync.
            return false;
        }

        public static string GetSynUserName(string companyfile)
        {
            string strUserId = "";
                try
                {
                    // An empty file name skips the service call and yields an empty user name; a
                    // null name throws and is caught below.
                    if (!companyfile.Equals(string.Empty))
                    {
                        using (SyncManagerServiceClient client = new SyncManagerServiceClient())
                        {
                            IPPUserInfo syncUserInfo = client.GetSyncUserInformation(companyfile);
                            strUserId = syncUserInfo.LoginId;
                        }
                    }
                }
                catch (Exception ex)
                {
                    TraceMessage.Error("error occured in GetSynUserInfo event" + ex.ToString());
                }
                // Empty string when there is no file or the service call fails.
                return strUserId;
            
        }

        public static string GetRealmToBeUsed()
        {
            return QBInformation.GetRealmToBeUsedForSetup();
        }
        /// <summary>
        /// Holds the single instance created by IPPinstance.
        /// </summary>
        private static IPPOperationMgr ippInstance = null;

        private bool m_bIsStartSyncChecked = false;
        private OAuthCredentials oAuthCrens = null;
        private CompanyResponse cmpRspns = null;
    }
}
