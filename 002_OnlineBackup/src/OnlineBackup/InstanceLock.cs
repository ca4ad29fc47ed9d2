using System;
using System.IO;
using System.Runtime.InteropServices;

namespace OnlineBackup
{
    /// <summary>
    /// Where named mutexes are only seen inside one process (Mono on Unix), the program's single-instance
    /// mutex is backed by an exclusive lock on a file of the same name in the temp folder; elsewhere the
    /// mutex alone decides and Taken is always true.
    /// </summary>
    internal sealed class InstanceLock : IDisposable
    {
        private const int LOCK_EX = 2, LOCK_NB = 4;
        private readonly FileStream m_file;

        [DllImport("libc", SetLastError = true)]
        private static extern int flock(int fd, int operation);

        public bool Taken { get; private set; }

        public InstanceLock(string name)
        {
            Taken = true;
            if (Environment.OSVersion.Platform != PlatformID.Unix)
                return;
            m_file = new FileStream(Path.Combine(Path.GetTempPath(), name + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            Taken = flock(m_file.SafeFileHandle.DangerousGetHandle().ToInt32(), LOCK_EX | LOCK_NB) == 0;
        }

        public void Dispose()
        {
            if (m_file != null)
                m_file.Dispose();
        }
    }
}
