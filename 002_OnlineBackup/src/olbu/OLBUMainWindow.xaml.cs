/*
 * Hosts the single backup wizard window. The constructor prepares the per-user folder, loads
 * authentication and entitlement, and resolves a WizardStart mode through GotoPage, which in turn
 * navigates with GoToPage to a WizardController page. Each page is a UserControl cached in
 * userControlDictionary and shown or hidden through Visibility, while LoadInfoAndButtonText sets
 * the shared Back, Continue and Close buttons for the page being entered. CreateAuthentication
 * sets MultiSelect and QBOnly from the entitlement, and those flags choose between the QB and
 * multi-QB backup pages. Persisted settings, the scheduler and the status page are shared
 * singletons that setup completion and navigation update, and closing only hides the window while
 * WizardShowing is true, so the static instance stays reachable through GetInstance.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;

using System.Windows.Interop;

using System.IO;

using System.Windows.Threading;
using System.Threading;
using System.Timers;

using OnlineBackup;
using OnlineBackup.QB_Comm;
using OnlineBackup.Utilities;
using OnlineBackup.Biz_Logic;
using olbu.WizardControls;

using System.Resources;
using CSUtils = OnlineBackup.Utilities.CSUtils;
using OAuthHelper;

namespace olbu
{
	/// <summary>
	/// Interaction logic for OlbuMainWindow.xaml
	/// </summary>
	public partial class OlbuMainWindow : Window
	{
		#region Members

		/// <summary>
		/// Wizard state machine. Its current page is read before every navigation and updated by
		/// setGotoPage in GoToPage; it is null until the constructor creates it, and GoToPage
		/// checks for that.
		/// </summary>
		private WizardController mWizController;
        private Dictionary<WizardController.ActivePage, Label> labelDictionary;
		/// <summary>
		/// Page-to-control cache. Sign-in and the two restore controls come from the XAML and are
		/// added in the constructor; every other page's control is created on first request by
		/// getUserControl and kept for the window's life.
		/// </summary>
		public Dictionary<WizardController.ActivePage, UserControl> userControlDictionary;
		/// <summary>
		/// The one live window: set in the constructor and cleared by ReShowWindow before a
		/// replacement is shown. GetInstance returns it as is, so it is null before the first
		/// construction and during a restart.
		/// </summary>
		private static OlbuMainWindow instance;
        /// <summary>
        /// Set on a Ctrl key down and cleared on its key up, so Window_KeyDown can tell that D was
        /// pressed while Ctrl was held.
        /// </summary>
        private bool s_ctrlDown = false;

		/// <summary>
		/// Indicates whether user is authorized to backup the full PC or not
		/// </summary>
		public bool MultiSelect = false;
		/// <summary>
		/// Indicatesr whether user is authorized only for the QB backup or not
		/// </summary>
		public bool QBOnly = false;

		public static OLBUStatusCode ConfirmOperationStatus = OLBUStatusCode.SetupComplete;
		public static string ConfirmOperationMessage = null;
		/// <summary>
		/// While true, Window_Closing cancels a close and hides the window instead. The constructor
		/// sets it on entry and clears it if construction throws, and ReShowWindow clears it so
		/// that its own Close really closes.
		/// </summary>
		public static bool WizardShowing = false;

		/// <summary>
		/// GoToPage reads this on the way to STATUS; when set, it resets it and shows the QB or
		/// multi-QB backup page instead of the status page.
		/// </summary>
		public bool OneTimeRestoreCancelled = false;
		public RestoreStatus RestoreMode = RestoreStatus.None;
		public enum RestoreStatus { None, InProgress, Error, Cancel };
		public double RestoreProgress;
		public bool RestoreOverwriteOK;
		/// <summary>
		/// Start modes handled by GotoPage. Setup, ConfirmRealm, MiniAppCard and the two hydrated
		/// modes can fall back to IPPLogin or the default sign-in page, while Status, AutoBackup
		/// and LoadOnly need CheckIfReadyToMoveOn to pass.
		/// </summary>
		public enum WizardStart { Setup, PostAuthSetup, Status, AutoBackup, LoadOnly, HydratedActivation, ConfirmRealm, MiniAppCard, IPPLogin, HydratedPurchase };
		/// <summary>
		/// CompleteSetup turns these into offsets from now: 30 seconds, 5 minutes or 24 hours.
		/// </summary>
		public enum InitialBackupTime { In30Seconds, In5Minutes, Tomorrow };
		/// <summary>
		/// LeaveExisting keeps a backup the scheduler already holds; Override replaces it.
		/// </summary>
		public enum BackupScheduleOverride { LeaveExisting, Override };
		public delegate void StartParamDelegate(WizardStart start);
		public static int totalMachines = 0;
        /// <summary>
        /// Checked in this order by IsMachineReadyForIDP. The entry at each index is labelled by
        /// the entry at the same index of DiagTypeDisplayNames, so both arrays must keep the same
        /// length (eight) and order.
        /// </summary>
        private OnlineBackup.Utilities.CSUtils.DiagnosticType[] typesToCheck = {
			CSUtils.DiagnosticType.Memory,
			CSUtils.DiagnosticType.Disk,
			CSUtils.DiagnosticType.DotNet,
			CSUtils.DiagnosticType.Service,
			CSUtils.DiagnosticType.IDPVer,
			CSUtils.DiagnosticType.Symantec,
			CSUtils.DiagnosticType.IPP,
			CSUtils.DiagnosticType.Permission,
		};

        /// <summary>
        /// Labels for typesToCheck by position. If this array were shorter, the lookup in
        /// IsMachineReadyForIDP would throw, and that method's catch would log it and end the
        /// checks early.
        /// </summary>
        private static string[] DiagTypeDisplayNames = { "Memory", "Disk space", ".Net Version", "IDP Service", 
			"IDP Version", "Backup system", "Authentication System", "Permissions" };

        /// <summary>
        /// The first read creates the STATUS control through getUserControl. The cast holds because
        /// getUserControl builds a StatusPage for that page.
        /// </summary>
        public WizardControls.StatusPage StatusControl
        {
            get { return (WizardControls.StatusPage)getUserControl(WizardController.ActivePage.STATUS); }
        }

        /// <summary>
        /// The first read creates the BACKUP_ALL control; getUserControl builds a BackupAll for
        /// that page, so the cast holds.
        /// </summary>
        public WizardControls.BackupAll BackUpAllUserControl
        {
            get { return (WizardControls.BackupAll)getUserControl(WizardController.ActivePage.BACKUP_ALL); }
        }

		//This is a hack until we can figure out a way to notify this thread that an async process
		//we instigated has completed
		public bool ContinueWindowLoad = true;
        public string HPTTFAQLink = "http://faq.example/connectedsrvcs_faqs/Data_Protect.html";

		#endregion

		#region Constructor

		/// <summary>
		/// Order matters here. instance is published first, so calls made during construction that
		/// use GetInstance (SetupAutomaticSetupAndScheduler, the FINISH branch of GoToPage) reach
		/// this window. The entitlement flags are loaded before the first page is chosen.
		/// </summary>
		public OlbuMainWindow(WizardStart wizardStart)
		{
			// Set before the try so that a close request hides the window. The catch clears it
			// when construction fails, so that window can really close.
			WizardShowing = true;

			try
			{
				instance = this;

				// Per-user folder under local application data. Each of the two levels is created
				// only if it is missing.
				string subfolder = System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Intuit";

				if (!Directory.Exists(subfolder))
				{
					Directory.CreateDirectory(subfolder);
				}

				// we use a different folder than the IDC installer so that we don't get stuck with write
				// permissions in the event that one is installed by "Run As - Administrator" and the other
				// is not.
				subfolder += @"\NorvaTo";
				if (!Directory.Exists(subfolder))
				{
					Directory.CreateDirectory(subfolder);
				}

				// load the authentication.  If we don't have a credential we'll need
				// to start with the authentication
				this.CreateAuthentication(true);

				// The XAML-named controls such as SignInUserControl exist only after this call, so
				// the dictionary below must be filled afterwards.
				InitializeComponent();

				// GoToPage returns early until this controller is assigned.
				mWizController = new WizardController(this);
				this.labelDictionary = new Dictionary<WizardController.ActivePage, Label>();
				this.userControlDictionary = new Dictionary<WizardController.ActivePage, UserControl>();
				// Only these three pages come from the XAML; getUserControl builds the rest on
				// demand.
				this.userControlDictionary.Add(WizardController.ActivePage.SIGNIN, SignInUserControl); 
				this.userControlDictionary.Add(WizardController.ActivePage.RESTORE, RestoreUserControl); 
				this.userControlDictionary.Add(WizardController.ActivePage.RESTORELOCATION, RestoreLocationUserControl);

                try
                {
                    // Forces the tracking class's static setup here. A failure is logged and
                    // construction continues.
                    OnlineBackup.Utilities.OmnitureTracking.getInstance(); // incoke the static constructor if it's not already done
                }
                catch (Exception ox)
                {
                    Logger.WriteToLog("Error during Omniture load: ", ox);
                }

				// Lays out the buttons for the controller's starting page before GotoPage picks
				// the real one. For SIGNIN this can already navigate to a backup page when the
				// user is ready.
				LoadInfoAndButtonText(mWizController.getCurrentActivePage());

				// Show right screen
				if (OLBUPersistedSettings.GetInstance().SetupComplete == false &&
					OLBUPersistedSettings.GetInstance().LastBackupStatus == OLBUStatusCode.BackupSuccess)
				{
					// if not registered and last backup was successful, set to idp not subscribed
					OLBUStatus.GetInstance().SetStatus(new OLBUStatusValue(OLBUStatusCode.UserNotSubscribed));
				}

				QuickBaseDBPref.HandleMultiPCUse();

				// Resolves the start mode into a page. Any exception from here or above is caught
				// below.
				GotoPage(wizardStart);
			}
			catch (Exception ex)
			{
				// Clearing WizardShowing leaves a window that failed to construct closable.
				Logger.WriteToLog("Error during load", ex);
				WizardShowing = false;
			}
		}
		#endregion

		#region LogOut
		/// <summary>
		/// Clears the session in order: a tracking event, removing this PC from the app list, the
		/// service logout, blanking the UserEmail parameter and setting IsSetupComplete to "N", and
		/// clearing the QB settings. It then clears the persisted settings and writes them to disk,
		/// sets the status to not subscribed, and exits the app.
		/// </summary>
		public static void LogOut()
		{
			Logger.WriteToLog("User logging out of IDP", Logger.OLBULogLevel.INFO);
			OmnitureTracking.trackEvent(OmnitureTracking.EventToTrack.Logout, OmnitureTracking.EventToTrackOperation.Begin, OmnitureTracking.EventToTrackResult.Success);
			QuickBaseDBPref.RemovePCFromAppList();
			CSUtils.IppLogout();
			ExpressionEvaluator.GetInstance().AddGlobalParam("UserEmail", "");
			ExpressionEvaluator.GetInstance().AddGlobalParam("IsSetupComplete", "N");
			OnlineBackup.QB_Comm.QBSettings.GetInstance().ClearQBSettings();

			// Sets the start state to IPP login before the settings are cleared and the app exits.
			OnlineBackup.Program.Args.m_startState = OnlineBackup.Program.StartState.kStartIPPLogin;

			OLBUPersistedSettings persistedSettings = OLBUPersistedSettings.GetInstance();
			// ClearData is followed by a synchronous write, so the cleared values replace the file
			// on disk before ExitApp runs.
			persistedSettings.ClearData();
			persistedSettings.WriteDataToDisk();
			OLBUStatus.GetInstance().SetStatus(new OLBUStatusValue(OLBUStatusCode.UserNotSubscribed, string.Empty));
			OnlineBackup.OLBUMainWindow.ExitApp();
		}

		/// <summary>
		/// Must run on the window's dispatcher thread; from any other thread it re-queues itself
		/// with BeginInvoke and returns at once. On the UI thread it clears WizardShowing so Close
		/// is not turned into Hide, drops the instance, and asks the app window to show the page
		/// for start. With no instance it only forwards start.
		/// </summary>
		private static void ReShowWindow(WizardStart start)
		{
			if (instance != null)
			{
				if (instance.Dispatcher.Thread != Thread.CurrentThread)
				{
					instance.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new StartParamDelegate(ReShowWindow), start);
				}
				else
				{
					WizardShowing = false; // to differentiate between this instance going away as part of a restart
					instance.Close();
					instance = null;
					OnlineBackup.OLBUMainWindow.GetInstance().showOLBUPage(start);
				}
			}
			else
			{
				if (OnlineBackup.OLBUMainWindow.GetInstance() != null)
					OnlineBackup.OLBUMainWindow.GetInstance().showOLBUPage(start);
			}
		}
		#endregion

		#region GotoPage

		/// <summary>
		/// Maps a WizardStart onto a wizard page and may recurse: Setup can become
		/// HydratedActivation or ConfirmRealm, and the hydration modes fall back to IPPLogin when
		/// no URL can be built. A running backup or restore takes precedence: the request is
		/// logged, the app window is activated, and no page change happens.
		/// </summary>
		public void GotoPage(WizardStart wizardStart)
		{
			if (OnlineBackupManager.GetInstance().BackupInProgress || OnlineBackupManager.GetInstance().RestoreInProgress)
			{
				Logger.WriteToLog("Backup or restore in progess - show that page instead of requested page: {0}", wizardStart.ToString(), Logger.OLBULogLevel.INFO);
				// show backup or restore in progess
				// no way to do this at the moment
				OnlineBackup.OLBUMainWindow.GetInstance().makeOLBUWindowActive();
				return;
			}
			else if (wizardStart == WizardStart.Setup)
			{
				// Sign-in is used when setup is already complete or there is no OAuth token. The
				// realm path below needs both a token and an unfinished setup.
				if (OLBUPersistedSettings.GetInstance().SetupComplete ||
					String.IsNullOrEmpty(QBSettings.GetInstance().QBOAuthToken))
				{
					bool passedOK = CheckIfReadyToMoveOn();

					if (passedOK == false)
					{
						// need to log in
						SignInPage.GetInstance().SetLoginUrlToDefault();
					}

					GoToPage(WizardController.ActivePage.SIGNIN);

					if (!OLBUPersistedSettings.GetInstance().SetupComplete)
						OmnitureTracking.trackPage(OmnitureTracking.AccessPoint.SignInPage.ToString() + "_" + QBAccessPoints.UserAccessPoint.ToString());
				}
				else // need to confirm the realm
				{
					string dbid = "";
					string realmId = QBSettings.GetInstance().RealmId;
					// DetermineIdpSubscriptionState may replace realmId and fill dbid through its
					// ref parameters; both are read in the branches below.
					OAuthCredentials cred = OAuthCredentials.ParseCredentials(QBSettings.GetInstance().QBOAuthToken);
					IPPUtils.IDPSubscriptionState stat = IPPUtils.DetermineIdpSubscriptionState(cred, ref realmId, ref dbid);
					OnlineBackup.Utilities.OmnitureTracking.trackEvent(OnlineBackup.Utilities.OmnitureTracking.EventToTrack.SubscriptionStatusViaTokens,
																		OmnitureTracking.EventToTrackResult.Success, stat.ToString());

					// Active keeps the current realm. Active_DifferentRealm first switches the QB
					// settings to the returned realm, and NoRealmAttached asks the user to confirm
					// the realm. The last two need a non-empty realmId; otherwise the default
					// sign-in page is shown.
					if (stat == IPPUtils.IDPSubscriptionState.Active)
					{
						OLBUPersistedSettings.GetInstance().DBid = dbid;
						GotoPage(WizardStart.HydratedActivation);
					}
					else if (stat == IPPUtils.IDPSubscriptionState.Active_DifferentRealm && !String.IsNullOrEmpty(realmId))
					{
						QBSettings.GetInstance().UpdateRealm(realmId);
						OLBUPersistedSettings.GetInstance().DBid = dbid;
						GotoPage(WizardStart.HydratedActivation);
					}
					else if (stat == IPPUtils.IDPSubscriptionState.NoRealmAttached && !String.IsNullOrEmpty(realmId))
					{
						OLBUPersistedSettings.GetInstance().DBid = dbid;
						GotoPage(WizardStart.ConfirmRealm);
					}
					else
					{
						SignInPage.GetInstance().SetLoginUrlToDefault();
						GoToPage(WizardController.ActivePage.SIGNIN);
					}
				}
			}
			else if (wizardStart == WizardStart.PostAuthSetup && CreateAuthentication(false) && CheckIfReadyToMoveOn())
			{
				// Reached only after a forced entitlement read and a passing readiness check. If
				// either fails, the else-if chain falls through to the final else, which shows the
				// default sign-in page when the user is not ready. Entitlements other than
				// EntirePC and FenriVexOnly leave the page unchanged here.
				OnlineBackupEntitlements entitlement = OnlineBackupManager.GetInstance().GetUserEntitlement(OnlineBackupManager.EntitlementCheck.UseCachedValue);
				if (entitlement == OnlineBackupEntitlements.EntirePC)
				{
					// For EntirePC the sign-in page and both backup pages are hidden before going
					// to STATUS; for FenriVexOnly only sign-in and the QB page are hidden. Either
					// way SetupAutomaticSetupAndScheduler queues a backup 30 seconds out.
					getUserControl(WizardController.ActivePage.SIGNIN).Visibility = Visibility.Hidden;
					getUserControl(WizardController.ActivePage.BACKUP_MULTIQB).Visibility = Visibility.Hidden;
					getUserControl(WizardController.ActivePage.BACKUP_ALL).Visibility = Visibility.Hidden;

					SetupAutomaticSetupAndScheduler();

					this.GoToPage(WizardController.ActivePage.STATUS);
				}
				else if (entitlement == OnlineBackupEntitlements.FenriVexOnly)
				{
					getUserControl(WizardController.ActivePage.SIGNIN).Visibility = Visibility.Hidden;
					getUserControl(WizardController.ActivePage.BACKUP_QB).Visibility = Visibility.Hidden;

					SetupAutomaticSetupAndScheduler();

					GoToPage(WizardController.ActivePage.STATUS);
				}
			}
			else if (wizardStart == WizardStart.HydratedActivation)
			{
				// Each hydration mode starts a 30-second "Hydrating" activity, and if one is
				// already running the request is dropped. Every failure path ends that activity
				// with DoneActivity before falling back.
				if (!ActivityControl.Instance.BeginTimedActivityIfNotRunning("Hydrating", ActivityType.Authorizing, true, new TimeSpan(0, 0, 30)))
					return;

				// A hydration token from the command line takes precedence over fetching a URL for
				// the app-launch context.
				string url = Program.Args.HaveHydrationToken() ? OAuthHydration.CreateHydratedUrl(Program.Args.HydrationToken) :
																	OAuthHydration.GetHydratedUrl(OAuthHydration.SessionAppContext.AppLaunch);

				if (!String.IsNullOrEmpty(url))
				{
					// Activation passes ProgressUpdate to the sign-in page, while the purchase
					// mode below passes WebPage for the same kind of URL.
					SignInPage.GetInstance().SetLoginUrl(url, SignInPage.Showing.ProgressUpdate);
					GoToPage(WizardController.ActivePage.SIGNIN);
				}
				else
				{
					// With no URL, the activity is closed and the request retries as a direct IPP
					// login.
					ActivityControl.Instance.DoneActivity("Hydrating", ActivityType.Authorizing, 1);
					GotoPage(WizardStart.IPPLogin);
				}
			}
			else if (wizardStart == WizardStart.HydratedPurchase)
			{
				if (!ActivityControl.Instance.BeginTimedActivityIfNotRunning("Hydrating", ActivityType.Authorizing, true, new TimeSpan(0, 0, 30)))
					return;

				string url = Program.Args.HaveHydrationToken() ? OAuthHydration.CreateHydratedUrl(Program.Args.HydrationToken) :
																	OAuthHydration.GetHydratedUrl(OAuthHydration.SessionAppContext.AppPurchase);
				if (!String.IsNullOrEmpty(url))
				{
					SignInPage.GetInstance().SetLoginUrl(url, SignInPage.Showing.WebPage);
					GoToPage(WizardController.ActivePage.SIGNIN);
				}
				else
				{
					ActivityControl.Instance.DoneActivity("Hydrating", ActivityType.Authorizing, 2);
					GotoPage(WizardStart.IPPLogin);
				}
			}
			else if (wizardStart == WizardStart.ConfirmRealm)
			{
				if (!ActivityControl.Instance.BeginTimedActivityIfNotRunning("Hydrating", ActivityType.Authorizing, true, new TimeSpan(0, 0, 30)))
					return;

				string url = Program.Args.HaveHydrationToken() ? OAuthHydration.CreateHydratedUrl(Program.Args.HydrationToken) :
																	OAuthHydration.GetHydratedUrl(OAuthHydration.SessionAppContext.AppActivation);

				if (!String.IsNullOrEmpty(url))
				{
					// The activity timer is removed while the modal activation dialog waits on the
					// user, then re-armed for 30 seconds after OK.
					ActivityControl.Instance.RemoveTimerFromActivity("Hydrating");

					AppActivationWindow activationWindow = new AppActivationWindow(url, "Activate For This Company File");
					activationWindow.SetTracking("ConfirmRealmWindow");
					activationWindow.ShowDialog();

					// On OK a fresh app-launch URL is fetched (not the activation URL) and shown
					// as progress. Any other result ends the activity, clears ContinueWindowLoad
					// and exits the app.
					if (activationWindow.ButtonResult == AppActivationWindow.buttonval.OK)
					{
						ActivityControl.Instance.AddTimerToActivity("Hydrating", new TimeSpan(0, 0, 30));

						url = OAuthHydration.GetHydratedUrl(OAuthHydration.SessionAppContext.AppLaunch);
						if (!String.IsNullOrEmpty(url))
						{
							SignInPage.GetInstance().SetLoginUrl(url, SignInPage.Showing.ProgressUpdate);
							GoToPage(WizardController.ActivePage.SIGNIN);
						}
						else
						{
							ActivityControl.Instance.DoneActivity("Hydrating", ActivityType.Authorizing, 3);
							GotoPage(WizardStart.IPPLogin);
						}
					}
					else
					{
						ActivityControl.Instance.DoneActivity("Hydrating", ActivityType.Authorizing);
						ContinueWindowLoad = false;
						OnlineBackup.OLBUMainWindow.ExitApp();
					}
				}
				else
				{
					ActivityControl.Instance.DoneActivity("Hydrating", ActivityType.Authorizing, 4);
					GotoPage(WizardStart.IPPLogin);
				}
			}
			else if (wizardStart == WizardStart.MiniAppCard)
			{
				if (!ActivityControl.Instance.BeginTimedActivityIfNotRunning("Hydrating", ActivityType.Authorizing, true, new TimeSpan(0, 0, 30)))
					return;

				string url = Program.Args.HaveHydrationToken() ? OAuthHydration.CreateHydratedUrl(Program.Args.HydrationToken) :
																	OAuthHydration.GetHydratedUrl(OAuthHydration.SessionAppContext.AppCard);
				if (!String.IsNullOrEmpty(url))
				{
					ActivityControl.Instance.RemoveTimerFromActivity("Hydrating");

					AppActivationWindow activationWindow = new AppActivationWindow(url, "Start Free Trial");
					activationWindow.SetTracking("MiniAppCardWindow");
					activationWindow.ShowDialog();

					if (activationWindow.ButtonResult == AppActivationWindow.buttonval.OK)
					{
						ActivityControl.Instance.AddTimerToActivity("Hydrating", new TimeSpan(0, 0, 60)); // wait for a whole minute for our user to click on something

						// The second condition is evaluated only when a token exists, so url is
						// refetched for purchase only then. Either empty value falls back to IPP
						// login.
						if (String.IsNullOrEmpty(QBSettings.GetInstance().QBOAuthToken) ||
							String.IsNullOrEmpty(url = OAuthHydration.GetHydratedUrl(OAuthHydration.SessionAppContext.AppPurchase)))
						{
							ActivityControl.Instance.DoneActivity("Hydrating", ActivityType.Authorizing, 5);
							GotoPage(WizardStart.IPPLogin);
						}
						else
						{
							SignInPage.GetInstance().SetLoginUrl(url, SignInPage.Showing.WebPage);
							GoToPage(WizardController.ActivePage.SIGNIN);
						}
					}
					else
					{
						ActivityControl.Instance.DoneActivity("Hydrating", ActivityType.Authorizing);
						ContinueWindowLoad = false;
						OnlineBackup.OLBUMainWindow.ExitApp();
					}
				}
				else
				{
					// Unlike the other hydration modes, a missing card URL leads to the default
					// sign-in page rather than to IPPLogin.
					ActivityControl.Instance.DoneActivity("Hydrating", ActivityType.Authorizing, 6);
					SignInPage.GetInstance().SetLoginUrlToDefault();
					GoToPage(WizardController.ActivePage.SIGNIN);
				}
			}
			else if (wizardStart == WizardStart.IPPLogin)
			{
				// IPPLogin skips the readiness checks and loads the landing page for the
				// direct-login access point.
				string url = QBAccessPoints.GetLandingPageURLForAccessPoint(QBAccessPoints.AccessPoint.DirectToIPPLogin);
				SignInPage.GetInstance().SetLoginUrl(url, SignInPage.Showing.WebPage);
				GoToPage(WizardController.ActivePage.SIGNIN);
			}
			else
			{
				// Status, AutoBackup and LoadOnly all need valid settings and a FenriVexOnly or
				// EntirePC entitlement. Otherwise they land on the default sign-in page.
				bool passedOK = CheckIfReadyToMoveOn();
				if (passedOK == false)
				{
					SignInPage.GetInstance().SetLoginUrlToDefault();
					GoToPage(WizardController.ActivePage.SIGNIN);
				}
				else if (wizardStart == WizardStart.Status)
				{
					GoToPage(WizardController.ActivePage.STATUS);
				}
				else if (wizardStart == WizardStart.AutoBackup)
				{
					IDPSchedulerConfiguration.Instance.ScheduleOneTimeBackup(new TimeSpan(0, 0, 30)); // trigger a backup 30 seconds from now.
					GoToPage(WizardController.ActivePage.STATUS);
				}
				else if (wizardStart == WizardStart.LoadOnly)
				{
					// this is used when we want to load the page in the background for subsequent 
					// use (e.g. popup completion)
					GoToPage(WizardController.ActivePage.STATUS);
				}
			}
		}

		/// <summary>
		/// Used after PostAuthSetup. Override replaces any existing schedule with a backup 30
		/// seconds out; then the status page is refreshed and the activation is tracked.
		/// </summary>
		private void SetupAutomaticSetupAndScheduler()
		{
			WizardControls.StatusPage.CheckIfIBUEngHostisRunningAsSystem();

			CompleteSetup(InitialBackupTime.In30Seconds, BackupScheduleOverride.Override);

			// Uses GetInstance() rather than this; during construction both are the same window
			// because the constructor sets instance first.
			GetInstance().StatusControl.SetStatus(false);
			OmnitureTracking.trackEvent(OmnitureTracking.EventToTrack.Activation, OmnitureTracking.EventToTrackResult.Success, "LaunchPad");
		}

		/// <summary>
		/// Repairs a stale NextBackupTime: a past value is replaced by the scheduler's next run, or
		/// DateTime.MinValue when there is none, and saved asynchronously. Every path returns true,
		/// so CheckIfReadyToMoveOn rests on VerifyAuthentication.
		/// </summary>
		public bool VerifySettings()
		{
			OLBUPersistedSettings settings = OLBUPersistedSettings.GetInstance();
			if (settings.NextBackupTime < DateTime.Now)
			{
				// whoops the scheduled backup is in the past, better update it

				DateTime scheduled;
				if (IDPSchedulerConfiguration.Instance.GetNextScheduledBackup(out scheduled))
				{
					settings.NextBackupTime = scheduled;
				}
				else
				{
					settings.NextBackupTime = DateTime.MinValue;
				}

				settings.WriteDataToDiskAsync();
			}
			return true;
		}

		#endregion

		#region CreateAuthentication

		/// <summary>
		/// Returns true whenever backup authentication is complete, whatever entitlement results,
		/// and returns false otherwise without touching the flags. With useCachedOnError true the
		/// cached value is read and the flag is also passed on; false forces a fresh read.
		/// </summary>
		public bool CreateAuthentication(bool useCachedOnError)
		{
			Logger.WriteToLog("Checking the authentication and entitlement for the user. This could have changed since the last time we logged in.");

			// Authenticate to backup services
			OnlineBackupManager backupManager = OnlineBackupManager.GetInstance();

			bool isAuthenticationComplete = backupManager.IsAuthenticationComplete();
			if (isAuthenticationComplete)
			{
				// check if multi pc or not
				OnlineBackupEntitlements userEntitlement = OnlineBackupEntitlements.Unknown;

				OLBUPersistedSettings settings = OLBUPersistedSettings.GetInstance();

				try
				{
					userEntitlement = backupManager.GetUserEntitlement(
						(useCachedOnError ? OnlineBackupManager.EntitlementCheck.UseCachedValue : OnlineBackupManager.EntitlementCheck.ForceRead)
						, useCachedOnError);
				}
				catch (OnlineBackupException all)
				{
					if (all.ErrorCode != 1011)              // this is used when the customer is using IDP but hasn't completed activation.
						Logger.WriteToLog("Error retrieving user entitlement", all);

					// After a failed read, the cached entitlement is used only when it is already
					// FenriVexOnly or EntirePC. Otherwise the entitlement stays Unknown, and the
					// Unknown value is persisted below.
					if (VerifyAuthentication())
					{
						userEntitlement = settings.CurrentEntitlement;
					}
				}

				// MultiPC sets MultiSelect just like EntirePC. Unknown leaves both flags as they
				// were.
				switch (userEntitlement)
				{
					case OnlineBackupEntitlements.FenriVexOnly:
						MultiSelect = false;
						QBOnly = true;
						break;
					case OnlineBackupEntitlements.EntirePC:
						MultiSelect = true;
						QBOnly = false;
						break;
					case OnlineBackupEntitlements.MultiPC:
						MultiSelect = true;
						QBOnly = false;
						break;
				}

				// Written synchronously and only on change, so repeated calls that find the same
				// entitlement do not rewrite the settings file.
				if (settings.CurrentEntitlement != userEntitlement)
				{
					settings.CurrentEntitlement = userEntitlement;
					settings.WriteDataToDisk();
				}

				return true;
			}
			return false;
		}

		/// <summary>
		/// Reports true only when authenticated and a forced read differs from the persisted
		/// entitlement. It does not update the stored value, and an exception from the read is not
		/// caught here.
		/// </summary>
		public bool didTierChange()
		{
			Logger.WriteToLog("Checking the authentication and entitlement for the user. This could have changed since the last time we last backed up.");

			// Authenticate to backup services
			OLBUPersistedSettings settings = OLBUPersistedSettings.GetInstance();

			OnlineBackupManager backupManager = OnlineBackupManager.GetInstance();

			bool isAuthenticationComplete = backupManager.IsAuthenticationComplete();
			if (isAuthenticationComplete)
			{
				OnlineBackupEntitlements userEntitlement = OnlineBackupManager.GetInstance().GetUserEntitlement(OnlineBackupManager.EntitlementCheck.ForceRead); 
				if (settings.CurrentEntitlement != userEntitlement)
					return true;
			}
			return false;
		}

		/// <summary>
		/// Uses only the persisted entitlement, not a fresh read. MultiPC and Unknown fail this
		/// check even though CreateAuthentication sets MultiSelect for MultiPC.
		/// </summary>
		public bool VerifyAuthentication()
		{
			// Authenticate to backup services
			OnlineBackupManager backupManager = OnlineBackupManager.GetInstance();
			OLBUPersistedSettings settings = OLBUPersistedSettings.GetInstance();

			if (backupManager.IsAuthenticationComplete())
			{
				if (
					(settings.CurrentEntitlement == OnlineBackupEntitlements.FenriVexOnly) ||
					(settings.CurrentEntitlement == OnlineBackupEntitlements.EntirePC))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Short-circuits left to right: VerifySettings runs first and may rewrite NextBackupTime.
		/// </summary>
		public bool CheckIfReadyToMoveOn()
		{
			return VerifySettings() && VerifyAuthentication();
		}
		#endregion

		#region GetStringResource

		/// <summary>
		/// An empty key returns "" without a lookup. FindResource searches up this window's
		/// resource tree and throws when the key is not found, so callers must pass keys that
		/// exist.
		/// </summary>
		public string GetStringResource(string resKey)
		{
			if (resKey != "")
			{
				object resValue = this.FindResource(resKey);
				if (resValue != null)
				{
					return resValue.ToString();
				}
			}
			return "";
		}
		#endregion

		#region GetIconResource

		/// <summary>
		/// Converts a GDI icon handle to a WPF bitmap; Int32Rect.Empty takes the whole icon. A null
		/// icon gives null.
		/// </summary>
		public BitmapSource GetIconResource(System.Drawing.Icon mIcon)
		{
			if (mIcon != null)
			{
				ImageSource iconSource =
				   System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(mIcon.Handle,
						System.Windows.Int32Rect.Empty,
						System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());

				return (BitmapSource)iconSource;
			}

			return null;
		}
		#endregion

		#region LoadInfoAndButtonText

		/// <summary>
		/// Sets the caption, visibility and enablement of Close, Back and Continue for the page
		/// being entered, along with the info paragraph text. Pages not listed, such as NONE and
		/// FINISH, leave the buttons as they are. UpgradeLink is hidden first and shown only for
		/// BACKUP_QB.
		/// </summary>
		private void LoadInfoAndButtonText(WizardController.ActivePage nextActivePage)
		{
			System.Windows.Documents.FlowDocument information = new System.Windows.Documents.FlowDocument();
			System.Windows.Documents.Paragraph textParagraph = new System.Windows.Documents.Paragraph();

            UpgradeLink.Visibility = Visibility.Hidden;
			if (nextActivePage == WizardController.ActivePage.STATUS)
			{
				textParagraph.FontSize = 12;
				textParagraph.Inlines.Add(new Bold(new Run("Check your Status and take Action.")));
				textParagraph.Inlines.Add(new LineBreak());
				textParagraph.Inlines.Add(new LineBreak());
				textParagraph.Inlines.Add(new Run("Here you can check the status of your latest backup, and take actions like modifying what files you backup, or even create or restore a backup."));

				CancelButton.Content = "Close";
				CancelButton.Visibility = Visibility.Hidden;
				BackButton.Visibility = Visibility.Hidden;
				BackButton.IsEnabled = false;
				ContinueButton.Content = "Set up";
				ContinueButton.Visibility = Visibility.Hidden;
			}
			else if (nextActivePage == WizardController.ActivePage.SIGNIN)
			{
				// Entering SIGNIN when the user is already ready redirects through GoToPage, which
				// calls this method again for the backup page. MultiSelect picks the multi-QB
				// page.
				if (CheckIfReadyToMoveOn())
				{
					if (MultiSelect)
						GoToPage(WizardController.ActivePage.BACKUP_MULTIQB);
					else
						GoToPage(WizardController.ActivePage.BACKUP_QB);
				}
				else
				{
					textParagraph.FontSize = 12;
					textParagraph.Inlines.Add(new Bold(new Run(GetStringResource("SigninInfoTitleText1"))));
					textParagraph.Inlines.Add(new LineBreak());
					textParagraph.Inlines.Add(new Bold(new Run(GetStringResource("SigninInfoTitleText2"))));
					textParagraph.Inlines.Add(new LineBreak());
					textParagraph.Inlines.Add(new LineBreak());
					textParagraph.Inlines.Add(new Run(GetStringResource("SigninInfoText")));
					CancelButton.Content = "Close";
					BackButton.IsEnabled = false;
					BackButton.Visibility = Visibility.Hidden;
					ContinueButton.Content = "Continue";
					ContinueButton.Visibility = Visibility.Hidden;
				}
			}
			else if (nextActivePage == WizardController.ActivePage.BACKUP_QB)
			{
				textParagraph.FontSize = 12;
				textParagraph.Inlines.Add(new Bold(new Run(GetStringResource("BQCompanyInfoTitleText"))));
				textParagraph.Inlines.Add(new LineBreak());
				textParagraph.Inlines.Add(new LineBreak());
				textParagraph.Inlines.Add(new Run(GetStringResource("BQCompanyInfoText")));
				CancelButton.Content = "Close";
				CancelButton.Visibility = Visibility.Hidden;
				// Back is shown only once setup is complete, so first-time setup cannot step back
				// from the backup page.
				if (OLBUPersistedSettings.GetInstance().SetupComplete)
				{
					BackButton.Content = "Back";
					BackButton.IsEnabled = true;
					BackButton.Visibility = Visibility.Visible;
				}
				else
				{
					BackButton.IsEnabled = false;
					BackButton.Visibility = Visibility.Hidden;
				}
				ContinueButton.Content = "Continue";
				ContinueButton.Visibility = Visibility.Visible;
                UpgradeLink.Visibility = Visibility.Visible;
			}
			else if (nextActivePage == WizardController.ActivePage.BACKUP_MULTIQB)
			{
				CancelButton.Content = "Close";
				CancelButton.Visibility = Visibility.Hidden;
				if (OLBUPersistedSettings.GetInstance().SetupComplete)
				{
					BackButton.Content = "Back";
					BackButton.IsEnabled = true;
					BackButton.Visibility = Visibility.Visible;
				}
				else
				{
					BackButton.IsEnabled = false;
					BackButton.Visibility = Visibility.Hidden;
				}
				ContinueButton.Content = "Back";
				ContinueButton.Visibility = Visibility.Visible;
				ContinueButton.Content = "Continue";
			}
			else if (nextActivePage == WizardController.ActivePage.BACKUP_ALL)
			{
				textParagraph.FontSize = 12;
				textParagraph.Inlines.Add(new Bold(new Run(GetStringResource("BQMoreFilesInfoTitleText"))));
				textParagraph.Inlines.Add(new LineBreak());
				textParagraph.Inlines.Add(new LineBreak());
				textParagraph.Inlines.Add(new Run(GetStringResource("BQMoreFilesInfoText")));
				CancelButton.Content = "Close";
				CancelButton.Visibility = Visibility.Hidden;
				BackButton.Content = "Back";
				BackButton.IsEnabled = true;
				BackButton.Visibility = Visibility.Visible;
				ContinueButton.Content = "Continue";
				ContinueButton.Visibility = Visibility.Visible;
			}
			else if (nextActivePage == WizardController.ActivePage.BACKUP_DETAILS)
			{
				textParagraph.FontSize = 12;
				textParagraph.Inlines.Add(new Bold(new Run(GetStringResource("BQMoreFilesInfoTitleText"))));
				textParagraph.Inlines.Add(new LineBreak());
				textParagraph.Inlines.Add(new LineBreak());
				textParagraph.Inlines.Add(new Run(GetStringResource("BQMoreFilesInfoText")));
				CancelButton.Content = "Close";
				CancelButton.Visibility = Visibility.Hidden;
				// On the details page Back is hidden and Continue is captioned "Back".
				BackButton.IsEnabled = false;
				BackButton.Visibility = Visibility.Hidden;
				ContinueButton.Content = "Back";
				ContinueButton.Visibility = Visibility.Visible;
			}
			information.Blocks.Add(textParagraph);
		}
		#endregion

		#region GetInstance

		/// <summary>
		/// May return null before the first construction or while ReShowWindow is replacing the
		/// window.
		/// </summary>
		public static OlbuMainWindow GetInstance()
		{
			return instance;
		}
		#endregion

		#region getUserControl

		/// <summary>
		/// Returns the cached control for the page, creating it and adding it to userControlGrid on
		/// first use. A page without a dedicated control, such as NONE or FINISH, gets a blank
		/// UserControl that is cached and added like any other. Returns null only if the dictionary
		/// is not yet built.
		/// </summary>
		UserControl getUserControl(WizardController.ActivePage activePage)
		{
			UserControl uiToShow = null;

			if (this.userControlDictionary != null)
			{
				if (!this.userControlDictionary.ContainsKey(activePage))
				{
					UserControl uiControl = new UserControl();

					if (activePage == WizardController.ActivePage.STATUS)
					{
						uiControl = new WizardControls.StatusPage();
					}
					else if (activePage == WizardController.ActivePage.BACKUP_QB)
					{
						uiControl = new WizardControls.BackupQB();
					}
					else if (activePage == WizardController.ActivePage.BACKUP_ALL)
					{
						uiControl = new WizardControls.BackupAll();
					}
					else if (activePage == WizardController.ActivePage.BACKUP_MULTIQB)
					{
						uiControl = new WizardControls.BackupMultiQB();
					}
					else if (activePage == WizardController.ActivePage.BACKUP_DETAILS)
					{
						uiControl = new WizardControls.BackupDetails();
					}

					// Each control is added to the grid once, when first created; later requests
					// only toggle its Visibility.
					this.userControlGrid.Children.Add(uiControl);

					this.userControlDictionary[activePage] = uiControl;
				}

				uiToShow = this.userControlDictionary[activePage];
			}

			return uiToShow;
		}
		#endregion

		#region ContinueButton_Click

		/// <summary>
		/// Asks the controller for the next page, hides the old control and shows the new one.
		/// FINISH is handed to GoToPage, which does its own button layout, so the method returns
		/// before LoadInfoAndButtonText. NONE changes nothing visible.
		/// </summary>
		private void ContinueButton_Click(object sender, RoutedEventArgs e)
		{
            WizardController.ActivePage oldActivePage = mWizController.getCurrentActivePage();

			if (oldActivePage == WizardController.ActivePage.BACKUP_ALL)
			{
				// stash off all the pages that we what to backup
				foreach (FileSetDefinition t in OLBUViewModel.Instance.FileSetDefinitionCollection)
				{
					// Only file sets larger than zero are tracked, and only the six names below
					// are recognized; other names are skipped.
					if (t.FileSetSize > 0)
					{
						switch (t.FileSetName)
						{
							case "My Documents":
								OmnitureTracking.track(OmnitureTracking.AccessPoint.SelectMyDocuments);
								break;
							case "My Music":
								OmnitureTracking.track(OmnitureTracking.AccessPoint.SelectMyMusic);
								break;
							case "My Pictures":
								OmnitureTracking.track(OmnitureTracking.AccessPoint.SelectMyPictures);
								break;
							case "Desktop":
								OmnitureTracking.track(OmnitureTracking.AccessPoint.SelectDesktop);
								break;
							case "Favorites":
								OmnitureTracking.track(OmnitureTracking.AccessPoint.SelectFavorites);
								break;
							case "Custom Data":
								OmnitureTracking.track(OmnitureTracking.AccessPoint.SelectCustomData);
								break;
						}
					}
				}
			}

			WizardController.ActivePage newActivePage = WizardController.ActivePage.NONE;

			newActivePage = mWizController.getNextActivePage(WizardController.Action.CONTINUE);

			if (newActivePage != WizardController.ActivePage.NONE)
			{
				getUserControl(oldActivePage).Visibility = Visibility.Hidden;

				if (newActivePage == WizardController.ActivePage.FINISH)
				{
					ContinueButton.IsEnabled = false;
				}

				if (newActivePage != WizardController.ActivePage.FINISH)
				{
					getUserControl(newActivePage).Visibility = Visibility.Visible;
				}
				else
				{
					GoToPage(newActivePage);
					return;
				}
				BackButton.IsEnabled = true;
			}
			// Also runs for NONE; NONE matches no branch there, so the buttons stay as they were.
			LoadInfoAndButtonText(newActivePage);
		}
		#endregion
		#region GoToPage

		// This is the workhorse that takes us to the next active page
		public void GoToPage(WizardController.ActivePage gotoPage)
		{
			// Navigation is ignored until the constructor creates the controller.
			if (mWizController == null)
				return;

			WizardController.ActivePage oldActivePage = mWizController.getCurrentActivePage();
			// The controller's page is updated before any drawing, so nested calls (to STATUS
			// below, or from LoadInfoAndButtonText) see the new page as current.
			mWizController.setGotoPage(gotoPage);

			WizardController.ActivePage newActivePage = gotoPage;
			if (newActivePage != WizardController.ActivePage.NONE)
			{
				// The old control is left visible when the target is SIGNIN or the old page is
				// FINISH.
				if (oldActivePage != WizardController.ActivePage.FINISH &&
					newActivePage != WizardController.ActivePage.SIGNIN)
				{
					getUserControl(oldActivePage).Visibility = Visibility.Hidden;
				}

				if (newActivePage == WizardController.ActivePage.FINISH)
				{
					ContinueButton.IsEnabled = false;

					OLBUPersistedSettings settings = OLBUPersistedSettings.GetInstance();

					// When no backup has ever been recorded, the window goes to STATUS and shows
					// the Finish dialog centred over the dimmed window. For example, Top 100,
					// Height 600 and a dialog 200 high give a dialog top of 100 + (600 - 200) / 2
					// = 300.
					if (settings.LastBackupTime == DateTime.MinValue)
					{
						// take them to the status page
						this.GoToPage(WizardController.ActivePage.STATUS);

						// pop the open-ended notification about kicking off the next backup.
						var fin = new Finish();
						Opacity = 0.5;
						fin.Top = Top + (Height - fin.Height) / 2;
						fin.Left = Left + (Width - fin.Width) / 2;
						fin.ShowDialog();
						Opacity = 1;
					}
					else
					{
						// verify that need should be able to backup or restore
						bool passedOK = GetInstance().CheckIfReadyToMoveOn();

						// we've just finished something that needed authentication. Since we allow the user to skip updating the
						// schedule, do it now.
						CompleteSetup(InitialBackupTime.Tomorrow, BackupScheduleOverride.LeaveExisting);

						this.GoToPage(WizardController.ActivePage.STATUS);

						WizardControls.StatusPage.CheckIfIBUEngHostisRunningAsSystem();
						GetInstance().StatusControl.SetStatus(false);

						// but what if we didn't write a backup for 24 hours?
						bool byPassStale = OLBUDebugProperties.GetOLBUPropertyBool("ByPassOldBackupWarning", false);
						if (byPassStale == false)
						{
							// Prompts when the last success is more than 24 hours old or the
							// latest attempt is newer than the last success. Example: a success at
							// 08:00 yesterday plus 24 hours is 08:00 today, earlier than a current
							// time of 09:00, so the prompt shows.
							if ((settings.LastSuccessfulBackupTime + new TimeSpan(24, 0, 0)).CompareTo(DateTime.Now) < 0 ||
								settings.LastBackupTime > settings.LastSuccessfulBackupTime)
							{
								var alert = new IDPAlert(IDPAlert.ButtonOptions.YesNo,
									"Last Successful Backup is not up to date",
									"Do you want to backup now?",
									"Choose YES to backup now.\n\nChoose NO to backup at your regular scheduled time.");
								// The dialog closes itself as Cancel after five minutes, and
								// Cancel schedules nothing.
								alert.SetTimeout(IDPAlert.Results.Cancel, new TimeSpan(0, 5, 0));
								alert.SetTracking("BackupOldMsg");
								alert.ShowDialog();
								if (alert.Result == IDPAlert.Results.OK)
								{
									DateTime when = DateTime.Now + new TimeSpan(0, 0, 1);
									// when is computed only for the log; the scheduler gets the
									// same one-second offset.
									IDPSchedulerConfiguration.Instance.ScheduleOneTimeBackup(new TimeSpan(0, 0, 1));
									Logger.WriteToLog("Scheduling makeup backup for: {0}", when, Logger.OLBULogLevel.INFO);
								}
							}
						}
					}
				}
				else
				{
					ContinueButton.IsEnabled = true;
					if (newActivePage == WizardController.ActivePage.STATUS)
					{
						BackButton.Visibility = Visibility.Hidden;
						ContinueButton.Visibility = Visibility.Hidden;

						OLBUPersistedSettings backupConfig = OLBUPersistedSettings.GetInstance();
						// The first notification is scheduled again on every STATUS visit while
						// setup is complete and nothing has been backed up yet.
						if (backupConfig.SetupComplete && backupConfig.LastBackupTime == DateTime.MinValue)
						{
							LegacyOlbuUtils.Instance.ScheduleFirstNotification();
						}
					}
					else
					{
						BackButton.Visibility = Visibility.Visible;
					}
					getUserControl(newActivePage).Visibility = Visibility.Visible;
					// The redirect changes newActivePage, so the final LoadInfoAndButtonText lays
					// out the backup page, not STATUS.
					if (newActivePage == WizardController.ActivePage.STATUS && OneTimeRestoreCancelled)
					{
						// we've just been hapily restoring in the back ground and we want to continue backups.
						OneTimeRestoreCancelled = false;
						getUserControl(newActivePage).Visibility = Visibility.Hidden;
						if (MultiSelect)
							newActivePage = WizardController.ActivePage.BACKUP_MULTIQB;
						else
							newActivePage = WizardController.ActivePage.BACKUP_QB;
						getUserControl(newActivePage).Visibility = Visibility.Visible;
						ContinueButton.Visibility = Visibility.Visible;
					}

					BackButton.IsEnabled = true;
				}
			}
			// For FINISH this runs after the nested GoToPage(STATUS). FINISH matches no branch in
			// LoadInfoAndButtonText, so the STATUS layout stays.
			LoadInfoAndButtonText(newActivePage);
		}

		/// <summary>
		/// On the first call it marks setup complete, saves synchronously, sets SetupComplete
		/// status and schedules the first notification; later calls skip that part. It then
		/// schedules a backup when none is queued or Override is given, and stores the same time in
		/// NextBackupTime for the status page.
		/// </summary>
		public void CompleteSetup(InitialBackupTime when, BackupScheduleOverride shouldOverride)
		{
			OLBUPersistedSettings backupSettings = OLBUPersistedSettings.GetInstance();

			// if this is the first time we setup, we need to log some info and setup the tasks in the task scheduler
			if (backupSettings.SetupComplete == false)
			{
				OLBUViewModel viewModel = OLBUViewModel.Instance;

				// the task scheduler we're using does the scheduling for us, but we'll set the user settings here for now.
				Logger.WriteToLog("Changing settings to SetupComplete", Logger.OLBULogLevel.INFO);
				backupSettings.SetupComplete = true;

				backupSettings.WriteDataToDisk();

				OLBUStatus.GetInstance().SetStatus(new OLBUStatusValue(OLBUStatusCode.SetupComplete));

				LegacyOlbuUtils.Instance.ScheduleFirstNotification();
			}

			// update/create the task scheduler object only if we didn't have a previous task (or if we're being told to override);
			IDPSchedulerConfiguration scheduler = IDPSchedulerConfiguration.Instance;

			DateTime whenBackup = DateTime.MinValue;
			// The out value is overwritten below whenever this branch runs, so only the return
			// value matters here. Example: LeaveExisting with a backup already queued skips
			// scheduling entirely.
			if (scheduler.GetNextScheduledBackup(out whenBackup) == false || shouldOverride == BackupScheduleOverride.Override)
			{
				switch (when)
				{
					case InitialBackupTime.In30Seconds:
						whenBackup = DateTime.Now + new TimeSpan(0, 0, 30);
						break;
					case InitialBackupTime.In5Minutes:
						whenBackup = DateTime.Now + new TimeSpan(0, 5, 0);
						break;
					case InitialBackupTime.Tomorrow:
					default:
						whenBackup = DateTime.Now + new TimeSpan(24, 0, 0);
						break;
				}
				scheduler.ScheduleNextBackup(whenBackup);

				// record this for the status page. We must calculate and store it here so that the status page
				// can show accurate information as soon as the window pops up.
				backupSettings.NextBackupTime = whenBackup;
				backupSettings.WriteDataToDiskAsync();

				Logger.WriteToLog("Scheduling first backup time: {0} {1}", whenBackup.ToShortDateString(), whenBackup.ToShortTimeString(), Logger.OLBULogLevel.INFO);
			}
		}
		#endregion

		#region IsMachineReadyForIDP

		/// <summary>
		/// Runs each diagnostic in typesToCheck, reports progress through the shared delegate when
		/// one is set, and collects the failures into one message. Any failure shows an issues
		/// alert and returns false. A clean run offers a test backup and returns true whatever the
		/// test gives. Each check sleeps 100 ms, so the eight checks block the calling thread for
		/// at least 0.8 s.
		/// </summary>
		private bool IsMachineReadyForIDP()
		{
			bool allclear = true;
			try
			{
				string res = string.Empty;
				int idx = 0;
				StringBuilder sb = new StringBuilder();
				foreach (CSUtils.DiagnosticType t in typesToCheck)
				{
					// For now, I want to assume no issues and just check each category

					if (OnlineBackupManager.updateserverrefreshprogressdelegate != null)
					{
						OnlineBackupManager.updateserverrefreshprogressdelegate("Checking " + DiagTypeDisplayNames[idx] + "...", 0);
					}

					if (CSUtils.RunDiagnostics(t, out res) != CSUtils.Result.Ok)
					{
						// Failure text is flattened and each block is separated by a blank line,
						// giving for example "Memory\r\n<text>\r\n\r\nDisk space\r\n<text>".
						res = res.Replace("\r\n", ""); // remove crlfs as we add our own
						if (sb.Length > 0) { sb.Append("\r\n\r\n"); }
						sb.Append(DiagTypeDisplayNames[idx] + "\r\n");
						sb.Append(res);
					}
					idx++;
					Thread.Sleep(100); // give UI a chance to update
				}
				if (sb.Length > 0)
				{
					if (OnlineBackupManager.updateserverrefreshprogressdelegate != null)
					{
						OnlineBackupManager.updateserverrefreshprogressdelegate("System check Completed- Issues found", 0);
					}

					var alert = new IDPAlert(IDPAlert.ButtonOptions.Close,
						"Issues found", "We found issues, IDP may not run properly", sb.ToString());
					alert.SetTracking("IsMachineReadyForIDPIssuesFound");
					// The issues alert closes itself as OK after one minute. The question below
					// defaults to Cancel on timeout, so no test backup runs unattended.
					alert.SetTimeout(IDPAlert.Results.OK, new TimeSpan(0, 1, 0));
					alert.ShowDialog();
					allclear = false;
				}
				else
				{
					if (OnlineBackupManager.updateserverrefreshprogressdelegate != null)
					{
						OnlineBackupManager.updateserverrefreshprogressdelegate("System check Completed- No issues found", 0);
					}

					var alert = new IDPAlert(IDPAlert.ButtonOptions.YesNo,
						"System check completed",
						"No issues found",
						"Would you like to run a test backup (this can take 1 to 2 minutes)?"
					);
					alert.SetTracking("TestBackupAsk");
					alert.SetTimeout(IDPAlert.Results.Cancel, new TimeSpan(0, 1, 0));
					alert.ShowDialog();

					if (alert.Result == IDPAlert.Results.OK)
					{
						if (OnlineBackupManager.updateserverrefreshprogressdelegate != null)
						{
							OnlineBackupManager.updateserverrefreshprogressdelegate("Running test backup", 0);
						}

						string text = "Test backup successful.";
						uint testResult = OnlineBackupManager.GetInstance().TestBackup(true, null, null);
						// A TestBackup result of zero counts as success. Any other value is
						// reported as a failure and appended to the tracking name.
						if (testResult != 0)
						{
							text = "Test backup failed.";
						}
						var testAlert = new IDPAlert("Test backup completed", text, string.Empty);
						testAlert.SetTracking("TestBackupComplete" + testResult.ToString());
						testAlert.SetTimeout(IDPAlert.Results.OK, new TimeSpan(0, 1, 0));
						testAlert.ShowDialog();

						if (OnlineBackupManager.updateserverrefreshprogressdelegate != null)
						{
							OnlineBackupManager.updateserverrefreshprogressdelegate(text, 0);
						}
					}
				}
			}
			catch (Exception ex)
			{
				// The exception is logged and the current allclear is returned; it is still true
				// unless the issues alert had been reached.
				Logger.WriteToLog("Exception in IsMachineReadyForIDP", ex);
			}

			return allclear;
		}
		#endregion

		#region CancelButton_Click

		private void CancelButton_Click(object sender, RoutedEventArgs e)
		{
            // Close goes through Window_Closing, which hides the window instead while
            // WizardShowing is true.
            Close();
		}
		#endregion

		#region BackButton_Click

		/// <summary>
		/// Mirrors ContinueButton_Click for the BACK action: reaching STATUS disables Back, and
		/// NONE leaves the visible page as it is.
		/// </summary>
		private void BackButton_Click(object sender, RoutedEventArgs e)
		{
			WizardController.ActivePage oldActivePage = mWizController.getCurrentActivePage();

			WizardController.ActivePage newActivePage = WizardController.ActivePage.NONE;

			newActivePage = mWizController.getNextActivePage(WizardController.Action.BACK);

			if (newActivePage != WizardController.ActivePage.NONE)
			{
				getUserControl(oldActivePage).Visibility = Visibility.Hidden;

				if (newActivePage == WizardController.ActivePage.STATUS)
				{
					BackButton.IsEnabled = false;
				}

				getUserControl(newActivePage).Visibility = Visibility.Visible;
				ContinueButton.IsEnabled = true;
			}
			LoadInfoAndButtonText(newActivePage);
		}
		#endregion

		#region Window_Closing

		// we override this here so that we can keep the window alive (because the OLBUMaintWindow is cached), and we 
		// can avoid inadvertant unloading.
		public void Window_Closing(object sender, CancelEventArgs e)
		{
			// Hiding keeps the single window and its cached controls alive for later showings.
			// Once WizardShowing is false the close goes ahead.
			if (WizardShowing)
			{
				e.Cancel = true;
				this.Hide();
			}
		}

        /// <summary>
        /// We maintain a single instance of this window while we are running.  The page 
        /// stays alive to handle:
        /// 1. Automated backups (which might repeat in the middle of the night)
        /// 2. One time restores (mounting a remote volume might take several seconds to handle, and then the 
        ///     window will redraw)
        ///     
        /// Each time the user clicks on the tray icon (or it is shown because of an alert), the popout (this form)
        /// is shown again.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
   		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
		}
		#endregion

		#region KeepMostRecentChoice_Checked

		private void KeepMostRecentChoice_Checked(object sender, RoutedEventArgs e)
		{
		}
		#endregion

		#region BackupCenterButton_Click

		private void BackupCenterButton_Click(object sender, RoutedEventArgs e)
		{
			// Leaves the restore panel for the wizard panel and clears the restore mode;
			// CancelRestoreButton_Click does the same.
			RestoreMode = RestoreStatus.None;
			WizardScreenPanel.Visibility = Visibility.Visible; // Show WizardScreenPanel
			RestoreScreenPanel.Visibility = Visibility.Collapsed; //Hide RestoreScreenPanel
		}
		#endregion

		#region CancelRestoreButton_Click

		private void CancelRestoreButton_Click(object sender, RoutedEventArgs e)
		{
			RestoreMode = RestoreStatus.None;
			WizardScreenPanel.Visibility = Visibility.Visible; // Show WizardScreenPanel
			RestoreScreenPanel.Visibility = Visibility.Collapsed; //Hide RestoreScreenPanel
		}
		#endregion

		#region RestoreNowButton_Click

		private void RestoreNowButton_Click(object sender, RoutedEventArgs e)
		{
			// The chosen files and revisions go on to the location screen, which starts the restore.
			RestoreScreenPanel.Visibility = Visibility.Collapsed;
			RestoreLocationScreenPanel.Visibility = Visibility.Visible;
		}
		#endregion

		#region Window_KeyDown

		private void Window_KeyDown(object sender, KeyEventArgs e)
		{
			// Ctrl+D opens the diagnostics window. The Ctrl state comes from s_ctrlDown, which
			// KeyDown and KeyUp maintain, not from the keyboard's modifier state.
			if (e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl)
			{
				s_ctrlDown = true;
				return;
			}
			else
			{
				if (s_ctrlDown == true)
				{
					if (e.Key == Key.D)
					{
						e.Handled = true;
						OnlineBackup.DiagnosticsWindow.ShowWindow();
					}
				}
			}
		}

		private void Window_KeyUp(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl)
			{
				s_ctrlDown = false;
				return;
			}
		}
		#endregion

		#region GetSystemIcon

		/// <summary>
		/// Same conversion as GetIconResource but with no null check, so myicon must not be null.
		/// </summary>
		public BitmapSource GetSystemIcon(System.Drawing.Icon myicon)
		{
			System.Drawing.Icon sysicon = (System.Drawing.Icon)myicon;
			ImageSource iconSource =
				System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(sysicon.Handle,
				System.Windows.Int32Rect.Empty,
				System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());

			return (BitmapSource)iconSource;
		}
		#endregion

		#region VerifySignupIsCompleteAndContinue

		/// <summary>
		/// Forces an entitlement read, completes setup with a next-day schedule unless one exists,
		/// and resets tracking for a new user. It returns true only if CheckIfReadyToMoveOn passes.
		/// On success it routes to STATUS for a pending one-time restore, or else to the multi-QB
		/// or QB backup page according to MultiSelect.
		/// </summary>
		public bool VerifySignupIsCompleteAndContinue()
		{
			bool rtn = false;

			// determine what to do with multiple qb's.
			if (CreateAuthentication(false))
			{
				// schedule the next backup from the user's entitlement, since these settings have changed.
				CompleteSetup(InitialBackupTime.Tomorrow, BackupScheduleOverride.LeaveExisting);

				OnlineBackup.Utilities.BackupTrackingUtils.InitializeForNewUser();

				if (CheckIfReadyToMoveOn())
				{
					rtn = true;

					if (Program.Args.m_startedBy == Program.StartedBy.kIDPViaSubcriptionAlert)
						OmnitureTracking.trackEvent(OmnitureTracking.EventToTrack.Activation, OnlineBackup.Utilities.OmnitureTracking.EventToTrackResult.Success, OmnitureTracking.EventToTrack.SubscriptionBalloonAlert.ToString());

					if (OLBUViewModel.Instance.SetupOneTimeRestore == true)
					{
						// If we're doing a restore, we should be at the STATUS page already
						if (mWizController.getCurrentActivePage() != WizardController.ActivePage.STATUS)
							GoToPage(WizardController.ActivePage.STATUS);

						OmnitureTracking.trackEvent(OmnitureTracking.EventToTrack.Activation, OmnitureTracking.EventToTrackResult.Success, "Reactivate");
					}
					else if (MultiSelect)
					{
						GoToPage(WizardController.ActivePage.BACKUP_MULTIQB);
						OmnitureTracking.trackEvent(OmnitureTracking.EventToTrack.Activation, OmnitureTracking.EventToTrackResult.Success, "EntirePC");
					}
					else
					{
						GoToPage(WizardController.ActivePage.BACKUP_QB);
						OmnitureTracking.trackEvent(OmnitureTracking.EventToTrack.Activation, OmnitureTracking.EventToTrackResult.Success, "QBOnly");
					}
				}
			}
			return rtn;
		}
		#endregion

		#region Hyperlink_RequestNavigate

		/// <summary>
		/// Shows the plan-change dialog centred over the dimmed window. Its URL is the change-plan
		/// base followed by DBid, or empty when DBid is null. The entitlement is read from cache
		/// before the dialog and forced after it; if the two match, nothing else happens.
		/// </summary>
		private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
		{
			WizardControls.UpgradeDowngrade upgradeDowngrade = new WizardControls.UpgradeDowngrade();

			Opacity = 0.5;

			upgradeDowngrade.Top = GetInstance().Top + (GetInstance().Height - upgradeDowngrade.Height) / 2;
			upgradeDowngrade.Left = GetInstance().Left + (GetInstance().Width - upgradeDowngrade.Width) / 2;

			upgradeDowngrade.Focus();

			StringBuilder fullUrlBuilder = new StringBuilder();
			String dbid = (OLBUPersistedSettings.GetInstance()).DBid;
			if (dbid != null)
			{
				fullUrlBuilder.Append(OAuthHelper.OAuthSettings.Settings.URL_CHANGE_PLAN);
				fullUrlBuilder.Append(dbid);
			}
			upgradeDowngrade.Url = fullUrlBuilder.ToString();
		
			OnlineBackupEntitlements entitlemenBeforeUpdate = OnlineBackupManager.GetInstance().GetUserEntitlement(OnlineBackupManager.EntitlementCheck.UseCachedValue);

			upgradeDowngrade.ShowDialog();

			OnlineBackupEntitlements entitlementAfterUpdate = OnlineBackupManager.GetInstance().GetUserEntitlement(OnlineBackupManager.EntitlementCheck.ForceRead);

			Opacity = 1;

			// Example: a cached EntirePC before and FenriVexOnly after counts as a change, so data
			// is purged and the QB page is shown.
			if (entitlementAfterUpdate == entitlemenBeforeUpdate)
				return;

			OnlineBackupManager backupManager = OnlineBackupManager.GetInstance();
			// The flags change only when authentication is complete; Unknown matches no case and
			// leaves them as they were.
			if (backupManager.IsAuthenticationComplete())
			{
				OnlineBackupEntitlements userEntitlement = entitlementAfterUpdate;

				switch (userEntitlement)
				{
					case OnlineBackupEntitlements.FenriVexOnly:
						MultiSelect = false;
						QBOnly = true;
						// A downgrade to FenriVexOnly purges data before showing the
						// FenriVex-only page.
						OnlineBackupManager.GetInstance().purgeDataOnDowngrade();
						GoToPage(WizardController.ActivePage.BACKUP_QB);
						break;
					case OnlineBackupEntitlements.EntirePC:
						MultiSelect = true;
						QBOnly = false;
						GoToPage(WizardController.ActivePage.BACKUP_MULTIQB);
						break;
					case OnlineBackupEntitlements.MultiPC:
						MultiSelect = true;
						QBOnly = false;
						GoToPage(WizardController.ActivePage.BACKUP_MULTIQB);
						break;
				}
			}
		}
		#endregion


	}
}
