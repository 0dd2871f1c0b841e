/*
 * Runs a caller's delegate under a time limit. Each Execute call creates its own
 * CancellationTokenSource that cancels after the configured timeout, and passes its token to the
 * delegate. A subclass may set a timeout action through TimeoutAction in its constructor. That
 * action is registered on the token, so it runs if the limit passes while the delegate is still
 * running, and the registration is removed once the delegate returns or throws.
 */
using System;
using System.Reactive.Disposables;
using System.Threading;

namespace Torritix.Obviria.ServiceShell.Core.Channels {
    internal class TimeoutControllerBase {

        #region construction
        protected TimeoutControllerBase(int timeoutMilliseconds) : this(TimeSpan.FromMilliseconds(timeoutMilliseconds)) {

        }
        protected TimeoutControllerBase(TimeSpan timeout) {
            _Timeout = timeout;
        }
        /// <summary>
        /// Returns this so the call can be chained. A later call replaces the earlier action.
        /// </summary>
        protected TimeoutControllerBase TimeoutAction(Action action) {
            _TimeoutAction = action;
            return this;
        }
        #endregion

        #region private/readonly
        private readonly TimeSpan _Timeout;
        private Action _TimeoutAction;
        #endregion

        #region public

        /// <summary>
        /// Executes the specified action.
        /// </summary>
        /// <param name="action">The action.</param>
        public void Execute(Action<CancellationToken> action) {
            // TimeSpan.MaxValue means no limit, so a source without a timer is built, because the
            // timed constructor rejects a span that large. The timer starts at each call, not at
            // construction.
            using (var cancelationTokenSource = (_Timeout == TimeSpan.MaxValue) ? new CancellationTokenSource() : new CancellationTokenSource(_Timeout)) {
                var cancellationToken = cancelationTokenSource.Token;
                // Disposable.Empty gives the using statement something to dispose when no timeout
                // action was set.
                using (_TimeoutAction == null ? Disposable.Empty : (IDisposable)cancellationToken.Register(_TimeoutAction)) {
                    action(cancellationToken);
                }
            }
        }

        /// <summary>
        /// Executes the specified action.
        /// </summary>
        /// <typeparam name="TResult">The type of the result.</typeparam>
        /// <param name="action">The action.</param>
        public TResult Execute<TResult>(Func<CancellationToken, TResult> action) {
            using (var cancelationTokenSource = (_Timeout == TimeSpan.MaxValue) ? new CancellationTokenSource() : new CancellationTokenSource(_Timeout)) {
                var cancellationToken = cancelationTokenSource.Token;
                using (_TimeoutAction == null ? Disposable.Empty : (IDisposable)cancellationToken.Register(_TimeoutAction)) {
                    return action(cancellationToken);
                }
            }
        }
        #endregion
    }
}
