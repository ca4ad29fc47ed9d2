/*
 * Decides whether to show a satisfaction survey and, if so, opens it in a modal browser window on
 * the main window's UI thread. ShowSurvey is the core path. It rate-limits by the persisted
 * last-survey time, checks authentication and subscription, and asks isEligible. It then builds an
 * OAuth-signed survey URL from persisted tokens, the current user's info and the access point, and
 * passes it to ShowSurveyOnWizard. ShowSurveyAsync runs the same path on a background worker, and
 * ShowSurveyOnWizard moves the window onto the dispatcher thread when needed. Persisted settings
 * are the shared state: tokens and DBid are read from them, and LastSurveyTime is written only
 * after the window is shown.
 */
using System;
using System.Net;
using System.ComponentModel;
using OnlineBackup.Utilities;
using Intuit.Platform.Client.OAuth;
using OAuthHelper;
using olbu;
using Intuit.Platform.Client.Core;
using System.Collections.Generic;


namespace OnlineBackup
{
    /// <summary>
    /// Static-only helper. All of its state lives in static fields that the static constructor
    /// fills once.
    /// </summary>
    internal class NPSurveyUtils
    {

        #region constants

        /// <summary>
        /// Survey server that ShowSurvey picks for every OAuth environment other than RTB.
        /// </summary>
        private const string kIPP_NPS_SERVER_URL = "https://nps.example/s/bf4u5fzyu";
        /// <summary>
        /// Survey server used only when the OAuth environment is RTB.
        /// </summary>
        private const string kIPP_NPS_SERVER_URL_RTB = "https://rtb.nps.example/app/bf36mj6an";
        private const string kIPP_NPS_SERVER_URL_QA = "https://qa.nps.example/app/bf36mj6an";

        private const string kIPP_NPS_ELIGIBLE_SERVICE = "/REST/NPS/Eligible";
        /// <summary>
        /// Appended to the chosen server URL to form the surveyurl query parameter.
        /// </summary>
        private const string kIPP_NPS_RESPONSE_SERVICE = "/REST/NPS/SurveyResponse";
        /// <summary>
        /// Base page to which ShowSurvey appends its query string before signing it.
        /// </summary>
        private const string kIPP_NPS_HTML_PAGE = "https://nps.example/db/bf4u5fzyu/gl/NPSSurvey.htm";

        /// <summary>
        /// The XML to make the call to check if the user is eligible for the survey
        /// APP TOKEN, SERVICE NAME, DBID, VERSION
        /// </summary>
        private const string kIPP_NPS_ELIGIBLE_SERVICE_XML = "<eligibility><apptoken>{0}</apptoken><servicename>{1}</servicename><dbid>{2}</dbid><version>{3}</version></eligibility>";
        /// <summary>
        /// and then append other URL params: 
        /// app
        /// surveryid
        /// cohortid
        /// skuId
        /// authheader from the response
        /// surveyurl
        /// and e-mail of the user
        /// </summary>
        private const string kIPP_NPS_HTML_PAGE_URL_WITH_PARAMS = "{0}?app={1}&surveryid={2}&cohortid={3}&servicename={4}&skuname={5}&servicesubscriptiondate={6}&authheader={7}&surveyurl={8}&accesspoint={8}";

        /// <summary>
        /// Sent as the servicename query parameter of the survey URL.
        /// </summary>
        private const string kIPP_NPS_IDP_SERVICE_NAME = "NorvaTo";
        private const string kIPP_NPS_IDP_PLAN_TYPE = "trial";
        /// <summary>
        /// Sent as the app query parameter of the survey URL.
        /// </summary>
        private const string kIPP_NPS_IDP_APP_NAME = "NorvaTo";
        

        private static string _dBid;
        private static List<string> QBVersions;

        /// <summary>
        /// Set to 24 hours by the static constructor.
        /// </summary>
        private static TimeSpan SURVEY_ELIGIBILITY_CHECK_EXPIRY_TIME_SPAN;

        #endregion


        /// <summary>
        /// Runs once, before the class is first used. The empty _dBid default is replaced by the
        /// DBid persisted at that moment, so later changes to the setting do not show in this
        /// field.
        /// </summary>
        static NPSurveyUtils()
        {
            _dBid = "";
            QBVersions = new List<string>();
            SURVEY_ELIGIBILITY_CHECK_EXPIRY_TIME_SPAN = new TimeSpan(24, 0, 0);

            _dBid = OLBUPersistedSettings.GetInstance().DBid;
        }


