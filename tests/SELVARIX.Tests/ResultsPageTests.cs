/*
 * Tests the paging helpers against a local OData server that the assertions show returning two
 * items per page. ForEachAsync and ForManyAsync walk the pages and run a task per item.
 * ResultsPages merges several page tasks in the order they finish, and ResultsPageAdaptor maps
 * each page's items. Enumerate gathers every item into one sequence. The DataServiceContext task
 * wrappers for save, query, continuation and batch are checked against the same server.
 */
using System;
using System.Collections.Generic;
using System.Data.Services.Client;
using System.Data.Services.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SELVARIX.Weld.Base;
using Xunit;

namespace SELVARIX.Tests
{
	/// <summary>
	/// DataServiceKey names Id as the entity key, which the data-service client needs to track and
	/// insert Item objects.
	/// </summary>
	[DataServiceKey("Id")]
	public class Item
	{
		public int Id { get; set; }
		public string Name { get; set; }
	}

	public class ResultsPageTests
	{
		static readonly TimeSpan Bound = TimeSpan.FromSeconds(20);

		static DataService.AtomServer Server(int count)
		{
			// The assertions treat the 2 as the page size: a first query returns ids 1 and 2, and
			// five items come as pages of 2, 2 and 1.
			var server = new DataService.AtomServer(Network.FindUnusedPort(), 2);
			for (var id = 1; id <= count; ++id)
				server.Items.Add(new KeyValuePair<int, string>(id, "item " + id));
			return server;
		}

		[Fact]
		public void ResultsPagePagesThroughADataService()
		{
			using (var server = Server(5))
			{
				var context = new DataServiceContext(new Uri(server.Root));
				var pages = 0;
				var names = new List<string>();
				// The page callback runs once per page, so five items at two per page give three
				// pages. The result is the number of items handled. The lock guards names in case
				// items are handled concurrently.
				var count = ResultsPage.ForManyAsync(ResultsPage<Item>.InitiateAsync(context, context.CreateQuery<Item>("Items")),
					item => { lock (names) names.Add(item.Name); return Task.FromResult(0); }, 1, null, processed => { ++pages; return Task.FromResult(0); });
				Assert.True(count.Wait(Bound));
				Assert.Equal(5, count.Result);
				Assert.Equal(3, pages);
				Assert.Equal(Enumerable.Range(1, 5).Select(id => "item " + id), names);

				// AsEnumerable follows every page and collects the items into one list.
				var all = ResultsPage<Item>.InitiateAsync(context, context.CreateQuery<Item>("Items")).AsEnumerable();
				Assert.True(all.Wait(Bound));
				Assert.Equal(Enumerable.Range(1, 5), all.Result.Select(item => item.Id));
			}
		}

		[Fact]
		public void DataServiceCallsAsTasks()
		{
			using (var server = Server(3))
			{
				var context = new DataServiceContext(new Uri(server.Root));
				context.AddObject("Items", new Item { Name = "added" });
				// The server appends the added item, so it is the last entry in Items.
				Assert.True(context.SaveChangesAsync(SaveChangesOptions.None).Wait(Bound));
				Assert.Equal("added", server.Items.Last().Value);

				var first = context.CreateQuery<Item>("Items").ExecuteAsync();
				Assert.True(first.Wait(Bound));
				var response = (QueryOperationResponse<Item>)first.Result;
				Assert.Equal(new[] { 1, 2 }, response.Select(item => item.Id));
				// After the insert there are four items, and the continuation from the first page
				// yields ids 3 and 4.
				var next = context.ExecuteAsync(response.GetContinuation());
				Assert.True(next.Wait(Bound));
				Assert.Equal(new[] { 3, 4 }, next.Result.Select(item => item.Id));

				// A batch with one query for skiptoken 2 returns one response holding ids 3 and 4,
				// the same as the continuation above.
				var batch = context.ExecuteBatchAsync(new DataServiceRequest[] { new DataServiceRequest<Item>(new Uri(server.Root + "Items?$skiptoken=2")) });
				Assert.True(batch.Wait(Bound));
				var part = (QueryOperationResponse<Item>)batch.Result.Single();
				Assert.Equal(new[] { 3, 4 }, part.Select(item => item.Id));
			}
		}

