/*
 * Exception type this library throws for its own errors, such as a configured logging URL whose
 * host is outside the accepted domains; its constructors only forward to Exception.
 */
using System;
using System.Runtime.Serialization;

namespace CLSClientLibrary
{
	public class CLSClientLibraryException : Exception
	{
		public CLSClientLibraryException()
		{
		}

		public CLSClientLibraryException(string message)
			: base(message)
		{
		}

		public CLSClientLibraryException(string message, Exception innerException)
			: base(message, innerException)
		{
		}

		protected CLSClientLibraryException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}
}
