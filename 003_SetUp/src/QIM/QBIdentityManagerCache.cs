using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using DataSyncUtils;

namespace SetUp.QIM
{
    /// <summary>
    /// The IPP user signed in for a company file, with the OAuth and opaque tokens the login returned
    /// </summary>
    public class QBIdentityManagerRecord
    {
        public string IPPUserID { get; set; }
        public OAuthCredentials Credentials { get; set; }
        public string OpaqueToken { get; set; }
    }

    /// <summary>
    /// Keeps the identity record of each company file between runs: one file per company file under the
    /// user's application data (user id, credentials, opaque token; a line each), loaded for the open company file.
    /// </summary>
    public class QBIdentityManagerCache
    {
        private QBIdentityManagerRecord m_Record;
        private bool m_bLoaded;
        private string m_LoadedFor;

        public bool IsLoaded()
        {
            return m_bLoaded && m_LoadedFor == QBInformation.CompanyFile;
        }

        public void LoadRecordFromDB()
        {
            m_Record = ReadRecord();
            m_LoadedFor = QBInformation.CompanyFile;
            m_bLoaded = true;
        }

        /// <summary>
        /// Forgets the record held in memory; the stored one stays until sign-out
        /// </summary>
        public void ResetCache()
        {
            m_Record = null;
        }

        public QBIdentityManagerRecord GetRecord()
        {
            return m_Record;
        }

        public void CacheSyncParameters(string userID, OAuthCredentials credentials, string opaqueToken)
        {
            m_Record = new QBIdentityManagerRecord { IPPUserID = userID, Credentials = credentials, OpaqueToken = opaqueToken };
            WriteRecord(m_Record);
        }

        public void DeleteOAuthTokensForthisUser()
        {
            QBIdentityManagerRecord stored = ReadRecord();
            foreach (QBIdentityManagerRecord rec in new[] { m_Record, stored })
            {
                if (rec != null)
                {
                    rec.Credentials = null;
                    rec.OpaqueToken = null;
                }
            }
            if (stored != null)
            {
                WriteRecord(stored);
            }
        }

        public void DeleteIPPUserIDForthisUser()
        {
            m_Record = null;
            File.Delete(RecordPath());
        }

        private QBIdentityManagerRecord ReadRecord()
        {
            string path = RecordPath();
            string[] lines = File.Exists(path) ? File.ReadAllLines(path) : new string[0];
            if (lines.Length < 3)
            {
                return null;
            }
            return new QBIdentityManagerRecord
            {
                IPPUserID = lines[0],
                Credentials = lines[1].Length == 0 ? null : OAuthCredentials.ParseCredentials(lines[1]),
                OpaqueToken = lines[2].Length == 0 ? null : lines[2]
            };
        }

        private void WriteRecord(QBIdentityManagerRecord rec)
        {
            string path = RecordPath();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, new[] { rec.IPPUserID ?? "", rec.Credentials == null ? "" : rec.Credentials.ToString(), rec.OpaqueToken ?? "" });
        }

        private static string RecordPath()
        {
            byte[] hash;
            using (SHA1 sha = SHA1.Create())
            {
                hash = sha.ComputeHash(Encoding.UTF8.GetBytes(QBInformation.CompanyFile ?? ""));
            }
            string name = BitConverter.ToString(hash).Replace("-", "") + ".txt";
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SetUp", "QBIdentity", name);
        }
    }
}
