/*
 * Pairs a job Guid with its Jobs container, and the Guid is written first.
 */
using Newtonsoft.Json;

using System;

namespace MELDADEX.Central.ObjectFactory.SchemaObjects.Deserialization
{
    public class SyncJob
    {
        [JsonProperty(Order = 0)]
        public Guid JobId { get; set; }

        [JsonProperty(Order = 1)]
        public Jobs Jobs { get; set; }
    }
}
