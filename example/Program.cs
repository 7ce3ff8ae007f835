/*
 * Drives the library end to end against a service given by URL, blocking the main thread between
 * steps. Each asynchronous request is started, then Wait pumps the shared dispatcher until a flag
 * set by the request's callback turns true, so callbacks run on this same thread. Call and
 * SaveChanges wrap that pattern for one request and for a whole save. SaveChanges also fetches
 * every account back to show what the service holds.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using LANTEBEX.CRM;
using LANTEBEX.CRM.Service;

namespace Example
{
    /// <summary>
    /// Loads the account metadata, makes and saves two accounts, pages through them, changes one,
    /// deletes the other and saves again, printing what the service holds after each step. The
    /// service's callbacks run on the stand-in dispatcher, as on Silverlight's UI thread.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Shared by Main and Wait: installed as the current context, it receives the service's
        /// completions, and Wait is what runs them.
        /// </summary>
        static readonly DispatcherSynchronizationContext dispatcher = new DispatcherSynchronizationContext();
        static EntityContext context;

        static int Main(string[] args)
        {
            // Exit code 2 marks a usage error and 0 a completed run; failures surface as unhandled
            // exceptions.
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- <server url>");
                return 2;
            }
            // Set before the first service call, because the client posts each completion to the
            // context that was current when that call started.
            SynchronizationContext.SetSynchronizationContext(dispatcher);
            context = EntityContext.GetEntityContext(new Uri(args[0]));

            // Call rethrows the request's error, so a failed metadata load ends the run before any
            // record is made.
            Call(done => context.RetrieveEntityMetadata("account", done));
            Console.WriteLine("account metadata: " + context.GetEntityMetadata("account").Attributes.Count + " attributes");

            var first = context.GetNewRecord("account");
            var second = context.GetNewRecord("account");
            context.AddRecord(first);
            context.AddRecord(second);
            first["name"] = "Fourth Coffee";
            first["numberofemployees"] = "250";
            second["name"] = "Litware";
            second["emailaddress1"] = "info@litware.example";
            // The indexer setter stores nothing when a PropertyChanging handler throws, so a
            // rejected -5 leaves numberofemployees as it was on the second account.
            try
            {
                second["numberofemployees"] = "-5";
            }
            catch (Exception e)
            {
                Console.WriteLine("rejected numberofemployees -5: " + e.Message);
            }
            SaveChanges("saved two new accounts");

            // A PageSize of 1 puts each account on its own page, so the loop below walks them one
            // at a time.
            var pages = new PagedRecordCollection(context, "account") { PageSize = 1 };
            int loads = 0;
            pages.LoadCompleted += delegate { loads++; };
            pages.LoadAsync(new QueryExpression() { EntityName = "account", PageInfo = new PagingInfo() });
            // LoadCompleted runs on this thread while Wait pumps, so the counter needs no locking.
            Wait(() => loads == 1);
            Console.WriteLine("page " + pages.PageIndex + ": " + string.Join(", ", pages.Select(r => r["name"])));
            while (pages.CanGoNextPage)
            {
                // Taken before moving, so the wait ends only on the load that this move starts.
                int before = loads;
                // False means no move started, and waiting for a load would then time out.
                if (!pages.MoveToNextPage())
                    break;
                Wait(() => loads > before);
                Console.WriteLine("page " + pages.PageIndex + ": " + string.Join(", ", pages.Select(r => r["name"])));
            }

            first["numberofemployees"] = 300;
            context.DeleteRecord(second);
            // The deleted record's name is still read from its local properties.
            SaveChanges("changed " + first["name"] + ", deleted " + second["name"]);
            return 0;
        }

        /// <summary>
        /// A false result from RunUntil is taken as the service not answering within 60000 ms, and
        /// it ends the run with a TimeoutException.
        /// </summary>
        static void Wait(Func<bool> Done)
        {
            if (!dispatcher.RunUntil(Done, 60000))
                throw new TimeoutException("the service did not answer");
        }

        /// <summary>
        /// Starts one request, waits for its single callback and returns its arguments; an error is
        /// rethrown here, so callers only ever get successes.
        /// </summary>
        static AsyncCompletedEventArgs Call(Action<RequestCompleted> Request)
        {
            AsyncCompletedEventArgs response = null;
            Request(delegate(AsyncCompletedEventArgs e, object o) { response = e; });
            Wait(() => response != null);
            if (response.Error != null)
                throw response.Error;
            return response;
        }

        static void SaveChanges(string What)
        {
            // SaveChanges answers once for the whole save, with one entry per service call keyed
            // by that call's completion arguments.
            Dictionary<AsyncCompletedEventArgs, object> responses = null;
            context.SaveChanges(delegate(Dictionary<AsyncCompletedEventArgs, object> r) { responses = r; });
            Wait(() => responses != null);
            // A call counts as succeeded when its Error is null; failed calls are only counted
            // here, not rethrown.
            Console.WriteLine(What + " (" + responses.Keys.Count(e => e.Error == null) + " of " + responses.Count + " calls succeeded); the service holds:");

            // The fetch names only the entity, so the answer holds every account on the service,
            // not just those this context tracks.
            var response = Call(done => context.FetchData(new FetchExpression() { Query = "<fetch><entity name='account'/></fetch>" }, "account", null, done));
            // The first result parameter holds the EntityCollection; attributes with null values
            // are left out of the printed line.
            foreach (Entity en in ((EntityCollection)((ExecuteCompletedEventArgs)response).Result.Results[0].Value).Entities)
                Console.WriteLine("  " + en.Id + " " + string.Join(", ", en.Attributes.Where(a => a.Value != null).Select(a => a.Key + "=" + a.Value)));
        }
    }
}
