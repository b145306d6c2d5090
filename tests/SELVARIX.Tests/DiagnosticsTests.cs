/*
 * tests the diagnostics helpers: performance counters and their shared interval timer, timing
 * scopes that write to Trace, a listener that merges repeated trace events, exception unwrapping
 * and reporting, and the global handlers in Validation. TraceRecorder collects trace text so
 * assertions can search it. Tests that touch process-wide state (Trace.Listeners, the counter
 * category, AppDomain handlers) undo their listener changes in Dispose or finally, and create the
 * category only through HandlerCategory.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using SELVARIX.Weld.Base;
using Xunit;

namespace SELVARIX.Tests
{
	// records what is traced while it lives
	public sealed class TraceRecorder : TraceListener
	{
		/// <summary>
		/// guarded by a lock because traces can arrive from timer and finalizer threads while a
		/// test reads Text
		/// </summary>
		readonly StringBuilder _text = new StringBuilder();
		/// <summary>
		/// set when the constructor joined the global Trace.Listeners, so Dispose removes it only
		/// then; with register false it can serve as the inner listener of another listener without
		/// also getting global traces
		/// </summary>
		readonly bool _registered;

		public TraceRecorder(bool register = true)
		{
			_registered = register;
			if (register)
				Trace.Listeners.Add(this);
		}

		public string Text { get { lock (_text) return _text.ToString(); } }
		public override void Write(string message) { lock (_text) _text.Append(message); }
		public override void WriteLine(string message) { lock (_text) _text.AppendLine(message); }

		protected override void Dispose(bool disposing)
		{
			// leaving the global collection first keeps later traces from other tests away from a
			// disposed recorder
			if (_registered)
				Trace.Listeners.Remove(this);
			base.Dispose(disposing);
		}
	}

	public class DiagnosticsTests
	{
		static readonly TimeSpan Bound = TimeSpan.FromSeconds(20);

		// once: Mono cannot delete a category, as Create does to make it again, while its counters are in use
		static readonly Lazy<bool> HandlerCategory = new Lazy<bool>(() =>
		{
			PerformanceCounters.Create(typeof(HandlerCounters));
			// Value is true only if the category exists after Create
			return PerformanceCounterCategory.Exists("SELVARIX Handlers");
		});

		[Fact]
		public void HandlerCountersCountRequestsAndTimes()
		{
			Assert.True(HandlerCategory.Value);
			// specifiers use the (*) instance wildcard, and RequestsPerSecond comes first
			Assert.Equal(@"\SELVARIX Handlers(*)\RequestsPerSecond", PerformanceCounters.CounterSpecifiers(typeof(HandlerCounters)).First());
			var counters = new HandlerCounters("diagnostics");
			// disposing one counter leaves the shared timer to the others
			var factory = PerformanceCounters.MakeCounterFactory("disposed");
			MaxAvePerformanceCounter.MakeCounter(factory("SELVARIX Handlers", "Average Operation time"), factory("SELVARIX Handlers", "Max Operation Time")).Dispose();
			Assert.NotNull(counters.RequestsPerSecond);
			// each TryUpdate counts one request and records one time, so two calls leave
			// RequestsPerSecond at 2
			Assert.True(counters.TryUpdate(10));
			Assert.True(counters.TryUpdate(30));
			Assert.Equal(2, counters.RequestsPerSecond.RawValue);
			Assert.NotEmpty(PerformanceCounters.ReadCategoryCounters("SELVARIX Handlers"));
			// the counters' shared timer writes the interval's maximum and average every 10 seconds
			Assert.True(SpinWait.SpinUntil(() => counters.MaxTimePerIntervalCounter.RawValue == 30, TimeSpan.FromSeconds(15)));
			// the interval average is (10 + 30) / 2 = 20
			Assert.Equal(20, counters.AverageTimePerIntervalCounter.RawValue);
			counters.Dispose();
			Assert.Null(counters.RequestsPerSecond);
			// after Dispose the counters are null and updates report false instead of throwing
			Assert.False(counters.TryUpdate(1));

			// a missing category makes the factory return null, and every helper treats a null
			// counter as a false result
			Assert.Null(PerformanceCounters.MakeCounterFactory("diagnostics")("No Such Category", "counter"));
			Assert.Null(PerformanceCounters.MakeCounterDefault("No Such Category", "counter"));
			Assert.Null(MaxAvePerformanceCounter.MakeCounter(null, null));
			Assert.False(PerformanceCounters.TrySetRawValue(null, 1));
			Assert.False(PerformanceCounters.TryIncrement(null));
			Assert.False(PerformanceCounters.TryIncrementBy(null, 2));
		}

		[Fact]
		public void TimerScopeAndAutoStopWatchLog()
		{
			Assert.True(HandlerCategory.Value);
			using (var counter = PerformanceCounters.MakeCounterFactory("timer")("SELVARIX Handlers", "Max Operation Time"))
			using (var recorder = new TraceRecorder())
			{
				// with a zero threshold the scope logs its elapsed milliseconds and its detail,
				// and writes the elapsed time into the counter, so a 30 ms sleep gives a value in
				// 25 to 5000
				using (new TimerScope("scope-logged", (object)"its-detail", false, true, TimeSpan.Zero, null, counter))
					Thread.Sleep(30);
				Assert.InRange(counter.RawValue, 25, 5000);
				Assert.True(PerformanceCounters.TryIncrementBy(counter, 5) && PerformanceCounters.TryIncrement(counter));
				// a one-hour threshold that is never reached means nothing is logged and the
				// detail function is not called
				using (new TimerScope("scope-quiet", () => "unused", false, true, TimeSpan.FromHours(1)))
				{
				}
				// the 50 ms warning is traced while the scope is still open, which is why the body
				// waits for it
				using (new TimerScope("scope-warned", null, false, true, TimeSpan.FromHours(1), TimeSpan.FromMilliseconds(50)))
					Assert.True(SpinWait.SpinUntil(() => recorder.Text.Contains("scope-warned"), Bound));
				using (new AutoStopWatch("stop-watch", logStart: true))
				{
				}
				var text = recorder.Text;
				Assert.Contains("ms: scope-logged", text);
				Assert.Contains("(its-detail)", text);
				Assert.DoesNotContain("scope-quiet", text);
				// the scope-warned line is the one marked as a warning
				Assert.Contains("warn", text.Split('\n').First(line => line.Contains("scope-warned")));
				Assert.Contains("stop-watch starting", text);
				Assert.Contains("ms stop-watch", text);
			}
		}

		sealed class Augmented : TraceListener
		{
			/// <summary>
			/// counts WriteLine calls carrying the marker, so the test can see how many copies got
			/// through
			/// </summary>
			public int Count;
			public override void Write(string message) { }
			public override void WriteLine(string message) { if (message.Contains("augmented-message")) Interlocked.Increment(ref Count); }
		}

		[Fact]
		public void DeDuplicatingTraceListenerWritesRepeatsOnce()
		{
			var inner = new TraceRecorder(register: false);
			// repeats of one event within the 200 ms window are held back and later summed up in a
			// single summary line written to inner
			using (var listener = new DeDuplicatingTraceListener(TimeSpan.FromMilliseconds(200), inner))
			{
				for (var i = 0; i < 3; ++i)
					listener.TraceEvent(new TraceEventCache(), "source", TraceEventType.Warning, 1, "repeated");
				listener.TraceEvent(new TraceEventCache(), "source", TraceEventType.Warning, 1, "other");
				// of the three identical events only the first is written at once
				Assert.Single(inner.Text.Split('\n').Where(line => line.Contains("repeated")));
				Assert.Contains("other", inner.Text);
				// once the window ends, the two held repeats come out as one line prefixed "x2:"
				Assert.True(SpinWait.SpinUntil(() => inner.Text.Contains("x2: source Warning: 1 : repeated"), Bound));

				listener.TraceEvent(new TraceEventCache(), "source", TraceEventType.Error, 2, "flushed");
				listener.TraceEvent(new TraceEventCache(), "source", TraceEventType.Error, 2, "flushed");
				// Flush writes a pending summary at once without waiting for the window, so one
				// held repeat shows as "x1:"
				listener.Flush();
				Assert.Contains("x1: source Error: 2 : flushed", inner.Text);
			}

			var augmented = new Augmented { Name = "augmented" };
			Trace.Listeners.Add(augmented);
			try
			{
				// Augment swaps each global listener of the given type for a deduplicating wrapper
				// under the same name, so the second identical warning within the minute never
				// reaches Count
				DeDuplicatingTraceListener.Augment(typeof(Augmented), TimeSpan.FromMinutes(1));
				Assert.IsType<DeDuplicatingTraceListener>(Trace.Listeners["augmented"]);
				Trace.TraceWarning("augmented-message");
				Trace.TraceWarning("augmented-message");
				Assert.Equal(1, augmented.Count);
			}
			finally
			{
				// removing by name takes out the wrapper that now holds the name
				Trace.Listeners.Remove("augmented");
			}
		}

		[Fact]
		public void ExceptionExtensionsUnwrapAndReport()
		{
			var first = new InvalidOperationException("first");
			var second = new ArgumentException("second", new FormatException("inner"));
			// Flatten reduces nested aggregates that hold one exception each to that exception,
			// keeps an aggregate of two, and returns a plain exception unchanged
			Assert.Same(first, ExceptionExtensions.Flatten(new AggregateException(new AggregateException(first))));
			Assert.IsType<AggregateException>(ExceptionExtensions.Flatten(new AggregateException(first, second)));
			Assert.Same(first, first.Flatten());
			// EnumerateInner lists the aggregate, then each inner exception followed by its own
			// inner one, so FormatException comes after ArgumentException
			Assert.Equal(new[] { "AggregateException", "InvalidOperationException", "ArgumentException", "FormatException" },
				new AggregateException(first, second).EnumerateInner().Select(e => e.GetType().Name));
			Assert.Same(first, new AggregateException(new AggregateException(first)).UnderlyingAggregate());
			var both = new AggregateException(first, second);
			Assert.Same(both, both.UnderlyingAggregate());

			// the messages include the WrapException's text and "Type: message" for each wrapped
			// and nested exception
			var messages = new AggregateException(new WrapException("wrapped", first, null), second).GetSimpleAggregateMessages();
			Assert.Contains("wrapped", messages);
			Assert.Contains("InvalidOperationException: first", messages);
			Assert.Contains("FormatException: inner", messages);

			var notFound = new HttpException(404, "missing");
			Assert.Equal(HttpStatusCode.NotFound, new AggregateException(notFound).GetHttpStatusCode());
			Assert.True(notFound.IsStatusCode(HttpStatusCode.NotFound));
			var two = new AggregateException(notFound, new HttpException(500, "broken"));
			// two different status codes throw by default; with propagateException false the
			// result is InternalServerError
			Assert.Throws<AggregateException>(() => two.GetHttpStatusCode());
			Assert.Equal(HttpStatusCode.InternalServerError, two.GetHttpStatusCode(propagateException: false));

			using (var recorder = new TraceRecorder())
			{
				// Swallow traces as a warning and TraceException as an error; each line carries
				// the formatted context and the exception message
				new InvalidOperationException("swallowed-error").Swallow("context {0}", "swallow-format");
				new InvalidOperationException("traced-error").TraceException("context {0}", "trace-format");
				var text = recorder.Text;
				Assert.Contains("Warning", text.Split('\n').First(line => line.Contains("swallow-format")));
				Assert.Contains("swallowed-error", text);
				Assert.Contains("Error", text.Split('\n').First(line => line.Contains("trace-format")));
				Assert.Contains("traced-error", text);
			}
		}

		[Fact]
		public void ValidationStatusAndGlobalHandlers()
		{
			// success maps to OK, an HttpException to its own code, any other fault is rethrown
			// unless propagateException is false (then 500), and a canceled task maps to 500
			Assert.Equal(HttpStatusCode.OK, Validation.WaitForHttpStatusCode(Task.FromResult(0)));
			Assert.Equal(HttpStatusCode.Conflict, Validation.WaitForHttpStatusCode(Task.FromException(new HttpException(409, "conflict"))));
			var plain = Task.FromException(new InvalidOperationException("plain"));
			Assert.Throws<AggregateException>(() => Validation.WaitForHttpStatusCode(plain));
			Assert.Equal(HttpStatusCode.InternalServerError, Validation.WaitForHttpStatusCode(plain, propagateException: false));
			Assert.Equal(HttpStatusCode.InternalServerError, Validation.WaitForHttpStatusCode(Concurrency.MakeCanceledTask<int>()));

			using (var recorder = new TraceRecorder())
			{
				Validation.TraceAppDomainUnhandledExceptions();
				// reads the event's private backing delegate by reflection and calls the
				// registered handlers directly, so no real unhandled exception is needed
				var handlers = (UnhandledExceptionEventHandler)typeof(AppDomain).GetField("UnhandledException", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(AppDomain.CurrentDomain);
				handlers(AppDomain.CurrentDomain, new UnhandledExceptionEventArgs(new InvalidOperationException("never-caught"), false));
				Assert.Contains("never-caught", recorder.Text);
				Assert.Contains("AppDomain.UnhandledException(IsTerminating = False", recorder.Text);

				Validation.SwallowUnobservedTaskExceptions();
				FaultAndForget();
				// an unobserved fault is reported only when its task is finalized, so the loop
				// keeps forcing collection and finalizers until the trace appears
				Assert.True(SpinWait.SpinUntil(() =>
				{
					GC.Collect();
					GC.WaitForPendingFinalizers();
					return recorder.Text.Contains("unobserved-fault");
				}, Bound));
			}
		}

		static void FaultAndForget()
		{
			// the continuation waits for the fault without observing it, and the faulted task is
			// referenced only inside this method, so it can be collected after the return
			Task.Run(() => { throw new InvalidOperationException("unobserved-fault"); }).ContinueWith(_ => { }).Wait();
		}
	}
}
