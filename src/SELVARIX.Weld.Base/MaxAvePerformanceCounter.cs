/*
 * Collects sampled values and publishes their maximum and rounded average to two performance
 * counters. Update accumulates under a per-instance lock. A static timer calls Flush every ten
 * seconds; for each registered instance with pending data, Flush copies and resets the running
 * totals, then writes them out. Instances come only from MakeCounter, which registers them in the
 * shared list; Dispose removes them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace SELVARIX.Weld.Base
{
	public class MaxAvePerformanceCounter : IDisposable
	{
		private long sum;
		private long samplecount;
		private PerformanceCounter averageCounter;
		private PerformanceCounter maxCounter;
		/// <summary>
		/// Update sets this. Flush clears it only after an interval with no samples, so one flush
		/// after activity stops writes zeros, and later flushes skip the instance.
		/// </summary>
		private bool isStale;

		/// <summary>
		/// Starts at long.MinValue so the first sample always becomes the max.
		/// </summary>
		private long max = long.MinValue;
		private object syncObj = new object();

		private const int DEFAULT_UPDATE_INTERVAL_SECONDS = 10;
		private static readonly TimeSpan UpdateInterval = TimeSpan.FromSeconds(DEFAULT_UPDATE_INTERVAL_SECONDS);

		private static readonly List<MaxAvePerformanceCounter> allCounters = new List<MaxAvePerformanceCounter>();

		/// <summary>
		/// A single timer serves every instance and starts when the type is first used.
		/// </summary>
		private static readonly Timer timer = new Timer(_ =>
		{
			Flush();
		}, null, UpdateInterval, UpdateInterval);

		private MaxAvePerformanceCounter() {}

		public static MaxAvePerformanceCounter MakeCounter(PerformanceCounter averageCounter, PerformanceCounter maxCounter)
		{
			MaxAvePerformanceCounter counter = null;
			// Returns null unless both counters are given, so the inner null checks below always
			// pass.
			if (averageCounter != null && maxCounter != null)
			{
				counter = new MaxAvePerformanceCounter();
				counter.averageCounter = averageCounter;
				counter.maxCounter = maxCounter;
				lock (allCounters)
				{
					allCounters.Add(counter);
				}

				if (averageCounter != null)
				{
					Trace.TraceInformation(@"MaxAvePerformanceCounter added \{0}({1})\{2}", averageCounter.CategoryName, averageCounter.InstanceName, averageCounter.CounterName);
				}

				if (maxCounter != null)
				{
					Trace.TraceInformation(@"MaxAvePerformanceCounter added \{0}({1})\{2}", maxCounter.CategoryName, maxCounter.InstanceName, maxCounter.CounterName);
				}
			}

			return counter;
		}

		private static void Flush()
		{
			try
			{
				lock (allCounters)
				{
					allCounters.ForEach(c =>
					{
						if (c.isStale)
						{
							long theSum, theMax, theSampleCount;
							lock (c.syncObj)
							{
								theMax = c.max;
								theSum = c.sum;
								theSampleCount = c.samplecount;
								if (c.samplecount == 0) //it's not stale if there are no new values to read.
								{
									c.isStale = false;
								}
								c.samplecount = c.sum = 0;
								c.max = long.MinValue;
							}

							PerformanceCounters.TrySetRawValue(c.maxCounter, theSampleCount == 0 ? 0 : theMax);
							// The average is rounded with Math.Round's default to-even rule: a sum
							// of 7 over 2 samples gives 3.5, which rounds to 4, and 5 over 2 gives
							// 2.5, which rounds to 2.
							PerformanceCounters.TrySetRawValue(c.averageCounter, theSampleCount == 0 ? 0 : (long) Math.Round((double) theSum/theSampleCount));
						}
					});
				}
			}
			catch (Exception ex)
			{
				// Catching everything keeps the exception inside the timer callback, where an
				// unhandled exception would end the process.
				Trace.TraceError(@"MaxAvePerformanceCounter - failed to flush counters: {0}", ex.ToString());
			}
		}

		public void Update(long value)
		{
			lock (syncObj)
			{
				max = Math.Max(max, value);
				samplecount++;
				sum += value;
				isStale = true;
			}
		}
		
		private int disposed = 0;

		public void Dispose()
		{
			try
			{
				// Only the first call sees 0, so later calls do nothing; the PerformanceCounter
				// objects are not disposed.
				var didDisposedSelf = 0 == Interlocked.Exchange(ref disposed, 1);
				if (didDisposedSelf)
				{
					// the timer is shared: it goes on flushing the other counters
					lock (allCounters)
					{
						allCounters.Remove(this);
					}
				}
			}
			catch (Exception ex)
			{
				// The exception goes to Swallow and is not rethrown.
				ex.Swallow();
			}
		}
	}
}
