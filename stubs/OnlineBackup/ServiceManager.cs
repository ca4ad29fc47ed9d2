// Stand-in for the host program's update service manager (COM SERVICEMGR2003Lib): a channel "downloads" its
// update by copying the files of an update source folder (UPDATE_CHANNEL_SOURCE/<channel>) into the host
// program's Components/<channel>/OCD folder under its data path, reporting status and completion as the COM
// events did (an empty status with error 0 is success).
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Microsoft.Win32;

namespace SERVICEMGR2003Lib
{
    /// <summary>
    /// Each channel name gets one cached CService; UpdateNow copies the files on a background
    /// thread, so the events fire on that thread, and the outcome (0 done, 1 failed, 2 cancelled)
    /// is stored per channel for error() to read.
    /// </summary>
    public delegate void ChannelStatusHandler(string channelName, string status);
    public delegate void ChannelUpdateCompleteHandler(string status);
    public delegate void ChannelDownloadCompleteHandler(string channelName);

    public interface IServices
    {
        CService GetService(string channelName);
    }

    public class CServiceManagerClass
    {
        public const string SourceVariable = "UPDATE_CHANNEL_SOURCE";

        internal readonly Dictionary<string, int> Errors = new Dictionary<string, int>();
        internal string HostFolder;
        private CServices m_services;

        /// <summary>The host's data path for that version and flavor, as the host registered it; else the program folder handed in.</summary>
        public void InitializeVFP(int version, string flavor, string exePath)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\Intuit\FenriVex\" + version + @".0\" + flavor))
                HostFolder = (key == null ? null : key.GetValue("DataPath") as string) ?? exePath;
        }

        public void InitializeChannels()
        {
            m_services = new CServices(this);
        }

        public CServices Services()
        {
            return m_services;
        }

        public int error(string channelName)
        {
            lock (Errors) return Errors.TryGetValue(channelName, out int e) ? e : 0;
        }

        public void CancelUpdates()
        {
            if (m_services != null)
                m_services.CancelAll();
        }
    }

    public class CServices : IServices
    {
        private readonly CServiceManagerClass m_manager;
        private readonly Dictionary<string, CService> m_channels = new Dictionary<string, CService>();

        internal CServices(CServiceManagerClass manager)
        {
            m_manager = manager;
        }

        public CService GetService(string channelName)
        {
            lock (m_channels)
            {
                if (!m_channels.TryGetValue(channelName, out CService service))
                    m_channels[channelName] = service = new CService(m_manager, channelName);
                return service;
            }
        }

        internal void CancelAll()
        {
            lock (m_channels)
                foreach (CService s in m_channels.Values) s.Cancel();
        }
    }

    public class CService
    {
        private readonly CServiceManagerClass m_manager;
        private volatile bool m_cancel;

        internal CService(CServiceManagerClass manager, string channelName)
        {
            m_manager = manager;
            Name = channelName;
        }

        public string Name { get; private set; }

        public event ChannelStatusHandler ChannelStatus;
        public event ChannelDownloadCompleteHandler ChannelDownloadComplete;
        public event ChannelUpdateCompleteHandler ChannelUpdateComplete;

        internal void Cancel() { m_cancel = true; }

        /// <summary>Starts the download on its own thread; the events report its course.</summary>
        public void UpdateNow(bool resetChannel)
        {
            m_cancel = false;
            new Thread(Download) { IsBackground = true }.Start();
        }

        private void Download()
        {
            int error = 0;
            string status = string.Empty;
            try
            {
                string source = Path.Combine(Environment.GetEnvironmentVariable(CServiceManagerClass.SourceVariable) ?? "", Name);
                if (!Directory.Exists(source))
                    throw new DirectoryNotFoundException(source);
                string target = Path.Combine(m_manager.HostFolder, "Components", Name, "OCD");
                Directory.CreateDirectory(target);
                foreach (string file in Directory.GetFiles(source))
                {
                    if (m_cancel)
                        throw new OperationCanceledException();
                    ChannelStatus?.Invoke(Name, "Downloading " + Path.GetFileName(file));
                    File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
                }
                ChannelDownloadComplete?.Invoke(Name);
            }
            catch (Exception ex)
            {
                error = ex is OperationCanceledException ? 2 : 1;
                status = ex is OperationCanceledException ? "Cancelled" : "Failed";
            }
            lock (m_manager.Errors) m_manager.Errors[Name] = error;
            ChannelUpdateComplete?.Invoke(status);
        }
    }
}
