/*
 * Holds one page of records from an EntityContext as an observable collection, while recordList
 * keeps every distinct record received across pages. LoadAsync stores the query, copies PageIndex
 * and PageSize into it and starts an asynchronous RetrieveMultiple. Its callback,
 * LoadAsyncCompleted, replaces the visible items and reuses record instances the context already
 * tracks. The paging methods all lead into MoveToPage, which slices pages out of recordList once
 * the service has reported no more records, and otherwise sends the stored query again with a new
 * page number. Those methods read the stored query, so LoadAsync has to run before them.
 */
#region Using Directives

using System;
using System.Linq;
using System.ComponentModel;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;


using LANTEBEX.CRM.Service;

#endregion

namespace LANTEBEX.CRM
{
    /// <summary>
    /// Paged version of Entity Collection
    /// Derived from ObservableCollection
    /// </summary>
    public class PagedRecordCollection : ObservableCollection<Record>, IPagedCollectionView, IRecordCollection
    {
        #region primary member variables

        protected EntityContext _context;
        protected int recordCount;
        /// <summary>
        /// Set from the last response's MoreRecords flag; MoveToPage pages locally only while this
        /// is true.
        /// </summary>
        public bool gotAllRecords;
        /// <summary>
        /// Kept from LoadAsync and sent again by MoveToPage with only its page number changed.
        /// </summary>
        protected QueryExpression query;
        /// <summary>
        /// Every distinct record received, in the order it arrived; once gotAllRecords is set,
        /// pages are cut from it by index.
        /// </summary>
        List<Record> recordList;
        
        #endregion

        #region internal constructor

        /// <summary>
        /// Internal constructor.  Use context.RetrieveMultiple to create a new instance
        /// </summary>
        internal PagedRecordCollection(EntityContext Context, IEnumerable<Record> Records)
        {
            // The given records fill both the visible items and recordList; PageIndex stays 0 and
            // no query is stored.
            foreach (Record r in Records)
                this.Add(r);
            recordList = new List<Record>(this);
            _context = Context;
            _context.TrackCollection(this);
        }
        #endregion

        #region public constructor

        /// <summary>
        /// Public constructor, used internally when type of collection is set by metadata
        /// </summary>
        public PagedRecordCollection(EntityContext Context, string EntityName)
        {
            // Starts on page 1 with only forward paging enabled.
            this.PageIndex = 1;
            this.CanGoPreviousPage = false;
            this.CanGoNextPage = true;
            _context = Context;
            _context.TrackCollection(this);
            recordList = new List<Record>();
        }

        #endregion

        #region LoadAsync

        /// <summary>
        /// Returns at once; the page number and size are copied into the query before the request,
        /// so later changes to PageSize do not reach it.
        /// </summary>
        public void LoadAsync(QueryExpression Query)
        {
            query = Query;
            query.PageInfo.PageNumber = _pageIndex;
            query.PageInfo.Count = _pagesize;

            _context.RetrieveMultiple(Query, null, LoadAsyncCompleted);
        }

