using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;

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
            if (s_window != null) return;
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
