using Torritix.Obviria.Logger;
using Torritix.Obviria.ServiceShell.Core.Channels.ValidatedNamedPipe;
using Torritix.Obviria.ServiceShell.ServiceModel;
using System;
using System.Diagnostics;

namespace Torritix.Obviria.ServiceShell.Core
{
    /// <summary>
    /// Caches one contract proxy per module. A stale-connection failure is retried once, first by
    /// reopening the channel and then by a full factory rebuild.
    /// </summary>
    public sealed class ResilientServiceInvoker<TContract> : IDisposable
        where TContract : class
    {
        /// <summary>
        /// The open generic type is passed, so every closed TContract shares one logger.
        /// </summary>
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(ResilientServiceInvoker<>));
        /// <summary>Calls slower than this are logged at INFO for field triage.</summary>
        private const double SlowCallThresholdMs = 5000.0;

        private readonly String _ModuleName;
        private readonly Object _Sync;

        private IServiceFactory _ServiceFactory;
        private IDisposable _ContractDisposer;
        private TContract _Contract;
        private Boolean _Disposed;
        /// <summary>
        /// Pool generation captured when the contract was created; any change marks the cached
        /// contract as stale.
        /// </summary>
        private Int32 _CachedPoolGeneration;

        public ResilientServiceInvoker(String moduleName, Object sync = null)
        {
            if (String.IsNullOrWhiteSpace(moduleName))
            {
                throw new ArgumentException("Module name must not be null or empty", "moduleName");
            }
            _ModuleName = moduleName;
            // A caller can supply a shared lock so several invokers serialize contract setup
            // together.
            _Sync = sync ?? new Object();
        }

        public TResult Invoke<TResult>(Func<TContract, TResult> action, Boolean allowRetry = true)
        {
            if (action == null)
            {
                throw new ArgumentNullException("action");
            }

            TContract contract = EnsureContract();
            try
            {
                DateTime started = DateTime.UtcNow;
                // The action runs outside _Sync on the contract taken under it, so another thread
                // that replaces _Contract meanwhile does not change the contract of this call.
                TResult result = action(contract);
                double elapsedMs = (DateTime.UtcNow - started).TotalMilliseconds;
                if (elapsedMs >= SlowCallThresholdMs)
                {
                    _Logger.Info(
                        $"[{_ModuleName}] {typeof(TContract).Name} WCF call took {elapsedMs:F0}ms " +
                        $"(slow round-trip; threshold={SlowCallThresholdMs:F0}ms).");
                }
                return result;
            }
            catch (Exception exc) when (allowRetry && ServiceFactoryPool.IsStaleConnectionException(exc))
            {
                _Logger.Warn(
                    $"[{_ModuleName}] Stale WCF connection on {typeof(TContract).Name} ({exc.GetType().Name}: {exc.Message}) " +
                    "— resetting named-pipe security and attempting light recovery.");
                // Cleared before either recovery path, so the next channel open starts pipe
                // security afresh.
                ResetValidatedNamedPipeSecurityForRecovery();

                // Light recovery: reuse the already-held factory and just reopen the
                // inner channel.  This avoids a full ModuleContainer round-trip which,
                // under worker-process-swap conditions, can time out for 20-30s and
                // produce bursts of "TryGetServiceFactory: all attempts returned null"
                // only for the subsequent rebuild attempt to also fail.
                // If the light path fails (factory is null, worker fully down, or
                // CreateProxyThroughModuleContainer throws), fall back to the full
                // ClearBaselineWorkerPipeReady + pool-invalidate rebuild path.
                if (!TryReopenContract())
                {
                    _Logger.Warn(
                        $"[{_ModuleName}] Light recovery failed — falling back to full factory rebuild " +
                        "(pool invalidate + ClearBaselineWorkerPipeReady + re-Get).");
                    // Order matters: invalidate the pool entry and clear the pipe-ready flag
                    // before dropping the factory, so EnsureContract fetches a new one and not the
                    // cached entry.
                    ServiceFactoryPool.InvalidateOnCommunicationFailure(_ModuleName, exc);
                    WorkerHostActivation.ClearBaselineWorkerPipeReady();
                    ResetFactoryReference();
                    try
                    {
                        EnsureContract();
                        _Logger.Info(
                            $"[{_ModuleName}] Full recovery succeeded — new factory and {typeof(TContract).Name} channel established.");
                    }
                    catch (Exception recheckExc)
                    {
                        _Logger.Error(
                            $"[{_ModuleName}] Full recovery failed after stale-connection handling " +
                            $"[{recheckExc.GetType().Name}: {recheckExc.Message}].", recheckExc);
                        throw;
                    }
                }
                else
                {
                    _Logger.Info(
                        $"[{_ModuleName}] Light recovery succeeded — descriptor refreshed and new {typeof(TContract).Name} channel opened.");
                }

                try
                {
                    // The retry passes allowRetry false, so there is at most one recovery per call
                    // and no recursion loop.
                    return Invoke(action, allowRetry: false);
                }
                catch (Exception retryExc)
                {
                    _Logger.Error($"[{_ModuleName}] Operation failed again after recovery [{retryExc.GetType().Name}: {retryExc.Message}].", retryExc);
                    throw;
                }
            }
        }