        /// <summary>
        /// Upon completion of query fill in the collection records.
        /// </summary>
        internal virtual void LoadAsyncCompleted(System.ComponentModel.AsyncCompletedEventArgs e, object ObjectState)
        {
            // Paging stays allowed: pages come from the service while more records follow, and
            // from recordList once every record has arrived. A failed request leaves the page as
            // it was, and LoadCompleted hands its error on.
            this.CanChangePage = true;
            // The cast is made only when there is no error; on failure response stays null and the
            // items are left untouched.
            OrganizationResponse response = e.Error == null ? (e as ExecuteCompletedEventArgs).Result : null;
            // Only the first result value is read, and only when it is an EntityCollection.
            if (response != null && response.Results != null && response.Results[0].Value is EntityCollection)
            {
                EntityCollection recordResults = response.Results[0].Value as EntityCollection;

                this.Clear();
                this.gotAllRecords = !recordResults.MoreRecords;
                foreach (Entity en in recordResults.Entities)
                {

                    // A record the context already tracks is reused, so the same Id gives the same
                    // object on every page; SingleOrDefault throws if two descriptors share the
                    // Id.
                    RecordDescriptor rd = _context.RecordDescriptors.SingleOrDefault(r => r.Record.Id == en.Id);
                    Record record = null;
                    if (rd == null)
                    {
                        //format the raw data into a typed record
                        record = _context.ConvertEntityToRecord(en);
                    }
                    else
                    {
                        record = rd.Record;
                    }

                    // A page fetched again holds records that recordList already has.
                    if (!recordList.Contains(record))
                        recordList.Add(record);
                    this.Add(record);
                    //change the record state from NEW to No change
                    _context.ChangeStateToUnChange(record);
                }
            }

            // Raised on failure too, after any new items have been added.
            IsPageChanging = false;
            RaisePageChanged();

            // With 45 records and a page count of 20, the last page is Ceiling(2.25) = 3, so
            // reaching page 3 after the final response turns off forward paging.
            if (gotAllRecords && PageIndex == Math.Ceiling((double)recordList.Count / query.PageInfo.Count))
            {
                CanGoNextPage = false;
            }
            // Handlers receive the AsyncCompletedEventArgs, so they can read its Error.
            if (LoadCompleted != null)
            {
                LoadCompleted(this, e);
            }

        }

        public event EventHandler LoadCompleted;
        #endregion

        #region IPagedCollectionView

        /// <summary>
        /// Only LoadAsyncCompleted sets this in the class, always to true.
        /// </summary>
        public bool CanChangePage
        {
            get
            {
                return _canChangePage;
            }
            set
            {
                _canChangePage = value;
            }
        }

        private bool _canChangePage;

        public bool IsPageChanging
        {
            get
            {
                return _isPageChanging;
            }
            set { _isPageChanging = value; }
        }

        /// <summary>
        /// Fixed at 0; the count of records held is in recordList.
        /// </summary>
        public int ItemCount
        {
            get
            {
                return 0;
            }
        }

        private bool _isPageChanging;

