// Stand-in for the backup engine's host process and its Windows service (IBuEngHost / QBIDPService): the engine
// here runs in-process, so the proxy only logs what it is asked to start, clean up or install.
namespace OnlineBackup
{
    public static class IBuEngHostProxy
    {
        public const string ServiceName = OCDUtils.kServiceName;

        public static sendprogress sendprogressdelegate;

        /// <summary>Whether the engine's service runs on this machine: once installed.</summary>
        private static volatile bool s_serviceRunning;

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
            return s_serviceRunning && serviceName == ServiceName;
        }

        public static void InstallQBIDPService(string msiPath)
        {
            Record("Install " + msiPath);
            s_serviceRunning = true;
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