        public void Invoke(Action<TContract> action, Boolean allowRetry = true)
        {
            if (action == null)
            {
                throw new ArgumentNullException("action");
            }

            // Wraps the void action so it shares the same retry and timing path.
            Invoke<Boolean>(
                contract =>
                {
                    action(contract);
                    return true;
                },
                allowRetry);
        }

        public void Dispose()
        {
            lock (_Sync)
            {
                if (_Disposed)
                {
                    return;
                }

                _Disposed = true;
                // Only the disposer is released; the factory itself is not disposed here.
                _ContractDisposer?.Dispose();
                _ContractDisposer = null;
                _Contract = default(TContract);
                _ServiceFactory = null;
            }
        }

        private TContract EnsureContract()
        {
            // Apply any queued background invalidation before checking generation.
            // This ensures callers that are not mid-Get never pay the lock cost.
            ServiceFactoryPool.ApplyLazyFactoryInvalidationIfNeeded();

            lock (_Sync)
            {
                if (_Disposed)
                {
                    throw new ObjectDisposedException(GetType().FullName);
                }

                Int32 currentGeneration = ServiceFactoryPool.PoolGeneration;
                // The else branch covers a partial state, such as a contract without its disposer;
                // it tears down the contract but keeps _ServiceFactory, which is then overwritten
                // anyway.
                if (_Contract != null && _ContractDisposer != null)
                {
                    if (_CachedPoolGeneration == currentGeneration)
                    {
                        return _Contract;
                    }
                    _Logger.Info($"[{_ModuleName}] Pool generation advanced " +
                        $"({_CachedPoolGeneration} → {currentGeneration}) — discarding stale {typeof(TContract).Name} contract.");
                    _ContractDisposer?.Dispose();
                    _ContractDisposer = null;
                    _Contract = default(TContract);
                    _ServiceFactory = null;
                }
                else
                {
                    _ContractDisposer?.Dispose();
                    _ContractDisposer = null;
                    _Contract = default(TContract);
                }

                // This can block for up to about 5s (0, 500, 1500 and 3000 ms of delays) while
                // holding _Sync.
                _ServiceFactory = TryGetServiceFactoryWithRetries();
                if (_ServiceFactory == null)
                {
                    _Logger.Error($"[{_ModuleName}] Unable to retrieve IServiceFactory — worker host unavailable or module not registered.");
                    throw new InvalidOperationException(String.Concat("Unable to retrieve IServiceFactory for module name ", _ModuleName));
                }

                _ContractDisposer = _ServiceFactory.Create<TContract>(out _Contract);
                if (_Contract == null)
                {
                    _Logger.Error($"[{_ModuleName}] IServiceFactory.Create returned null {typeof(TContract).Name} — factory descriptor may be stale.");
                    throw new InvalidOperationException("Unable to retrieve " + typeof(TContract).Name + " for module name " + _ModuleName);
                }
                // This is the generation read before the factory was fetched, so an advance during
                // setup marks this contract as stale.
                _CachedPoolGeneration = currentGeneration;
                return _Contract;
            }
        }