        /// <summary>
        /// Check if the load data confims to the eligibility conditions
        /// </summary>
        /// <returns></returns>
        public static Boolean isEligible()
        {
            // Discards the survey, cohort and subscription-date outputs and returns only the flag.
            string surveyId, cohortId, subscriptionStartDate;
            return isEligible(out surveyId, out cohortId, out subscriptionStartDate);
        }

        /// <summary>
        /// Sets every output to an empty string, logs that the check is no longer enabled, and
        /// returns false. ShowSurvey builds a survey only on a true result.
        /// </summary>
        private static Boolean isEligible(out string surveyId, out string cohertId, out string subscriptionStartDate)
        {
            surveyId = cohertId = subscriptionStartDate = String.Empty;
            Boolean retVal = false;

            OLBUPersistedSettings settings = OLBUPersistedSettings.GetInstance();
            Logger.WriteToLog("NPS Eligibility no longer ENABLED.");

            return retVal;
        }
        /// <summary>
        /// Where the survey was requested from. Its name is sent as the accesspoint parameter and
        /// forms part of the close-tracking event name.
        /// </summary>
        public enum AccessPoint { ChangeBackupTime, BackupSuccess, RestoreSuccess, SetupComplete, Notification };

        /// <summary>
        /// Checks the eligibility and show the Survey
        /// </summary>
        public static void ShowSurveyAsync(AccessPoint accessPoint)
        {
            // Runs ShowSurvey on a thread-pool worker, so the caller is not held up by the network
            // calls or the modal window. The outcome is stored only in e.Result and never reaches
            // the caller.
            BackgroundWorker worker = new BackgroundWorker();
            worker.WorkerSupportsCancellation = false;
            worker.DoWork += delegate(object sender, DoWorkEventArgs e)
                {
                    AccessPoint ap = (AccessPoint)e.Argument;
                    e.Result = ShowSurvey(ap);
                };

            worker.RunWorkerAsync(accessPoint);
        }

