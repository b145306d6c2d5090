/*
 * Groups single items into batches and runs a caller-supplied batch delegate on each batch, with a
 * cap on how many batch tasks run at once. InvokeAsync adds an item to the open batch. A one-shot
 * timer, or the next call after the batch is full, hands that batch to Flush. Flush moves it onto
 * a queue. StartIfNotThrottled takes queued batches off that queue while fewer than ThrottleTasks
 * are running. All of this state is guarded by _mutex. Every item's returned task completes with
 * the outcome of the batch it ended up in.
 */
using System.Linq;
using System.Threading.Tasks;


namespace SELVARIX.Weld.Base
{
	public sealed class TaskBatch<T> : System.IDisposable
	{
		/// <summary>
		/// The timer is created without a due time, so it stays idle until InvokeAsync arms it for
		/// a new batch.
		/// </summary>
		public TaskBatch(System.Func<System.Collections.Generic.IEnumerable<T>, System.Threading.Tasks.Task> InvokeAsync, int latencyCount, System.TimeSpan latencyTime, int throttleTasks)
		{
			_InvokeAsync = InvokeAsync;
			_latencyCount = latencyCount;
			_latencyTime = latencyTime;
			_throttleTasks = throttleTasks;
			_timer = new System.Threading.Timer(_ =>
			{
				Flush();
			});
		}
		public void Dispose()
		{
			StackDisposable.DisposeNoThrow(_timer);
		}
		public int LatencyCount
		{
			get
			{
				return _latencyCount;
			}
		}
		public System.TimeSpan LatencyTime
		{
			get
			{
				return _latencyTime;
			}
		}
		public int ThrottleTasks
		{
			get
			{
				return _throttleTasks;
			}
		}
		public System.Threading.Tasks.Task InvokeAsync(T item)
		{
			try
			{
				lock (_mutex)
				{
					// Reaching the count does not send the batch by itself; the next call does.
					// With a count of 3, the fourth call finds 3 waiting, flushes them and starts
					// a fresh list. Flush re-enters _mutex, which Monitor allows.
					if (_latencyRequests != null && _latencyRequests.Count == _latencyCount)
						Flush();
					if (_latencyRequests == null)
					{
						_latencyRequests = new System.Collections.Generic.List<Request>(_latencyCount);
						// The timer is one-shot, counted from the first item of the batch rather
						// than the latest one, so a batch waits at most about _latencyTime before
						// Flush picks it up.
						_timer.Change((int) _latencyTime.TotalMilliseconds, System.Threading.Timeout.Infinite);
					}
					var request = new Request(item);
					_latencyRequests.Add(request);
					return request.TaskCompletionSource.Task;
				}
			}
			catch (System.Exception exception)
			{
				// Failures surface through the returned task rather than as a throw from this
				// method.
				return System.Threading.Tasks.Task.Factory.FromException(exception);
			}
		}
		public void Flush()
		{
			bool shouldStart;
			lock (_mutex)
			{
				shouldStart = _latencyRequests != null && _latencyRequests.Any();
				if (shouldStart)
				{
					// The timer is disarmed because this batch is leaving; the next new batch
					// re-arms it.
					_timer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
					_throttledRequests.Enqueue(_latencyRequests);
					_latencyRequests = null;
				}
			}
			if (shouldStart)
				StartIfNotThrottled();
		}
		/// <summary>
		/// Starts at most one queued batch per call. Each finished batch calls this again from its
		/// continuation, which drains the queue while keeping _pendingTasks at or below
		/// _throttleTasks. With _throttleTasks of 0 nothing is ever started.
		/// </summary>
		public void StartIfNotThrottled()
		{
			System.Collections.Generic.List<Request> requests = null;
			lock (_mutex)
				if (_throttledRequests.Any() && _pendingTasks < _throttleTasks)
				{
					++_pendingTasks;
					requests = _throttledRequests.Dequeue();
				}
			if (requests != null)
			{
				// Task.Run keeps the delegate's synchronous work off the caller's thread, which
				// may still hold _mutex when called through Flush from InvokeAsync.
				var task = System.Threading.Tasks.Task.Run(() => _InvokeAsync(requests.Select(r => r.Item)));
				Concurrency.SwallowExceptions(task.ContinueWith(antecedent =>
				{
					try
					{
						// Every request in the batch gets the same outcome, so one failure faults
						// all of the batch's item tasks.
						foreach (var request in requests)
							request.TaskCompletionSource.SetFromTask(antecedent);
					}
					finally
					{
						// The slot is released and the next batch is tried in finally, so a
						// failure while completing requests cannot stall the queue.
						lock (_mutex)
							--_pendingTasks;
						StartIfNotThrottled();
					}
				}));
			}
		}
		/// <summary>
		/// Pairs an item with the completion source whose task was handed back to the caller of
		/// InvokeAsync.
		/// </summary>
		public struct Request
		{
			public Request(T item)
			{
				Item = item;
				TaskCompletionSource = new System.Threading.Tasks.TaskCompletionSource<object>();
			}
			public readonly T Item;
			public readonly System.Threading.Tasks.TaskCompletionSource<object> TaskCompletionSource;
		}

		readonly object _mutex = new object();

		readonly System.Func<System.Collections.Generic.IEnumerable<T>, System.Threading.Tasks.Task> _InvokeAsync;
		readonly int _latencyCount;
		readonly System.TimeSpan _latencyTime;
		readonly int _throttleTasks;
		readonly System.Threading.Timer _timer;

		System.Collections.Generic.List<Request> _latencyRequests;
		readonly System.Collections.Generic.Queue<System.Collections.Generic.List<Request>> _throttledRequests = new System.Collections.Generic.Queue<System.Collections.Generic.List<Request>>();
		int _pendingTasks;
	}
}
