// Stand-in for the backup engine's host process and its Windows service (IBuEngHost / QBIDPService): the engine
// here runs in-process, so the proxy only logs what it is asked to start, clean up or install.
using System.Collections.Generic;

namespace OnlineBackup
{
    public static class IBuEngHostProxy
    {
        public const string ServiceName = "QBIDPService";

        public static sendprogress sendprogressdelegate;

        /// <summary>Services this machine runs: the engine's, once installed.</summary>
        private static readonly HashSet<string> RunningServices = new HashSet<string>();

        public static void InitIBuEngHost(bool reset, bool startHostProcess)
        {
            Record("Init reset=" + reset + " start=" + startHostProcess);
        }

        public static void CleanIBuEngHost(bool elevatedOnly)
        {
            Record("Clean elevated=" + elevatedOnly);
        }

        public static bool IsServiceInstalledAndRunning(string serviceName)
        {
            lock (RunningServices) return RunningServices.Contains(serviceName);
        }

        public static void InstallQBIDPService(string msiPath)
        {
            Record("Install " + msiPath);
            lock (RunningServices) RunningServices.Add(ServiceName);
        }

        /// <summary>The legacy backup product is not installed here: the call fails with its "not subscribed" code.</summary>
        public static uint Legacy_IsSubscribed()
        {
            Record("Legacy_IsSubscribed");
            return 0x80004005;
        }

        private static void Record(string what)
        {
            Logger.WriteToLog("IBuEngHost: {0}", what, Logger.OLBULogLevel.TRACE);
        }
    }
}
