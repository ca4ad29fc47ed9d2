using Intuit.FenriVex.FactsEngine.Interfaces;
using System;
using System.IO;

namespace Intuit.FenriVex.FactsEngine
{
    /// <summary>
    /// Class that allows for loading and storing persisted engine state.
    /// </summary>
    public class PersistedEngineState : ContextPersist, IPersistedEngineState
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public PersistedEngineState() : base("FSPersistedState", "State") {}

        /// <summary>
        /// Initialize the engine state.
        /// </summary>
        protected override void Initialize()
        {
            var logger = Factory.GetInstance<ILogger>();
            Stream fileStream = null;
            
            try
            {
                string filename = GetPersistFilePath();
                if(false == File.Exists(filename))
                {
                    // The file does not exist, nothing to load.
                    return;
                }

                // Open the file in read-only more.
                fileStream = File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // Load comes from ContextPersist. A read or parse failure is logged as a warning
                // and leaves the state as loaded so far.
                Load(fileStream);
            }
            catch(Exception e)
            {
                // Errors from reading the state, including a folder that is not set, are logged
                // rather than thrown.
                logger.LogWarning("PersistedEngineState", "Unable to read persisted state; Error:{0}", e.ToString());
            }
            finally
            {
                if(null != fileStream)
                {
                    fileStream.Close();
                }
            }
        }

        /// <summary>
        /// Save the application state.
        /// </summary>
        public void Save()
        {
            var logger = Factory.GetInstance<ILogger>();
            Stream fileStream = null;
            
            try
            {
                string filename = GetPersistFilePath();

                // Open the file in create mode.
                fileStream = File.Open(filename, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
                DumpToStream(fileStream);
            }
            catch(Exception e)
            {
                // Save never throws; callers cannot tell whether it succeeded.
                logger.LogWarning("PersistedEngineState", "Unable to persisted state; Error:{0}", e.ToString());
            }
            finally
            {
                if(null != fileStream)
                {
                    fileStream.Close();
                }
            }
        }

        /// <summary>
        /// Get the file-path for the persistence file.
        /// </summary>
        private string GetPersistFilePath()
        {
            // Unlike the fact cache path, an empty folder is rejected here instead of resolving to
            // the working directory.
            if(string.IsNullOrEmpty(EngineContext.CurrentContext.FolderForPersistence))
            {
                throw new Exception("FolderForPersistence is not set");
            }

            return Path.Combine(EngineContext.CurrentContext.FolderForPersistence, PersistedEngineState.StatePersistFilename);
        }

        /// <summary>
        /// Filename for the state persist.
        /// </summary>
        private static readonly string StatePersistFilename = "FactEngine.psf";
    }
}
