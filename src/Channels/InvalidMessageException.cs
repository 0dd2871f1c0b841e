using System;
using System.ServiceModel;
using Torritix.Obviria.FrameworkCore;

namespace Torritix.Obviria.ServiceShell.Core.Channels {
    /// <summary>
    /// Exception indicating that a message received was considered invalid for any reason.
    /// </summary>
    /// <remarks>
    /// A client receives an <see cref="UnauthorizedClientException"/> if it has not been able to successfully authenticate itself
    /// to the service. After all components of the WCF Service Shell fully support client authentication/authorization via the
    /// Validated Named Pipe transport, this exception will replace <see cref="TimeoutException"/> as the exception thrown in that
    /// exceptional scenario.
    /// 
    /// A server receives this exception during prologue processing if it does not receive a message at all after the start of the
    /// session, or after the grace period as specified by <see cref="ValidatedNamedPipeTransportBindingElement.SecurityTimeout"/>
    /// has expired. In that situation, the server will connect to itself (if possible) to permit any pending <see cref="System.IO.Pipes.NamedPipeClientStream"/>
    /// to complete correctly (via the final flush/end or disconnect), then close that end point to ensure that repeated invalid
    /// attempts to consume that server do not affect more legitimate clients who might be delayed from connecting to the server.
    /// </remarks>
    /// <seealso cref="UnauthorizedClientException"/>
    /// <seealso cref="ValidatedNamedPipeTransportBindingElement"/>
    /// <seealso cref="FrameworkCore.ArgumentValidation"/>
    /// <seealso cref="TimeoutException"/>
    /// <seealso cref="FrameworkCore.RaisingExceptions"/>
    [Serializable]
    public sealed class InvalidMessageException : CommunicationException {
        ///<summary>Initializes a new instance of the <see cref="InvalidMessageException"/> class.</summary>
        public InvalidMessageException() {
        }
        ///<summary>Initializes a new instance of the <see cref="InvalidMessageException"/> class with a specified error message.</summary>
        ///<param name="message">The message that describes the error.</param>
        public InvalidMessageException(string message) : base(message) {
        }
        ///<summary>Initializes a new instance of the <see cref="InvalidMessageException"/> class with a specified error message and a reference to the inner exception that is the cause of this exception.</summary>
        ///<param name="message">The error message string.</param>
        ///<param name="innerException">A reference to the inner exception that is the cause of this exception.</param>
        public InvalidMessageException(string message, Exception innerException) : base(message, innerException) { }

    }
}
