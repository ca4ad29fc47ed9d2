using System;

using Intuit.FenriVex.FactsEngine.Interfaces;

namespace Intuit.FenriVex.FactsEngine
{
    /// <summary>
    /// A log that wraps another logger and filters the
    /// logging calls based on a given log-level.
    /// </summary>
    internal class LogLevelFilteringLogger : ILogger
    {
        /// <summary>
        /// Construct a log-level filtering logger.
        /// </summary>
        /// <param name="logger"> The logger to wrap. </param>
        public LogLevelFilteringLogger(ILogger logger)
        {
            if (null == logger)
            {
                // A null inner logger would fail on the first delegate bind, so it is rejected
                // here.
                throw new ArgumentNullException("logger", "Logger cannot be null");
            }

            // Store the logger to delegate to.
            this.logger = logger;

            // Default to the lowest log level.
            SetLogLevel(LogLevel.Error);
        }

        /// <summary>
        /// Set the log level on the logger.
        /// </summary>
        /// <param name="level"> The log level to use. </param>
        public void SetLogLevel(LogLevel level)
        {
            // Configure the defaults first.
            ConfigureDefaults();
            
            // LogLevel is marked Flags, but only the exact values are matched. A combined value
            // falls to default, which keeps errors only.
            switch(level)
            {
                case LogLevel.Debug:
                    ConfigureLoggers(logger.LogDebug, logger.LogInfo, logger.LogWarning, logger.LogError);
                    break;

                case LogLevel.Info:
                    ConfigureLoggers(NullLog, logger.LogInfo, logger.LogWarning, logger.LogError);
                    break;
                
                case LogLevel.Warning:
                    ConfigureLoggers(NullLog, NullLog, logger.LogWarning, logger.LogError);
                    break;
                
                case LogLevel.Error:
                    ConfigureLoggers(NullLog, NullLog, NullLog, logger.LogError);
                    break;

                default:
                    //do nothing
                    return;
            }
        }

        /// <summary>
        /// Log a debug message.
        /// </summary>
        /// <param name="source"> The source of the logging.</param>
        /// <param name="message"> The format for the message as a printf style string. </param>
        /// <param name="args"> Arguments for the format meant to be formatted (without normalization). </param>
        public void LogDebug(string source, string message, params object[] args)
        {
            try
            {
                // Exceptions from the inner logger are swallowed so that logging can never break
                // the engine.
                LogDebugAction(source, message, args);
            }
            catch (Exception) {}
        }

        /// <summary>
        /// Log a informational message.
        /// </summary>
        /// <param name="source"> The source of the logging.</param>
        /// <param name="message"> The format for the message as a printf style string. </param>
        /// <param name="args"> Arguments for the format meant to be formatted (without normalization). </param>
        public void LogInfo(string source, string message, params object[] args)
        {
            try
            {
                LogInfoAction(source, message, args);
            }
            catch (Exception) {}
        }

        /// <summary>
        /// Log a warning message.
        /// </summary>
        /// <param name="source"> The source of the logging.</param>
        /// <param name="message"> The format for the message as a printf style string. </param>
        /// <param name="args"> Arguments for the format meant to be formatted (without normalization). </param>
        public void LogWarning(string source, string message, params object[] args)
        {
            try
            {
                LogWarningAction(source, message, args);
            }
            catch (Exception) {}
        }

        /// <summary>
        /// Log a error message.
        /// </summary>
        /// <param name="source"> The source of the logging.</param>
        /// <param name="message"> The format for the message as a printf style string. </param>
        /// <param name="args"> Arguments for the format meant to be formatted (without normalization). </param>
        public void LogError(string source, string message, params object[] args)
        {
            try
            {
                LogErrorAction(source, message, args);
            }
            catch (Exception) {}
        }

        /// <summary>
        /// Null-log that acts as a dummy delegate.
        /// </summary>
        /// <param name="source"> The source of the logging. </param>
        /// <param name="message"> The format for the message as a printf style string. </param>
        /// <param name="args"> Arguments for the format meant to be formatted (without normalization). </param>
        private void NullLog(string source, string message, params object[] args)
        {
            // Used in place of a real log method so a filtered call needs no level check.
            return;
        }

        /// <summary>
        /// Configure the loggers to use the dummy delegate.
        /// </summary>
        private void ConfigureDefaults()
        {
            // Defaults to the lowest log level which is the error level.
            ConfigureLoggers(NullLog, NullLog, NullLog, logger.LogError);
        }

        /// <summary>
        /// Configure the loggers.
        /// </summary>
        /// <param name="logDebugAction"> Debug logger. </param>
        /// <param name="logInfoAction"> The Info logger. </param>
        /// <param name="logWarningAction"> The Warning logger. </param>
        /// <param name="logErrorAction"> The Error logger. </param>
        private void ConfigureLoggers(
            Action<string, string, object[]> logDebugAction,
            Action<string, string, object[]> logInfoAction,
            Action<string, string, object[]> logWarningAction,
            Action<string, string, object[]> logErrorAction)
        {
            LogDebugAction = logDebugAction;
            LogInfoAction = logInfoAction;
            LogWarningAction = logWarningAction;
            LogErrorAction = logErrorAction;
        }

        /// <summary>
        /// The logger to which we're delegating all our calls to.
        /// </summary>
        private ILogger logger;

        /// <summary>
        /// Function called when a debug message is logged.
        /// </summary>
        private Action<string, string, object[]> LogDebugAction;
        
        /// <summary>
        /// Function called when an error message is logged.
        /// </summary>
        private Action<string, string, object[]> LogErrorAction;

        /// <summary>
        /// Function called when an info message is logged.
        /// </summary>
        private Action<string, string, object[]> LogInfoAction;

        /// <summary>
        /// Function called when a warning message is logged.
        /// </summary>
        private Action<string, string, object[]> LogWarningAction;
    }
}
