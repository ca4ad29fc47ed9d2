/*
 * Wraps a COM service manager for one named update channel. The constructor loads InetClnt.dll and
 * calls its ICInitialize export, then builds and initializes the service manager and its channels
 * and looks up the channel's service. Channel status callbacks are forwarded to UpdateStatus. On
 * completion, the channel's error code is read and CleanUp runs before the status and error go to
 * UpdateCompleted. CancelUpdate acts only while updateOn is set.
 */
using System;
using SERVICEMGR2003Lib;
using System.Runtime.InteropServices;
using System.Windows.Forms;


namespace OnlineBackup.Utilities
{
    partial class ChannelUpdateManager
    {
        private CServiceManagerClass serviceManager;
        private CServices services;
        private CService service;
        private string channelName;
        private Boolean resetChannel;
        private bool updateOn;
        private string exePath;
        /// <summary>
        /// A failed library load, export lookup or null services result leaves this false.
        /// </summary>
        private bool initialized;

        public delegate void UpdateCompleteHandler(string status, int error);
        public delegate void UpdateStatusHandler(string status);

        /// <summary>
        /// whenever a new update check is in progress
        /// </summary>
        public event UpdateCompleteHandler UpdateCompleted;

        /// <summary>
        /// status events during an update
        /// </summary>
        public event UpdateStatusHandler UpdateStatus;

        public ChannelUpdateManager(string channelName, bool resetChannel, int version, string flavor, string exePath)
        {
            // LoadLibrary returns IntPtr.Zero on failure. In that case all setup is skipped and
            // every field keeps its default.
            IntPtr lib = NativeMethods.LoadLibrary("InetClnt.dll");
            if (lib != IntPtr.Zero)
            {
                IntPtr proc = NativeMethods.GetProcAddress(lib, "ICInitialize");
                if (proc != IntPtr.Zero)
                {
                    ICInitialize icinitialize = (ICInitialize)Marshal.GetDelegateForFunctionPointer(proc, typeof(ICInitialize));
                    if (icinitialize != null)
                    {
                        // The returned value is only logged, and setup continues whatever it is.
                        ulong hr = icinitialize(0);
                        Logger.WriteToLog("InetClnt.dll icInitialize returned {0}", hr, Logger.OLBULogLevel.INFO);
                        this.channelName = channelName;
                        this.resetChannel = resetChannel;
                        this.exePath = exePath;

                        // Create the service manager, channel manager, and service
                        serviceManager = new CServiceManagerClass();
                        if (serviceManager != null)
                        {
                            serviceManager.InitializeVFP(version, flavor, exePath);
                            serviceManager.InitializeChannels();
                            services = serviceManager.Services();
                            if (services != null)
                            {
                                // initialized becomes true even if GetService finds no service for
                                // channelName and returns null.
                                service = ((IServices)services).GetService(channelName);
                                initialized = true;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The Cdecl attribute must match the export's calling convention, or calls through the
        /// delegate corrupt the stack.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate ulong ICInitialize(uint reserved);

        void ChannelUpdateManager_ChannelStatus(string channelName, string status)
        {
            // The null check avoids a NullReferenceException when nothing is subscribed.
            if (UpdateStatus != null)
            {
                UpdateStatus(status);
            }
        }

        void ChannelUpdateManager_ChannelUpdateComplete(string status)
        {
            // The error is read from serviceManager before CleanUp runs, and then passed to
            // subscribers together with the status.
            int error = serviceManager.error(channelName);
            CleanUp();
            if (UpdateCompleted != null)
            {
                UpdateCompleted(status, error);
            }
        }

        void ChannelUpdateManager_ChannelDownloadComplete(string channelName)
        {
            
        }
        public void CancelUpdate()
        {
            // When no update is running this does nothing. Clearing the flag afterward makes a
            // second cancel a no-op.
            if (updateOn)
            {
                serviceManager.CancelUpdates();
                CleanUp();
                updateOn = false;
            }
        }
    }
}
