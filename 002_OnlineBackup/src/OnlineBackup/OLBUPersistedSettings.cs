/*
 * Keeps the backup program's persisted settings in one process-wide instance that is loaded on
 * first use and saved on demand. A few values live under a per-user registry key: the setup flag,
 * the outage expression, the backup and expiry times, and the last status. The rest go into one
 * XML document, stored twice, as a v2 stream and a v1 stream, each written with its own encryption
 * type. Loading clears every field, reads the registry, then tries v2 and falls back to v1; it
 * deletes a stream that cannot be read or parsed, and resets setup when bytes were read but no
 * copy parsed. Saving runs through WriteDataToDisk under the same lock as loading, called
 * directly, from a status change or through a batching async wrapper.
 */
using System;
using System.IO;
using System.Xml;
using System.Windows.Forms;
using System.Threading;
using OnlineBackup.Utilities;
using OnlineBackup.QB_Comm;
using Microsoft.Win32;

namespace OnlineBackup
{
	/// <summary>
	/// The constructor is private, so GetInstance is the only way to get this object; every caller
	/// works on the one shared set of fields.
	/// </summary>
	public class OLBUPersistedSettings
	{
		/// <summary>
		/// The registry time values are written in this fixed format, with two spaces between date
		/// and time, but ReadOLBURegistrySettings reads them back with DateTime.Parse rather than
		/// with this pattern.
		/// </summary>
		private const string OurDateFormat = "MM/dd/yyyy  h:mm:ss tt";

		/// <summary>
		/// Created lazily by GetInstance and never replaced afterwards.
		/// </summary>
		private static OLBUPersistedSettings s_this;
		/// <summary>
		/// Counts async write requests that are still pending: each WriteDataToDiskAsync call
		/// increments it and each pool worker decrements it, and only a worker that takes it to
		/// zero or below writes.
		/// </summary>
		private int m_writeCounter;
		/// <summary>
		/// Shared by PopulateFromDisk and WriteDataToDisk, so a save never runs while the fields
		/// are being cleared and reloaded.
		/// </summary>
		private object m_readWriteLock = new object();

		#region Setters and getters
		#region Fields

		//Default Settings for the application
		private DateTime m_lastBackupTime = DateTime.MinValue;
		/// <summary>
		/// Each field starts at a sentinel (MinValue, Zero, null, -1 or Unknown), and ClearData
		/// restores the same sentinels. WriteDataToDisk leaves out any XML element whose field
		/// still holds its sentinel, so a missing element reads back as the default.
		/// </summary>
		private DateTime m_lastSuccessfulBackupTime = DateTime.MinValue;
		private DateTime m_subscriptionExpirationDate = DateTime.MinValue;
		private DateTime m_rescheduledBackup = DateTime.MinValue;
		private DateTime m_nextBackupTime = DateTime.MinValue;
		private TimeSpan m_timeBetweenBackups = TimeSpan.Zero;
		
		private string m_dbID;
		private string m_symantecRequestToken;
		private string m_iPPrequestToken;
		private string m_iPPrequestTokenSecret;
		private string m_iPPaccessToken;
		private string m_iPPaccessTokenSecret;
		private string m_symantecUserToken;
		
		/// <summary>
		/// Stays false until the first PopulateFromDisk finishes. Until then WriteDataToDisk
		/// updates only the registry and skips the XML streams, so the default field values cannot
		/// overwrite stored settings that were never loaded.
		/// </summary>
		private bool dataHasBeenRead = false;
		/// <summary>
		/// Directory handed to the component storage whenever the v1 or v2 settings stream is
		/// opened or deleted.
		/// </summary>
		private string m_workPath;

		/// <summary>
		/// Persisted in the registry, not in the XML file; it is also mirrored to the expression
		/// evaluator as Y or N.
		/// </summary>
		private bool m_setupcomplete = false;
		private string m_outageExpression = string.Empty;

		/// <summary>
		/// Persisted in the registry as the enum's integer value, except for Success, which is
		/// stored by removing the value.
		/// </summary>
		private OLBUStatusCode m_lastBackupStatus = OLBUStatusCode.UnknownState;
		
		private OnlineBackupEntitlements m_currentEntitlement = OnlineBackupEntitlements.Unknown;
		private DateTime m_lastSurveyTime = DateTime.MinValue;
		private DateTime m_lastSurveyEligibilityCheckTime = DateTime.MinValue;
		private System.Version m_lastIDPVersion = new System.Version();
		private DateTime m_lastActiveUse = DateTime.MinValue;
		/// <summary>
		/// -1 means not yet assigned; ParsePersistentSettings replaces a missing or -1 value with a
		/// random number from 0 to 99.
		/// </summary>
		private int m_sampleCell = -1;
		/// <summary>
		/// -1 means not yet assigned; parsing turns a missing or -1 value into 1.
		/// </summary>
		private int m_attachDocs = -1;
		private bool m_userNotifiedForLegacySubscription = false;
		private bool m_oneTimeMsgOptedOut_LegacyNotification = false;

		private DateTime m_lastSuccessfulBackup = DateTime.MinValue;
		private DateTime m_lastBackupReportTime = DateTime.MinValue;
		/// <summary>
		/// -1 marks a counter that was never stored; once parsing reaches these steps, it turns -1
		/// into 0.
		/// </summary>
		private int m_backupAttemptsSinceLastSuccessfulBackup = -1;
		private int m_partialSuccessCount = -1;

		private DateTime m_lastEntitlementCheck = DateTime.MinValue;
		/// <summary>
		/// Unlike the other counters, this one defaults to 0, and 0 is also the value left out of
		/// the file.
		/// </summary>
		private int m_entitlementCheckDeferredCount = 0;

		/// <summary>
		/// A default Version prints as "0.0", so it is never an empty string.
		/// </summary>
		private System.Version m_qbVersion = new System.Version();
		
		private DateTime m_lastExceptionUploadLogTime = DateTime.MinValue;
		
		private string m_qbLicenseNumber = null;
		private string m_qbEmail = null;
		private string m_userLogin = null;
		private string m_userName = null;
		private string m_userEmail = null;
		#endregion
		
		#region Fields Accessors

		/// <summary>
		/// Becomes true after the first completed PopulateFromDisk; ClearData does not reset it.
		/// </summary>
		public bool DataHasBeenRead
		{
			get
			{
				return this.dataHasBeenRead;
			}
		}

		/// <summary>
		/// The setters on these properties change memory only. Nothing reaches the registry or the
		/// streams until WriteDataToDisk runs.
		/// </summary>
		public bool SetupComplete
		{
			get
			{
				return this.m_setupcomplete;
			}

			set
			{
				this.m_setupcomplete = value;
			}
		}

		/// <summary>
		/// Kept in the registry; an empty value deletes the registry entry on the next write.
		/// </summary>
		public string OutageExpression
		{
			get
			{
				return this.m_outageExpression;
			}

			set
			{
				this.m_outageExpression = value;
			}
		}

		/// <summary>
		/// Kept in the XML file; a null value leaves the element out.
		/// </summary>
		public string DBid
		{
			get 
			{
				return this.m_dbID;
			}

			set 
			{
				this.m_dbID = value;
			}
		}

		//This maintains the time at which last backup was attempted
		public DateTime LastBackupTime
		{
			get
			{
				return this.m_lastBackupTime;
			}

			set
			{
				this.m_lastBackupTime =value;
			}
		}

		//This maintains the time at which last backup was successfully made
		public DateTime LastSuccessfulBackupTime
		{
			get
			{
				return this.m_lastSuccessfulBackupTime;
			}

			set
			{
				this.m_lastSuccessfulBackupTime =value;
			}
		}

		//This maintains the subscription expiration date
		public DateTime SubscriptionExpirationDate
		{
			get
			{
				return this.m_subscriptionExpirationDate;
			}

			set
			{
				this.m_subscriptionExpirationDate =value;
			}
		}

