using System;
using System.Collections.Generic;
using System.ComponentModel;


namespace LANTEBEX.CRM
{
    using LANTEBEX.CRM.Service;

    public enum RecordState
    {
        UnChanged,
        Added,
        Updated,
        Deleted
    }

    /// <summary>
    /// Pairs a tracked record with its state and the Entity that holds what the next save sends.
    /// </summary>
    public class RecordDescriptor
    {
        public Record Record { get; set; }

        public RecordState RecordState { get; set; }

        public Entity Entity { get; set; }
    }

    public delegate void RequestCompleted(AsyncCompletedEventArgs e, object ObjectState);

    public delegate void SaveChangesCompleted(Dictionary<AsyncCompletedEventArgs, object> Responses);
}
