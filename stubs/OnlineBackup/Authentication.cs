// Stand-in for the backup engine's sign-in half (olbudataprotect): the IPP OAuth token exchange against the
// IPP service named by OAuthHelper.OAuthSettings (tokens kept in the program's settings), and the backup
// solution's own credential, kept in a file of the engine's folder.
using System;
using System.IO;
using System.Net;
using OAuthHelper;
using OnlineBackup;

namespace olbudataprotect
{
    public interface AuthenticationManagerInterface
    {
        void SetFetchCredentialsCallback(OnlineBackupManager.FetchCredentialsCallback callback);
        bool IsIPPAuthenticationSetup();
        bool IsSolutionAuthenticationSetup();
        bool AuthenticateForIPP();
        bool AuthenticateForSolution();
        string GetIPPRequestToken();
        bool SetupIPPConnection(string verifier);
        string GetSolutionRequestToken();
        bool SetupSolutionConnection(string verifier);
    }

    public class AuthenticationManager : AuthenticationManagerInterface
    {
        private readonly string m_folder;
        private OnlineBackupManager.FetchCredentialsCallback m_fetch;
        private OAuthCredentials m_request = new OAuthCredentials();
        private string m_solutionRequest;

        public AuthenticationManager(string folder)
        {
            m_folder = folder ?? ".";
        }

        private string SolutionFile { get { return Path.Combine(m_folder, "solution.credentials"); } }

        public void SetFetchCredentialsCallback(OnlineBackupManager.FetchCredentialsCallback callback)
        {
            m_fetch = callback;
        }

        public bool IsIPPAuthenticationSetup()
        {
            OLBUPersistedSettings settings = OLBUPersistedSettings.GetInstance();
            return !string.IsNullOrEmpty(settings.IPPAccessToken) && !string.IsNullOrEmpty(settings.IPPAccessTokenSecret);
        }

        public bool IsSolutionAuthenticationSetup()
        {
            return File.Exists(SolutionFile) && File.ReadAllText(SolutionFile).Length > 0;
        }

        public bool AuthenticateForIPP()
        {
            return IsIPPAuthenticationSetup();
        }

        /// <summary>Uses the stored credential, or asks the caller's callback for a verifier to make one.</summary>
        public bool AuthenticateForSolution()
        {
            if (IsSolutionAuthenticationSetup())
                return true;
            if (m_fetch == null)
                return false;
            string verifier = m_fetch(GetSolutionRequestToken(), string.Empty);
            return !string.IsNullOrEmpty(verifier) && SetupSolutionConnection(verifier);
        }

        /// <summary>Asks the IPP service for a request token ("oauth_token=..&amp;oauth_token_secret=..").</summary>
        public string GetIPPRequestToken()
        {
            m_request = OAuthCredentials.ParseCredentials(Get(OAuthSettings.Settings.URL_REQUEST_TOKEN));
            return m_request.AccessKey;
        }

        /// <summary>Trades the verifier the user brought back from sign-in for the access token, and keeps it.</summary>
        public bool SetupIPPConnection(string verifier)
        {
            string reply = Get(OAuthSettings.Settings.URL_ACCESS_TOKEN + "?oauth_token=" + Uri.EscapeDataString(m_request.AccessKey ?? "") +
                               "&oauth_verifier=" + Uri.EscapeDataString(verifier));
            OAuthCredentials access = OAuthCredentials.ParseCredentials(reply);
            if (access.IsEmpty())
                return false;
            OLBUPersistedSettings settings = OLBUPersistedSettings.GetInstance();
            settings.IPPRequestToken = m_request.AccessKey;
            settings.IPPRequestTokenSecret = m_request.AccessKeySecret;
            settings.IPPAccessToken = access.AccessKey;
            settings.IPPAccessTokenSecret = access.AccessKeySecret;
            settings.WriteDataToDisk();
            return true;
        }

        /// <summary>The solution's request token, issued by the IPP service so that its autogrant can grant it.</summary>
        public string GetSolutionRequestToken()
        {
            m_solutionRequest = OAuthCredentials.ParseCredentials(Get(OAuthSettings.Settings.URL_REQUEST_TOKEN)).AccessKey;
            return m_solutionRequest;
        }

        public bool SetupSolutionConnection(string verifier)
        {
            if (string.IsNullOrEmpty(verifier) || m_solutionRequest == null)
                return false;
            Directory.CreateDirectory(m_folder);
            File.WriteAllText(SolutionFile, m_solutionRequest + ":" + verifier);
            return true;
        }

        private static string Get(string url)
        {
            try
            {
                using (var client = new WebClient())
                    return client.DownloadString(url);
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("IPP token request failed: " + url, ex);
                return string.Empty;
            }
        }
    }
}
