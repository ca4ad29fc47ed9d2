using System;

namespace Intuit.FenriVex.FactsEngine.Interfaces
{
    /// <summary>
    /// Enum values representing the level of logging verbosity
    /// </summary>
    [Flags]
    public enum LogLevel
    {
        /// <summary>
        /// Most verbose log level; While making use of custom loggers,
        /// implementer must take care to log all messages passed to her
        /// when this log level is being used 
        /// </summary>
        Debug = 0,

        /// <summary>
        /// The information messages which the implementer should log
        /// when this log level is being used
        /// </summary>
        Info = 1,

        /// <summary>
        /// Messages which indicate potential (warnings) issues 
        /// which the implementer should log when this log level is being used
        /// </summary>
        Warning = 2,

        /// <summary>
        /// Messages that indicate error(s) which needs attention
        /// </summary>
        Error = 3
    }

    /// <summary>
    /// The indicator as to whether the upload of fact diagnostics
    /// was successful or failed
    /// </summary>
    public enum UploadStatus
    {
        /// <summary>
        /// These values are explicit, so their numbers stay fixed if members are reordered.
        /// </summary>
        Failed = 0,
        Succeeded = 1
    }


    /// <summary>
    /// Configuration class that downstream applications can make use of to specify
    /// configurable aspects of the Facts Request engine.
    /// </summary>
    public interface IEngineConfig
    {
        /// <summary>
        /// The engine is turned on or off.
        /// </summary>
        bool IsEngineTurnedOn { get; }

        /// <summary>
        /// Level of logging 
        /// </summary>
        LogLevel LogLevel { get; }

        /// <summary>
        /// Time window for a Fact to be evaluated before it is deemed 'timed out'
        /// </summary>
        TimeSpan QueryTimeOut { get; }

        /// <summary>
        /// Gets or sets the time after the upload of the facts
        /// in the cached store
        /// </summary>
        TimeSpan UploadFrequency { get; }

        /// <summary>
        /// Path where the diagnostics file will be stored.
        /// </summary>
        string DiagnosticsFilePath { get; }

        /// <summary>
        /// Time to wait after the file is opened to cache the facts.
        /// </summary>
        /// <remarks>This is used when attempting to cache FS_* facts to ensure
        /// that the facts are read after the file is actually existing on render.</remarks>
        TimeSpan WaitTimeAfterFileOpen { get; }

        /// <summary>
        /// Throttle time for the evaluation of facts.
        /// </summary>
        TimeSpan ThrottleTimeFactEvaluation { get; }
        
        /// <summary>
        /// Gets whether the Evaluation time will be tracked for each fact. 
        /// This will require a Stopwatch to be run which will affect overall performance.
        /// </summary>
        bool IsEvaluationTimeTurnedOn { get; }
    }
}
