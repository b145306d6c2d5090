using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace SELVARIX.Weld.Base {
	public static class Concurrency {
		/// <summary>
		/// Dispose must run on the thread that entered, since ReaderWriterLockSlim is
		/// thread-affine. A failing exit, or a second Dispose of a copied struct, is swallowed.
		/// </summary>
		public struct ReaderScope : IDisposable {
			private readonly ReaderWriterLockSlim _reader_writer_lock;

			internal ReaderScope(ReaderWriterLockSlim reader_writer_lock) {
				_reader_writer_lock = reader_writer_lock;
				_reader_writer_lock.EnterReadLock();
			}

			public void Dispose() {
				try {
					_reader_writer_lock.ExitReadLock();
				} catch (Exception e) {
					e.Swallow();
				}
			}
		}

		public struct WriterScope : IDisposable {
			private readonly ReaderWriterLockSlim _reader_writer_lock;

			internal WriterScope(ReaderWriterLockSlim reader_writer_lock) {
				_reader_writer_lock = reader_writer_lock;
				_reader_writer_lock.EnterWriteLock();
			}

			public void Dispose() {
				try {
					_reader_writer_lock.ExitWriteLock();
				} catch (Exception e) {
					e.Swallow();
				}
			}
		}

		public static ReaderScope ReaderLock(this ReaderWriterLockSlim reader_writer_lock) {
			return new ReaderScope(reader_writer_lock);
		}

		public static WriterScope WriterLock(this ReaderWriterLockSlim reader_writer_lock) {
			return new WriterScope(reader_writer_lock);
		}

		// enters the semaphore; disposing the result releases it
		public static async Task<IDisposable> WithWaitAsync(this SemaphoreSlim semaphore) {
			await semaphore.WaitAsync().DropContext();
			return System.Reactive.Disposables.Disposable.Create(() => semaphore.Release());
		}

		/// <summary>
		/// Double-checked lookup. The read lock is released before the write lock is taken because
		/// a ReaderWriterLockSlim read lock cannot be upgraded in place. MakeValue runs while the
		/// write lock is held, so it blocks every reader and must not call back into this lock
		/// unless the lock allows recursion.
		/// </summary>
		public static Value Memoize<Key, Value>(IDictionary<Key, Value> valueByKey, ReaderWriterLockSlim mutex, Key key, Func<Key, Value> MakeValue) {
			// 1) Attempt to find an existing value under a shared read lock
			bool found = false;
			Value value;
			try {
				mutex.EnterReadLock();
				found = valueByKey.TryGetValue(key, out value);
			} finally {
				mutex.ExitReadLock();
			}

			// 2) If not found, create a value and store it under an exclusive write lock
			// NOTE: It should be safe to exit the above read lock and wait to acquire the write lock here, because Memoize
			//       doesn't allow values to be changed or removed from the Value dictionary.  This method only supports
			//       adding a value for a new key or getting one for a key that already has a stored value.
			if (!found) {
				try {
					mutex.EnterWriteLock();
					// Another thread may have beat us to this write lock and added the value we need while we were waiting
					if (!valueByKey.TryGetValue(key, out value)) {
						value = MakeValue(key);
						valueByKey.Add(key, value);
					}
				} finally {
					mutex.ExitWriteLock();
				}
			}
			return value;
		}

		/// <summary>
		/// Only a faulted attempt is offered to ShouldRetry; a canceled or successful attempt
		/// completes tcs directly. There is no attempt limit, so ShouldRetry alone must end the
		/// loop. Each attempt is disposed once it has been inspected.
		/// </summary>
		private static IEnumerable<Task> _RetryOnFaultAsync<T>(TaskCompletionSource<T> tcs, Func<Task<T>> InvokeAsync, Func<Task<T>, bool> ShouldRetry) {
			while (true) {
				using (var task = InvokeAsync()) {
					yield return task;
					if (task.Status == TaskStatus.Faulted) {
						task.Exception.TraceException(@"Concurency.RetryOnFault()");
						if (ShouldRetry(task)) {
							continue;
						}
					}
					// tcs must be completed here, or Iterate reports that it finished without
					// completing the TaskCompletionSource.
					tcs.SetFromTask(task);
					yield break;
				}
			}
		}

		public static Task<T> RetryOnFaultAsync<T>(Func<Task<T>> InvokeAsync, Func<Task<T>, bool> ShouldRetry) {
			return Iterate<T>(tcs => _RetryOnFaultAsync(tcs, InvokeAsync, ShouldRetry));
		}

		public static Task RetryOnFaultAsync(Func<Task> InvokeAsync, Func<Task, bool> ShouldRetry) {
			return RetryOnFaultAsync(() => InvokeAsync().ToGenericTask(), task => ShouldRetry(task));
		}

		/// <summary>
		/// Returns a <see cref="Task"/> that is already completed.
		/// </summary>
		/// <returns>The completed <see cref="Task"/>.</returns>
		public static Task<object> MakeCompletedTask() {
			return Task.Factory.FromResult((object)null);
		}

		/// <summary>
		/// Returns a <see cref="Task"/> that has been canceled.
		/// </summary>
		/// <typeparam name="T">Specifies the type that would have been produced by the task had it not been canceled; not used.</typeparam>
		/// <returns>The canceled <see cref="Task"/>.</returns>
		public static Task<T> MakeCanceledTask<T>() {
			var tcs = new TaskCompletionSource<T>();
			tcs.SetCanceled();
			return tcs.Task;
		}

		public static Task RunSynchronously(Action action) {
			var task = Task.Factory.Create(action);
			// Exceptions from the action fault the task instead of being thrown here. The catch
			// covers RunSynchronously itself failing, and disposes the task that is never
			// returned.
			try {
				task.RunSynchronously();
			} catch (Exception) {
				task.DisposeNoThrow();
				throw;
			}
			return task;
		}

		public static Task<T> RunSynchronously<T>(Func<T> action) {
			var task = Task.Factory.Create(action);
			try {
				task.RunSynchronously();
			} catch (Exception) {
				task.DisposeNoThrow();
				throw;
			}
			return task;
		}

		/// <summary>
		/// Converts an <see cref="IEnumerable"/> of <see cref="Task"/> instances, some of which may run asynchronously, such as calls to
		/// other methods using the await keyword or tasks that wait, into a <see cref="Task"/>.  The resulting task finishes when
		/// the enumerable finishes, possibly timing out when the enumerator yields a task that has timed out.
		/// </summary>
		/// <returns>The resulting Task representing the iteration, such that awaiting it awaits the completion of the iteration.</returns>
		public static Task<T> Iterate<T>(Func<TaskCompletionSource<T>, IEnumerable<Task>> enumerable, CancellationToken? token = null) {
			var tcs = new TaskCompletionSource<T>();
			var task = token.HasValue ? Task.Factory.Iterate(enumerable(tcs), token.Value) : Task.Factory.Iterate(enumerable(tcs));
			task.ContinueWith(antecedent => {
				if (antecedent.Status != TaskStatus.RanToCompletion) {
					try { tcs.TrySetFromTask(antecedent); } catch (ObjectDisposedException) { }
				} else {
					// if the task for the enumerator has run to completion but
					// our resulting task hasn't completed something went wrong
					var incomplete = !tcs.Task.IsCompleted;
					if (incomplete) {
						try { tcs.TrySetException(new Exception("Concurrency.Iterate finished without completing TaskCompletionSource")); } catch (ObjectDisposedException) { }
					}
				}
			}).SwallowExceptions();
			return tcs.Task;
		}

		/// <summary>
		/// Converts a <see cref="Task"/> into a <see cref="Task{TResult}"/> so that the that last of statusses
		/// of the source tasks gets propagated. This can be used when awaiting on tasks of different types with
		/// the goal to handle all exceptions instead of bailing out early with the one that doesn't have the
		/// generic <see cref="Task{TResult}.Result"/> property.
		/// </summary>
		/// <param name="task">Task to be converted to a task with a generic result type.</param>
		/// <returns>To generified task.</returns>
		public static Task<object> ToGenericTask(this Task task) {
			var tcs = new TaskCompletionSource<object>();
			task.ContinueWith(antecedent => {
				tcs.SetFromTask(antecedent);
			}, TaskContinuationOptions.ExecuteSynchronously);
			return tcs.Task;
		}

		public static Task<R> ContinueWithSilently<T, R>(this Task<T> task, Func<Task<T>, R> transform) {
			return task.ContinueWith(antecedent => {
				var tcs = new TaskCompletionSource<R>();
				if (antecedent.Status == TaskStatus.RanToCompletion) {
					// The transform runs only on success. An exception from it faults the returned
					// task through Unwrap.
					tcs.SetResult(transform(antecedent));
				} else {
					tcs.SetFromTask(antecedent);
				}
				return tcs.Task;
			}, TaskContinuationOptions.ExecuteSynchronously).Unwrap();
		}

		public struct NoThrowAwaitable {
			private readonly Task _task;

			public NoThrowAwaitable(Task task) {
				_task = task;
			}

			public NoThrowAwaiter GetAwaiter() {
				return new NoThrowAwaiter(_task);
			}

			public struct NoThrowAwaiter : INotifyCompletion {
				private readonly Task _task;
				private readonly TaskAwaiter _awaiter;

				public NoThrowAwaiter(Task task) {
					_task = task;
					_awaiter = task.GetAwaiter();
				}

				public bool IsCompleted {
					get { return _awaiter.IsCompleted; }
				}

				public void OnCompleted(Action continuation) {
					_awaiter.OnCompleted(continuation);
				}

				/// <summary>
				/// Awaiting never throws; a fault or cancellation is neither rethrown nor observed
				/// here.
				/// </summary>
				public void GetResult() {
				}
			}
		}

		public static NoThrowAwaitable WithNoThrow(this Task task) {
			return new NoThrowAwaitable(task);
		}

		public struct NoThrowAwaitable<T> {
			private readonly Task<T> _task;

			public NoThrowAwaitable(Task<T> task) {
				_task = task;
			}

			public NoThrowAwaiter GetAwaiter() {
				return new NoThrowAwaiter(_task);
			}

			public struct NoThrowAwaiter : INotifyCompletion {
				private readonly Task<T> _task;
				private readonly TaskAwaiter<T> _awaiter;

				public NoThrowAwaiter(Task<T> task) {
					_task = task;
					_awaiter = task.GetAwaiter();
				}

				public bool IsCompleted {
					get { return _awaiter.IsCompleted; }
				}

				public void OnCompleted(Action continuation) {
					_awaiter.OnCompleted(continuation);
				}

				/// <summary>
				/// When the task did not run to completion, the result is default(T), which cannot
				/// be told apart from a real default result.
				/// </summary>
				public T GetResult() {
					if (_task.Status != TaskStatus.RanToCompletion) {
						return default(T);
					}
					return _awaiter.GetResult();
				}
			}
		}

		public static NoThrowAwaitable<T> WithNoThrow<T>(this Task<T> task) {
			return new NoThrowAwaitable<T>(task);
		}

		public static ConfiguredTaskAwaitable DropContext(this Task task) {
			return task.ConfigureAwait(continueOnCapturedContext: false);
		}

		public static ConfiguredTaskAwaitable KeepContext(this Task task) {
			return task.ConfigureAwait(continueOnCapturedContext: true);
		}

		public static ConfiguredTaskAwaitable<TResult> DropContext<TResult>(this Task<TResult> task) {
			return task.ConfigureAwait(continueOnCapturedContext: false);
		}

		public static ConfiguredTaskAwaitable<TResult> KeepContext<TResult>(this Task<TResult> task) {
			return task.ConfigureAwait(continueOnCapturedContext: true);
		}

		public static bool HasCanceled(Exception error) {
			return error.EnumerateInner().OfType<OperationCanceledException>().Any();
		}

		public static bool IsCanceled(Task task) {
			return task.IsCanceled || HasCanceled(task.Exception);
		}

		/// <summary>
		/// Returns null for a task that ran to completion. A canceled task with no stored exception
		/// gets a new OperationCanceledException.
		/// </summary>
		public static Exception ExtractException(Task task) {
			if (task.IsFaulted) {
				return task.Exception;
			}
			if (task.IsCanceled) {
				if (task.Exception != null) {
					return task.Exception;
				}
				return new OperationCanceledException();
			}
			return null;
		}

		public static Task WrapException(this Task task, string format = null, params object[] arguments) {
			return task.ToGenericTask().WrapException(format, arguments);
		}

		public static Task<T> WrapException<T>(this Task<T> task, string format = null, params object[] arguments) {
			var tcs = new TaskCompletionSource<T>();
			// The stack trace is captured at call time so that it shows the caller, and only while
			// a debugger is attached.
			var stackTrace = System.Diagnostics.Debugger.IsAttached ? Environment.StackTrace : null;
			task.ContinueWith(antecedent => {
				if (antecedent.Status != TaskStatus.RanToCompletion) {
					var message = format ?? "";
					try {
						// Arguments are HTML-encoded before formatting. A bad format only appends
						// to the message, so wrapping never throws here.
						message = string.Format(message, arguments.Select(obj => obj != null ? System.Web.Security.AntiXss.AntiXssEncoder.HtmlEncode(obj.ToString(), true) : null).ToArray());
					} catch (Exception ex) {
						message += " FORMAT ERROR:" + ex.Message;
					}
					// A canceled antecedent also comes out faulted, wrapped in WrapException.
					var wrapped = new WrapException(message, ExtractException(antecedent), stackTrace);
					tcs.SetException(wrapped);
				} else {
					tcs.SetFromTask(antecedent);
				}
			}, TaskContinuationOptions.ExecuteSynchronously);
			return tcs.Task;
		}

		public static Task SwallowExceptions(this Task task, string format = null, params object[] arguments) {
			return task.ToGenericTask().SwallowExceptions(format, arguments);
		}

		public static Task<T> SwallowExceptions<T>(this Task<T> task, string format = null, params object[] arguments) {
			return task.LogExceptions(format, arguments).IgnoreExceptions();
		}

		public static Task LogExceptions(this Task task, string format = null, params object[] arguments) {
			return task.ToGenericTask().LogExceptions(format, arguments);
		}

		public static Task<T> LogExceptions<T>(this Task<T> task, string format = null, params object[] arguments) {
			var tcs = new TaskCompletionSource<T>();
			// Without a format, the antecedent's own exception is logged unwrapped.
			if (!string.IsNullOrEmpty(format)) {
				task = task.WrapException(format, arguments);
			}
			task.ContinueWith(antecedent => {
				if (antecedent.Status != TaskStatus.RanToCompletion) {
					var ex = ExtractException(antecedent);
					ex.Swallow();
				}
				tcs.SetFromTask(antecedent);
			}, TaskContinuationOptions.ExecuteSynchronously);
			return tcs.Task;
		}

		public static Task SwallowStatusCodes(this Task task, params HttpStatusCode[] codes) {
			return task.ToGenericTask().SwallowStatusCodes(codes);
		}

		public static Task<T> SwallowStatusCodes<T>(this Task<T> task, params HttpStatusCode[] codes) {
			return _handleStatusCodes(task, swallowStatusCodeException: true, codes: codes);
		}

		/// <summary>
		/// A fault with no HTTP status code, or with any code of 400 or more that is not listed,
		/// goes through PropagateExceptions. Otherwise the result is default(T): with codes =
		/// {NotFound}, a 404 yields default(T), while a 500 is propagated. A canceled task also
		/// yields default(T), so cancellation never reaches the caller.
		/// </summary>
		private static Task<T> _handleStatusCodes<T>(Task<T> task, bool swallowStatusCodeException, params HttpStatusCode[] codes) {
			return task.ContinueWith(antecedent => {
				var error = antecedent.Exception;
				if (antecedent.IsFaulted) {
					// if none of the exceptions in this task have an HttpStatusCode, propagate it up
					if (error.HttpStatusCodes().Count() == 0) {
						antecedent.PropagateExceptions();
					}
					foreach (var code in error.HttpStatusCodes()) {
						// handle all status codes over 400 as errors
						if (code >= HttpStatusCode.BadRequest && !codes.Contains(code)) {
							antecedent.PropagateExceptions();
						}
					}
					// Only SwallowStatusCodes passes true here; IgnoreStatusCodes leaves the error
					// unobserved.
					if (swallowStatusCodeException) {
						error.Swallow();
					}
					return default(T);
				} else if (antecedent.IsCanceled) {
					var exception = ExtractException(antecedent);
					exception.Swallow();
					return default(T);
				} else {
					return antecedent.Result;
				}
			}, TaskContinuationOptions.ExecuteSynchronously);
		}

		public static Task IgnoreStatusCodes(this Task task, params HttpStatusCode[] codes) {
			return task.ToGenericTask().IgnoreStatusCodes(codes);
		}

		public static Task<T> IgnoreStatusCodes<T>(this Task<T> task, params HttpStatusCode[] codes) {
			return _handleStatusCodes(task, swallowStatusCodeException: false, codes: codes);
		}

		/// <summary>
		/// A one-shot timer (infinite period) cancels Token once after the timeout. Token throws
		/// after Dispose, because the source is disposed.
		/// </summary>
		public sealed class TimeoutToken : IDisposable {
			private readonly CancellationTokenSource _source = new CancellationTokenSource();
			private readonly Timer _timer;

			public TimeoutToken(TimeSpan timeout) {
				_timer = new Timer(state => {
					try {
						var source = (CancellationTokenSource)state;
						source.Cancel();
					} catch (Exception e) {
						e.Swallow();
					}
				}, _source, timeout, Timeout.InfiniteTimeSpan);
			}

			public void Dispose() {
				// The timer is disposed first so that no new callback starts against a disposed
				// source.
				_timer.DisposeNoThrow();
				_source.DisposeNoThrow();
			}

			public CancellationToken Token {
				get { return _source.Token; }
			}
		}

		/// <summary>
		/// Returns a task that completes when the given task completes.  However, if the provided cancellation token is
		/// canceled before the completion of the provided task, the resulting task is canceled immediately.
		/// </summary>
		/// <param name="task">The task that can be canceled.</param>
		/// <param name="cancelToken">The token that specifies whether the task should be canceled.</param>
		/// <returns>A task that can be canceled via the cancelToken</returns>
		public static Task<T> WithCancellation<T>(this Task<T> task, CancellationToken cancelToken) {
			var tcs = new TaskCompletionSource<T>();
			// The original task keeps running after cancellation; only the returned task is
			// canceled. If the token is already canceled, Register runs the callback at once.
			task.ContinueWith(antecedent => tcs.TrySetFromTask(antecedent)).IgnoreExceptions(); // swallow any antecedent errors, because we don't want them to go by unobserved.
			var registration = cancelToken.Register(() => {
				try { tcs.TrySetCanceled(); } catch (ObjectDisposedException) { }
			});
			// The registration is released as soon as the result completes, whichever way it
			// completes.
			tcs.Task.ContinueWith(antecedent => registration.DisposeNoThrow()).IgnoreExceptions(); // don't let an exception get thrown from the predicate
			return tcs.Task;
		}

		/// <summary>
		/// Takes the given enumerable and starts one task for every item in it, or a fixed number of tasks, whichever is smaller.
		/// As tasks complete, new ones are scheduled for the remaining items to keep the number of tasks at or below the given
		/// degree of parallelism.
		/// </summary>
		/// <typeparam name="T">The type of the inputs for the functions in the enumerable.</typeparam>
		/// <param name="items">The inputs on which the operation should be performed.</param>
		/// <param name="InvokeAsync">A function that performs the operation on an input.</param>
		/// <param name="degree_of_parallelism">The maximum number of tasks to keep running during the execution of the operation.</param>
		/// <returns>A task that completes when all operations have completed</returns>
		public static Task StartManyAsync<T>(IEnumerable<T> items, Func<T, Task> InvokeAsync, int degree_of_parallelism) {
			return StartManyAsync(items, InvokeAsync, degree_of_parallelism, CancellationToken.None);
		}

		/// <summary>
		/// Takes the given enumerable and starts one task for every item in it, or a fixed number of tasks, whichever is smaller.
		/// As tasks complete, new ones are scheduled for the remaining items to keep the number of tasks at or below the given
		/// degree of parallelism.
		/// </summary>
		/// <typeparam name="T">The type of the inputs for the functions in the enumerable.</typeparam>
		/// <param name="items">The inputs on which the operation should be performed.</param>
		/// <param name="InvokeAsync">A function that performs the operation on an input.</param>
		/// <param name="degree_of_parallelism">The maximum number of tasks to keep running during the execution of the operation.</param>
		/// <param name="aToken">token for monitoring cancellations</param>
		/// <returns>A task that completes when all operations have completed</returns>
		public static Task StartManyAsync<T>(IEnumerable<T> items, Func<T, Task> InvokeAsync, int degree_of_parallelism, CancellationToken aToken) {
			// One lock on the enumerator guards MoveNext, running and errors. Items are pulled
			// only under that lock, so the source never sees concurrent calls.
			var tcs = new TaskCompletionSource<object>();
			try {
				Validation.Assert(degree_of_parallelism >= 1, @"DegreeOfParallelism = {0} < 1", degree_of_parallelism);
				var errors = new List<Exception>();
				var pending = items.GetEnumerator();
				tcs.Task.ContinueWith(_ => { lock (pending) pending.Dispose(); });
				var running = 0;
				Func<bool> StartOneTask = null;
				// Each finished task calls this again, so the last one to finish sees the
				// enumerator empty with running at 0 and completes the result. For example, with 5
				// items and a degree of 2, two start, each finish pulls the next item, and the
				// finish after item 5 ends the run. A failure does not stop the others: errors are
				// gathered into one AggregateException at the end.
				StartOneTask = () => {
					// Cancellation only marks the result canceled and stops new starts. Tasks
					// already running carry on.
					if (aToken.IsCancellationRequested) {
						tcs.TrySetCanceled();
						return false;
					}
					var item = default(T);
					var started = false;
					lock (pending) {
						var any_left = pending.MoveNext();
						if (any_left) {
							item = pending.Current;
							++running;
							started = true;
						} else if (running == 0) {
							if (errors.Any()) {
								tcs.TrySetException(new AggregateException(errors));
							} else {
								tcs.TrySetResult(null);
							}
						}
					}
					if (started) {
						// Task.Run unwraps the returned Task, so the continuation sees the outcome
						// of InvokeAsync itself. An exception thrown synchronously by InvokeAsync
						// becomes a fault here instead of escaping StartOneTask.
						Task.Run(() => InvokeAsync(item)).ContinueWith(antecedent => {
							lock (pending) {
								--running;
								if (antecedent.Status != TaskStatus.RanToCompletion) {
									errors.Add(Concurrency.ExtractException(antecedent));
								}
							}
							StartOneTask();
						});
					}
					return started;
				};
				{
					var started = true;
					for (var i = 0; started && (i < degree_of_parallelism); ++i) {
						started = StartOneTask();
					}
				}
			} catch (Exception ex) {
				tcs.TrySetException(ex);
			}
			return tcs.Task;
		}

		/// <summary>
		/// All items are enumerated at once and each gets a Task.Run; the semaphore only limits how
		/// many invokeAsync calls run together. A canceled token makes the waiting tasks cancel
		/// before invokeAsync is called.
		/// </summary>
		public static IEnumerable<Task<TResult>> StartMany<TInput, TResult>(IEnumerable<TInput> items, Func<TInput, Task<TResult>> invokeAsync, int degree_of_parallelism, CancellationToken token = default(CancellationToken)) where TInput : class {
			Validation.Assert(degree_of_parallelism >= 1, @"DegreeOfParallelism = {0} < 1", degree_of_parallelism);
			var tasks = new List<Task<TResult>>();
			var semaphore = new SemaphoreSlim(degree_of_parallelism);
			foreach (var item in items) {
				var current = item;
				var task = Task.Run(async () => {
					await semaphore.WaitAsync(token).DropContext();
					// The try starts after the wait succeeds, so Release runs only for a slot that
					// was actually taken.
					try {
						return await invokeAsync(current).DropContext();
					} finally {
						semaphore.Release();
					}
				});
				tasks.Add(task);
			}
			return tasks;
		}

		/// <summary>
		/// Blocks the enumerating thread in WaitAny and yields tasks in completion order.
		/// Cancelling the token throws OperationCanceledException from MoveNext.
		/// </summary>
		public static IEnumerable<Task<T>> EnumerateOnCompletion<T>(this IEnumerable<Task<T>> tasks, CancellationToken token = default(CancellationToken)) {
			var _tasks = tasks.Cast<Task>().ToArray();
			int index;
			Task task;
			while (_tasks.Length > 0) {
				index = Task.WaitAny(_tasks, token);
				task = _tasks[index];
				_tasks[index] = null;
				_tasks = _tasks.Where(t => t != null).ToArray();
				yield return (Task<T>)task;
			}
		}

		/// <summary>
		/// Repeats the provided task every <paramref name="period"/>, starting after an initial
		/// delay of <paramref name="dueTime"/>.  An error in any task causes the entire repetition
		/// to stop retuning that error.  Cancelling the token also stops the repetition.
		/// </summary>
		/// <param name="task">The async function to be performed repeatedly</param>
		/// <param name="dueTime">The period of time to wait before calling the async function the first time</param>
		/// <param name="period">The period of time to wait between completion of the async function and the next call to it</param>
		/// <returns>A task that will never complete.  It either errors or is canceled.</returns>
		public static Task RepeatAsync(Func<Task> task, TimeSpan dueTime, TimeSpan period) {
			return RepeatAsync(task, dueTime, period, CancellationToken.None);
		}

		/// <summary>
		/// Repeats the provided task every <paramref name="period"/>, starting after an initial
		/// delay of <paramref name="dueTime"/>.  An error in any task causes the entire repetition
		/// to stop retuning that error.  Cancelling the token also stops the repetition.
		/// </summary>
		/// <param name="task">The async function to be performed repeatedly</param>
		/// <param name="dueTime">The period of time to wait before calling the async function the first time</param>
		/// <param name="period">The period of time to wait between completion of the async function and the next call to it</param>
		/// <param name="token">A cancellation token that specifies when the repetition should stop</param>
		/// <returns>A task that will never complete.  It either errors or is canceled.</returns>
		public static Task RepeatAsync(Func<Task> task, TimeSpan dueTime, TimeSpan period, CancellationToken token) {
			return Iterate<object>(tcs => _repeatAsync(tcs, task, dueTime, period, token), token);
		}

		/// <summary>
		/// The Wait after each yield rethrows a faulted or canceled task, which ends the iteration
		/// with that error. A dueTime of zero or less skips the first delay. The period counts from
		/// the end of one call to the start of the next.
		/// </summary>
		private static IEnumerable<Task> _repeatAsync(TaskCompletionSource<object> tcs, Func<Task> task, TimeSpan dueTime, TimeSpan period, CancellationToken token) {
			if (dueTime > TimeSpan.Zero) {
				using (var delay = Task.Delay(dueTime, token)) {
					yield return delay;
					delay.Wait();
				}
			}
			while (!token.IsCancellationRequested) {
				Task t;
				using (t = task()) {
					yield return t;
					t.Wait();
				}
				using (var delay = Task.Delay(period, token)) {
					yield return delay;
					delay.Wait();
				}
			}
			// Reached only when the token is seen as canceled between iterations.
			tcs.SetCanceled();
		}
	}
}
