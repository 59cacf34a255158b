/*
 * Plain data shapes that Json.NET writes and reads for a sync-job payload: a business-object
 * header with its sync job, record fields, foreign-key lookups and global-catalog entries. Each
 * JsonProperty Order fixes where a property appears in the written JSON, so the output layout does
 * not follow declaration order. On Field, most optional members use NullValueHandling.Ignore and
 * drop out of the output when null.
 */
using System;
using Newtonsoft.Json;

namespace MELDADEX.Central.ObjectFactory.SchemaObjects.Deserialization
{
    public class BusinessObject
    {
        /// <summary>
        /// Order 3 places BoName after Version (0), DbVersion (1) and SoftwareVersion (2), and
        /// ahead of SyncJob (4) and Destination (5).
        /// </summary>
        [JsonProperty(Order = 3)]
        public string BoName { get; set; }
        [JsonProperty(Order = 1)]
        public string DbVersion { get; set; }
        [JsonProperty(Order = 2)]
        public string SoftwareVersion { get; set; }
        [JsonProperty(Order = 4)]
        public SyncJob SyncJob { get; set; }
        [JsonProperty(Order = 0)]
        public string Version { get; set; }
        [JsonProperty(Order = 5)]
        public string Destination { get; set; }
    }

    public class Field
    {
        [JsonProperty(Order = 2, NullValueHandling = NullValueHandling.Ignore)]
        public string DeltaOperation { get; set; }
        [JsonProperty(Order = 3, NullValueHandling = NullValueHandling.Ignore)]
        public ForeignValue ForeignKey { get; set; }
        [JsonProperty(Order = 0)]
        public string Name { get; set; }
        /// <summary>
        /// Value is typed object, so it can hold text, a number or null; it is left null when a
        /// ForeignKey takes its place, and is then omitted.
        /// </summary>
        [JsonProperty(Order = 1, NullValueHandling = NullValueHandling.Ignore)]
        public object Value { get; set; }
        [JsonProperty(Order = 4, NullValueHandling = NullValueHandling.Ignore)]
        public string Type { get; set; }
        [JsonProperty(Order = 5, NullValueHandling = NullValueHandling.Ignore)]
        public string DefaultValue { get; set; }

        /// <summary>
        /// IsPK is a non-nullable bool, so Ignore never removes it; every field is written with
        /// true or false.
        /// </summary>
        [JsonProperty(Order = 6, NullValueHandling = NullValueHandling.Ignore)]
        public bool IsPK { get; set; } = false;
    }

    public class ForeignValue
    {
        [JsonProperty(Order = 1)]
        public string Return { get; set; }
        [JsonProperty(Order = 0)]
        public string TableName { get; set; }
        [JsonProperty(Order = 2)]
        public string FieldName { get; set; }
        [JsonProperty(Order = 3)]
        public string FieldValue { get; set; }
    }

    public class GlobalCatalog
    {
        /// <summary>
        /// SyncGuid is a non-nullable Guid and is always written, even when it is all zeros.
        /// </summary>
        [JsonProperty(Order = 0)]
        public Guid SyncGuid { get; set; }
        [JsonProperty(Order = 1)]
        public string TableName { get; set; }
        [JsonProperty(Order = 2)]
        public int StoreId { get; set; }
    }


}
