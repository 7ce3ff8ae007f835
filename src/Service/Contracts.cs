/*
 * Data contracts for the organization service messages: entities as attribute lists, requests and
 * responses as named parameter lists, and the query types. The DataContract namespaces must match
 * the service's XML, since DataContractSerializer reads and writes elements by name and namespace.
 * Entity's indexer and the extension methods give key look-ups over these list-based collections,
 * which keep insertion order and are searched one item at a time.
 */
#pragma warning disable 1591

namespace LANTEBEX.CRM.Service {
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Runtime.Serialization;
    
    
    [DataContract(Namespace="http://schemas.microsoft.com/xrm/2011/Contracts")]
    public class Entity {
        
        [DataMember]
        public AttributeCollection Attributes { get ; set ; }
        
        [DataMember]
        public Guid Id { get ; set ; }
        
        [DataMember]
        public string LogicalName { get ; set ; }
        
        /// <summary>
        /// Reading a name that is not among the attributes throws, since GetItem uses First;
        /// writing replaces the value or adds the attribute.
        /// </summary>
        public object this[string attributeName] {
            get {
                return this.Attributes.GetItem<string, object>(attributeName);
            }
            set {
                this.Attributes.SetItem<string, object>(attributeName, value);
            }
        }
    }
    
    /// <summary>
    /// A list rather than a dictionary, so a key can appear twice; the look-ups below act on the
    /// first match.
    /// </summary>
    [CollectionDataContract(Namespace="http://schemas.microsoft.com/xrm/2011/Contracts")]
    public class AttributeCollection : List<KeyValuePair<string, object>> {
    }
    
    /// <summary>
    /// Same shape as AttributeCollection; requests carry their inputs in it and responses their
    /// outputs, which callers read by name or by position.
    /// </summary>
    [CollectionDataContract(Namespace="http://schemas.microsoft.com/xrm/2011/Contracts")]
    public class ParameterCollection : List<KeyValuePair<string, object>> {
    }
    
    /// <summary>
    /// Look-ups by key over the key/value collections of the contracts.
    /// </summary>
    public static class KeyValuePairCollectionExtensions {
        
        /// <summary>
        /// Keys compare with object.Equals, so string keys match only with the same case.
        /// </summary>
        public static bool ContainsKey<TKey, TValue>(this IList<KeyValuePair<TKey, TValue>> collection, TKey key) {
            return collection.Any(item => object.Equals(item.Key, key));
        }
        
        /// <summary>
        /// Throws InvalidOperationException when no pair has the key; use ContainsKey first where a
        /// key may be absent.
        /// </summary>
        public static TValue GetItem<TKey, TValue>(this IList<KeyValuePair<TKey, TValue>> collection, TKey key) {
            return collection.First(item => object.Equals(item.Key, key)).Value;
        }
        
        public static void SetItem<TKey, TValue>(this IList<KeyValuePair<TKey, TValue>> collection, TKey key, TValue value) {
            KeyValuePair<TKey, TValue> pair = collection.FirstOrDefault(item => object.Equals(item.Key, key));
            // The pair is compared with null and its Value set, so the pair type here is a
            // reference type: an entry already in the list is changed in place, and a missing key
            // appends a new pair at the end.
            if (pair != null) {
                pair.Value = value;
            }
            else {
                collection.Add(new KeyValuePair<TKey, TValue>(key, value));
            }
        }
    }
    
    [DataContract(Namespace="http://schemas.microsoft.com/xrm/2011/Contracts")]
    public class EntityCollection {
        
        [DataMember]
        public ObservableCollection<Entity> Entities { get ; set ; }
        
        /// <summary>
        /// True when the service holds records beyond this page.
        /// </summary>
        [DataMember]
        public bool MoreRecords { get ; set ; }
    }
    
    [DataContract(Namespace="http://schemas.microsoft.com/xrm/2011/Contracts")]
    public class EntityReference {
        
        [DataMember]
        public Guid Id { get ; set ; }
        
        [DataMember]
        public string LogicalName { get ; set ; }
    }
    
    [DataContract(Namespace="http://schemas.microsoft.com/xrm/2011/Contracts")]
    public class OptionSetValue {
        
        [DataMember]
        public int Value { get ; set ; }
    }
    
    [DataContract(Namespace="http://schemas.microsoft.com/xrm/2011/Contracts")]
    public class Money {
        
        [DataMember]
        public decimal Value { get ; set ; }
    }
    
    [DataContract(Namespace="http://schemas.microsoft.com/xrm/2011/Contracts")]
    public class OrganizationRequest {
        
        [DataMember]
        public ParameterCollection Parameters { get ; set ; }
        
        [DataMember]
        public string RequestName { get ; set ; }
    }
    
    [DataContract(Namespace="http://schemas.microsoft.com/xrm/2011/Contracts")]
    public class OrganizationResponse {
        
        [DataMember]
        public ParameterCollection Results { get ; set ; }
    }
    
    /// <summary>
    /// KnownType lets the serializer read and write a QueryExpression or FetchExpression where a
    /// QueryBase or an untyped parameter value is expected; any other subclass would need its own
    /// entry.
    /// </summary>
    [DataContract(Namespace="http://schemas.microsoft.com/xrm/2011/Contracts")]
    [KnownType(typeof(QueryExpression))]
    [KnownType(typeof(FetchExpression))]
    public abstract class QueryBase {
    }
    
    [DataContract(Namespace="http://schemas.microsoft.com/xrm/2011/Contracts")]
    public class QueryExpression : QueryBase {
        
        [DataMember]
        public string EntityName { get ; set ; }
        
        [DataMember]
        public PagingInfo PageInfo { get ; set ; }
    }
    
    [DataContract(Namespace="http://schemas.microsoft.com/xrm/2011/Contracts")]
    public class PagingInfo {
        
        /// <summary>
        /// Count is the page size and PageNumber the page wanted, counting from 1.
        /// </summary>
        [DataMember]
        public int Count { get ; set ; }
        
        [DataMember]
        public int PageNumber { get ; set ; }
    }
    
    /// <summary>
    /// Query holds the fetch XML.
    /// </summary>
    [DataContract(Namespace="http://schemas.microsoft.com/xrm/2011/Contracts")]
    public class FetchExpression : QueryBase {
        
        [DataMember]
        public string Query { get ; set ; }
    }
    
    [DataContract(Namespace="http://schemas.microsoft.com/xrm/2011/Contracts")]
    public class Relationship {
    }
    
    /// <summary>
    /// Flags, so values combine with |: Attributes | Relationships asks for both parts of the
    /// metadata.
    /// </summary>
    [DataContract(Namespace="http://schemas.microsoft.com/xrm/2011/Metadata")]
    [Flags]
    public enum EntityFilters {
        
        [EnumMember]
        Attributes = 2,
        
        [EnumMember]
        Relationships = 8,
    }
}

#pragma warning restore 1591
