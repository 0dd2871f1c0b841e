/*
 * Starts a deferred worker host on demand and confirms that its ModuleContainer endpoint is
 * reachable before callers use it. A wake request first probes the endpoint or a module
 * registration. Only if that probe fails does it send a wake line over the activator named pipe,
 * wait for a READY reply, and then poll the endpoint with growing delays. The static fields
 * _BaselineWorkerPipeReady and _activatorReadyModule cache a successful wake under
 * _BaselineWakeSync, and ClearBaselineWorkerPipeReady drops that cache so the next call wakes
 * again. Separately, a machine-wide named mutex plus a per-thread depth counter lets a caller hold
 * a cross-process worker-wake session, entered and exited in matching pairs on the same thread.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Obviria.Logger;
using Torritix.Obviria.ServiceShell.Core.Channels.ValidatedNamedPipe;
using Torritix.Obviria.ServiceShell.Core.Configuration;

namespace Torritix.Obviria.ServiceShell.Core
{
    /// <summary>
    /// Starts ServiceShell.ServiceHost.exe on demand (deferred host activation).
    /// </summary>
    public static class WorkerHostActivation
    {
        /// <summary>
        /// The Global prefix places the mutex in the machine-wide namespace, so processes in
        /// different logon sessions contend for the same lock.
        /// </summary>
        private const string BaselineCrossProcessSessionMutexName = "Global\\Torritix.Obviria.BaselineWorkerWake";
        /// <summary>
        /// Upper bound for the mutex wait in EnterBaselineCrossProcessSession, which is two
        /// minutes. After it expires, the enter call returns false instead of blocking further.
        /// </summary>
        private const int BaselineCrossProcessSessionTimeoutMs = 120000;

        /// <summary>Prevents re-entrant serialized services from releasing the cross-process mutex early.</summary>
        [ThreadStatic]
        private static int _baselineSessionReentrancyDepth;

        /// <summary>
        /// Name of the module last confirmed reachable. Together with _BaselineWorkerPipeReady, it
        /// lets TryBaselineWakeForModule return at once for that module. Only
        /// MarkBaselineActivatorVerifiedModule sets it, and ClearBaselineWorkerPipeReady nulls it.
        /// </summary>
        private static string _activatorReadyModule;
        /// <summary>
        /// Cached result of the last successful wake or probe. It is read and written under
        /// _BaselineWakeSync and is cleared before each activator handshake, so a failed wake
        /// leaves it false.
        /// </summary>
        private static bool _BaselineWorkerPipeReady;

        /// <summary>
        /// Holds the cross-process worker-wake lock so one session does not race another session's wake.
        /// </summary>
        public static bool EnterBaselineCrossProcessSession()
        {
            // The depth is ThreadStatic because a Mutex is owned by the thread that acquired it.
            // Nested enters on the same thread only bump the count, and only the outermost call
            // waits on the mutex.
            _baselineSessionReentrancyDepth++;
            // For example, a service that enters while its caller already holds the session sees
            // depth 2 and returns true without touching the mutex.
            if (_baselineSessionReentrancyDepth > 1)
            {
                return true;
            }

            // Tracked so the catch block knows whether the mutex is held and must be released
            // before reporting failure.
            bool acquired = false;
            try
            {
                // The Lazy creates the named mutex on first use. WaitOne blocks for up to the
                // timeout and returns false if another holder keeps it that long.
                acquired = _BaselineCrossProcessSessionMutex.Value.WaitOne(BaselineCrossProcessSessionTimeoutMs);
                if (!acquired)
                {
                    // Undo the increment made above so that a later Exit call is not expected for
                    // a session that was never entered.
                    _baselineSessionReentrancyDepth--;
                    _Logger.Warn($"EnterBaselineCrossProcessSession: mutex wait timed out after {BaselineCrossProcessSessionTimeoutMs}ms — another process is holding the worker-wake lock.");
                }

                return acquired;
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex is still acquired by this thread, so the depth stays
                // incremented and the caller must call ExitBaselineCrossProcessSession as usual.
                _Logger.Debug("EnterBaselineCrossProcessSession: abandoned mutex acquired — previous holder exited without releasing.");
                return true;
            }
            catch (Exception ex)
            {
                // If the wait succeeded before the exception, give the mutex back so it is not
                // held by a session that reports failure.
                if (acquired)
                {
                    try
                    {
                        _BaselineCrossProcessSessionMutex.Value.ReleaseMutex();
                    }
                    catch
                    {
                        _Logger.Debug($"EnterBaselineCrossProcessSession: mutex release failed — {ex.GetType().Name}: {ex.Message}");
                    }
                }

                // Every failure path restores the depth, so the counter matches only the enters
                // that returned true.
                _baselineSessionReentrancyDepth--;
                _Logger.Error($"EnterBaselineCrossProcessSession failed: {ex.ToString()}", ex);
                return false;
            }
        }

        /// <summary>Releases the cross-process worker-wake lock after a baseline service session completes.</summary>
        public static void ExitBaselineCrossProcessSession()
        {
            // Mirrors the enter call. Only when the depth drops back to zero does this thread
            // release the mutex. ReleaseMutex on a thread that does not own it throws, and that
            // exception is logged and swallowed here.
            _baselineSessionReentrancyDepth--;
            if (_baselineSessionReentrancyDepth > 0)
            {
                return;
            }

            try
            {
                _BaselineCrossProcessSessionMutex.Value.ReleaseMutex();
            }
            catch (Exception ex)
            {
                _Logger.Debug($"ExitBaselineCrossProcessSession: mutex release failed — {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Wakes <see cref="ServiceHost"/> and waits for the ModuleContainer endpoint without requiring a
        /// successful module registry lookup (bootstrap/discovery before concrete services are registered).
        /// </summary>
        public static bool TryBaselineWakeOnce()
        {
            // When deferred activation is off, the worker host is treated as always running, so no
            // wake is attempted.
            if (!DeferredActivationPolicy.UsesDeferredActivation)
            {
                return true;
            }

            // Serializes wakes within this process so that concurrent callers do not send parallel
            // wake commands. A second caller waits here and then usually finds the cached flag
            // set.
            lock (_BaselineWakeSync)
            {
                // A cached ready flag is trusted only after a fresh endpoint probe, so a worker
                // that exited since the last wake is woken again.
                if (_BaselineWorkerPipeReady && TryVerifyModuleContainerEndpoint())
                {
                    return true;
                }

                _Logger.Info("TryBaselineWakeOnce: pipe not ready or endpoint unreachable — initiating baseline wake.");
                return TryBaselineWakeOnceCore();
            }
        }

        private static bool TryBaselineWakeOnceCore()
        {
            // Probing again before waking avoids sending a wake command when the worker is already
            // listening but the cache was empty.
            if (TryVerifyModuleContainerEndpoint())
            {
                _BaselineWorkerPipeReady = true;
                return true;
            }

            // The wake command depends on whether ActivationPipeSettings asks for GUI intent.
            string wakeCommand = GetEffectiveWakeCommand();
            _Logger.Info($"TryBaselineWakeOnceCore: endpoint not reachable — sending {wakeCommand} to activator pipe.");
            // The flag is cleared before the handshake so that every early return below leaves the
            // cache marked not ready.
            _BaselineWorkerPipeReady = false;
            // Lock order is _BaselineWakeSync, then _ActivatorPipeSync. Any new caller that takes
            // both locks must keep this order.
            lock (_ActivatorPipeSync)
            {
                if (!TryActivate(wakeCommand, null))
                {
                    _Logger.Warn("TryBaselineWakeOnceCore: TryActivate returned false — activator did not respond READY.");
                    return false;
                }
            }

            // READY only means the activator started the worker. The worker's endpoint may start
            // listening later, so it is polled before success is reported.
            if (!WaitForModuleContainerEndpointAfterWake())
            {
                _Logger.Warn("TryBaselineWakeOnceCore: worker host started (READY) but ModuleContainer endpoint did not become reachable in time.");
                return false;
            }

            _BaselineWorkerPipeReady = true;
            return true;
        }

        private static readonly ILog _Logger = LogManager.GetLogger(typeof(WorkerHostActivation));

        private static readonly object _BaselineWakeSync = new object();

        /// <summary>Serializes activator pipe connect/handshake; worker host allows a single client.</summary>
        private static readonly object _ActivatorPipeSync = new object();

        /// <summary>
        /// Created lazily so that processes which never enter a session never open the named mutex.
        /// </summary>
        private static readonly Lazy<Mutex> _BaselineCrossProcessSessionMutex = new Lazy<Mutex>(() =>
        {
            // Grants authenticated users Synchronize and Modify rights, which are needed to wait
            // on and release the mutex. This lets processes under other accounts share the lock
            // when one of them created it.
            var mutexSecurity = new System.Security.AccessControl.MutexSecurity();
            mutexSecurity.AddAccessRule(new System.Security.AccessControl.MutexAccessRule(
                new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.AuthenticatedUserSid, null),
                System.Security.AccessControl.MutexRights.Synchronize | System.Security.AccessControl.MutexRights.Modify,
                System.Security.AccessControl.AccessControlType.Allow));
            // Passing false means the creating process does not own the mutex on creation. The
            // created-new flag is discarded because an existing mutex of the same name is simply
            // opened.
            return new Mutex(false, BaselineCrossProcessSessionMutexName, out _, mutexSecurity);
        });

        /// <summary>Waits for ModuleContainer endpoint listening [ms] after worker host start (READY response is not sufficient).</summary>
        private static readonly int[] _PostWakeEndpointWaitMs = { 0, 100, 200, 500, 1000, 2000, 3000, 5000 };
        /// <summary>
        /// TryActivate makes at most two handshake attempts, with one pause between them taken from
        /// _ActivationTryIntervalMs.
        /// </summary>
        private const int ActivationTryCount = 2;
        private const int VerifyTryCount = 3;
        private const int ActivatorPipeConnectTimeoutMs = 30000;
        /// <summary>
        /// With two attempts, only the first interval, 200 ms, is waited. Math.Min in TryActivate
        /// keeps the index in range if the count changes.
        /// </summary>
        private static readonly int[] _ActivationTryIntervalMs = { 200, 500 };
        private static readonly int[] _VerifyTryIntervalMs = { 100, 200, 400 };

        /// <summary>
        /// The pipe name is computed once and reused by every listening check.
        /// </summary>
        private static readonly Lazy<string> _ModuleContainerPipeName = new Lazy<string>(() =>
            ValidatedNamedPipeChannelManager.ComputeEndpointPipeName("/ModuleContainer"));

        /// <summary>True when ServiceHost named pipe mutex exists (endpoint is listening).</summary>
        public static bool IsModuleContainerEndpointListening()
        {
            // The listener is detected through a global mutex named after the pipe, not by
            // connecting to the pipe itself.
            string pipeName = _ModuleContainerPipeName.Value;
            // With no pipe name, the check reports listening, so the verify methods go straight on
            // to the WCF probe.
            if (string.IsNullOrEmpty(pipeName))
            {
                return true;
            }

            Mutex listenerMutex;
            // The opened mutex handle is disposed at once, because only its existence matters
            // here.
            if (Mutex.TryOpenExisting("Global\\" + pipeName, out listenerMutex))
            {
                listenerMutex.Dispose();
                return true;
            }

            return false;
        }

        /// <summary>Clears baseline logon-time wake cache (e.g. after <see cref="ServiceHost"/> session ends / WCF channel recycle).</summary>
        public static void ClearBaselineWorkerPipeReady()
        {
            // Both cached fields are reset together under the wake lock, so a concurrent wake
            // cannot see a half-cleared state.
            lock (_BaselineWakeSync)
            {
                string readyModule = _activatorReadyModule;
                bool wasReady = _BaselineWorkerPipeReady;
                _BaselineWorkerPipeReady = false;
                _activatorReadyModule = null;
                _Logger.Info($"ClearBaselineWorkerPipeReady: pipe-ready cleared (was={wasReady}, module='{readyModule ?? "(none)"}') — next ServiceFactoryPool.Get will re-wake worker.");
            }

            // This only logs. The reset below always happens, whatever the earlier value was.
            if (ValidatedNamedPipeSecurity.Initialized)
            {
                _Logger.Info("ClearBaselineWorkerPipeReady: resetting ValidatedNamedPipeSecurity.Initialized (worker session or WCF channel recycled).");
            }

            // Set outside the wake lock, so the security state is reset even if no wake was ever
            // cached.
            ValidatedNamedPipeSecurity.Initialized = false;
        }

        /// <summary>True when <paramref name="moduleName"/> was verified reachable via the activator handshake/module probe (no ping).</summary>
        public static bool TryBaselineWakeForModule(string moduleName)
        {
            if (!DeferredActivationPolicy.UsesDeferredActivation)
            {
                return true;
            }

            lock (_BaselineWakeSync)
            {
                // Fast path: the same module was confirmed earlier and the cache is still set, so
                // no probe or handshake runs. The module name comparison ignores case.
                if (!string.IsNullOrWhiteSpace(moduleName) && _BaselineWorkerPipeReady &&
                    string.Equals(_activatorReadyModule, moduleName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                // The cache is set, but for another module or for no module. A fresh probe of the
                // endpoint or the registration decides whether a wake is needed.
                if (_BaselineWorkerPipeReady)
                {
                    if (string.IsNullOrWhiteSpace(moduleName))
                    {
                        if (TryVerifyModuleContainerEndpoint())
                        {
                            return true;
                        }
                    }
                    else if (TryVerifyModuleRegistered(moduleName))
                    {
                        return true;
                    }
                }

                // Runs while the wake lock is held, so the probe, the handshake and the cache
                // update happen as one step for this process.
                return TryBaselineWakeForModuleCore(moduleName);
            }
        }

        /// <summary>Probes the module or endpoint, otherwise wakes via activator pipe and verifies.</summary>
        private static bool TryBaselineWakeForModuleCore(string moduleName)
        {
            // A module already registered in the running worker needs no wake, and the module is
            // cached as verified.
            if (!string.IsNullOrWhiteSpace(moduleName) && TryVerifyModuleRegistered(moduleName))
            {
                _BaselineWorkerPipeReady = true;
                MarkBaselineActivatorVerifiedModule(moduleName);
                return true;
            }

            // Endpoint-only requests, with a null or blank name, accept a reachable
            // ModuleContainer without checking registration.
            if (string.IsNullOrWhiteSpace(moduleName) && TryVerifyModuleContainerEndpoint())
            {
                _BaselineWorkerPipeReady = true;
                return true;
            }

            string wakeCommand = GetEffectiveWakeCommand();
            _Logger.Info($"TryBaselineWakeForModuleCore('{moduleName ?? "(endpoint only)"}'): probe failed — sending {wakeCommand} to activator pipe.");
            // Cleared before the handshake so that a failed activation leaves the cache not ready.
            _BaselineWorkerPipeReady = false;
            lock (_ActivatorPipeSync)
            {
                if (!TryActivate(wakeCommand, moduleName))
                {
                    _Logger.Warn($"TryBaselineWakeForModuleCore('{moduleName ?? "(endpoint only)"}'): TryActivate returned false — activator did not respond READY.");
                    return false;
                }
            }

            // For a named module, the activator's READY is taken as proof that the module is
            // available, so the endpoint is not polled on this path.
            if (!string.IsNullOrWhiteSpace(moduleName))
            {
                _BaselineWorkerPipeReady = true;
                MarkBaselineActivatorVerifiedModule(moduleName);
                return true;
            }

            // Without a module name there is no module-specific reply to rely on, so the endpoint
            // is polled after READY.
            if (!WaitForModuleContainerEndpointAfterWake())
            {
                _Logger.Warn("TryBaselineWakeForModuleCore(null): activator returned READY but ModuleContainer endpoint did not become reachable.");
                return false;
            }

            _BaselineWorkerPipeReady = true;
            return true;
        }

        private static void MarkBaselineActivatorVerifiedModule(string moduleName)
        {
            // Monitor locks are re-entrant, so taking the lock again is harmless when called from
            // inside TryBaselineWakeForModule. It is required when TrustActivatorReadyForModule
            // calls from outside. A blank name changes nothing.
            lock (_BaselineWakeSync)
            {
                if (!string.IsNullOrWhiteSpace(moduleName))
                {
                    _activatorReadyModule = moduleName;
                    _BaselineWorkerPipeReady = true;
                }
            }
        }

        /// <summary>
        /// Polls the endpoint at fixed offsets after a wake. The explicit delays add up to 11,800
        /// ms over eight probes, and each probe can wait up to 300 ms more inside
        /// TryVerifyModuleContainerEndpoint.
        /// </summary>
        private static bool WaitForModuleContainerEndpointAfterWake()
        {
            int totalWaitedMs = 0;
            for (int seriesIndex = 0; seriesIndex < _PostWakeEndpointWaitMs.Length; seriesIndex++)
            {
                // The first entry is zero, so the first probe runs immediately after READY. Later
                // entries are waited before each probe.
                int delayMs = _PostWakeEndpointWaitMs[seriesIndex];
                if (delayMs > 0)
                {
                    totalWaitedMs += delayMs;
                    Task.Delay(delayMs).Wait();
                }

                if (TryVerifyModuleContainerEndpoint())
                {
                    if (totalWaitedMs > 0)
                    {
                        _Logger.Info($"WaitForModuleContainerEndpointAfterWake: endpoint ready after {totalWaitedMs}ms ({seriesIndex + 1} probe(s)).");
                    }

                    return true;
                }
            }

            _Logger.Warn($"WaitForModuleContainerEndpointAfterWake: endpoint not reachable after {_PostWakeEndpointWaitMs.Length} probes ({totalWaitedMs}ms total wait).");
            return false;
        }

        /// <summary>
        /// Wakes the worker host for a client (baseline wake) when deferred activation is in use.
        /// </summary>
        public static bool TryWakeWorkerHostForClient()
        {
            if (!DeferredActivationPolicy.UsesDeferredActivation)
            {
                return true;
            }

            return TryBaselineWakeOnce();
        }

        /// <summary>
        /// When UseGuiIntent is true this returns WakeGuiCommand, otherwise WakeCommand. Both are
        /// read on every call, so setting changes take effect on the next wake.
        /// </summary>
        private static string GetEffectiveWakeCommand()
        {
            return ActivationPipeSettings.UseGuiIntent
                ? ActivationPipeSettings.WakeGuiCommand
                : ActivationPipeSettings.WakeCommand;
        }

        /// <summary>Connects to the activator named pipe and sends <c>WAKE</c> or <c>WAKE_GUI</c>.</summary>
        public static bool TryActivate(string moduleName)
        {
            if (!DeferredActivationPolicy.UsesDeferredActivation)
            {
                return true;
            }

            return TryActivate(GetEffectiveWakeCommand(), moduleName);
        }

        /// <summary>
        /// Activator named pipe handshake. Worker host is a single-instance cold start (not a per-module process).
        /// Retries briefly on pipe-busy or transient connect failures.
        /// </summary>
        public static bool TryActivate(string wakeCommand, string moduleName)
        {
            // This overload sends the given command as is. The wake paths in this class call it
            // while holding _ActivatorPipeSync, because the worker host accepts a single pipe
            // client.
            if (!DeferredActivationPolicy.UsesDeferredActivation)
            {
                return true;
            }

            // A READY reply ends the loop at once. No connection, a FAILED reply or any other
            // reply each use up one attempt.
            for (int activationAttempt = 0; activationAttempt < ActivationTryCount; activationAttempt++)
            {
                if (TryActivateOnce(wakeCommand, moduleName))
                {
                    if (activationAttempt > 0)
                    {
                        _Logger.Info($"TryActivate: succeeded on attempt {activationAttempt + 1}/{ActivationTryCount} (wake='{wakeCommand}', module='{moduleName ?? "(endpoint only)"}').");
                    }

                    return true;
                }

                if (activationAttempt + 1 < ActivationTryCount)
                {
                    // Only attempt 0 pauses here, for 200 ms, because no pause follows the last
                    // attempt.
                    int waitMs = _ActivationTryIntervalMs[Math.Min(activationAttempt, _ActivationTryIntervalMs.Length - 1)];
                    _Logger.Debug($"TryActivate: attempt {activationAttempt + 1} failed — retrying after {waitMs}ms.");
                    if (waitMs > 0)
                    {
                        Task.Delay(waitMs).Wait();
                    }
                }
            }

            _Logger.Warn($"TryActivate: all {ActivationTryCount} activator pipe attempts failed (wake='{wakeCommand}', module='{moduleName ?? "(endpoint only)"}', pipe='{ActivationPipeSettings.PipeName}').");
            return false;
        }

        /// <summary>Verifies WCF can open the ModuleContainer endpoint after worker host start (without requiring a registry hit).</summary>
        public static bool TryVerifyModuleContainerEndpoint()
        {
            // Up to three probes, with blocking pauses of 100 ms and then 200 ms between them. No
            // pause follows the last probe.
            for (int verifyAttempt = 0; verifyAttempt < VerifyTryCount; verifyAttempt++)
            {
                // The mutex check is cheap and avoids a WCF open when the listener does not exist
                // yet.
                if (!IsModuleContainerEndpointListening())
                {
                    if (verifyAttempt + 1 < VerifyTryCount)
                    {
                        Task.Delay(_VerifyTryIntervalMs[verifyAttempt]).Wait();
                    }

                    continue;
                }

                try
                {
                    // Any exception from creating or opening the probe client counts as one failed
                    // attempt and is only logged at debug level.
                    using (var client = ModuleContainerClient.CreateProbeClient())
                    {
                        if (client.TryOpenEndpoint())
                        {
                            return true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    _Logger.Debug($"ModuleContainer endpoint probe failed (attempt {verifyAttempt + 1}/{VerifyTryCount}): {ex.GetType().Name}");
                }

                if (verifyAttempt + 1 < VerifyTryCount)
                {
                    Task.Delay(_VerifyTryIntervalMs[verifyAttempt]).Wait();
                }
            }

            _Logger.Warn($"TryVerifyModuleContainerEndpoint: endpoint not reachable after {VerifyTryCount} probes (pipe='{ActivationPipeSettings.PipeName}').");
            return false;
        }

        /// <summary>
        /// A blank module name falls back to the endpoint-only check. Otherwise a module counts as
        /// registered when the registration client returns a non-null result for its name.
        /// </summary>
        public static bool TryVerifyModuleRegistered(string moduleName)
        {
            if (string.IsNullOrWhiteSpace(moduleName))
            {
                return TryVerifyModuleContainerEndpoint();
            }

            // Uses the same retry schedule as TryVerifyModuleContainerEndpoint: three probes with
            // pauses of 100 ms and 200 ms.
            for (int verifyAttempt = 0; verifyAttempt < VerifyTryCount; verifyAttempt++)
            {
                if (!IsModuleContainerEndpointListening())
                {
                    if (verifyAttempt + 1 < VerifyTryCount)
                    {
                        Task.Delay(_VerifyTryIntervalMs[verifyAttempt]).Wait();
                    }

                    continue;
                }

                try
                {
                    using (var client = ModuleContainerClient.CreateBaselineRegistrationClient())
                    {
                        // A null result, like an exception, only leads to the next attempt.
                        if (client.Request(moduleName) != null)
                        {
                            return true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    _Logger.Debug($"TryVerifyModuleRegistered('{moduleName}'): WCF probe failed (attempt {verifyAttempt + 1}/{VerifyTryCount}): {ex.GetType().Name}");
                }

                if (verifyAttempt + 1 < VerifyTryCount)
                {
                    Task.Delay(_VerifyTryIntervalMs[verifyAttempt]).Wait();
                }
            }

            _Logger.Warn($"TryVerifyModuleRegistered('{moduleName}'): module not registered or ModuleContainer unreachable after {VerifyTryCount} probes.");
            return false;
        }

        /// <summary>
        /// Collapses the two results of TrySendActivatorWake into one. A pipe error, a FAILED reply
        /// and an unexpected reply all count as failure, so TryActivate retries each of them.
        /// </summary>
        private static bool TryActivateOnce(string wakeCommand, string moduleName)
        {
            bool activatorReady;
            if (!TrySendActivatorWake(wakeCommand, moduleName, out activatorReady))
            {
                return false;
            }

            // This is the case where the pipe exchange worked but the reply was not READY.
            if (!activatorReady)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Trusts activator READY for a module and marks it as verified.
        /// </summary>
        public static void TrustActivatorReadyForModule(string moduleName)
        {
            MarkBaselineActivatorVerifiedModule(moduleName);
        }

        /// <summary>
        /// The pipe connect timeout follows the client's configured OpenTimeout. For example, an
        /// OpenTimeout of 10 seconds gives 10000 ms. A non-positive value, or any exception while
        /// reading the configuration, gives the 30000 ms default.
        /// </summary>
        private static int GetActivatorPipeConnectTimeoutMs()
        {
            try
            {
                // Runs before the configuration is read, presumably so that any pending factory
                // invalidation is applied first.
                ServiceFactoryPool.ApplyLazyFactoryInvalidationIfNeeded();
                int openMs = (int)((TimeSpan)ClientCfg.Client.OpenTimeout).TotalMilliseconds;
                return openMs > 0 ? openMs : ActivatorPipeConnectTimeoutMs;
            }
            catch
            {
                return ActivatorPipeConnectTimeoutMs;
            }
        }

        /// <summary>
        /// Performs a line-based exchange on the local activator pipe. It writes one command line
        /// and reads one reply line. The return value is false only when connecting or transferring
        /// throws. The out flag is true only for a READY reply.
        /// </summary>
        private static bool TrySendActivatorWake(string wakeCommand, string moduleName, out bool activatorReady)
        {
            activatorReady = false;
            try
            {
                int connectTimeoutMs = GetActivatorPipeConnectTimeoutMs();

                // The server name "." is the local machine, and the pipe is opened in both
                // directions for the request and the reply.
                using (var pipe = new NamedPipeClientStream(
                    ".",
                    ActivationPipeSettings.PipeName,
                    PipeDirection.InOut))
                {
                    // Connect blocks for up to the computed timeout and throws TimeoutException if
                    // no server instance is free, which is handled below.
                    pipe.Connect(connectTimeoutMs);

                    using (var reader = new StreamReader(pipe))
                    using (var writer = new StreamWriter(pipe) { AutoFlush = true })
                    {
                        // BuildWakeCommand combines the wake command with the optional module name
                        // into the single request line.
                        string command = ActivationPipeSettings.BuildWakeCommand(wakeCommand, moduleName);
                        string requestLabel = moduleName != null
                            ? $"module '{moduleName}'"
                            : "any module";

                        _Logger.Info($"Activator pipe --> {wakeCommand} ({requestLabel})");
                        writer.WriteLine(command);

                        string response = NormalizeActivatorResponse(reader.ReadLine());
                        _Logger.Info($"Activator pipe <-- {response}");

                        // FAILED is a completed exchange that was refused. It returns true with
                        // activatorReady still false, so TryActivateOnce treats it as a failed
                        // attempt.
                        if (IsFailedResponse(response))
                        {
                            _Logger.Warn($"Activator returned FAILED for {requestLabel}.");
                            return true;
                        }

                        // The reply is normalized before comparison, and the comparison ignores
                        // case.
                        if (IsReadyResponse(response))
                        {
                            activatorReady = true;
                            return true;
                        }

                        // An unrecognized reply to a module-specific request gets one retry on the
                        // same connection, sending the bare wake command without the module.
                        if (!string.IsNullOrWhiteSpace(moduleName))
                        {
                            _Logger.Info($"Activator pipe --> {wakeCommand} (retry without module, legacy service fallback)");
                            // AutoFlush sends the line immediately. Without it, ReadLine would
                            // wait for a reply to a request that was never sent.
                            writer.WriteLine(wakeCommand);

                            response = NormalizeActivatorResponse(reader.ReadLine());
                            _Logger.Info($"Activator pipe <-- {response}");

                            if (IsFailedResponse(response))
                            {
                                _Logger.Warn($"Activator returned FAILED on legacy fallback for {requestLabel}.");
                                return true;
                            }

                            activatorReady = IsReadyResponse(response);
                            return true;
                        }

                        // An endpoint-only request with an unrecognized reply is logged and
                        // treated as not ready. A closed pipe makes ReadLine return null, which is
                        // normalized to empty and lands here or in the fallback above.
                        _Logger.Warn($"Activator pipe <-- unexpected response '{response}' (expected READY or FAILED).");
                        return true;
                    }
                }
            }
            catch (TimeoutException ex)
            {
                // A timeout usually means no activator is listening on the pipe. The attempt fails
                // without throwing, so TryActivate may retry.
                _Logger.Warn($"Activator pipe: connection timed out — service may not be running. {ex.Message}");
                return false;
            }
            catch (Exception ex)
            {
                _Logger.Warn($"Activator pipe: wake failed ({ex.GetType().Name}: {ex.Message})");
                return false;
            }
        }

        /// <summary>
        /// Maps null and whitespace-only replies to an empty string and trims the rest. For
        /// example, " READY " becomes "READY".
        /// </summary>
        private static string NormalizeActivatorResponse(string response)
        {
            if (!string.IsNullOrWhiteSpace(response))
            {
                return response.Trim();
            }

            return string.Empty;
        }

        /// <summary>
        /// The reply is normalized again here, so callers may pass either raw or normalized text.
        /// </summary>
        private static bool IsReadyResponse(string response)
        {
            return string.Equals(
                NormalizeActivatorResponse(response),
                ActivationPipeSettings.ReadyResponse,
                StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsFailedResponse(string response)
        {
            return string.Equals(
                NormalizeActivatorResponse(response),
                ActivationPipeSettings.FailedResponse,
                StringComparison.OrdinalIgnoreCase);
        }
    }
}