        /// <summary>
        /// Returns true whenever no page change is in progress, whatever MoveToPage returns.
        /// </summary>
        public bool MoveToFirstPage()
        {
            if (!IsPageChanging)
            {
                PageIndex = 1;
                CanGoNextPage = true;
                CanGoPreviousPage = false;
                MoveToPage(PageIndex);
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// The refusal depends on every record having arrived; before that, the next page is always
        /// requested.
        /// </summary>
        public bool MoveToNextPage()
        {
            if (!IsPageChanging)
            {
                if (gotAllRecords && PageIndex == Math.Ceiling((double)recordList.Count / query.PageInfo.Count))
                {
                    CanGoNextPage = false;
                    CanGoPreviousPage = true;
                    return false;
                }
                else
                {
                    CanGoNextPage = true;
                    CanGoPreviousPage = true;

                    if (!IsPageChanging)
                    {
                        // The index is raised first so MoveToPage stores it and fetches that page.
                        PageIndex += 1;
                        return MoveToPage(PageIndex);
                    }
                    else
                        return false;
                }

            }
            else
                return false;
        }

        /// <summary>
        /// Local branch: 45 records at size 20 on page 3 skips 40 and shows 5, and 3 equals
        /// Ceiling(45 / 20), so forward paging turns off. Service branch: the items change later,
        /// in LoadAsyncCompleted.
        /// </summary>
        public bool MoveToPage(int pageIndex)
        {
            if (!IsPageChanging)
            {
                PageIndex = pageIndex;
                if (pageIndex == 1)
                {
                    CanGoNextPage = true;
                    CanGoPreviousPage = false;
                }
                // Offset of the page's first record, counting pages from 1: page 3 at size 20
                // skips 40.
                int skip = (PageIndex * PageSize) - PageSize;
                // An empty slice, such as a page past the end, falls through to a service request.
                if (gotAllRecords && recordList.Skip(skip).Take(PageSize).Count() > 0)
                {
                    this.Clear();
                    foreach (Record r in recordList.Skip(skip).Take(PageSize))
                    {
                        this.Add(r);
                    }

                    if (PageIndex == Math.Ceiling((double)recordList.Count / query.PageInfo.Count))
                    {
                        CanGoNextPage = false;
                        CanGoPreviousPage = true;
                    }



                }
                else
                {
                    // The rest of the stored query is reused unchanged.
                    query.PageInfo.PageNumber = pageIndex;
                    _context.RetrieveMultiple(query, null, LoadAsyncCompleted);
                }

                // In the local branch the query's page number is not updated, so this passes the
                // last page number sent to the service.
                RaisePageChanging(query.PageInfo.PageNumber);
                IsPageChanging = false;
                return true;
            }
            else
                return false;
        }

        public bool MoveToPreviousPage()
        {
            if (!IsPageChanging)
            {
                // Page 1 has no previous page; the flags are reset and nothing loads.
                if (PageIndex == 1)
                {
                    CanGoNextPage = true;
                    CanGoPreviousPage = false;
                    return false;
                }
                else
                {
                    CanGoNextPage = true;
                    CanGoPreviousPage = true;

                    if (!IsPageChanging)
                    {
                        PageIndex -= 1;
                        return MoveToPage(PageIndex);
                    }
                    else
                        return false;
                }

            }
            else
                return false;
        }

        /// <summary>
        /// Before every record has arrived, recordList counts only the pages received so far, so
        /// this is the last page among those.
        /// </summary>
        public bool MoveToLastPage()
        {
            if (!IsPageChanging)
            {
                // 45 records at a page count of 20 gives Ceiling(2.25) = 3.
                PageIndex = (int)Math.Ceiling((double)recordList.Count / query.PageInfo.Count);
                CanGoNextPage = false;
                CanGoPreviousPage = true;
                // Returns true whenever no page change is in progress, whatever MoveToPage
                // returns.
                MoveToPage(PageIndex);
                return true;
            }
            else
                return false;


        }

        public event EventHandler<EventArgs> PageChanged;

        public void RaisePageChanged()
        {
            if (PageChanged != null)
            {
                PageChanged(this, new EventArgs());
            }
        }

        public event EventHandler<PageChangingEventArgs> PageChanging;

        public void RaisePageChanging(int newpageIndex)
        {
            if (PageChanging != null)
            {
                PageChanging(this, new PageChangingEventArgs(newpageIndex));
            }
        }

        /// <summary>
        /// Counts from 1; setting it loads nothing and raises no event.
        /// </summary>
        public int PageIndex
        {
            get
            {
                return _pageIndex;
            }
            set
            {
                _pageIndex = value;

            }
        }

        /// <summary>
        /// 0 until set, which makes the slices in MoveToPage and GetEnumerator empty.
        /// </summary>
        int _pagesize = 0;
        public int PageSize
        {
            get
            {
                return _pagesize;
            }
            set
            {
                _pagesize = value;
            }
        }

        /// <summary>
        /// Only stored; nothing in the class computes it.
        /// </summary>
        public int TotalPages
        {
            get
            {
                return _totalPages;
            }
            set
            {
                _totalPages = value;
            }
        }

        /// <summary>
        /// Fixed at -1; nothing in the class sets a total.
        /// </summary>
        public int TotalItemCount
        {
            get
            {
                return -1;
            }
        }

        public bool CanGoNextPage
        {
            get
            {
                return _canGoNextPage;
            }
            set
            {
                _canGoNextPage = value;
            }
        }

        public bool CanGoPreviousPage
        {
            get
            {
                return _canGoPreviousPage;
            }
            set
            {
                _canGoPreviousPage = value;
            }
        }

        private int _pageIndex;
        private int _totalPages;
        private bool _canGoNextPage;
        private bool _canGoPreviousPage;


        /// <summary>
        /// Hides the base enumerator: it yields the current page sliced from recordList, not the
        /// visible items. Callers typed as ObservableCollection still get the base enumerator.
        /// </summary>
        public new IEnumerator<Record> GetEnumerator()
        {
            int skip = (PageIndex * PageSize) - PageSize;

            return recordList.Skip(skip).Take(PageSize).GetEnumerator();
        }

        /// <summary>
        /// Non-generic enumeration goes over the visible items, not recordList.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return base.GetEnumerator();
        }
        #endregion


    }
}