        /// <summary>
        /// Light-weight reopen path used during stale-connection recovery.
        /// Reuses the existing <see cref="IServiceFactory"/> reference and calls Create
        /// again to open a new inner channel.  If the factory is a RemoteServiceFactory, calls
        /// <see cref="RemoteServiceFactory.TryRefreshBaselineDescriptor"/> first so we
        /// connect to the worker's real named pipes rather than the baseline placeholder.
        /// Returns false if the factory reference is null, the descriptor cannot be
        /// refreshed, or the channel open fails.
        /// </summary>
        private Boolean TryReopenContract()
        {
            lock (_Sync)
            {
                // The old contract is always released first, so a false result leaves no contract
                // and EnsureContract must build a new one.
                _ContractDisposer?.Dispose();
                _ContractDisposer = null;
                _Contract = default(TContract);

                // For a RemoteServiceFactory, a single probe to ModuleContainer is
                // acceptable (and preferable to ClearBaselineWorkerPipeReady) because
                // it fetches fresh worker pipe names from ModuleContainer without
                // disturbing running operations.  Any exception or null result from
                // this probe is treated as "light path not available".
                if (_ServiceFactory is RemoteServiceFactory remoteFactory)
                {
                    _Logger.Debug($"[{_ModuleName}] Light recovery: requesting single-probe descriptor refresh from ModuleContainer.");
                    // The refresh runs before the null check; a null factory simply fails the type
                    // test and reaches the null check below.
                    if (!remoteFactory.TryRefreshBaselineDescriptor())
                    {
                        _Logger.Debug($"[{_ModuleName}] Light recovery: descriptor refresh returned null — worker host is down or module unregistered.");
                        return false;
                    }
                }

                if (_ServiceFactory == null)
                {
                    _Logger.Debug($"[{_ModuleName}] Light recovery: factory reference is null — cannot reopen.");
                    return false;
                }

                try
                {
                    _ContractDisposer = _ServiceFactory.Create<TContract>(out _Contract);
                    if (_Contract != null)
                    {
                        _Logger.Debug($"[{_ModuleName}] Light recovery: new {typeof(TContract).Name} channel opened.");
                    }
                    return _Contract != null;
                }
                catch (Exception probeExc)
                {
                    _Logger.Debug($"[{_ModuleName}] Light recovery: Create<{typeof(TContract).Name}> threw {probeExc.GetType().Name} — light path failed.");
                    // Clears any partial output from Create so the fallback path starts from
                    // nothing.
                    _ContractDisposer?.Dispose();
                    _ContractDisposer = null;
                    _Contract = default(TContract);
                    return false;
                }
            }
        }

        /// <summary>
        /// Resets <see cref="_ServiceFactory"/> to null so the next
        /// <see cref="EnsureContract"/> call triggers a full pool rebuild rather than
        /// reusing the old factory (which may have had its baseline descriptor refreshed
        /// by a failed light-recovery probe).
        /// </summary>
        private void ResetFactoryReference()
        {
            lock (_Sync)
            {
                _Logger.Debug($"[{_ModuleName}] Resetting factory reference so EnsureContract triggers a full pool rebuild.");
                _ContractDisposer?.Dispose();
                _ContractDisposer = null;
                _Contract = default(TContract);
                _ServiceFactory = null;
            }
        }

        private IServiceFactory TryGetServiceFactoryWithRetries()
        {
            // Four attempts with cumulative delays of 0, 0.5, 2 and 5 seconds.
            // Task.Delay(...).Wait() blocks the calling thread.
            int[] delaysMs = { 0, 500, 1500, 3000 };
            for (int i = 0; i < delaysMs.Length; i++)
            {
                if (delaysMs[i] > 0)
                {
                    _Logger.Debug($"[{_ModuleName}] TryGetServiceFactory: attempt {i + 1}/{delaysMs.Length} after {delaysMs[i]}ms.");
                    System.Threading.Tasks.Task.Delay(delaysMs[i]).Wait();
                }
                var factory = ServiceFactoryPool.Get(_ModuleName);
                if (factory != null)
                {
                    return factory;
                }
            }
            _Logger.Warn($"[{_ModuleName}] TryGetServiceFactory: all {delaysMs.Length} attempts returned null — worker host unavailable or module not registered.");
            return null;
        }

        /// <summary>
        /// Resets the named-pipe security initialization flag before WCF recovery so
        /// stale framing is not reused after a worker recycle.
        /// </summary>
        private static void ResetValidatedNamedPipeSecurityForRecovery()
        {
            if (ValidatedNamedPipeSecurity.Initialized)
            {
                _Logger.Info("ValidatedNamedPipeSecurity.Initialized reset to false before WCF recovery (prevents stale rolling-code framing after worker recycle).");
            }
            // Set unconditionally; the check above only decides whether to log it.
            ValidatedNamedPipeSecurity.Initialized = false;
        }
    }
}
