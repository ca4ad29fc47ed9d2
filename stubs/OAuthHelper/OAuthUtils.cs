// Stand-in for the OAuth SDK's helpers that hand out the OAuth endpoints and the platform host of the current environment.
using Intuit.Platform.Client.Core;
using Intuit.Platform.Client.OAuth;

namespace OAuthHelper
{
    public static class OAuthUtils
    {
        private class SettingsUrls : IOAuthUrls
        {
            public string AccessTokenUrl { get { return OAuthSettings.Settings.URL_ACCESS_TOKEN; } }
            public string AuthorizeRequestUrl { get { return OAuthSettings.Settings.IPP_APPCENTER + "/AuthMgr/Authorize"; } }
            public string DynamicKeyRetrievalUrl { get { return OAuthSettings.Settings.URL_DYNAMIC_KEY; } }
            public string RequestTokenUrl { get { return OAuthSettings.Settings.URL_REQUEST_TOKEN; } }
        }

        public static IOAuthUrls GetOAuthUrls()
        {
            return new SettingsUrls();
        }

        public static IPlatformHost GetSecurePlatformHost()
        {
            return new PlatformHost(OAuthSettings.Settings.IPP_HOST);
        }
    }
}
