// Stand-in for the host program's bridge that the set-up reads: company file, licence, INI and configuration switches, data-sync start.
// Every answer is a setting that the host (here a test or the example) sets; the defaults keep each set-up gate closed.
using System;
using System.Collections.Generic;
using ManagedCommon.Utils.Tracing;
using OAuthHelper;

namespace DataSyncUtils
{
    public class QBInformation
    {
        private static readonly Dictionary<string, string> realmsForSetup = new Dictionary<string, string>();

        /// <summary>The open company file (empty when none is open).</summary>
        public static string CompanyFile { get; set; } = string.Empty;
        public static string LicenseKey { get; set; }
        public static string ProductId { get; set; }

        public static string GetLicenseKey() { return LicenseKey; }
        public static string GetProductId() { return ProductId; }

        /// <summary>The realm kept in the open company file for a retried set-up.</summary>
        public static string GetRealmToBeUsedForSetup()
        {
            string realm;
            lock (realmsForSetup) return realmsForSetup.TryGetValue(CompanyFile, out realm) ? realm : string.Empty;
        }

        public static void SetRealmToBeUsedForSetup(string realm)
        {
            lock (realmsForSetup) realmsForSetup[CompanyFile] = realm;
        }
    }

    /// <summary>Starts data sync for the open company file with the signed-in user's tokens and the company realm.</summary>
    public class CompanyFileSyncStarter
    {
        private static readonly CompanyFileSyncStarter instance = new CompanyFileSyncStarter();
        private static readonly Dictionary<string, OAuthCredentials> syncedFiles = new Dictionary<string, OAuthCredentials>();
        private OAuthCredentials credentials;
        private string realmId;

        public static CompanyFileSyncStarter Instance() { return instance; }

        public void SetSyncParameters(OAuthCredentials credentials, string realmId)
        {
            this.credentials = credentials;
            this.realmId = realmId;
        }

        public void StartSetupForCompanyFileAtFileOpen() { Start("when the file opens"); }

        public void StartSetupForCompanyFileNow() { Start("now"); }

        /// <summary>The tokens the given company file syncs with, or null when it does not sync.</summary>
        internal static OAuthCredentials FindSync(string companyFile)
        {
            OAuthCredentials sync;
            lock (syncedFiles) return syncedFiles.TryGetValue(companyFile ?? string.Empty, out sync) ? sync : null;
        }

        private void Start(string when)
        {
            if (credentials == null || credentials.IsEmpty() || string.IsNullOrEmpty(realmId))
                throw new InvalidOperationException("Data sync needs the signed-in user's tokens and a company realm.");
            lock (syncedFiles) syncedFiles[QBInformation.CompanyFile] = credentials;
            TraceMessage.Info("Data sync for " + QBInformation.CompanyFile + " with realm " + realmId + " starts " + when);
        }
    }
}

namespace SetUp.Utils
{
    public class ProxyToQB
    {
        /// <summary>The host's INI switch for the data-sync window.</summary>
        public static bool IniShowsIPPWindow { get; set; }
        public static bool SupportedSku { get; set; }
        public static bool SingleLicense { get; set; }
        public static bool AdminUser { get; set; }
        public static bool SampleCompanyFile { get; set; } = true;

        public bool CanShowIPPWindow() { return IniShowsIPPWindow; }
        public static bool IsSupportedSKUForEcosysytem() { return SupportedSku; }
        public static bool IsSingleLicense() { return SingleLicense; }
        public static bool IsSampleCompanyFile() { return SampleCompanyFile; }
        public static bool IsAdminUser() { return AdminUser; }
    }

    public class FEATURESBRIDGE
    {
        public static bool IsDataSyncSetupComplete()
        {
            return DataSyncUtils.CompanyFileSyncStarter.FindSync(DataSyncUtils.QBInformation.CompanyFile) != null;
        }
    }

    public class ESIUtility
    {
        /// <summary>The last warning shown (the host shows it in a message box; here it goes to the console).</summary>
        public static string LastWarning { get; private set; }

        public static void ShowWarningMessage(string message)
        {
            LastWarning = message;
            Console.Error.WriteLine("Warning: " + message);
        }
    }
}

namespace EcoSystemConfiguration
{
    /// <summary>The host's configuration-file switches for the data-sync set-up.</summary>
    public class QBEcoSystemConfiguration
    {
        private static readonly QBEcoSystemConfiguration instance = new QBEcoSystemConfiguration();

        public static QBEcoSystemConfiguration Instance() { return instance; }

        public bool EcoSystemEnableInESI { get; set; }
        public bool EcoSystemEnableInUpgrade { get; set; }
    }
}
