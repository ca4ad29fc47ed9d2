// Stand-in for the OAuth SDK's settings: the service URLs of the selected environment, all built from one
// base address taken from the IPP_SERVICE_URL environment variable (a local stand-in server, e.g. http://127.0.0.1:port).
using System;

namespace OAuthHelper
{
    public enum OAuthEnvironment
    {
        PROD,
        QA,
        RTB,
        QA_IPP,
        RTB_IPP
    }

    public class OAuthSettings
    {
        public const string BaseUrlVariable = "IPP_SERVICE_URL";

        public static OAuthEnvironment Environment { get; set; } = OAuthEnvironment.PROD;

        public static OAuthSettings Settings
        {
            get { return new OAuthSettings((System.Environment.GetEnvironmentVariable(BaseUrlVariable) ?? string.Empty).TrimEnd('/')); }
        }

        private readonly string m_base;

        private OAuthSettings(string baseUrl)
        {
            m_base = baseUrl;
        }

        public string IPP_HOST { get { return m_base; } }
        public string IPP_APPCENTER { get { return m_base + "/appcenter"; } }
        public string PARENT_CONSUMER_KEY { get { return "idp-" + Environment.ToString().ToLowerInvariant(); } }
        public string URL_REQUEST_TOKEN { get { return m_base + "/oauth/request_token"; } }
        public string URL_ACCESS_TOKEN { get { return m_base + "/oauth/access_token"; } }
        public string URL_DYNAMIC_KEY { get { return m_base + "/oauth/dynamic_key"; } }
        // the callers append a request token, or a dbid, straight to these two
        public string URL_AUTOGRANT { get { return IPP_APPCENTER + "/autogrant?oauth_token="; } }
        public string URL_CHANGE_PLAN { get { return IPP_APPCENTER + "/changeplan?dbid="; } }
        public string URL_MANAGE_ACCOUNT { get { return IPP_APPCENTER + "/manageaccount"; } }
    }
}
