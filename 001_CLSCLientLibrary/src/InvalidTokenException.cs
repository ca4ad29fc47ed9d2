/*
 * Exception thrown when the logging service is built with a token absent from the accepted list;
 * its constructors only forward to Exception.
 */
using System;
using System.Runtime.Serialization;

namespace CLSCLientLibrary
{
	public class InvalidTokenException : Exception
	{
		public InvalidTokenException()
		{
		}

		public InvalidTokenException(string message)
			: base(message)
		{
		}

		public InvalidTokenException(string message, Exception innerException)
			: base(message, innerException)
		{
		}

		protected InvalidTokenException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}
}