        public static bool ShowSurvey(AccessPoint accessPoint)
        {
            OLBUPersistedSettings settings = OLBUPersistedSettings.GetInstance();
            // Days truncates, so at least two whole days must have passed. After 47 hours Days is
            // 1 and the method returns false; after 48 hours it is 2 and the method continues. A
            // LastSurveyTime in the future gives a negative count and also returns false.
            if (DateTime.Now.Subtract(settings.LastSurveyTime).Days <= 1)
            {
                return false;
            }
            Logger.WriteToLog("Checking NPS Eligibility.");
            
            try
            {
                // Stops here for users who are not authenticated or have no valid subscription.
                if (!CSUtils.IsUserAuthenticatedAndHasValidSubscription(true))
                {
                    return false;
                }
                string surveyId, cohortId, subscriptionStartDate;

                if (isEligible(out surveyId, out cohortId, out subscriptionStartDate))
                {
                    // Builds the OAuth key store from persisted tokens. The request token pair is
                    // used as the consumer key and secret.
                    SimpleKeyStore keystore = new SimpleKeyStore();
                    keystore.AccessToken = settings.IPPAccessToken;
                    keystore.AccessTokenSecret = settings.IPPAccessTokenSecret;
                    keystore.ConsumerKey = settings.IPPRequestToken;
                    keystore.ConsumerSecret = settings.IPPRequestTokenSecret;
                    keystore.ParentConsumerKey = OAuthSettings.Settings.PARENT_CONSUMER_KEY;

                    OAuthSettings.Environment = OLBUDebugProperties.OAuthEnvironment;
                    IOAuthUrls oauthUrls = OAuthUtils.GetOAuthUrls();
                    OAuthConnector oauthConnector = new OAuthConnector(oauthUrls, keystore);
                    IPlatformHost host = OAuthUtils.GetSecurePlatformHost();

                    string serverUrl;
                    // Only RTB selects its own server; every other environment uses the production
                    // URL.
                    if (OLBUDebugProperties.OAuthEnvironment == OAuthEnvironment.RTB)
                        serverUrl = kIPP_NPS_SERVER_URL_RTB;
                    else
                        serverUrl = kIPP_NPS_SERVER_URL;
                    // This POST request is authorized but not sent here. It exists so that
                    // oauthConnector.Authorize writes an Authorization header, which is copied
                    // into the survey URL below.
                    HttpWebRequest postRequest = (HttpWebRequest)WebRequest.Create(serverUrl + kIPP_NPS_RESPONSE_SERVICE);
                    postRequest.Method = "POST";
                    postRequest.ContentType = "application/xml";

                    oauthConnector.Authorize(postRequest, null);

                    // Get the user's Email
                    PlatformSessionContext context = new PlatformSessionContext();
                    context.AppToken = OAuthSettings.Settings.PARENT_CONSUMER_KEY;
                    context.RequestAuthorizer = oauthConnector;
                    context.Host = host;
                    // Fetches the current user's info through the same connector. Only the first
                    // entry's email is used.
                    List<UserInfo> userInfo = context.GetCurrentUserInfo();

                    // Now add the other params. 
                    string authorizationHeader = postRequest.Headers.Get("Authorization");
                    // append the other params
                    string urlWParams = kIPP_NPS_HTML_PAGE + "?app=" + kIPP_NPS_IDP_APP_NAME
                                        + "&surveyid=" + surveyId
                                        + "&cohortid=" + cohortId
                                        + "&servicename=" + kIPP_NPS_IDP_SERVICE_NAME
                                        + "&skuname=123"
                                        + "&servicesubscriptiondate=" + subscriptionStartDate
                                        + "&authheader=" + authorizationHeader
                                        + "&surveyurl=" + serverUrl + kIPP_NPS_RESPONSE_SERVICE
                                        + "&apptoken=" + OAuthSettings.Settings.PARENT_CONSUMER_KEY
                                        + "&dbid=" + settings.DBid
                                        + "&accesspoint=" + accessPoint.ToString();
                    // The email parameter is added only when the first user record has a non-empty
                    // email; an empty list leaves it out.
                    if (userInfo.Count > 0 && userInfo[0].Email != null && userInfo[0].Email.Length > 0)
                    {
                        urlWParams += String.Format("&email={0}", userInfo[0].Email);
                    }

                    // These are a set of params used as headers to the request that will be generated.
                    string finalUrlWParams = oauthConnector.GetAuthQueryParamsForGET(new Uri(urlWParams));

                    // LastSurveyTime is updated only when the window could be shown. If there is
                    // no main window, the next call can try again without waiting two days.
                    if (ShowSurveyOnWizard(finalUrlWParams, accessPoint))
                    {
                        // Update the settings to reflect the latest send time. This is used to decide Eligibility.
                        settings.LastSurveyTime = DateTime.Now;
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure in the token, network or URL steps is logged and reported as false,
                // and LastSurveyTime is left unchanged.
                Logger.WriteToLog("Exception in launching Survey", e);
            }
            return false;

        }
        // Kept apart from ShowSurvey because it names the WPF wizard: ShowSurvey must run where WPF cannot load.
        private static bool ShowSurveyOnWizard(string finalUrlWParams, AccessPoint accessPoint)
        {
            // Returns false when there is no main window or dispatcher, and no window is shown.
            if (OlbuMainWindow.GetInstance() != null && OlbuMainWindow.GetInstance().Dispatcher != null)
            {
                // Off the UI thread, as when called from ShowSurveyAsync's worker, the window is
                // created through Dispatcher.Invoke, which blocks this thread until the dialog
                // closes. Both branches return true, whatever the user does in the survey.
                if (OlbuMainWindow.GetInstance().Dispatcher.Thread != System.Threading.Thread.CurrentThread)
                {
                    ShowSurveyWindowDelegate showSurveyMethod = new ShowSurveyWindowDelegate(ShowSurveyWindow);
                    OlbuMainWindow.GetInstance().Dispatcher.Invoke(showSurveyMethod, finalUrlWParams, accessPoint.ToString());
                }
                else
                {
                    ShowSurveyWindow(finalUrlWParams, accessPoint.ToString());
                }
                return true;
            }
            return false;
        }
        /// <summary>
        /// Matches ShowSurveyWindow's signature so it can be handed to Dispatcher.Invoke with the
        /// two string arguments.
        /// </summary>
        delegate void ShowSurveyWindowDelegate(string urlParam, string accessPoint);
        private static void ShowSurveyWindow(string urlParam, string accessPoint)
        {
            WebBrowserWindow webBrowserWindow = new WebBrowserWindow();
            // Opens the signed URL in a modal 500 by 380 tool window.
            webBrowserWindow.Navigate(urlParam, 500, 380, "NorvaTo Survey", System.Windows.WindowStyle.ToolWindow);

            bool? result = webBrowserWindow.ShowDialog();
            // A false dialog result counts as the user closing the survey and is tracked per
            // access point, for example NPSSurvey_close_BackupSuccess. Null or true results are
            // not tracked.
            if (result == false)
            {
                OmnitureTracking.trackEvent("NPSSurvey_close_" + accessPoint, "IDP", "");
            }
        }
    }
}
