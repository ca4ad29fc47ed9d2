/*
 * Builds signed and unsigned GET requests against the configured app-center host to obtain session
 * hydration URLs and to read the subscription entitlements of the app identified by
 * IdpIppApp.MasterAppId. GetHydratedUrl collects the stored OAuth token, license and realm, turns
 * them into a query string via GetDictionaryForAppContext and BuildGetTokenRequest, and sends it
 * through IPPUtils. It then deserializes the XML reply with XmlUtils and wraps the returned token
 * with CreateHydratedUrl. The entitlement methods rank each matching application with
 * IDPSubscriptionState and report the best DBID and realm back through ref parameters. Failures
 * are logged and caught, so callers get empty strings, null or NotSubscribed rather than
 * exceptions.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Xml.Serialization;
using System.Xml;
using System.Net;
using System.Web;
using OAuthHelper;
using OnlineBackup;
using OnlineBackup.QB_Comm;
using IPPPlatform = Intuit.CynoRen.IPPTypes;

namespace OnlineBackup.Utilities
{
    // Used to get hydrated url for entitlement apps, or account management page
    public class OAuthHydration
    {
        // Session hydration related constants
        public enum SessionAppContext { AppCenter, AppCard, AppActivation, AppPurchase, AppLaunch, AccountMgmt };

        /// <summary>
        /// Path appended to OAuthSettings.Settings.IPP_APPCENTER by BuildGetTokenRequest to request
        /// a one-time hydration token.
        /// </summary>
        private const string kTokenCreateUrl = "/api/qb/v1/Session/Token";
        private const string kHydrateUrl = "/Session/Hydrate/";
        /// <summary>
        /// Used as an HTTP header name rather than a query parameter; GetHydratedUrl puts the
        /// license number in it for both signed and unsigned requests.
        /// </summary>
        private const string kLicenseNumberParam = "xoauth_license_number";
        private const string kOpaqueTokenNumberParam = "xoauth_opaque_token";
        private const string kAppContextParam = "appContext";
        private const string kAppIdParam = "appId";
        private const string kMasterAppIdParam = "masterAppId";
        private const string kRealmIdParam = "realmId";

        /// <summary>
        /// Produces the browser URL from a token already returned by the token service; for example
        /// a token "a+b" becomes IPP_APPCENTER + "/Session/Hydrate/a%2bb", since UrlEncode escapes
        /// characters that would otherwise break the path.
        /// </summary>
        public static string CreateHydratedUrl(string hydrationToken)
        {
            string encodedHydrationToken = HttpUtility.UrlEncode(hydrationToken);
            string retUrl = OAuthSettings.Settings.IPP_APPCENTER + kHydrateUrl + encodedHydrationToken;
            return retUrl;
        }

        /// <summary>
        /// Returns a hydrated URL for the given context, or an empty string on any failure; every
        /// outcome also sends a hydration tracking event whose label starts with the context name
        /// plus suffixes added along the way.
        /// </summary>
        public static string GetHydratedUrl(SessionAppContext hydrationEndpoint)
        {
            string hydratedUrl = string.Empty;

            // The endpoint string doubles as the tracking label, so validation failures append
            // markers such as "_NoLicense" before the exception leaves the try block and the catch
            // reports it.
            string endpoint = hydrationEndpoint.ToString();
            try
            {
                Logger.WriteToLog("Getting hydrated url for endpoint: {0}", endpoint, Logger.OLBULogLevel.INFO);
                OmnitureTracking.trackEvent(OmnitureTracking.EventToTrack.Hydration, OmnitureTracking.EventToTrackOperation.Begin, endpoint);

                string oauthToken = QBSettings.GetInstance().QBOAuthToken; 
                string qbLicense = CSUtils.GetQBLicense(string.Empty);
                string realmId = QBSettings.GetInstance().RealmId;
                // Because this is fixed to true, an empty OAuth token always throws below and the
                // method returns an empty string after the catch logs it.
                bool requireOAuth = true;
                // AccountMgmt and AppCenter are the only contexts that do not need subscription
                // details; the same split decides which parameters GetDictionaryForAppContext
                // adds.
                bool isSubscriptionSetupSpecific = (hydrationEndpoint != SessionAppContext.AccountMgmt
                                                    && hydrationEndpoint != SessionAppContext.AppCenter);
                // validation
                if (String.IsNullOrEmpty(oauthToken))
                {
                    endpoint += "_NoTokens";
                    if (requireOAuth)
                    {
                        throw new InvalidOperationException("Required OAuth credentials are missing");
                    }
                }
                // A license is needed in every case because it is sent as the header that
                // identifies the product install to the token service.
                if (String.IsNullOrEmpty(qbLicense))
                {
                    endpoint += "_NoLicense";
                    throw new InvalidOperationException("Required QB license number is missing");
                }
                if (String.IsNullOrEmpty(realmId) && String.IsNullOrEmpty(oauthToken))
                {
                    endpoint += "_NoRealm";
                    if (isSubscriptionSetupSpecific)
                    {
                        throw new InvalidOperationException("Required realm id is missing");
                    }
                }

                // The parsed credentials decide below whether the token request is signed or sent
                // without OAuth.
                OAuthCredentials oauthCredentials = OAuthCredentials.ParseCredentials(oauthToken);
                // Any error while building the parameters is logged inside
                // GetDictionaryForAppContext, so this can return a partly filled dictionary that
                // still holds at least appContext.
                StringDictionary dataDictionary = GetDictionaryForAppContext(hydrationEndpoint, realmId,
                                                                       oauthCredentials);
                string tokenGenerationUrl = BuildGetTokenRequest(dataDictionary);
                Dictionary<string, string> headers = new Dictionary<string, string>();
                // The header dictionary is copied onto the request by both send methods, so the
                // license travels as a header either way.
                headers.Add(kLicenseNumberParam, qbLicense);
                string tokenResponseXml = string.Empty;
                // if the oauth tokens are empty, then should be in beginning of first registration
                if (!oauthCredentials.IsEmpty())
                {
                    // Non-success HTTP statuses and network errors are caught inside the send
                    // method and surface here as an empty string, which leads to the
                    // "_Response:Empty" branch.
                    tokenResponseXml = IPPUtils.SendGetRequestandGetResponse(oauthCredentials, headers, tokenGenerationUrl);
                }
                else
                {
                    // hydrate with unauthenticated GET
                    tokenResponseXml = IPPUtils.SendUnauthenticatedGetRequestandGetResponse(headers, tokenGenerationUrl);
                }
                // The reply is classified by substring: a TokenResponse document carries the token
                // or an error code, a PlatformResponse document carries only an error, and
                // anything else is reported by a short prefix of its text.
                if (!string.IsNullOrEmpty(tokenResponseXml))
                {
                    Logger.WriteToLog("Response received: {0}", tokenResponseXml, Logger.OLBULogLevel.INFO);
                    if (tokenResponseXml.Contains("TokenResponse"))
                    {
                        IPPPlatform.TokenResponse tokenResponse =
                            XmlUtils.GetXmlDeserializedObject<IPPPlatform.TokenResponse>(tokenResponseXml);
                        // A deserialized TokenResponse with an empty Token is treated as a
                        // service-side error, and its ErrorCode is added to the tracking label.
                        if (tokenResponse != null && !String.IsNullOrEmpty(tokenResponse.Token))
                        {
                            hydratedUrl = OAuthHydration.CreateHydratedUrl(tokenResponse.Token);
                            OmnitureTracking.trackEvent(OmnitureTracking.EventToTrack.Hydration, OmnitureTracking.EventToTrackResult.Success, endpoint);
                        }
                        else if (tokenResponse != null)
                        {
                            Logger.WriteToLog("Error in token response received: {0}, '{1}'",
                                              tokenResponse.ErrorCode, tokenResponse.ErrorMessage,
                                              Logger.OLBULogLevel.ERROR);
                            OmnitureTracking.trackEvent(OmnitureTracking.EventToTrack.Hydration, OmnitureTracking.EventToTrackResult.Fail, endpoint + "_TokenResponse:" + tokenResponse.ErrorCode);
                        }
                        else
                        {
                            Logger.WriteToLog("Empty token response received", Logger.OLBULogLevel.ERROR);
                            OmnitureTracking.trackEvent(OmnitureTracking.EventToTrack.Hydration, OmnitureTracking.EventToTrackResult.Fail, endpoint + "_TokenResponse:Empty");
                        }
                    }
                    else if (tokenResponseXml.Contains("PlatformResponse"))
                    {
                        // GetXmlDeserializedObject returns null rather than throwing when parsing
                        // fails, which is why the null case gets its own "Empty" label.
                        IPPPlatform.PlatformResponse platformResponse =
                           XmlUtils.GetXmlDeserializedObject<IPPPlatform.PlatformResponse>(tokenResponseXml);
                        if (platformResponse != null)
                        {
                            Logger.WriteToLog("Error - Platform response received: {0}, '{1}'",
                                              platformResponse.ErrorCode, platformResponse.ErrorMessage, 
                                              Logger.OLBULogLevel.ERROR);
                            OmnitureTracking.trackEvent(OmnitureTracking.EventToTrack.Hydration, OmnitureTracking.EventToTrackResult.Fail, endpoint + "_Error:" + platformResponse.ErrorCode);
                        }
                        else
                        {
                            Logger.WriteToLog("Empty platform response received", Logger.OLBULogLevel.ERROR);
                            OmnitureTracking.trackEvent(OmnitureTracking.EventToTrack.Hydration, OmnitureTracking.EventToTrackResult.Fail, endpoint + "_PlatformResponse:Empty");
                        }
                    }
                    else
                    {
                        // Builds a short label from an unrecognised reply so the tracking event
                        // stays compact while the full body is still written to the log.
                        string errorTitle = tokenResponseXml;
                        if (errorTitle.StartsWith("<?xml"))
                        {
                            int firstOpenTag = errorTitle.IndexOf('<', 1);
                            if (firstOpenTag > -1)
                            {
                                int firstSpace = errorTitle.IndexOfAny(new char[] { '>', ' ' }, firstOpenTag);
                                errorTitle = errorTitle.Substring(firstOpenTag, Math.Min(firstSpace, 20));
                            }
                        }
                        else
                        {
                            // Non-XML replies contribute their first 20 characters; a 50-character
                            // HTML error page yields its first 20 characters, a 5-character reply
                            // yields all 5.
                            errorTitle = errorTitle.Substring(0, Math.Min(20, tokenResponseXml.Length));
                        }
                        Logger.WriteToLog("Unexpected response received: {0}", tokenResponseXml, Logger.OLBULogLevel.ERROR);
                        OmnitureTracking.trackEvent(OmnitureTracking.EventToTrack.Hydration, OmnitureTracking.EventToTrackResult.Fail, endpoint + "_Response:" + errorTitle);
                    }
                }
                else
                {
                    Logger.WriteToLog("Empty token response xml received", Logger.OLBULogLevel.ERROR);
                    OmnitureTracking.trackEvent(OmnitureTracking.EventToTrack.Hydration, OmnitureTracking.EventToTrackResult.Fail, endpoint + "_Response:Empty");
                }
            }
            catch (Exception ex)
            {
                // Catches the validation exceptions thrown above as well as unexpected errors, so
                // callers never see an exception, only an empty result.
                Logger.WriteToLog("Error in GetHydratedUrl method:", ex);
                OmnitureTracking.trackEvent(OmnitureTracking.EventToTrack.Hydration, OmnitureTracking.EventToTrackResult.Exception, endpoint);
            }
            return hydratedUrl;
        }

        /// <summary>
        /// Looks up the subscription's DBID from three sources in order: in-memory settings,
        /// persisted settings, then the entitlement service, stopping at the first non-empty value.
        /// </summary>
        static string GetDbidForSubscription(string realmId, OAuthCredentials oauthCredentials, bool requireRealmMatch)
        {
            // The per-session settings win over persisted storage, so a DBID already known for the
            // current company is used without a network call.
            string dbid = QBSettings.GetInstance().DBID;
            if (string.IsNullOrEmpty(dbid))
            {
                //read from settings
                dbid = OLBUPersistedSettings.GetInstance().DBid;
            }
            if (string.IsNullOrEmpty(dbid))
            {
                // look up via service
                dbid = IPPUtils.RetrieveIdpDbid(oauthCredentials, realmId, requireRealmMatch);
            }
            if (!string.IsNullOrEmpty(dbid))
            {
                // Whatever source supplied the DBID, it is written back to persisted settings, so
                // later calls find it without the service lookup even when the in-memory value is
                // gone.
                OLBUPersistedSettings.GetInstance().DBid = dbid;
                Logger.WriteToLog("DBID for subscription: {0}", dbid, Logger.OLBULogLevel.INFO);
            }
            else
            {
                Logger.WriteToLog("ERROR - DBID is empty", Logger.OLBULogLevel.ERROR);
            }
            return dbid;
        }

        /// <summary>
        /// Builds the token request parameters; AccountMgmt and AppCenter get only appContext, the
        /// other contexts also get masterAppId and realmId, and AppLaunch and AppActivation may
        /// also get appId.
        /// </summary>
        static StringDictionary GetDictionaryForAppContext(SessionAppContext appContext, string realmId,
                                                                 OAuthCredentials oauthCredentials)
        {
            StringDictionary dataDictionary = new StringDictionary();
            try
            {
                // StringDictionary.Add throws on a duplicate key, so each parameter is added at
                // most once in this method.
                dataDictionary.Add(kAppContextParam, appContext.ToString());
                if (appContext != SessionAppContext.AccountMgmt && appContext != SessionAppContext.AppCenter)
                {
                    // this will always be set by application, since it is ours, so just reference it directly
                    dataDictionary.Add(kMasterAppIdParam, IdpIppApp.MasterAppId);

                    // Only launch and activation target a specific subscription instance, so only
                    // they need the DBID, which is sent as appId.
                    if (appContext == SessionAppContext.AppLaunch || appContext == SessionAppContext.AppActivation)
                    {
                        // try stored settings -> persisted settings -> entitlement service
                        bool requireRealmMatch = appContext == SessionAppContext.AppLaunch;
                        // AppLaunch asks for an application already tied to this realm, while
                        // AppActivation asks for one with no realm yet, matching RetrieveIdpDbid's
                        // two selection rules.
                        string dbid = GetDbidForSubscription(realmId, oauthCredentials,
                                                                          requireRealmMatch);
                        // When no DBID is found the appId parameter is left out entirely rather
                        // than sent empty.
                        if (!string.IsNullOrEmpty(dbid))
                        {
                            dataDictionary.Add(kAppIdParam, dbid);
                        }
                    }
                    // An empty realm is only logged here; whether that is fatal was already
                    // decided by the validation in GetHydratedUrl.
                    if (!string.IsNullOrEmpty(realmId))
                    {
                        dataDictionary.Add(kRealmIdParam, realmId);
                    }
                    else
                    {
                        Logger.WriteToLog("ERROR - Realm is empty", Logger.OLBULogLevel.ERROR);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors such as a failed DBID lookup are swallowed so the parameters added before
                // the failure are still returned.
                Logger.WriteToLog("Error in GetDictionaryForAppContext", ex);
            }
            return dataDictionary;
        }

        /// <summary>
        /// Appends the parameters as a query string to the token endpoint; for example
        /// appContext=AppCenter gives IPP_APPCENTER +
        /// "/api/qb/v1/Session/Token?appcontext=AppCenter".
        /// </summary>
        static string BuildGetTokenRequest(StringDictionary data)
        {
            StringBuilder request = new StringBuilder();
            request.Append(OAuthSettings.Settings.IPP_APPCENTER);
            request.Append(kTokenCreateUrl);
            // With an empty dictionary no "?" is written and the bare endpoint URL is returned.
            if (data.Count > 0)
            {
                request.Append("?");
                int i = 0;
                // StringDictionary stores keys in lowercase and enumerates them in hash order, so
                // parameter names are lowercased and their order is not the order in which they
                // were added.
                foreach (string key in data.Keys)
                {
                    if (i > 0)
                    {
                        request.Append("&");
                    }
                    // Only values are URL-encoded; keys come from the constants above and contain
                    // no characters needing escapes.
                    request.AppendFormat("{0}={1}", key, HttpUtility.UrlEncode(data[key]));
                    ++i;
                }
            }
            return request.ToString();
        }
    }

    // Used to access IPP REST resources with OAuth (entitlement checks, session hydration)
    public class IPPUtils
    {
        /// <summary>
        /// Entitlements path on the app-center host; GetIppEntitlements adds a realmId query and
        /// GetIppSubscriptionExpirationDateByAppId adds an AppId query.
        /// </summary>
        const string kAPIToCheckEntitlementWithOAuth = "/api/v1/Account/Entitlements";

        /// <summary>
        /// Sends an OAuth-signed GET with the given extra headers and returns the body read as
        /// UTF-8, or an empty string when anything fails.
        /// </summary>
        public static string SendGetRequestandGetResponse(OAuthCredentials oauthCredentials, 
                                                          Dictionary<string, string> headers, string url)
        {
            string response = String.Empty;

            Logger.WriteToLog("SendGetRequestandGetResponse for url: {0}", url, Logger.OLBULogLevel.INFO);
            try
            {
                // Create the OAuth configuration; add the Access token and Access secret
                // Also, the Consumer Key and Consumer Secret
                Intuit.Platform.Client.OAuth.IOAuthKeyStore oavar = new Intuit.Platform.Client.OAuth.SimpleKeyStore();
                // The access token pair identifies the user and the consumer pair identifies this
                // app; both are needed to sign the request.
                oavar.AccessToken = oauthCredentials.AccessKey;
                oavar.AccessTokenSecret = oauthCredentials.AccessKeySecret;
                oavar.ConsumerKey = oauthCredentials.ConsumerKey;
                oavar.ConsumerSecret = oauthCredentials.ConsumerKeySecret;
                oavar.ParentConsumerKey = OAuthSettings.Settings.PARENT_CONSUMER_KEY;

                // Sets a static setting shared by every caller before the OAuth URLs are looked
                // up, so the environment chosen in the debug properties applies to each signed
                // request.
                OAuthSettings.Environment = OLBUDebugProperties.OAuthEnvironment;

                Intuit.Platform.Client.OAuth.IOAuthUrls oauurls = OAuthUtils.GetOAuthUrls();
                OAuthUtils.GetSecurePlatformHost();

                // Create an OAuth connector with these config parameters
                Intuit.Platform.Client.OAuth.OAuthConnector oauthConnector = new Intuit.Platform.Client.OAuth.OAuthConnector(oauurls, oavar);

                // Custom headers are added before the connector signs the request, so the signing
                // step sees the finished request.
                HttpWebRequest getRequest = (HttpWebRequest)WebRequest.Create(url);
                getRequest.Method = "GET";
                getRequest.ContentType = "application/xml";
                foreach (KeyValuePair<string, string> item in headers)
                {
                    getRequest.Headers.Add(item.Key, item.Value);
                }
                // Apply OAuth to it
                oauthConnector.Authorize(getRequest, null);
                // Get response from OAuth IPP platform
                using (HttpWebResponse getResponse = (HttpWebResponse)getRequest.GetResponse())
                {
                    // HttpWebRequest.GetResponse throws a WebException for error status codes, so
                    // error bodies are never returned; the catch logs them and the method returns
                    // an empty string.
                    using (Stream getStream = getResponse.GetResponseStream())
                    {
                        using (StreamReader getReader = new System.IO.StreamReader(getStream, System.Text.Encoding.UTF8))
                        {
                            response = getReader.ReadToEnd();
                            getReader.Close();
                            getResponse.Close();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Returning an empty string instead of rethrowing means callers must treat empty
                // as failure, as GetHydratedUrl and the XML parser do.
                Logger.WriteToLog("Exception in SendGetRequestandGetResponse:", ex);
            }
            return response;
        }

        /// <summary>
        /// Same GET and read path as the signed version but without OAuth, used when the parsed
        /// credentials are empty; errors again yield an empty string.
        /// </summary>
        public static string SendUnauthenticatedGetRequestandGetResponse(Dictionary<string, string> headers, string url)
        {
            string response = String.Empty;

            Logger.WriteToLog("SendUnauthenticatedGetRequestandGetResponse for url: {0}", url, Logger.OLBULogLevel.INFO);
            try
            {
                // Only the caller's headers are sent, so the service has just the license header
                // to identify the requester.
                HttpWebRequest getRequest = (HttpWebRequest)WebRequest.Create(url);
                getRequest.Method = "GET";
                getRequest.ContentType = "application/xml";
                foreach (KeyValuePair<string, string> item in headers)
                {
                    getRequest.Headers.Add(item.Key, item.Value);
                }

                // Get response from IPP platform
                using (HttpWebResponse getResponse = (HttpWebResponse)getRequest.GetResponse())
                {
                    using (Stream getStream = getResponse.GetResponseStream())
                    {
                        using (StreamReader getReader = new System.IO.StreamReader(getStream, System.Text.Encoding.UTF8))
                        {
                            response = getReader.ReadToEnd();
                            getReader.Close();
                            getResponse.Close();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("Exception in SendUnauthenticatedGetRequestandGetResponse:", ex);
            }
            return response;
        }

        // Determine DBID from oauth keys & realm id
        public static string RetrieveIdpDbid(OAuthCredentials oauthCredentials, string realm, bool requireRealmMatch)
        {
            // Selects the DBID of an application whose MasterAppId matches ours; with
            // requireRealmMatch it must carry this realm, otherwise it must carry no realm at all.
            string idpDbid = string.Empty;

            Logger.WriteToLog("RetrieveIdpDbid for realm: {0}", realm, Logger.OLBULogLevel.INFO);
            // A null result means the request or parsing failed, and the method then returns an
            // empty DBID.
            IPPPlatform.EntitlementsResponse ippEntitlements = GetIppEntitlements(oauthCredentials, realm);
            if (ippEntitlements != null)
            {
                string masterAppId = IdpIppApp.MasterAppId;
                // The scan keeps the last matching application unless an active one is found
                // first; for apps [inactive X, inactive Y] the result is Y, for [active X,
                // inactive Y] it is X.
                for (int i = 0; i < ippEntitlements.Applications.Length; i++)
                {
                    IPPPlatform.Application ippApp = ippEntitlements.Applications[i];
                    if (ippApp.MasterAppId == masterAppId)
                    {
                        // When requireRealmMatch is false, any application that already has a
                        // realm is skipped, even if it is active.
                        if ((requireRealmMatch && ippApp.RealmId == realm) || (!requireRealmMatch && string.IsNullOrEmpty(ippApp.RealmId)))
                        {
                            idpDbid = ippApp.AppId;
                            Logger.WriteToLog("Found DBID for user: {0}, active={1}", idpDbid, ippApp.SubscriptionActive.ToString(), Logger.OLBULogLevel.INFO);
                            // prefer an active subscription
                            if (ippApp.SubscriptionActive)
                            {
                                // An active match ends the search, so an earlier inactive match is
                                // replaced but a later one can no longer override it.
                                break;
                            }
                        }
                    }
                }
            }
            if (string.IsNullOrEmpty(idpDbid))
            {
                Logger.WriteToLog("No IDP DBID found for realm", Logger.OLBULogLevel.ERROR);
            }
            return idpDbid;
        }

        /// <summary>
        /// The numeric order is a ranking used by MatchRealmDBidSubscription, where a higher value
        /// is a better match; reordering members changes which application wins.
        /// </summary>
        public enum IDPSubscriptionState{
            NotSubscribed = 0,
            Expired_DifferentRealm,
            Expired,
            NoRealmAttached,
            Active_DifferentRealm,
            Active
        };

        /// <summary>
        /// Looks up entitlements by license number, adding the email when one is known, and returns
        /// the best subscription state, updating realm and idpDbid through ref.
        /// </summary>
        public static IDPSubscriptionState GetEntitlementsByLicense(ref string realm, ref string idpDbid)
        {
            IDPSubscriptionState subscriptionState = IDPSubscriptionState.NotSubscribed;
            string accountApiBaseUrl = "/api/v1/Account/";

            try
            {
                string license = string.Empty;
                string emailAddress = string.Empty;
                bool useOAuthCalls = false;
                // With useOAuthCalls fixed to false, the license and email are always read from
                // local settings in this method.
                if (!useOAuthCalls)
                {
                    license = CSUtils.GetQBLicense(string.Empty);
                }
                // if license is missing we fail anyway
                if (string.IsNullOrEmpty(license))
                {
                    // Without a license no request is made and NotSubscribed is returned with both
                    // ref values unchanged.
                    return subscriptionState;
                }

                if (!useOAuthCalls)
                {
                    // The email is optional; when it is empty in both settings sources the request
                    // carries only the license number.
                    emailAddress = QBSettings.GetInstance().Email;
                    if (string.IsNullOrEmpty(emailAddress))
                    {
                        // the settings api may not return Email - legacy years where it was not collected
                        emailAddress = OLBUPersistedSettings.GetInstance().QBEmail;
                    }
                }
                string requestBase = string.Empty;
                string request = string.Empty;
                if (string.IsNullOrEmpty(emailAddress))
                {
                    requestBase = OAuthSettings.Settings.IPP_APPCENTER + accountApiBaseUrl + "EntitlementsByLicense?LicenseNumber={0}";
                    request = string.Format(requestBase, HttpUtility.UrlEncode(license));
                }
                else
                {
                    requestBase = OAuthSettings.Settings.IPP_APPCENTER + accountApiBaseUrl + "EntitlementsByLicense?LicenseNumber={0}&EmailAddress={1}";
                    request = string.Format(requestBase, HttpUtility.UrlEncode(license), HttpUtility.UrlEncode(emailAddress));
                }
                // The reply goes straight into the XML parser, which returns null on an empty or
                // malformed body so the ref values stay untouched.
                string entitlementsResponseXml = CSUtils.GetManagedAPIResponse(request, false);
                IPPPlatform.EntitlementsResponse ippEntitlements = XmlUtils.GetXmlDeserializedObject<IPPPlatform.EntitlementsResponse>(entitlementsResponseXml);
                if (ippEntitlements != null)
                {
                    string subscriptionDbid = string.Empty;
                    string subscriptionRealm = string.Empty;

                    // Results go into local variables first so idpDbid is only overwritten when a
                    // candidate at NoRealmAttached or better was found.
                    subscriptionState = IPPUtils.MatchRealmDBidSubscription(ippEntitlements, realm, 
                                                                    ref subscriptionDbid, ref subscriptionRealm);
                    if (!string.IsNullOrEmpty(subscriptionDbid))
                    {
                        idpDbid = subscriptionDbid;
                    }
                    // prefer our realm
                    if (string.IsNullOrEmpty(realm) || (!string.IsNullOrEmpty(subscriptionRealm) && realm != subscriptionRealm))
                    {
                        // The caller's realm is replaced when it was empty or when the chosen
                        // subscription sits on a different realm; for realm "A" and an
                        // Active_DifferentRealm match on "B" it becomes "B", while a
                        // NoRealmAttached match leaves "A".
                        realm = subscriptionRealm;
                    }
                }
                Logger.WriteToLog("IDP app state for License {0} - Email {1} is {2}", license, emailAddress, subscriptionState.ToString(), Logger.OLBULogLevel.INFO);
                return subscriptionState;
            }
            catch (System.Exception ex)
            {
                Logger.WriteToLog("Error getting GetEntitlementsByLicenseManaged. ", ex);
            }
            return subscriptionState;
        }

        /// <summary>
        /// Ranks every application with our MasterAppId against the given realm and returns the
        /// highest state; subscriptionDbid and subscriptionRealm are only set for NoRealmAttached
        /// or better.
        /// </summary>
        public static IDPSubscriptionState MatchRealmDBidSubscription(IPPPlatform.EntitlementsResponse ippEntitlements, string realm, ref string subscriptionDbid, ref string subscriptionRealm)
        {
            string masterAppId = IdpIppApp.MasterAppId;
            IDPSubscriptionState subscriptionState = IDPSubscriptionState.NotSubscribed;
            if (ippEntitlements != null)
            {
                // For apps [inactive on our realm, active on realm "B"] the states are Expired (2)
                // then Active_DifferentRealm (4), so the result is Active_DifferentRealm with the
                // second app's DBID and realm "B".
                for (int i = 0; i < ippEntitlements.Applications.Length; i++)
                {
                    IPPPlatform.Application ippApp = ippEntitlements.Applications[i];
                    IDPSubscriptionState candidateState = IDPSubscriptionState.NotSubscribed;
                    if (ippApp.MasterAppId == masterAppId)
                    {
                        if (!ippApp.SubscriptionActive)
                        {
                            // An inactive subscription only ever ranks as one of the Expired
                            // states, whatever its realm, so it never supplies a DBID.
                            candidateState = ippApp.RealmId == realm ? IDPSubscriptionState.Expired : IDPSubscriptionState.Expired_DifferentRealm;
                        }
                        else if (string.IsNullOrEmpty(ippApp.RealmId))
                        {
                            candidateState = IDPSubscriptionState.NoRealmAttached;
                        }
                        else if(ippApp.RealmId != realm)
                        {
                            candidateState = IDPSubscriptionState.Active_DifferentRealm;
                        }
                        else
                        {
                            candidateState = IDPSubscriptionState.Active;
                        }
                        Logger.WriteToLog("Found IDP app state for user: {0}, realm: {1}, dbid: {2}", candidateState.ToString(),
                                           ippApp.RealmId, ippApp.AppId, Logger.OLBULogLevel.INFO);
                        // Strictly greater means that among equal-ranked applications the first
                        // one encountered is kept.
                        if (candidateState > subscriptionState)
                        {
                            subscriptionState = candidateState;
                            // Expired states raise the returned state but leave the ref outputs
                            // alone, so callers get no DBID for a subscription that is no longer
                            // active.
                            if (candidateState >= IDPSubscriptionState.NoRealmAttached)
                            {
                                subscriptionDbid = ippApp.AppId;
                                subscriptionRealm = ippApp.RealmId;
                                if (candidateState == IDPSubscriptionState.Active)
                                {
                                    // Active is the top rank, so nothing later can beat it and the
                                    // scan stops.
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            return subscriptionState;
        }

        /// <summary>
        /// OAuth-based counterpart of GetEntitlementsByLicense: it queries entitlements for the
        /// realm with the user's credentials, then applies the same ranking and ref update rules.
        /// </summary>
        public static IDPSubscriptionState DetermineIdpSubscriptionState(OAuthCredentials oauthCredentials, 
                                                                             ref string realm, ref string idpDbid)
        {
            IDPSubscriptionState subscriptionState = IDPSubscriptionState.NotSubscribed;
            Logger.WriteToLog("RetrieveIdpSubscriptionState for realm: {0}", realm, Logger.OLBULogLevel.INFO);
            IPPPlatform.EntitlementsResponse ippEntitlements = GetIppEntitlements(oauthCredentials, realm);
            if (ippEntitlements != null)
            {
                string masterAppId = IdpIppApp.MasterAppId;
                string subscriptionDbid = string.Empty;
                string subscriptionRealm = string.Empty;
                // A null entitlements reply skips this block, so the method returns NotSubscribed
                // and leaves realm and idpDbid unchanged.
                subscriptionState = MatchRealmDBidSubscription(ippEntitlements, realm, ref subscriptionDbid, ref subscriptionRealm);
                if (!string.IsNullOrEmpty(subscriptionDbid))
                {
                    idpDbid = subscriptionDbid;
                }
                // prefer our realm
                if (string.IsNullOrEmpty(realm) || (!string.IsNullOrEmpty(subscriptionRealm) && realm != subscriptionRealm))
                {
                    // Same rule as the license path: an empty caller realm or a different
                    // non-empty subscription realm is replaced by the subscription's realm.
                    realm = subscriptionRealm;
                }
            }
            Logger.WriteToLog("Determined IDP app state for user: {0}", subscriptionState.ToString(), Logger.OLBULogLevel.INFO);
            return subscriptionState;
        }

        /// <summary>
        /// Queries entitlements filtered by AppId and returns the first application's expiration
        /// date as text, or an empty string on any failure.
        /// </summary>
        public static string GetIppSubscriptionExpirationDateByAppId(OAuthCredentials oauthCredentials, string appId)
        {
            IPPPlatform.EntitlementsResponse ippResponse = null;
            string expirationDate = string.Empty;
            Logger.WriteToLog("GetIppEntitlement for AppId: {0}", appId, Logger.OLBULogLevel.INFO);
            string entitlementsApi = OAuthSettings.Settings.IPP_APPCENTER + kAPIToCheckEntitlementWithOAuth;
            // Without an appId the request is unfiltered, and the first application listed is the
            // one whose date is returned.
            if (!string.IsNullOrEmpty(appId))
            {
                entitlementsApi += string.Format("?AppId={0}", appId); 
            }
            try
            {
                string entitlementsResponseXml = IPPUtils.SendGetRequestandGetResponse(oauthCredentials, new Dictionary<string, string>(), entitlementsApi);
                ippResponse = XmlUtils.GetXmlDeserializedObject<IPPPlatform.EntitlementsResponse>(entitlementsResponseXml);
                // If the reply could not be parsed or lists no applications, this indexing throws,
                // the catch logs it, and the empty string is returned.
                IPPPlatform.Application ippApp = ippResponse.Applications[0];
                expirationDate = ippResponse.Applications[0].SubscriptionExpirationDate.ToString();
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("Error retrieving entitlement by AppId response", ex);
            }
            return expirationDate;
        }

        /// <summary>
        /// Returns the parsed entitlement list for the signed-in user, filtered by realm when one
        /// is given, or null when the request or parsing fails.
        /// </summary>
        public static IPPPlatform.EntitlementsResponse GetIppEntitlements(OAuthCredentials oauthCredentials, string realm)
        {
            IPPPlatform.EntitlementsResponse ippResponse = null;
            Logger.WriteToLog("GetIppEntitlements for realm: {0}", realm, Logger.OLBULogLevel.INFO);
            string entitlementsApi = OAuthSettings.Settings.IPP_APPCENTER + kAPIToCheckEntitlementWithOAuth;
            // Without a realm the request asks for all of the user's entitlements, which
            // RetrieveIdpDbid relies on when looking for an application with no realm.
            if (!string.IsNullOrEmpty(realm))
            {
                entitlementsApi += string.Format("?realmId={0}", realm);
            }
            try
            {
                string entitlementsResponseXml = IPPUtils.SendGetRequestandGetResponse(oauthCredentials, new Dictionary<string, string>(), entitlementsApi);
                // A failed request gives an empty string here, which the parser turns into null
                // after logging, so callers only need to check for null.
                ippResponse = XmlUtils.GetXmlDeserializedObject<IPPPlatform.EntitlementsResponse>(entitlementsResponseXml);
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("Error retrieving entitlement response", ex);
            }
            // Every caller in this file checks for null before reading Applications.
            return ippResponse;
        }
    }

    public class XmlUtils
    {
        // For method error logging
        public static _T GetXmlDeserializedObject<_T>(string xmlString)
        {
            // Parses XML into the requested type and returns default(_T), which is null for
            // reference types, whenever parsing fails, logging both the error and the raw text.
            _T xmlDeserializedObject = default(_T);

            Logger.WriteToLog("Deserializing xml for type: {0}", typeof(_T).ToString(), Logger.OLBULogLevel.INFO);
            try
            {
                // A null xmlString makes the StringReader throw, which is caught below like any
                // parse error.
                TextReader tr = new StringReader(xmlString);
                XmlSerializer serializer = new XmlSerializer(typeof(_T));
                XmlReaderSettings readerSettings = new XmlReaderSettings();
                // Documents containing a DTD are rejected and no external resources are resolved,
                // so a DOCTYPE in a reply makes parsing fail and default(_T) is returned.
                readerSettings.DtdProcessing = DtdProcessing.Prohibit;
                readerSettings.XmlResolver = null;
                using (XmlReader reader = XmlReader.Create(tr, readerSettings))
                {
                    xmlDeserializedObject = (_T)serializer.Deserialize(reader);
                }
            }
            catch (Exception ex)
            {
                // The whole input is logged on failure, so a reply body that could not be parsed
                // is visible in the log.
                Logger.WriteToLog("Parse xml failed for type: {0}", typeof(_T).ToString(), ex);
                Logger.WriteToLog("xml: {0}", xmlString, Logger.OLBULogLevel.ERROR);
            }

            return xmlDeserializedObject;
        }
    }
}
