/*
 * Implements IResultsPage<T>, a page of results plus an asynchronous fetch of the next page, in
 * four ways: a fixed single page over an enumerable, an adaptor that maps another page's results,
 * a merger that serves pages from several sources in the order they finish, and a WCF Data
 * Services query whose later pages come from continuation tokens. GetNextAsync in each of them
 * produces a new page object rather than changing the current one.
 */
namespace SELVARIX.Weld.Base {
	using System;
	using System.Collections.Generic;
	using System.Data.Services.Client;
	using System.Linq;
	using System.Threading.Tasks;

	/// <summary>
	/// A single page with no successor; EMPTY is a shared instance over an empty sequence.
	/// </summary>
	public sealed class EnumerableResultsPage<T> : IResultsPage<T> {
		public static readonly IResultsPage<T> EMPTY = new EnumerableResultsPage<T>(Enumerable.Empty<T>());

		private readonly IEnumerable<T> _enumerable;

		public EnumerableResultsPage(IEnumerable<T> enumerable) {
			this._enumerable = enumerable;
		}

		public bool HasMoreResults {
			get {
				return false;
			}
		}

		public IEnumerable<T> Results {
			get {
				return _enumerable;
			}
		}

		public Task<IResultsPage<T>> GetNextAsync() {
			throw new NotImplementedException();
		}
	}

	public sealed class ResultsPageAdaptor<Source, Target> : IResultsPage<Target> {
		private readonly Task<IResultsPage<Source>> _source;

		private readonly Func<IEnumerable<Source>, IEnumerable<Target>> _Map;

		/// <summary>
		/// Holds the source page as a task, so reading HasMoreResults or Results blocks until it
		/// completes. Map runs again on each Results read. A null task reads as an empty page with
		/// more results.
		/// </summary>
		public ResultsPageAdaptor(Task<IResultsPage<Source>> source, Func<IEnumerable<Source>, IEnumerable<Target>> Map) {
			this._source = source;
			this._Map = Map;
		}

		public bool HasMoreResults {
			get {
				if (_source == null) {
					return true;
				} else {
					return this.SourcePage.HasMoreResults;
				}
			}
		}

		public IEnumerable<Target> Results {
			get {
				if (_source == null) {
					return Enumerable.Empty<Target>();
				} else {
					return this._Map(this.SourcePage.Results);
				}
			}
		}

		public Task<IResultsPage<Target>> GetNextAsync() {
			// The new adaptor wraps the continuation task itself, so a failed fetch shows up only
			// when that adaptor's members are read.
			return this.SourcePage.GetNextAsync().ContinueWith(antecedent => (IResultsPage<Target>)new ResultsPageAdaptor<Source, Target>(antecedent, this._Map));
		}

		private IResultsPage<Source> SourcePage {
			get {
				return this._source.Result;
			}
		}
	}

	/// <summary>
	/// Merges several page streams. The pending-task list is handed on by GetNextAsync, so every
	/// instance from one start shares it.
	/// </summary>
	public sealed class ResultsPages<T> : IResultsPage<T> {
		private readonly List<Task<IResultsPage<T>>> _tasks;

		private readonly IResultsPage<T> _results_page;

		public ResultsPages(IEnumerable<Task<IResultsPage<T>>> tasks_results_pages) {
			_tasks = new List<Task<IResultsPage<T>>>(tasks_results_pages);
		}

		private ResultsPages(List<Task<IResultsPage<T>>> tasks_results_pages, IResultsPage<T> results_page = null) {
			_tasks = tasks_results_pages;
			_results_page = results_page;
		}

		public bool HasMoreResults {
			get {
				if (this._tasks.Any()) {
					return true;
				} else if (_results_page == null) {
					return false;
				} else {
					return _results_page.HasMoreResults;
				}
			}
		}

		public IEnumerable<T> Results {
			get {
				if (_results_page == null) {
					return Enumerable.Empty<T>();
				} else {
					return _results_page.Results;
				}
			}
		}

		public Task<IResultsPage<T>> GetNextAsync() {
			// Queues the current page's successor, then returns whichever pending page finishes
			// first, so pages from different sources arrive in completion order. A fresh instance
			// has no current page.
			if ((_results_page != null) && _results_page.HasMoreResults) {
				_tasks.Add(_results_page.GetNextAsync());
			}

			return Task.WhenAny(_tasks).ContinueWith(antecedent => {
				var finished = antecedent.Result;
				this._tasks.Remove(finished);

				var next_page = finished.Result;
				return (IResultsPage<T>)new ResultsPages<T>(this._tasks, next_page);
			});
		}
	}

	public sealed class ResultsPage<T> : IResultsPage<T> {
		private readonly DataServiceContext _context;

		private readonly DataServiceQuery<T> _query;

		private readonly QueryOperationResponse<T> _response;

		private readonly List<T> _results;

		/// <summary>
		/// Private, so callers get instances only through InitiateAsync, which executes the query
		/// at once.
		/// </summary>
		private ResultsPage(DataServiceContext context, DataServiceQuery<T> query, QueryOperationResponse<T> response = null) {
			this._context = context;
			this._query = query;
			this._response = response;
			this._results = response == null ? null : response.ToList(); // a response enumerates only once
		}

		public static Task<IResultsPage<T>> InitiateAsync(DataServiceContext context, DataServiceQuery<T> query) {
			var results_page = new ResultsPage<T>(context, query);
			return results_page.GetNextAsync();
		}

		public bool HasMoreResults {
			get {
				if (_response == null) {
					throw new InvalidOperationException();
				} else {
					return _response.GetContinuation() != null;
				}
			}
		}

		public IEnumerable<T> Results {
			get {
				if (_response == null) {
					throw new InvalidOperationException();
				} else {
					return _results;
				}
			}
		}

		/// <summary>
		/// The first fetch runs the query itself. Later fetches run the previous response's
		/// continuation token through the context.
		/// </summary>
		public Task<IResultsPage<T>> GetNextAsync() {
			if (_response == null) {
				return this._query.ExecuteAsync().ContinueWith(antecedent => (IResultsPage<T>)new ResultsPage<T>(this._context, this._query, (QueryOperationResponse<T>)antecedent.Result));
			} else {
				var continuation = _response.GetContinuation();
				return _context.ExecuteAsync<T>(continuation).ContinueWith(antecedent => (IResultsPage<T>)new ResultsPage<T>(this._context, this._query, (QueryOperationResponse<T>)antecedent.Result));
			}
		}
	}
}
