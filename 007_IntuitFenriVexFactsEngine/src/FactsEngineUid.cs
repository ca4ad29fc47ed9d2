/*
 * Provides a process-wide singleton that returns an identifier kept in the file FactsEngine.UID
 * under the engine context's persistence folder. The first GetUid reads the file, and if it is
 * missing or empty it creates an uppercase GUID and writes it. A non-empty result is cached on the
 * instance. A named mutex serializes that read-or-create step across every process using the same
 * name, so concurrent first runs end up with one shared value. An unnamed mutex guards creation of
 * the singleton within the process.
 */
using System;
using System.IO;
using System.Threading;
using System.Globalization;
namespace Intuit.FenriVex.FactsEngine
{
    public class FactsEngineUid
    {
        static private readonly string uidCreationMutexName = "B8BD2E9C-8093-4BD6-A68A-A5108A2A4958";
        static private FactsEngineUid instance = null;
        /// <summary>
        /// Unnamed, so it only coordinates threads in this process.
        /// </summary>
        static private Mutex createMutex = new Mutex();
        private string uid = null;
        private Mutex uidCreationMutex;
        static public FactsEngineUid Instance
        {
            get
            {
                // Checked again after taking the mutex, so two threads racing here create only one
                // instance.
                if (instance == null)
                {
                    try
                    {
                        createMutex.WaitOne();
                        if (instance == null)
                        {
                            instance = new FactsEngineUid();
                        }
                    }
                    finally
                    {
                        createMutex.ReleaseMutex();
                    }
                }
                return instance;
            }
        }

        public string GetUid()
        {
            // Only a non-empty value is cached; if writing failed and returned empty, the next
            // call tries again.
            if (!string.IsNullOrEmpty(uid))
            {
                return uid;
            }

            try
            {
                // Held across both the read and the create, so another process cannot write a
                // different value between them.
                uidCreationMutex.WaitOne();
                uid = ReadPersistedUid();
                if (string.IsNullOrEmpty(uid))
                {
                    uid = CreateAndPersistUid();
                }
            }
            finally
            {
                uidCreationMutex.ReleaseMutex();
            }
            return uid;
        }

        public void EnsureAvailable()
        {
            GetUid();
        }

        private static string CreateAndPersistUid()
        {
            // Stays empty when writing fails; the error is logged rather than thrown.
            string uidValue = string.Empty;
            try
            {
                string uidPersistFileName = GetUidPersistFilename();
                string guid = Guid.NewGuid().ToString("D", CultureInfo.InvariantCulture);
                guid = guid.ToUpperInvariant();
                // Overwrites any existing file content.
                File.WriteAllText(uidPersistFileName, guid);
                uidValue = guid;
            }
            catch (Exception exp)
            {
                Interfaces.ILogger logger = Factory.GetInstance<Interfaces.ILogger>();
                logger.LogError("FactsEngineUid", string.Format("Unable to persist uid; Error:{0}", exp.ToString()));
            }
            return uidValue;
        }

        private static string ReadPersistedUid()
        {
            string uid = string.Empty;
            string uidPersistFileName = GetUidPersistFilename();
            if (File.Exists(uidPersistFileName))
            {
                try
                {
                    // The text is returned as stored, so any whitespace in the file becomes part
                    // of the uid.
                    uid = File.ReadAllText(uidPersistFileName);
                }
                catch (Exception exp)
                {
                    Interfaces.ILogger logger = Factory.GetInstance<Interfaces.ILogger>();
                    logger.LogError("FactsEngineUid", string.Format("Unable to read persisted uid; Error:{0}", exp.ToString()));
                }
            }
            return uid;
        }

        private static string GetUidPersistFilename()
        {
            return Path.Combine(EngineContext.CurrentContext.FolderForPersistence, "FactsEngine.UID");
        }

        private FactsEngineUid()
        {
            // Opens the system-wide mutex with this name, or creates it if none exists, without
            // taking ownership.
            uidCreationMutex = new Mutex(false, uidCreationMutexName);
        }

    }
}
