/*
 * One entry of Job.Find, built by AddFind with either a SyncGuid or a Lookup. A null Lookup is
 * omitted from JSON, but SyncGuid is a struct and is always written.
 */
using System;
using System.Data.SqlClient;
using System.Linq;

namespace MELDADEX.Central.ObjectFactory.SchemaObjects.Serialization
{
    public class RecordFind
    {
        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public RecordFindLookup Lookup { get; set; }
        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public Guid SyncGuid { get; set; }
    }
}
