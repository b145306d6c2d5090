/*
 * Runs small /bin/sh commands to test RunProcessAsync and its Validation counterpart. The tests
 * cover captured output and error streams, exit codes, and killing a process that passes its
 * timeout. The Validation tests check that output is traced and that standard error turns into an
 * ApplicationException.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using SELVARIX.Weld.Base;
using Xunit;

namespace SELVARIX.Tests
{
	public class ProcessTests
	{
		static readonly TimeSpan Bound = TimeSpan.FromSeconds(20);

		static Task<Process> Run(string command, TimeSpan timeout)
		{
			// The command is wrapped in double quotes after -c, so a command passed here must not
			// contain double quotes itself.
			return Task.Factory.RunProcessAsync(Path.GetTempPath(), "/bin/sh", "-c \"" + command + "\"", timeout);
		}

		[Fact]
		public void RunProcessAsyncRunsAProgramWithItsOutput()
		{
			var run = Run("echo hello; echo oops 1>&2", Bound);
			Assert.True(run.Wait(Bound));
			using (var process = run.Result)
			{
				Assert.True(process.HasExited);
				Assert.Equal(0, process.ExitCode);
				Assert.Equal("hello", process.StandardOutput.ReadToEnd().Trim());
				Assert.Equal("oops", process.StandardError.ReadToEnd().Trim());
			}
		}

		[Fact]
		public void RunProcessAsyncKillsAProgramPastItsTimeout()
		{
			var watch = Stopwatch.StartNew();
			// exec makes sleep replace the shell, so killing the started process stops sleep
			// itself. The 300 ms timeout must end it long before 30 s, which the 15-second
			// stopwatch check confirms.
			var run = Run("exec sleep 30", TimeSpan.FromMilliseconds(300));
			Assert.True(run.Wait(Bound));
			using (var process = run.Result)
			{
				Assert.True(process.WaitForExit(10000));
				Assert.NotEqual(0, process.ExitCode);
			}
			Assert.True(watch.Elapsed < TimeSpan.FromSeconds(15));
		}

		[Fact]
		public void ValidationRunProcessAsyncReportsStandardErrorAndTracesOutput()
		{
			using (var recorder = new TraceRecorder())
			{
				Assert.True(Validation.RunProcessAsync(Path.GetTempPath(), "/bin/sh", "-c \"echo traced-output\"", Bound).Wait(Bound));
				Assert.Contains("traced-output", recorder.Text);

				// Output on standard error alone faults the task with an ApplicationException
				// carrying that text, even though echo exits with 0.
				var failing = Validation.RunProcessAsync(Path.GetTempPath(), "/bin/sh", "-c \"echo broken 1>&2\"", Bound);
				var error = Assert.Throws<AggregateException>(() => failing.Wait(Bound));
				Assert.IsType<ApplicationException>(error.InnerException);
				Assert.Equal("broken", error.InnerException.Message.Trim());
			}
		}
	}
}
