/*
 * Tests how EntityContext tracks records and saves them to the local server. Helpers find a
 * record's RecordDescriptor, run SaveChanges through to its callback, and read what the server
 * holds straight from its OrganizationService. AddRecord or adding to a RecordCollection marks a
 * record Added, and TrackRecordForUpdate, field changes or UpdateRecord mark it Updated.
 * DeleteRecord marks a saved record Deleted and stops tracking one that was never saved. A
 * successful save returns a record to UnChanged, or stops tracking it after a delete, while a
 * failed save leaves it pending.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using LANTEBEX.CRM.Service;
using Xunit;

namespace LANTEBEX.CRM.Tests
{
    public class RecordTests
    {
        /// <summary>
        /// SingleOrDefault gives null for an untracked record. Tests use this to check that a
        /// record was never tracked or has been dropped.
        /// </summary>
        static RecordDescriptor Descriptor(Service Service, Record Record)
        {
            return Service.Context.RecordDescriptors.SingleOrDefault(d => d.Record == Record);
        }

        static Dictionary<AsyncCompletedEventArgs, object> SaveChanges(Service Service)
        {
            // Stays null until SaveChanges calls back, and that is the condition Wait polls.
            Dictionary<AsyncCompletedEventArgs, object> responses = null;
            // When the callback runs, each record saved is UnChanged, or no longer tracked if deleted.
            Service.Context.SaveChanges(delegate(Dictionary<AsyncCompletedEventArgs, object> r)
            {
                responses = r;
                // Each key is a response and each value its descriptor. Only responses without an
                // error are checked, because a failed save is expected to stay pending.
                Assert.All(r.Where(p => p.Key.Error == null), p => Assert.DoesNotContain(Service.Context.RecordDescriptors, d => d == p.Value && d.RecordState != RecordState.UnChanged));
            });
            Service.Wait(() => responses != null);
            return responses;
        }

        static string[] Held(Service Service, string EntityName, string Attribute)
        {
            // Reads the server directly, so it sees saved data without going through the context's
            // tracking.
            return Service.Held(EntityName).Select(en => (string)en[Attribute]).ToArray();
        }

        [Fact]
        public void NewRecordHoldsEveryAttributeAndIsTrackedAsAddedWhenAdded()
        {
            using (var service = new Service())
            {
                // GetNewRecord builds its fields from cached metadata, so contact's metadata has
                // to be loaded first.
                service.Call(done => service.Context.RetrieveEntityMetadata("contact", done));

                var contact = service.Context.GetNewRecord("contact");
                // Three attribute keys from metadata, plus a key for the relationship, which holds
                // a RecordCollection.
                Assert.Equal(new[] { "birthdate", "contact_customer_accounts", "lastname", "parentcustomerid" }, contact.Properties.Keys.OrderBy(k => k));
                Assert.Null(contact["lastname"]);
                Assert.IsType<RecordCollection>(contact["contact_customer_accounts"]);
                // A new record is not tracked until AddRecord is called. Adding it to a
                // RecordCollection also tracks it as Added.
                Assert.Null(Descriptor(service, contact));
                service.Context.AddRecord(contact);
                Assert.Equal(RecordState.Added, Descriptor(service, contact).RecordState);

                var added = service.Context.GetNewRecord("contact");
                new RecordCollection(service.Context, "contact").Add(added);
                Assert.Equal(RecordState.Added, Descriptor(service, added).RecordState);

                // The true argument turns on validation for this untracked record, so a
                // 51-character last name throws while Smith is accepted.
                var validated = service.Context.GetNewRecord("contact", true);
                Assert.Throws<Exception>(() => validated["lastname"] = new string('x', 51));
                validated["lastname"] = "Smith";
                Assert.Equal("Smith", validated["lastname"]);
                Assert.Null(Descriptor(service, validated));
            }
        }

        [Fact]
        public void UpdateSendsOnlyTheChangedFields()
        {
            using (var service = new Service())
            {
                var id = service.Seed("account", "name", "a", 1).Single();
                service.Call(done => service.Context.RetrieveEntityMetadata("account", done));
                // Built by hand from the seeded Id rather than retrieved. The descriptor starts
                // with no attributes.
                var account = new Record() { EntityName = "account", Id = id };
                service.Context.TrackRecordForUpdate(account);

                account["description"] = "changed";
                // Only the field set after tracking is in the descriptor's entity. The update
                // therefore sends description alone, and the server keeps name a1.
                Assert.Equal(new[] { "description" }, Descriptor(service, account).Entity.Attributes.Select(a => a.Key));
                SaveChanges(service);

                var held = Assert.Single(service.Held("account"));
                Assert.Equal("a1", held["name"]);
                Assert.Equal("changed", held["description"]);
                Assert.Equal(RecordState.UnChanged, Descriptor(service, account).RecordState);
                // A saved record is UnChanged again; UpdateRecord marks it Updated without any
                // field change.
                service.Context.UpdateRecord(account);
                Assert.Equal(RecordState.Updated, Descriptor(service, account).RecordState);
            }
        }

        [Fact]
        public void DeleteRemovesSavedRecordsAndForgetsUnsavedOnes()
        {
            using (var service = new Service())
            {
                service.Seed("account", "name", "a", 2);
                var accounts = service.Load(new RecordCollection(service.Context, "account"), "account");
                var unsaved = service.Context.GetNewRecord("account");
                service.Context.AddRecord(unsaved);

                // The saved record becomes Deleted. The one never saved loses its descriptor at
                // once, so SaveChanges sends a single request.
                service.Context.DeleteRecord(accounts[0]);
                service.Context.DeleteRecord(unsaved);
                Assert.Equal(RecordState.Deleted, Descriptor(service, accounts[0]).RecordState);
                Assert.Null(Descriptor(service, unsaved));
                Assert.Single(SaveChanges(service));

                Assert.Equal(new[] { "a2" }, Held(service, "account", "name"));
                // Once the delete succeeds, the descriptor is gone rather than left UnChanged.
                Assert.Null(Descriptor(service, accounts[0]));
            }
        }

        [Fact]
        public void SaveChangesSavesEveryChangeCallsBackOnceAndLeavesAFailedOnePending()
        {
            using (var service = new Service())
            {
                service.Call(done => service.Context.RetrieveEntityMetadata("account", done));
                var first = service.Context.GetNewRecord("account");
                var second = service.Context.GetNewRecord("account");
                service.Context.AddRecord(first);
                service.Context.AddRecord(second);
                first["name"] = "first";
                second["name"] = "second";
                // A new random Id the server does not hold, so this record's update fails.
                var missing = new Record() { EntityName = "account", Id = Guid.NewGuid() };
                service.Context.TrackRecordForUpdate(missing);
                missing["name"] = "missing";

                var responses = SaveChanges(service);

                // One callback carries three responses, one per pending record, and exactly one of
                // them has an error.
                Assert.Equal(3, responses.Count);
                Assert.Single(responses.Keys, e => e.Error != null);
                Assert.Equal(2, service.Held("account").Count);
                Assert.Equal("first", service.Held("account").Single(en => en.Id == first.Id)["name"]);
                Assert.Equal("second", service.Held("account").Single(en => en.Id == second.Id)["name"]);
                Assert.Equal(RecordState.UnChanged, Descriptor(service, first).RecordState);
                // The failed record keeps its Updated state and its changed value, so the next
                // SaveChanges would send it again.
                Assert.Equal(RecordState.Updated, Descriptor(service, missing).RecordState);
                Assert.Equal("missing", Descriptor(service, missing).Entity["name"]);

                // A create as the only pending call.
                service.Context.ChangeStateToUnChange(missing);
                // With the failed record cleared, a single create is the only pending call, and
                // SaveChanges must still call back or the helper's wait fails.
                service.Context.AddRecord(service.Context.GetNewRecord("account"));
                SaveChanges(service);
            }
        }

        [Fact]
        public void SaveRecordSavesOneRecordAndHandsBackTheCallersState()
        {
            using (var service = new Service())
            {
                service.Call(done => service.Context.RetrieveEntityMetadata("account", done));
                var account = service.Context.GetNewRecord("account");
                service.Context.AddRecord(account);
                account["name"] = "one";
                var other = service.Context.GetNewRecord("account");
                service.Context.AddRecord(other);

                Guid seen = Guid.Empty;
                // The wrapper reads account.Id when the callback runs and then passes on to done.
                // This shows that the Id the server assigned is on the record by then.
                var response = service.Call(done => service.Context.SaveRecord(account, "mine", delegate(AsyncCompletedEventArgs e, object o) { seen = account.Id; done(e, o); }));

                Assert.Null(response.Error);
                Assert.Equal("mine", service.State);
                Assert.Equal(seen, Assert.Single(service.Held("account")).Id);
                Assert.Equal(RecordState.UnChanged, Descriptor(service, account).RecordState);
                // Only the record given is saved; the other Added record stays pending.
                Assert.Equal(RecordState.Added, Descriptor(service, other).RecordState);
            }
        }

        [Fact]
        public void RelatedRecordsLoadAndTrackWhatIsAddedOrRemoved()
        {
            using (var service = new Service())
            {
                service.Seed("account", "name", "a", 1);
                service.Seed("contact", "lastname", "c", 2);
                var account = Assert.Single(service.Load(new RecordCollection(service.Context, "account"), "account"));

                // The relationship field of a loaded account is a RecordCollection that can load
                // records itself. The contacts it loads are tracked as UnChanged.
                var contacts = service.Load((RecordCollection)account["contact_customer_accounts"], "contact");
                Assert.Equal(new[] { "c1", "c2" }, contacts.Select(c => c["lastname"]));
                Assert.All(contacts, c => Assert.Equal(RecordState.UnChanged, Descriptor(service, c).RecordState));

                var added = service.Context.GetNewRecord("contact");
                contacts.Add(added);
                added["lastname"] = "c3";
                // Adding to and removing from this collection are both tracked, so one SaveChanges
                // creates c3 and deletes c1.
                contacts.Remove(contacts[0]);
                SaveChanges(service);

                Assert.Equal(new[] { "c2", "c3" }, Held(service, "contact", "lastname"));
                // An unknown entity loads nothing, and LoadCompleted still fires, or Wait would
                // fail the test.
                Assert.Empty(service.Load(new RecordCollection(service.Context, "nosuchentity"), "nosuchentity"));
            }
        }
    }
}
