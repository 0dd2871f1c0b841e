using System;
using Torritix.Obviria.Configuration;
using Torritix.Obviria.Logger;

namespace Torritix.Obviria.ServiceShell.Core
{
	/// <summary>
	/// Poll path for the <see cref="ServiceStateMonitor"/> factory-invalidation generation.
	/// If the persisted counter is strictly greater than the last value seen,
	/// every cached contract factory is invalidated.
	/// </summary>
	internal static class FactoryInvalidationMonitor
	{
		private static readonly ILog _Logger = LogManager.GetLogger(typeof(FactoryInvalidationMonitor));

		/// <summary>
		/// Sentinel indicating that no generation has been observed yet.
		/// Callers seed their lastSeenGeneration field with this value.
		/// </summary>
		public const long GenerationNotInitialized = -1L;

		/// <summary>
		/// Reads the current generation.
		/// Returns false on every error path.
		/// </summary>
		internal static bool TryGetCurrentGeneration(out long generation)
		{
			return(TryReadGeneration(out generation));
		}

		/// <summary>
		/// Compare-and-invalidate.
		///
		/// Reads <see cref="ServiceStateMonitor.FactoryInvalidationGeneration"/>. If the
		/// observed generation is strictly greater than <paramref name="lastSeenGeneration"/>,
		/// the supplied <paramref name="invalidateAllFactories"/> callback is invoked
		/// and <paramref name="lastSeenGeneration"/> is updated.
		///
		/// First-observation behavior: when <paramref name="lastSeenGeneration"/> is
		/// <see cref="GenerationNotInitialized"/> (-1), this method records the current
		/// generation as the baseline and does NOT invoke the callback.
		///
		/// No-op without deferred activation, on read failure, and on null/unreadable state monitor.
		/// </summary>
		public static void ApplyLazyPoolInvalidationIfNeeded(ref long lastSeenGeneration, Action invalidateAllFactories)
		{
			// Checked before the policy test so a null callback fails even when nothing would be
			// invalidated.
			if (invalidateAllFactories == null)
				throw new ArgumentNullException("invalidateAllFactories");

			// Inproc: no separate worker process, nothing to invalidate.
			if (DeferredActivationPolicy.UsesDeferredActivation == false)
				return;

			long observedGeneration;
			// A read failure leaves lastSeenGeneration untouched, so a value that is still
			// uninitialized is seeded on the next successful read.
			if (TryReadGeneration(out observedGeneration) == false)
				return;

			if (lastSeenGeneration == GenerationNotInitialized)
			{
				// First observation: seed last-seen, do NOT run the invalidation callback.
				_Logger.Debug("FactoryInvalidationMonitor: initializing last-seen generation to " + observedGeneration + ".");
				lastSeenGeneration = observedGeneration;
				return;
			}

			// A counter that is equal or lower, for example after a reset of the stored state, is
			// ignored until it goes past the last seen value.
			if (observedGeneration <= lastSeenGeneration)
				return; // no change

			_Logger.Info("FactoryInvalidationMonitor: generation advanced from "
				+ lastSeenGeneration + " to " + observedGeneration + " — invalidating all cached factories.");
			// Updated before the callback runs, so a throwing callback is not retried for the same
			// generation.
			lastSeenGeneration = observedGeneration;
			invalidateAllFactories();
		}

		private static bool TryReadGeneration(out long generation)
		{
			// Zero is only the out default and is meaningful only when the method returns true.
			generation = 0L;
			try
			{
				ServiceStateMonitor monitor = StateMonitorFactory.GetInstance();
				if (monitor == null || monitor.CanRead() == false)
					return(false);

				generation = monitor.FactoryInvalidationGeneration;
				return(true);
			}
			catch (Exception e)
			{
				_Logger.Debug("FactoryInvalidationMonitor.TryReadGeneration: read failed [" + e.GetType().Name + ": " + e.Message + "].");
				return(false);
			}
		}
	}
}
