using System;

namespace Torritix.Obviria.ServiceShell.Core.Channels {
    /// <summary>
    /// If the timeout expires while Execute is still running, disposable.Dispose runs on the
    /// cancellation callback thread. Disposing after a normal return is left to the caller.
    /// </summary>
    internal sealed class DisposableTimeoutController : TimeoutControllerBase {
        /// <summary>
        /// Initializes a new instance of the <see cref="DisposableTimeoutController"/> class.
        /// </summary>
        /// <param name="disposable">The disposable.</param>
        /// <param name="timeout">The timeout.</param>
        public DisposableTimeoutController(IDisposable disposable, TimeSpan timeout) : base(timeout) {
            TimeoutAction(disposable.Dispose);
        }
    }
}
