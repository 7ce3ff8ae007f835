using System;
using System.Collections.ObjectModel;
using System.Linq;
using LANTEBEX.CRM;
using LANTEBEX.CRM.Service;
using Xunit;

// EntityContext keeps its metadata cache and shared context in static fields.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LANTEBEX.CRM.Tests
{
    public class ValidationTests
    {
        static EntityContext ContextWith(params AttributeMetadata[] Attributes)
        {
            var context = new EntityContext(new Uri("http://localhost"));
            EntityContext.Entities.Add(new EntityMetadata() { LogicalName = "account", Attributes = new ObservableCollection<AttributeMetadata>(Attributes) });
            return context;
        }

        [Fact]
        public void TrackedRecordStoresTypedValueAndRejectsOutOfRange()
        {
            var context = ContextWith(new IntegerAttributeMetadata() { LogicalName = "numberofemployees", MinValue = 0, MaxValue = 100 });
            var record = context.GetNewRecord("account");
            context.AddRecord(record);

            record["numberofemployees"] = "42";

            Assert.Equal(42, record["numberofemployees"]);
            Assert.Equal(42, context.RecordDescriptors.Single(d => d.Record == record).Entity["numberofemployees"]);
            var error = Assert.Throws<Exception>(() => record["numberofemployees"] = 101);
            Assert.Equal("Value Must be a interger with the range Min value: 0 Max value: 100", error.Message);
            Assert.Equal(42, record["numberofemployees"]);
        }
    }
}
