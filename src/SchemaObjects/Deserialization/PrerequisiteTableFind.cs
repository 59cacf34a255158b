/*
 * Names a field and the value to look for in it, with the field defaulting to "SyncGuid". The Guid
 * constructor chains to that default and stores the Guid's string form as Value.
 */
using Newtonsoft.Json;

using System;

namespace MELDADEX.Central.ObjectFactory.SchemaObjects.Deserialization
{
    public class PrerequisiteTableFind
    {
        #region JSON-Properties 

        [JsonProperty(Order = 1)]
        public string Value { get; set; }

        [JsonProperty(Order = 0)]
        public string Field { get; set; }

        #endregion

        public PrerequisiteTableFind()
        {
            Field = "SyncGuid";
        }

        public PrerequisiteTableFind(Guid syncGuid) : this()
        {
            Value = syncGuid.ToString();
        }
    }
}