		/// <summary>
		/// Kept in the registry alongside the other backup times; MinValue deletes the entry on the
		/// next write.
		/// </summary>
		public DateTime RescheduledBackup
		{
			get
			{
				return this.m_rescheduledBackup;
			}

			set
			{
				this.m_rescheduledBackup =value;
			}
		}

		//This is the token we get after an /idp/authenticate call to Symantec
		public string SymantecRequestToken
		{
			get
			{
				return this.m_symantecRequestToken;
			}

			set
			{
				this.m_symantecRequestToken = value;
			}
		}

		//This is the token we get after decrypting the token recieved from Symantec
		public string SymantecUserToken
		{
			get
			{
				return this.m_symantecUserToken;
			}

			set
			{
				this.m_symantecUserToken = value;
			}
		}

		/// <summary>
		/// This is the request token we get after an OAuth call to IPP machine
		/// </summary>
		public string IPPRequestToken
		{
			get
			{
				return this.m_iPPrequestToken;
			}

			set
			{
				this.m_iPPrequestToken = value;
			}
		}

		/// <summary>
		/// Kept in the XML file; only a null secret is left out, so an empty one is still written.
		/// </summary>
		public string IPPRequestTokenSecret
		{
			get
			{
				return this.m_iPPrequestTokenSecret;
			}

			set
			{
				this.m_iPPrequestTokenSecret = value;
			}
		}

		/// <summary>
		/// This is the access token we get after an OAuth call to IPP machine
		/// </summary>
		public string IPPAccessToken
		{
			get
			{
				return this.m_iPPaccessToken;
			}

			set
			{
				this.m_iPPaccessToken = value;
			}
		}

		public string IPPAccessTokenSecret
		{
			get
			{
				return this.m_iPPaccessTokenSecret;
			}

			set
			{
				this.m_iPPaccessTokenSecret = value;
			}
		}

		//This is the time for next backup to be automatically made
		public DateTime NextBackupTime
		{
			get
			{
				return this.m_nextBackupTime;
			}

			set
			{
				this.m_nextBackupTime =value;
			}
		}

		//This is the time interval between two successive backups
		public TimeSpan IntervalBetweenBackups
		{
			get
			{
				return this.m_timeBetweenBackups;
			}

			set
			{
				this.m_timeBetweenBackups =value;
			}
		}
		
		/// <summary>
		/// OnStatusChange sets this itself and then saves at once; setting it from anywhere else
		/// does not save.
		/// </summary>
		public OLBUStatusCode LastBackupStatus
		{
			get
			{
				return this.m_lastBackupStatus;
			}

			set
			{
				this.m_lastBackupStatus = value;
			}
		}
		
		/// <summary>
		/// Stored as the member name and read back with Enum.Parse. A stored name that matches no
		/// member throws, and the whole parse then counts as failed.
		/// </summary>
		public OnlineBackupEntitlements CurrentEntitlement
		{
			get
			{
				return this.m_currentEntitlement;
			}

			set
			{
				this.m_currentEntitlement = value;
			}
		}

		public bool UserNotifiedForLegacySubscription
		{
			get
			{
				return this.m_userNotifiedForLegacySubscription;
			}

			set
			{
				this.m_userNotifiedForLegacySubscription = value;
			}
		}

		public bool OneTimeMsgOptedOut_LegacyNotification
		{
			get
			{
				return this.m_oneTimeMsgOptedOut_LegacyNotification;
			}
			set
			{
				this.m_oneTimeMsgOptedOut_LegacyNotification = value;
			}
		}

		public DateTime LastSurveyTime
		{
			get
			{
				return m_lastSurveyTime;
			}
			set
			{
				m_lastSurveyTime = value;
			}
		}

		public DateTime LastSurveyEligibilityCheckTime
		{
			get
			{
				return this.m_lastSurveyEligibilityCheckTime;
			}
			set
			{
				this.m_lastSurveyEligibilityCheckTime = value;
			}
		}

		public System.Version LastIDPVersion
		{
			get
			{
				return m_lastIDPVersion;
			}
			set
			{
				m_lastIDPVersion = value;
			}
		}

		public DateTime LastActiveUse
		{
			get
			{
				return m_lastActiveUse;
			}
			set
			{
				m_lastActiveUse = value;
			}
		}
		
		/// <summary>
		/// Holds 0 to 99 once loaded. The value reaches the expression evaluator as UserCell only
		/// during parsing, so setting it here does not update that parameter.
		/// </summary>
		public int SampleCell
		{
			get
			{
				return m_sampleCell;
			}
			set
			{
				m_sampleCell = value;
			}
		}

		/// <summary>
		/// Set to 1 after a parse unless the file held another value; 0 is kept as stored.
		/// </summary>
		public int IncludeAttachDocs
		{
			get
			{
				return m_attachDocs;
			}
			set
			{
				m_attachDocs = value;
			}
		}

		public DateTime LastBackupReportTime
		{
			get
			{
				return m_lastBackupReportTime;
			}
			set
			{
				m_lastBackupReportTime = value;
			}
		}

		public int BackupAttemptsSinceLastSuccessfulBackup
		{
			get
			{
				return m_backupAttemptsSinceLastSuccessfulBackup;
			}
			set
			{
				m_backupAttemptsSinceLastSuccessfulBackup = value;
			}
		}

		/// <summary>
		/// 0 or more once a parse reaches the counter steps, and -1 before that.
		/// </summary>
		public int PartialSuccessCount
		{
			get
			{
				return m_partialSuccessCount;
			}
			set
			{
				m_partialSuccessCount = value;
			}
		}
		
		/// <summary>
		/// Backed by m_lastEntitlementCheck and stored in the XML file only when it is not
		/// MinValue.
		/// </summary>
		public DateTime LastEntitlementCheckDate
		{
			get
			{
				return m_lastEntitlementCheck;
			}
			set
			{
				m_lastEntitlementCheck = value;
			}
		}

		public int EntitlementCheckDeferredCount
		{
			get
			{
				return m_entitlementCheckDeferredCount;
			}
			set
			{
				m_entitlementCheckDeferredCount = value;
			}
		}
		
		/// <summary>
		/// Published to the expression evaluator only when read from the file, not when set through
		/// this property.
		/// </summary>
		public System.Version QBVersion
		{
			get
			{
				return m_qbVersion;
			}
			set
			{
				m_qbVersion = value;
			}
		}

		public string QBLicenseNumber
		{
			get
			{
				return (m_qbLicenseNumber);
			}
			set
			{
				m_qbLicenseNumber = value;
			}
		}
		/// <summary>
		/// Also filled from the QB settings object whenever a QBActionReceived event arrives with a
		/// non-empty email.
		/// </summary>
		public string QBEmail
		{
			get
			{
				return(m_qbEmail);
			}
			set
			{
				m_qbEmail = value;
			}
		}

		public string UserName
		{
			get { return (m_userName); }
			set { m_userName = value; }
		}

		public string UserEmail
		{
			get { return (m_userEmail); }
			set { m_userEmail = value; }
		}

		public string UserLogin
		{
			get { return (m_userLogin); }
			set { m_userLogin = value; }
		}

		/// <summary>
		/// Kept in the XML file; MinValue leaves the element out.
		/// </summary>
		public DateTime LastExceptionUploadLogTime
		{
			get
			{
				return m_lastExceptionUploadLogTime;
			}
			set
			{
				m_lastExceptionUploadLogTime = value;
			}
		}
		
		#endregion
		#endregion

		/// <summary>
		/// The first call builds the instance from the working-path constant. That call runs the
		/// whole load on the caller's thread: registry access, stream reads, possible stream
		/// deletion and possibly a modal message box.
		/// </summary>
		public static OLBUPersistedSettings GetInstance()
		{
			if (s_this == null)
			{
				s_this = new OLBUPersistedSettings(OnlineBackupConstants.WorkingPath);
			}

			return s_this;
		}

