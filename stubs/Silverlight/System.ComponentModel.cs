// Stand-in for the Silverlight runtime (which does not run here): the paging view contract that
// PagedRecordCollection implements.
using System.Collections;

namespace System.ComponentModel
{
    /// <summary>
    /// A view that is enumerated page by page; PagedRecordCollection implements its
    /// IEnumerable explicitly through it.
    /// </summary>
    public interface IPagedCollectionView : IEnumerable
    {
        bool CanChangePage { get; }
        bool IsPageChanging { get; }
        int ItemCount { get; }
        int PageIndex { get; }
        int PageSize { get; set; }
        int TotalItemCount { get; }
        bool MoveToFirstPage();
        bool MoveToLastPage();
        bool MoveToNextPage();
        bool MoveToPreviousPage();
        bool MoveToPage(int pageIndex);
        event EventHandler<EventArgs> PageChanged;
        event EventHandler<PageChangingEventArgs> PageChanging;
    }

    /// <summary>
    /// Raised before the page moves; a handler may cancel it.
    /// </summary>
    public sealed class PageChangingEventArgs : CancelEventArgs
    {
        public PageChangingEventArgs(int newPageIndex)
        {
            NewPageIndex = newPageIndex;
        }

        public int NewPageIndex { get; private set; }
    }
}
