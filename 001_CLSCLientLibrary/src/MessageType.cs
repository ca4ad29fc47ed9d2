namespace CLSCLientLibrary
{
    /// <summary>
    /// Severity of a log message, from lowest to highest.
    /// </summary>
    public enum MessageType
    {
        Debug,
        Info,
        Warning,
        Error,
        /// <summary>
        /// A record of key/value attributes rather than a severity.
        /// </summary>
        KeyValue
    }
}
