/*
 * A WCF client for the organization service's four operations, in the event-based asynchronous
 * style. Each XxxAsync call hands ClientBase.InvokeAsync a begin delegate that calls the channel,
 * an end delegate that packs the result into an object array, and a completion that turns
 * ClientBase's arguments into the operation's own event arguments. ClientBase posts that
 * completion to the SynchronizationContext captured when the call started, so handlers run
 * wherever that context runs its work.
 */
#pragma warning disable 1591

namespace LANTEBEX.CRM.Service {
    using System;
    using System.ComponentModel;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    
    
    /// <summary>
    /// The Begin/End pairs follow the asynchronous pattern: WCF maps each pair to one operation
    /// named without Begin, and the End method takes no attribute of its own.
    /// </summary>
    [ServiceContract(Namespace="http://schemas.microsoft.com/xrm/2011/Contracts/Services")]
    public interface IOrganizationService {
        
        [OperationContract(AsyncPattern=true)]
        IAsyncResult BeginExecute(OrganizationRequest request, AsyncCallback callback, object asyncState);
        
        OrganizationResponse EndExecute(IAsyncResult result);
        
        [OperationContract(AsyncPattern=true)]
        IAsyncResult BeginCreate(Entity entity, AsyncCallback callback, object asyncState);
        
        Guid EndCreate(IAsyncResult result);
        
        [OperationContract(AsyncPattern=true)]
        IAsyncResult BeginUpdate(Entity entity, AsyncCallback callback, object asyncState);
        
        void EndUpdate(IAsyncResult result);
        
        [OperationContract(AsyncPattern=true)]
        IAsyncResult BeginDelete(string entityName, Guid id, AsyncCallback callback, object asyncState);
        
        void EndDelete(IAsyncResult result);
    }
    
    /// <summary>
    /// Event-based asynchronous client: each completed event is raised through the
    /// SynchronizationContext that was current when its call started.
    /// </summary>
    public class OrganizationServiceClient : ClientBase<IOrganizationService> {
        
        /// <summary>
        /// Binding and address come from the caller; nothing is read from configuration here.
        /// </summary>
        public OrganizationServiceClient(Binding binding, EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        /// <summary>
        /// One event per operation, shared by every call of that kind; callers tell their own call
        /// apart by the userState they pass in.
        /// </summary>
        public event EventHandler<ExecuteCompletedEventArgs> ExecuteCompleted;
        
        public event EventHandler<CreateCompletedEventArgs> CreateCompleted;
        
        public event EventHandler<AsyncCompletedEventArgs> UpdateCompleted;
        
        public event EventHandler<AsyncCompletedEventArgs> DeleteCompleted;
        
        public void ExecuteAsync(OrganizationRequest request, object userState) {
            // inValues is null because the begin delegate takes its arguments from the closure; an
            // exception from EndExecute reaches the handler as the arguments' Error instead of
            // being thrown here.
            base.InvokeAsync((inValues, callback, state) => base.Channel.BeginExecute(request, callback, state), null,
                result => new object[] { base.Channel.EndExecute(result) },
                arg => Raise(this.ExecuteCompleted, arg, e => new ExecuteCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState)), userState);
        }
        
        public void CreateAsync(Entity entity, object userState) {
            base.InvokeAsync((inValues, callback, state) => base.Channel.BeginCreate(entity, callback, state), null,
                result => new object[] { base.Channel.EndCreate(result) },
                arg => Raise(this.CreateCompleted, arg, e => new CreateCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState)), userState);
        }
        
        public void UpdateAsync(Entity entity, object userState) {
            // EndUpdate returns nothing, so the end delegate yields null and the event arguments
            // carry no results.
            base.InvokeAsync((inValues, callback, state) => base.Channel.BeginUpdate(entity, callback, state), null,
                result => { base.Channel.EndUpdate(result); return null; },
                arg => Raise(this.UpdateCompleted, arg, e => new AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState)), userState);
        }
        
        public void DeleteAsync(string entityName, Guid id, object userState) {
            base.InvokeAsync((inValues, callback, state) => base.Channel.BeginDelete(entityName, id, callback, state), null,
                result => { base.Channel.EndDelete(result); return null; },
                arg => Raise(this.DeleteCompleted, arg, e => new AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState)), userState);
        }
        
        /// <summary>
        /// The event is read when the completion runs, so a handler added after the call started
        /// still receives it, and with no handler the result is dropped.
        /// </summary>
        private void Raise<TArgs>(EventHandler<TArgs> handler, object arg, Func<InvokeAsyncCompletedEventArgs, TArgs> create) {
            if (handler != null) {
                handler(this, create((InvokeAsyncCompletedEventArgs)arg));
            }
        }
    }
    
    public class ExecuteCompletedEventArgs : AsyncCompletedEventArgs {
        
        private object[] results;
        
        public ExecuteCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        public OrganizationResponse Result {
            get {
                // Throws when the call failed or was cancelled, wrapping Error in a
                // TargetInvocationException, so check Error before reading Result.
                base.RaiseExceptionIfNecessary();
                return ((OrganizationResponse)(this.results[0]));
            }
        }
    }
    
    public class CreateCompletedEventArgs : AsyncCompletedEventArgs {
        
        private object[] results;
        
        public CreateCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        public Guid Result {
            get {
                base.RaiseExceptionIfNecessary();
                // The id the service gave the new record.
                return ((Guid)(this.results[0]));
            }
        }
    }
}

#pragma warning restore 1591
