/*
 * Runs machine checks, caches expressions fetched from the server, reads billing and plan answers,
 * and makes the calls that need the user's account service session. RunDiagnostics runs one check
 * and turns any exception into an Error result with details. GetExpressionFromServer keeps fetched
 * text in a process-wide dictionary guarded by a lock. The billing, logout, user and record calls
 * sign with GetUserCredentials, which reads the tokens from the persisted settings on every call.
 * GetSessionContext wraps those tokens into a platform session, and the record writers then
 * replace its AppToken with a schema version.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Web;
using System.Xml;
using Intuit.Platform.Client.Core;
using Intuit.Platform.Client.OAuth;
using OAuthHelper;
using OnlineBackup.QB_Comm;

namespace OnlineBackup.Utilities
{
    /// <summary>
    /// Checks of the machine, the server expressions, the billing answers of the account service
    /// and the calls that need the user's IPP session.
    /// </summary>
    public static class CSUtils
    {
        /// <summary>
        /// Permission has no case of its own in RunDiagnostics; it goes to the default branch,
        /// which writes and deletes a probe file.
        /// </summary>
        public enum DiagnosticType { Memory, Disk, DotNet, Service, IDPVer, Symantec, IPP, Permission }

        /// <summary>
        /// Ok is 0 and Error is 1, which is what the int overload of RunDiagnostics returns.
        /// </summary>
        public enum Result { Ok, Error }

        public enum UpLoadIDPLogFilesReturnCode { SUCCESS, ERROR, CANCEL }

        public class IAUserInfo
        {
            public string Login { get; set; }
            public string Email { get; set; }
            public string FirstName { get; set; }
            public string LastName { get; set; }
        }

        /// <summary>
        /// These are the thresholds for the Memory and Disk checks; MinFreeDiskBytes is 104,857,600
        /// bytes, which is reported as 100 MB.
        /// </summary>
        private const int MinFreeMemoryMB = 150;
        private const long MinFreeDiskBytes = 100L * 1024 * 1024;
        /// <summary>
        /// These paths are appended to OAuthSettings.Settings.IPP_APPCENTER, and each {0} slot
        /// receives a URL-encoded value.
        /// </summary>
        private const string kAPIBilling = "/api/v1/Account/Billing?AppId={0}";
        private const string kAPIExpression = "/api/v1/Expressions/{0}";
        private const string kAPILogUpload = "/api/v1/Logs?AppId={0}";
        private const string kAPILogout = "/api/v1/Account/Logout";

        private static readonly TimeSpan DefaultExpressionCacheTime = new TimeSpan(24, 0, 0);
        /// <summary>
        /// The cache maps an expression name to the time it was fetched and its text. Entries are
        /// only ever replaced by a newer fetch and never removed.
        /// </summary>
        private static readonly Dictionary<string, KeyValuePair<DateTime, string>> s_expressions = new Dictionary<string, KeyValuePair<DateTime, string>>();

        #region diagnostics

        /// <returns>0 when the check passes.</returns>
        public static int RunDiagnostics(DiagnosticType type)
        {
            string details;
            // The details are discarded, so callers see only 0 for a pass or 1 for a failure.
            return (int)RunDiagnostics(type, out details);
        }

        public static Result RunDiagnostics(DiagnosticType type, out string details)
        {
            bool ok;
            try
            {
                // Each case sets ok and details. An exception from any case goes to the catch, so
                // a failing probe reports Error instead of throwing.
                switch (type)
                {
                    case DiagnosticType.Memory:
                        int mem = GetFreeMemoryInMB();
                        ok = mem >= MinFreeMemoryMB;
                        details = string.Format("Free memory: {0} MB (at least {1} MB needed)", mem, MinFreeMemoryMB);
                        break;
                    case DiagnosticType.Disk:
                        // The working folder is created first so that its full path resolves, and
                        // the free space measured is that of the drive root holding it.
                        Directory.CreateDirectory(OnlineBackupConstants.WorkingPath);
                        long free = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(OnlineBackupConstants.WorkingPath))).AvailableFreeSpace;
                        ok = free >= MinFreeDiskBytes;
                        // Integer division truncates, so 157,286,399 bytes is shown as 149 MB.
                        details = string.Format("Free disk space: {0} MB (at least {1} MB needed)", free / (1024 * 1024), MinFreeDiskBytes / (1024 * 1024));
                        break;
                    case DiagnosticType.DotNet:
                        // The check passes on any runtime whose major version is 4 or later.
                        ok = Environment.Version.Major >= 4;
                        details = ".NET runtime " + Environment.Version;
                        break;
                    case DiagnosticType.Service:
                        ok = IBuEngHostProxy.IsServiceInstalledAndRunning(IBuEngHostProxy.ServiceName);
                        details = IBuEngHostProxy.ServiceName + (ok ? " is running" : " is not installed or not running");
                        break;
                    case DiagnosticType.IDPVer:
                        Version version = typeof(CSUtils).Assembly.GetName().Version;
                        ok = version != null;
                        details = "Version " + version;
                        break;
                    case DiagnosticType.Symantec:
                        ok = OnlineBackupManager.GetInstance().IsSolutionAuthenticationSetup();
                        details = ok ? "Signed in to the backup service" : "Not signed in to the backup service";
                        break;
                    case DiagnosticType.IPP:
                        ok = OnlineBackupManager.GetInstance().IsIPPAuthenticationSetup();
                        details = ok ? "Signed in to the account service" : "Not signed in to the account service";
                        break;
                    default:
                        // Permission, and any value without its own case, ends up here. A uniquely
                        // named empty file is written and then deleted in the working folder, and
                        // an access error goes to the catch as a failure.
                        string probe = Path.Combine(OnlineBackupConstants.WorkingPath, Guid.NewGuid().ToString("N") + ".tmp");
                        Directory.CreateDirectory(OnlineBackupConstants.WorkingPath);
                        File.WriteAllText(probe, string.Empty);
                        File.Delete(probe);
                        ok = true;
                        details = "The working folder can be written";
                        break;
                }
            }
            catch (Exception ex)
            {
                ok = false;
                details = type + " check failed: " + ex.Message;
            }
            // Only failures are logged; a passing check writes nothing.
            if (!ok)
            {
                Logger.WriteToLog("Diagnostic {0} failed: {1}", type, details, Logger.OLBULogLevel.INFO);
            }
            return ok ? Result.Ok : Result.Error;
        }

        /// <summary>
        /// This is a class rather than a struct, so the marshaller passes it by reference. dwLength
        /// must hold the structure's size before the call, or GlobalMemoryStatusEx fails.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private class MEMORYSTATUSEX
        {
            public uint dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
            public uint dwMemoryLoad;
            public ulong ullTotalPhys;
            public ulong ullAvailPhys;
            public ulong ullTotalPageFile;
            public ulong ullAvailPageFile;
            public ulong ullTotalVirtual;
            public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;
        }

        [DllImport("kernel32", SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx([In, Out] MEMORYSTATUSEX buffer);

        public static int GetFreeMemoryInMB()
        {
            // On Windows the available physical bytes are divided down to MB; for example,
            // 2,147,483,648 bytes gives 2048.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                MEMORYSTATUSEX status = new MEMORYSTATUSEX();
                if (!GlobalMemoryStatusEx(status)) throw new InvalidOperationException("GlobalMemoryStatusEx failed");
                return (int)(status.ullAvailPhys / (1024 * 1024));
            }
            // Elsewhere the kernel reports it ("MemAvailable:  123456 kB").
            string line = File.ReadAllLines("/proc/meminfo").First(l => l.StartsWith("MemAvailable:"));
            // Splitting "MemAvailable:  123456 kB" on spaces gives the fields "MemAvailable:",
            // "123456" and "kB". Field 1 divided by 1024 is 120 MB, truncated. If no such line
            // exists, First throws, and the Memory check then reports Error.
            return (int)(long.Parse(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]) / 1024);
        }

        #endregion

        #region server expressions

        public static string GetExpressionFromServer(string name)
        {
            TimeSpan? cacheTime = DefaultExpressionCacheTime;
            return GetExpressionFromServer(name, ref cacheTime);
        }

        public static string GetExpressionFromServer(string name, ref TimeSpan? cacheTime)
        {
            bool expirationOccurred;
            return GetExpressionFromServer(name, ref cacheTime, out expirationOccurred);
        }

        /// <summary>
        /// The expression of that name from the account service, kept for cacheTime; null when
        /// the service has none. expirationOccurred tells that a fresh copy was fetched.
        /// </summary>
        public static string GetExpressionFromServer(string name, ref TimeSpan? cacheTime, out bool expirationOccurred)
        {
            // A null cacheTime falls back to 24 hours. The ref value is only read here and never
            // written back.
            TimeSpan keep = cacheTime ?? DefaultExpressionCacheTime;
            expirationOccurred = false;
            // The lock covers only the dictionary access, while the request runs outside it. Two
            // threads that miss the cache at the same moment may both fetch, and the later store
            // wins.
            lock (s_expressions)
            {
                KeyValuePair<DateTime, string> cached;
                // An entry counts as fresh while its age is below keep. One fetched at 09:00 with
                // 24 hours is reused until just before 09:00 the next day.
                if (s_expressions.TryGetValue(name, out cached) && DateTime.Now - cached.Key < keep)
                {
                    return cached.Value;
                }
            }
            string url = OAuthSettings.Settings.IPP_APPCENTER + string.Format(kAPIExpression, HttpUtility.UrlEncode(name));
            string expression = IPPUtils.SendUnauthenticatedGetRequestandGetResponse(new Dictionary<string, string>(), url);
            // An empty or null answer is not cached, so the next call asks the server again, and
            // expirationOccurred stays false.
            if (string.IsNullOrEmpty(expression))
            {
                return null;
            }
            expirationOccurred = true;
            lock (s_expressions)
            {
                s_expressions[name] = new KeyValuePair<DateTime, string>(DateTime.Now, expression);
            }
            return expression;
        }

        #endregion

        #region account service

        /// <summary>
        /// The billing status of the user's plan ("OK", "GRACE", ...). When the service answers
        /// with an error instead, the status is empty and errorCode/errorMessage hold it.
        /// </summary>
        public static string GetBillingStatusManaged(out int errorCode, out string errorMessage)
        {
            return GetBillingValue("Status", out errorCode, out errorMessage);
        }

        /// <summary>
        /// The name of the user's plan ("Company Data", "Entire PC", "Multi-PC").
        /// </summary>
        public static string GetEntitlementValuesManaged(out int errorCode, out string errorMessage)
        {
            return GetBillingValue("PlanName", out errorCode, out errorMessage);
        }

        private static string GetBillingValue(string element, out int errorCode, out string errorMessage)
        {
            // A null DBid is sent as an empty AppId value instead of failing here.
            string url = OAuthSettings.Settings.IPP_APPCENTER + string.Format(kAPIBilling, HttpUtility.UrlEncode(OLBUPersistedSettings.GetInstance().DBid ?? string.Empty));
            string reply = IPPUtils.SendGetRequestandGetResponse(GetUserCredentials(), new Dictionary<string, string>(), url);
            if (string.IsNullOrEmpty(reply))
            {
                // An empty reply is raised as an exception, unlike an error reported inside the
                // XML, which comes back through the out parameters.
                throw new WebException("No answer from the account service: " + url);
            }
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(reply);
            // A reply without ErrorCode counts as code 0, and a non-numeric code makes int.Parse
            // throw.
            errorCode = int.Parse(ElementText(doc, "ErrorCode") ?? "0");
            errorMessage = ElementText(doc, "ErrorMessage") ?? string.Empty;
            return ElementText(doc, element) ?? string.Empty;
        }

        private static string ElementText(XmlDocument doc, string name)
        {
            // local-name() matches whatever the XML namespace, and // returns the first such
            // element anywhere in the reply.
            XmlNode node = doc.SelectSingleNode("//*[local-name()='" + name + "']");
            return node == null ? null : node.InnerText;
        }

        public static IAUserInfo GetCurrentUserInfoManaged()
        {
            // Only the first user the session returns is mapped, and an empty list gives null.
            UserInfo user = GetSessionContext().GetCurrentUserInfo().FirstOrDefault();
            return user == null ? null : new IAUserInfo { Login = user.Login, Email = user.Email, FirstName = user.FirstName, LastName = user.LastName };
        }

        public static string GetSubscriptionExpirationDate()
        {
            return IPPUtils.GetIppSubscriptionExpirationDateByAppId(GetUserCredentials(), OLBUPersistedSettings.GetInstance().DBid);
        }

        /// <summary>
        /// The host program's licence number kept in the settings, or defaultValue.
        /// </summary>
        public static string GetQBLicense(string defaultValue)
        {
            string license = OLBUPersistedSettings.GetInstance().QBLicenseNumber;
            return string.IsNullOrEmpty(license) ? defaultValue : license;
        }

        /// <summary>
        /// GET of an account service address, signed with the user's tokens or not.
        /// </summary>
        public static string GetManagedAPIResponse(string url, bool signed)
        {
            return signed ? IPPUtils.SendGetRequestandGetResponse(GetUserCredentials(), new Dictionary<string, string>(), url)
                          : IPPUtils.SendUnauthenticatedGetRequestandGetResponse(new Dictionary<string, string>(), url);
        }

        /// <summary>
        /// Whether the user has signed in and the plan (read again when forceCheck) is a paid one.
        /// </summary>
        public static bool IsUserAuthenticatedAndHasValidSubscription(bool forceCheck)
        {
            OnlineBackupManager manager = OnlineBackupManager.GetInstance();
            if (!manager.IsIPPAuthenticationSetup())
            {
                return false;
            }
            OnlineBackupEntitlements entitlement = manager.GetUserEntitlement(
                forceCheck ? OnlineBackupManager.EntitlementCheck.ForceRead : OnlineBackupManager.EntitlementCheck.UseCachedValue, true);
            // A plan counts as paid when its entitlement value is at or above FenriVexOnly in the
            // enum's order.
            return entitlement >= OnlineBackupEntitlements.FenriVexOnly;
        }

        /// <summary>
        /// Adds the records, then each one's child records with the new record id in their foreign key field.
        /// </summary>
        public static bool AddRecordsToQuickBaseTables(List<QuickBaseAddRecord> records, string schemaVersion)
        {
            PlatformSessionContext context = GetSessionContext();
            // The schema version replaces the parent consumer key that GetSessionContext put in
            // AppToken, for every save in this tree.
            context.AppToken = schemaVersion;
            return AddRecords(context, records, null);
        }

        private static bool AddRecords(PlatformSessionContext context, List<QuickBaseAddRecord> records, string parentId)
        {
            bool success = true;
            // A null list, at any level, adds nothing and counts as success.
            foreach (QuickBaseAddRecord add in records ?? new List<QuickBaseAddRecord>())
            {
                Record record = new Record();
                foreach (KeyValuePair<string, string> field in add.FieldValueList)
                {
                    record.SetFieldValueById(field.Key, field.Value);
                }
                // Top-level records, where parentId is null, get no foreign key. A child's
                // ForeignKey field receives its parent's new id: a parent saved as "12" puts "12"
                // into each child.
                if (parentId != null && !string.IsNullOrEmpty(add.ForeignKey))
                {
                    record.SetFieldValueById(add.ForeignKey, parentId);
                }
                string id = context.SaveRecord(add.TableName, record);
                // Here && skips a record's children when its save returned no id, while &= still
                // lets the loop go on to the following siblings. One failure anywhere makes the
                // whole result false.
                success &= !string.IsNullOrEmpty(id) && AddRecords(context, add.Children, id);
            }
            return success;
        }

        /// <summary>
        /// Sends the logout request that ends the user's session with the account service. The
        /// caller clears and saves the stored tokens.
        /// </summary>
        public static void IppLogout()
        {
            // The reply is not examined, and no token is cleared here.
            IPPUtils.SendGetRequestandGetResponse(GetUserCredentials(), new Dictionary<string, string>(), OAuthSettings.Settings.IPP_APPCENTER + kAPILogout);
        }

        /// <summary>
        /// Sends the program's log to the account service for support. The caption, heading and
        /// flags belong to the dialog the program shows around it.
        /// </summary>
        public static UpLoadIDPLogFilesReturnCode UpLoadIDPLogFiles(string caption, bool silent, bool showResult, string heading)
        {
            string log = OnlineBackupConstants.LogFilePath;
            try
            {
                // The log is posted as raw text/plain with no OAuth signing, and the AppId in the
                // query is the URL-encoded DBid.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(OAuthSettings.Settings.IPP_APPCENTER +
                    string.Format(kAPILogUpload, HttpUtility.UrlEncode(OLBUPersistedSettings.GetInstance().DBid ?? string.Empty)));
                request.Method = "POST";
                request.ContentType = "text/plain";
                // A missing log file still sends a POST, just with an empty body.
                byte[] body = File.Exists(log) ? File.ReadAllBytes(log) : new byte[0];
                using (Stream s = request.GetRequestStream())
                {
                    s.Write(body, 0, body.Length);
                }
                // Reading the response completes the request. An error status makes HttpWebRequest
                // throw WebException, which the catch turns into ERROR.
                using (request.GetResponse()) { }
                Logger.WriteToLog("{0}: log uploaded", caption, Logger.OLBULogLevel.INFO);
                return UpLoadIDPLogFilesReturnCode.SUCCESS;
            }
            catch (Exception ex)
            {
                Logger.WriteToLog(caption + ": log upload failed", ex);
                return UpLoadIDPLogFilesReturnCode.ERROR;
            }
        }

        #endregion

        /// <summary>
        /// The user's IPP tokens kept in the settings (the request token pair is the consumer pair).
        /// </summary>
        internal static OAuthCredentials GetUserCredentials()
        {
            // The tokens are read fresh on every call, so a sign-in or logout saved in the
            // settings takes effect on the next request.
            OLBUPersistedSettings settings = OLBUPersistedSettings.GetInstance();
            return new OAuthCredentials
            {
                AccessKey = settings.IPPAccessToken,
                AccessKeySecret = settings.IPPAccessTokenSecret,
                ConsumerKey = settings.IPPRequestToken,
                ConsumerKeySecret = settings.IPPRequestTokenSecret
            };
        }

        internal static PlatformSessionContext GetSessionContext()
        {
            OAuthCredentials credentials = GetUserCredentials();
            // Sets the process-wide OAuthSettings.Environment from the debug properties on each
            // call, before OAuthSettings.Settings is read for the parent consumer key.
            OAuthSettings.Environment = OLBUDebugProperties.OAuthEnvironment;
            SimpleKeyStore keystore = new SimpleKeyStore
            {
                AccessToken = credentials.AccessKey,
                AccessTokenSecret = credentials.AccessKeySecret,
                ConsumerKey = credentials.ConsumerKey,
                ConsumerSecret = credentials.ConsumerKeySecret,
                ParentConsumerKey = OAuthSettings.Settings.PARENT_CONSUMER_KEY
            };
            PlatformSessionContext context = new PlatformSessionContext();
            // This is the default AppToken; the record writers overwrite it with a schema version.
            context.AppToken = OAuthSettings.Settings.PARENT_CONSUMER_KEY;
            context.RequestAuthorizer = new OAuthConnector(OAuthUtils.GetOAuthUrls(), keystore);
            context.Host = OAuthUtils.GetSecurePlatformHost();
            return context;
        }
    }
}
