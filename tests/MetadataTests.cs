/*
 * Sends metadata requests to the local server through Service.Call, then checks what EntityContext
 * has cached. The tests cover a full load, loads narrowed by EntityFilters that hand their state
 * object back to the callback, a failing entity name, and how a load of every entity and later
 * single loads replace cached entries.
 */
using System;
using System.ComponentModel;
using System.Linq;
using LANTEBEX.CRM.Service;
using Xunit;

namespace LANTEBEX.CRM.Tests
{
    public class MetadataTests
    {
        [Fact]
        public void RetrieveEntityMetadataCachesAttributesAndRelationships()
        {
            using (var service = new Service())
            {
                // With no filter given, attributes and relationships both arrive. The cached entry
                // and the response's EntityMetadata value are the same object.
                var response = service.Call(done => service.Context.RetrieveEntityMetadata("account", done));

                Assert.Null(response.Error);
                var account = service.Context.GetEntityMetadata("account");
                Assert.Same(account, ((ExecuteCompletedEventArgs)response).Result.Results.GetItem<string, object>("EntityMetadata"));
                // Entities is static, so Single expects account to be the only metadata loaded at
                // this point.
                Assert.Single(EntityContext.Entities);
                Assert.Equal(11, account.Attributes.Count);
                Assert.Equal("contact_customer_accounts", Assert.Single(account.OneToManyRelationships).SchemaName);
                Assert.Single(account.ManyToManyRelationships);
                Assert.Empty(account.ManyToOneRelationships);
                Assert.Equal(100, ((StringAttributeMetadata)service.Context.GetAttributeMetadata("account", "name")).MaxLength);
                // An unknown attribute or an uncached entity gives null rather than an exception.
                Assert.Null(service.Context.GetAttributeMetadata("account", "nosuchattribute"));
                Assert.Null(service.Context.GetEntityMetadata("contact"));
            }
        }

        [Fact]
        public void FilteredAndAllMetadataLoadOnlyWhatIsAskedAndHandBackTheState()
        {
            using (var service = new Service())
            {
                var response = service.Call(done => service.Context.RetrieveEntityMetadata("contact", done, EntityFilters.Attributes, "one"));
                Assert.Null(response.Error);
                Assert.Equal("one", service.State);
                var contact = service.Context.GetEntityMetadata("contact");
                Assert.Equal(3, contact.Attributes.Count);
                // An attributes-only load leaves the relationship collections null. That is how a
                // partial entry can be told apart from a complete one.
                Assert.Null(contact.ManyToOneRelationships);

                response = service.Call(done => service.Context.RetrieveAllEntityMetadata(done, EntityFilters.Relationships, "all"));
                Assert.Null(response.Error);
                Assert.Equal("all", service.State);
                Assert.Equal(new[] { "account", "contact" }, EntityContext.Entities.Select(en => en.LogicalName).OrderBy(n => n));
                // After the relationships-only load of every entity, contact no longer has
                // attributes: the cached entry was replaced, not merged.
                Assert.Null(service.Context.GetAttributeMetadata("contact", "lastname"));
                Assert.Single(service.Context.GetEntityMetadata("contact").ManyToOneRelationships);

                // An unknown entity comes back as the response's Error, not as an exception thrown
                // by the call.
                Assert.NotNull(service.Call(done => service.Context.RetrieveEntityMetadata("nosuchentity", done, EntityFilters.Attributes, null)).Error);
            }
        }

        [Fact]
        public void RetrieveAllEntityMetadataReplacesCachedEntries()
        {
            using (var service = new Service())
            {
                Assert.Null(service.Call(done => service.Context.RetrieveEntityMetadata("account", done)).Error);
                Assert.Null(service.Call(done => service.Context.RetrieveAllEntityMetadata(done, EntityFilters.Attributes, null)).Error);
                Assert.Null(service.Call(done => service.Context.RetrieveEntityMetadata("account", done)).Error);

                // Two entries in the server's order show that the last single load replaced
                // account where it stood. It did not append a second account entry.
                Assert.Equal(new[] { "contact", "account" }, EntityContext.Entities.Select(en => en.LogicalName));
                // The later full load brings back the relationships that the attributes-only load
                // had left out.
                Assert.NotNull(service.Context.GetEntityMetadata("account").OneToManyRelationships);
            }
        }
    }
}
