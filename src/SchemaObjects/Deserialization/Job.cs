/*
 * Shapes one job for Json.NET, which writes properties in ascending Order: Table, Operation,
 * EnforceQueryOrder, IsMandatory, Record, Records, then BypassOperationIfNotExists. A null
 * IsMandatory, Record or Records is left out of the output, so a job can carry a single record, a
 * list of records, or neither.
 */
using Newtonsoft.Json;

using System.Collections.Generic;

namespace MELDADEX.Central.ObjectFactory.SchemaObjects.Deserialization
{
    public class Job
    {
        [JsonProperty(Order = 2)]
        public int EnforceQueryOrder { get; set; }

        [JsonProperty(Order = 3, NullValueHandling = NullValueHandling.Ignore)]
        public bool? IsMandatory { get; set; }

        [JsonProperty(Order = 1)]
        public JobOperation Operation { get; set; }

        [JsonProperty(Order = 4, NullValueHandling = NullValueHandling.Ignore)]
        public Record Record { get; set; }

        [JsonProperty(Order = 5, NullValueHandling = NullValueHandling.Ignore)]
        public List<Record> Records { get; set; }

        [JsonProperty(Order = 0)]
        public string Table { get; set; }

        [JsonProperty(Order = 6, NullValueHandling = NullValueHandling.Ignore)]
        public bool BypassOperationIfNotExists { get; set; }
    }
}
