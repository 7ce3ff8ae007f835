using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using Microsoft.AspNetCore.Builder;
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
        readonly WebApplication server = CrmServer.Program.Build(new[] { "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning" });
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
        /// Runs callbacks until Done is true; fails the test after 30 seconds.
        /// </summary>
        public void Wait(Func<bool> Done)
        {
            Assert.True(dispatcher.RunUntil(Done, 30000), "the service's callback did not run in time");
        }

        /// <summary>
        /// Creates records on the service one after another, each with Attribute set to
        /// Prefix + its number from 1.
        /// </summary>
        public void Seed(string EntityName, string Attribute, string Prefix, int Count)
        {
            for (int i = 1; i <= Count; i++)
            {
                var entity = new Entity() { LogicalName = EntityName, Attributes = new LANTEBEX.CRM.Service.AttributeCollection() };
                entity[Attribute] = Prefix + i;
                AsyncCompletedEventArgs created = null;
                new QueryExecutor(Url).CreateEntity(entity, null, delegate(AsyncCompletedEventArgs e, object o) { created = e; });
                Wait(() => created != null);
                Assert.Null(created.Error);
            }
        }

        public void Dispose()
        {
            SynchronizationContext.SetSynchronizationContext(previous);
            server.StopAsync().Wait();
        }
    }
}
