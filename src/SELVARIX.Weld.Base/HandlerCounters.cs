/*
 * Tracks request rate, maximum operation time and average operation time for one named handler
 * instance under a single performance-counter category. The constructor builds a global-lifetime
 * counter factory for the instance name and lets PerformanceCounters.Initialize populate the
 * attributed counter properties. It then pairs the average and maximum counters in a
 * MaxAvePerformanceCounter. TryUpdate feeds each request's duration to these counters.
 */
using System;
using System.Diagnostics;

namespace SELVARIX.Weld.Base
{
	[CategoryAttribute("SELVARIX Handlers", "SELVARIX Handlers", System.Diagnostics.PerformanceCounterCategoryType.Unknown)]
    public class HandlerCounters : IDisposable
    {
        public HandlerCounters(string instanceName)
        {
            var factory = PerformanceCounters.MakeCounterFactory(
                instanceName, false, PerformanceCounterInstanceLifetime.Global);

            PerformanceCounters.Initialize(this, factory);
            counter = MaxAvePerformanceCounter.MakeCounter(
                AverageTimePerIntervalCounter, MaxTimePerIntervalCounter);
        }

        public bool TryUpdate(long timeInMs)
        {
			// Reports false when RequestsPerSecond was not created. This lets callers tell that no
			// counting took place.
			if (RequestsPerSecond != null)
			{
				RequestsPerSecond.Increment();
				if (counter != null) counter.Update(timeInMs);
				return true;
			}
			return false;
        }

        #region IDisposable Members
        public void Dispose()
        {
            // Errors while releasing the counters are swallowed, so Dispose never throws.
            try { PerformanceCounters.Dispose(this); }
            catch (Exception ex) { ex.Swallow(); }
        }
        #endregion

        #region Performance counters
		[Counter("RequestsPerSecond", "Number of requests handled per second", PerformanceCounterType.RateOfCountsPerSecond32)]
        public PerformanceCounter RequestsPerSecond { get; protected set; }

		[Counter("Max Operation Time", "The maximum operation time in ms", PerformanceCounterType.NumberOfItems64)]
        public PerformanceCounter MaxTimePerIntervalCounter { get; protected set; }

        [Counter("Average Operation time", "The average operation time in ms", PerformanceCounterType.NumberOfItems64)]
        public PerformanceCounter AverageTimePerIntervalCounter { get; protected set; }
        #endregion

        MaxAvePerformanceCounter counter;
    }
}
