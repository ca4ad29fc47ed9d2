/*
 * Appends formatted lines to one log file, filters them by a global level, and tags each line with
 * the time, the level and the thread id. Every public entry point funnels into Write. Write drops
 * messages above LogLevel, appends the exception text and sets the tracking flag when an exception
 * is given, and swallows file errors. FunctionalityWrapper times a block of work, logging its
 * results along the way and the elapsed time when disposed.
 */
using System;
using System.IO;

namespace OnlineBackup
{
    /// <summary>
    /// Writes the application log (OnlineBackupConstants.LogFileName in the working folder).
    /// A message is written when its level is not above LogLevel.
    /// </summary>
    public static class Logger
    {
        public enum OLBULogLevel { ERROR, WARNING, INFO, TRACE, EXTREME }

        /// <summary>
        /// Lower enum values are more severe; with the default TRACE, only EXTREME messages are
        /// dropped.
        /// </summary>
        public static OLBULogLevel LogLevel = OLBULogLevel.TRACE;

        /// <summary>
        /// Serializes appends so that lines from different threads do not interleave.
        /// </summary>
        private static readonly object s_lock = new object();

        public static void WriteToLog(string message)
        {
            Write(OLBULogLevel.INFO, message, null);
        }

        public static void WriteToLog(string message, Exception ex)
        {
            Write(OLBULogLevel.ERROR, message, ex);
        }

        /// <summary>
        /// The last argument may be a level or an exception; the others fill the format.
        /// </summary>
        public static void WriteToLog(string format, params object[] args)
        {
            OLBULogLevel level = OLBULogLevel.INFO;
            Exception ex = null;
            int count = args == null ? 0 : args.Length;
            // For example, WriteToLog("Set {0}", name, OLBULogLevel.TRACE) strips the level and
            // leaves one format argument. A trailing exception instead sets the level to ERROR and
            // is appended after the message.
            if (count > 0 && args[count - 1] is OLBULogLevel)
            {
                level = (OLBULogLevel)args[--count];
            }
            else if (count > 0 && args[count - 1] is Exception)
            {
                ex = (Exception)args[--count];
                level = OLBULogLevel.ERROR;
            }
            object[] formatArgs = new object[count];
            if (count > 0) Array.Copy(args, formatArgs, count);
            string message;
            // A format that does not match its arguments still gets logged, as the raw format
            // followed by the arguments joined with commas.
            try { message = string.Format(format ?? string.Empty, formatArgs); }
            catch (FormatException) { message = format + " " + string.Join(", ", formatArgs); }
            Write(level, message, ex);
        }

        private static void Write(OLBULogLevel level, string message, Exception ex)
        {
            // Checked before any file work, so filtered messages cost no I/O, although the params
            // overload has already formatted them.
            if (level > LogLevel) return;
            if (ex != null)
            {
                message += Environment.NewLine + ex;
                OnlineBackup.Utilities.OmnitureTracking.getInstance().TrackableExceptionFound = true;
            }
            // An unwritable file or folder loses the line instead of throwing into the caller.
            try
            {
                lock (s_lock)
                {
                    Directory.CreateDirectory(OnlineBackupConstants.WorkingPath);
                    File.AppendAllText(OnlineBackupConstants.LogFilePath,
                        string.Format("{0:yyyy-MM-dd HH:mm:ss} {1} [{2}] {3}\r\n", DateTime.Now, level, System.Threading.Thread.CurrentThread.ManagedThreadId, message));
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Logs the results of one piece of work, and its end when disposed.
        /// </summary>
        public class FunctionalityWrapper : IDisposable
        {
            private readonly DateTime m_start = DateTime.Now;

            public void Result(string message)
            {
                Write(OLBULogLevel.INFO, message, null);
            }

            public void Result(string message, OLBULogLevel level)
            {
                Write(level, message, null);
            }

            public void Dispose()
            {
                // Logs the time elapsed since construction, at TRACE.
                Write(OLBULogLevel.TRACE, "Done in " + (DateTime.Now - m_start), null);
            }
        }
    }
}
