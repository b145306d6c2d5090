/*
 * covers the task helpers in the concurrency library. Each test builds small tasks whose side
 * effects (counters, logs, peaks) are recorded in locals, then checks those records after waiting.
 * An iterator that yields tasks drives the many-task runner with retries. Batching, per-key
 * sharing, undo, cancellation, repetition, status-code swallowing, memoizing, queue waiting and
 * lazy recomputation are each tested on their own. Every wait is capped by Bound, so a helper that
 * hangs fails its test instead of stalling the run.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using SELVARIX.Weld.Base;
using Xunit;

namespace SELVARIX.Tests
{
	public class ConcurrencyTests
	{
		/// <summary>
		/// the upper limit for every wait in these tests, so a deadlock shows as a failed assertion
		/// rather than a hung run
		/// </summary>
		static readonly TimeSpan Bound = TimeSpan.FromSeconds(20);

		/// <summary>
		/// iterator handed to Concurrency.Iterate: it yields the combined task for all items, and
		/// the code after the yield runs only when the consumer advances it. Then many.Wait()
		/// rethrows any fault, and tcs is set to the number of distinct items tried. peak is a
		/// one-element array because an iterator cannot take ref parameters.
		/// </summary>
		static IEnumerable<Task> Steps(TaskCompletionSource<int> tcs, int[] items, ConcurrentDictionary<int, int> attempts, int[] peak)
		{
			// counts bodies that are between their increment and decrement; one variable shared by
			// the lambdas of every item
			var running = 0;
			// each item runs inside RetryOnFaultAsync with a predicate that always retries, and
			// StartManyAsync gets 3 as its last argument, which the test checks as the bound on
			// concurrent bodies
			using (var many = Concurrency.StartManyAsync(items, item => Concurrency.RetryOnFaultAsync(async () =>
			{
				var now = Interlocked.Increment(ref running);
				// Math.Max on peak[0] is a read-then-write, so the lock keeps two bodies from
				// losing each other's maximum
				lock (peak) peak[0] = Math.Max(peak[0], now);
				await Task.Delay(5);
				// the decrement comes before the throw below, so a failing attempt does not leave
				// running too high for the next measurement
				Interlocked.Decrement(ref running);
				// AddOrUpdate returns the new attempt count: 1 on an item's first call, which
				// throws, and 2 on the retry, which returns the item
				if (attempts.AddOrUpdate(item, 1, (_, n) => n + 1) == 1)
					throw new InvalidOperationException("first attempt fails");
				return item;
			}, task => true), 3))
			{
				yield return many;
				// runs only after the yield resumes; it rethrows if any item still failed after
				// its retries
				many.Wait();
			}
			// attempts has one key per item, so twelve items give 12
			tcs.SetResult(attempts.Count);
		}

		[Fact]
		public void IterateRunsManyRetriedTasksWithinTheDegreeOfParallelism()
		{
			var attempts = new ConcurrentDictionary<int, int>();
			var peak = new int[1];
			// Iterate passes in the source whose task it returns, so done.Result is the count set
			// at the end of Steps
			var done = Concurrency.Iterate<int>(tcs => Steps(tcs, Enumerable.Range(0, 12).ToArray(), attempts, peak));
			Assert.True(done.Wait(Bound));
			Assert.Equal(12, done.Result);
			// every item ends with exactly 2 attempts: the failing first one and the successful
			// retry
			Assert.All(attempts.Values, n => Assert.Equal(2, n));
			// a peak of at most 3 shows that StartManyAsync's last argument limits how many bodies
			// run together
			Assert.InRange(peak[0], 1, 3);
		}

		[Fact]
		public void IterateAndRetryReportFailures()
		{
			var calls = 0;
			// the predicate sees calls 1 and 2 and says retry, then sees 3 and stops, so the
			// original exception comes out of the last attempt
			var retried = Concurrency.RetryOnFaultAsync<int>(() => { ++calls; return Task.FromException<int>(new InvalidOperationException("no")); }, task => calls < 3);
			Assert.Throws<AggregateException>(() => retried.Wait(Bound));
			Assert.Equal(3, calls);
			Assert.IsType<InvalidOperationException>(retried.Exception.InnerException);

			// an iterator that ends without setting its source makes Iterate fault the task with a
			// message containing "without completing"
			var unfinished = Concurrency.Iterate<int>(tcs => new Task[0]);
			var error = Assert.Throws<AggregateException>(() => unfinished.Wait(Bound));
			Assert.Contains("without completing", error.InnerException.Message);

			// with a limit of 1, the fault from item 2 still faults the combined task
			var many = Concurrency.StartManyAsync(new[] { 1, 2 }, item => item == 2 ? Task.FromException(new ArgumentException("two")) : Task.FromResult(0), 1);
			Assert.Throws<AggregateException>(() => many.Wait(Bound));
			// a limit of 0 is rejected with exactly Exception, since Assert.Throws does not accept
			// subclasses
			Assert.Throws<Exception>(() => Concurrency.StartManyAsync(new[] { 1 }, item => Task.FromResult(0), 0).GetAwaiter().GetResult());
		}

		[Fact]
		public void TaskBatchFlushesAtCountAndAtTimeAndThrottles()
		{
			var batches = new ConcurrentQueue<int[]>();
			var concurrent = 0;
			var peak = 0;
			var gate = new ManualResetEventSlim();
			// arguments after the handler are the batch count 2, the 200 ms window and a limit of
			// 1 batch running at a time. Five items give {0,1} and {2,3} when the count is
			// reached, and {4} when the window runs out.
			using (var batch = new TaskBatch<int>(async items =>
			{
				var now = Interlocked.Increment(ref concurrent);
				Volatile.Write(ref peak, Math.Max(Volatile.Read(ref peak), now));
				// the gate holds the first batch's handler open so later batches have to queue
				// behind the limit of 1
				await Task.Run(() => gate.Wait(Bound));
				batches.Enqueue(items.ToArray());
				Interlocked.Decrement(ref concurrent);
			}, 2, TimeSpan.FromMilliseconds(200), 1))
			{
				var first = Enumerable.Range(0, 5).Select(batch.InvokeAsync).ToArray();
				// waits until the first batch is running before the timed part starts
				Assert.True(SpinWait.SpinUntil(() => Volatile.Read(ref concurrent) == 1, Bound));
				// 400 ms is past the 200 ms window, so the lone item 4 is flushed by time while
				// the first handler is still blocked
				Thread.Sleep(400);
				gate.Set();
				Assert.True(Task.WaitAll(first, Bound));
			}
			// batches are handled in the order they were flushed, and peak 1 confirms that none
			// overlapped
			Assert.Equal(new[] { new[] { 0, 1 }, new[] { 2, 3 }, new[] { 4 } }, batches.ToArray());
			Assert.Equal(1, peak);

			// a count of 1 makes each item its own batch, and every item's task takes on its batch
			// handler's fault
			using (var failing = new TaskBatch<int>(items => Task.FromException(new InvalidOperationException("batch")), 1, TimeSpan.FromSeconds(5), 1))
			{
				var one = failing.InvokeAsync(1);
				var two = failing.InvokeAsync(2);
				Assert.Throws<AggregateException>(() => Task.WaitAll(new[] { one, two }, Bound));
				Assert.True(one.IsFaulted && two.IsFaulted);
			}
		}

		[Fact]
		public void TaskSharingKeepsOneTaskPerKey()
		{
			using (var sharing = new TaskSharing<string, object>())
			{
				var made = 0;
				var value = new object();
				Func<string, Task<object>> make = key => { Interlocked.Increment(ref made); return Task.FromResult(value); };
				Assert.Same(value, sharing.EnsureExistsAsync("a", make).Result);
				// the second call for "a" reuses the stored task, so make has still run once
				Assert.Same(value, sharing.EnsureExistsAsync("a", make).Result);
				Assert.Equal(1, made);

				var faulted = sharing.EnsureExistsAsync("b", key => Task.FromException<object>(new InvalidOperationException()));
				Assert.Throws<AggregateException>(() => faulted.Wait(Bound));
				// a faulted task is not kept, so the next call for "b" runs make again
				Assert.Same(value, sharing.EnsureExistsAsync("b", make).Result);
				Assert.Equal(2, made);

				var other = new object();
				// Remove with a value drops the entry only when the stored value is that same
				// object; other does not match, so "a" stays stored and make is not called
				sharing.Remove("a", other);
				Assert.Same(value, sharing.EnsureExistsAsync("a", make).Result);
				sharing.Remove("a", value);
				// now the value matches, so the entry is removed and make runs a third time
				Assert.Same(value, sharing.EnsureExistsAsync("a", make).Result);
				Assert.Equal(3, made);

				// Replace stores other directly, so the next lookup returns it without calling
				// make; the plain Remove then drops it unconditionally
				sharing.Replace("a", other);
				Assert.Same(other, sharing.EnsureExistsAsync("a", make).Result);
				sharing.Remove("a");
				Assert.Same(value, sharing.EnsureExistsAsync("a", make).Result);
				Assert.Equal(4, made);

				Func<string, Task<object>> throwing = key => { throw new InvalidOperationException(); };
				// a factory that throws instead of returning a task makes EnsureExistsAsync throw
				// at once, and nothing is stored for "c", so the later call succeeds
				Assert.IsType<InvalidOperationException>(Record.Exception(() => sharing.EnsureExistsAsync("c", throwing).Status));
				Assert.True(sharing.EnsureExistsAsync("c", make).Wait(Bound));
			}
		}

		[Fact]
		public void UndoableAsyncUndoesOnlyWhatWasDone()
		{
			var log = new List<string>();
			var action = new UndoableAsync(() => { log.Add("do"); return Task.FromResult(0); }, done => { log.Add("undo"); return Task.FromResult(0); });
			// Undo before any Do is a no-op
			action.Undo().Wait(Bound);
			Assert.Empty(log);
			action.Do().Wait(Bound);
			action.Do().Wait(Bound);
			action.Undo().Wait(Bound);
			// a repeated Do or Undo does nothing, so the log holds a single "do" and a single
			// "undo"
			action.Undo().Wait(Bound);
			Assert.Equal(new[] { "do", "undo" }, log);

			// the undo function gets the task returned by Do; before Do, Undo yields 0, and after
			// Do it negates 7 into -7
			var typed = new UndoableAsync<int>(() => Task.FromResult(7), done => Task.FromResult(-done.Result));
			Assert.Equal(0, typed.Undo().Result);
			Assert.Equal(7, typed.Do().Result);
			Assert.Equal(-7, typed.Undo().Result);

			var kept = new UndoableAsync(() => { log.Add("do kept"); return Task.FromResult(0); }, done => { log.Add("undo kept"); return Task.FromResult(0); });
			var rolled = new UndoableAsync(() => { log.Add("do rolled"); return Task.FromResult(0); }, done => { log.Add("undo rolled"); return Task.FromResult(0); });
			// disposing without Rollback leaves the action done; setting Rollback makes dispose
			// undo it, as the final log shows
			using (new UndoOnDispose(kept))
				kept.Do().Wait(Bound);
			using (var scope = new UndoOnDispose(rolled))
			{
				rolled.Do().Wait(Bound);
				scope.Rollback = true;
			}
			Assert.Equal(new[] { "do", "undo", "do kept", "do rolled", "undo rolled" }, log);
			// constructing with no actions at all throws ArgumentException
			Assert.Throws<ArgumentException>(() => new UndoOnDispose());
		}

		[Fact]
		public void CancellationAndRepetition()
		{
			using (var source = new CancellationTokenSource())
			{
				var never = new TaskCompletionSource<int>();
				// the source task never completes, yet the wrapper turns canceled when the token
				// fires
				var cancelable = never.Task.WithCancellation(source.Token);
				source.Cancel();
				Assert.Throws<AggregateException>(() => cancelable.Wait(Bound));
				Assert.True(cancelable.IsCanceled);
			}
			// an already completed task passes its result through an uncancelable token
			Assert.Equal(5, Task.FromResult(5).WithCancellation(CancellationToken.None).Result);

			using (var source = new CancellationTokenSource())
			{
				var count = 0;
				// the third call cancels the token from inside the action, so the repetition ends
				// canceled with no fourth call
				var repeat = Concurrency.RepeatAsync(() => { if (Interlocked.Increment(ref count) == 3) source.Cancel(); return Task.FromResult(0); }, TimeSpan.Zero, TimeSpan.FromMilliseconds(10), source.Token);
				Assert.Throws<AggregateException>(() => repeat.Wait(Bound));
				Assert.True(repeat.IsCanceled);
				Assert.Equal(3, count);
			}

			// with no token, a fault from the action stops the repetition and faults the returned
			// task
			var stopped = Concurrency.RepeatAsync(() => Task.FromException(new InvalidOperationException("stop")), TimeSpan.Zero, TimeSpan.FromMilliseconds(10));
			Assert.Throws<AggregateException>(() => stopped.Wait(Bound));
			Assert.True(stopped.IsFaulted);
		}

		/// <summary>
		/// gives an already faulted task carrying an HttpException with the given status code
		/// </summary>
		static Task<int> FailWith(HttpStatusCode code)
		{
			return Task.FromException<int>(new System.Web.HttpException((int)code, "status"));
		}

		[Fact]
		public void StatusCodesAreSwallowedOnlyWhenListed()
		{
			// a listed status turns the fault into the default result 0, and a successful task
			// keeps its own value
			Assert.Equal(0, FailWith(HttpStatusCode.NotFound).SwallowStatusCodes(HttpStatusCode.NotFound).Result);
			Assert.Equal(0, FailWith(HttpStatusCode.Conflict).IgnoreStatusCodes(HttpStatusCode.Conflict).Result);
			Assert.Equal(4, Task.FromResult(4).SwallowStatusCodes(HttpStatusCode.NotFound).Result);
			// an unlisted status, or an exception with no HTTP status, still faults
			var other = FailWith(HttpStatusCode.Forbidden).SwallowStatusCodes(HttpStatusCode.NotFound);
			Assert.Throws<AggregateException>(() => other.Wait(Bound));
			var plain = Task.FromException<int>(new InvalidOperationException()).IgnoreStatusCodes(HttpStatusCode.NotFound);
			Assert.Throws<AggregateException>(() => plain.Wait(Bound));
			// WaitForHttpStatusCode reads the status out of the faulted task
			Assert.Equal(HttpStatusCode.NotFound, Validation.WaitForHttpStatusCode(FailWith(HttpStatusCode.NotFound)));
		}

		[Fact]
		public void MemoizeMakesEachValueOnce()
		{
			var values = new Dictionary<int, string>();
			var mutex = new ReaderWriterLockSlim();
			var made = 0;
			Func<int, string> make = key => { Interlocked.Increment(ref made); return "v" + key; };
			// 40 parallel lookups over keys 0 to 3 share one dictionary guarded by the
			// reader-writer lock; AsOrdered keeps results[i] in line with i, so results[3] is key
			// 3's "v3"
			var results = Enumerable.Range(0, 40).AsParallel().AsOrdered().Select(i => Concurrency.Memoize(values, mutex, i % 4, make)).ToArray();
			// make ran exactly once per key, despite the concurrent callers
			Assert.Equal(4, made);
			Assert.Equal("v3", results[3]);
		}

		[Fact]
		public void DequeueAsyncReturnsAnItemOrTimesOut()
		{
			var queue = new ConcurrentQueue<string>();
			// the wait starts before anything is queued, and the later Enqueue still completes it
			var waiting = queue.DequeueAsync(TimeSpan.FromSeconds(10));
			queue.Enqueue("item");
			Assert.Equal("item", waiting.Result);

			var empty = new ConcurrentQueue<string>().DequeueAsync(TimeSpan.FromMilliseconds(50));
			var error = Assert.Throws<AggregateException>(() => empty.Wait(Bound));
			// on timeout the fault is a WrapException wrapping a TimeoutException
			Assert.IsType<WrapException>(error.InnerException);
			Assert.IsType<TimeoutException>(error.InnerException.InnerException);
		}

		[Fact]
		public void LazyWithDependencyRecomputesOnlyOnAChangedInput()
		{
			var input = 1;
			var computed = 0;
			var lazy = new LazyWithDependency<int, string>(() => input, value => { ++computed; return "x" + value; });
			Assert.Equal("x1", lazy.Value);
			Assert.Equal("x1", lazy.Value);
			// a second read with the same dependency value reuses the cached result
			Assert.Equal(1, computed);
			input = 2;
			// a changed dependency value triggers one recomputation
			Assert.Equal("x2", lazy.Value);
			Assert.Equal(2, computed);
			string text = null;
			var length = new LazyWithDependency<string, int>(() => text, value => value == null ? -1 : value.Length);
			// a null dependency value is handled like any other value and passed to the function
			// as null
			Assert.Equal(-1, length.Value);
			Assert.Equal(-1, length.Value);
			// a null dependency getter is rejected with ArgumentException
			Assert.Throws<ArgumentException>(() => new LazyWithDependency<int, int>(null, value => value));
		}
	}
}
