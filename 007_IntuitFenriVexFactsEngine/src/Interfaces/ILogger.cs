namespace Intuit.FenriVex.FactsEngine.Interfaces
{
    /// <summary>
    /// Interface that should be implemented by the downstream application to provide any
    /// custom logging mechanism
    /// </summary>
    public interface ILogger
    {
        /// <summary>
        /// Method that is invoked when a debug message is logged 
        /// </summary>
        /// <param name="source">The source of the logging</param>
        /// <param name="message">The format for the message as a printf style string.</param>
        /// <param name="args">Arguments for the format meant to be formatted (without normalization)</param>
        void LogDebug(string source, string message, params object[] args);

        /// <summary>
        /// Method that is invoked when an informational message is logged 
        /// </summary>
        ///  <param name="source">The source of the logging</param>
        /// <param name="message">The format for the message as a printf style string.</param>
        /// <param name="args">Arguments for the format meant to be formatted (without normalization)</param>
        void LogInfo(string source, string message, params object[] args);

        /// <summary>
        /// Method that is invoked when a warning message is logged 
        /// </summary>
        ///  <param name="source">The source of the logging</param>
        /// <param name="message">The format for the message as a printf style string.</param>
        /// <param name="args">Arguments for the format meant to be formatted (without normalization)</param>
        void LogWarning(string source, string message, params object[] args);

        /// <summary>
        /// Method that is invoked when an error message is logged 
        /// </summary>
        ///  <param name="source">The source of the logging</param>
        /// <param name="message">The format for the message as a printf style string.</param>
        /// <param name="args">Arguments for the format meant to be formatted (without normalization)</param>
        void LogError(string source, string message, params object[] args);
    }
}
