// Stand-in for the CRM organization service: the operations, on records kept in memory.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Xml.Linq;
using LANTEBEX.CRM.Service;

namespace CrmServer
{
    [ServiceContract(Name = "IOrganizationService", Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts/Services")]
    public interface IOrganizationServiceOperations
    {
        [OperationContract]
        OrganizationResponse Execute(OrganizationRequest request);

        [OperationContract]
        Guid Create(Entity entity);

        [OperationContract]
        void Update(Entity entity);

        [OperationContract]
        void Delete(string entityName, Guid id);
    }

    public class OrganizationService : IOrganizationServiceOperations
    {
        readonly List<EntityMetadata> metadata;

        /// <summary>
        /// Every record, in the order created.
        /// </summary>
        readonly List<Entity> records = new List<Entity>();

        public OrganizationService(string MetadataFile)
        {
            using (var stream = File.OpenRead(MetadataFile))
                metadata = (List<EntityMetadata>)new DataContractSerializer(typeof(List<EntityMetadata>)).ReadObject(stream);
        }

        public OrganizationResponse Execute(OrganizationRequest request)
        {
            lock (records)
            {
                string name = "EntityMetadata";
                object result;
                // Only these three request names are answered here and any other ends in a fault,
                // where the CRM service handles many more.
                if (request.RequestName == "RetrieveEntity")
                    result = Filter(Metadata((string)request.Parameters.GetItem<string, object>("LogicalName")), request);
                else if (request.RequestName == "RetrieveAllEntities")
                    result = new ObservableCollection<EntityMetadata>(metadata.Select(m => Filter(m, request)));
                else if (request.RequestName == "RetrieveMultiple")
                {
                    name = "EntityCollection";
                    result = RetrieveMultiple((QueryBase)request.Parameters.GetItem<string, object>("Query"));
                }
                else
                    throw new FaultException("Unknown request: " + request.RequestName);

                return new OrganizationResponse() { Results = new ParameterCollection() { new LANTEBEX.CRM.Service.KeyValuePair<string, object>(name, result) } };
            }
        }

        public Guid Create(Entity entity)
        {
            lock (records)
            {
                // Only the entity name is checked, not the attributes; the CRM service rejects
                // attributes its metadata does not define.
                Metadata(entity.LogicalName);
                if (entity.Id == Guid.Empty)
                    entity.Id = Guid.NewGuid();
                records.Add(entity);
                return entity.Id;
            }
        }

        public void Update(Entity entity)
        {
            lock (records)
            {
                var stored = Record(entity.LogicalName, entity.Id);
                foreach (var attribute in entity.Attributes)
                    stored.Attributes.SetItem(attribute.Key, attribute.Value);
            }
        }

        public void Delete(string entityName, Guid id)
        {
            lock (records)
                records.Remove(Record(entityName, id));
        }

        EntityMetadata Metadata(string EntityName)
        {
            var entity = metadata.FirstOrDefault(m => m.LogicalName == EntityName);
            if (entity == null)
                throw new FaultException("Unknown entity: " + EntityName);
            return entity;
        }

        Entity Record(string EntityName, Guid Id)
        {
            Metadata(EntityName);
            var record = records.FirstOrDefault(r => r.LogicalName == EntityName && r.Id == Id);
            if (record == null)
                throw new FaultException("Unknown " + EntityName + " record: " + Id);
            return record;
        }

        /// <summary>
        /// Only the parts that the request's EntityFilters asks for.
        /// </summary>
        static EntityMetadata Filter(EntityMetadata Entity, OrganizationRequest Request)
        {
            var filters = (EntityFilters)Request.Parameters.GetItem<string, object>("EntityFilters");
            bool relationships = (filters & EntityFilters.Relationships) != 0;
            return new EntityMetadata()
            {
                LogicalName = Entity.LogicalName,
                Attributes = (filters & EntityFilters.Attributes) != 0 ? Entity.Attributes : null,
                OneToManyRelationships = relationships ? Entity.OneToManyRelationships : null,
                ManyToOneRelationships = relationships ? Entity.ManyToOneRelationships : null,
                ManyToManyRelationships = relationships ? Entity.ManyToManyRelationships : null
            };
        }

        /// <summary>
        /// A QueryExpression gets the page its PageInfo asks for (pages count from 1; no PageInfo
        /// or a Count of 0 means every record); a FetchExpression gets every record of the entity
        /// its fetch XML names.
        /// </summary>
        EntityCollection RetrieveMultiple(QueryBase Query)
        {
            var expression = Query as QueryExpression;
            // A FetchExpression yields every record of the named entity: filters, attribute lists
            // and ordering in the fetch XML are ignored here, while the CRM service applies them.
            string entityName = expression != null ? expression.EntityName : XElement.Parse(((FetchExpression)Query).Query).Element("entity").Attribute("name").Value;
            Metadata(entityName);
            var all = records.Where(r => r.LogicalName == entityName).ToList();
            var page = all;
            bool more = false;
            if (expression != null && expression.PageInfo != null && expression.PageInfo.Count > 0)
            {
                int skip = Math.Max(expression.PageInfo.PageNumber - 1, 0) * expression.PageInfo.Count;
                page = all.Skip(skip).Take(expression.PageInfo.Count).ToList();
                more = all.Count > skip + expression.PageInfo.Count;
            }
            return new EntityCollection() { Entities = new ObservableCollection<Entity>(page), MoreRecords = more };
        }
    }
}