		/// <summary>
		/// Handles data received from QBActionHandler, before this point, this class has querried most of the Online
		/// backup settings and has initialized properties. Here we need to check if QBActionHandler has fetched any
		/// QB properties. If so, this event handler will persist those properties
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void QBActionHandler_QBDataReceived(object sender, QBActionHandler.QBActionReceivedArgs e)
		{
			// Only a non-empty email replaces the stored one, and the new value stays in memory
			// until the next write.
			QBSettings qbSettings = QBSettings.GetInstance();
			if (!string.IsNullOrEmpty(qbSettings.Email))
			{
				QBEmail = qbSettings.Email;
			}
		}

		/// <summary>
		/// PopulateFromDisk runs before both event subscriptions, so OnStatusChange is not yet
		/// attached while the first load sets the status.
		/// </summary>
		private OLBUPersistedSettings(string storageLocation)
		{
			this.m_workPath = storageLocation;
			//Populate the class from the existing settings
			PopulateFromDisk();

			// subscribe to QBActionReceived event
			QBActionHandler.QBActionReceived += QBActionHandler_QBDataReceived;
			OLBUStatus.StatusChanged += OnStatusChange;
		}

		/// <summary>
		/// Each call bumps the counter and queues one pool worker; the counter value is passed
		/// along only so the log can number the writer.
		/// </summary>
		public void WriteDataToDiskAsync()
		{
			//First increment the m_writeCounter
			m_writeCounter++;

			Logger.WriteToLog("Async writer #{0}", m_writeCounter.ToString(), Logger.OLBULogLevel.TRACE);

			ThreadPool.QueueUserWorkItem(new WaitCallback(thread_WriteToDisk), m_writeCounter);
		}

		private void thread_WriteToDisk(object state)
		{
			try
			{
				// The counter value at the time the work was queued, used only in the log messages
				// below.
				int stateValue = (int)state;

				// Example: three quick calls raise the counter to 3. Two workers take it to 2 and
				// 1 and skip, and the last one reaches 0 and writes, so a burst of requests ends
				// in a single write of the latest fields.
				if ((--m_writeCounter) <= 0)
				{
					WriteDataToDisk();
				}
				else
				{
					Logger.WriteToLog("Skipping async writer #{0}, current count: {1}", stateValue, m_writeCounter, Logger.OLBULogLevel.TRACE);
				}
			}
			catch(Exception e)
			{
				// Exceptions are logged here so that a failed save is not thrown on a pool thread.
				Logger.WriteToLog("Error writing to disk", e);
			}

		}

