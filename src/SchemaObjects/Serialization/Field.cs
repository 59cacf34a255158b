/*
 * One named value of a serialized Job. Job.AddField sets Type to the value's runtime type name,
 * such as "Int32", or to null for null. A null DeltaOperation is left out of JSON.
 */
using System;
using System.Data.SqlClient;

namespace MELDADEX.Central.ObjectFactory.SchemaObjects.Serialization
{
    public class Field
    {
        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string DeltaOperation { get; set; }
        public ForeignValue ForeignValue { get; set; }
        public string Name { get; set; }
        public object Value { get; set; }
        public string Type { get; set; }
        public bool IsPK { get; set; }
    }
}
