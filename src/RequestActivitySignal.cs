/*
 * Raises process-wide events for request and operation activity and keeps two in-flight counters.
 * The Started methods increment a counter before raising their event, and the Completed methods
 * decrement it before raising theirs. ReportRequest only raises an event. Handlers run
 * synchronously on the caller's thread, so an exception from a handler reaches the caller after
 * the count has already changed.
 */
using System;
using System.Threading;
using Torritix.Obviria.ServiceShell.ServiceModel;

namespace Torritix.Obviria.ServiceShell.Core
{
    /// <summary>
    /// In-process relay that reports request and operation activity as events
    /// and keeps counts of in-flight requests and operations.
    /// </summary>
    [Obsolete("Superseded by WorkSessionSignal (cross-AppDomain relay in child domains) and WorkerSessionTracker (default-AppDomain counter + events) for worker idle-exit tracking. Module idle tracking uses EmbeddedServiceFactoryContainer.Ping() directly. Remaining callsites in ModuleManager and OperationContainer are harmless but redundant and will be removed in a future cleanup pass.")]
    public static class RequestActivitySignal
    {
        /// <summary>
        /// Changed only through Interlocked and read through Volatile.Read, so callers on any
        /// thread see current values.
        /// </summary>
        private static int _InflightRequests;
        private static int _InflightOperations;

        public static event Action<string> RequestReceived;
        public static event Action<string> RequestStarted;
        public static event Action<string> RequestCompleted;
        public static event Action<string> OperationStarted;
        public static event Action<string> OperationCompleted;

        public static int InflightRequests => Volatile.Read(ref _InflightRequests);
        public static int InflightOperations => Volatile.Read(ref _InflightOperations);

        public static void ReportRequest(string action)
        {
            // A null action or key reaches handlers as an empty string, here and in every Report
            // method.
            RequestReceived?.Invoke(action ?? string.Empty);
        }

        public static void ReportRequestStarted(string action)
        {
            Interlocked.Increment(ref _InflightRequests);
            RequestStarted?.Invoke(action ?? string.Empty);
        }

        public static void ReportRequestCompleted(string action)
        {
            // An unmatched completion is clamped: with the count at 0, Decrement gives -1 and the
            // count is reset to 0.
            int remaining = Interlocked.Decrement(ref _InflightRequests);
            if (remaining < 0)
            {
                Interlocked.Exchange(ref _InflightRequests, 0);
            }
            RequestCompleted?.Invoke(action ?? string.Empty);
        }

        public static void ReportOperationStarted(string operationKey)
        {
            Interlocked.Increment(ref _InflightOperations);
            OperationStarted?.Invoke(operationKey ?? string.Empty);
        }

        public static void ReportOperationCompleted(string operationKey)
        {
            int remaining = Interlocked.Decrement(ref _InflightOperations);
            if (remaining < 0)
            {
                Interlocked.Exchange(ref _InflightOperations, 0);
            }
            OperationCompleted?.Invoke(operationKey ?? string.Empty);
        }
    }
}