		/// <summary>
		/// Writes the registry values first, then builds one XML document in memory and stores its
		/// bytes in the v2 stream and then in the v1 stream, all while holding the read/write lock.
		/// </summary>
		public void WriteDataToDisk()
		{
			Logger.WriteToLog("Writing data to disk", Logger.OLBULogLevel.INFO);

			lock(m_readWriteLock)
			{
				// write any Online Backup settings held in the registry
				WriteOLBURegistrySettings();

				// Before the first load only the registry is written, because the XML fields still
				// hold defaults that would replace the stored file.
				if(!dataHasBeenRead)
				{
					return;
				}

				// The XML is built in memory so that the same bytes can be handed to both stream
				// writes.
				MemoryStream outputStream = new MemoryStream();
				
				try
				{
					//Create the xml doc
					XmlTextWriter xtw = new XmlTextWriter(outputStream,System.Text.Encoding.Default);
					XmlDocument xmlDoc = new XmlDocument();
					XmlElement root = xmlDoc.CreateElement(OnlineBackupXmlConstants.OLBUSettingsRootElement);
					xmlDoc.AppendChild(root);
					//Write universally required elements

					//Write dbid
					if (m_dbID != null)
					{
						// These token strings are skipped only when null. From the license number
						// onward, empty strings are skipped as well.
						XmlElement dbIDelement = xmlDoc.CreateElement(OnlineBackupXmlConstants.DBIDElement);
						dbIDelement.InnerText = m_dbID;
						root.AppendChild(dbIDelement);
					}
				
					//Write Symantec Request Token
					if (m_symantecRequestToken != null)
					{
						XmlElement symantecRequestTokenElement = xmlDoc.CreateElement(OnlineBackupXmlConstants.SymantecRequestTokenElement);
						symantecRequestTokenElement.InnerText = m_symantecRequestToken;
						root.AppendChild(symantecRequestTokenElement);
					}

					// write symantecUserToken value
					if (m_symantecUserToken != null)
					{
						XmlElement symantecUserTokenTokenElement = xmlDoc.CreateElement(OnlineBackupXmlConstants.SymantecUserTokenTokenElement);
						symantecUserTokenTokenElement.InnerText = m_symantecUserToken;
						root.AppendChild(symantecUserTokenTokenElement);
					}

					// write IPPRequestToken value
					if (m_iPPrequestToken != null)
					{
						XmlElement iPPRequestTokenElement = xmlDoc.CreateElement(OnlineBackupXmlConstants.IPPRequestTokenElement);
						iPPRequestTokenElement.InnerText = m_iPPrequestToken;
						root.AppendChild(iPPRequestTokenElement);
					}

					// write IPPRequestTokenSecret value
					if (m_iPPrequestTokenSecret != null)
					{
						XmlElement iPPRequestTokenSecretElement = xmlDoc.CreateElement(OnlineBackupXmlConstants.IPPRequestTokenSecretElement);
						iPPRequestTokenSecretElement.InnerText = m_iPPrequestTokenSecret;
						root.AppendChild(iPPRequestTokenSecretElement);
					}

					// write IPPAccessToken value
					if (m_iPPaccessToken != null)
					{
						XmlElement iPPAccessTokenElement = xmlDoc.CreateElement(OnlineBackupXmlConstants.IPPAccessTokenElement);
						iPPAccessTokenElement.InnerText = m_iPPaccessToken;
						root.AppendChild(iPPAccessTokenElement);
					}

					// write IPPAccessTokenSecret value
					if (m_iPPaccessTokenSecret != null)
					{
						XmlElement iPPAccessTokenSecretElement = xmlDoc.CreateElement(OnlineBackupXmlConstants.IPPAccessTokenSecretElement);
						iPPAccessTokenSecretElement.InnerText = m_iPPaccessTokenSecret;
						root.AppendChild(iPPAccessTokenSecretElement);
					}

					// write NextBackupTime value
					if (m_nextBackupTime != DateTime.MinValue)
					{
						XmlElement nextBackupTime = xmlDoc.CreateElement(OnlineBackupXmlConstants.NextBackupTimeElement);
						// DateTime.ToString here and DateTime.Parse on reading both use the
						// current culture, unlike the fixed format used for the registry.
						nextBackupTime.InnerText = m_nextBackupTime.ToString();
						root.AppendChild(nextBackupTime);
					}

					// write backup interval time
					if (m_timeBetweenBackups != TimeSpan.Zero)
					{
						XmlElement backupIntervalTime = xmlDoc.CreateElement(OnlineBackupXmlConstants.BackupIntervalElement);
						// TimeSpan.ToString gives text such as "1.00:00:00" for one day, which
						// TimeSpan.Parse reads back as the same interval.
						backupIntervalTime.InnerText = m_timeBetweenBackups.ToString();
						root.AppendChild(backupIntervalTime);
					}

					if(m_currentEntitlement != OnlineBackupEntitlements.Unknown)
					{
						XmlElement userEntitlement = xmlDoc.CreateElement(OnlineBackupXmlConstants.CurrentEntitlementElement);
						// Writes the member name, which is what Enum.Parse expects on reading.
						userEntitlement.InnerText = m_currentEntitlement.ToString();
						root.AppendChild(userEntitlement);
					}
					
					// Flags are written only when true; a false flag is left out and reads back as
					// false.
					if(m_userNotifiedForLegacySubscription)
					{
						XmlElement userNotified = xmlDoc.CreateElement(OnlineBackupXmlConstants.UserNotifiedForLegacySubscribeElement);
						userNotified.InnerText = m_userNotifiedForLegacySubscription.ToString();
						root.AppendChild(userNotified);
					}

					if (m_oneTimeMsgOptedOut_LegacyNotification)
					{
						XmlElement userNotified = xmlDoc.CreateElement(OnlineBackupXmlConstants.LegacyNotificationOptOutElement);
						userNotified.InnerText = m_oneTimeMsgOptedOut_LegacyNotification.ToString();
						root.AppendChild(userNotified);
					}

					if (m_lastSurveyTime != DateTime.MinValue)
					{
						XmlElement lastSurveyElement = xmlDoc.CreateElement(OnlineBackupXmlConstants.LastSurveyTimeElement);
						lastSurveyElement.InnerText = m_lastSurveyTime.ToString();
						root.AppendChild(lastSurveyElement);
					}

					// A default Version prints as "0.0", so this element appears in every write
					// and reads back as version 0.0.
					if (!String.IsNullOrEmpty(m_lastIDPVersion.ToString()))
					{
						XmlElement idpVersionElement = xmlDoc.CreateElement(OnlineBackupXmlConstants.LastIDPVersionElement);
						idpVersionElement.InnerText = m_lastIDPVersion.ToString();
						root.AppendChild(idpVersionElement);
					}

					if (m_lastActiveUse != DateTime.MinValue)
					{
						XmlElement lastActiveElement = xmlDoc.CreateElement(OnlineBackupXmlConstants.LastActiveUseElement);
						lastActiveElement.InnerText = m_lastActiveUse.ToString();
						root.AppendChild(lastActiveElement);
					}

					// A -1 value is left out. After a load that happens only when no stream was
					// parsed or parsing stopped before the sample-cell step.
					if (m_sampleCell != -1)
					{
						XmlElement sampleCellElement = xmlDoc.CreateElement(OnlineBackupXmlConstants.SampleCellElement);
						sampleCellElement.InnerText = m_sampleCell.ToString();
						root.AppendChild(sampleCellElement);
					}

					if (m_attachDocs != -1)
					{
						XmlElement attachDocsElement = xmlDoc.CreateElement(OnlineBackupXmlConstants.AttachDocsElement);
						attachDocsElement.InnerText = m_attachDocs.ToString();
						root.AppendChild(attachDocsElement);
					}

					if (m_lastSuccessfulBackup != DateTime.MinValue)
					{
						XmlElement lastSuccessBackupElement = xmlDoc.CreateElement(OnlineBackupXmlConstants.LastBackupSuccessElement);
						lastSuccessBackupElement.InnerText = m_lastSuccessfulBackup.ToString();
						root.AppendChild(lastSuccessBackupElement);
					}

					if (m_lastBackupReportTime != DateTime.MinValue)
					{
						XmlElement lastBrElement = xmlDoc.CreateElement(OnlineBackupXmlConstants.LastBackupReportElement);
						lastBrElement.InnerText = m_lastBackupReportTime.ToString();
						root.AppendChild(lastBrElement);
					}

					// A -1 value is left out; after a parse that reached the counters, the value
					// is at least 0.
					if (m_backupAttemptsSinceLastSuccessfulBackup != -1)
					{
						XmlElement backupCountElement = xmlDoc.CreateElement(OnlineBackupXmlConstants.BackupCountElement);
						backupCountElement.InnerText = m_backupAttemptsSinceLastSuccessfulBackup.ToString();
						root.AppendChild(backupCountElement);
					}

					if (m_partialSuccessCount != -1)
					{
						XmlElement partialSuccessCountElement = xmlDoc.CreateElement(OnlineBackupXmlConstants.PartialSuccessCountElement);
						partialSuccessCountElement.InnerText = m_partialSuccessCount.ToString();
						root.AppendChild(partialSuccessCountElement);
					}

					if (m_lastEntitlementCheck != DateTime.MinValue)
					{
						XmlElement lastEntitlementCheckElement = xmlDoc.CreateElement(OnlineBackupXmlConstants.LastEntitlementCheckElement);
						lastEntitlementCheckElement.InnerText = m_lastEntitlementCheck.ToString();
						root.AppendChild(lastEntitlementCheckElement);
					}

					// 0 is both this field's default and the value that is skipped.
					if (m_entitlementCheckDeferredCount != 0)
					{
						XmlElement entitlementCheckDeferredCountElement = xmlDoc.CreateElement(OnlineBackupXmlConstants.EntitlementCheckDeferredCount);
						entitlementCheckDeferredCountElement.InnerText = m_entitlementCheckDeferredCount.ToString();
						root.AppendChild(entitlementCheckDeferredCountElement);
					}

					// As with the IDP version, the default version text "0.0" is not empty, so
					// this element is always written.
					if (!string.IsNullOrEmpty(m_qbVersion.ToString()))
					{
						XmlElement qbVersionElement = xmlDoc.CreateElement(OnlineBackupXmlConstants.QBVersionElement);
						qbVersionElement.InnerText = m_qbVersion.ToString();
						root.AppendChild(qbVersionElement);
					}

					// From here on, string fields are skipped when empty as well as when null.
					if(!string.IsNullOrEmpty(m_qbLicenseNumber))
					{
						XmlElement qbLicenseElement = xmlDoc.CreateElement(OnlineBackupXmlConstants.QBLicenseElement);
						qbLicenseElement.InnerText = m_qbLicenseNumber;
						root.AppendChild(qbLicenseElement);
					}
					
					if (!string.IsNullOrEmpty(m_qbEmail))
					{
						XmlElement qbEmailElement = xmlDoc.CreateElement(OnlineBackupXmlConstants.QBEmailElement);
						qbEmailElement.InnerText = m_qbEmail;
						root.AppendChild(qbEmailElement);
					}

					if (!string.IsNullOrEmpty(m_userLogin))
					{
						XmlElement tempElement = xmlDoc.CreateElement(OnlineBackupXmlConstants.UserLoginElement);
						tempElement.InnerText = m_userLogin;
						root.AppendChild(tempElement);
					}

					if (!string.IsNullOrEmpty(m_userName))
					{
						XmlElement tempElement = xmlDoc.CreateElement(OnlineBackupXmlConstants.UserNameElement);
						tempElement.InnerText = m_userName;
						root.AppendChild(tempElement);
					}

					if (!string.IsNullOrEmpty(m_userEmail))
					{
						XmlElement tempElement = xmlDoc.CreateElement(OnlineBackupXmlConstants.UserEmailElement);
						tempElement.InnerText = m_userEmail;
						root.AppendChild(tempElement);
					}

					if (m_lastExceptionUploadLogTime != DateTime.MinValue)
					{
						XmlElement lastExceptionUploadLogTimeElement = xmlDoc.CreateElement(OnlineBackupXmlConstants.LastExceptionUploadLogTimeElement);
						lastExceptionUploadLogTimeElement.InnerText = m_lastExceptionUploadLogTime.ToString();
						root.AppendChild(lastExceptionUploadLogTimeElement);
					}

					if (m_lastSurveyEligibilityCheckTime != DateTime.MinValue)
					{
						XmlElement lastSurveyEligibilityCheckTimeElement = xmlDoc.CreateElement(OnlineBackupXmlConstants.LastSurveyEligibilityCheckTimeElement);
						lastSurveyEligibilityCheckTimeElement.InnerText = m_lastSurveyEligibilityCheckTime.ToString();
						root.AppendChild(lastSurveyEligibilityCheckTimeElement);
					}

					//Save the doc
					xmlDoc.Save(xtw);
					// Closing the writer flushes the XML and also closes outputStream.
					// MemoryStream.ToArray still works on a closed stream, which both writes below
					// rely on.
					xtw.Close();
				}
				catch(Exception e)
				{
					Logger.WriteToLog("Error writing to xml", e);
					// A failure while building the XML goes to the caller, and neither stream is
					// touched.
					throw;
				}
				
				// The v2 and v1 writes are tried separately, so a failure in one is logged and the
				// other still runs. Neither failure reaches the caller.
				try
				{
					//Get the stream for the settings file
					ComponentStream compStream = GetOnlineBackupSettingsV2Stream();
					//Write the xml to the file
					compStream.Write(outputStream.ToArray(), ComponentStream.EncryptType.v2);
				}
				catch(Exception e)
				{
					Logger.WriteToLog("ERROR - unable to write settings to file v2.", e);
				}

				try
				{
					//Write legacy format for backward compatibility
					ComponentStream compStream = GetOnlineBackupSettingsV1Stream();
					//Write the xml to the file
					compStream.Write(outputStream.ToArray(), ComponentStream.EncryptType.v1);
				}
				catch(Exception e)
				{
					Logger.WriteToLog("ERROR - unable to write settings to file v1.", e);
				}

			}

		}

