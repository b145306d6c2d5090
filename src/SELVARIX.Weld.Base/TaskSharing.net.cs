/*
 * Shares one in-flight or completed task per key, so that concurrent requests for the same key run
 * the factory once. Entries live in a dictionary of TaskCompletionSource objects under a lock. A
 * completion source is inserted under the lock, and the factory runs afterwards outside it.
 * Entries that faulted or were cancelled are replaced on the next request, which makes failures
 * retryable. Remove and Replace let callers evict or overwrite a cached value.
 */
using System.Threading.Tasks;

namespace SELVARIX.Weld.Base
{
	public sealed class TaskSharing<Key, Value> : System.IDisposable
	{
		readonly System.Collections.Generic.Dictionary<Key, System.Threading.Tasks.TaskCompletionSource<Value>> _value_by_key =
			new System.Collections.Generic.Dictionary<Key, System.Threading.Tasks.TaskCompletionSource<Value>>();

		public void Dispose()
		{
			// https://docs.microsoft.com/en-us/archive/blogs/pfxteam/do-i-need-to-dispose-of-tasks
			try
			{
				foreach (var keyValuePair in _value_by_key)
				{
				}
			}
			catch (System.Exception exception)
			{
				exception.Swallow();
			}
		}

		/// <summary>
		/// Only the caller that inserts the entry runs MakeAsync. Other callers reuse the stored
		/// task, including one that is still pending.
		/// </summary>
		public System.Threading.Tasks.Task<Value> EnsureExistsAsync(Key key, System.Func<Key, System.Threading.Tasks.Task<Value>> MakeAsync)
		{
			System.Threading.Tasks.TaskCompletionSource<Value> tcs;
			bool exists;

			// https://stackoverflow.com/questions/5045257/concurrent-dictionary-getoradd-method-invoking-factory-on-add
			lock (_value_by_key)
			{
				exists = _value_by_key.TryGetValue(key, out tcs);
				if (exists)
				{
					// A failed or cancelled entry is treated as absent, so this call builds a new
					// one and retries the factory.
					var faulted = tcs.Task.IsFaulted || tcs.Task.IsCanceled;
					if (faulted)
					{
						_Dispose(tcs);
						exists = false;
					}
				}
				if (!exists)
					tcs = _value_by_key[key] = new System.Threading.Tasks.TaskCompletionSource<Value>();
			}
			if (!exists)
			{
				System.Threading.Tasks.Task<Value> task;
				try
				{
					// MakeAsync runs outside the lock, so a slow or re-entrant factory does not
					// block other keys. Waiters already hold tcs, so they see its eventual
					// outcome.
					task = MakeAsync(key);
				}
				catch (System.Exception exception)
				{
					// A synchronous throw faults the shared entry for other waiters and also
					// reaches this caller directly.
					tcs.TrySetException(exception);
					throw;
				}
				task.ContinueWith(antecedent => tcs.TrySetFromTask(antecedent));
			}
			// Each caller gets its own continuation task that mirrors the shared task's outcome,
			// rather than the shared task itself.
			return tcs.Task.ContinueWith(antecedent => antecedent).Unwrap();
		}

		public void Remove(Key key, Value value)
		{
			lock (_value_by_key)
			{
				if (_value_by_key.TryGetValue(key, out System.Threading.Tasks.TaskCompletionSource<Value> tcs))
				{
					// Removes the entry only if it completed successfully with an equal value. A
					// pending, failed or different entry is left in place and only traced.
					var statusEqual = tcs.Task.Status == System.Threading.Tasks.TaskStatus.RanToCompletion && System.Collections.Generic.EqualityComparer<Value>.Default.Equals(tcs.Task.Result, value);
					if (statusEqual)
					{
						_value_by_key.Remove(key);
						_Dispose(tcs);
					}
					else
						System.Diagnostics.Trace.TraceWarning("failed TaskSharing.Remove({0}, {1}) = {2}", key, value, tcs.Task.Status);
				}
			}
		}

		public void Remove(Key key)
		{
			lock (_value_by_key)
			{
				if (_value_by_key.TryGetValue(key, out System.Threading.Tasks.TaskCompletionSource<Value> tcs))
				{
					_value_by_key.Remove(key);
					_Dispose(tcs);
				}
			}
		}

		public void Replace(Key key, Value value_new)
		{
			var tcs = new System.Threading.Tasks.TaskCompletionSource<Value>();
			tcs.SetResult(value_new);

			// https://stackoverflow.com/questions/5045257/concurrent-dictionary-getoradd-method-invoking-factory-on-add
			lock (_value_by_key)
			{
				// Monitor locks are re-entrant, so calling Remove here keeps the remove and the
				// insert in one critical section.
				Remove(key);
				_value_by_key[ key ] = tcs;
			}
		}

		private void _Dispose(System.Threading.Tasks.TaskCompletionSource<Value> tcs)
		{
			var task = tcs.Task;
			if (tcs.Task.Status == System.Threading.Tasks.TaskStatus.RanToCompletion)
			{
#pragma warning disable 168, 219
				var disposable = task.Result as System.IDisposable;
#pragma warning restore 168, 219
			}
		}
	}
}
