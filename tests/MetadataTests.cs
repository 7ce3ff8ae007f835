using System;
using System.ComponentModel;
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
    }
}
