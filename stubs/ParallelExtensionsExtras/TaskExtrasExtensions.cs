// Stand-in for Microsoft's ParallelExtensionsExtras (TaskExtrasExtensions, TaskCompletionSourceExtensions,
// StreamExtensions), which no registry here serves. Written from what SELVARIX's callers need of it.
using System.IO;

namespace System.Threading.Tasks
{
	public static class TaskExtrasExtensions
	{
		// A task carrying `state` as its AsyncState, completing as the source, then calling back (the APM pattern).
		public static Task ToAsync(this Task task, AsyncCallback callback, object state)
		{
			var tcs = new TaskCompletionSource<object>(state);
			task.ContinueWith(antecedent =>
			{
				tcs.TrySetFromTask(antecedent);
				if (callback != null)
					callback(tcs.Task);
			}, TaskScheduler.Default);
			return tcs.Task;
		}

		public static void PropagateExceptions(this Task task)
		{
			if (task.IsFaulted || task.IsCanceled)
				task.Wait();
		}

		public static TaskStatus WaitForCompletionStatus(this Task task)
		{
			((IAsyncResult)task).AsyncWaitHandle.WaitOne();
			return task.Status;
		}

		// Completes as the source, or is canceled when the time runs out first.
		public static Task WithTimeout(this Task task, TimeSpan timeout)
		{
			var tcs = new TaskCompletionSource<object>();
			Task.Delay(timeout).ContinueWith(_ => tcs.TrySetCanceled(), TaskContinuationOptions.ExecuteSynchronously);
			task.ContinueWith(antecedent => tcs.TrySetFromTask(antecedent), TaskContinuationOptions.ExecuteSynchronously);
			return tcs.Task;
		}

		public static Task IgnoreExceptions(this Task task)
		{
			task.ContinueWith(antecedent => antecedent.Exception, TaskContinuationOptions.ExecuteSynchronously);
			return task;
		}

		public static Task<T> IgnoreExceptions<T>(this Task<T> task)
		{
			return (Task<T>)((Task)task).IgnoreExceptions();
		}
	}

	public static class TaskCompletionSourceExtensions
	{
		public static void SetFromTask<T>(this TaskCompletionSource<T> tcs, Task task)
		{
			if (!tcs.TrySetFromTask(task))
				throw new InvalidOperationException("TaskCompletionSource is already completed, or the task is not");
		}

		// Copies a completed task's exceptions, cancellation or result (default(T) when it has none).
		public static bool TrySetFromTask<T>(this TaskCompletionSource<T> tcs, Task task)
		{
			switch (task.Status)
			{
				case TaskStatus.Faulted:
					return tcs.TrySetException(task.Exception.InnerExceptions);
				case TaskStatus.Canceled:
					return tcs.TrySetCanceled();
				case TaskStatus.RanToCompletion:
					var typed = task as Task<T>;
					return tcs.TrySetResult(typed != null ? typed.Result : default(T));
				default:
					return false;
			}
		}
	}
}

namespace System.IO
{
	using System.Threading.Tasks;

	public static class StreamExtensions
	{
		public static Task CopyStreamToStreamAsync(this Stream source, Stream destination)
		{
			return source.CopyToAsync(destination);
		}
	}
}
