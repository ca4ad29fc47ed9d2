using System;
using System.IO;

namespace OnlineBackup
{
    /// <summary>
    /// Debug and support overrides, read from "Debug.properties" in the working folder: one
    /// "Name=Value" a line; a missing file or name gives the default.
    /// </summary>
    public static class OLBUDebugProperties
    {
        public const string PropertiesFileName = "Debug.properties";

        public static string GetOLBUProperty(string name)
        {
            string file = Path.Combine(OnlineBackupConstants.WorkingPath, PropertiesFileName);
            if (!File.Exists(file)) return null;
            foreach (string line in File.ReadAllLines(file))
            {
                int eq = line.IndexOf('=');
                if (eq > 0 && string.Equals(line.Substring(0, eq).Trim(), name, StringComparison.OrdinalIgnoreCase))
                {
                    return line.Substring(eq + 1).Trim();
                }
            }
            return null;
        }

        public static bool GetOLBUPropertyBool(string name, bool defaultValue)
        {
            bool value;
            return bool.TryParse(GetOLBUProperty(name), out value) ? value : defaultValue;
        }

        public static bool GetOLBUDebugPropertyBool(string name, bool defaultValue)
        {
            return GetOLBUPropertyBool(name, defaultValue);
        }

        public static int GetOLBUPropertyInt(string name, int defaultValue)
        {
            int value;
            return int.TryParse(GetOLBUProperty(name), out value) ? value : defaultValue;
        }

        public static int GetOLBUDebugPropertyInt(string name, int defaultValue)
        {
            return GetOLBUPropertyInt(name, defaultValue);
        }

        /// <summary>
        /// Throws when the property names this backup set (or "*"), to try the error paths.
        /// </summary>
        public static void ThrowExceptionIfForced(string name, string setName)
        {
            string value = GetOLBUProperty(name);
            if (value == "*" || (!string.IsNullOrEmpty(value) && string.Equals(value, setName, StringComparison.OrdinalIgnoreCase)))
            {
                throw new OnlineBackupException(string.Format("{0} forced for {1}", name, setName), null,
                    (uint)OnlineBackupError.ONLINE_BACKUP_OPERATION_FAILED, name);
            }
        }

        /// <summary>
        /// The sign-in environment; PROD unless the "OAuthEnvironment" property names another.
        /// </summary>
        public static OAuthHelper.OAuthEnvironment OAuthEnvironment
        {
            get
            {
                OAuthHelper.OAuthEnvironment env;
                return Enum.TryParse(GetOLBUProperty("OAuthEnvironment"), true, out env) ? env : OAuthHelper.OAuthEnvironment.PROD;
            }
        }
    }
}
