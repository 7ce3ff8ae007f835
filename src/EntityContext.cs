/*
 * Keeps a client-side cache of CRM entity metadata and a change-tracking list of records, and
 * turns the tracked changes into create, update and delete calls through QueryExecutor. Records
 * start being tracked through AddRecord, UpdateRecord or TrackRecordForUpdate, or through Add
 * events of a collection passed to TrackCollection. Each tracked record gets a RecordDescriptor
 * that pairs the Record with an Entity holding only the attribute values to send. A
 * PropertyChanging handler checks and converts each new value against the cached attribute
 * metadata, then copies it into that Entity and moves the descriptor to Updated. Metadata has to
 * be loaded first, because validation, record building and conversion all look it up by logical
 * name. SaveChanges or SaveRecord then sends the pending work and resets each descriptor to
 * UnChanged or drops it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using System.Linq;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Text.RegularExpressions;


namespace LANTEBEX.CRM
{
    using LANTEBEX.CRM.Service;

    /// <summary>
    /// Change tracking, the replace flag and the timezone list belong to each instance, but the
    /// metadata list is static, so every instance reads and writes one shared cache.
    /// </summary>
    public class EntityContext
    {
        /// <summary>
        /// Base address for every QueryExecutor built here, and the value GetEntityContext compares
        /// to decide whether the shared instance can be reused.
        /// </summary>
        Uri _serverUrl;
       /// <summary>
       /// Metadata cache shared by all instances and searched by LogicalName. Every constructor
       /// call replaces it with an empty list, so making a context for another URL discards
       /// metadata loaded for the previous one.
       /// </summary>
       static  List<EntityMetadata> entities;


       /// <summary>
       /// Holds one descriptor per tracked Record. Lookups use SingleOrDefault on the Record
       /// reference, which throws if the same Record is listed twice, and SaveChanges walks the
       /// list in order.
       /// </summary>
       List<RecordDescriptor> recordDescriptors;
        /// <summary>
        /// Read by ConvertEntityToRecord. When true, a Record already tracked for the same entity
        /// Id has its properties rebuilt from the retrieved Entity. When false, that Record is
        /// returned as it is.
        /// </summary>
        bool _replaceExistingRecordOnRetrive = true;


        /// <summary>
        /// Defaults to true. It only affects records that already have a descriptor when new data
        /// arrives.
        /// </summary>
        public bool ReplaceExistingRecordOnRetrive
        {
            get
            {
                return _replaceExistingRecordOnRetrive;
            }
            set
            {
                _replaceExistingRecordOnRetrive = value;
            }
        }


        /// <summary>
        /// Returns the live list, not a copy, so callers can change tracking directly. Replacing
        /// the list through the setter drops every descriptor held by the old one.
        /// </summary>
        public List<RecordDescriptor> RecordDescriptors
        {
            get { return recordDescriptors; }
            set { recordDescriptors = value; }
        }





        /// <summary>
        /// TrackCollection checks this list before it subscribes to a collection's change events.
        /// </summary>
        List<IRecordCollection> trackedCollection;

        /// <summary>
        /// Instance handed out by GetEntityContext. It is replaced whenever a different server URL
        /// is requested.
        /// </summary>
        static EntityContext context;


        /// <summary>
        /// Static accessor for the shared metadata cache. Setting it replaces the cache for every
        /// instance at once.
        /// </summary>
        public static List<EntityMetadata> Entities
        {
            get { return entities; }
            set { entities = value; }
        }
        /// <summary>
        /// Builds the timezone list exposed by TimezoneSource, then stores the server URL and
        /// starts with empty metadata, tracked-collection and descriptor lists.
        /// </summary>
        public EntityContext(Uri ServerUrl)
        {
            // Each entry pairs a display Title with an integer Value. Entries follow the order of
            // their titles, not their values, so finding an entry by Value means searching the
            // list.
            this._timezoneSource = new List<timezone>() 
            {
                new timezone { Title = "(GMT) Casablanca",Value = 84},
                new timezone { Title = "(GMT) Coordinated Universal Time",Value = 92 },
                new timezone { Title = "(GMT) Greenwich Mean Time : Dublin, Edinburgh, Lisbon, London",Value = 85},
                new timezone { Title = "(GMT) Monrovia, Reykjavik",Value = 90},
                new timezone { Title = "(GMT+01:00) Amsterdam, Berlin, Bern, Rome, Stockholm, Vienna",Value = 110 },
                new timezone { Title = "(GMT+01:00) Belgrade, Bratislava, Budapest, Ljubljana, Prague",Value = 95 },
                new timezone { Title = "(GMT+01:00) Brussels, Copenhagen, Madrid, Paris",Value = 105 },
                new timezone { Title = "(GMT+01:00) Sarajevo, Skopje, Warsaw, Zagreb",Value =  100 },
                new timezone { Title = "(GMT+01:00) West Central Africa",Value = 113 },
                new timezone { Title = "(GMT+01:00) Windhoek",Value = 141 },
                new timezone { Title = "(GMT+02:00) Amman",Value = 129 },
                new timezone { Title = "(GMT+02:00) Athens, Bucharest, Istanbul",Value = 130  },
                new timezone { Title = "(GMT+02:00) Beirut",Value = 131 },
                new timezone { Title = "(GMT+02:00) Cairo",Value = 120 },
                new timezone { Title = "(GMT+02:00) Damascus",Value = 133 },
                new timezone { Title = "(GMT+02:00) Harare, Pretoria",Value = 140 },
                new timezone { Title = "(GMT+02:00) Helsinki, Kyiv, Riga, Sofia, Tallinn, Vilnius",Value = 125},
                new timezone { Title = "(GMT+02:00) Jerusalem",Value = 135 },
                new timezone { Title = "(GMT+02:00) Minsk",Value = 115},
                new timezone { Title = "(GMT+03:00) Baghdad",Value = 158 },
                new timezone { Title = "(GMT+03:00) Kuwait, Riyadh",Value = 150 },
                new timezone { Title = "(GMT+03:00) Moscow, St. Petersburg, Volgograd",Value = 145},
                new timezone { Title = "(GMT+03:00) Nairobi",Value = 155 },
                new timezone { Title = "(GMT+03:30) Tehran",Value = 160 },
                new timezone { Title = "(GMT+04:00) Abu Dhabi, Muscat",Value = 165 },
                new timezone { Title = "(GMT+04:00) Baku",Value = 169 },
                new timezone { Title = "(GMT+04:00) Port Louis",Value = 172 },
                new timezone { Title = "(GMT+04:00) Tbilisi",Value = 173},
                new timezone { Title = "(GMT+04:00) Yerevan",Value = 170 },
                new timezone { Title = "(GMT+04:30) Kabul",Value = 175 },
                new timezone { Title = "(GMT+05:00) Ekaterinburg",Value = 180 },
                new timezone { Title = "(GMT+05:00) Islamabad, Karachi",Value = 184 },
                new timezone { Title = "(GMT+05:00) Tashkent",Value = 185 },
                new timezone { Title = "(GMT+05:30) Chennai, Kolkata, Mumbai, New Delhi",Value = 190 },
                new timezone { Title = "(GMT+05:30) Sri Jayawardenepura",Value = 200},
                new timezone { Title = "(GMT+05:45) Kathmandu",Value = 193},
                new timezone { Title = "(GMT+06:00) Astana",Value = 195 },
                new timezone { Title = "(GMT+06:00) Dhaka",Value = 196 },
                new timezone { Title = "(GMT+06:00) Novosibirsk",Value = 201},
                new timezone { Title = "(GMT+06:30) Yangon (Rangoon)",Value = 203},
                new timezone { Title = "(GMT+07:00) Bangkok, Hanoi, Jakarta",Value = 205},
                new timezone { Title = "(GMT+07:00) Krasnoyarsk",Value = 207},
                new timezone { Title = "(GMT+08:00) Beijing, Chongqing, Hong Kong, Urumqi",Value = 210},
                new timezone { Title = "(GMT+08:00) Irkutsk",Value = 227},
                new timezone { Title = "(GMT+08:00) Kuala Lumpur, Singapore",Value = 215},
                new timezone { Title = "(GMT+08:00) Perth",Value = 225},
                new timezone { Title = "(GMT+08:00) Taipei",Value = 220 },
                new timezone { Title = "(GMT+08:00) Ulaanbaatar",Value = 228 },
                new timezone { Title = "(GMT+09:00) Osaka, Sapporo, Tokyo",Value = 235},
                new timezone { Title = "(GMT+09:00) Seoul",Value = 230},
                new timezone { Title = "(GMT+09:00) Yakutsk",Value = 240},
                new timezone { Title = "(GMT+09:30) Adelaide",Value = 250},
                new timezone { Title = "(GMT+09:30) Darwin",Value = 245},
                new timezone { Title = "(GMT+10:00) Brisbane",Value = 260},
                new timezone { Title = "(GMT+10:00) Canberra, Melbourne, Sydney",Value = 255},
                new timezone { Title = "(GMT+10:00) Guam, Port Moresby",Value = 275},
                new timezone { Title = "(GMT+10:00) Hobart",Value = 265},
                new timezone { Title = "(GMT+10:00) Vladivostok",Value = 270},
                new timezone { Title = "(GMT+11:00) Magadan",Value = 281},
                new timezone { Title = "(GMT+11:00) Solomon Is., New Caledonia",Value = 280},
                new timezone { Title = "(GMT+12:00) Auckland, Wellington",Value = 290},
                new timezone { Title = "(GMT+12:00) Coordinated Universal Time+12",Value = 284 },
                new timezone { Title = "(GMT+12:00) Fiji",Value = 285},
                new timezone { Title = "(GMT+12:00) Petropavlovsk-Kamchatsky - Old",Value = 295},
                new timezone { Title = "(GMT+13:00) Nuku'alofa",Value = 300},
                new timezone { Title = "(GMT-01:00) Azores",Value = 80 },
                new timezone { Title = "(GMT-01:00) Cape Verde Is.",Value = 83},
                new timezone { Title = "(GMT-02:00) Coordinated Universal Time-02",Value = 76 },
                new timezone { Title = "(GMT-02:00) Mid-Atlantic",Value = 75 },
                new timezone { Title = "(GMT-03:00) Brasilia",Value = 65 },
                new timezone { Title = "(GMT-03:00) Buenos Aires",Value = 69},
                new timezone { Title = "(GMT-03:00) Cayenne, Fortaleza",Value = 70},
                new timezone { Title = "(GMT-03:00) Greenland",Value = 73},
                new timezone { Title = "(GMT-03:00) Montevideo",Value = 74 },
                new timezone { Title = "(GMT-03:30) Newfoundland",Value = 60 },
                new timezone { Title = "(GMT-04:00) Asuncion",Value = 59 },
                new timezone { Title = "(GMT-04:00) Atlantic Time (Canada)",Value = 50},
                new timezone { Title = "(GMT-04:00) Cuiaba",Value = 58 },
                new timezone { Title = "(GMT-04:00) Georgetown, La Paz, San Juan",Value = 55 },
                new timezone { Title = "(GMT-04:00) Santiago",Value = 56},
                new timezone { Title = "(GMT-04:30) Caracas",Value = 47 },
                new timezone { Title = "(GMT-05:00) Bogota, Lima, Quito",Value = 45},
                new timezone { Title = "(GMT-05:00) Eastern Time (US & Canada)",Value = 35},
                new timezone { Title = "(GMT-05:00) Indiana (East)",Value = 40},
                new timezone { Title = "(GMT-06:00) Central America",Value = 33 },
                new timezone { Title = "(GMT-06:00) Central Time (US & Canada)",Value = 20},
                new timezone { Title = "(GMT-06:00) Guadalajara, Mexico City, Monterrey",Value = 29},
                new timezone { Title = "(GMT-06:00) Saskatchewan",Value = 25},
                new timezone { Title = "(GMT-07:00) Arizona",Value = 15 },
                new timezone { Title = "(GMT-07:00) Chihuahua, La Paz, Mazatlan",Value = 12},
                new timezone { Title = "(GMT-07:00) Mountain Time (US & Canada)",Value = 10},
                new timezone { Title = "(GMT-08:00) Baja California",Value = 5},
                new timezone { Title = "(GMT-08:00) Pacific Time (US & Canada)",Value = 4},
                new timezone { Title = "(GMT-09:00) Alaska",Value = 3 },
                new timezone { Title = "(GMT-10:00) Hawaii",Value = 2 },
                new timezone { Title = "(GMT-11:00) Coordinated Universal Time-11",Value = 6 },
                new timezone { Title = "(GMT-11:00) Samoa",Value = 1 },
                new timezone { Title = "(GMT-12:00) International Date Line West",Value = 0 }
        };

            this._serverUrl = ServerUrl;
            // Assigning the static field here clears the metadata cache for all instances, not
            // just this one.
            entities = new List<EntityMetadata>();
            trackedCollection = new List<IRecordCollection>();
            recordDescriptors = new List<RecordDescriptor>();
        }

        /// <summary>
        /// Returns the shared instance, or creates a new one when there is none or when the URL
        /// differs from the one it was built with.
        /// </summary>
        public static EntityContext GetEntityContext(Uri ServerUrl)
        {
            // Uri overloads != to compare by value, so an equal URL given as a separate object
            // still reuses the instance. A different URL builds a new context, and its constructor
            // empties the metadata cache.
            if (context == null || context._serverUrl != ServerUrl)
                context = new EntityContext(ServerUrl);

            return context;
        }

        /// <summary>
        /// Subscribes this context to the collection's CollectionChanged event, so that adding a
        /// record to the collection tracks it as Added and removing one tracks a delete.
        /// </summary>
        internal void TrackCollection(IRecordCollection Collection)
        {
            if (!trackedCollection.Contains(Collection))
                Collection.CollectionChanged += new NotifyCollectionChangedEventHandler(Collection_CollectionChanged);
        }

        /// <summary>
        /// Maps collection events onto change tracking: Add goes to AddRecord and Remove goes to
        /// DeleteRecord. Only the first item of NewItems or OldItems is handled, and Replace, Move
        /// and Reset actions are ignored.
        /// </summary>
        void Collection_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                // The as cast turns a non-Record item into null before it is passed on.
                AddRecord(e.NewItems[0] as Record);

            }
            else if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                DeleteRecord(e.OldItems[0] as Record);
            }
        }

        /// <summary>
        /// Starts tracking a new record as Added, with an Entity built from its current values. A
        /// record that already has a descriptor is left alone, whatever its state.
        /// </summary>
        public void AddRecord(Record record)
        {
            var rdesc = RecordDescriptors.SingleOrDefault(r => r.Record == record);
            if (rdesc == null)
            {
                Entity entity = new Entity();
                entity.LogicalName = record.EntityName;
                if (entity.Id == Guid.Empty)
                    entity.Id = record.Id;

                entity.Attributes = new AttributeCollection();
                // Metadata for the record's entity has to be cached already. Otherwise
                // entityMetadata is null and the loop below throws.
                var entityMetadata = Entities.FirstOrDefault(en => en.LogicalName == record.EntityName);
                foreach (var property in record.Properties)
                {
                    // Properties with no matching attribute, and properties holding null, are left
                    // out of the Entity. For example, {name: "A", fax: null} with both in the
                    // metadata gives an Entity holding only name.
                    var attribute = entityMetadata.Attributes.FirstOrDefault(a => a.LogicalName == property.Key);
                    if (attribute != null && property.Value != null)
                        entity.Attributes.Add(new KeyValuePair<string, object>(property.Key, property.Value));

                }




                // Added makes SaveChanges and SaveRecord send this Entity as a create.
                var rd = new RecordDescriptor();

                rd.RecordState = RecordState.Added;
                rd.Entity = entity;
                rd.Record = record;
                RecordDescriptors.Add(rd);

                // From here on, every property change on this record goes through validation and
                // is copied into this descriptor's Entity.
                record.PropertyChanging += new PropertyChangingHandler(record_PropertyChanging);


            }
        }


        /// <summary>
        /// Marks a record for saving. An untracked record gets a new descriptor built from all its
        /// attribute values, nulls included, and that descriptor is marked Added, so the next save
        /// sends a create. A tracked Added record stays Added, and any other state becomes Updated.
        /// </summary>
        public void UpdateRecord(Record rec)
        {

            var rdesc = RecordDescriptors.SingleOrDefault(r => r.Record == rec);
            if (rdesc == null)
            {
                Entity entity = new Entity();
                entity.LogicalName = rec.EntityName;
                entity.Id = rec.Id;


                entity.Attributes = new AttributeCollection();

                // As in AddRecord, the entity's metadata has to be cached already, or the
                // attribute lookup throws.
                var entityMetadata = Entities.FirstOrDefault(en => en.LogicalName == rec.EntityName);
                foreach (var property in rec.Properties)
                {
                    var attribute = entityMetadata.Attributes.FirstOrDefault(a => a.LogicalName == property.Key);
                    if (attribute != null)
                        entity.Attributes.Add(new KeyValuePair<string, object>(property.Key, property.Value));
                }


                var rd = new RecordDescriptor();

                rd.RecordState = RecordState.Added;
                rd.Entity = entity;
                rd.Record = rec;
                RecordDescriptors.Add(rd);

                rec.PropertyChanging += new PropertyChangingHandler(record_PropertyChanging);


            }
            else
            {
                // A record not yet created on the server keeps Added, so it is still sent as a
                // create rather than an update.
                if (rdesc != null && rdesc.RecordState == RecordState.Added)
                {

                    return;
                }
                // This also moves a Deleted descriptor back to Updated, which cancels the pending
                // delete.
                rdesc.RecordState = RecordState.Updated;


            }
        }


        /// <summary>
        /// Starts tracking a record that already exists on the server. The new descriptor is
        /// Updated with an empty attribute set, so only values changed after this call are sent.
        /// For a record already tracked, the values collected so far are cleared and its state is
        /// kept.
        /// </summary>
        public void TrackRecordForUpdate(Record rec)
        {
            var rdesc = RecordDescriptors.SingleOrDefault(r => r.Record == rec);
            if (rdesc == null)
            {
                rec.PropertyChanging += new PropertyChangingHandler(record_PropertyChanging);



                var rd = new RecordDescriptor();
                rd.RecordState = RecordState.Updated;
                // The Id comes from the record so that the update is aimed at the existing server
                // entity. LogicalName selects its type.
                rd.Entity = new Entity() { Attributes = new AttributeCollection(), LogicalName = rec.EntityName, Id = rec.Id };
                rd.Record = rec;
                RecordDescriptors.Add(rd);
            }
            else
            {
                //clear the keys.....
                rdesc.Entity.Attributes.Clear();
            }

        }


        /// <summary>
        /// An Added record was never sent, so its descriptor is dropped and no delete call goes
        /// out. Any other tracked record is marked Deleted for the next save, and an untracked
        /// record is ignored.
        /// </summary>
        public void DeleteRecord(Record rec)
        {

            var rdesc = RecordDescriptors.SingleOrDefault(r => r.Record == rec);
            if (rdesc == null)
                return;

            if (rdesc != null && rdesc.RecordState == RecordState.Added)
                RecordDescriptors.Remove(rdesc);
            else
                rdesc.RecordState = RecordState.Deleted;

        }







        /// <summary>
        /// Checks and converts a proposed property value according to the type of its attribute
        /// metadata, and throws an Exception with a message for the user when the value is
        /// rejected. A value equal to the old one returns early, which leaves the descriptor and
        /// RaisePropertyChanged untouched. Otherwise the converted value is written into the
        /// tracked Entity.
        /// </summary>
        void record_PropertyChanging(object sender, PropertyChangingEventArgs e)
        {
            var record = sender as Record;
            // The entity's metadata has to be cached, because the next line dereferences it.
            var entityMetadata = Entities.FirstOrDefault(en => en.LogicalName == record.EntityName);


            var attribute = entityMetadata.Attributes.FirstOrDefault(a => a.LogicalName == e.PropertyName);

            // Properties that are not attributes of the entity skip validation and change tracking
            // altogether.
            if (attribute == null) return;







            // Accepts an int, or anything whose text parses as an int, and stores it as an int
            // within MinValue..MaxValue, both ends included. With Min 0 and Max 100, "42" becomes
            // 42, while "150" and "abc" both throw.
            if (attribute is IntegerAttributeMetadata)
            {
                var att = attribute as IntegerAttributeMetadata;
                if (e.NewValue != null && e.NewValue != (object)"")
                {
                    int val = 0;
                    if (e.NewValue is string)
                    {
                        if (!int.TryParse(e.NewValue.ToString(), out val))
                            throw new Exception("Value Must be a interger with the range Min value: " + att.MinValue+ " Max value: " + att.MaxValue);

                    }
                    else if (e.NewValue is Int32)
                    {
                        val = (Int32)e.NewValue;
                    }
                    else
                    {

                        if (!int.TryParse(e.NewValue.ToString(), out val))
                            throw new Exception("Value Must be a interger with the range Min value: " + att.MinValue + " Max value: " + att.MaxValue);

                    }

                    if (val <= att.MaxValue && val >= att.MinValue)
                    {
                        e.NewValue = val;
                    }
                    else
                    {
                        throw new Exception("Value Must be a interger with the range Min value: " + att.MinValue + " Max value: " + att.MaxValue);
                    }
                }
                else
                {
                    // A null value clears the field without any range check.
                    e.NewValue = null;



                }

                if (e.NewValue != null && e.OldValue != null)
                {
                    try
                    {
                        // The casts throw for values that are not boxed ints. The catch swallows
                        // that, and the code falls through to the reference comparison below.
                        if ((int)e.NewValue == (int)e.OldValue)
                        { return; }
                    }
                    catch
                    {

                    }
                }



                // With object operands, == compares references, so this returns when both values
                // are null.
                if (e.NewValue == e.OldValue)
                    return;


            }
            else if (attribute is PicklistAttributeMetadata)
            {

                // A raw int is wrapped into an OptionSetValue, whether or not an old value exists.
                if (e.NewValue is Int32)
                {
                    // Values that are not ints, including null and an existing OptionSetValue,
                    // pass through without conversion or checks.
                    e.NewValue = new OptionSetValue() { Value = (int)e.NewValue };
                }

                // Options are compared by their Value, so a different OptionSetValue object with
                // the same number counts as no change. This branch has no both-null return, so
                // setting null over null still reaches the tracking step.
                if (e.NewValue != null && e.OldValue != null)
                {
                    try
                    {

                        if (((OptionSetValue)e.NewValue).Value == ((OptionSetValue)e.OldValue).Value)
                        { return; }
                    }
                    catch
                    {

                    }
                }




            }
            else if (attribute is StringAttributeMetadata)
            {
                // Empty text becomes null before the length and format checks, so an empty value
                // clears the field and passes validation.
                if (e.NewValue != null && e.NewValue.ToString() == string.Empty)
                    e.NewValue = null;

                var att = attribute as StringAttributeMetadata;


                // Length is counted on the text form. With MaxLength 10, an 11-character value
                // throws.
                if (e.NewValue != null && e.NewValue.ToString().Length > att.MaxLength)
                {
                    throw new Exception("Value should not exceed Max length of:" + att.MaxLength);
                }


                // Format checks run only for non-empty values. The email pattern is matched
                // without regard to case.
                if (e.NewValue != null && e.NewValue.ToString() != "" && att.Format == StringFormat.Email)
                {

                    if (!Regex.IsMatch(e.NewValue.ToString(),
                    @"^(?(\"")(\""[^\""]+?\""@)|(([0-9a-z]((\.(?!\.))|[-!#\$%&'\*\+/=\?\^`\{\}\|~\w])*)(?<=[0-9a-z])@))(?(\[)(\[(\d{1,3}\.){3}\d{1,3}\])|(([0-9a-z][-\w]*[0-9a-z]*\.)+[a-z0-9]{2,17}))$",
                    RegexOptions.IgnoreCase))
                    {
                        throw new Exception("enter valid Email");

                    }
                }
                if (e.NewValue != null && e.NewValue.ToString() != "" && att.Format == StringFormat.Url)
                {

                    if (!IsValidUrl(e.NewValue.ToString()))
                    {
                        throw new Exception("enter valid Url");

                    }
                }
                if (e.NewValue != null && e.OldValue != null)
                {
                    try
                    {
                        // A non-string value makes the cast throw. The catch falls through to the
                        // reference check below.
                        if ((string)e.NewValue == (string)e.OldValue)
                        { return; }
                    }
                    catch
                    {

                    }
                }
                if (e.NewValue == e.OldValue)
                    return;

            }
            else if (attribute is BooleanAttributeMetadata)
            {
                // bool.Parse accepts "true" or "false" in any case. A null NewValue clears the
                // field. Unparseable strings become null, and other types raise the true or false
                // error.
                try
                {
                    e.NewValue = e.NewValue == null ? (bool?)null : bool.Parse(e.NewValue.ToString());
                }
                catch
                {
                    if (e.NewValue is string)
                        e.NewValue = null;
                    else
                        throw new Exception("Value should be either true or false");
                }

                // After conversion, both sides are bool when they are not null, so equal flags
                // return here without being tracked.
                if (e.NewValue != null && e.OldValue != null)
                {
                    try
                    {
                        if ((bool)e.NewValue == (bool)e.OldValue)
                        { return; }
                    }
                    catch
                    {

                    }
                }
                if (e.NewValue == e.OldValue)
                    return;
            }
            else if (attribute is MemoAttributeMetadata)
            {
                // Memo text is only checked for length. Unlike the string branch, an empty string
                // is kept as it is rather than turned into null.
                var att = attribute as MemoAttributeMetadata;
                if (e.NewValue != null && e.NewValue.ToString().Length > att.MaxLength)
                {
                    throw new Exception("Value should not exceed Max length of:" + att.MaxLength);
                }

                if (e.NewValue != null && e.OldValue != null)
                {
                    try
                    {
                        if ((string)e.NewValue == (string)e.OldValue)
                        { return; }
                    }
                    catch
                    {

                    }
                }
                if (e.NewValue == e.OldValue)
                    return;
            }
            else if (attribute is DecimalAttributeMetadata)
            {
                // Accepts a decimal, or text that decimal.TryParse reads under the current
                // culture, then checks the range with both ends included. With Min 0 and Max 1000,
                // "12.5" becomes 12.5m, while "-1" throws.
                var att = attribute as DecimalAttributeMetadata;
                if (e.NewValue != null && e.NewValue != (object)"")
                {
                    decimal val = 0;
                    if (e.NewValue is decimal)
                    {
                        val = (decimal)e.NewValue;

                    }
                    else
                    {

                        if (!decimal.TryParse(e.NewValue.ToString(), out val))
                            throw new Exception("please enter a decimal value with in the range" + att.MinValue + "and" + att.MaxValue);
                        else
                            e.NewValue = val;

                    }

                    if (val <= att.MaxValue && val >= att.MinValue)
                    {
                        e.NewValue = val;
                    }
                    else
                    {
                        throw new Exception("please enter values between" + att.MinValue + "and" + att.MaxValue);
                    }
                }
                else
                {
                    // Null clears the field without any range check.
                    e.NewValue = null;



                }
                if (e.NewValue != null && e.OldValue != null)
                {
                    try
                    {
                        // A boxed value of another numeric type makes the decimal unboxing throw,
                        // and the catch falls through to the reference check.
                        if ((decimal)e.NewValue == (decimal)e.OldValue)
                        { return; }
                    }
                    catch
                    {

                    }
                }

                if (e.NewValue == e.OldValue)
                    return;



            }
            else if (attribute is DoubleAttributeMetadata)
            {
                // Same pattern as the integer branch, with double. Both bounds are read through
                // .Value, so the metadata has to define MinValue and MaxValue.
                var att = attribute as DoubleAttributeMetadata;
                if (e.NewValue != null && e.NewValue != (object)"")
                {
                    double val = 0;
                    if (e.NewValue is string)
                    {
                        if (!Double.TryParse(e.NewValue.ToString(), out val))
                            throw new Exception("Value Must be a interger with the range Min value: " + att.MinValue + " Max value: " + att.MaxValue);

                    }
                    else if (e.NewValue is Double)
                    {
                        val = (Double)e.NewValue;
                    }
                    else
                    {
                        if (!Double.TryParse(e.NewValue.ToString(), out val))
                            throw new Exception("Value Must be a interger with the range Min value: " + att.MinValue + " Max value: " + att.MaxValue);
                    }

                    // Inclusive range. With bounds 0 and 1, 0.5 is stored as a double, while 1.5
                    // throws.
                    if (val <= att.MaxValue.Value && val >= att.MinValue.Value)
                    {
                        e.NewValue = val;
                    }
                    else
                    {
                        throw new Exception("Please enter value between" + att.MinValue + "and" + att.MaxValue);
                    }
                }
                else
                {
                    e.NewValue = null;
                }

                if (e.NewValue != null && e.OldValue != null)
                {
                    try
                    {
                        if ((double)e.NewValue == (double)e.OldValue)
                        { return; }
                    }
                    catch
                    {

                    }
                }


                if (e.NewValue == e.OldValue)
                    return;
            }
            else if (attribute is MoneyAttributeMetadata)
            {
                // Accepts a Money, or text parsed as a decimal. The amount is checked against the
                // double bounds cast to decimal, and a new Money is always stored. For example,
                // "250" with bounds 0..1000 becomes a Money whose Value is 250.
                var att = attribute as MoneyAttributeMetadata;
                if (e.NewValue != null && e.NewValue != (object)"")
                {
                    decimal val = 0;
                    if (e.NewValue is Money)
                    {
                        val = ((Money)e.NewValue).Value;

                    }
                    else
                    {

                        if (!Decimal.TryParse(e.NewValue.ToString(), out val))
                            throw new Exception("Please enter money value with in the range" + att.MinValue + "and" + att.MaxValue);
                        else
                            e.NewValue = new Money { Value = val };

                    }
                    // Both bounds are read through .Value, so the metadata has to define them.
                    if (val <= (decimal)att.MaxValue.Value && val >= (decimal)att.MinValue.Value)
                    {
                        e.NewValue = new Money { Value = val };
                    }
                    else
                    {
                        throw new Exception("Please enter value between" + att.MinValue + "and" + att.MaxValue);
                    }
                }
                else
                {
                    e.NewValue = null;
                }

                if (e.NewValue != null && e.OldValue != null)
                {
                    try
                    {
                        // Amounts are compared, not Money objects, so a new Money with the same
                        // Value counts as no change.
                        if (((Money)e.NewValue).Value == ((Money)e.OldValue).Value)
                        { return; }
                    }
                    catch
                    {

                    }
                }
                if (e.NewValue == e.OldValue)
                    return;


            }

            else if (attribute is DateTimeAttributeMetadata)
            {
                // Any non-null value, including a DateTime, is converted through its text form
                // with the current culture, so only a parsed DateTime is stored.
                if (e.NewValue != null && e.NewValue != (object)"")
                {
                    DateTime dt;
                    try
                    {
                        // An unparseable text is rejected, so only a DateTime is stored.
                        if (DateTime.TryParse(e.NewValue.ToString(), out dt))
                            e.NewValue = DateTime.Parse(e.NewValue.ToString());
                        else
                            throw new Exception("enter valid Date");
                    }
                    catch (Exception ex)
                    {

                        // Rethrowing a new Exception keeps only the message of the original.
                        throw new Exception(ex.Message);
                    }
                }
                else
                    e.NewValue = null;

                // This branch has no both-null return, so clearing an already empty date still
                // reaches the tracking step.
                if (e.NewValue != null && e.OldValue != null)
                {
                    try
                    {
                        if ((DateTime)e.NewValue == (DateTime)e.OldValue)
                        { return; }
                    }
                    catch
                    {

                    }
                }

            }
            else if (attribute is LookupAttributeMetadata)
            {
                // Only an EntityReference or null is accepted. Two references with the same Id
                // count as no change, whatever their logical name.
                if (!(e.NewValue is EntityReference) && e.NewValue != null)
                {
                    throw new Exception("Selected value should be an EntityReference");
                }

                if (e.NewValue != null && e.OldValue != null)
                {
                    try
                    {
                        if (((EntityReference)e.NewValue).Id == ((EntityReference)e.OldValue).Id)
                        { return; }
                    }
                    catch
                    {

                    }
                }
            }


            // Reached by every value that passed validation and was not found equal to the old
            // one. With no descriptor, nothing is stored and RaisePropertyChanged is not set here,
            // as for a record from GetNewRecord before AddRecord is called.
            var rd = RecordDescriptors.FirstOrDefault(a => a.Record == record);

            if (rd != null)
            {
                // A later value for the same key overwrites an earlier one, so only the final
                // value of each changed attribute is sent.
                if (rd.Entity.Attributes.ContainsKey(e.PropertyName))
                {

                    rd.Entity[e.PropertyName] = e.NewValue;


                }
                else
                {
                    rd.Entity.Attributes.Add(new KeyValuePair<string, object>(e.PropertyName, e.NewValue));
                }

                // Added stays Added and Deleted stays Deleted. Only UnChanged moves to Updated.
                if (rd.RecordState == RecordState.UnChanged)
                    rd.RecordState = RecordState.Updated;

                // Lets the raising Record announce the change. The early returns above skip this.
                e.RaisePropertyChanged = true;


            }






        }



        /// <summary>
        /// Sends any organization request through a new QueryExecutor bound to the server URL.
        /// ObjectState goes along with the request for the callback.
        /// </summary>
        public void ExecuteRequest(OrganizationRequest Request, object ObjectState, RequestCompleted ResponseCompleted)
        {
            QueryExecutor exe = new QueryExecutor(this._serverUrl);
            exe.Execute(Request, ObjectState, ResponseCompleted);
        }


        /// <summary>
        /// Runs a FetchExpression as a RetrieveMultiple request. If the entity's metadata is not
        /// fully cached, it is loaded first, so that ConvertEntityToRecord and validation can find
        /// it.
        /// </summary>
        public void FetchData(FetchExpression Query, string EntityName, object ObjectState, RequestCompleted ResponseCompleted)
        {
            // An entry counts as cached only if it has attributes and all three relationship
            // lists. An entry missing any of them is loaded again through the two-step
            // RetrieveEntityMetadata.
            if (entities.Count(e => (e.LogicalName == EntityName && (e.Attributes != null && e.ManyToManyRelationships != null && e.ManyToOneRelationships != null && e.OneToManyRelationships != null))) == 0)
            {

                // The query is sent from the callback of the metadata load, so it waits until that
                // load has completed.
                RetrieveEntityMetadata(EntityName, delegate(AsyncCompletedEventArgs e, object o)
                {
                    var request = new OrganizationRequest();
                    request.RequestName = "RetrieveMultiple";

                    request.Parameters = new ParameterCollection();

                    // The query object goes in under the "Query" key as it is. Results come back
                    // through ResponseCompleted with ObjectState.
                    request.Parameters.Add(new KeyValuePair<string, object>("Query", Query));



                    QueryExecutor exe = new QueryExecutor(this._serverUrl);
                    exe.Execute(request, ObjectState, ResponseCompleted);


                });
            }
            else
            {
                // With the metadata already cached, the query goes out at once.
                var request = new OrganizationRequest();
                request.RequestName = "RetrieveMultiple";

                request.Parameters = new ParameterCollection();
                request.Parameters.Add(new KeyValuePair<string, object>("Query", Query));

                QueryExecutor exe = new QueryExecutor(this._serverUrl);
                exe.Execute(request, ObjectState, ResponseCompleted);
            }


        }


        /// <summary>
        /// Same flow as FetchData, for a QueryExpression, with the entity name taken from the query
        /// itself.
        /// </summary>
        public void RetrieveMultiple(QueryExpression Query, object ObjectState, RequestCompleted ResponseCompleted)
        {


            // Uses the same completeness test as FetchData, so a partial entry loaded with one
            // filter causes a full reload.
            if (entities.Count(e => (e.LogicalName == Query.EntityName && (e.Attributes != null && e.ManyToManyRelationships != null && e.ManyToOneRelationships != null && e.OneToManyRelationships != null))) == 0)
            {

                // The request is built and sent only after the metadata callback runs.
                RetrieveEntityMetadata(Query.EntityName, delegate(AsyncCompletedEventArgs e, object o)
                {
                    var request = new OrganizationRequest();
                    request.RequestName = "RetrieveMultiple";

                    request.Parameters = new ParameterCollection();

                    request.Parameters.Add(new KeyValuePair<string, object>("Query", Query));



                    QueryExecutor exe = new QueryExecutor(this._serverUrl);
                    exe.Execute(request, ObjectState, ResponseCompleted);


                });
            }
            else
            {
                // Metadata is already complete, so the query is sent directly.
                var request = new OrganizationRequest();
                request.RequestName = "RetrieveMultiple";

                request.Parameters = new ParameterCollection();
                request.Parameters.Add(new KeyValuePair<string, object>("Query", Query));

                QueryExecutor exe = new QueryExecutor(this._serverUrl);
                exe.Execute(request, ObjectState, ResponseCompleted);
            }
        }

        /// <summary>
        /// Fetches metadata in two sequential requests, first attributes and then relationships,
        /// and merges the relationship lists into the first result. Any cached entry for the entity
        /// is replaced. A failed response is handed to ResponseCompleted as it is, and the cache is
        /// left unchanged. A null EntityName returns at once and never calls ResponseCompleted, so
        /// a caller waiting on it never continues.
        /// </summary>
        public void RetrieveEntityMetadata(string EntityName, RequestCompleted ResponseCompleted)
        {
            if (EntityName != null)
            {
                // This first request asks for attributes only. The same object is reused for the
                // relationship request below.
                OrganizationRequest request = new OrganizationRequest() { RequestName = "RetrieveEntity" };

                request.Parameters = new ParameterCollection();

                request.Parameters.Add(new KeyValuePair<string, object>("LogicalName", EntityName));


                request.Parameters.Add(new KeyValuePair<string, object>("MetadataId", Guid.Empty));
                request.Parameters.Add(new KeyValuePair<string, object>("EntityFilters", EntityFilters.Attributes));
                request.Parameters.Add(new KeyValuePair<string, object>("RetrieveAsIfPublished", true));

                // Captured by both callbacks: the first assigns it, and the second adds the
                // relationship lists to it before caching it.
                EntityMetadata entityMetadata = null;

                ExecuteRequest(request, null, delegate(AsyncCompletedEventArgs e, object o)
                {
                    if (e.Error != null) { ResponseCompleted(e, o); return; }
                    entityMetadata = (EntityMetadata)(((ExecuteCompletedEventArgs)e).Result.Results.GetItem<string, object>("EntityMetadata"));
                    // Replacing Parameters on the same request keeps the RetrieveEntity name and
                    // switches the filter to Relationships.
                    request.Parameters = new ParameterCollection();

                    request.Parameters.Add(new KeyValuePair<string, object>("LogicalName", EntityName));

                    request.Parameters.Add(new KeyValuePair<string, object>("MetadataId", Guid.Empty));
                    request.Parameters.Add(new KeyValuePair<string, object>("EntityFilters", EntityFilters.Relationships));
                    request.Parameters.Add(new KeyValuePair<string, object>("RetrieveAsIfPublished", true));

                    ExecuteRequest(request, null, delegate(AsyncCompletedEventArgs e1, object o1)
                    {
                        if (e1.Error != null) { ResponseCompleted(e1, o1); return; }
                        // Only the three relationship lists are taken from the second result. The
                        // attributes stay as the first request loaded them.
                        entityMetadata.OneToManyRelationships = ((EntityMetadata)(((ExecuteCompletedEventArgs)e1).Result.Results.GetItem<string, object>("EntityMetadata"))).OneToManyRelationships;
                        entityMetadata.ManyToManyRelationships = ((EntityMetadata)(((ExecuteCompletedEventArgs)e1).Result.Results.GetItem<string, object>("EntityMetadata"))).ManyToManyRelationships;
                        entityMetadata.ManyToOneRelationships = ((EntityMetadata)(((ExecuteCompletedEventArgs)e1).Result.Results.GetItem<string, object>("EntityMetadata"))).ManyToOneRelationships;

                        // Count and then SingleOrDefault keep at most one entry per name, which
                        // the SingleOrDefault lookup relies on.
                        if (Entities.Count(en => en.LogicalName == EntityName) == 0)
                        {
                            Entities.Add(entityMetadata);

                        }
                        else
                        {

                            Entities.Remove(Entities.SingleOrDefault(en => en.LogicalName == EntityName));
                            Entities.Add(entityMetadata);


                        }
                        ((ExecuteCompletedEventArgs)e1).Result.Results.SetItem<string, object>("EntityMetadata", entityMetadata);
                        // The caller gets the second response, whose EntityMetadata was replaced
                        // just above by the merged object.
                        ResponseCompleted(e1, o1);


                    });


                });
            }

        }


        /// <summary>
        /// Single-request variant with a filter and state chosen by the caller. The result is
        /// cached only when no entry of that name exists, so an existing entry is kept even if this
        /// call returned more. ResponseCompleted receives the fetched result either way.
        /// </summary>
        public void RetrieveEntityMetadata(string EntityName, RequestCompleted ResponseCompleted, EntityFilters Filter, object ObjectState)
        {
            OrganizationRequest request = new OrganizationRequest() { RequestName = "RetrieveEntity" };

            request.Parameters = new ParameterCollection();

            request.Parameters.Add(new KeyValuePair<string, object>("LogicalName", EntityName));


            request.Parameters.Add(new KeyValuePair<string, object>("MetadataId", Guid.Empty));
            request.Parameters.Add(new KeyValuePair<string, object>("EntityFilters", Filter));
            request.Parameters.Add(new KeyValuePair<string, object>("RetrieveAsIfPublished", true));

            ExecuteRequest(request, ObjectState, delegate(AsyncCompletedEventArgs e, object o)
            {
                // On error, the response goes straight to the caller and nothing is cached.
                if (e.Error != null) { ResponseCompleted(e, o); return; }
                var entityMetadata = (EntityMetadata)(((ExecuteCompletedEventArgs)e).Result.Results.GetItem<string, object>("EntityMetadata"));

                if (Entities.Count(en => en.LogicalName == EntityName) == 0)
                    Entities.Add(entityMetadata);




                ResponseCompleted(e, o);


            });



        }

        /// <summary>
        /// Each entity loaded replaces the cached entry of the same name, so that one entry exists
        /// per entity, as the SingleOrDefault lookups by name require.
        /// </summary>
        public void RetrieveAllEntityMetadata(RequestCompleted ResponseCompleted, EntityFilters Filter, object ObjectState)
        {
            OrganizationRequest request = new OrganizationRequest() { RequestName = "RetrieveAllEntities" };

            request.Parameters = new ParameterCollection();

            // No LogicalName is given, so the request covers all entities, with the filter applied
            // to each.
            request.Parameters.Add(new KeyValuePair<string, object>("EntityFilters", Filter));

            request.Parameters.Add(new KeyValuePair<string, object>("RetrieveAsIfPublished", true));

            ExecuteRequest(request, ObjectState, delegate(AsyncCompletedEventArgs e, object o)
            {
                if (e.Error != null) { ResponseCompleted(e, o); return; }
                // The result is cast to an ObservableCollection. Any other collection type makes
                // the cast throw inside the callback.
                var entityMetadata = (ObservableCollection<EntityMetadata>)(((ExecuteCompletedEventArgs)e).Result.Results.GetItem<string, object>("EntityMetadata"));

                foreach (var en in entityMetadata)
                {


                    Entities.RemoveAll(cached => cached.LogicalName == en.LogicalName);
                    Entities.Add(en);

                }



                // Called once, after the whole cache has been updated.
                ResponseCompleted(e, o);


            });

        }


        /// <summary>
        /// Turns a retrieved Entity into a Record whose properties cover every cached attribute,
        /// plus a RecordCollection for each relationship. If a tracked Record has the same entity
        /// Id, that Record is reused, so one server entity maps to one Record object.
        /// </summary>
        internal Record ConvertEntityToRecord(Entity entity)
        {

            Record rec = new Record();
            // Reuse is decided by Id alone, not by the entity name.
            if (RecordDescriptors.Count(rd => rd.Entity.Id == entity.Id) > 0)
            {
                rec = RecordDescriptors.First(rd => rd.Entity.Id == entity.Id).Record;

                // With replacement turned off, a tracked Record keeps its current, possibly edited
                // values.
                if (!_replaceExistingRecordOnRetrive)
                    return rec;
            }


            rec.EntityName = entity.LogicalName;
            rec.Id = entity.Id;
            // Clearing first removes properties the metadata no longer lists from a reused Record.
            rec.Properties.Clear();
            // The entity's metadata has to be cached. FirstOrDefault returns null otherwise, and
            // the next line throws.
            var entityMetadata = Entities.FirstOrDefault(e => e.LogicalName == entity.LogicalName);
            if (entityMetadata.Attributes != null)
            {
                foreach (var attribute in entityMetadata.Attributes)
                {

                    // Every attribute becomes a property, with null where the Entity has no value.
                    // If the metadata lists name and revenue and the Entity holds only name, the
                    // Record gets name with its value and revenue as null.
                    if (entity.Attributes.ContainsKey(attribute.LogicalName))
                    {
                        rec.Properties.Add(new System.Collections.Generic.KeyValuePair<string, object>(attribute.LogicalName, entity[attribute.LogicalName]));

                    }
                    else
                        rec.Properties.Add(new System.Collections.Generic.KeyValuePair<string, object>(attribute.LogicalName, null));


                }
            }

            if (entityMetadata.OneToManyRelationships != null)
                foreach (var onetomany in entityMetadata.OneToManyRelationships)
                {
                    if (rec.Properties.ContainsKey(onetomany.SchemaName))
                    {


                        // A relationship's SchemaName gets a new RecordCollection for the entity
                        // on the other side: ReferencingEntity for one-to-many, ReferencedEntity
                        // for many-to-one. Any collection the reused Record held is replaced.
                        rec.Properties[onetomany.SchemaName] = new RecordCollection(this, onetomany.ReferencingEntity);
                    }
                    else
                        rec.Properties.Add(new System.Collections.Generic.KeyValuePair<string, object>(onetomany.SchemaName, new RecordCollection(this, onetomany.ReferencingEntity)));

                }

            if (entityMetadata.ManyToOneRelationships != null)
                foreach (var manytoone in entityMetadata.ManyToOneRelationships)
                {
                    if (rec.Properties.ContainsKey(manytoone.SchemaName))
                    {


                        rec.Properties[manytoone.SchemaName] = new RecordCollection(this, manytoone.ReferencedEntity);
                    }
                    else
                        rec.Properties.Add(new System.Collections.Generic.KeyValuePair<string, object>(manytoone.SchemaName, new RecordCollection(this, manytoone.ReferencedEntity)));

                }





            // The returned Record gets no PropertyChanging subscription here, and no descriptor is
            // created or changed.
            return rec;
        }


        /// <summary>
        /// Builds an untracked Record with every cached attribute set to null and a
        /// RecordCollection for each many-to-one relationship. One-to-many relationships are not
        /// added here. The entity's metadata has to be cached, or the access to Attributes throws.
        /// </summary>
        public Record GetNewRecord(string EntityName, bool AddValidation = false)
        {
            Record rec = new Record();


            rec.EntityName = EntityName;
            var entityMetadata = Entities.FirstOrDefault(e => e.LogicalName == EntityName);
            if (entityMetadata.Attributes != null)
            {
                foreach (var attribute in entityMetadata.Attributes)
                {
                    rec.Properties.Add(new System.Collections.Generic.KeyValuePair<string, object>(attribute.LogicalName, null));


                }
            }
            if (entityMetadata.ManyToOneRelationships != null)
            {
                foreach (var manytoone in entityMetadata.ManyToOneRelationships)
                {
                    rec.Properties.Add(new System.Collections.Generic.KeyValuePair<string, object>(manytoone.SchemaName, new RecordCollection(this, manytoone.ReferencedEntity)));

                }

            }

            // With AddValidation, values are checked as they are set, but the handler stores
            // changes only once AddRecord has given the record a descriptor.
            if (AddValidation)
                rec.PropertyChanging += new PropertyChangingHandler(record_PropertyChanging);


            return rec;
        }

        /// <summary>
        /// Sends one server call per changed descriptor and invokes ResponseCompleted once, after
        /// the pending count returns to zero, with every response keyed by its event args. If nothing
        /// changed, the callback never fires. Callbacks are assumed to run after this loop
        /// finishes. If one completed synchronously, pending could reach zero early and the callback
        /// would fire more than once.
        /// </summary>
        public void SaveChanges(SaveChangesCompleted ResponseCompleted = null)
        {
            try
            {


                // Update and delete each share one callback, created when first needed, because
                // the descriptor comes back as the state argument. Each create gets its own
                // closure.
                RequestCompleted onupdateCompleted = null;
                RequestCompleted ondeleteCompleted = null;

                // Counts requests still in flight. Every callback shares it through the closure.
                int pending = 0;
                // Collects each response with its state for the final callback. The keys are the
                // event-args objects.
                Dictionary<AsyncCompletedEventArgs, object> returnArgs = new Dictionary<AsyncCompletedEventArgs, object>();
                foreach (var rcrdDesc in RecordDescriptors)
                {
                    QueryExecutor exe = new QueryExecutor(this._serverUrl);
                    if (rcrdDesc.RecordState == RecordState.UnChanged)
                    {
                        // UnChanged descriptors send nothing and do not count as pending.
                        continue;
                    }
                    else if (rcrdDesc.RecordState == RecordState.Added)
                    {
                        pending++;
                        exe.CreateEntity(rcrdDesc.Entity, rcrdDesc, delegate(AsyncCompletedEventArgs e1, object o1)
                        {
                            pending--;
                            returnArgs.Add(e1, o1);
                            if (e1.Error == null)
                            {
                                // The state is reset first, which clears the sent attributes. The
                                // server-assigned Id is then copied to both the Record and the
                                // Entity, so later updates and deletes are aimed at it. On failure
                                // the descriptor stays Added and the next save sends it again.
                                ChangeStateToUnChange((o1 as RecordDescriptor).Record);
                                var obj = e1 as CreateCompletedEventArgs;
                                (o1 as RecordDescriptor).Record.Id = obj.Result;
                                (o1 as RecordDescriptor).Entity.Id = obj.Result;
                            }
                            // The caller's completion runs once every record has its new state.
                            if (ResponseCompleted != null && pending == 0)
                                ResponseCompleted(returnArgs);
                        });
                    }
                    else if (rcrdDesc.RecordState == RecordState.Updated)
                    {
                        pending++;

                        if (onupdateCompleted == null)
                        {
                            onupdateCompleted = new RequestCompleted(delegate(AsyncCompletedEventArgs e1, object o1)
                            {
                                pending--;
                                returnArgs.Add(e1, o1);
                                if (e1.Error == null)
                                    ChangeStateToUnChange((o1 as RecordDescriptor).Record);
                                if (ResponseCompleted != null && pending == 0)
                                    ResponseCompleted(returnArgs);
                            });
                        }
                        exe.UpdateEntity(rcrdDesc.Entity, rcrdDesc, onupdateCompleted);
                    }
                    else if (rcrdDesc.RecordState == RecordState.Deleted)
                    {
                        pending++;
                        if (ondeleteCompleted == null)
                        {
                            ondeleteCompleted = new RequestCompleted(delegate(AsyncCompletedEventArgs e1, object o1)
                            {
                                pending--;
                                returnArgs.Add(e1, o1);
                                if (e1.Error == null)
                                    RecordDescriptors.Remove(o1 as RecordDescriptor);
                                if (ResponseCompleted != null && pending == 0)
                                    ResponseCompleted(returnArgs);
                            });
                        }
                        exe.DeleteEntity(rcrdDesc.Entity, rcrdDesc, ondeleteCompleted);
                    }


                }
            }
            catch (Exception e)
            {
                // Exceptions thrown while the requests are being sent are shown in a message box
                // rather than passed to the caller.
                MessageBox.Show(e.Message);
            }
        }

        /// <summary>
        /// Saves one tracked record the same way as SaveChanges, but ResponseCompleted gets the
        /// caller's objectState rather than the descriptor. An untracked or UnChanged record sends
        /// nothing, and the callback is never called.
        /// </summary>
        public void SaveRecord(Record rec, object objectState, RequestCompleted ResponseCompleted = null)
        {


            QueryExecutor exe = new QueryExecutor(this._serverUrl);




            var rd = RecordDescriptors.SingleOrDefault(r => r.Record == rec);
            if (rd == null)
                return;

            if (rd != null && rd.RecordState == RecordState.Added)
            {
                exe.CreateEntity(rd.Entity, rd, delegate(AsyncCompletedEventArgs e1, object o1)
                {
                    if (e1.Error == null)
                    {
                        ChangeStateToUnChange((o1 as RecordDescriptor).Record);
                        var obj = e1 as CreateCompletedEventArgs;
                        // The captured rd is updated directly. It is the same descriptor passed as
                        // state.
                        rd.Record.Id = obj.Result;
                        rd.Entity.Id = obj.Result;
                    }
                    if (ResponseCompleted != null) ResponseCompleted(e1, objectState);
                });
            }
            else if (rd.RecordState == RecordState.Updated)
            {
                exe.UpdateEntity(rd.Entity, rd, delegate(AsyncCompletedEventArgs e1, object o1)
                {
                    if (e1.Error == null) ChangeStateToUnChange((o1 as RecordDescriptor).Record);
                    if (ResponseCompleted != null) ResponseCompleted(e1, objectState);
                });
            }
            else if (rd.RecordState == RecordState.Deleted)
            {
                exe.DeleteEntity(rd.Entity, rd, delegate(AsyncCompletedEventArgs e1, object o1)
                {
                    // Only a successful delete stops tracking. After a failure the record stays
                    // Deleted.
                    if (e1.Error == null) RecordDescriptors.Remove(o1 as RecordDescriptor);
                    if (ResponseCompleted != null) ResponseCompleted(e1, objectState);
                });
            }
        }

 




        /// <summary>
        /// Marks a tracked record as saved: its state becomes UnChanged and its pending attribute
        /// values are cleared, so later saves send nothing for it until a property changes again.
        /// Untracked records are ignored.
        /// </summary>
        public void ChangeStateToUnChange(Record record)
        {
            var rd = RecordDescriptors.SingleOrDefault(r => r.Record == record);
            if (rd == null)
                return;

            rd.RecordState = RecordState.UnChanged;

            rd.Entity.Attributes.Clear();



        }

        /// <summary>
        /// Returns null when the entity is not cached or has no attribute list. SingleOrDefault
        /// throws if two attributes share the name.
        /// </summary>
        public AttributeMetadata GetAttributeMetadata(string EntityName, string AttributeName)
        {
            if (Entities.Count(e => e.LogicalName == EntityName) != 0)
            {
                EntityMetadata emd = Entities.First(e => e.LogicalName == EntityName);
                if (emd.Attributes != null)
                    return emd.Attributes.SingleOrDefault(a => a.LogicalName == AttributeName);
                else return null;

            }
            return null;

        }

        /// <summary>
        /// Returns the first cached entry with that name, or null when none is cached.
        /// </summary>
        public EntityMetadata GetEntityMetadata(string EntityName)
        {
            if (Entities.Count(e => e.LogicalName == EntityName) != 0)
            {
                return Entities.First(e => e.LogicalName == EntityName);

            }
            return null;
        }

        /// <summary>
        /// Title and Value pair used for the entries of TimezoneSource.
        /// </summary>
        public class timezone
        {
            private string _title;

            public string Title
            {
                get { return _title; }
                set { _title = value; }
            }
            private int _value;

            public int Value
            {
                get { return _value; }
                set { _value = value; }
            }
        }


        /// <summary>
        /// Filled by the constructor. The setter replaces the whole list.
        /// </summary>
        private List<timezone> _timezoneSource;

        public List<timezone> TimezoneSource
        {
            get { return _timezoneSource; }
            set { _timezoneSource = value; }
        }


        public bool IsValidUrl(string urlToValidate)
        {
            try
            {
                return Regex.IsMatch(urlToValidate, @"^(http|https|ftp)\://[a-zA-Z0-9\-\.]+\.[a-zA-Z]{2,3}(:[a-zA-Z0-9]*)?/?([a-zA-Z0-9\-\._\?\,\'/\\\+&amp;%\$#\=~])*[^\.\,\)\(\s]$", RegexOptions.IgnoreCase)
                    || Regex.IsMatch(urlToValidate, @"^(www).[a-zA-Z0-9\-\.]+\.[a-zA-Z]{2,3}(:[a-zA-Z0-9]*)?/?([a-zA-Z0-9\-\._\?\,\'/\\\+&amp;%\$#\=~])*[^\.\,\)\(\s]$", RegexOptions.IgnoreCase);

            }


            catch
            {
                // Regex.IsMatch throws on null input, so a null URL returns false here.
                return false;
            }


        }





    }
}
