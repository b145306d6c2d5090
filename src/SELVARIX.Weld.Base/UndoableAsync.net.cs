/*
 * Gives async operations a matching undo, used as follows. UndoableAsync and its generic form let
 * Do run once and let Undo run once, only after Do. UndoOnDispose holds several of these actions.
 * Its Dispose fires their undos, but only when the owner has set Rollback to true. The undo
 * delegate receives the task that Do produced, so it can react to how the operation ended.
 */
using System.Threading.Tasks;

namespace SELVARIX.Weld.Base
{
	public sealed class UndoOnDispose : System.IDisposable
	{
		private System.Collections.Generic.List<IUndoableAsync> _undoableActions;

		public UndoOnDispose(params IUndoableAsync[] undoableActions)
		{
			// At least one action is required; an empty or null array fails validation.
			Validation.AssertArgument(undoableActions != null && undoableActions.Length > 0, "undoableActions Not null or empty");
			_undoableActions = new System.Collections.Generic.List<IUndoableAsync>(undoableActions);
			Rollback = false;
		}

		public bool Rollback
		{
			get;
			set;
		}

		/// <summary>
		/// Undo tasks are started in list order but not awaited. Their faults, and any synchronous
		/// exception, are swallowed, so Dispose never throws.
		/// </summary>
		public void Dispose()
		{
			try
			{
				if (Rollback)
				{
					foreach (var item in _undoableActions)
					{
						Concurrency.SwallowExceptions(item.Undo());
					}
				}
			}
			catch (System.Exception exception)
			{
				exception.Swallow();
			}
		}
	}

	public class UndoableAsync : IUndoableAsync
	{
		public UndoableAsync(System.Func<Task> operate, System.Func<Task, Task> undo)
		{
			Operation = operate;
			UndoOperation = undo;
			_currentState = UndoableAsyncState.NotStarted;
		}

		/// <summary>
		/// Later calls do not re-run the operation; they get an already completed task.
		/// </summary>
		public Task Do()
		{
			if (_currentState != UndoableAsyncState.NotStarted)
				return Task.Factory.FromResult<string>(null);

			_currentState = UndoableAsyncState.Started;
			_operationTask = Operation();
			return _operationTask;
		}

		/// <summary>
		/// Undo before Do, or a second Undo, is a no-op that returns a completed task.
		/// </summary>
		public Task Undo()
		{
			if (_currentState != UndoableAsyncState.Started)
				return Task.Factory.FromResult<string>(null);

			_currentState = UndoableAsyncState.Undone;
			return UndoOperation(_operationTask);
		}

		private System.Func<Task> Operation
		{
			get;
			set;
		}

		private System.Func<Task, Task> UndoOperation
		{
			get;
			set;
		}

		private Task _operationTask;

		private volatile UndoableAsyncState _currentState;
	}

	public class UndoableAsync<T> : IUndoableAsync
	{
		/// <summary>
		/// Both delegates return completed default(T) tasks, giving a placeholder that satisfies
		/// the interface.
		/// </summary>
		public static UndoableAsync<T> DoNothing()
		{
			return new UndoableAsync<T>(() => Task.Factory.FromResult(default(T)), task => Task.Factory.FromResult(default(T)));
		}

		public UndoableAsync(System.Func<Task<T>> operate, System.Func<Task<T>, Task<T>> undo)
		{
			Operation = operate;
			UndoOperation = undo;
			_currentState = UndoableAsyncState.NotStarted;
		}

		public Task<T> Do()
		{
			if (_currentState != UndoableAsyncState.NotStarted)
				return Task.Factory.FromResult(default(T));
			_currentState = UndoableAsyncState.Started;
			_operationTask = Operation();
			return _operationTask;
		}

		public Task<T> Undo()
		{
			if (_currentState != UndoableAsyncState.Started)
				return Task.Factory.FromResult(default(T));
			_currentState = UndoableAsyncState.Undone;
			return UndoOperation(_operationTask);
		}

		private System.Func<Task<T>> Operation
		{
			get;
			set;
		}

		private System.Func<Task<T>, Task<T>> UndoOperation
		{
			get;
			set;
		}

		volatile Task<T> _operationTask;
		volatile UndoableAsyncState _currentState;

		/// <summary>
		/// The explicit interface members let the typed version be stored alongside the untyped one
		/// in UndoOnDispose.
		/// </summary>
		Task IUndoableAsync.Do()
		{
			return Do();
		}

		Task IUndoableAsync.Undo()
		{
			return Undo();
		}
	}
}
