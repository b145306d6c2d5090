/*
 * An awaitable do/undo action contract, plus a three-value progress enum.
 */
using System.Threading.Tasks;

namespace SELVARIX.Weld.Base
{
    enum UndoableAsyncState
    {
        NotStarted = 0, 
        Started,
        Undone,
    }

    public interface IUndoableAsync
    {
        Task Do();

        Task Undo();
    }
}
