using System;
using System.IO;
using System.Linq;
using System.Threading;
using CLSCLientLibrary.Interface;

namespace CLSCLientLibrary
{
    /// <summary>
    /// Static facade over a chain of ICLSLogger instances; every call goes to the current head,
    /// which may pass the message on through its Successor.
    /// </summary>
    internal class CLSLogger
    {
        public const string CLSLoggerLogFileName = "CLSClientLogger.log";
        private static ICLSLogger m_headLogger;

        // The directory that holds the log file.
        private static readonly string LogFileDirectoryName;

        /// <summary>
        /// Runs once, before first use. If the directory cannot be created here, the type
        /// initializer fails and every later use of the class throws TypeInitializationException.
        /// </summary>
        static CLSLogger()
        {
            string localAppDirectory = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Aggregate folds Path.Combine over the parts, giving
            // LocalApplicationData\Contoso\CLSLibrary\CLSClientLogger.log.
            string fullPathToLogFile = new[] { localAppDirectory, "Contoso", "CLSLibrary", CLSLoggerLogFileName }.Aggregate(Path.Combine);
            LogFileDirectoryName = Path.GetDirectoryName(fullPathToLogFile);
            EnsureDirectoryExists();
            m_headLogger = new Logger(fullPathToLogFile);
        }

        /// <summary>
        /// Also called before every write, so a directory deleted while the process runs is
        /// recreated.
        /// </summary>
        private static void EnsureDirectoryExists()
        {
            if (!Directory.Exists(LogFileDirectoryName))
            {
                Directory.CreateDirectory(LogFileDirectoryName);
            }
        }

        /// <summary>
        ///     The way to add more Loggers to the chain. The new logger becomes the head of the chain
        ///     and passes on to the previous head as its successor.
        /// </summary>
        /// <param name="logger"></param>
        public static void AddLogger(ICLSLogger logger)
        {
            if (logger == null)
            {
                throw new ArgumentNullException("logger");
            }

            // Not synchronized: two concurrent calls can both take the same old head, and one of
            // the new loggers drops out of the chain.
            logger.Successor = m_headLogger;
            m_headLogger = logger;
        }

        /// <summary>
        ///     Write the message string to the configured destinations. Formats like String.Format().
        /// </summary>
        /// <param name="type">MessageType</param>
        /// <param name="message">string</param>
        /// <param name="args">param[]</param>
        public static void LogMessage(MessageType type, string message, params object[] args)
        {
            // Up to three attempts. Access errors retry at once, IO errors wait one second first,
            // so a call can block for about three seconds. Any other exception reaches the caller.
            // If all attempts fail, the message is silently lost.
            bool loggingSucceeded = false;
            int attemptCount = 0;
            while (attemptCount < 3 && !loggingSucceeded)
            {
                try
                {
                    EnsureDirectoryExists();
                    m_headLogger.LogMessage(type, message, args);
                    loggingSucceeded = true;
                }

                catch (UnauthorizedAccessException)
                {
                   // do nothing;
                }

                catch (IOException)
                {
                    Thread.Sleep(1000);
                }

                finally
                {
                    // Counted in finally so that every outcome, success or caught failure, uses up
                    // one attempt.
                    attemptCount++;
                }
            }
        }

        /// <summary>
        ///     Write the error message to the configured destinations. Formats like
        ///     String.Format().
        /// </summary>
        /// <param name="format">string</param>
        /// <param name="args">param[]</param>
        public static void LogErrorMessage(string format, params object[] args)
        {
            // Same retry rules as LogMessage: three attempts, a one-second pause after each
            // IOException, and the message is dropped when they run out.
            bool loggingSucceeded = false;
            int attemptCount = 0;
            while (attemptCount < 3 && !loggingSucceeded)
            {
                try
                {
                    EnsureDirectoryExists();
                    m_headLogger.LogErrorMessage(format, args);
                    loggingSucceeded = true;
                }

                catch (UnauthorizedAccessException)
                {
                    // do nothing;
                }

                catch (IOException)
                {
                    Thread.Sleep(1000);
                }

                finally
                {
                    attemptCount++;
                }
            }
        }

        /// <summary>
        ///     Write the debug message to the configured destinations. Formats like
        ///     String.Format().
        /// </summary>
        /// <param name="format">string</param>
        /// <param name="args">param[]</param>
        public static void LogDebugMessage(string format, params object[] args)
        {
            // Same retry rules as LogMessage: three attempts, a one-second pause after each
            // IOException, and the message is dropped when they run out.
            bool loggingSucceeded = false;
            int attemptCount = 0;
            while (attemptCount < 3 && !loggingSucceeded)
            {
                try
                {
                    EnsureDirectoryExists();
                    m_headLogger.LogDebugMessage(format, args);
                    loggingSucceeded = true;
                }

                catch (UnauthorizedAccessException)
                {
                    // do nothing;
                }

                catch (IOException)
                {
                    Thread.Sleep(1000);
                }

                finally
                {
                    attemptCount++;
                }
            }
        }
    }
}
