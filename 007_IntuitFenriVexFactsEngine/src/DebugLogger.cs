/*
 * Implements ILogger by writing every message to the console, with the same output at all four
 * levels. The source argument is not printed.
 */
using System;
using Intuit.FenriVex.FactsEngine.Interfaces;

namespace Intuit.FenriVex.FactsEngine
{
    internal class DebugLogger : ILogger
    {
        public void LogDebug(string source, string message, params object[] args)
        {
            WriteLog(source, message, args);
        }

        public void LogInfo(string source, string message, params object[] args)
        {
            WriteLog(source, message, args);
        }

        public void LogWarning(string source, string message, params object[] args)
        {
            WriteLog(source, message, args);
        }

        public void LogError(string source, string message, params object[] args)
        {
            WriteLog(source, message, args);
        }

        private void WriteLog(string source, string message, object[] args)
        {
            string logMessage = GetLogMessage(source, message, args);
            Console.WriteLine(logMessage);
        }

        /// <summary>
        /// Formats only when arguments are supplied, so a message containing braces but no
        /// arguments prints as written. A message whose placeholders need more arguments than were
        /// passed throws FormatException.
        /// </summary>
        private string GetLogMessage(string source, string message, params object[] args)
        {
            string logMessage = message;
            if (args != null && args.Length > 0)
            {
                logMessage = String.Format(message, args);
            }
            return logMessage;
        }
    }
}
