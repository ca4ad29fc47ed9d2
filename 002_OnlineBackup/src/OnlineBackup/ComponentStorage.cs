using System;
using System.IO;
using CLSCLientLibrary.Crypto;

namespace OnlineBackup
{
    /// <summary>
    /// Named streams of an application kept as files in a folder (settings, history).
    /// </summary>
    public class ComponentStorage
    {
        public ComponentStream GetStream(string appName, string path, string streamName)
        {
            Directory.CreateDirectory(path);
            return new ComponentStream(StreamFile(appName, path, streamName));
        }

        public bool DeleteStreamFile(string appName, string path, string streamName)
        {
            string file = StreamFile(appName, path, streamName);
            if (!File.Exists(file)) return false;
            File.Delete(file);
            return true;
        }

        private static string StreamFile(string appName, string path, string streamName)
        {
            return Path.Combine(path, appName + "." + streamName);
        }
    }

    /// <summary>
    /// One stream's content; v1 and v2 content is encrypted with CryptUtil.
    /// </summary>
    public class ComponentStream
    {
        public enum EncryptType { None, v1, v2 }

        private readonly string m_file;

        public ComponentStream(string file)
        {
            m_file = file;
        }

        public bool IsEmpty()
        {
            return !File.Exists(m_file) || new FileInfo(m_file).Length == 0;
        }

        /// <returns>The number of bytes read; content that does not decrypt throws and leaves data unset.</returns>
        public int Read(out byte[] data, EncryptType encryptType)
        {
            byte[] stored = IsEmpty() ? new byte[0] : File.ReadAllBytes(m_file);
            data = stored.Length > 0 && encryptType != EncryptType.None ? new CryptUtil().DecryptData(stored) : stored;
            return data.Length;
        }

        public void Write(byte[] data, EncryptType encryptType)
        {
            File.WriteAllBytes(m_file, encryptType == EncryptType.None ? data : new CryptUtil().EncryptData(data));
        }
    }
}
