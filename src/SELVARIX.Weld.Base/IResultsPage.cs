/*
 * One page of results that can asynchronously fetch its successor; HasMoreResults tells whether
 * one exists.
 */
using System.Threading.Tasks;
using System.Collections.Generic;

namespace SELVARIX.Weld.Base
{
    public interface IResultsPage<T>
    {
        bool HasMoreResults { get; }

        Task<IResultsPage<T>> GetNextAsync();

        IEnumerable<T> Results { get; }
    }
}
