/*
 * Provides the pieces a client uses to send requests to a CRM organization web service and route
 * each reply back to its caller. QueryExecutor builds a fresh SOAP client for each Execute,
 * CreateEntity, UpdateEntity or DeleteEntity call, starts the matching asynchronous operation and
 * packs the caller's callback and state into a ResponseManger passed as the operation's user
 * state. When the operation completes, the handler reads that ResponseManger back and calls the
 * callback with the event arguments and the state. A key/value data contract and a collection
 * interface round out the service-facing types.
 */
#pragma warning disable 1591

namespace LANTEBEX.CRM.Service {
    using System.Runtime.Serialization;
    
    
    /// <summary>
    /// Serializes under the System.Collections.Generic contract namespace so it maps onto the wire
    /// form of framework key/value pairs, and the KnownType list names the concrete types the
    /// serializer will accept as a key or value here. Unlike the framework struct, this is a class,
    /// so an instance can be null.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://schemas.datacontract.org/2004/07/System.Collections.Generic")]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(QueryBase))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Relationship))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(EntityCollection))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(EntityFilters))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(EntityMetadata))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(System.Collections.ObjectModel.ObservableCollection<EntityMetadata>))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(EntityReference))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(OptionSetValue))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Money))]
    public sealed class KeyValuePair<TKey, TValue> {
        
        private TKey keyField;
        
        private TValue valueField;
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="key")]
        public TKey Key {
            get {
                return this.keyField;
            }
            set {
                this.keyField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="value")]
        public TValue Value {
            get {
                return this.valueField;
            }
            set {
                this.valueField = value;
            }
        }
        
        public KeyValuePair() {
        }
        
        /// <summary>
        /// Sets both fields directly, so a pair made with the parameterless constructor keeps
        /// default key and value until the setters are used.
        /// </summary>
        public KeyValuePair(TKey Key, TValue Value) {
            this.keyField = Key;
            this.valueField = Value;
        }
    }
}

namespace LANTEBEX.CRM {
    using LANTEBEX.CRM.Service;
    using System.Linq;
    using System.Windows;
    using System.Windows.Input;
    using System;
    using System.ComponentModel;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    
    
    /// <summary>
    /// This class executes query from the client to the server with defined callback functions
    /// </summary>
    public class QueryExecutor {
        
        /// <summary>
        /// Kept so every call can build its own client for the same server.
        /// </summary>
        private Uri _serverUrl;
        
        /// <summary>
        /// Holds only the client made by the most recent call, as each operation replaces it.
        /// </summary>
        private OrganizationServiceClient _serviceClient;
        
        public QueryExecutor(Uri ServerUrl) {
            _serverUrl = ServerUrl;
        }
        
        public void Execute(OrganizationRequest Request, object ObjectState, RequestCompleted Response) {
            // A new client per call means each completion handler is attached to the client that
            // runs that request, and earlier handlers stay on earlier clients.
            _serviceClient = CreateService(_serverUrl);
            _serviceClient.ExecuteAsync(Request, new ResponseManger() { ResponseAction = Response, ObjectState = ObjectState });
            _serviceClient.ExecuteCompleted += new EventHandler<ExecuteCompletedEventArgs>(_serviceClient_ExecuteCompleted);
        }
        
        private void _serviceClient_ExecuteCompleted(object sender, ExecuteCompletedEventArgs e) {
            // UserState is the ResponseManger given to ExecuteAsync, so the callback and state
            // arrive with the reply of that same request.
            ResponseManger manager = e.UserState as ResponseManger;
            // With no callback set, the response is dropped; errors and cancellation in e reach
            // the caller only through this callback.
            if (manager.ResponseAction != null) {
                manager.ResponseAction(e, manager.ObjectState);
            }
        }
        
