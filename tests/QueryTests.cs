/*
 * Tests the context's query calls against the local server: RetrieveMultiple, FetchData and
 * ExecuteRequest, plus how a repeated retrieve treats a record the context already tracks. Each
 * test seeds records, runs its request through Service.Call and reads the results from
 * ExecuteCompletedEventArgs. Most tests also check that the state object sent with a request
 * reaches the callback.
 */
using System;
using System.Linq;
using System.ServiceModel;
using LANTEBEX.CRM.Service;
using Xunit;

namespace LANTEBEX.CRM.Tests
{
    public class QueryTests
    {
        static string[] Names(System.ComponentModel.AsyncCompletedEventArgs Response, string Attribute)
        {
            // The record collection is expected at result index zero, so this helper fits only
            // responses that put their records there.
            var records = (EntityCollection)((ExecuteCompletedEventArgs)Response).Result.Results[0].Value;
            return records.Entities.Select(en => (string)en[Attribute]).ToArray();
        }

        [Fact]
        public void RetrieveMultipleLoadsIncompleteMetadataFirstAndUsesCompleteMetadataAsCached()
        {
            using (var service = new Service())
            {
                service.Seed("contact", "lastname", "c", 2);
                // Only attributes are loaded here, so contact's cached metadata is incomplete when
                // the query starts.
                service.Call(done => service.Context.RetrieveEntityMetadata("contact", done, EntityFilters.Attributes, null));
                Assert.Null(service.Context.GetEntityMetadata("contact").ManyToOneRelationships);

                // RetrieveMultiple is expected to see the incomplete entry and load full metadata
                // before it queries. Afterwards ManyToOneRelationships is filled.
                var response = service.Call(done => service.Context.RetrieveMultiple(new QueryExpression() { EntityName = "contact" }, "query", done));
                Assert.Equal(new[] { "c1", "c2" }, Names(response, "lastname"));
                Assert.Equal("query", service.State);
                var complete = service.Context.GetEntityMetadata("contact");
                Assert.Single(complete.ManyToOneRelationships);

                service.Call(done => service.Context.RetrieveMultiple(new QueryExpression() { EntityName = "contact" }, null, done));
                // The same instance stays cached, so a query with complete metadata already cached
                // does not reload it.
                Assert.Same(complete, service.Context.GetEntityMetadata("contact"));
            }
        }

        [Fact]
        public void FetchDataAnswersTheFetchXmlsEntity()
        {
            using (var service = new Service())
            {
                service.Seed("account", "name", "a", 1);
                service.Seed("contact", "lastname", "c", 2);

                // The entity name is passed next to the fetch XML, so metadata can be loaded for
                // it. The seeded account shows that only contacts come back.
                var response = service.Call(done => service.Context.FetchData(new FetchExpression() { Query = "<fetch><entity name='contact'><attribute name='lastname'/></entity></fetch>" }, "contact", "fetch", done));

                Assert.Equal(new[] { "c1", "c2" }, Names(response, "lastname"));
                Assert.Equal("fetch", service.State);
                Assert.NotNull(service.Context.GetEntityMetadata("contact"));

                // The metadata request fails first; the query is still sent and answers the callback.
                response = service.Call(done => service.Context.FetchData(new FetchExpression() { Query = "<fetch><entity name='nosuchentity'/></fetch>" }, "nosuchentity", null, done));
                // The fault reaches the callback as the response's Error. The callback runs even
                // though the earlier metadata step failed.
                Assert.IsAssignableFrom<FaultException>(response.Error);
            }
        }

        [Fact]
        public void ExecuteRequestAnswersWithTheResponseOrTheServicesFault()
        {
            using (var service = new Service())
            {
                var request = new OrganizationRequest() { RequestName = "RetrieveEntity", Parameters = new ParameterCollection() };
                request.Parameters.SetItem<string, object>("LogicalName", "account");
                // Eleven attributes, the same count as a full load in the metadata tests, even
                // with the filter set to attributes only.
                request.Parameters.SetItem<string, object>("EntityFilters", EntityFilters.Attributes);

                var response = service.Call(done => service.Context.ExecuteRequest(request, "state", done));
                var account = (EntityMetadata)((ExecuteCompletedEventArgs)response).Result.Results.GetItem<string, object>("EntityMetadata");
                Assert.Equal(11, account.Attributes.Count);
                Assert.Equal("state", service.State);

                request.Parameters.SetItem<string, object>("LogicalName", "nosuchentity");
                // The same request object is sent again with another name. An unknown entity comes
                // back as a FaultException on Error.
                response = service.Call(done => service.Context.ExecuteRequest(request, null, done));
                Assert.IsAssignableFrom<FaultException>(response.Error);
            }
        }

        [Fact]
        public void RetrieveReusesTheTrackedRecordAndRefreshesItOnlyWhenAskedTo()
        {
            using (var service = new Service())
            {
                service.Seed("account", "name", "a", 1);
                var account = Assert.Single(service.Load(new RecordCollection(service.Context, "account"), "account"));
                // This value is changed only on the tracked record; the server still holds a1.
                account["name"] = "local";

                // With ReplaceExistingRecordOnRetrive false, a second retrieve returns the tracked
                // object unchanged, so the local value survives.
                service.Context.ReplaceExistingRecordOnRetrive = false;
                Assert.Same(account, Assert.Single(service.Load(new RecordCollection(service.Context, "account"), "account")));
                Assert.Equal("local", account["name"]);

                // With it set to true, the object stays the same but its fields are overwritten
                // from the server, so the name goes back to a1.
                service.Context.ReplaceExistingRecordOnRetrive = true;
                Assert.Same(account, Assert.Single(service.Load(new RecordCollection(service.Context, "account"), "account")));
                Assert.Equal("a1", account["name"]);
            }
        }
    }
}
