// Stand-in for the backup engine's host process and its Windows service (IBuEngHost / QBIDPService): the engine
// here runs in-process, so the proxy only records what it is asked to start, clean up or install.
using System;
using System.Collections.Generic;

namespace OnlineBackup
{
    public static class IBuEngHostProxy
    {
        public const string ServiceName = "QBIDPService";

        public static sendprogress sendprogressdelegate;

        /// <summary>Services this machine runs; a test may add one.</summary>
        public static readonly HashSet<string> RunningServices = new HashSet<string>();

        /// <summary>What the program asked of the host, in order.</summary>
        public static readonly List<string> Requests = new List<string>();

        public static bool HostStarted { get; private set; }

        public static void InitIBuEngHost(bool reset, bool startHostProcess)
        {
            Record("Init reset=" + reset + " start=" + startHostProcess);
            HostStarted = startHostProcess;
        }

        public static void CleanIBuEngHost(bool elevatedOnly)
        {
            Record("Clean elevated=" + elevatedOnly);
            if (!elevatedOnly)
                HostStarted = false;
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
            lock (Requests) Requests.Add(what);
            Logger.WriteToLog("IBuEngHost: {0}", what, Logger.OLBULogLevel.TRACE);
        }
    }
}
