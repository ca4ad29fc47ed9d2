/*
 * File logger that appends one formatted line per message and then passes the same call to an
 * optional Successor, forming a chain of loggers. Each line holds local time, process id, managed
 * thread id, message type and text, and writes are serialized per instance by a lock.
 */
using CLSCLientLibrary.Interface;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace CLSCLientLibrary
{
	internal class Logger : ICLSLogger
	{
		private readonly string m_logFilePath;
		private readonly object m_lock = new object();

		public Logger(string logFilePath)
		{
			m_logFilePath = logFilePath;
		}

		public void LogMessage(MessageType type, String format, params object[] args)
		{
			// A null format throws before anything is written or forwarded.
			if (format == null)
			{
				throw new ArgumentNullException("format");
			}

			String message = String.Format(format, args);

			LogMessage(message, type);

			// Successor receives the raw format and arguments, not the formatted text, so it
			// formats them itself.
			if (Successor != null)
			{
				Successor.LogMessage(type, format, args);
			}
		}

		public void LogErrorMessage(String format, params object[] args)
		{
			if (format == null)
			{
				throw new ArgumentNullException("format");
			}

			String message = String.Format(format, args);

			LogMessage(message, MessageType.Error);

			if (Successor != null)
			{
				Successor.LogErrorMessage(format, args);
			}
		}

		/// <summary>
		/// Unlike the other methods, this neither writes nor forwards to Successor.
		/// </summary>
		public void LogDebugMessage(String message, params object[] args)
		{
			// No Op
		}

		public ICLSLogger Successor { get;set; }

		[Conditional("DEBUG")]
		private void LogInDebugMessage(String message, object[] args)
		{
			LogMessage(MessageType.Debug, message, args);
		}

		private string FormatMessage(MessageType type, String message)
		{
			return string.Format("{0}; ProcessId={1}; ThreadId={2}; MessageType={3}; Message={4}.", DateTime.Now, Process.GetCurrentProcess().Id,
								  Thread.CurrentThread.ManagedThreadId, type, message);
		}

		private void WriteToFile(String message)
		{
			lock (m_lock)
			{
				// Each write opens the file in append mode; FileShare.Read lets others read it
				// meanwhile, and disposing the writer also closes this stream.
				FileStream stream = new FileStream(m_logFilePath, FileMode.Append, FileAccess.Write, FileShare.Read);
				using (StreamWriter writer = new StreamWriter(stream))
				{
					writer.WriteLine(message);
				}
			}
		}

		private void LogMessage(String message, MessageType type)
		{
			string outputMessage = FormatMessage(type, message);
			WriteToFile(outputMessage);
		}
	}
}
