using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using LANTEBEX.CRM.Service;
using Xunit;

namespace LANTEBEX.CRM.Tests
{
    /// <summary>
    /// Starts the CRM stand-in on 127.0.0.1 with a free port, and runs the service's callbacks on
    /// the stand-in dispatcher set as this thread's SynchronizationContext, as a host does. A test
    /// makes and disposes it within its own body, so the dispatcher is never left current on a
    /// thread that nothing pumps.
    /// </summary>
    sealed class Service : IDisposable
    {
        readonly WebApplication server = CrmServer.Program.Build(new[] { "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=None" });
        readonly DispatcherSynchronizationContext dispatcher = new DispatcherSynchronizationContext();
        readonly SynchronizationContext previous = SynchronizationContext.Current;

        public Service()
        {
            server.Start();
            Url = new Uri(server.Urls.First());
            SynchronizationContext.SetSynchronizationContext(dispatcher);
            Context = EntityContext.GetEntityContext(Url);
        }

        public Uri Url { get; private set; }

        public EntityContext Context { get; private set; }

        /// <summary>
        /// The ObjectState that the last Call's callback got.
        /// </summary>
        public object State { get; private set; }

        /// <summary>
        /// Runs callbacks until Done is true; fails the test after 30 seconds.
        /// </summary>
        public void Wait(Func<bool> Done)
        {
            Assert.True(dispatcher.RunUntil(Done, 30000), "the service's callback did not run in time");
        }

        /// <summary>
        /// Starts a request with a callback and waits for the callback's response.
        /// </summary>
        public AsyncCompletedEventArgs Call(Action<RequestCompleted> Request)
        {
            AsyncCompletedEventArgs response = null;
            Request(delegate(AsyncCompletedEventArgs e, object o) { response = e; State = o; });
            Wait(() => response != null);
            return response;
        }

        /// <summary>
        /// Creates records on the service one after another, each with Attribute set to
        /// Prefix + its number from 1, and gives their Ids.
        /// </summary>
        public List<Guid> Seed(string EntityName, string Attribute, string Prefix, int Count)
        {
            var ids = new List<Guid>();
            for (int i = 1; i <= Count; i++)
            {
                var entity = new Entity() { LogicalName = EntityName, Attributes = new LANTEBEX.CRM.Service.AttributeCollection() };
                entity[Attribute] = Prefix + i;
                var created = (CreateCompletedEventArgs)Call(done => new QueryExecutor(Url).CreateEntity(entity, null, done));
                ids.Add(created.Result);
            }
            return ids;
        }

        /// <summary>
        /// Loads every record of the entity into Records, and gives them back.
        /// </summary>
        public RecordCollection Load(RecordCollection Records, string EntityName)
        {
            bool loaded = false;
            Records.LoadCompleted += delegate { loaded = true; };
            Records.LoadAsync(new QueryExpression() { EntityName = EntityName });
            Wait(() => loaded);
            return Records;
        }

        /// <summary>
        /// The records the service holds, read from the service object itself.
        /// </summary>
        public List<Entity> Held(string EntityName)
        {
            var request = new OrganizationRequest() { RequestName = "RetrieveMultiple", Parameters = new ParameterCollection() };
            request.Parameters.SetItem<string, object>("Query", new FetchExpression() { Query = "<fetch><entity name='" + EntityName + "'/></fetch>" });
            var results = server.Services.GetRequiredService<CrmServer.OrganizationService>().Execute(request).Results;
            return ((EntityCollection)results[0].Value).Entities.ToList();
        }

        public void Dispose()
        {
            SynchronizationContext.SetSynchronizationContext(previous);
            server.StopAsync().Wait();
        }
    }
}