		/// <summary>
		/// Each registry value is set when its field holds data and deleted when the field holds
		/// its default, so a cleared field also clears its registry entry. Any exception is logged
		/// and not rethrown, and WriteDataToDisk goes on to the XML part afterwards.
		/// </summary>
		private void WriteOLBURegistrySettings()
		{
			try
			{
				RegistryKey currentUser = Registry.CurrentUser;
				// CreateSubKey opens the key for writing, creating it first if it does not exist.
				RegistryKey oLBURegistryData = currentUser.CreateSubKey("Software\\Intuit\\NorvaTo");

				if (m_setupcomplete)
				{
					// Every registry write also sets the evaluator's IsSetupComplete parameter to
					// match the flag, as Y or N.
					oLBURegistryData.SetValue("SetupComplete", "true");
					ExpressionEvaluator.GetInstance().AddGlobalParam("IsSetupComplete", "Y");
				}
				else
				{
					// Passing false means a missing value is not an error.
					oLBURegistryData.DeleteValue("SetupComplete", false);
					ExpressionEvaluator.GetInstance().AddGlobalParam("IsSetupComplete", "N");
				}

				oLBURegistryData.Flush();

				if (m_lastBackupTime != DateTime.MinValue)
				{
					oLBURegistryData.SetValue("LastBackupTime", m_lastBackupTime.ToString(OurDateFormat));
				}
				else
				{
					oLBURegistryData.DeleteValue("LastBackupTime", false);
				}

				oLBURegistryData.Flush();

				if (m_lastSuccessfulBackupTime != DateTime.MinValue)
				{
					oLBURegistryData.SetValue("LastSuccessfulBackupTime", m_lastSuccessfulBackupTime.ToString(OurDateFormat));
				}
				else
				{
					oLBURegistryData.DeleteValue("LastSuccessfulBackupTime", false);
				}

				oLBURegistryData.Flush();

				if (m_rescheduledBackup != DateTime.MinValue)
				{
					oLBURegistryData.SetValue("RescheduledBackup", m_rescheduledBackup.ToString(OurDateFormat));
				}
				else
				{
					oLBURegistryData.DeleteValue("RescheduledBackup", false);
				}

				oLBURegistryData.Flush();

				if (m_subscriptionExpirationDate != DateTime.MinValue)
				{
					oLBURegistryData.SetValue("SubscriptionExpirationDate", m_subscriptionExpirationDate.ToString(OurDateFormat));
				}
				else
				{
					oLBURegistryData.DeleteValue("SubscriptionExpirationDate", false);
				}

				oLBURegistryData.Flush();

				// Success is represented by the value being absent; any other status is stored as
				// its integer text.
				if (m_lastBackupStatus != OLBUStatusCode.Success)
				{
					oLBURegistryData.SetValue("LastBackupStatus", ((int)m_lastBackupStatus).ToString());
				}
				else
				{
					oLBURegistryData.DeleteValue("LastBackupStatus", false);
				}

				oLBURegistryData.Flush();

				if (!string.IsNullOrEmpty(m_outageExpression))
				{
					oLBURegistryData.SetValue("Outage", m_outageExpression);
				}
				else
				{
					oLBURegistryData.DeleteValue("Outage", false);
				}
				oLBURegistryData.Close();
				currentUser.Close();
			}
			catch(Exception e)
			{
				Logger.WriteToLog("Error writing to registry", e);
			}
		}

