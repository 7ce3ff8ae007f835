/*
 * Checks behaviour of EntityContext and QueryExecutor that depends only on a server Uri or on
 * fixed data: one context per server, the service address and security mode built from that Uri,
 * the time zone list, and URL checks.
 */
using System;
using System.Linq;
using System.ServiceModel;
using Xunit;

namespace LANTEBEX.CRM.Tests
{
    public class ContextTests
    {
        [Fact]
        public void GetEntityContextSharesOneContextPerServerAndAddressesItsService()
        {
            // Equal Uris give back the same instance. A Uri that differs only in its scheme counts
            // as another server and gets a context of its own.
            var context = EntityContext.GetEntityContext(new Uri("http://crm.example.com/org"));
            Assert.Same(context, EntityContext.GetEntityContext(new Uri("http://crm.example.com/org")));
            Assert.NotSame(context, EntityContext.GetEntityContext(new Uri("https://crm.example.com/org")));

            // The service path is added after any path the server Uri has, so "/org" becomes
            // "/org/XRMServices/...". The scheme sets the security mode: http gives
            // TransportCredentialOnly and https gives Transport.
            var http = QueryExecutor.CreateService(new Uri("http://crm.example.com"));
            Assert.Equal("http://crm.example.com/XRMServices/2011/Organization.svc/web", http.Endpoint.Address.Uri.AbsoluteUri);
            Assert.Equal(BasicHttpSecurityMode.TransportCredentialOnly, ((BasicHttpBinding)http.Endpoint.Binding).Security.Mode);
            var https = QueryExecutor.CreateService(new Uri("https://crm.example.com/org"));
            Assert.Equal("https://crm.example.com/org/XRMServices/2011/Organization.svc/web", https.Endpoint.Address.Uri.AbsoluteUri);
            Assert.Equal(BasicHttpSecurityMode.Transport, ((BasicHttpBinding)https.Endpoint.Binding).Security.Mode);
        }

        [Fact]
        public void TimezoneSourceFindsEachZoneByItsValue()
        {
            var zones = new EntityContext(new Uri("http://localhost")).TimezoneSource;

            Assert.Equal("(GMT) Greenwich Mean Time : Dublin, Edinburgh, Lisbon, London", zones.Single(z => z.Value == 85).Title);
            // Both counts match only if no two zones share a value, and that is what lets Single
            // find a zone by its value.
            Assert.Equal(zones.Count, zones.Select(z => z.Value).Distinct().Count());
        }

        [Fact]
        public void IsValidUrlAcceptsWebAddressesOnly()
        {
            var context = new EntityContext(new Uri("http://localhost"));

            Assert.True(context.IsValidUrl("https://www.example.com/path?q=1"));
            Assert.True(context.IsValidUrl("www.example.com"));
            // A bare word with no dot fails, and so does an address that ends in a dot. Null must
            // give false rather than throw.
            Assert.False(context.IsValidUrl("example"));
            Assert.False(context.IsValidUrl("http://www.example.com."));
            Assert.False(context.IsValidUrl(null));
        }
    }
}
