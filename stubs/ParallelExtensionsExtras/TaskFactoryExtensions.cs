// Stand-in for Microsoft's ParallelExtensionsExtras (TaskFactoryExtensions), which no registry here serves.
// Written from what SELVARIX's callers need of it.
using System.Collections.Generic;
using System.Threading;

namespace System.Threading.Tasks
{
	public static class TaskFactoryExtensions
	{
		public static Task Iterate(this TaskFactory factory, IEnumerable<Task> source)
		{
			// The factory is ignored here, so no token and the default scheduler are used;
			// ParallelExtensionsExtras passes on the factory's token, options and scheduler.
			return Iterate(factory, source, CancellationToken.None);
		}

		// Steps the iterator on the thread pool, one step after each yielded task has completed in any state;
		// once the token is canceled no step is taken and the result is canceled.
		public static Task Iterate(this TaskFactory factory, IEnumerable<Task> source, CancellationToken token)
		{
			var tcs = new TaskCompletionSource<object>();
			var enumerator = source.GetEnumerator();
			Action<Task> step = null;
			step = _ =>
			{
				try
				{
					token.ThrowIfCancellationRequested();
					if (enumerator.MoveNext())
					{
						enumerator.Current.ContinueWith(step, TaskScheduler.Default);
						return;
					}
					enumerator.Dispose();
					tcs.TrySetResult(null);
				}
				catch (Exception exception)
				{
					try { enumerator.Dispose(); } catch (Exception) { }
					var canceled = exception as OperationCanceledException;
					if (canceled != null && token.CanBeCanceled && canceled.CancellationToken == token)
						tcs.TrySetCanceled();
					else
						tcs.TrySetException(exception);
				}
			};
			Task.Factory.StartNew(() => step(null), CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default);
			return tcs.Task;
		}

		public static Task<T> FromResult<T>(this TaskFactory factory, T result)
		{
			return Task.FromResult(result);
		}

		public static Task FromException(this TaskFactory factory, Exception exception)
		{
			var tcs = new TaskCompletionSource<object>();
			tcs.SetException(exception);
			return tcs.Task;
		}

		public static Task WhenAll(this TaskFactory factory, params Task[] tasks)
		{
			return Task.WhenAll(tasks);
		}

		// Not started: the caller starts or runs it.
		public static Task Create(this TaskFactory factory, Action action)
		{
			return new Task(action);
		}

		public static Task<T> Create<T>(this TaskFactory factory, Func<T> function)
		{
			return new Task<T>(function);
		}

		// Completes when the handle is signaled.
		public static Task FromAsync(this TaskFactory factory, WaitHandle handle)
		{
			var tcs = new TaskCompletionSource<object>();
			RegisteredWaitHandle registration = null;
			registration = ThreadPool.RegisterWaitForSingleObject(handle, (state, timedOut) =>
			{
				tcs.TrySetResult(null);
			}, null, Timeout.Infinite, true);
			tcs.Task.ContinueWith(_ => registration.Unregister(null), TaskContinuationOptions.ExecuteSynchronously);
			return tcs.Task;
		}
	}
}