		/// <summary>
		/// Loads the XML from the decrypted bytes and copies each element, found by its XPath, into
		/// its field. It returns true only when no step threw. A missing element leaves the field
		/// as ClearData set it. A malformed element stops all later steps, and fields read before
		/// it keep their new values.
		/// </summary>
		private bool ParsePersistentSettings(byte[] readBytes)
		{
			bool successfulRead = false;
			// Declared outside the try so the catch can log the text of the last element selected.
			XmlNode currentNode = null;
				try
				{
					//Load the xml out of the stream
					XmlDocument xmlDocument = new XmlDocument();
					// With no resolver, loading does not fetch external DTDs or entities that the
					// document refers to.
					xmlDocument.XmlResolver = null;
					MemoryStream memStream = new MemoryStream(readBytes);
					xmlDocument.Load(memStream);

					//Read the settings

					//Read dbID
					currentNode = xmlDocument.SelectSingleNode(OnlineBackupXmlConstants.XPathExpForDBid);
					if(currentNode != null)
					{
						m_dbID = currentNode.InnerText;
					}

					//Read Symantec Request Token
					currentNode = xmlDocument.SelectSingleNode(OnlineBackupXmlConstants.XPathExpForSymantecRequestToken);
					if(currentNode != null)
					{
						m_symantecRequestToken = currentNode.InnerText;
					}

					//Read symantecUserToken value
					currentNode = xmlDocument.SelectSingleNode(OnlineBackupXmlConstants.XPathExpForSymantecUserToken);
					if(currentNode != null)
					{
						m_symantecUserToken = currentNode.InnerText;
					}

					//Read IPPRequestToken value
					currentNode = xmlDocument.SelectSingleNode(OnlineBackupXmlConstants.XPathExpForIPPRequestToken);
					if(currentNode != null)
					{
						m_iPPrequestToken = currentNode.InnerText;
					}

					//Read IPPRequestTokenSecret value
					currentNode = xmlDocument.SelectSingleNode(OnlineBackupXmlConstants.XPathExpForIPPRequestTokenSecret);
					if(currentNode != null)
					{
						m_iPPrequestTokenSecret = currentNode.InnerText;
					}

					//Read IPPAccessToken value
					currentNode = xmlDocument.SelectSingleNode(OnlineBackupXmlConstants.XPathExpForIPPAccessToken);
					if(currentNode != null)
					{
						m_iPPaccessToken = currentNode.InnerText;
					}

					//Read IPPAccessTokenSecret value
					currentNode = xmlDocument.SelectSingleNode(OnlineBackupXmlConstants.XPathExpForIPPAccessTokenSecret);
					if(currentNode != null)
					{
						m_iPPaccessTokenSecret = currentNode.InnerText;
					}

					//Read nextBackupTime value
					currentNode = xmlDocument.SelectSingleNode(OnlineBackupXmlConstants.XPathExpForNextBackupTime);
					if(currentNode != null)
					{
						// Parsed with the current culture, the same culture WriteDataToDisk used
						// to produce the text.
						m_nextBackupTime = DateTime.Parse(currentNode.InnerText);
					}

					//Read backup interval time
					currentNode = xmlDocument.SelectSingleNode(OnlineBackupXmlConstants.XPathExpForBackupInterval);
					if(currentNode != null)
					{
						m_timeBetweenBackups = TimeSpan.Parse(currentNode.InnerText);
					}

					//Read userEntitlement value
					currentNode = xmlDocument.SelectSingleNode(OnlineBackupXmlConstants.XPathExpForCurrentEntitlement);
					if(currentNode != null)
					{
						// A name that matches no member throws, and the parse ends as failed.
						m_currentEntitlement = (OnlineBackupEntitlements)Enum.Parse(typeof(OnlineBackupEntitlements), currentNode.InnerText); 
					}
					
					currentNode = xmlDocument.SelectSingleNode(OnlineBackupXmlConstants.XPathExpForUserNotifiedForLegacySubscribeElement);
					if(currentNode != null)
					{
						m_userNotifiedForLegacySubscription = bool.Parse(currentNode.InnerText);
					}

					currentNode = xmlDocument.SelectSingleNode(OnlineBackupXmlConstants.XPathExpForLegacyNotificationOptOutElement);
					if(currentNode != null)
					{
						m_oneTimeMsgOptedOut_LegacyNotification = bool.Parse(currentNode.InnerText);
					}

					currentNode = xmlDocument.SelectSingleNode(OnlineBackupXmlConstants.XPathExpForLastSurveyTime);
					if (currentNode != null)
					{
						m_lastSurveyTime = DateTime.Parse(currentNode.InnerText);
					}

					currentNode = xmlDocument.SelectSingleNode(OnlineBackupXmlConstants.XPathExpForLastIDPVersion);
					// Empty text is skipped because new Version("") throws.
					if (currentNode != null && !String.IsNullOrEmpty(currentNode.InnerText))
					{
						m_lastIDPVersion = new Version(currentNode.InnerText);
					}

					currentNode = xmlDocument.SelectSingleNode(OnlineBackupXmlConstants.XPathExpForLastActiveUse);
					if (currentNode != null)
					{
						m_lastActiveUse = DateTime.Parse(currentNode.InnerText);
					}

					// A stored sample cell is kept across loads, while a missing or -1 value gets
					// a fresh random number.
					currentNode = xmlDocument.SelectSingleNode(OnlineBackupXmlConstants.XPathExpForSampleCell);
					if (currentNode != null)
					{
						m_sampleCell = Convert.ToInt32(currentNode.InnerText);
						
						if (m_sampleCell == -1)
						{
							Random random = new Random();
							// Next() never returns a negative number, so the remainder falls in 0
							// to 99; for example, 1234567 gives 67.
							m_sampleCell = random.Next() % 100;
						}
					}
					else
					{
						Random random = new Random();
						m_sampleCell = random.Next() % 100;
					}

					// also store the cell number in expression evaluator for future evaluations.
					ExpressionEvaluator.GetInstance().AddGlobalParam("UserCell", m_sampleCell);

					currentNode = xmlDocument.SelectSingleNode(OnlineBackupXmlConstants.XPathExpForAttachDocs);
					if (currentNode != null)
					{
						// A stored -1 and a missing element both become 1; any other stored value,
						// including 0, is kept.
						m_attachDocs = Convert.ToInt32(currentNode.InnerText);

						if (m_attachDocs == -1)
						{
							m_attachDocs = 1;
						}
					}
					// attach Docs is by default TRUE. Docs will be attached to backup if m_attachDocs flag is set. Value of the flag will be updated from server response.
					else
					{
						m_attachDocs = 1;
					}


					currentNode = xmlDocument.SelectSingleNode(OnlineBackupXmlConstants.XPathExpForLastBackupSuccessElement);
					if (currentNode != null)
					{
						m_lastSuccessfulBackup = DateTime.Parse(currentNode.InnerText);
					}

					currentNode = xmlDocument.SelectSingleNode(OnlineBackupXmlConstants.XPathExpForLastBackupReportElement);
					if (currentNode != null)
					{
						m_lastBackupReportTime = DateTime.Parse(currentNode.InnerText);
					}

					currentNode = xmlDocument.SelectSingleNode(OnlineBackupXmlConstants.XPathExpForBackupCountElement);
					if (currentNode != null)
					{
						m_backupAttemptsSinceLastSuccessfulBackup = Convert.ToInt32(currentNode.InnerText);
					}

					// in case of older release
					if (m_backupAttemptsSinceLastSuccessfulBackup == -1)
					{
						// This runs whether or not the element existed, so after this step the
						// counter is never -1.
						m_backupAttemptsSinceLastSuccessfulBackup = 0;
					}

					currentNode = xmlDocument.SelectSingleNode(OnlineBackupXmlConstants.XPathExpForPartialSuccessCountElement);
					if (currentNode != null)
					{
						m_partialSuccessCount = Convert.ToInt32(currentNode.InnerText);
					}

					// in case of older release
					if (m_partialSuccessCount == -1)
					{
						m_partialSuccessCount = 0;
					}

					currentNode = xmlDocument.SelectSingleNode(OnlineBackupXmlConstants.XPathExpForLastEntitlementCheckElement);
					if (currentNode != null)
					{
						m_lastEntitlementCheck = DateTime.Parse(currentNode.InnerText);
					}

					currentNode = xmlDocument.SelectSingleNode(OnlineBackupXmlConstants.XPathExpForEntitlementCheckDeferredCountElement);
					if (currentNode != null)
					{
						m_entitlementCheckDeferredCount = Convert.ToInt32(currentNode.InnerText);
					}

					currentNode = xmlDocument.SelectSingleNode(OnlineBackupXmlConstants.XPathExpForQBVersion);
					if (currentNode != null && !string.IsNullOrEmpty(currentNode.InnerText))
					{
						m_qbVersion = new Version(currentNode.InnerText);
						// The QB version and the user login, name and email reach the expression
						// evaluator only when they are present in the file.
						ExpressionEvaluator.GetInstance().AddGlobalParam("QBVersion", m_qbVersion);
					}

					currentNode = xmlDocument.SelectSingleNode(OnlineBackupXmlConstants.XPathExpForQBLicense);
					if(currentNode != null && !string.IsNullOrEmpty(currentNode.InnerText))
					{
						m_qbLicenseNumber = currentNode.InnerText;
					}

					currentNode = xmlDocument.SelectSingleNode(OnlineBackupXmlConstants.XPathExpForQBEmail);
					if(currentNode != null && !string.IsNullOrEmpty(currentNode.InnerText))
					{
						m_qbEmail = currentNode.InnerText;
					}

					currentNode = xmlDocument.SelectSingleNode(OnlineBackupXmlConstants.XPathExpForUserLogin);
					if (currentNode != null && !string.IsNullOrEmpty(currentNode.InnerText))
					{
						m_userLogin = currentNode.InnerText;
						ExpressionEvaluator.GetInstance().AddGlobalParam("UserLogin", m_userLogin);
					}

					currentNode = xmlDocument.SelectSingleNode(OnlineBackupXmlConstants.XPathExpForUserName);
					if (currentNode != null && !string.IsNullOrEmpty(currentNode.InnerText))
					{
						m_userName = currentNode.InnerText;
						ExpressionEvaluator.GetInstance().AddGlobalParam("UserName", m_userName);
					}

					currentNode = xmlDocument.SelectSingleNode(OnlineBackupXmlConstants.XPathExpForUserEmail);
					if (currentNode != null && !string.IsNullOrEmpty(currentNode.InnerText))
					{
						m_userEmail = currentNode.InnerText;
						ExpressionEvaluator.GetInstance().AddGlobalParam("UserEmail", m_userEmail);
					}

					currentNode = xmlDocument.SelectSingleNode(OnlineBackupXmlConstants.XPathExpForLastExceptionUploadLogTime);
					if (currentNode != null)
					{
						m_lastExceptionUploadLogTime = DateTime.Parse(currentNode.InnerText);
					}

					currentNode = xmlDocument.SelectSingleNode(OnlineBackupXmlConstants.XPathExpForLastSurveyEligibilityCheckTime);
					if (currentNode != null)
					{
						m_lastSurveyEligibilityCheckTime = DateTime.Parse(currentNode.InnerText);
					}

					// Reached only when every step above ran without throwing.
					successfulRead = true;
				}
				catch(Exception e)
				{
					// currentNode holds the node selected last; if loading the document itself
					// failed, it is still null.
					if(currentNode != null)
					{
						Logger.WriteToLog("Error reading data element {0}", currentNode.InnerText, e);
					}
					else
					{
						Logger.WriteToLog("Error reading data element", e);
					}
				}

			return (successfulRead);
		}

