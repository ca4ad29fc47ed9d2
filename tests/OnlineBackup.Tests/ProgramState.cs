using System;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace OnlineBackup.Tests
{
    /// <summary>
    /// What the program's start does before its logic runs, done once when the tests load: one working folder
    /// for the settings, history and schedule it keeps, and a thread with a message loop (the tray window's)
    /// on which status changes are handed out.
    /// </summary>
    internal static class ProgramState
    {
        public static readonly string WorkFolder = Path.Combine(Path.GetTempPath(), "olbu-logic-" + Guid.NewGuid().ToString("N"));
        private static Control s_window;

        [ModuleInitializer]
        internal static void Start()
        {
            OnlineBackupConstants.WorkingPath = WorkFolder;
            Directory.CreateDirectory(WorkFolder);
            // the tests run in the runner's own domain, unloaded at the end (its process exit is never seen there)
            AppDomain.CurrentDomain.DomainUnload += (sender, args) =>
            {
                try { Directory.Delete(WorkFolder, true); } catch (IOException) { }
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree("Software\\Intuit\\NorvaTo", false); // the settings' registry half
            };
            var ready = new ManualResetEvent(false);
            var thread = new Thread(() =>
            {
                s_window = new Control();
                s_window.CreateControl();
                OLBUStatus.GetInstance();
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.WaitOne();
        }

        /// <summary>Runs the code on the window's thread, where status changes are handled at once.</summary>
        public static void OnWindowThread(Action action)
        {
            s_window.Invoke(action);
        }

        /// <summary>Signs in to the IPP/billing stand-in server (with the plan the test gave it), as the sign-in page does:
        /// each request token is granted by the autogrant page and its verifier handed to the manager.</summary>
        public static OnlineBackupManager SignIn()
        {
            OnlineBackupManager manager = OnlineBackupManager.GetInstance();
            Assert.True(manager.SetupIPPConnection(Autogrant(manager.GetIPPRequestToken(), "IPPRequestToken")));
            Assert.True(manager.SetupSolutionAuthentication(Autogrant(manager.GetSolutionRequestToken(), "SymRequestToken")));
            Assert.True(manager.IsAuthenticationComplete());
            return manager;
        }

        /// <summary>The verifier on the autogrant page for a request token, read as the sign-in page reads it; null if none.</summary>
        public static string Autogrant(string requestToken, string tokenType)
        {
            string body;
            using (var client = new WebClient())
                body = client.DownloadString(OAuthHelper.OAuthSettings.Settings.URL_AUTOGRANT + requestToken + "&tokenType=" + tokenType);
            if (!body.Contains("\"result\":\"ok\"") || !body.Contains("\"verifier\":"))
                return null;
            string rest = body.Substring(body.IndexOf("\"verifier\":") + 12);
            return rest.Substring(0, rest.IndexOf("\""));
        }

        /// <summary>Forgets the sign-in and entitlement, so the next test starts signed out.</summary>
        public static void SignOut()
        {
            OLBUPersistedSettings settings = OLBUPersistedSettings.GetInstance();
            settings.IPPAccessToken = settings.IPPAccessTokenSecret = settings.IPPRequestToken = settings.IPPRequestTokenSecret = null;
            settings.CurrentEntitlement = OnlineBackupEntitlements.Unknown;
            settings.WriteDataToDisk();
            File.Delete(Path.Combine(OnlineBackupManager.GetInstance().SolutionWorkingDirectory, "solution.credentials"));
        }

        /// <summary>Waits up to the time given for work done on other threads.</summary>
        public static bool WaitFor(Func<bool> condition, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end) return false;
                Thread.Sleep(100);
            }
            return true;
        }
    }
}
