using System;
using System.Collections.ObjectModel;
using System.ComponentModel;


namespace LANTEBEX.CRM
{
    using LANTEBEX.CRM.Service;

    /// <summary>
    /// The records of a relationship. The context tracks records added to or removed from it.
    /// </summary>
    public class RecordCollection : ObservableCollection<Record>, IRecordCollection
    {
        protected EntityContext _context;

        public RecordCollection(EntityContext Context, string EntityName)
        {
            _context = Context;
            _context.TrackCollection(this);
        }

        public void LoadAsync(QueryExpression Query)
        {
            _context.RetrieveMultiple(Query, null, LoadAsyncCompleted);
        }

        /// <summary>
        /// Fills the collection with the query's records, reusing tracked ones, and leaves them
        /// UnChanged. A failed request leaves the collection as it was, and LoadCompleted hands
        /// its error on.
        /// </summary>
        void LoadAsyncCompleted(AsyncCompletedEventArgs e, object ObjectState)
        {
            if (e.Error == null)
            {
                OrganizationResponse response = (e as ExecuteCompletedEventArgs).Result;
                this.Clear();
                foreach (Entity en in (response.Results[0].Value as EntityCollection).Entities)
                {
                    Record record = _context.ConvertEntityToRecord(en);
                    this.Add(record);
                    _context.ChangeStateToUnChange(record);
                }
            }

            if (LoadCompleted != null)
                LoadCompleted(this, e);
        }

        public event EventHandler LoadCompleted;
    }
}
