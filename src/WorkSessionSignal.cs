/*
 * Relays session start and end through two static events, passing the reason unchanged, null
 * included. WorkSession raises the start event in Create and the end event on its first Dispose.
 */
using System;
using System.Threading;

namespace Torritix.Obviria.ServiceShell.Core
{
    /// <summary>
    /// Cross-AppDomain work session relay for module broker code running in child AppDomains.
    /// </summary>
    public static class WorkSessionSignal
    {
        public static event Action<string> SessionStarted;
        public static event Action<string> SessionEnded;

        public static void BeginSession(string reason)
        {
            SessionStarted?.Invoke(reason);
        }

        public static void EndSession(string reason)
        {
            SessionEnded?.Invoke(reason);
        }
    }

    public sealed class WorkSession : IDisposable
    {
        private readonly string _Reason;
        private int _Disposed;

        private WorkSession(string reason)
        {
            _Reason = reason;
        }

        public static WorkSession Create(string reason)
        {
            WorkSession session = new WorkSession(reason);
            // If a start handler throws, Create throws and no session exists to end.
            WorkSessionSignal.BeginSession(reason);
            return session;
        }

        public void Dispose()
        {
            // Exchange lets only the first Dispose, even under concurrent calls, raise
            // SessionEnded.
            if (Interlocked.Exchange(ref _Disposed, 1) == 0)
            {
                WorkSessionSignal.EndSession(_Reason);
            }
        }
    }
}
