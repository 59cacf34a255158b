/*
 * Pairs a parent and a target, each given as a Guid and a table name, and serializes them in this
 * order: parent Guid, parent table, target Guid, target table.
 */
using Newtonsoft.Json;

using System;

namespace MELDADEX.Central.ObjectFactory.SchemaObjects.Deserialization
{
    public class OtherStoresGlobalCatalog
    {
        [JsonProperty(Order = 0)]
        public Guid ParentSyncGuid { get; set; }

        [JsonProperty(Order = 1)]
        public string ParentTableName { get; set; }

        [JsonProperty(Order = 2)]
        public Guid TargetSyncGuid { get; set; }

        [JsonProperty(Order = 3)]
        public string TargetTableName { get; set; }
    }
}
