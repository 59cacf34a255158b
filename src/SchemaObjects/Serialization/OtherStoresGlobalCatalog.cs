/*
 * Data holder with no logic, pairing a parent and a target that are each identified by a SyncGuid
 * and a table name.
 */
using System;

namespace MELDADEX.Central.ObjectFactory.SchemaObjects.Serialization
{
    public class OtherStoresGlobalCatalog
    {
        public Guid ParentSyncGuid { get; set; }
        public string ParentTableName { get; set; }
        public Guid TargetSyncGuid { get; set; }
        public string TargetTableName { get; set; }
    }
}