        internal static OrganizationServiceClient CreateService(Uri ServerUrl) {
            // The trailing slash of the absolute URI is removed before the fixed service path is
            // appended, so the path never begins with a doubled slash.
            Uri serviceUri = new Uri(ServerUrl.AbsoluteUri.TrimEnd('/') + "/XRMServices/2011/Organization.svc/web");
            // HTTPS endpoints get full transport security; any other scheme uses
            // TransportCredentialOnly, which sends credentials over the plain HTTP transport.
            BasicHttpBinding binding = new BasicHttpBinding(Uri.UriSchemeHttps == serviceUri.Scheme ? BasicHttpSecurityMode.Transport : BasicHttpSecurityMode.TransportCredentialOnly);
            // Both size limits are raised to int.MaxValue so large responses, such as metadata or
            // big record sets, are not rejected by the binding's default limits.
            binding.MaxReceivedMessageSize = int.MaxValue;
            binding.MaxBufferSize = int.MaxValue;
            // All four timeouts are set to ten minutes so long-running requests do not abort under
            // the shorter defaults.
            binding.SendTimeout = TimeSpan.FromMinutes(10);
            binding.CloseTimeout = TimeSpan.FromMinutes(10);
            binding.OpenTimeout = TimeSpan.FromMinutes(10);
            binding.ReceiveTimeout = TimeSpan.FromMinutes(10);
            return new OrganizationServiceClient(binding, new EndpointAddress(serviceUri, new AddressHeader[0]));
        }
        
        public void CreateEntity(Entity entity, object ObjectState, RequestCompleted Response) {
            _serviceClient = CreateService(_serverUrl);
            _serviceClient.CreateAsync(entity, new ResponseManger() { ResponseAction = Response, ObjectState = ObjectState });
            _serviceClient.CreateCompleted += new EventHandler<CreateCompletedEventArgs>(_serviceClient_CreateCompleted);
        }
        
        public void UpdateEntity(Entity entity, object ObjectState, RequestCompleted Response) {
            _serviceClient = CreateService(_serverUrl);
            _serviceClient.UpdateAsync(entity, new ResponseManger() { ResponseAction = Response, ObjectState = ObjectState });
            _serviceClient.UpdateCompleted += new EventHandler<AsyncCompletedEventArgs>(_serviceClient_UpdateCompleted);
        }
        
        public void DeleteEntity(Entity entity, object ObjectState, RequestCompleted Response) {
            _serviceClient = CreateService(_serverUrl);
            // Delete needs only the entity's logical name and Id; other attributes on the entity
            // are not sent.
            _serviceClient.DeleteAsync(entity.LogicalName, entity.Id, new ResponseManger() { ResponseAction = Response, ObjectState = ObjectState });
            _serviceClient.DeleteCompleted += new EventHandler<AsyncCompletedEventArgs>(_serviceClient_DeleteCompleted);
        }
        
        private void _serviceClient_DeleteCompleted(object sender, AsyncCompletedEventArgs e) {
            ResponseManger manager = e.UserState as ResponseManger;
            if (manager.ResponseAction != null) {
                manager.ResponseAction(e, manager.ObjectState);
            }
        }
        
        private void _serviceClient_UpdateCompleted(object sender, AsyncCompletedEventArgs e) {
            ResponseManger manager = e.UserState as ResponseManger;
            if (manager.ResponseAction != null) {
                manager.ResponseAction(e, manager.ObjectState);
            }
        }
        
        private void _serviceClient_CreateCompleted(object sender, CreateCompletedEventArgs e) {
            ResponseManger manager = e.UserState as ResponseManger;
            if (manager.ResponseAction != null) {
                manager.ResponseAction(e, manager.ObjectState);
            }
        }
        
        /// <summary>
        /// Contains all onevents on which we are needing to handle the callback
        /// </summary>
        public class ResponseManger {
            /// <summary>
            /// XRM Request callback function
            /// </summary>
            public RequestCompleted ResponseAction {
                get ;
                set ;
            }
            
            /// <summary>
            /// object state which we are passing on
            /// </summary>
            public object ObjectState {
                get ;
                set ;
            }
        }
    }
}

namespace LANTEBEX.CRM {
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using LANTEBEX.CRM.Service;
    
    
    /// <summary>
    /// Declares a collection that raises change notifications, fills itself asynchronously from a
    /// QueryExpression, and signals through LoadCompleted when loading ends.
    /// </summary>
    internal interface IRecordCollection : System.Collections.Specialized.INotifyCollectionChanged {
        void LoadAsync(LANTEBEX.CRM.Service.QueryExpression Query);
        event System.EventHandler LoadCompleted;
    }
}

#pragma warning restore 1591
