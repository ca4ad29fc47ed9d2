/*
 * Hosts the embedded browser that drives sign-in and two token exchanges, and swaps it for a
 * progress text block and bar while work runs. Navigating events feed DetermineAppNavigationState
 * and a small state machine held in m_idpAppNavState. That finds the database id, saves it and
 * calls GetIPPRequestTokenAndRedirect, which sends the browser to the auto-grant URL.
 * LoadCompleted events then read a verifier out of the returned page body, finish the IPP
 * connection, request the solution token and navigate again. On that second response they finish
 * solution authentication and close the Authorizing and Hydrating activities. Each remote call
 * runs on a background delegate bounded by timeoutInterval, and a timeout becomes a server-error
 * dialog in the two event wrappers.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;
using System.Windows.Navigation;
using System.Runtime.InteropServices;
using OnlineBackup;
using OnlineBackup.QB_Comm;
using Utilities = OnlineBackup.Utilities;

namespace olbu.WizardControls
{
    public partial class SignInPage : UserControl
    {
        /// <summary>
        /// Milliseconds each background token or authorization call is given before a
        /// TimeoutException is thrown. The constructor can replace the default 20000 with the
        /// RequestTimeoutDuration debug property.
        /// </summary>
        private int timeoutInterval = 20000;
        /// <summary>
        /// Delegate signatures used to hand work to Dispatcher.Invoke. The last two match
        /// DependencyObject.SetValue, so they can be bound straight to a control's SetValue.
        /// </summary>
        private delegate void UpdateinnerHTMLTextDelegate(string mytext);
        private delegate void UpdateTextBlockTextDelegate(DependencyProperty dp, object value);
        private delegate void UpdateProgressBarDelegate(DependencyProperty dp, object value);

        /// <summary>
        /// Title, short text and detail shown by showServerErrorAlert in the modal alert dialog.
        /// </summary>
        public const string alertTitle = "Server Error";
        public const string alertShortDesc = "We’ll be right back…";
        public const string alertDetail = "NorvaTo is temporarily unavailable. Please wait a few minutes and try again.";

        // This tool tracks the navigation within IDP to determine when IDP has successfully 
        // navigated inside the IPP application.  We only need search for regex in the DBID 
        // after IDP is known to work in the new application.
        private const string kDBUrlSnippet = "/db/";
        private const string kAppUrlSnippet = "/app/";
        /// <summary>
        /// Number of characters a database id must have. In the olbu.html case exactly this many
        /// characters are cut after "/db/". In the "/db/" and "/app/" cases the whole rest of the
        /// path must be this long.
        /// </summary>
        private const int kDBIDLength = 9;
        /// <summary>
        /// Anchored at both ends, so the whole candidate id must be ASCII letters and digits; one
        /// slash or dash makes it fail.
        /// </summary>
        private const string kAlphaNumericRegEx = "^[a-zA-Z0-9]+$";
        /// <summary>
        /// Numbered from Logon = 1 upward, so IDPMasterApp = 2, WorkplaceMain = 3,
        /// IDPAppInstance_db = 4, IDPAppInstance_app = 5 and IDPOlbuHtml = 6.
        /// WebBrowser_NavigatingProxy relies on this order, because a normal step is a move to the
        /// next number.
        /// </summary>
        private enum AppNavigationState { Unknown = -1, Logon = 1, IDPMasterApp, WorkplaceMain, IDPAppInstance_db, IDPAppInstance_app, IDPOlbuHtml };
        /// <summary>
        /// Last accepted step of the sign-in workflow. It persists across navigations and is reset
        /// to Unknown when an out-of-order step is seen.
        /// </summary>
        private AppNavigationState m_idpAppNavState = AppNavigationState.Unknown;

        /// <summary>
        /// Wires the page into the backup manager and activity control. The static instance always
        /// points at the most recently constructed page.
        /// </summary>
        public SignInPage()
        {
            InitializeComponent();

            // Stored in a static slot on OnlineBackupManager, so server refresh progress it
            // reports is routed to this page's progress bar and text.
            OnlineBackupManager.updateserverrefreshprogressdelegate = new updateserverrefreshprogress(UpdateServerRefreshProgress);

            // Falls back to the current 20000 ms when the debug property is not set.
            timeoutInterval = OLBUDebugProperties.GetOLBUDebugPropertyInt("RequestTimeoutDuration", timeoutInterval);

            instance = this;
            // Subscribes to activity notifications so an Authorizing timeout can bring the browser
            // back. Unloaded removes the handler again.
            OnlineBackup.ActivityControl.Instance.InformAll += OnActivityControlInform;
            this.Unloaded += new RoutedEventHandler(SignInPage_Unloaded);
        }

        private void SignInPage_Unloaded(object sender, RoutedEventArgs e)
        {
            OnlineBackup.ActivityControl.Instance.InformAll -= OnActivityControlInform;
        }

        /// <summary>
        /// Set by the constructor and read through GetInstance. It is never cleared here, so it
        /// keeps the last page created.
        /// </summary>
        private static SignInPage instance;

        public static SignInPage GetInstance()
        {
            return (SignInPage.instance);
        }

        /// <summary>
        /// Resolves the landing page for the current user access point and shows it in the browser,
        /// not the progress text.
        /// </summary>
        public void SetLoginUrlToDefault()
        {
            string loginUrl = QBAccessPoints.GetLandingPageURLForAccessPoint(
                QBAccessPoints.UserAccessPoint);
            Logger.WriteToLog("Opening Landing Page using AccessPoint for {0}, URL: {1}",
                QBAccessPoints.UserAccessPoint.ToString(),
                loginUrl, Logger.OLBULogLevel.TRACE);
            SetLoginUrl(loginUrl, SignInPage.Showing.WebPage);
        }

        /// <summary>
        /// Chooses what the page displays first and then navigates. The Showing value only changes
        /// visibility; it does not decide whether navigation happens.
        /// </summary>
        public void SetLoginUrl(string loginUrl, Showing showing)
        {
            try
            {
                Logger.WriteToLog("Setting login url: {0}", loginUrl, Logger.OLBULogLevel.INFO);

                // ProgressUpdate hides the browser behind a fixed waiting message, and any other
                // value shows the browser.
                if (showing == Showing.ProgressUpdate)
                    UpdateProgressMsg("Please wait while we are loading your application...");
                else
                    ShowSignInBrowser();

                // A null or empty URL only switches the visible control and leaves the current
                // page loaded.
                if (!string.IsNullOrEmpty(loginUrl))
                {
                    // A malformed URL throws here. The catch below logs it and swallows it, so
                    // callers get no error.
                    Uri myuri = new Uri(loginUrl);
                    SignInBrowser.Navigate(myuri);
                }
            }
            catch (Exception e)
            {
                Logger.WriteToLog("Error setting login url: {0}", loginUrl, e);
            }
        }

        /// <summary>
        /// Replaces the whole body of the loaded document through late-bound access to its DOM. It
        /// must run on the UI thread, which UpdateHTMLMsg ensures by going through the Dispatcher.
        /// </summary>
        void setInnerHtmlBodyText(string mytext)
        {
            ((dynamic)SignInBrowser.Document).body.innerHTML = mytext;
        }

        /// <summary>
        /// Can be called from any thread. Off the UI thread it queues itself at Background priority
        /// and returns at once, so the switch happens later.
        /// </summary>
        public void ShowSignInBrowser()
        {
            if (Dispatcher.Thread != System.Threading.Thread.CurrentThread)
            {
                Dispatcher.BeginInvoke(new System.Windows.Forms.MethodInvoker(ShowSignInBrowser), System.Windows.Threading.DispatcherPriority.Background);
                return;
            }

            // Showing the browser always hides the progress text. The two are used as alternatives
            // in the same space.
            if (SignInBrowser.Visibility != System.Windows.Visibility.Visible)
            {
                BackupProgressTextBlock.Visibility = Visibility.Collapsed;
                SignInBrowser.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Shows the browser and writes a message into its page body. Dispatcher.Invoke blocks
        /// until the UI thread has run the update, then the caller pauses a further 10 ms.
        /// </summary>
        public void UpdateHTMLMsg(String msgstring)
        {
            ShowSignInBrowser();

            UpdateinnerHTMLTextDelegate TextBlockDelegate = setInnerHtmlBodyText;
            Dispatcher.Invoke(TextBlockDelegate,
                  System.Windows.Threading.DispatcherPriority.Background,
                  new object[] { msgstring });
            System.Threading.Thread.Sleep(10);
        }

        /// <summary>
        /// Shows the progress text block in place of the browser and sets its text. The visibility
        /// check touches the controls directly, so callers must already be on the UI thread.
        /// UpdateServerRefreshProgress marshals before calling it.
        /// </summary>
        private void UpdateProgressMsg(String msgstring)
        {
            if (BackupProgressTextBlock.Visibility != System.Windows.Visibility.Visible)
            {
                SignInBrowser.Visibility = Visibility.Collapsed;
                BackupProgressTextBlock.Visibility = Visibility.Visible;
            }

            // SetValue on the text block matches the delegate's (DependencyProperty, object)
            // signature, so the text is set by passing TextProperty and the message.
            UpdateTextBlockTextDelegate TextBlockDelegate = BackupProgressTextBlock.SetValue;
            Dispatcher.Invoke(TextBlockDelegate,
                  System.Windows.Threading.DispatcherPriority.Background,
                  new object[] { TextBlock.TextProperty, msgstring });
            System.Threading.Thread.Sleep(10);
        }

        /// <summary>
        /// Target of the manager's progress delegate and the safe entry point from worker threads.
        /// Off the UI thread it re-posts itself with the same arguments and returns.
        /// </summary>
        public void UpdateServerRefreshProgress(String progresslabel, double progressVal)
        {
            if (Dispatcher.Thread != System.Threading.Thread.CurrentThread)
            {
                updateserverrefreshprogress updateprogressdelegate = new updateserverrefreshprogress(UpdateServerRefreshProgress);
                Dispatcher.BeginInvoke(updateprogressdelegate,
                                       new object[] { progresslabel, progressVal });
                return;
            }

            // A positive value shows and fills the bar, while zero or a negative value hides it.
            // In both cases the label is shown as progress text.
            if (progressVal > 0)
            {
                UpdateProgressBar(progressVal);
            }
            else
            {
                ProgressUpdate.Visibility = Visibility.Collapsed;
            }
            UpdateProgressMsg(progresslabel);
        }

        /// <summary>
        /// Makes the bar visible and sets its RangeBase.Value to the given number unchanged, so the
        /// number must already fit the bar's range.
        /// </summary>
        private void UpdateProgressBar(double percentProgress)
        {
            if (ProgressUpdate.Visibility != System.Windows.Visibility.Visible)
            {
                ProgressUpdate.Visibility = Visibility.Visible;
            }

            UpdateProgressBarDelegate TextBlockDelegate = ProgressUpdate.SetValue;
            Dispatcher.Invoke(TextBlockDelegate,
                    System.Windows.Threading.DispatcherPriority.Background,
                    new object[] { System.Windows.Controls.Primitives.RangeBase.ValueProperty, percentProgress });
        }

        /// <summary>
        /// Entry point for browser navigation. It logs only the URL path, without the query, and
        /// turns a TimeoutException from the workflow into the server-error alert.
        /// </summary>
        private void WebBrowser_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            Logger.WriteToLog("In WebBrowser_Navigating: {0}", e.Uri.GetLeftPart(UriPartial.Path), Logger.OLBULogLevel.INFO);
            try
            {
                WebBrowser_NavigatingProxy(sender, e);
            }
            catch (TimeoutException)
            {
                showServerErrorAlert();
            }
        }

        /// <summary>
        /// Starts the Authorizing activity, fetches an IPP request token on a background delegate
        /// within timeoutInterval, and sends the browser to the auto-grant URL with that token.
        /// Timeouts and other unexpected errors are tracked, logged and rethrown to the event
        /// wrapper.
        /// </summary>
        private void GetIPPRequestTokenAndRedirect()
        {
            // We need to block signin on IPP to prevent the user from editing the properties
            // dialog. This was blocking us from signing up on IPP.
            bool activityBegan = false;
            try
            {
                // setting activity try to 60 secs.. Authorizing and Hydrating together will take 
                // 40 (approx) secs in worst case.
                OnlineBackup.ActivityControl.Instance.BeginTimedActivity(
                    "Authorizing", OnlineBackup.ActivityType.Authorizing, false, new TimeSpan(0, 0, 60));
                // Only set once BeginTimedActivity returned. The OnlineBackupException handler
                // uses it to skip the alert when starting the activity itself failed.
                activityBegan = true;

                string ippRequestToken = null;
                Exception actionException = null;

                // The lambda catches its own errors into actionException, so EndInvoke never
                // rethrows. The error is raised later only if no token came back.
                Action acttorequesttoken = () =>
                {
                    try
                    {
                        DateTime begin = DateTime.Now;
                        ippRequestToken = OnlineBackupManager.GetInstance().GetIPPRequestToken();
                        DateTime end = DateTime.Now;
                        TimeSpan elapses = end.Subtract(begin);
                        double TotalMilli = elapses.TotalMilliseconds;
                        Logger.WriteToLog("Time taken to get IPP Request Token in Millisecs: " + TotalMilli);
                    }
                    catch (Exception e)
                    {
                        Logger.WriteToLog("Unable to get IPP request token", e);
                        actionException = e;
                    }
                };

                // Runs the lambda on a pool thread while this thread waits. On timeout the
                // background call is not cancelled and may still complete after the
                // TimeoutException is thrown.
                var result1 = acttorequesttoken.BeginInvoke(null, null);
                if (result1.AsyncWaitHandle.WaitOne(timeoutInterval))
                {
                    acttorequesttoken.EndInvoke(result1);
                }
                else
                {
                    throw new TimeoutException();
                }

                // The token is appended to the auto-grant URL with tokenType=IPPRequestToken.
                // SignInBrowser_LoadCompletedProxy keys on that marker when the response page
                // loads.
                if (ippRequestToken != null)
                {
                    Utilities.OmnitureTracking.trackEvent(Utilities.OmnitureTracking.EventToTrack.OAuthClient,
                                                          Utilities.OmnitureTracking.EventToTrackOperation.First,
                                                          Utilities.OmnitureTracking.EventToTrackResult.Success);
                    // The OAuth environment is set from debug properties before Settings is read,
                    // so URL_AUTOGRANT comes from the chosen environment.
                    OAuthHelper.OAuthSettings.Environment = OLBUDebugProperties.OAuthEnvironment;
                    Uri myuri = new Uri(OAuthHelper.OAuthSettings.Settings.URL_AUTOGRANT +
                        ippRequestToken + "&tokenType=IPPRequestToken");
                    SignInBrowser.Navigate(myuri);
                }
                else
                {
                    // A captured exception is rethrown as is. A null token with no error becomes
                    // an OnlineBackupException, which the handler below turns into the alert.
                    if (actionException != null)
                        throw actionException;

                    throw new OnlineBackup.OnlineBackupException("Error getting IPP request token");
                }
            }
            catch (OnlineBackupException)
            {
                // Expected service failures are tracked and shown to the user here instead of
                // propagating.
                Utilities.OmnitureTracking.trackEvent(Utilities.OmnitureTracking.EventToTrack.OAuthClient,
                                                      Utilities.OmnitureTracking.EventToTrackOperation.First,
                                                      Utilities.OmnitureTracking.EventToTrackResult.Exception);
                if (activityBegan)
                {
                    showServerErrorAlert();
                }
            }
            catch (TimeoutException te)
            {
                // Rethrown so WebBrowser_Navigating or SignInBrowser_LoadCompleted can show the
                // server-error alert.
                Utilities.OmnitureTracking.trackEvent(Utilities.OmnitureTracking.EventToTrack.OAuthClient,
                                                      Utilities.OmnitureTracking.EventToTrackOperation.First,
                                                      Utilities.OmnitureTracking.EventToTrackResult.Timeout);
                Logger.WriteToLog("Timed out trying to get to IPP Request Token", te);
                throw;
            }
            catch (Exception e)
            {
                // Any other exception is tracked and logged here, then propagates out of the event
                // handler.
                Utilities.OmnitureTracking.trackEvent(Utilities.OmnitureTracking.EventToTrack.OAuthClient,
                                                      Utilities.OmnitureTracking.EventToTrackOperation.First,
                                                      Utilities.OmnitureTracking.EventToTrackResult.Exception);
                Logger.WriteToLog("Unable to get IPP request token", e);
                throw;
            }
        }

        // Determine what we are waiting on next in the IDP IPP workflow when we are given the uri
        // of current branded IDP IPP site page.
        private AppNavigationState DetermineAppNavigationState(Uri uri, ref string dbid)
        {
            // Classifies the URL path, with the query removed, into a workflow step. The tests run
            // in a fixed order and the first match wins. dbid is written only by the olbu.html,
            // "/db/" and "/app/" branches.
            AppNavigationState retState = AppNavigationState.Unknown;
            string uriPath = uri.GetLeftPart(UriPartial.Path);

            // Checked first, so an olbu.html page is classified by that name even when its path
            // also contains "/db/".
            if (uriPath.EndsWith("olbu.html"))
            {
                retState = AppNavigationState.IDPOlbuHtml;
                // IndexOf gives -1 when "/db/" is absent, so idBegin is 3 and fails the test
                // below. When the snippet is present, idBegin is at least 4.
                int idBegin = uriPath.IndexOf(kDBUrlSnippet) + kDBUrlSnippet.Length;
                // Throws if fewer than 9 characters follow "/db/". A path without "/db/" leaves
                // dbid empty.
                if (idBegin >= kDBUrlSnippet.Length)
                    dbid = uriPath.Substring(idBegin, kDBIDLength);
            }
            else
            {
                if (uriPath.EndsWith(Utilities.IdpIppApp.MasterAppId))
                {
                    retState = AppNavigationState.IDPMasterApp;
                }
                else
                {
                    if (uriPath.EndsWith("/Account/Logon"))
                    {
                        retState = AppNavigationState.Logon;
                    }
                    else
                    {
                        // Tested before the general "/db/" case so the main workplace page is its
                        // own step.
                        if (uriPath.EndsWith("/db/main"))
                        {
                            retState = AppNavigationState.WorkplaceMain;
                        }
                        else
                        {
                            // The rest of the path after the first "/db/" becomes the candidate
                            // id. It is stored in dbid even when it fails the checks and the state
                            // stays Unknown.
                            if (uriPath.Contains(kDBUrlSnippet))
                            {
                                int idBegin = uriPath.IndexOf(kDBUrlSnippet) + kDBUrlSnippet.Length;
                                dbid = uriPath.Substring(idBegin);
                                // For example ".../db/bqx7k2mza" gives "bqx7k2mza": 9 letters and
                                // digits, so the state is IDPAppInstance_db. ".../db/bqx7k2mza/x"
                                // gives 11 characters and stays Unknown.
                                if ((dbid.Length == kDBIDLength) &&
                                    System.Text.RegularExpressions.Regex.IsMatch(dbid, kAlphaNumericRegEx))
                                {
                                    retState = AppNavigationState.IDPAppInstance_db;
                                }
                            }
                            else
                            {
                                if (uriPath.Contains(kAppUrlSnippet))
                                {
                                    // Same rule as the "/db/" branch, applied to the text after
                                    // "/app/". It is only reached when the path has no "/db/".
                                    int idBegin = uriPath.IndexOf(kAppUrlSnippet) + kAppUrlSnippet.Length;
                                    dbid = uriPath.Substring(idBegin);
                                    if ((dbid.Length == kDBIDLength) &&
                                        System.Text.RegularExpressions.Regex.IsMatch(dbid, kAlphaNumericRegEx))
                                    {
                                        retState = AppNavigationState.IDPAppInstance_app;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Every classification is logged, including Unknown, together with whatever dbid holds
            // at this point.
            Logger.WriteToLog("Found IDP IPP application state: {0}, dbid='{1}'",
                                retState.ToString(), dbid, Logger.OLBULogLevel.INFO);

            return retState;
        }

        /// <summary>
        /// Runs the step tracking only while no database id is stored or authentication is
        /// incomplete. If the step or an olbu.html URL says the app has been reached, it cancels
        /// the navigation, saves the id and starts the token request.
        /// </summary>
        private void WebBrowser_NavigatingProxy(object sender, NavigatingCancelEventArgs e)
        {
            // Set only by an accepted move into one of the three app steps with a non-empty id.
            bool createCompanyNav = false;
            string dbid = string.Empty;
            string uriString = e.Uri.ToString();

            // We don't have authentication yet and we are inside the IPP application then
            // look in uri for signs that we are on that portion of the IDP IPP process.
            // If we are able to find the new dbid then get the persisted settings instance and set the dbid.
            if (string.IsNullOrEmpty(OLBUPersistedSettings.GetInstance().DBid)
                    || !(OnlineBackup.OnlineBackupManager.GetInstance().IsAuthenticationComplete()))
            {
                // dbid may be filled here even when the step is not accepted, and that value is
                // later saved if navigation is cancelled.
                AppNavigationState appState = DetermineAppNavigationState(e.Uri, ref dbid);
                // A repeat of the current step changes nothing, so reloads of the same page are
                // ignored.
                if (appState != m_idpAppNavState)
                {
                    // Entry rule: from Unknown or WorkplaceMain, landing on Logon or IDPMasterApp
                    // starts a new run of the workflow.
                    if ( // Figure out if we have just stepped into the IPP session
                         ((m_idpAppNavState == AppNavigationState.Unknown) || 
                             (m_idpAppNavState == AppNavigationState.WorkplaceMain)) && 
                         ((appState == AppNavigationState.Logon) || 
                             (appState == AppNavigationState.IDPMasterApp)))
                    {
                        m_idpAppNavState = appState;
                    }
                    else
                    {
                        // Accepted moves are one step forward, such as Logon(1) to IDPMasterApp(2)
                        // or IDPAppInstance_db(4) to IDPAppInstance_app(5). The one exception is a
                        // jump from IDPMasterApp(2) straight to step 4 or 5.
                        if (((int)appState == ((int)m_idpAppNavState + 1)) || 
                            ((m_idpAppNavState == AppNavigationState.IDPMasterApp) && ((appState == AppNavigationState.IDPAppInstance_db) || (appState == AppNavigationState.IDPAppInstance_app))))
                        {
                            m_idpAppNavState = appState;

                            // If appState == IDPAppInstance_db and dbid is valid then flip into App
                            if ((appState == AppNavigationState.IDPAppInstance_db) ||
                                (appState == AppNavigationState.IDPAppInstance_app) ||
                                (appState == AppNavigationState.IDPOlbuHtml))
                            {
                                // Reaching any of the last three steps only triggers the app
                                // hand-off when a database id was found.
                                createCompanyNav = !string.IsNullOrEmpty(dbid);
                            }
                        }
                        else
                        {
                            Logger.WriteToLog(
                                "Invalid IDP IPP application state change, " +
                                "old state: {0}, new state: {1}",
                                m_idpAppNavState.ToString(),
                                appState.ToString(),
                                Logger.OLBULogLevel.WARNING);
                            // Any other move, including a move back to Unknown, logs a warning and
                            // resets the tracker. Only Logon or IDPMasterApp can start it again.
                            m_idpAppNavState = AppNavigationState.Unknown;
                        }
                    }
                }
            }
            
            // Any URL containing olbu.html is intercepted even when the step tracking is skipped
            // or did not accept the step.
            if (createCompanyNav || uriString.Contains("olbu.html"))
            {
                // The browser stays where it is. GetIPPRequestTokenAndRedirect below starts the
                // next navigation itself.
                e.Cancel = true; // Don't allow the browser to navigate

                UpdateProgressMsg("Please wait while we are loading your application...");

                // Extract the DBID from the URL
                if (string.IsNullOrEmpty(dbid) && uriString.Contains(kDBUrlSnippet))
                {
                    int idStart = uriString.IndexOf(kDBUrlSnippet) + 4;
                    string temp = uriString.Substring(idStart);
                    int idEnd = temp.IndexOf(@"/");
                    dbid = temp.Substring(0, idEnd);
                }

                // The settings are written to disk each time this path runs, with or without a new
                // id.
                OLBUPersistedSettings settings = OLBUPersistedSettings.GetInstance();
                // The id is saved before the token exchange, so it is kept even if the exchange
                // fails. A URL without an id keeps the stored one.
                if (!string.IsNullOrEmpty(dbid))
                    settings.DBid = dbid;
                settings.WriteDataToDiskAsync();
                Logger.WriteToLog("DBID: {0}", dbid, Logger.OLBULogLevel.INFO);

                // A TimeoutException from here reaches WebBrowser_Navigating, which shows the
                // server-error alert.
                GetIPPRequestTokenAndRedirect();
            }
        }

        /// <summary>
        /// Blocks on a modal dialog, then restarts sign-in by loading the direct-to-IPP-login
        /// landing page.
        /// </summary>
        private void showServerErrorAlert()
        {
            IDPAlert serverErrorDialog = new IDPAlert(
                                                        alertTitle,
                                                        alertShortDesc, 
                                                        alertDetail
                                                     );
            serverErrorDialog.ShowDialog();
            string loginUrl = QBAccessPoints.GetLandingPageURLForAccessPoint(
                QBAccessPoints.AccessPoint.DirectToIPPLogin);
            Uri myuri = new Uri(loginUrl);
            SignInBrowser.Navigate(myuri);
        }

        /// <summary>
        /// Entry point for finished page loads. Like WebBrowser_Navigating, it turns a
        /// TimeoutException from the workflow into the server-error alert and lets other exceptions
        /// through.
        /// </summary>
        private void SignInBrowser_LoadCompleted(object sender, NavigationEventArgs e)
        {
            Logger.WriteToLog("In SignInBrowser_LoadCompleted: {0}", e.Uri.GetLeftPart(UriPartial.Path), Logger.OLBULogLevel.INFO);
            try
            {
                SignInBrowser_LoadCompletedProxy(sender, e);
            }
            catch (TimeoutException)
            {
                showServerErrorAlert();
            }
        }

        /// <summary>
        /// Reads the loaded page's HTML and acts on whichever case applies. An iframe to olbu.html
        /// restarts the hand-off. Auto-grant responses are recognised by their tokenType marker. A
        /// workplace sign-in page is trimmed for display.
        /// </summary>
        private void SignInBrowser_LoadCompletedProxy(object sender, NavigationEventArgs e)
        {
            if (SignInBrowser.Document != null)
            {
                // Late-bound read of the document body. The later checks search this raw HTML text
                // for markers.
                string body = ((dynamic)SignInBrowser.Document).body.innerHTML;
                int idx = body.IndexOf("iframe src=\"", StringComparison.OrdinalIgnoreCase);
                // 12 is the length of 'iframe src="', so the cut starts at the first character of
                // the frame's URL and ends at the next double quote.
                if (idx > 0)
                {
                    // Look for javascript directed navigation in body
                    string url = body.Substring(idx + 12);
                    int end = url.IndexOf("\"");
                    if (end > 0)
                    {
                        // Keeps only the URL inside the src attribute quotes.
                        url = url.Substring(0, end);
                        if (url.Contains("olbu.html"))
                        {
                            UpdateProgressMsg("Please wait while we are loading your application...");
                            Logger.WriteToLog("Found IDP IPP page: {0}",
                                              url,
                                              Logger.OLBULogLevel.TRACE);
                            // If we are using IDP for sign up and are navigated to the OLBU_app
                            // after sign in then we don't have the DBID and need to resolve it
                            // relative to the IPP host
                            if (string.IsNullOrEmpty(OLBUPersistedSettings.GetInstance().DBid))
                            {
                                // Without a stored id, the frame URL is opened as a page so
                                // WebBrowser_NavigatingProxy can take the id from it. A relative
                                // path such as "/db/x/olbu.html" is first made absolute with
                                // IPP_HOST.
                                if (url[0] == '/')
                                {
                                    url = OAuthHelper.OAuthSettings.Settings.IPP_HOST + url;
                                    Logger.WriteToLog("Resetting relative url for IDP IPP page: {0}",
                                              url,
                                              Logger.OLBULogLevel.TRACE);
                                }
                                SignInBrowser.Navigate(new Uri(url));
                                return;
                            }
                            // WebBrowser_NavigatingProxy() will kick in on the IDP page in the updated 
                            // branded workplace and navigate to the page that hosts our
                            // shim script and kick off our authentication sequence again.
                            GetIPPRequestTokenAndRedirect();
                            // With an id already stored, the token request starts directly without
                            // another page load.
                            return;
                        }
                    }
                }

                // Response to the first auto-grant request: the page body carries a JSON result
                // and, on success, a verifier to exchange for the IPP connection.
                if (e.Uri.Query.Contains("tokenType=IPPRequestToken"))
                {
                    bool authComplete = false;

                    OnlineBackupManager mgr = OnlineBackupManager.GetInstance();

                    // Both markers must appear. Otherwise the status becomes
                    // IPPAuthenticationNeeded and no exchange is attempted.
                    if (body.Contains("\"result\":\"ok\"") && body.Contains("\"verifier\":"))
                    {
                        try
                        {
                            // 12 skips '"verifier":' (11 characters) and the opening quote. For
                            // '"verifier":"k9Q"' the cut gives 'k9Q"…' and the text up to the next
                            // quote is "k9Q".
                            int index = body.IndexOf("\"verifier\":") + 12;
                            string ss = body.Substring(index);
                            int length = ss.IndexOf("\"");
                            string IppOauthVerfier = ss.Substring(0, length);

                            Exception actionException = null;

                            // Runs the connection setup under the same pattern as the token
                            // request. Errors are captured into actionException rather than thrown
                            // from EndInvoke.
                            Action actToSignin = () =>
                            {
                                try
                                {
                                    DateTime begin = DateTime.Now;
                                    mgr.SetupIPPConnection(IppOauthVerfier);
                                    DateTime end = DateTime.Now;
                                    TimeSpan elapses = end.Subtract(begin);
                                    double TotalMilli = elapses.TotalMilliseconds;
                                    Logger.WriteToLog("Time taken to get IPP Authorization in Millisecs: " + TotalMilli);
                                }
                                catch (Exception ex)
                                {
                                    Logger.WriteToLog("Unable to get IPP access token", ex);
                                    actionException = ex;
                                }
                            };

                            var result1 = actToSignin.BeginInvoke(null, null);

                            // A timeout is thrown to the TimeoutException handler below and
                            // rethrown to SignInBrowser_LoadCompleted.
                            if (result1.AsyncWaitHandle.WaitOne(timeoutInterval))
                            {
                                actToSignin.EndInvoke(result1);
                            }
                            else
                            {
                                throw new TimeoutException();
                            }

                            // Success is judged by the manager's state after the call, not by the
                            // call returning. A captured error only matters when that state is not
                            // set.
                            if (mgr.IsIPPAuthenticationSetup())
                            {
                                authComplete = true;
    
                                Utilities.OmnitureTracking.trackEvent(Utilities.OmnitureTracking.EventToTrack.OAuthClient,
                                                                      Utilities.OmnitureTracking.EventToTrackOperation.Second,
                                                                      Utilities.OmnitureTracking.EventToTrackResult.Success);
                                // store the flag in the file
                                OLBUStatus.GetInstance().SetStatus(new OLBUStatusValue(OLBUStatusCode.IPPAuthenticationComplete, string.Empty));
                            }
                            else
                            {
                                // A failed setup with no exception only records a Fail tracking
                                // event and leaves authComplete false.
                                if (actionException != null)
                                {
                                    // Have an exception here!
                                    throw actionException;
                                }

                                Utilities.OmnitureTracking.trackEvent(Utilities.OmnitureTracking.EventToTrack.OAuthClient,
                                                                      Utilities.OmnitureTracking.EventToTrackOperation.Second,
                                                                      Utilities.OmnitureTracking.EventToTrackResult.Fail);
                            }
                        }
                        catch (OnlineBackupException ex)
                        {
                            // An OnlineBackupException during the exchange shows the server-error
                            // alert and processing continues with authComplete still false.
                            Utilities.OmnitureTracking.trackEvent(Utilities.OmnitureTracking.EventToTrack.OAuthClient,
                                                                  Utilities.OmnitureTracking.EventToTrackOperation.Second,
                                                                  Utilities.OmnitureTracking.EventToTrackResult.Exception);
                            Logger.WriteToLog("Unable to get IPP access token - OAuth servers must be down", ex);
                            showServerErrorAlert();
                        }
                        catch (TimeoutException te)
                        {
                            Utilities.OmnitureTracking.trackEvent(Utilities.OmnitureTracking.EventToTrack.OAuthClient,
                                                                  Utilities.OmnitureTracking.EventToTrackOperation.Second,
                                                                  Utilities.OmnitureTracking.EventToTrackResult.Timeout);
                            Logger.WriteToLog("Request timed during IPP Authorization", te);
                            // Rethrown so the event wrapper shows the alert. The solution token
                            // step below is then skipped.
                            throw;
                        }
                        catch (Exception ex)
                        {
                            Utilities.OmnitureTracking.trackEvent(Utilities.OmnitureTracking.EventToTrack.OAuthClient,
                                                                  Utilities.OmnitureTracking.EventToTrackOperation.Second,
                                                                  Utilities.OmnitureTracking.EventToTrackResult.Exception);
                            Logger.WriteToLog("Unable to authenticate IPP", ex);
                            throw;
                        }
                    }
                    else
                    {
                        OLBUStatus.GetInstance().SetStatus(new OLBUStatusValue(OLBUStatusCode.IPPAuthenticationNeeded, string.Empty));
                        Logger.WriteToLog("IPP Authentication failed to acquire IPPOAuthVerifer from AutoGrant - Body:" + body);
                    }

                    // The solution token is requested only after the IPP step succeeded, and only
                    // when the bypass debug property is false. In every other case control falls
                    // to the sign-up completion check.
                    if (authComplete && !OLBUDebugProperties.GetOLBUDebugPropertyBool("BypassSymantec", false))
                    {
                        try
                        {
                            string symantecRequestToken = null;
                            Exception actionException = null;

                            // Same background-and-wait pattern, this time for the solution request
                            // token.
                            Action actToRequestToken = () =>
                            {
                                try
                                {
                                    DateTime begin = DateTime.Now;
                                    symantecRequestToken = mgr.GetSolutionRequestToken();
                                    DateTime end = DateTime.Now;
                                    TimeSpan elapses = end.Subtract(begin);
                                    double TotalMilli = elapses.TotalMilliseconds;
                                    Logger.WriteToLog("Time taken to get Symantec Request token in Millisecs: " + TotalMilli);
                                }
                                catch (Exception ex)
                                {
                                    Logger.WriteToLog("Unable to get Symantec Request token", ex);
                                    actionException = ex;
                                }
                            };

                            var result1 = actToRequestToken.BeginInvoke(null, null);

                            if (result1.AsyncWaitHandle.WaitOne(timeoutInterval))
                            {
                                actToRequestToken.EndInvoke(result1);
                            }
                            else
                            {
                                throw new TimeoutException();
                            }

                            // On success the browser goes to the auto-grant URL tagged
                            // tokenType=SymRequestToken, and the method returns. The next load is
                            // handled by the branch further down.
                            if (!string.IsNullOrEmpty(symantecRequestToken))
                            {
                                Utilities.OmnitureTracking.trackEvent(Utilities.OmnitureTracking.EventToTrack.OAuthSymantec,
                                                                      Utilities.OmnitureTracking.EventToTrackOperation.First,
                                                                      Utilities.OmnitureTracking.EventToTrackResult.Success);
                                Uri myuri = new Uri(OAuthHelper.OAuthSettings.Settings.URL_AUTOGRANT +
                                    symantecRequestToken + "&tokenType=SymRequestToken");
                                SignInBrowser.Navigate(myuri);
                                return;
                            }
                            else
                            {
                                // A null or empty token rethrows any captured error; if there was
                                // none, it only records a Fail tracking event.
                                if (actionException != null)
                                    throw actionException;

                                Utilities.OmnitureTracking.trackEvent(Utilities.OmnitureTracking.EventToTrack.OAuthSymantec,
                                                                      Utilities.OmnitureTracking.EventToTrackOperation.First,
                                                                      Utilities.OmnitureTracking.EventToTrackResult.Fail);
                            }
                        }
                        catch (OnlineBackupException)
                        {
                            Utilities.OmnitureTracking.trackEvent(Utilities.OmnitureTracking.EventToTrack.OAuthSymantec,
                                                                  Utilities.OmnitureTracking.EventToTrackOperation.First,
                                                                  Utilities.OmnitureTracking.EventToTrackResult.Exception);
                            // Expected service failures show the alert. Other errors are tracked,
                            // logged and rethrown.
                            showServerErrorAlert();
                        }
                        catch (TimeoutException te)
                        {
                            Utilities.OmnitureTracking.trackEvent(Utilities.OmnitureTracking.EventToTrack.OAuthSymantec,
                                                                  Utilities.OmnitureTracking.EventToTrackOperation.First,
                                                                  Utilities.OmnitureTracking.EventToTrackResult.Timeout);
                            Logger.WriteToLog("Request timed getting Symantec Request Token", te);
                            throw;
                        }
                        catch (Exception ex)
                        {
                            Utilities.OmnitureTracking.trackEvent(Utilities.OmnitureTracking.EventToTrack.OAuthSymantec,
                                                                  Utilities.OmnitureTracking.EventToTrackOperation.First,
                                                                  Utilities.OmnitureTracking.EventToTrackResult.Exception);
                            Logger.WriteToLog("Unable to get solution token", ex);
                            throw;
                        }
                    }
                    else
                    {
                        // Reached when authentication did not complete or the solution step is
                        // bypassed. A true result ends handling. A false one falls through to the
                        // workplace sign-in adjustments.
                        if (OlbuMainWindow.GetInstance().VerifySignupIsCompleteAndContinue())
                            return;
                    }
                }
                else if (e.Uri.ToString().Contains("tokenType=SymRequestToken"))
                {
                    // Response to the second auto-grant request. The same body markers and the
                    // same verifier extraction are used as for the IPP response.
                    if (body.Contains("\"result\":\"ok\"") && body.Contains("\"verifier\":"))
                    {
                        // Despite its name, this is set true only on success. The finally block
                        // closes both activities with extra codes only when it is still false.
                        bool failure = false;
                        try
                        {
                            // Same 12-character offset as above: the verifier starts just after
                            // '"verifier":"' and ends at the next quote.
                            int index = body.IndexOf("\"verifier\":") + 12;
                            string ss = body.Substring(index);
                            int length = ss.IndexOf("\"");
                            string SymOauthVerfier = ss.Substring(0, length);
                            UpdateProgressMsg("Please wait while we are loading your application...");
                            
                            Exception actionException = null;

                            // Finishes solution authentication on a background delegate, with
                            // errors captured into actionException.
                            Action actverifier = () =>
                            {
                                try
                                {
                                    DateTime begin = DateTime.Now;
                                    OnlineBackupManager.GetInstance().SetupSolutionAuthentication(SymOauthVerfier);
                                    DateTime end = DateTime.Now;
                                    TimeSpan elapses = end.Subtract(begin);
                                    double TotalMilli = elapses.TotalMilliseconds;
                                    Logger.WriteToLog("Time taken to get Symantec Authorization in Millisecs: " + TotalMilli);
                                }
                                catch (Exception ex)
                                {
                                    Logger.WriteToLog("Unable to authenticate solution", ex);
                                    actionException = ex;
                                }
                            };

                            // Bounded by timeoutInterval. On timeout the finally block still runs
                            // before the exception leaves this method.
                            var result1 = actverifier.BeginInvoke(null, null);

                            if (result1.AsyncWaitHandle.WaitOne(timeoutInterval))
                            {
                                actverifier.EndInvoke(result1);
                            }
                            else
                            {
                                throw new TimeoutException();
                            }

                            // On success both activities are closed without a code and the
                            // SolutionAuthenticationComplete status is stored.
                            if (OnlineBackupManager.GetInstance().IsSolutionAuthenticationSetup())
                            {   
                                OnlineBackup.ActivityControl.Instance.DoneActivity(
                                   "Authorizing", OnlineBackup.ActivityType.Authorizing);
                                OnlineBackup.ActivityControl.Instance.DoneActivity(
                                    "Hydrating", OnlineBackup.ActivityType.Authorizing);
                                
                                failure = true; // skip the timeout handling in the finally block.
                                Utilities.OmnitureTracking.trackEvent(Utilities.OmnitureTracking.EventToTrack.OAuthSymantec,
                                                                      Utilities.OmnitureTracking.EventToTrackOperation.Second,
                                                                      Utilities.OmnitureTracking.EventToTrackResult.Success);
                                // store the flag in the file
                                OLBUStatus.GetInstance().SetStatus(
                                    new OLBUStatusValue(OLBUStatusCode.SolutionAuthenticationComplete,
                                                        string.Empty));
                            }
                            else
                            {
                                if (actionException != null)
                                {
                                    // Have an exception here!
                                    throw actionException;
                                }
                                // Not authenticated and no captured error: a Fail tracking event
                                // and the SolutionAuthenticationNeeded status are recorded.
                                Utilities.OmnitureTracking.trackEvent(Utilities.OmnitureTracking.EventToTrack.OAuthSymantec,
                                                                      Utilities.OmnitureTracking.EventToTrackOperation.Second,
                                                                      Utilities.OmnitureTracking.EventToTrackResult.Fail);
                                OLBUStatus.GetInstance().SetStatus(
                                    new OLBUStatusValue(OLBUStatusCode.SolutionAuthenticationNeeded,
                                                        string.Empty));
                            }
                        }
                        catch (OnlineBackupException ex)
                        {
                            Utilities.OmnitureTracking.trackEvent(Utilities.OmnitureTracking.EventToTrack.OAuthSymantec,
                                                                  Utilities.OmnitureTracking.EventToTrackOperation.Second,
                                                                  Utilities.OmnitureTracking.EventToTrackResult.Exception);
                            Logger.WriteToLog("Unable to solution authentication - servers must be down", ex);
                            // The alert is shown after this handler. The finally block also closes
                            // the activities with codes 1 and 11.
                            showServerErrorAlert();
                        }
                        catch (TimeoutException te)
                        {
                            Utilities.OmnitureTracking.trackEvent(Utilities.OmnitureTracking.EventToTrack.OAuthSymantec,
                                                                  Utilities.OmnitureTracking.EventToTrackOperation.Second,
                                                                  Utilities.OmnitureTracking.EventToTrackResult.Timeout);
                            Logger.WriteToLog("Request timed during Symantec Authorization", te);
                            throw;
                        }
                        catch (Exception ex)
                        {
                            Utilities.OmnitureTracking.trackEvent(Utilities.OmnitureTracking.EventToTrack.OAuthSymantec,
                                                                  Utilities.OmnitureTracking.EventToTrackOperation.Second,
                                                                  Utilities.OmnitureTracking.EventToTrackResult.Exception);
                            Logger.WriteToLog("Unable to solution authenticate", ex);
                            throw;
                        }
                        finally
                        {
                            // Runs for every path except success, including exceptions and
                            // timeouts, so both activities always end once this branch is entered.
                            if (!failure)
                            {
                                OnlineBackup.ActivityControl.Instance.DoneActivity(
                                    "Authorizing", OnlineBackup.ActivityType.Authorizing, 1);
                                OnlineBackup.ActivityControl.Instance.DoneActivity(
                                    "Hydrating", OnlineBackup.ActivityType.Authorizing, 11);
                            }
                        }
                    }
                    else
                    {
                        // A response without the result and verifier markers closes both
                        // activities with codes 2 and 12 and marks solution authentication as
                        // still needed.
                        OnlineBackup.ActivityControl.Instance.DoneActivity(
                            "Authorizing", OnlineBackup.ActivityType.Authorizing, 2);
                        OnlineBackup.ActivityControl.Instance.DoneActivity(
                            "Hydrating", OnlineBackup.ActivityType.Authorizing, 12);
                        
                        OLBUStatus.GetInstance().SetStatus(new OLBUStatusValue(OLBUStatusCode.SolutionAuthenticationNeeded));
                        Logger.WriteToLog("Failed to acquire SolutionOAuthVerifer from AutoGrant - Body:" + body);
                    }

                    // After either solution outcome the sign-up completion check runs. A true
                    // result ends handling here.
                    if (OlbuMainWindow.GetInstance().VerifySignupIsCompleteAndContinue())
                        return;
                }

                // Adapt the workplace sign-in page layout
                if (e.Uri.ToString().ToLower().Contains("workplacesignin"))
                {
                    // Case-insensitive match on the URL. It removes the element with id "header",
                    // resizes the container and deletes every h1 heading.
                    dynamic i1 = ((dynamic)SignInBrowser.Document).getElementById("header");
                    if (i1 != null)
                    {
                        i1.outerHTML = "";
                    }

                    dynamic i2 = ((dynamic)SignInBrowser.Document).getElementById("container");
                    if (i2 != null)
                    {
                        // Replaces any existing width attribute on the container with 700.
                        i2.removeAttribute("width", 0);
                        i2.setAttribute("width", "700", 0);
                    }

                    // Each h1 found is removed by clearing its outer HTML.
                    var headings = ((dynamic)SignInBrowser.Document).getElementsByTagName("h1");
                    foreach (dynamic h in headings)
                    {
                        h.outerHTML = "";
                    }
                }
            }
        }

        /// <summary>
        /// When an Authorizing activity reports a timeout, the browser is brought back in place of
        /// the progress text. Other activity types and stages are ignored.
        /// </summary>
        private void OnActivityControlInform(object sender, ActivityStatusArg args)
        {
            if (args != null && args.ActType == ActivityType.Authorizing 
                && args.ActStage == ActivityStage.ActivityTimeout)
            {
                ShowSignInBrowser();
            }
        }

        /// <summary>
        /// Passed to SetLoginUrl: WebPage shows the browser, and ProgressUpdate shows the fixed
        /// waiting message instead.
        /// </summary>
        public enum Showing {WebPage, ProgressUpdate};
    }
}
