// Stand-in for the host program's bridge (OnlineBackup.QB_Comm): what the accounting program tells this one
// about itself and its open company. No host runs here, so it starts empty and keeps what the code sets.
using System;
using OAuthHelper;

namespace OnlineBackup.QB_Comm
{
    public class QBSettings
    {
        private static readonly QBSettings s_this = new QBSettings();

        public static QBSettings GetInstance()
        {
            return s_this;
        }

        public string QBVersion { get; set; }
        public string QBOAuthToken { get; set; }
        public string RealmId { get; private set; }
        public string DBID { get; set; }
        public string Email { get; set; }
        public string CompanyName { get; set; }
        public string Filepath { get; set; }

        public void UpdateRealm(string realmId)
        {
            RealmId = realmId;
        }

        public void ClearQBSettings()
        {
            QBOAuthToken = RealmId = DBID = Email = CompanyName = Filepath = null;
        }
    }

    public class QBInfo
    {
        private static readonly QBInfo s_this = new QBInfo();

        public static QBInfo GetInstance()
        {
            return s_this;
        }

        public string QBMajorVersion { get; private set; }

        public void SetQBMajorVersion(string version)
        {
            QBMajorVersion = version;
        }
    }

    /// <summary>The link to the running host; with no host here, Init reports that no host data came.</summary>
    public static class QBProxy
    {
        public static bool IgnoreStartupStatus { get; set; }

        public static void Init()
        {
            QBActionHandler.Raise(new QBActionHandler.QBActionReceivedArgs(string.Empty));
        }
    }

    public static class QBActionHandler
    {
        public class QBActionReceivedArgs : EventArgs
        {
            public QBActionReceivedArgs(string action) { Action = action; }
            public string Action { get; private set; }
        }

        public static event EventHandler<QBActionReceivedArgs> QBActionReceived;

        internal static void Raise(QBActionReceivedArgs args)
        {
            QBActionReceived?.Invoke(null, args);
        }
    }

    /// <summary>Where in the host the user asked for this program (the /Setup=n number), and the sign-in page for it.</summary>
    public static class QBAccessPoints
    {
        public enum AccessPoint
        {
            Other = 0,
            FileMenu = 1,
            BackupMenu = 2,
            AppCenter = 3,
            DirectToIPPLogin = 4
        }

        public static AccessPoint UserAccessPoint
        {
            get { return Program.Args.m_accessPoint; }
        }

        public static string GetLandingPageURLForAccessPoint(AccessPoint accessPoint)
        {
            return OAuthSettings.Settings.IPP_APPCENTER + "/landing?accesspoint=" + accessPoint.ToString();
        }
    }
}