		/// <summary>
		/// Reloads every setting from scratch under the lock: clear the fields, read the registry,
		/// then try v2 with v1 as a fallback. It can delete an unreadable stream. When bytes were
		/// read but no copy parsed, it resets the program to not set up and shows a blocking
		/// message.
		/// </summary>
		public void PopulateFromDisk()
		{
			lock(m_readWriteLock)
			{
				//Clear existing settings
				ClearData();

				// read Online Backup registry settings first
				ReadOLBURegistrySettings();

				// retValue stays 0 when no stream had data, and readBytes stays null unless a Read
				// call filled it; the corruption check at the end depends on readBytes.
				int retValue = 0;
				byte[] readBytes = null;
				bool successfulRead = false;
				ComponentStream compStream = null;

				try
				{
					//Get the stream for the settings file
					compStream = GetOnlineBackupSettingsV2Stream();
					// A null or empty stream is not read, so retValue stays 0.
					if(compStream!=null)
					{
						if(!compStream.IsEmpty())
						{
							//It has data so read it
							retValue = compStream.Read(out readBytes, ComponentStream.EncryptType.v2);
						}
					}

					if(retValue > 0)
					{
						successfulRead = ParsePersistentSettings(readBytes);
						
						// Bytes came out of v2 but did not parse, so the v2 stream is removed and
						// the v1 copy is tried next.
						if (!successfulRead)
						{
							//We tried reading v2 settings file but we could not populate the settings from the settings file
							DeleteOnlineBackupSettingsV2Stream();
						}

					}
				}
				catch(Exception e)
				{
					//In case the data is corrupted, delete the file to avoid future error messages
					compStream = null;
					// Any exception while opening, reading or parsing v2 deletes it. compStream is
					// set to null so the fallback test below treats v2 as absent.
					DeleteOnlineBackupSettingsV2Stream();
					successfulRead = false;

					Logger.WriteToLog("Unable to read v2 of stream {0}", e.Message, Logger.OLBULogLevel.INFO);
				}

				// && binds tighter than ||, and successfulRead becomes true only after a positive
				// read that parsed, so v1 is tried whenever v2 did not yield parsed settings.
				if((compStream == null || compStream.IsEmpty()) && retValue <= 0 || !successfulRead)
				{
					try
					{
						compStream = GetOnlineBackupSettingsV1Stream();
						if(compStream!=null)
						{
							if(!compStream.IsEmpty())
							{
								//It has data so read it
								retValue = compStream.Read(out readBytes, ComponentStream.EncryptType.v1);
							}
						}

						if(retValue > 0)
						{
							// A v1 copy that decrypts but fails to parse is deleted as well.
							successfulRead = ParsePersistentSettings(readBytes);
							if (!successfulRead)
							{
								// we were able to decrypt v1 but could not parse, delete the file 
								DeleteOnlineBackupSettingsV1Stream();
							}
						}
					}
					catch(Exception e)
					{
						//In case the data is corrupted, delete the file to avoid future error messages
						compStream = null;
						// Any exception while reading v1 deletes that stream too, and the settings
						// keep whatever values were set before the failure.
						DeleteOnlineBackupSettingsV1Stream();
						successfulRead = false;

						Logger.WriteToLog("Unable to read v1 of stream {0}", e.Message, Logger.OLBULogLevel.INFO);
					}
				}


				// readBytes is not null when a stream was read but no copy parsed. When no stream
				// had data at all, the fields keep their cleared defaults and no message appears.
				if (!successfulRead && readBytes != null) // We could successfully decrypt the content v1/v2 but the encoded content is corrupt
				{
					Logger.WriteToLog("Could not read the content of the Persistent settings, file may be corrupted");
					//Reset the last status
					Logger.WriteToLog("Resetting status to Not Setup due to settings file corruption");
					// The status and setup flag are reset in memory and in the evaluator, and the
					// new status goes to the status object through SetStatus, the same call
					// ReadOLBURegistrySettings makes.
					this.m_lastBackupStatus = OLBUStatusCode.BackupNotSetup;
					this.m_setupcomplete = false;
					ExpressionEvaluator.GetInstance().AddGlobalParam("IsSetupComplete", "N");

					OLBUStatus.GetInstance().SetStatus(new OLBUStatusValue(this.m_lastBackupStatus));

					// The message box is modal, so the loading thread waits here, still holding
					// the read/write lock, until the user dismisses it.
					MessageBox.Show(
						"It looks like the secure credentials to your online backup have expired.\n\nThe NorvaTo application needs you to re-login to your Intuit account to re-establish your daily secure backups.\n\nIf you recently cancelled your service subscription, you can disregard.",
						"NorvaTo", MessageBoxButtons.OK, MessageBoxIcon.Error);

					// track that data protection is reset due to corrupted settings
					OmnitureTracking.trackEvent(OmnitureTracking.EventToTrack.LogOutDueToCorruptedSettings, OmnitureTracking.EventToTrackOperation.Begin, OmnitureTracking.EventToTrackResult.Success);
				}

				// Set even when nothing could be read, so later writes go ahead and store the
				// defaults.
				dataHasBeenRead = true;
			}
		}

