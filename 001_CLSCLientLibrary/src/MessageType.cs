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
        Error
    }
}
