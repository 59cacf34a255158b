/*
 * Holds a record's field list and an optional list of find entries; a null Find is omitted, and
 * Find is written before Fields.
 */
using Newtonsoft.Json;

using System.Collections.Generic;

namespace MELDADEX.Central.ObjectFactory.SchemaObjects.Deserialization
{
    public class Record
    {
        [JsonProperty(Order = 1)]
        public List<Field> Fields { get; set; }

        [JsonProperty(Order = 0, NullValueHandling = NullValueHandling.Ignore)]
        public List<RecordFind> Find { get; set; }
    }
}