		/// <summary>
		/// Loads the values kept in the registry and ends by passing the resulting status to the
		/// status object. It has no try block, so a value that cannot be parsed throws out of
		/// PopulateFromDisk before either stream is read.
		/// </summary>
		private void ReadOLBURegistrySettings()
		{
			//Read App Registry Settings
			RegistryKey currentUser = Registry.CurrentUser;
			RegistryKey oLBURegistryData = currentUser.CreateSubKey("Software\\Intuit\\NorvaTo");
			//Is setup complete
			string sSetupComplete = ((string)oLBURegistryData.GetValue("SetupComplete"));
			// Only the exact string "true" counts as complete; any other value, or none, counts as
			// not complete.
			if(sSetupComplete == "true")
			{
				m_setupcomplete = true;
				ExpressionEvaluator.GetInstance().AddGlobalParam("IsSetupComplete", "Y");
			}
			else
			{
				m_setupcomplete = false;
				ExpressionEvaluator.GetInstance().AddGlobalParam("IsSetupComplete", "N");
			}

			//Outage expression
			string sOutageExpression = ((string)oLBURegistryData.GetValue("Outage"));
			if(string.IsNullOrEmpty(sOutageExpression))
			{
				m_outageExpression = string.Empty;
			}
			else
			{
				m_outageExpression = sOutageExpression;
			}

			//Last successful backup time
			string sLastSuccessfulBackupTime = ((string)oLBURegistryData.GetValue("LastSuccessfulBackupTime"));
			// A missing value becomes MinValue, and on the next write the writer turns MinValue
			// back into a deleted entry.
			if(sLastSuccessfulBackupTime == null)
			{
				m_lastSuccessfulBackupTime = DateTime.MinValue;
			}
			else
			{
				m_lastSuccessfulBackupTime = DateTime.Parse(sLastSuccessfulBackupTime);	
			}

			//Subscription expiration date
			string sSubscriptionExpirationDate = ((string)oLBURegistryData.GetValue("SubscriptionExpirationDate"));
			if(sSubscriptionExpirationDate == null)
			{
				m_subscriptionExpirationDate = DateTime.MinValue;
			}
			else
			{
				m_subscriptionExpirationDate = DateTime.Parse(sSubscriptionExpirationDate);	
			}

			//Rescheduled backup time
			string sRescheduledBackup = ((string)oLBURegistryData.GetValue("RescheduledBackup"));
			if(sRescheduledBackup == null)
			{
				m_rescheduledBackup = DateTime.MinValue;
			}
			else
			{
				m_rescheduledBackup = DateTime.Parse(sRescheduledBackup);	
			}
			
			//Last backup attempt
			string sLastBackupTime = ((string)oLBURegistryData.GetValue("LastBackupTime"));
			
			if(sLastBackupTime == null)
			{
				m_lastBackupTime = DateTime.MinValue;
			}
			else
			{
				m_lastBackupTime = DateTime.Parse(sLastBackupTime);
			}
			
			string sLastBackupStatus = ((string)oLBURegistryData.GetValue("LastBackupStatus"));
			// With no stored status, not set up maps to UserNotSubscribed and set up maps to
			// BackupNotSetup.
			if(sLastBackupStatus == null)
			{
				if(!m_setupcomplete)
				{
					m_lastBackupStatus = OLBUStatusCode.UserNotSubscribed;
				}
				else
				{
					m_lastBackupStatus = OLBUStatusCode.BackupNotSetup;
				}
			}
			else
			{
				// The stored integer is cast straight to the enum without checking that it names a
				// defined member.
				m_lastBackupStatus = (OLBUStatusCode) int.Parse(sLastBackupStatus);
			}

			currentUser.Close();
			oLBURegistryData.Close();

			// This runs on every load, so the status object reflects the registry before the XML
			// streams are read.
			OLBUStatus.GetInstance().SetStatus(new OLBUStatusValue(m_lastBackupStatus));
		}

		/// <summary>
		/// Returns each field to the same sentinel as its initializer and writes nothing. It does
		/// not touch dataHasBeenRead, the write counter or the work path.
		/// </summary>
		public void ClearData()
		{
			m_dbID = null;
			m_iPPrequestToken = null;
			m_iPPrequestTokenSecret = null;
			m_iPPaccessToken = null;
			m_iPPaccessTokenSecret = null;
			m_symantecRequestToken = null;
			m_lastBackupTime = DateTime.MinValue;
			m_lastSuccessfulBackupTime = DateTime.MinValue;
			m_subscriptionExpirationDate = DateTime.MinValue;
			m_rescheduledBackup = DateTime.MinValue;
			m_lastBackupStatus = OLBUStatusCode.UnknownState;
			m_symantecUserToken = null;
			m_setupcomplete = false;
			m_outageExpression = string.Empty;
			m_nextBackupTime = DateTime.MinValue;
			m_timeBetweenBackups = TimeSpan.Zero;
			m_currentEntitlement = OnlineBackupEntitlements.Unknown;
			m_lastEntitlementCheck = DateTime.MinValue;
			m_entitlementCheckDeferredCount = 0;
			m_lastSurveyTime = DateTime.MinValue;
			m_lastSurveyEligibilityCheckTime = DateTime.MinValue;
			m_lastIDPVersion = new System.Version();
			m_lastActiveUse = DateTime.MinValue;
			m_sampleCell = -1;
			m_attachDocs = -1;
			m_userNotifiedForLegacySubscription = false;
			m_oneTimeMsgOptedOut_LegacyNotification = false;

			m_lastSuccessfulBackup = DateTime.MinValue;
			m_lastBackupReportTime = DateTime.MinValue;
			m_backupAttemptsSinceLastSuccessfulBackup = -1;
			m_partialSuccessCount = -1;

			m_lastExceptionUploadLogTime = DateTime.MinValue;
			m_userLogin = null;
			m_userName = null;
			m_userEmail = null;
			m_qbEmail = null;
			m_qbLicenseNumber = null;
		}

		/// <summary>
		/// Obtains the compound file stream on the legacy settings file for Online Backup.
		/// </summary>
		/// <returns></returns>
		private ComponentStream GetOnlineBackupSettingsV1Stream()
		{
			//Get the Online Backup storage
			ComponentStorage compStorage = new ComponentStorage();

			//Get the Online Backup settings stream
			ComponentStream compStream = compStorage.GetStream("NorvaTo", m_workPath, "SETTINGS");

			// Uses the same storage name and directory as the v2 stream; only the stream name
			// differs.
			return(compStream);
		}

		/// <summary>
		/// Obtains the compound file stream on the settings file for Online Backup.
		/// </summary>
		/// <returns></returns>
		private ComponentStream GetOnlineBackupSettingsV2Stream()
		{
			//Get the Online Backup storage
			ComponentStorage compStorage = new ComponentStorage();

			//Get the Online Backup settings stream
			ComponentStream compStream = compStorage.GetStream("NorvaTo", m_workPath, "SETTINGS2");

			return(compStream);
		}

		/// <summary>
		/// Delete legacy Online Backup Settings content
		/// </summary>
		/// <returns></returns>
		private bool DeleteOnlineBackupSettingsV1Stream()
		{
			//Get the Online Backup storage
			ComponentStorage compStorage = new ComponentStorage();

			// Returns the storage's result; the callers in this class ignore it.
			bool success = compStorage.DeleteStreamFile("NorvaTo", m_workPath, "SETTINGS");

			return(success);
		}

		/// <summary>
		/// Delete Online Backup Settings content
		/// </summary>
		/// <returns></returns>
		private bool DeleteOnlineBackupSettingsV2Stream()
		{
			//Get the Online Backup storage
			ComponentStorage compStorage = new ComponentStorage();

			bool success = compStorage.DeleteStreamFile("NorvaTo", m_workPath, "SETTINGS2");

			return(success);
		}

		/// <summary>
		/// Static handler that ignores the listed codes and never stores them as the last backup
		/// status. Every other code is saved through the shared instance.
		/// </summary>
		private static void OnStatusChange(object sender, OLBUStatus.StatusChangeArgs args)
		{
			if (args.m_newStatus.Code == OLBUStatusCode.SolutionAuthenticationNeeded ||
			    args.m_newStatus.Code == OLBUStatusCode.IPPAuthenticationNeeded ||
			    args.m_newStatus.Code == OLBUStatusCode.RestoreSuccess ||
			    args.m_newStatus.Code == OLBUStatusCode.RestoreSuccessWithErrors ||
			    args.m_newStatus.Code == OLBUStatusCode.RestoreFailed ||
			    args.m_newStatus.Code == OLBUStatusCode.CannotAccessServer ||
			    args.m_newStatus.Code == OLBUStatusCode.AuthError ||
			    args.m_newStatus.Code == OLBUStatusCode.RestoreInProgress ||
			    args.m_newStatus.Code == OLBUStatusCode.EntitlementChanged ||
			    args.m_newStatus.Code == OLBUStatusCode.UnknownState ||
				args.m_newStatus.Code == OLBUStatusCode.BackupSetSuccessful)
			{
				return;
			}
	
			// only save in all the other cases
			OLBUPersistedSettings persistedSettings = OLBUPersistedSettings.GetInstance();

			// Saving only when the code actually changes avoids a full registry and stream write
			// for repeated events with the same code.
			if (persistedSettings.LastBackupStatus != args.m_newStatus.Code)
			{
				persistedSettings.LastBackupStatus = args.m_newStatus.Code;
				// This synchronous write runs on whatever thread raised StatusChanged and takes
				// the read/write lock there.
				persistedSettings.WriteDataToDisk();
			}
		}
	}
}
