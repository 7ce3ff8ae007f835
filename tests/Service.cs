using System;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace LANTEBEX.CRM.Tests
{
    /// <summary>
    /// Starts the CRM stand-in on 127.0.0.1 with a free port, and runs the service's callbacks on
    /// the stand-in dispatcher set as this thread's SynchronizationContext, as a host does.
    /// </summary>
    sealed class Service : IDisposable
    {
        readonly WebApplication server = CrmServer.Program.Build(new[] { "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning" });
        readonly DispatcherSynchronizationContext dispatcher = new DispatcherSynchronizationContext();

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

        public void Dispose()
        {
            SynchronizationContext.SetSynchronizationContext(null);
            server.StopAsync().Wait();
        }
    }
}
