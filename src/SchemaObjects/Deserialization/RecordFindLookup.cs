/*
 * Describes a lookup by table, field name and value plus a return string, serialized as FieldName,
 * TableName, Value, Return.
 */
using Newtonsoft.Json;

namespace MELDADEX.Central.ObjectFactory.SchemaObjects.Deserialization
{
    public class RecordFindLookup
    {
        [JsonProperty(Order = 0)]
        public string FieldName { get; set; }

        [JsonProperty(Order = 3)]
        public string Return { get; set; }

        [JsonProperty(Order = 1)]
        public string TableName { get; set; }

        [JsonProperty(Order = 2)]
        public string Value { get; set; }
    }
}
