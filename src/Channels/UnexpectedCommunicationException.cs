/*
 * Exception type for communication failures. Because it derives from the WCF
 * CommunicationException, handlers that catch that base type also catch it, and its constructors
 * only forward to the base.
 */
using System;
using System.ServiceModel;

namespace Torritix.Obviria.ServiceShell.Core.Channels
{
	public sealed class UnexpectedCommunicationException : CommunicationException
	{
		public UnexpectedCommunicationException() { }

		public UnexpectedCommunicationException(string message) :
			base(message) { }

		public UnexpectedCommunicationException(string message, Exception innerException) :
			base(message, innerException) { }
	}
}
