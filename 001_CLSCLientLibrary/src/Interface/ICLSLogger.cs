namespace CLSCLientLibrary.Interface
{
    /// <summary>
    /// One link in a chain of responsibility; Successor is null at the end of the chain.
    /// </summary>
    public interface ICLSLogger
    {
        /// <summary>
        ///     Write a message to the appropriate endpoint(s).
        /// </summary>
        void LogMessage(MessageType type, string message, params object[] args);
        void LogErrorMessage(string message, params object[] args);
        void LogDebugMessage(string message, params object[] args);
        /// <summary>
        ///     Get the next logger in the chain.
        /// </summary>
        ICLSLogger Successor { get; set; }
    }
}
