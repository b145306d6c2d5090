/*
 * Walks a chain of result pages, where each page can hand back a task for the next one, using
 * iterator methods that yield each pending task to a driver and resume once it is back.
 * ForEachAsync runs an action on items one at a time, ForManyAsync runs each page's items through
 * Concurrency.StartManyAsync with a parallelism limit and counts them, and Enumerate and
 * AsEnumerable gather every item into one list. Each loop ends when a page reports no more
 * results.
 */
using SELVARIX.Weld.Base;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SELVARIX.Weld.Base
{
  public static class ResultsPage
  {
    public static Task ForEachAsync<T>(Task<IResultsPage<T>> results_page_task, Func<T, Task> ActionAsync)
    { return Task.Factory.Iterate(_ForEachAsync(results_page_task, ActionAsync)); }

    /// <summary>
    /// Items run strictly one after another: after each yield, Wait rethrows a failed item task,
    /// which ends the whole walk. If the action returns null for an item, there is nothing to wait
    /// on and the loop moves to the next item.
    /// </summary>
    public static IEnumerable<Task> _ForEachAsync<T>(Task<IResultsPage<T>> results_page_task, Func<T, Task> ActionAsync)
    {
      using (new TimerScope("ResultsPage.ForEachAsync"))
      {
        for (; ; )
        {
          IResultsPage<T> results_page;

          // The page task is disposed as soon as its Result has been read, so each page task is
          // yielded and read exactly once.
          using (results_page_task)
          {
            yield return results_page_task;

            results_page = results_page_task.Result;
          }

          using (var en = results_page.Results.GetEnumerator())
            for (; en.MoveNext(); )
            {
              var item = en.Current;
              var item_task = ActionAsync(item);

              if (item_task != null)
                using (item_task)
                {
                  yield return item_task;

                  item_task.Wait();
                }
            }

          // The next page's task replaces the disposed one and is yielded at the top of the next
          // pass.
          if (results_page.HasMoreResults)
            results_page_task = results_page.GetNextAsync();
          else
            break;
        }
      }
    }

    public static Task<long> ForManyAsync<T>(
      Task<IResultsPage<T>> results_page_task,
      Func<T, Task> ActionAsync,
      int degree_of_parallelism)
    { return ForManyAsync(results_page_task, ActionAsync, degree_of_parallelism, CancellationToken.None); }

    [SuppressMessage("Microsoft.Design", "CA1026:DefaultParametersShouldNotBeUsed")]
    public static Task<long> ForManyAsync<T>(
      Task<IResultsPage<T>> results_page_task,
      Func<T, Task> ActionAsync,
      int degree_of_parallelism,
      CancellationToken? token = null,
      Func<long, Task> OnEachPage = null)
    {
      // A null token becomes CancellationToken.None, and OnEachPage is optional.
      return Concurrency.Iterate<long>(
        tcs => _ForManyAsync(tcs, results_page_task, ActionAsync, degree_of_parallelism, token.HasValue ? token.Value : CancellationToken.None, OnEachPage)
      );
    }

    private static IEnumerable<Task> _ForManyAsync<T>(
      TaskCompletionSource<long> tcs, 
      Task<IResultsPage<T>> results_page_task,
      Func<T, Task> ActionAsync,
      int degree_of_parallelism,
      CancellationToken token,
      Func<long, Task> OnEachPage)
    {
      using (new TimerScope("ResultsPage.ForManyAsync"))
      {
        // Running total across pages: pages of 50, 50 and 20 items pass 50, 100 and 120 to
        // OnEachPage, and the result is 120.
        long processed = 0;

        for (; ; )
        {
          // Cancellation is checked once per page, before waiting for the next page.
          if (token.IsCancellationRequested)
          {
            tcs.TrySetCanceled(); 
            yield break;
          }

          IResultsPage<T> results_page;

          using (results_page_task)
          {
            yield return results_page_task;

            results_page = results_page_task.Result;
          }

          // With a null ActionAsync, pages are still fetched and counted, but nothing runs on the
          // items.
          if (ActionAsync != null)
          {
            var manyTask = Concurrency.StartManyAsync(results_page.Results, ActionAsync, degree_of_parallelism, token);

            yield return manyTask;
            var status = manyTask.WaitForCompletionStatus();

            // A cancelled batch ends the result as cancelled rather than letting Wait throw, while
            // other failures are still rethrown by Wait.
            if (status == TaskStatus.Canceled)
            {
              tcs.TrySetCanceled();
              yield break;
            }

            manyTask.Wait();
          }

          // A page is counted only after its batch has finished, so a cancelled page is never
          // added.
          processed += results_page.Results.Count();

          if (OnEachPage != null)
          {
            var OnEachPageTask = OnEachPage(processed);

            yield return OnEachPageTask;

            OnEachPageTask.Wait();
          }

          if (!results_page.HasMoreResults)
          {
            tcs.SetResult(processed);
            yield break;
          }

          results_page_task = results_page.GetNextAsync();
        }
      }
    }

    public static Task<IEnumerable<T>> Enumerate<T>(Task<IResultsPage<T>> results_page_task)
    {
      return Concurrency.Iterate<IEnumerable<T>>(
        tcs => _Enumerate(tcs, results_page_task)
      );
    }

    /// <summary>
    /// Unlike the other walks, a page task that did not run to completion is copied onto tcs and
    /// ends the loop, instead of throwing when Result is read.
    /// </summary>
    public static IEnumerable<Task> _Enumerate<T>(
      TaskCompletionSource<IEnumerable<T>> tcs, 
      Task<IResultsPage<T>> results_page_task)
    {
      // Items build up in page order across every page.
      var items = new List<T>();

      for (; ; )
      {
        IResultsPage<T> results_page;

        using (results_page_task)
        {
          yield return results_page_task;

          if (results_page_task.Status != TaskStatus.RanToCompletion)
          {
            tcs.SetFromTask(results_page_task);
            yield break;
          }

          results_page = results_page_task.Result;
        }

        items.AddRange(results_page.Results);

        if (!results_page.HasMoreResults)
        {
          tcs.SetResult(items);
          yield break;
        }

        results_page_task = results_page.GetNextAsync();
      }
    }

    /// <summary>
    /// Extension-method form that behaves the same as Enumerate.
    /// </summary>
    public static Task<IEnumerable<T>> AsEnumerable<T>(this Task<IResultsPage<T>> results_page_task)
    {
      return Concurrency.Iterate<IEnumerable<T>>(
        tcs => _Enumerate(tcs, results_page_task)
      );
    }
  }
}
