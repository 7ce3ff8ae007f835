/*
 * Tests the type conversion and validation a tracked Record applies when a field is set. The
 * metadata is added by hand to the static cache rather than loaded from a server. TrackedRecord
 * builds a new account on a fresh context and adds it. Rejects checks the exception's message and
 * that the stored value is still the same object. Each test covers a group of attribute types:
 * strings turn into typed values, some empty or unparseable input becomes null, and values outside
 * ranges, lengths or formats throw.
 */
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
            // The entry goes into the shared cache rather than onto this context, which is where
            // GetNewRecord finds account.
            EntityContext.Entities.Add(new EntityMetadata() { LogicalName = "account", Attributes = new ObservableCollection<AttributeMetadata>(Attributes) });
            return context;
        }

        [Fact]
        public void TrackedRecordStoresTypedValueAndRejectsOutOfRange()
        {
            var context = ContextWith(new IntegerAttributeMetadata() { LogicalName = "numberofemployees", MinValue = 0, MaxValue = 100 });
            var record = context.GetNewRecord("account");
            context.AddRecord(record);

            // The string is converted to the attribute's type, so the record and its descriptor's
            // entity both hold the int 42.
            record["numberofemployees"] = "42";

            Assert.Equal(42, record["numberofemployees"]);
            Assert.Equal(42, context.RecordDescriptors.Single(d => d.Record == record).Entity["numberofemployees"]);
            // 101 is above MaxValue 100. The assignment throws and the record keeps 42.
            var error = Assert.Throws<Exception>(() => record["numberofemployees"] = 101);
            Assert.Equal("Value Must be a interger with the range Min value: 0 Max value: 100", error.Message);
            Assert.Equal(42, record["numberofemployees"]);
        }

        static Record TrackedRecord(params AttributeMetadata[] Attributes)
        {
            var context = ContextWith(Attributes);
            var record = context.GetNewRecord("account");
            context.AddRecord(record);
            return record;
        }

        static void Rejects(Record Record, string Field, object Value, string Message)
        {
            var before = Record[Field];
            Assert.Equal(Message, Assert.Throws<Exception>(() => Record[Field] = Value).Message);
            // Same instance, so the failed assignment left the stored object untouched.
            Assert.Same(before, Record[Field]);
        }

        [Fact]
        public void NumbersAreTypedAndKeptInTheirRanges()
        {
            var record = TrackedRecord(
                new DecimalAttributeMetadata() { LogicalName = "exchangerate", MinValue = 0, MaxValue = 100 },
                new DoubleAttributeMetadata() { LogicalName = "latitude", MinValue = -90, MaxValue = 90 },
                new MoneyAttributeMetadata() { LogicalName = "revenue", MinValue = 0, MaxValue = 1000 });

            // The string 3 becomes 3m. A non-number fails with a parse message, and 101m fails
            // with a range message.
            record["exchangerate"] = "3";
            Assert.Equal(3m, record["exchangerate"]);
            Rejects(record, "exchangerate", "x", "please enter a decimal value with in the range0and100");
            Rejects(record, "exchangerate", 101m, "please enter values between0and100");
            record["latitude"] = "-45";
            Assert.Equal(-45.0, record["latitude"]);
            Rejects(record, "latitude", 91.0, "Please enter value between-90and90");
            // A plain string is wrapped as Money with Value 1000. The empty string below clears
            // the field to null.
            record["revenue"] = "1000";
            Assert.Equal(1000m, ((Money)record["revenue"]).Value);
            Rejects(record, "revenue", new Money() { Value = 1001 }, "Please enter value between0and1000");
            record["revenue"] = "";
            Assert.Null(record["revenue"]);
        }

        [Fact]
        public void TextIsKeptToItsLengthAndFormat()
        {
            var record = TrackedRecord(
                new StringAttributeMetadata() { LogicalName = "name", MaxLength = 5 },
                new StringAttributeMetadata() { LogicalName = "emailaddress1", Format = StringFormat.Email },
                new StringAttributeMetadata() { LogicalName = "websiteurl", Format = StringFormat.Url },
                new MemoAttributeMetadata() { LogicalName = "description", MaxLength = 5 });

            // Five characters fits MaxLength 5 and six throw. An empty string clears a string
            // attribute to null, while a memo keeps the empty string.
            record["name"] = "abcde";
            Rejects(record, "name", "abcdef", "Value should not exceed Max length of:5");
            record["name"] = "";
            Assert.Null(record["name"]);
            // The Email and Url formats are checked on every assignment.
            record["emailaddress1"] = "someone@example.com";
            Rejects(record, "emailaddress1", "someone@", "enter valid Email");
            record["websiteurl"] = "http://www.example.com";
            Rejects(record, "websiteurl", "not a url", "enter valid Url");
            record["description"] = "";
            Assert.Equal("", record["description"]);
            Rejects(record, "description", "abcdef", "Value should not exceed Max length of:5");
        }

        [Fact]
        public void ChoicesDatesAndLookupsTakeTheirTypes()
        {
            var record = TrackedRecord(
                new BooleanAttributeMetadata() { LogicalName = "donotemail" },
                new DateTimeAttributeMetadata() { LogicalName = "lastusedincampaign" },
                new LookupAttributeMetadata() { LogicalName = "primarycontactid" },
                new PicklistAttributeMetadata() { LogicalName = "industrycode" });

            // Strings are parsed without regard to case. One that is neither true nor false
            // becomes null, while a non-string such as 5 throws.
            record["donotemail"] = "TRUE";
            Assert.Equal(true, record["donotemail"]);
            record["donotemail"] = "maybe";
            Assert.Null(record["donotemail"]);
            Rejects(record, "donotemail", 5, "Value should be either true or false");
            record["lastusedincampaign"] = "2020-01-02";
            Assert.Equal(new DateTime(2020, 1, 2), record["lastusedincampaign"]);
            // A string that parses to a date is stored as DateTime; one that does not is rejected.
            Rejects(record, "lastusedincampaign", "not a date", "enter valid Date");
            var contact = new EntityReference() { Id = Guid.NewGuid(), LogicalName = "contact" };
            // A lookup keeps the very EntityReference given and refuses anything else.
            record["primarycontactid"] = contact;
            Assert.Same(contact, record["primarycontactid"]);
            Rejects(record, "primarycontactid", "someone", "Selected value should be an EntityReference");
            record["industrycode"] = new OptionSetValue() { Value = 1 };
            // A plain int is wrapped as OptionSetValue, whether the field already holds an option
            // or was set to null.
            record["industrycode"] = 3;
            Assert.Equal(3, ((OptionSetValue)record["industrycode"]).Value);
            record["industrycode"] = null;
            record["industrycode"] = 4;
            Assert.Equal(4, ((OptionSetValue)record["industrycode"]).Value);
        }
    }
}
