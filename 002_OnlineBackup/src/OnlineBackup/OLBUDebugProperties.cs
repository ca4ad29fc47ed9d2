namespace OnlineBackup
{
    /// <summary>
    /// Debug and support overrides. No override source is read: each caller gets the default it
    /// names, so no setting can change a sign-in or entitlement check.
    /// </summary>
    public static class OLBUDebugProperties
    {
        public static string GetOLBUProperty(string name)
        {
            return null;
        }

        public static bool GetOLBUPropertyBool(string name, bool defaultValue)
        {
            return defaultValue;
        }

        public static bool GetOLBUDebugPropertyBool(string name, bool defaultValue)
        {
            return defaultValue;
        }

        public static int GetOLBUPropertyInt(string name, int defaultValue)
        {
            return defaultValue;
        }

        public static int GetOLBUDebugPropertyInt(string name, int defaultValue)
        {
            return defaultValue;
        }

        /// <summary>Forces no exception: no override names a set.</summary>
        public static void ThrowExceptionIfForced(string name, string setName)
        {
        }

        /// <summary>The sign-in environment: PROD.</summary>
        public static OAuthHelper.OAuthEnvironment OAuthEnvironment
        {
            get { return OAuthHelper.OAuthEnvironment.PROD; }
        }
    }
}