		/// <summary>
		/// Wraps the given items in a single, already completed page.
		/// </summary>
		static Task<IResultsPage<int>> Page(params int[] items)
		{
			return Task.FromResult<IResultsPage<int>>(new EnumerableResultsPage<int>(items));
		}

		[Fact]
		public void ForEachAndForManyVisitEveryItem()
		{
			var seen = new List<int>();
			// Returning null instead of a task for item 2 must be accepted, and item 3 must still
			// be visited.
			Assert.True(ResultsPage.ForEachAsync(Page(1, 2, 3), item => { seen.Add(item); return item == 2 ? null : Task.Delay(1); }).Wait(Bound));
			Assert.Equal(new[] { 1, 2, 3 }, seen);

			var sum = 0;
			// Ten items with the argument 3: the result is the item count, 10. Interlocked.Add
			// keeps the sum of 1 to 10, which is 55, correct even if items run concurrently.
			var many = ResultsPage.ForManyAsync(Page(Enumerable.Range(1, 10).ToArray()), item => { Interlocked.Add(ref sum, item); return Task.FromResult(0); }, 3);
			Assert.Equal(10, many.Result);
			Assert.Equal(55, sum);

			using (var source = new CancellationTokenSource())
			{
				// A token canceled before the call ends the task as Canceled. A failing item task,
				// below, ends it as Faulted instead.
				source.Cancel();
				var canceled = ResultsPage.ForManyAsync(Page(1, 2), item => Task.FromResult(0), 2, source.Token);
				Assert.Throws<AggregateException>(() => canceled.Wait(Bound));
				Assert.True(canceled.IsCanceled);
			}

			var failing = ResultsPage.ForManyAsync(Page(1, 2), item => Task.FromException(new InvalidOperationException("item")), 2);
			Assert.Throws<AggregateException>(() => failing.Wait(Bound));
			Assert.True(failing.IsFaulted);
		}

		[Fact]
		public void ResultsPagesMergeSourcesAsTheyComplete()
		{
			// The first source stays pending until SetResult. The merged pages therefore return
			// the ready page (3) first and report more results, then deliver 1 and 2 once the late
			// task finishes.
			var late = new TaskCompletionSource<IResultsPage<int>>();
			var first = new ResultsPages<int>(new[] { late.Task, Page(3) }).GetNextAsync().Result;
			Assert.Equal(new[] { 3 }, first.Results);
			Assert.True(first.HasMoreResults);
			late.SetResult(new EnumerableResultsPage<int>(new[] { 1, 2 }));
			var second = first.GetNextAsync().Result;
			Assert.Equal(new[] { 1, 2 }, second.Results);
			Assert.False(second.HasMoreResults);

			using (var server = Server(3))
			{
				var context = new DataServiceContext(new Uri(server.Root));
				// The adaptor turns each page of Item into a page of names, and Enumerate collects
				// all of them in server order.
				var names = ResultsPage.Enumerate(Task.FromResult<IResultsPage<string>>(new ResultsPageAdaptor<Item, string>(
					ResultsPage<Item>.InitiateAsync(context, context.CreateQuery<Item>("Items")), items => items.Select(item => item.Name))));
				Assert.True(names.Wait(Bound));
				Assert.Equal(new[] { "item 1", "item 2", "item 3" }, names.Result);
			}
		}

		[Fact]
		public void EnumerateReportsAFaultedPage()
		{
			// A faulted page task passes its original exception through, message "page" included.
			var enumerated = ResultsPage.Enumerate(Task.FromException<IResultsPage<int>>(new InvalidOperationException("page")));
			var error = Assert.Throws<AggregateException>(() => enumerated.Wait(Bound));
			Assert.Equal("page", error.InnerException.Message);
		}
	}
}
