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
                AsyncCompletedEventArgs response = null;
                service.Context.RetrieveEntityMetadata("account", delegate(AsyncCompletedEventArgs e, object o) { response = e; });
                service.Wait(() => response != null);

                Assert.Null(response.Error);
                var account = service.Context.GetEntityMetadata("account");
                Assert.Same(account, ((ExecuteCompletedEventArgs)response).Result.Results.GetItem<string, object>("EntityMetadata"));
                Assert.Single(EntityContext.Entities);
                Assert.Equal(11, account.Attributes.Count);
                Assert.Equal("contact_customer_accounts", Assert.Single(account.OneToManyRelationships).SchemaName);
                Assert.Single(account.ManyToManyRelationships);
                Assert.Empty(account.ManyToOneRelationships);
                Assert.Equal(100, ((StringAttributeMetadata)service.Context.GetAttributeMetadata("account", "name")).MaxLength);
            }
        }

        [Fact]
        public void RetrieveAllEntityMetadataReplacesCachedEntries()
        {
            using (var service = new Service())
            {
                int responses = 0;
                RequestCompleted counted = delegate(AsyncCompletedEventArgs e, object o) { Assert.Null(e.Error); responses++; };
                service.Context.RetrieveEntityMetadata("account", counted);
                service.Wait(() => responses == 1);
                service.Context.RetrieveAllEntityMetadata(counted, EntityFilters.Attributes, null);
                service.Wait(() => responses == 2);
                service.Context.RetrieveEntityMetadata("account", counted);
                service.Wait(() => responses == 3);

                Assert.Equal(new[] { "contact", "account" }, EntityContext.Entities.Select(en => en.LogicalName));
                Assert.NotNull(service.Context.GetEntityMetadata("account").OneToManyRelationships);
            }
        }
    }
}
