using System;
using System.Diagnostics;
using SELVARIX.Weld.Base;

namespace SELVARIX.Paxos
{
    /// <summary>
    /// MultiInstance lets each Counters object publish its own values under its instance name
    /// within the one shared category.
    /// </summary>
    [CategoryAttribute("SELVARIX Paxos", "SELVARIX Paxos storage", PerformanceCounterCategoryType.MultiInstance)]
    public class Counters : IDisposable
    {
        public Counters(string instanceName)
        {
            PerformanceCounters.Initialize(this, PerformanceCounters.MakeCounterFactory(
                instanceName, false, PerformanceCounterInstanceLifetime.Global));
        }

        public void Dispose()
        {
            // Disposal errors are swallowed, so Dispose never throws from here.
            try { PerformanceCounters.Dispose(this); }
            catch (Exception ex) { ex.Swallow(); }
        }

        [Counter("Accepted Instances", "Number of accepted instances", PerformanceCounterType.NumberOfItems64)]
        public PerformanceCounter AcceptedInstances { get; protected set; }

        [Counter("Learned Instances", "Number of learned instances", PerformanceCounterType.NumberOfItems64)]
        public PerformanceCounter LearnedInstances { get; protected set; }
    }
}
