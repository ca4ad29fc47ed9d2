/*
 * Starts a channel download through the service object, subscribing this manager's three handlers
 * first, and CleanUp later detaches them and clears updateOn. When the manager is not initialized
 * or has no service, the failure is reported through UpdateCompleted instead of starting anything.
 */
using System;
using System.Runtime.InteropServices;

namespace OnlineBackup.Utilities
{
    partial class ChannelUpdateManager
    {
        private static class NativeMethods
        {
            [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
            public static extern IntPtr LoadLibrary(string fileName);

            /// <summary>
            /// This is declared ANSI with exact spelling because GetProcAddress takes a
            /// narrow-character procedure name.
            /// </summary>
            [DllImport("kernel32", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true)]
            public static extern IntPtr GetProcAddress(IntPtr module, string procName);
        }

        /// <summary>
        /// Starts the channel's download; UpdateStatus and UpdateCompleted report its course.
        /// </summary>
        public void UpdateNow()
        {
            // An uninitialized manager reports "Not initialized" with code -1 and returns without
            // subscribing to anything.
            if (!initialized || service == null)
            {
                Logger.WriteToLog("Channel update not initialized: {0}", channelName, Logger.OLBULogLevel.INFO);
                if (UpdateCompleted != null)
                {
                    UpdateCompleted("Not initialized", -1);
                }
                return;
            }
            // Each UpdateNow adds one subscription of each handler, and CleanUp removes one, so
            // the two calls must be paired to avoid duplicate callbacks.
            service.ChannelStatus += ChannelUpdateManager_ChannelStatus;
            service.ChannelDownloadComplete += ChannelUpdateManager_ChannelDownloadComplete;
            service.ChannelUpdateComplete += ChannelUpdateManager_ChannelUpdateComplete;
            updateOn = true;
            service.UpdateNow(resetChannel);
        }

        private void CleanUp()
        {
            // With no service there is nothing to detach, but updateOn is still cleared.
            if (service != null)
            {
                service.ChannelStatus -= ChannelUpdateManager_ChannelStatus;
                service.ChannelDownloadComplete -= ChannelUpdateManager_ChannelDownloadComplete;
                service.ChannelUpdateComplete -= ChannelUpdateManager_ChannelUpdateComplete;
            }
            updateOn = false;
        }
    }
}
