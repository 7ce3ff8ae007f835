/*
 * Data contracts for the entity metadata the service returns: an entity's attributes and its
 * relationships. Attributes arrive as the typed subclasses listed with KnownType, so a caller
 * finds an attribute's limits by testing its runtime type, such as IntegerAttributeMetadata for
 * MinValue and MaxValue. Members that a response leaves out stay null after deserialization, which
 * is how an entity retrieved with only some EntityFilters shows the parts it lacks.
 */
#pragma warning disable 1591

namespace LANTEBEX.CRM.Service {
    using System.Collections.ObjectModel;
    using System.Runtime.Serialization;
    
    
    [DataContract(Namespace="http://schemas.microsoft.com/xrm/2011/Metadata")]
    public class EntityMetadata {
        
        /// <summary>
        /// Null when the response carries no attributes; each item may be one of the subclasses
        /// below.
        /// </summary>
        [DataMember]
        public ObservableCollection<AttributeMetadata> Attributes { get ; set ; }
        
        [DataMember]
        public string LogicalName { get ; set ; }
        
        [DataMember]
        public ObservableCollection<ManyToManyRelationshipMetadata> ManyToManyRelationships { get ; set ; }
        
        /// <summary>
        /// ManyToOne relationships use the one-to-many type too, seen from the referencing side.
        /// </summary>
        [DataMember]
        public ObservableCollection<OneToManyRelationshipMetadata> ManyToOneRelationships { get ; set ; }
        
        [DataMember]
        public ObservableCollection<OneToManyRelationshipMetadata> OneToManyRelationships { get ; set ; }
    }
    
    /// <summary>
    /// Every subclass the serializer is to build must be listed; an attribute of an unlisted type
    /// in a response makes deserialization fail.
    /// </summary>
    [DataContract(Namespace="http://schemas.microsoft.com/xrm/2011/Metadata")]
    [KnownType(typeof(IntegerAttributeMetadata))]
    [KnownType(typeof(DecimalAttributeMetadata))]
    [KnownType(typeof(DoubleAttributeMetadata))]
    [KnownType(typeof(MoneyAttributeMetadata))]
    [KnownType(typeof(StringAttributeMetadata))]
    [KnownType(typeof(MemoAttributeMetadata))]
    [KnownType(typeof(BooleanAttributeMetadata))]
    [KnownType(typeof(DateTimeAttributeMetadata))]
    [KnownType(typeof(PicklistAttributeMetadata))]
    [KnownType(typeof(LookupAttributeMetadata))]
    public class AttributeMetadata {
        
        [DataMember]
        public string LogicalName { get ; set ; }
    }
    
    [DataContract(Namespace="http://schemas.microsoft.com/xrm/2011/Metadata")]
    public class IntegerAttributeMetadata : AttributeMetadata {
        
        /// <summary>
        /// Null means the metadata gives no bound on that side.
        /// </summary>
        [DataMember]
        public int? MaxValue { get ; set ; }
        
        [DataMember]
        public int? MinValue { get ; set ; }
    }
    
    [DataContract(Namespace="http://schemas.microsoft.com/xrm/2011/Metadata")]
    public class DecimalAttributeMetadata : AttributeMetadata {
        
        [DataMember]
        public decimal? MaxValue { get ; set ; }
        
        [DataMember]
        public decimal? MinValue { get ; set ; }
    }
    
    [DataContract(Namespace="http://schemas.microsoft.com/xrm/2011/Metadata")]
    public class DoubleAttributeMetadata : AttributeMetadata {
        
        [DataMember]
        public double? MaxValue { get ; set ; }
        
        [DataMember]
        public double? MinValue { get ; set ; }
    }
    
    /// <summary>
    /// These limits are doubles although Money holds a decimal, so comparing a value against them
    /// needs a conversion.
    /// </summary>
    [DataContract(Namespace="http://schemas.microsoft.com/xrm/2011/Metadata")]
    public class MoneyAttributeMetadata : AttributeMetadata {
        
        [DataMember]
        public double? MaxValue { get ; set ; }
        
        [DataMember]
        public double? MinValue { get ; set ; }
    }
    
    [DataContract(Namespace="http://schemas.microsoft.com/xrm/2011/Metadata")]
    public class StringAttributeMetadata : AttributeMetadata {
        
        /// <summary>
        /// Null when the metadata names no format for the text.
        /// </summary>
        [DataMember]
        public StringFormat? Format { get ; set ; }
        
        /// <summary>
        /// The most characters the text may hold; null when no limit is given.
        /// </summary>
        [DataMember]
        public int? MaxLength { get ; set ; }
    }
    
    [DataContract(Namespace="http://schemas.microsoft.com/xrm/2011/Metadata")]
    public enum StringFormat {
        
        [EnumMember]
        Email,
        
        [EnumMember]
        Url,
    }
    
    [DataContract(Namespace="http://schemas.microsoft.com/xrm/2011/Metadata")]
    public class MemoAttributeMetadata : AttributeMetadata {
        
        [DataMember]
        public int? MaxLength { get ; set ; }
    }
    
    [DataContract(Namespace="http://schemas.microsoft.com/xrm/2011/Metadata")]
    public class BooleanAttributeMetadata : AttributeMetadata {
    }
    
    [DataContract(Namespace="http://schemas.microsoft.com/xrm/2011/Metadata")]
    public class DateTimeAttributeMetadata : AttributeMetadata {
    }
    
    [DataContract(Namespace="http://schemas.microsoft.com/xrm/2011/Metadata")]
    public class PicklistAttributeMetadata : AttributeMetadata {
    }
    
    [DataContract(Namespace="http://schemas.microsoft.com/xrm/2011/Metadata")]
    public class LookupAttributeMetadata : AttributeMetadata {
    }
    
    /// <summary>
    /// One relationship between a referenced entity, the one side, and a referencing entity, the
    /// many side that holds the lookup.
    /// </summary>
    [DataContract(Namespace="http://schemas.microsoft.com/xrm/2011/Metadata")]
    public class OneToManyRelationshipMetadata {
        
        [DataMember]
        public string ReferencedEntity { get ; set ; }
        
        [DataMember]
        public string ReferencingEntity { get ; set ; }
        
        /// <summary>
        /// The relationship's own name, distinct from either entity name.
        /// </summary>
        [DataMember]
        public string SchemaName { get ; set ; }
    }
    
    [DataContract(Namespace="http://schemas.microsoft.com/xrm/2011/Metadata")]
    public class ManyToManyRelationshipMetadata {
    }
}

#pragma warning restore 1591
