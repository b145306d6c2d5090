/*
 * Runs an external program with no window and redirected output, then waits asynchronously for it
 * to exit or for the timeout. The iterator yields one wait task, kills the process if that wait
 * was canceled, and completes the completion source it is given with the Process.
 */
namespace SELVARIX.Weld.Base {
	using System.Diagnostics;
	using System.Threading.Tasks;
	using System;
	using System.Collections.Generic;

	public static class TaskProcessExtensions {
		public static Task<Process> RunProcessAsync(this TaskFactory factory, string path_working_directory, string path_executable, string arguments, TimeSpan timeout) {
			return Concurrency.Iterate<Process>(tcs => _RunProcessAsync(tcs, path_working_directory, path_executable, arguments, timeout));
		}

		public static IEnumerable<Task> _RunProcessAsync(TaskCompletionSource<Process> tcs, string path_working_directory, string path_executable, string arguments, TimeSpan timeout) {
			using (new TimerScope("RunProcess", string.Join(" ", path_working_directory, path_executable, arguments), span_display: TimeSpan.Zero)) {
				var startInfo = new ProcessStartInfo() {
					Arguments = arguments,
					CreateNoWindow = true,
					FileName = path_executable,
					LoadUserProfile = false,
					RedirectStandardOutput = true,
					RedirectStandardError = true,
					UseShellExecute = false,
					WindowStyle = ProcessWindowStyle.Hidden,
					WorkingDirectory = path_working_directory,
				};
				var process = new Process {
					StartInfo = startInfo
				};
				try {
					process.Start();
					// The wait handle borrows the process handle without owning it, so disposing
					// the wrapper leaves the Process's handle open; the handle is signalled when
					// the process exits.
					using (var handle = new Microsoft.Win32.SafeHandles.SafeWaitHandle(process.Handle, ownsHandle: false))
					using (var wh = new System.Threading.ManualResetEvent(initialState: false) {
						SafeWaitHandle = handle
					})
					using (var task = Task.Factory.FromAsync(wh).WithTimeout(timeout)) {
						yield return task;
						
						// A canceled wait is taken as the timeout, so the process is killed. The
						// finally block also kills it if the iterator is abandoned early.
						var isCanceled = task.Status == TaskStatus.Canceled;
						if (isCanceled) {
							process.KillIgnoreErrors();
						}
					}
				} finally {
					process.KillIgnoreErrors();
				}

				tcs.SetResult(process);
			}
		}
	}
}
