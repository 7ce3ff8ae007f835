/*
 * Exercises PagedRecordCollection over five seeded contacts in pages of two. Load seeds the
 * contacts, builds the collection and waits for the first page. FromService wraps each move that
 * must ask the server and waits until LoadCompleted has raised the loads counter once more. Page
 * shows the current page's last names as one string. Once the short last page has arrived, every
 * record is held, and the final load count shows that later moves make no requests.
 */
using System;
using System.ComponentModel;
using System.Linq;
using LANTEBEX.CRM.Service;
using Xunit;

namespace LANTEBEX.CRM.Tests
{
    /// <summary>
    /// Five contacts, r1 to r5, in pages of two: [r1 r2] [r3 r4] [r5].
    /// </summary>
    public class PagingTests
    {
        /// <summary>
        /// Set by each test's using statement, so the helpers work on the server of the test that
        /// is running.
        /// </summary>
        Service service;
        PagedRecordCollection contacts;
        /// <summary>
        /// Counts LoadCompleted events. FromService compares it before and after a move to know
        /// that the requested page has arrived.
        /// </summary>
        int loads;

        void Load()
        {
            service.Seed("contact", "lastname", "r", 5);
            contacts = new PagedRecordCollection(service.Context, "contact") { PageSize = 2 };
            contacts.LoadCompleted += delegate { loads++; };
            FromService(() => contacts.LoadAsync(new QueryExpression() { EntityName = "contact", PageInfo = new PagingInfo() }));
        }

        /// <summary>
        /// Makes a move that asks the service for its page, and waits for the page.
        /// </summary>
        void FromService(Action Move)
        {
            // Read before Move, so the wait ends only on a load that this move started. Callbacks
            // run only while Wait pumps the dispatcher.
            int before = loads;
            Move();
            service.Wait(() => loads > before);
        }

        string Page()
        {
            // Enumerating the collection gives only the current page's records.
            return string.Join(" ", contacts.Select(r => r["lastname"]));
        }

        [Fact]
        public void PagesForwardAndBackFromTheServiceThenFromTheRecordsHeld()
        {
            using (service = new Service())
            {
                int changed = 0, changing = 0;
                Load();
                contacts.PageChanged += delegate { changed++; };
                contacts.PageChanging += delegate { changing++; };
                Assert.Equal("r1 r2", Page());
                Assert.Equal(1, contacts.PageIndex);
                Assert.False(contacts.CanGoPreviousPage);

                FromService(() => contacts.MoveToNextPage());
                Assert.Equal("r3 r4", Page());
                FromService(() => contacts.MoveToPreviousPage());
                Assert.Equal("r1 r2", Page());
                FromService(() => contacts.MoveToNextPage());
                FromService(() => contacts.MoveToNextPage());
                Assert.Equal("r5", Page());
                // gotAllRecords becomes true once the short page arrives. From then on,
                // CanGoNextPage is false and MoveToNextPage returns false.
                Assert.True(contacts.gotAllRecords);
                Assert.True(contacts.CanChangePage);
                Assert.False(contacts.CanGoNextPage);
                Assert.True(contacts.CanGoPreviousPage);
                Assert.False(contacts.MoveToNextPage());
                // Four moves raise four PageChanging and four PageChanged events. The handlers
                // were attached after Load, so the first page is not counted.
                Assert.Equal(4, changed);
                Assert.Equal(4, changing);

                // Every record has arrived: pages now come from the records held, without a request.
                Assert.True(contacts.MoveToPreviousPage());
                Assert.Equal("r3 r4", Page());
                Assert.True(contacts.MoveToNextPage());
                Assert.Equal("r5", Page());
                Assert.True(contacts.MoveToFirstPage());
                Assert.Equal("r1 r2", Page());
                // Five loads: the first page plus four moves to the server. The three moves after
                // every record was held added no loads.
                Assert.Equal(5, loads);
            }
        }

        [Fact]
        public void MovesToAGivenPageAndToTheLastPage()
        {
            using (service = new Service())
            {
                Load();
                FromService(() => contacts.MoveToNextPage());
                FromService(() => contacts.MoveToNextPage());
                contacts.MoveToFirstPage();

                // The two earlier moves fetched every record, so MoveToPage goes to page three
                // straight away and returns true with no wait.
                Assert.True(contacts.MoveToPage(3));
                Assert.Equal("r5", Page());
                Assert.Equal(3, contacts.PageIndex);

                contacts.MoveToFirstPage();
                Assert.True(contacts.MoveToLastPage());
                Assert.Equal("r5", Page());
                Assert.Equal(3, contacts.PageIndex);
                Assert.False(contacts.CanGoNextPage);
            }
        }

        [Fact]
        public void AFailedLoadHandsItsErrorToLoadCompleted()
        {
            using (service = new Service())
            {
                var missing = new PagedRecordCollection(service.Context, "nosuchentity") { PageSize = 2 };
                AsyncCompletedEventArgs completed = null;
                missing.LoadCompleted += delegate(object sender, EventArgs e) { completed = (AsyncCompletedEventArgs)e; };
                missing.LoadAsync(new QueryExpression() { EntityName = "nosuchentity", PageInfo = new PagingInfo() });
                // Waits on completed rather than on a load count, because the error arrives
                // through LoadCompleted as AsyncCompletedEventArgs.
                service.Wait(() => completed != null);

                Assert.NotNull(completed.Error);
                // A failed load leaves the collection with no records.
                Assert.Empty(missing);
            }
        }

        [Fact]
        public void RecordsGivenToTheCollectionArePagedByTheTypedEnumerator()
        {
            var records = new[] { new Record(), new Record() };
            // Built from records already in hand rather than from a query. With one record per
            // page, PageIndex 2 selects the second record, because PageIndex counts from 1.
            var given = new PagedRecordCollection(new EntityContext(new Uri("http://localhost")), records) { PageSize = 1, PageIndex = 2 };

            var page = given.GetEnumerator();
            Assert.True(page.MoveNext());
            Assert.Same(records[1], page.Current);
            Assert.False(page.MoveNext());
        }
    }
}
