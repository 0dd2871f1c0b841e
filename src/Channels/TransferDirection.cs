namespace Torritix.Obviria.ServiceShell.Core.Channels
{
    /// <summary>
    /// Tells the shared pipe channel which side of an exchange a message travels on.
    /// </summary>
    internal enum TransferDirection
    {
        /// <summary>
        /// Indicates the message was sent through the channel as a request from a client application.
        /// </summary>
        Request,

        /// <summary>
        /// Indicates the message was sent through the channel as a response to a request.
        /// </summary>
        Response,
    }
}
