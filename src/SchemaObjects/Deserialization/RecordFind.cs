/*
 * Pairs a Guid with a lookup, serialized with the Guid first.
 */
using Newtonsoft.Json;

using System;

namespace MELDADEX.Central.ObjectFactory.SchemaObjects.Deserialization
{
    public class RecordFind
    {
        [JsonProperty(Order = 1)]
        public RecordFindLookup Lookup { get; set; }

        [JsonProperty(Order = 0)]
        public Guid SyncGuid { get; set; }
    }
}
