/*
 * Holds process-wide exception hooks, assertion helpers that forward to ValidationPortable, and
 * task and process helpers. One helper turns a task's outcome into an HTTP status code. The others
 * run an external process and end it.
 */
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;


namespace SELVARIX.Weld.Base
{
	public static class Validation
	{
		public static void SwallowUnobservedTaskExceptions()
		{
			// Marking each unobserved task exception as observed stops the runtime from escalating
			// it. The exception is still passed to Swallow first.
			TaskScheduler.UnobservedTaskException += ((object sender, UnobservedTaskExceptionEventArgs arguments) =>
			{
				arguments.Exception.Swallow();
				arguments.SetObserved();
			});
		}

		public static void TraceAppDomainUnhandledExceptions()
		{
			System.AppDomain.CurrentDomain.UnhandledException += ((sender, arguments) =>
			{
				var exception = arguments.ExceptionObject as System.Exception;
				if (exception != null)
					exception.TraceException();
				System.Diagnostics.Trace.TraceError("AppDomain.UnhandledException(IsTerminating = {0}, ExceptionObject = {1})", arguments.IsTerminating, arguments.ExceptionObject);
				// Flushing here matters because the process may be terminating, and buffered trace
				// output would otherwise be lost.
				System.Diagnostics.Trace.Flush();
			});
		}

		public static void Assert(bool condition, string format, params object[] arguments)
		{
			ValidationPortable.Assert(condition, format, arguments);
		}
		public static void AssertArgument(bool condition, string format, params object[] arguments)
		{
			ValidationPortable.AssertArgument(condition, format, arguments);
		}
		public static void Unhandled(System.Reflection.MethodInfo methodInfo)
		{
			ValidationPortable.Unhandled(methodInfo);
		}
		public static void Unhandled(System.Type type)
		{
			ValidationPortable.Unhandled(type);
		}
		public static void Unhandled<T>(T value)
		{
			ValidationPortable.Unhandled(value);
		}

		/// <summary>
		/// Blocks until the task finishes. Success maps to OK. A fault maps to a single HTTP status
		/// code when the exceptions agree on one; otherwise the exceptions are rethrown or mapped
		/// to InternalServerError, depending on propagateException.
		/// </summary>
		public static System.Net.HttpStatusCode WaitForHttpStatusCode(System.Threading.Tasks.Task task, bool propagateException = true)
		{
			switch (task.WaitForCompletionStatus())
			{
				case TaskStatus.RanToCompletion:
					return System.Net.HttpStatusCode.OK;
				case TaskStatus.Faulted:
					// Distinct collapses repeats. Two exceptions that both carry 404 yield 404,
					// while a 404 and a 503 give two codes and fall through to the trace below.
					var status_codes = task.Exception.HttpStatusCodes().Distinct().ToArray();
					if (status_codes.Length == 1)
						return status_codes[0];
					task.Exception.TraceException();
					if (propagateException)
						task.PropagateExceptions();
					else
						return System.Net.HttpStatusCode.InternalServerError;
					// Reached only if PropagateExceptions returns, and then it falls through to
					// InternalServerError.
					break;
				case TaskStatus.Canceled:
					if (propagateException && task.Exception != null)
						task.PropagateExceptions();
					return System.Net.HttpStatusCode.InternalServerError;
				default:
					Unhandled(task.Status);
					break;
			}
			return System.Net.HttpStatusCode.InternalServerError;
		}

		public static void KillIgnoreErrors(this Process process)
		{
			// Kill can still fail if the process exits after the HasExited check; that exception
			// is swallowed.
			if (!process.HasExited)
			{
				try
				{
					process.Kill();
				}
				catch (System.Exception exception)
				{
					exception.Swallow();
				}
			}
		}

		public static System.Threading.Tasks.Task RunProcessAsync(string path_working_directory, string path_executable, string arguments, System.TimeSpan timeout
			)
		{
			return Task.Factory.RunProcessAsync(path_working_directory, path_executable, arguments, timeout).ContinueWith(t =>
			{
				// Result rethrows a failure from starting the process, which faults the returned
				// task.
				var process = t.Result;
				using (var stream_standard_error = process.StandardError)
				{
					// Standard error is read to the end before standard output. Any non-blank
					// error text counts as failure and is thrown as an ApplicationException, which
					// faults the returned task.
					var error = stream_standard_error.ReadToEnd();
					if (!string.IsNullOrWhiteSpace(error))
					{
						process.DisposeNoThrow();
						throw new System.ApplicationException(error);
					}
				}
				using (var stream_standard_output = process.StandardOutput)
				{
					var output = stream_standard_output.ReadToEnd();
					if (!string.IsNullOrWhiteSpace(output))
						System.Diagnostics.Trace.TraceInformation(output);
				}
				process.DisposeNoThrow();
			});
		}
	}
}
