/*
 * Times a scope from construction to Dispose and writes the elapsed time to the trace. While the
 * scope is still open it can also write repeating warnings at a fixed interval. On Dispose it logs
 * the elapsed time only when the debugger check or the display threshold allows. It then writes
 * the elapsed milliseconds to an optional performance counter. Log is static and shared by the
 * warning timer and Dispose.
 */
namespace SELVARIX.Weld.Base
{
	public sealed class TimerScope : System.IDisposable
	{
		readonly string _context;
		readonly System.Func<object> _detail;
		readonly bool _debugger_attached;
		readonly bool _round_milliseconds;
		readonly System.TimeSpan _span_display;
		readonly System.Threading.Timer _warnTimer;
		/// <summary>
		/// Starts at field initialisation, so the measured time includes the rest of construction.
		/// </summary>
		readonly System.Diagnostics.Stopwatch _stop_watch = System.Diagnostics.Stopwatch.StartNew();
		readonly System.Diagnostics.PerformanceCounter _counter;

		public TimerScope(string context, System.Func<object> detail,
			bool debugger_attached = true,
			bool round_milliseconds = true,
			System.TimeSpan? span_display = default(System.TimeSpan?),
			System.TimeSpan? span_warn = default(System.TimeSpan?),
			System.Diagnostics.PerformanceCounter counter = null)
		{
			_context = context;
			_detail = detail;
			_debugger_attached = debugger_attached;
			_round_milliseconds = round_milliseconds;
			_span_display = span_display ?? System.TimeSpan.FromSeconds(1);
			_counter = counter;
			if (span_warn != null)
			{
				// Fires every span_warn until Dispose, so a scope still open after three intervals
				// logs three warn lines. Exceptions are swallowed so a logging failure cannot take
				// down the timer thread.
				_warnTimer = new System.Threading.Timer(_ =>
				{
					try
					{
						Log("warn", _stop_watch.Elapsed, _round_milliseconds, context, detail);
					} catch (System.Exception exception)
					{
						exception.Swallow();
					}
				}, null, span_warn.Value, span_warn.Value);
			}
		}

		/// <summary>
		/// Wraps a fixed detail object in a delegate; a null detail stays null, so Log omits the
		/// parenthesised part.
		/// </summary>
		public TimerScope(string context, object detail = null,
			bool debugger_attached = true,
			bool round_milliseconds = true,
			System.TimeSpan? span_display = default(System.TimeSpan?),
			System.TimeSpan? span_warn = default(System.TimeSpan?),
			System.Diagnostics.PerformanceCounter counter = null)
			: this(context, detail == null ? null : (System.Func<object>) (() => detail), debugger_attached, round_milliseconds, span_display, span_warn, counter)
		{
		}

		public void Dispose()
		{
			try
			{
				if (_warnTimer != null)
					_warnTimer.DisposeNoThrow();
				_stop_watch.Stop();

				// With the debugger attached, and the flag left at its default, every scope is
				// logged. Otherwise only scopes at or above _span_display are logged, which is one
				// second when none is given.
				var log = (_debugger_attached && System.Diagnostics.Debugger.IsAttached) || _stop_watch.Elapsed >= _span_display;
				if (log)
					Log("time", _stop_watch.Elapsed, _round_milliseconds, _context, _detail);

				PerformanceCounters.TrySetRawValue(_counter, _stop_watch.ElapsedMilliseconds);
			}
			catch (System.Exception exception)
			{
				exception.Swallow();
			}
		}

		public static void Log(string prefix, System.TimeSpan elapsed, bool roundMilliseconds, string context, System.Func<object> detail)
		{
			int ms;
			if (roundMilliseconds)
			{
				// After rounding, a nonzero value below 10 is raised to 10, so 3 ms is shown as 10
				// while 0 stays 0.
				ms = (int) Maths.Round(elapsed.TotalMilliseconds, 2);
				if (ms > 0 && ms < 10)
					ms = 10;
			}
			else
				ms = (int) elapsed.TotalMilliseconds;
			string message;
			if (detail == null)
				message = string.Format("{0} {1,5} ms: {2,-50}", prefix, ms, context);
			else
				message = string.Format("{0} {1,5} ms: {2,-50}({3})", prefix, ms, context, detail());
			System.Diagnostics.Trace.TraceInformation(message);
		}

		public long Ticks
		{
			get
			{
				return _stop_watch.ElapsedTicks;
			}
		}

		public System.TimeSpan Elapsed
		{
			get
			{
				return _stop_watch.Elapsed;
			}
		}
	}
}
