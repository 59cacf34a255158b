/*
 * Data holder whose three properties match columns of the GlobalCatalog table created in
 * SQLScripts.
 */
using System;
using System.Data.SqlClient;

namespace MELDADEX.Central.ObjectFactory.SchemaObjects.Serialization
{
    public class GlobalCatalog
    {
        public Guid SyncGuid { get; set; }
        public string TableName { get; set; }
        public int StoreId { get; set; }
    
    }
}
