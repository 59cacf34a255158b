/*
 * Turns sync jobs into compressed payloads, queues them in holder tables of a SQL Server database,
 * and turns stored payloads back into T-SQL scripts. Initialize must run first: it sets the
 * connection string and the store ID, and store 0 makes the process server side. The server side
 * decides whether AddJobToHolder writes one CentralHolderClient row or fans the job out to
 * CentralHolderUpstream rows, for one store, a store group, every active store, or the stores a
 * global-catalog entity is active in. A payload is the job JSON wrapped in a DataRootObject
 * envelope, gzip-compressed behind a four-byte length prefix and Base64-encoded, so it can sit
 * inside a quoted SQL literal. On the reading side, DeserializeFromCompressed and GetSqlQuery
 * unwrap that envelope, and GetSqlQueryFromRootOb emits a script of '--#' marker comments,
 * prerequisite checks and per-record INSERT, UPDATE or DELETE statements, with extra GlobalCatalog
 * and server-only sections when built for the server.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MELDADEX.Central.ObjectFactory.Models;
using MELDADEX.Central.ObjectFactory.SchemaObjects.Serialization;
using MELDADEX.Central.ObjectFactory.SchemaObjects.Deserialization;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Data.SqlClient;
using MELDADEX.Central.ObjectFactory.Helpers;

namespace MELDADEX.Central.ObjectFactory
{
    /// <summary>
    /// Static, process-wide holder of the database settings plus the queueing and SQL-generation
    /// helpers; all state lives in the static fields below, so every caller in the process shares
    /// one connection string and one store ID.
    /// </summary>
    public static class DataFactory
    {
        public const int GCDestination = -1;
        /// <summary>
        /// Set only by Initialize; every method that is not given its own connection string or
        /// transaction runs against this one.
        /// </summary>
        private static string connectionString;
        /// <summary>
        /// Zero means this process is the server (see IsServerSide); any other value is the store
        /// this client runs for.
        /// </summary>
        private static int storeID;
        private static bool isInitialized = false;
        /// <summary>
        /// Cached store ID list, filled on first use by GetActiveStoresId or
        /// GetActiveStoresIdByGroup and never reset anywhere in this class, so later calls return
        /// the list from the first query.
        /// </summary>
        private static List<int> storesId;
        
        /// <summary>
        /// Returns the stored value without the initialization check, so it is null until
        /// Initialize has run.
        /// </summary>
        public static string ConnectionString
        {
            get { return connectionString; }
        }
        /// <summary>
        /// Goes through CheckIsInitialized, so reading it before Initialize throws
        /// InvalidOperationException instead of returning the default 0, which would wrongly look
        /// like the server.
        /// </summary>
        public static int StoreID
        {
            get
            {
                CheckIsInitialized();
                return storeID;
            }
        }
        /// <summary>
        /// Store ID 0 marks the server. Because it reads StoreID, this also throws before
        /// Initialize, and it chooses between the server and client tables in AddJobToHolder.
        /// </summary>
        public static bool IsServerSide
        {
            get { return StoreID == 0; }
        }

        public static bool IsInitialized
        {
            get { return isInitialized; }
        }

        /// <summary>
        /// Must be called before anything that reads StoreID. A later call replaces both values,
        /// but it does not clear the storesId cache.
        /// </summary>
        public static void Initialize(string connectionString, int storeID)
        {
            DataFactory.connectionString = connectionString;
            DataFactory.storeID = storeID;
            isInitialized = true;
        }

        /// <summary>
        /// Entry point for queueing a job. It validates, compresses the job under jobSyncGuid, then
        /// writes it either to the server fan-out path or to the client's outgoing table. The
        /// optional transaction lets the insert join the caller's unit of work; without one, the
        /// ConnectionString is used.
        /// </summary>
        public static async Task AddJobToHolder(SerializationFactory bof, Guid jobSyncGuid, Destination destination, SqlTransaction transaction = null)
        {
            // An invalid job stops here with an exception, so nothing is written to any holder
            // table.
            if (!bof.ValidateAndImplement(false))
                throw new Exception(string.Format("Job {0} is not valid. Operation canceled. Job won't be sent to server", jobSyncGuid));

            // GetCompressed runs ValidateAndImplement again and returns an empty string on
            // failure. Since the job has just passed the check, a payload is expected here.
            var compressedString = GetCompressed(bof, jobSyncGuid);

            // Reading IsServerSide here also enforces that Initialize has been called.
            if (IsServerSide)
                await AddJobToServer(bof, compressedString, jobSyncGuid, destination, transaction);
            else
                await AddJobToClient(compressedString, jobSyncGuid, destination, bof.ParentJobsSyncGuids, transaction);
        }

        /// <summary>
        /// Guard used by StoreID. It returns true only so it can be called as an expression; the
        /// failure case is the exception.
        /// </summary>
        private static bool CheckIsInitialized()
        {
            if (!isInitialized)
                throw new InvalidOperationException("Please call DataFactory.Inintialize method to initializa DataFactory before using.");

            return true;
        }

        /// <summary>
        /// Client-side insert into DependentsHolder with the NotifiedServer/SentToServer flag
        /// columns, all starting at 0. The server-side variant below uses
        /// NotifiedClient/SentToClient instead. It always uses ConnectionString and takes no
        /// transaction.
        /// </summary>
        public static async Task AddToDependentHolder(string compressedString, Guid syncGuid, Guid originalParentSyncGuid)
        {
            // The compressed payload is Base64, whose alphabet has no apostrophe, so it can be
            // placed directly between single quotes in the statement.
            var query = $@"INSERT INTO [dbo].[DependentsHolder]([SyncGuid],[NotifiedServer],[Acknowledged],[SentToServer],[Job], [OriginalParentSyncGuid])VALUES(N'{syncGuid}',0,0,0,'{compressedString}', N'{originalParentSyncGuid}');";
            await DataHelpers.ExecuteNonQueryAsync(ConnectionString, query);
        }

        /// <summary>
        /// Reports whether the given database has the objects that client-side queueing relies on.
        /// It uses its own connection string, not the static one, so it can be called before
        /// Initialize.
        /// </summary>
        public static bool IsClientDatabaseReady(string connectionString)
        {
            // OBJECT_ID returns NULL for a missing object, so the CASE yields 1 only when all
            // three objects exist. The CAST to BIT makes ExecuteScalar return a bool.
            const string query = @"
                        SELECT CAST(
                                CASE WHEN   OBJECT_ID('dbo.GetSyncGuidView') IS NOT NULL AND
                                            OBJECT_ID('dbo.GenerateSyncGuid') IS NOT NULL AND
                                            OBJECT_ID('dbo.[CentralHolderClient]') IS NOT NULL
                        THEN 1 ELSE 0 END AS BIT)";
            try
            {
                using (var conn = RHSqlConnectionHelper.CreateSqlConnection(connectionString))
                {
                    conn.Open();
                    using (var cmd = RHSqlConnectionHelper.CreateCommand(conn))
                    {
                        cmd.CommandText = query;

                        var result = cmd.ExecuteScalar();

                        // Any non-bool result, including null, counts as not ready.
                        return result is bool ? (bool) result : false;
                    }
                }
            }
            catch
            {
                // Connection or query failures are reported as not ready rather than thrown.
                return false;
            }
        }

        /// <summary>
        /// Reads ServerURL and CentralMode from the XML configuration row. On no rows or on any
        /// exception it returns a default-constructed model instead of failing.
        /// </summary>
        public static Models.MELDADEXCentralModel GetMELDADEXCentralModel(string connectionString)
        {
            var model = new Models.MELDADEXCentralModel();
            // Each XmlData.query(...text()) returns the text node of that element, so the values
            // are read back as plain strings.
            const string query = @"SELECT XmlData.query('Configuration/ServerURL/text()') as ServerURL,
            XmlData.query('Configuration/CentralMode/text()') as CentralMode FROM CONFIGURATIONEXT";

            try
            {
                using (var sqlConn = RHSqlConnectionHelper.CreateSqlConnection(connectionString))
                {
                    sqlConn.Open();
                    using (var cmd = RHSqlConnectionHelper.CreateCommand(sqlConn))
                    {
                        cmd.CommandText = query;
                        var res = cmd.ExecuteReader();
                        // Only the first row is used; the return inside the loop leaves after
                        // reading it.
                        if (res.HasRows)
                            while (res.Read())
                            {
                                // Central mode is on only when the element text is exactly "1";
                                // any other text, or an empty element, gives false.
                                model.CentralMode = res["CentralMode"].ToString() == "1";
                                model.ServerURL = res["ServerURL"].ToString();
                                return model;
                            }
                    }
                }
            }
            catch
            {
                // Errors are swallowed and the model built so far is returned.
                return model;
            }
            return model;
        }

        /// <summary>
        /// Inserts the job into the client's outgoing holder with every status flag at 0 and an
        /// empty JobResponse. Date is taken from the database clock through GETDATE().
        /// </summary>
        private static async Task AddJobToClient(string compressedString, Guid syncGuid, Destination destination, string parentJobs = "", SqlTransaction transaction = null)
        {
            var query = $@"
                    INSERT INTO [dbo].[CentralHolderClient]([SyncGuid], [Date], [NotifiedServer], [Acknowledged], [SentToServer], [ProcessedByServer], [Job], [SentToServerAcknowledged], [AuthorizedToPushToServer], [JobResponse], [ParentJobs]) 
                    VALUES(N'{syncGuid}', GETDATE(), 0, 0, 0, 0, '{compressedString}', 0, 0, '', '{parentJobs}');";
            // When there are no parent jobs, the second statement leaves out the ParentJobs column
            // entirely instead of inserting an empty string.
            if (string.IsNullOrWhiteSpace(parentJobs))
            {
                query = $@"
                    INSERT INTO [dbo].[CentralHolderClient]([SyncGuid], [Date], [NotifiedServer], [Acknowledged], [SentToServer], [ProcessedByServer], [Job], [SentToServerAcknowledged], [AuthorizedToPushToServer], [JobResponse])
                    VALUES( N'{syncGuid}', GETDATE(), 0, 0, 0, 0, '{compressedString}', 0, 0, '');";
            }

            // With a transaction, the insert commits or rolls back together with the caller's
            // other statements; otherwise it runs on its own connection.
            if (transaction != null)
            {
                await DataHelpers.ExecuteNonQueryAsync(transaction, query);
            }
            else
            {
                await DataHelpers.ExecuteNonQueryAsync(ConnectionString, query);
            }
        }

        /// <summary>
        /// Marks every entity in the job as active for the given stores in GlobalCatalog and
        /// inactive for all other stores, in one batch built by GetStoreGroupsQuery with
        /// hasInactived set.
        /// </summary>
        public static async Task DeactiveStoreGroupsAsync(SerializationFactory bof,
            IEnumerable<int> storesInStoreGroup, SqlTransaction transaction)
        {
            // Each job contributes its (SyncGuid, Table) pair; duplicates are not removed, so a
            // repeated pair produces repeated statements.
            var query = GetStoreGroupsQuery(bof.Jobs.Select(o => new Tuple<Guid, string>(o.SyncGuid, o.Table)).ToList(),
                storesInStoreGroup, true);
            if (transaction != null)
                await DataHelpers.ExecuteNonQueryAsync(transaction, query);
            else
                await DataHelpers.ExecuteNonQueryAsync(ConnectionString, query);
        }

        /// <summary>
        /// Builds one BEGIN...END batch of GlobalCatalog statements. For stores {3,5} and entity
        /// (G, "Item"), it upserts active rows (G,3,Item) and (G,5,Item); then, if hasInactived, it
        /// runs UPDATE ... SET IsActive=0 WHERE SyncGuid=N'G' AND StoreId!=3 AND StoreId!=5 AND
        /// TableName='Item', which deactivates every other store.
        /// </summary>
        public static string GetStoreGroupsQuery(List<Tuple<Guid, string>> entities, IEnumerable<int> storesInStoreGroup,
            bool hasInactived)
        {
            var hasInactivedQuery = string.Empty;
            // The exclusion filter is built once and reused for each entity. With an empty store
            // list it stays empty, so the deactivation step then applies to every store row of the
            // entity.
            if (storesInStoreGroup.Any())
            {
                hasInactivedQuery = string.Join("",
                    storesInStoreGroup.Select(o => string.Format(" AND [StoreId] != {0} ", o)));
            }

            var query = @"
                                BEGIN";
            // One IF EXISTS UPDATE / ELSE INSERT block per store and entity pair, so the batch
            // grows as stores × entities. An existing row is reactivated and gets an UpdatedOn
            // stamp; a new row gets CreatedOn.
            foreach (var store in storesInStoreGroup)
            {
                foreach (var entity in entities)
                {
                    query += string.Format(@"
                                IF EXISTS(SELECT * FROM [dbo].[GlobalCatalog] WHERE [SyncGuid]=N'{0}' AND [StoreId]={1} AND [TableName]='{2}')
                                    UPDATE [dbo].[GlobalCatalog] SET [UpdatedOn]=GETDATE(), [IsActive] = 1
                                        WHERE [SyncGuid]=N'{3}' AND [StoreId]={4} AND [TableName]='{5}'
                                ELSE
                                    INSERT INTO [dbo].[GlobalCatalog] ([SyncGuid], [StoreId], [TableName], [CreatedOn], [IsActive])
                                        VALUES (N'{6}', {7}, '{8}', GETDATE(), 1);", entity.Item1, store,
                        entity.Item2, entity.Item1, store, entity.Item2, entity.Item1, store,
                        entity.Item2);
                }
            }

            // The deactivation runs after the upserts in the same batch, and because the filter
            // excludes the listed stores, it does not undo the rows just activated.
            if (hasInactived)
            {
                foreach (var entity in entities)
                {
                    query += string.Format(@"
                                UPDATE [dbo].[GlobalCatalog] SET [UpdatedOn] = GETDATE(), [IsActive] = 0
                                        WHERE [SyncGuid] = N'{0}' {1} AND [TableName] = '{2}';",
                        entity.Item1, hasInactivedQuery, entity.Item2);
                }
            }

            query += @"
                                END";

            return query;
        }
        
        /// <summary>
        /// Overload without a transaction, equal to passing null.
        /// </summary>
        public static async Task AddToServerDependentHolder(string compressedString, Guid syncGuid, Guid originalParentSyncGuid)
        {
            await AddToServerDependentHolder(compressedString, syncGuid, originalParentSyncGuid, null);
        }

        /// <summary>
        /// Server-side insert into DependentsHolder, using the NotifiedClient/SentToClient flag
        /// columns with all flags at 0. The row is tied to its parent job through
        /// OriginalParentSyncGuid, which the fan-out queries later re-parent and delete.
        /// </summary>
        public static async Task AddToServerDependentHolder(string compressedString, Guid syncGuid, Guid originalParentSyncGuid, SqlTransaction transaction)
        {
            var query = $@"INSERT INTO [dbo].[DependentsHolder]([SyncGuid],[NotifiedClient],[Acknowledged],[SentToClient],[Job], [OriginalParentSyncGuid])VALUES(N'{syncGuid}',0,0,0,'{compressedString}', N'{originalParentSyncGuid}');";
            if (transaction != null)
            {
                await DataHelpers.ExecuteNonQueryAsync(transaction, query);
            }
            else
            {
                await DataHelpers.ExecuteNonQueryAsync(ConnectionString, query);
            }
        }
        /// <summary>
        /// Queues a raw command for one store. The text is prefixed with the "--# COMMAND: " marker
        /// line and compressed, so it travels through CentralHolderUpstream the same way a job
        /// does.
        /// </summary>
        public static async Task AddCommandToServer(string command, Guid syncGuid, int storeID, SqlTransaction transaction)
        {
            await AddJobToServer(CompressString("--# COMMAND: " + command), syncGuid, storeID, transaction);
        }

        /// <summary>
        /// Queues an already-compressed payload for one store. No validation or destination
        /// resolution takes place, so the caller owns the payload's correctness.
        /// </summary>
        public static async Task FastAddJobToServer(string compressedString, Guid syncGuid, int storeID, SqlTransaction transaction)
        {
            await AddJobToServer(compressedString, syncGuid, storeID, transaction);
        }

        /// <summary>
        /// Overload without a transaction, equal to passing null.
        /// </summary>
        private static async Task AddJobToServer(string compressedString, Guid syncGuid, int storeID)
        {
            await AddJobToServer(compressedString, syncGuid, storeID, null);
        }

        /// <summary>
        /// Single-store insert into CentralHolderUpstream, built by GetAddJobQuery, and the end
        /// point of every server fan-out branch except global distribution and store groups.
        /// </summary>
        private static async Task AddJobToServer(string compressedString, Guid syncGuid, int storeID, SqlTransaction transaction)
        {
            if (transaction != null)
                await DataHelpers.ExecuteNonQueryAsync(transaction, GetAddJobQuery(compressedString, syncGuid, storeID));
            else 
                await DataHelpers.ExecuteNonQueryAsync(ConnectionString, GetAddJobQuery(compressedString, syncGuid, storeID));
        }

        /// <summary>
        /// Server-side routing. The checks run in a fixed order: central, then global distribution,
        /// then store group, then global catalog, and otherwise the single store given by
        /// destination.StoreID. The first branch that applies returns, so a destination matching
        /// several flags is handled only by the earliest one.
        /// </summary>
        private static async Task AddJobToServer(SerializationFactory bof, string compressedString, Guid syncGuid, Destination destination, SqlTransaction transaction = null)
        {
            // The server cannot send to the central destination, so this throws before any SQL
            // runs.
            if (destination.IsToCentral)
                throw new InvalidOperationException("Cannot send job to Central Server (destination = 0) from server.");

            // Fans the job out to every store with Inactive = 0 at the moment the SQL runs; the
            // list comes from the database, not from the cached storesId.
            if (destination.IsGlobalDistribution)
            {
                // A T-SQL cursor walks the active stores. For each store it inserts an upstream
                // row under a fresh NEWID() and copies every DependentsHolder row of the original
                // job, re-parented to that new GUID. After the loop it deletes the originals, so
                // each store gets its own copy of the dependents and none remain under the
                // original SyncGuid.
                var query = string.Format(@"
                            DECLARE @StoreId int
                            DECLARE myCursor CURSOR LOCAL STATIC READ_ONLY FORWARD_ONLY                            
                            FOR (SELECT Id FROM Store WHERE Inactive = 0)
                                OPEN myCursor FETCH NEXT FROM myCursor INTO @StoreId WHILE @@FETCH_STATUS = 0
                                BEGIN 
                                    DECLARE @newGuid AS UNIQUEIDENTIFIER = NewID()

                                    INSERT INTO [dbo].[CentralHolderUpstream](
                                        [StoreID],
                                        [Date],
                                        [Job],
                                        [SyncGuid])
                                    VALUES (@StoreId, GETDATE(), '{0}', @newGuid);

                                    INSERT INTO [dbo].[DependentsHolder]([SyncGuid], [OriginalParentSyncGuid], [Job], [RequestedByClient], [NotifiedClient],[Acknowledged], [SentToClient], [ParentJobs])
                                        (SELECT [SyncGuid], @newGuid, [Job], [RequestedByClient], [NotifiedClient], [Acknowledged], [SentToClient], [ParentJobs] FROM [dbo].[DependentsHolder] WHERE [OriginalParentSyncGuid] = '{1}')

                                    FETCH NEXT FROM myCursor INTO @StoreId
                                END
                            DELETE [dbo].[DependentsHolder] WHERE [OriginalParentSyncGuid] = '{2}'", compressedString, syncGuid, syncGuid);
                if (transaction != null)
                {
                    await DataHelpers.ExecuteNonQueryAsync(transaction, query);
                }
                else
                {
                    await DataHelpers.ExecuteNonQueryAsync(ConnectionString, query);
                }

                return ;
            }
            
            // Same fan-out as global distribution, but the store list comes from
            // destination.StoreList in C#, so one BEGIN...END block is written per store.
            if (destination.IsStoreGroup)
            {
                // @newGuid is declared once and assigned anew in each store block, so each store's
                // upstream row and its copied dependents share one GUID.
                var query = @"
                                DECLARE @newGuid AS UNIQUEIDENTIFIER";
                // An empty StoreList still produces the final DELETE, so the dependents are
                // removed even though no store receives the job.
                foreach (var storeId in destination.StoreList)
                {
                    query += string.Format(@"
                                BEGIN
                                SET @newGuid = NewID()

                                INSERT INTO [dbo].[CentralHolderUpstream](
                                    [StoreID],
                                    [Date],
                                    [Job],
                                    [SyncGuid])
                                VALUES ({0}, GETDATE(), '{1}', @newGuid);
                    
                                INSERT INTO [dbo].[DependentsHolder]([SyncGuid], [OriginalParentSyncGuid], [Job], [RequestedByClient], [NotifiedClient],[Acknowledged], [SentToClient], [ParentJobs])
                                    (SELECT [SyncGuid], @newGuid, [Job], [RequestedByClient], [NotifiedClient], [Acknowledged], [SentToClient], [ParentJobs] FROM [dbo].[DependentsHolder] WHERE [OriginalParentSyncGuid] = '{2}')", storeId, compressedString, syncGuid);
                    query += @"
                                END";
                }
                // Runs after all per-store copies in the same batch, so the originals are deleted
                // only once every store has its re-parented copy.
                query += string.Format(@"
                                DELETE[dbo].[DependentsHolder] WHERE[OriginalParentSyncGuid] = '{0}'", syncGuid);

                if (!string.IsNullOrWhiteSpace(query))
                {
                    if (transaction != null)
                    {
                        await DataHelpers.ExecuteNonQueryAsync(transaction, query);
                    }
                    else
                    {
                        await DataHelpers.ExecuteNonQueryAsync(ConnectionString, query);
                    }
                }

                return;
            }

            // Routes an update to the stores where the edited global-catalog entity is currently
            // active. Only a job made of exactly one update with at least one Find qualifies;
            // anything else returns silently without queuing.
            if (destination.IsGlobalCatalog)
            {
                if (bof.Jobs.Count != 1 || bof.Jobs[0].JobOperation != SchemaObjects.Serialization.JobOperation.update)
                    return;

                var job = bof.Jobs[0];
                if (!job.Find.Any())
                    return;

                var tableName = job.Table;
                var syncGuid_GC = string.Empty;

                // A Find whose lookup field is named syncguid (any case) identifies the catalog
                // entity by that lookup's value, and by the lookup's table when it names one.
                var recordFind = job.Find.FirstOrDefault(o => o.Lookup != null && o.Lookup.FieldName.ToLower() == "syncguid");
                if (recordFind == null)
                {
                    // Without such a lookup, the first Find's own SyncGuid and the job's table
                    // identify the entity.
                    syncGuid_GC = job.Find.First().SyncGuid.ToString();
                }
                else
                {
                    syncGuid_GC = recordFind.Lookup.Value;
                    tableName = string.IsNullOrWhiteSpace(recordFind.Lookup.TableName) ? job.Table : recordFind.Lookup.TableName;
                }

                // Reads the stores that have an active GlobalCatalog row for this table and GUID.
                // This query always uses ConnectionString, even when a transaction was passed in.
                var currentStores = await GetCurrentStoresOfGCEntity(tableName, syncGuid_GC);
                if (currentStores.Count > 0)
                {
                    // The job is re-routed through this same method with a Destination built from
                    // that store list. With no active stores, nothing is queued.
                    var destination_GC = new Destination(currentStores);
                    await AddJobToServer(bof, compressedString, syncGuid, destination_GC, transaction);
                }

                return;
            }
            // Fallback when no special flag matched: one upstream row for the single store ID.
            await AddJobToServer(compressedString, syncGuid, destination.StoreID, transaction);
        }
        
        #region Private methods
        /// <summary>
        /// One-row insert into CentralHolderUpstream. The job's SyncGuid is written as a quoted
        /// literal and the date comes from GETDATE() on the database.
        /// </summary>
        private static string GetAddJobQuery(string compressedString, Guid syncGuid, int storeID)
        {
            return string.Format(@"
                        INSERT INTO [CentralHolderUpstream] ([StoreID], [Date], [Job], [SyncGuid])
                        VALUES ({0}, GETDATE(), '{1}', '{2}');", storeID, compressedString, syncGuid);
        }

        /// <summary>
        /// Active store IDs, queried on the first call only and then served from the storesId
        /// cache, so stores activated or deactivated later are not seen by this method.
        /// </summary>
        private static async Task<List<int>> GetActiveStoresId()
        {
            if (storesId == null)
            {
                const string getActiveStoreId = @"SELECT Id FROM Store WHERE Inactive = 0";
                storesId = (await DataHelpers.QueryAsync<int>(ConnectionString, getActiveStoreId)).ToList();
            }

            return storesId;
        }

        /// <summary>
        /// Returns the StoreId of every active GlobalCatalog row matching the table name and
        /// SyncGuid; an empty list means the entity is active nowhere.
        /// </summary>
        private static async Task<List<int>> GetCurrentStoresOfGCEntity(string tableName, string syncGuid)
        {
            var getActiveStoreId = "SELECT [StoreId] FROM [GlobalCatalog] WHERE [IsActive] = 1 AND [TableName] = '" + tableName + "' AND [SyncGuid] = '" + syncGuid + "'";
            return (await DataHelpers.QueryAsync<int>(ConnectionString, getActiveStoreId)).ToList();
        }

        /// <summary>
        /// Get list store by Store Group ID
        /// </summary>
        private static async Task<IEnumerable<int>> GetActiveStoresIdByGroup(int storeGroupID)
        {
            // Like GetActiveStoresId, it queries only while storesId is null and otherwise returns
            // the cached list.
            if (storesId == null)
            {
                var getStoreByGroupId = $@"SELECT [StoreID] FROM [MELDADEX_StoreGroupStoreList] WHERE [StoreGroupID] = {storeGroupID}";
                storesId = (await DataHelpers.QueryAsync<int>(ConnectionString, getStoreByGroupId)).ToList();
            }

            return storesId;
        }
        #endregion

        /// <summary>
        /// Produces the payload format shared with DecompressString and IsCompressed: the UTF-8
        /// byte count as a 4-byte BitConverter integer, then the gzip stream, all Base64-encoded.
        /// For "hi", the prefix is BitConverter.GetBytes(2), followed by the gzip bytes. Null,
        /// empty or whitespace input is returned unchanged, not compressed.
        /// </summary>
        public static string CompressString(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return text;

            byte[] buffer = Encoding.UTF8.GetBytes(text);
            MemoryStream ms = new MemoryStream();
            // leaveOpen is true so the MemoryStream can still be read after the GZipStream is
            // disposed. Disposing is what flushes the final gzip block and footer, so the stream
            // is only read after the using block.
            using (GZipStream zip = new GZipStream(ms, CompressionMode.Compress, true))
            {
                zip.Write(buffer, 0, buffer.Length);
            }

            // Rewinds before copying the compressed bytes out of the stream.
            ms.Position = 0;
            byte[] compressed = new byte[ms.Length];
            ms.Read(compressed, 0, compressed.Length);

            // Four bytes are reserved at the front for the length prefix, and the gzip bytes go
            // after them.
            byte[] gzBuffer = new byte[compressed.Length + 4];
            Buffer.BlockCopy(compressed, 0, gzBuffer, 4, compressed.Length);
            // The length is the uncompressed UTF-8 byte count, not the character count;
            // DecompressString sizes its output buffer from it.
            Buffer.BlockCopy(BitConverter.GetBytes(buffer.Length), 0, gzBuffer, 0, 4);
            return Convert.ToBase64String(gzBuffer);
        }
        /// <summary>
        /// Reverses CompressString. Null, empty or whitespace input is returned as is. Malformed
        /// input is not caught: bad Base64, fewer than four bytes or a short gzip stream end in an
        /// exception.
        /// </summary>
        public static string DecompressString(string compressedText)
        {
            if (string.IsNullOrWhiteSpace(compressedText))
                return compressedText;

            byte[] gzBuffer = Convert.FromBase64String(compressedText);
            using (MemoryStream ms = new MemoryStream())
            {
                // Reads the prefix with the same BitConverter byte order that CompressString used
                // to write it.
                int msgLength = BitConverter.ToInt32(gzBuffer, 0);
                // Only the bytes after the prefix are gzip data, so the copy skips the first four.
                ms.Write(gzBuffer, 4, gzBuffer.Length - 4);

                byte[] buffer = new byte[msgLength];

                ms.Position = 0;
                using (GZipStream zip = new GZipStream(ms, CompressionMode.Decompress))
                {
                    // ReadExactly throws if the gzip stream yields fewer than msgLength bytes, so
                    // a truncated payload fails instead of returning a partly zeroed string.
                    zip.ReadExactly(buffer, 0, buffer.Length);
                }

                return Encoding.UTF8.GetString(buffer);
            }
        }

        /// <summary>
        /// Test by trial: it returns true when the text decodes as Base64 and the gzip data after
        /// the 4-byte prefix can be read, and false on any exception. Null, empty or whitespace
        /// input gives false.
        /// </summary>
        public static bool IsCompressed(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return false;
            try
            {
                byte[] gzBuffer = Convert.FromBase64String(text);
                using (MemoryStream ms = new MemoryStream())
                {
                    int msgLength = BitConverter.ToInt32(gzBuffer, 0);
                    ms.Write(gzBuffer, 4, gzBuffer.Length - 4);

                    byte[] buffer = new byte[msgLength];

                    ms.Position = 0;
                    using (GZipStream zip = new GZipStream(ms, CompressionMode.Decompress))
                    {
                        // A plain Read is enough here, since only the absence of an exception
                        // matters; the bytes read are discarded.
                        zip.Read(buffer, 0, buffer.Length);
                    }
                }
                return true;
            }
            catch
            { 
                return false;
            }
        }

        /// <summary>
        /// Accepts both payload shapes. The JSON may be a RootOb itself, or the DataRootObject
        /// envelope made by GetCompressed, whose Data string holds the RootOb JSON.
        /// </summary>
        public static RootOb DeserializeFromCompressed(string zippedString)
        {
            var json = DecompressString(zippedString);
            var jsonObj = JsonConvert.DeserializeObject<RootOb>(json);
            // A RootOb parse with no BusinessObject means the outer JSON was the envelope, so the
            // inner Data string is parsed instead.
            if (jsonObj != null && jsonObj.BusinessObject == null)
                jsonObj = JsonConvert.DeserializeObject<RootOb>(JsonConvert.DeserializeObject<DataRootObject>(json).Data);
            return jsonObj;
        }

        /// <summary>
        /// Returns the Destination string recorded in the payload, or an empty string when nothing
        /// could be deserialized.
        /// </summary>
        public static string GetDestination(string zippedString)
        {
            var root = DeserializeFromCompressed(zippedString);
            if (root != null)
                return root.BusinessObject.Destination;
            return "";
        }

        /// <summary>
        /// Decompresses a stored payload and builds its SQL script for the given side.
        /// </summary>
        public static string GetSqlQuery(string zippedString, bool isServerSide)
        {
            var json = DecompressString(zippedString);

            return GetSqlQueryFromJson(json, isServerSide);
        }

        /// <summary>
        /// Same envelope handling as DeserializeFromCompressed, but starting from uncompressed
        /// JSON.
        /// </summary>
        public static string GetSqlQueryFromJson(string json, bool isServerSide)
        {
            var jsonObj = JsonConvert.DeserializeObject<RootOb>(json);
            if (jsonObj.BusinessObject == null)
            {
                var dataObject = JsonConvert.DeserializeObject<DataRootObject>(json);
                jsonObj = JsonConvert.DeserializeObject<RootOb>(dataObject.Data);
            }
            return GetSqlQueryFromRootOb(jsonObj, isServerSide);
        }

        /// <summary>
        /// Builds the full script for one business object. It writes header markers, prerequisite
        /// checks, optional server-only pre jobs, the main jobs, GlobalCatalog upkeep and optional
        /// server-only post jobs, in that order. The GlobalCatalog and server-only sections appear
        /// only when isServerSide is true. A null root gives an empty string.
        /// </summary>
        public static string GetSqlQueryFromRootOb(RootOb rootObject, bool isServerSide)
        {
            if (rootObject == null)
                return "";
            
            // Sorts the job list in place on the root object by EnforceQueryOrder. OrderBy is
            // stable, so jobs with equal keys keep their original order.
            rootObject.BusinessObject.SyncJob.Jobs.JobList =
                rootObject.BusinessObject.SyncJob.Jobs.JobList.OrderBy(x => x.EnforceQueryOrder).ToList();

            var definedQuery = new List<string>();
            // The first line names the business object as a marker comment, so the job can be
            // identified from the script text.
            definedQuery.Add($"--# JOB:{rootObject.BusinessObject.BoName}");
            if (!string.IsNullOrWhiteSpace(rootObject.BusinessObject.Destination))
            {
                definedQuery.Add($"--# FORWARD DESTINATION:{rootObject.BusinessObject.Destination}");
            }
            // Lists each catalog entity as a "--#guid;table" line between BEGIN and END markers;
            // GetGcSyncGuid reads this block back from the script text.
            if (rootObject.BusinessObject.SyncJob.Jobs.GlobalCatalog != null && rootObject.BusinessObject.SyncJob.Jobs.GlobalCatalog.Any())
            {
                var guidList = $@"{Environment.NewLine}--# BEGIN GLOBAL CATALOG SYNCGUID";
                foreach (var item in rootObject.BusinessObject.SyncJob.Jobs.GlobalCatalog)
                {
                    guidList += $"{Environment.NewLine}--#{item.SyncGuid};{item.TableName}";
                }

                guidList += $@"{Environment.NewLine}--# END GLOBAL CATALOG SYNCGUID";
                definedQuery.Add(guidList);
            }
            PrerequisiteTable currentPreTable = null;
            if (rootObject.BusinessObject.SyncJob.Jobs.Prerequisites != null)
            {
                // Each prerequisite adds a SELECT that returns an empty string when the required
                // row exists, and the prerequisite's HolderJobSyncGuid when it is missing.
                foreach (var preTable in rootObject.BusinessObject.SyncJob.Jobs.Prerequisites)
                    definedQuery.Add("SELECT CASE WHEN COUNT(1) > 0 THEN '' ELSE '" + preTable.HolderJobSyncGuid + "' END from [dbo].[" + preTable.TableName + "] WITH (NOLOCK) where [" + preTable.Find.Field + "]=N'" + GetStringValue(preTable.Find.Value) + "';" + Environment.NewLine);
                // The prerequisite whose HolderJobSyncGuid equals this job's own JobId is passed
                // to GetQueryFromJob, which puts an existence check on it at the start of each
                // job's statements.
                currentPreTable = rootObject.BusinessObject.SyncJob.Jobs.Prerequisites.FirstOrDefault(o => o.HolderJobSyncGuid == rootObject.BusinessObject.SyncJob.JobId.ToString());
            }
            // Server-only pre jobs are rendered with isServerSide forced to true.
            if (rootObject.BusinessObject.SyncJob.Jobs.ServerOnlyJobsPre != null & isServerSide)
            {
                definedQuery.Add("--# BEGIN SERVER JOBS ONLY PRE:" + Environment.NewLine);
                foreach (var job in rootObject.BusinessObject.SyncJob.Jobs.ServerOnlyJobsPre)
                {
                    definedQuery.AddRange(GetQueryFromJob(job, currentPreTable, isServerSide: true));
                }
                definedQuery.Add(Environment.NewLine + "--# END SERVER JOBS ONLY PRE:" + Environment.NewLine);
            }
            foreach (var job in rootObject.BusinessObject.SyncJob.Jobs.JobList)
            {
                definedQuery.AddRange(GetQueryFromJob(job, currentPreTable, isServerSide));
            }
            // For each catalog entry, an upsert of its GlobalCatalog row is wrapped in EXEC and
            // guarded by a check that the table exists. Quotes inside the EXEC string are doubled.
            // The timestamp comes from DateTime.Now when the script is built, not when it runs.
            if (rootObject.BusinessObject.SyncJob.Jobs.GlobalCatalog != null & isServerSide)
            {
                foreach (var globalCatalog in rootObject.BusinessObject.SyncJob.Jobs.GlobalCatalog)
                {
                    definedQuery.Add(Environment.NewLine + "--# BEGIN SERVER JOBS ONLY" + Environment.NewLine);
                    definedQuery.Add($@"IF (EXISTS (SELECT 1 
            FROM INFORMATION_SCHEMA.TABLES 
            WHERE TABLE_SCHEMA = 'dbo' 
            AND TABLE_NAME = 'GlobalCatalog'))
BEGIN
    EXEC('IF EXISTS(SELECT 1 FROM [dbo].[GlobalCatalog] WHERE [SyncGuid]=N''{
                            globalCatalog.SyncGuid
                        }'' AND [StoreId]={globalCatalog.StoreId} AND [TableName]=''{globalCatalog.TableName}'')
UPDATE [dbo].[GlobalCatalog] SET [UpdatedOn]=N''{
                            DateTimeHelper.ToSQLDateTime(DateTime.Now)
                        }'' WHERE [SyncGuid]=N''{
                            globalCatalog.SyncGuid
                        }'' AND [StoreId]={
                            globalCatalog.StoreId
                        } AND [TableName]=''{globalCatalog.TableName}''
ELSE
INSERT INTO [dbo].[GlobalCatalog]
           ([SyncGuid]
           ,[StoreId]
           ,[TableName]
           ,[CreatedOn]
           ,[IsActive])
     VALUES
           (
N''{globalCatalog.SyncGuid}'',
{globalCatalog.StoreId},
''{globalCatalog.TableName}'',
N''{DateTimeHelper.ToSQLDateTime(DateTime.Now)}'',
1
)');
END");
                    definedQuery.Add(Environment.NewLine + "--# END SERVER JOBS ONLY" + Environment.NewLine);
                }
            }

            // For each entry, adds a GlobalCatalog row for the target entity at every store that
            // holds the parent entity, skipping stores where the target row already exists. This
            // copies the parent's store set onto the target.
            if (rootObject.BusinessObject.SyncJob.Jobs.OtherStoresGlobalCatalog != null & isServerSide)
            {
                definedQuery.Add(Environment.NewLine + "--# BEGIN SERVER JOBS ONLY" + Environment.NewLine);

                foreach (var otherStoreGlobalCatalog in rootObject.BusinessObject.SyncJob.Jobs.OtherStoresGlobalCatalog)
                {
                    definedQuery.Add(Environment.NewLine + $@"IF (EXISTS (SELECT 1 
            FROM INFORMATION_SCHEMA.TABLES 
            WHERE TABLE_SCHEMA = 'dbo' 
            AND TABLE_NAME = 'GlobalCatalog'))
BEGIN
INSERT INTO [dbo].[GlobalCatalog]
  (
    SyncGuid,
    [TableName],
    [StoreId],
	[IsActive]
  )
  SELECT DISTINCT
    N'{otherStoreGlobalCatalog.TargetSyncGuid}',
    '{otherStoreGlobalCatalog.TargetTableName}',
    tes.[StoreId],
    1
  FROM [dbo].[GlobalCatalog] tes
  WHERE tes.[TableName] = '{otherStoreGlobalCatalog.ParentTableName}'
  AND tes.SyncGuid = N'{otherStoreGlobalCatalog.ParentSyncGuid}'
  AND tes.[StoreId] NOT IN (SELECT
    tfi.[StoreId]
  FROM GlobalCatalog tfi
  WHERE EXISTS (SELECT 1 
  FROM GlobalCatalog t2
  LEFT JOIN GlobalCatalog t1
    ON t2.SyncGuid = t1.SyncGuid
    AND t2.TableName = t1.TableName)
  AND tfi.TableName = '{otherStoreGlobalCatalog.TargetTableName}'  AND tfi.[SyncGuid]=N'{otherStoreGlobalCatalog.TargetSyncGuid}');
END");
                }

                definedQuery.Add(Environment.NewLine + "--# END SERVER JOBS ONLY" + Environment.NewLine);
            }

            // Server-only post jobs run after the main jobs and the catalog upkeep, also with
            // isServerSide forced to true.
            if (rootObject.BusinessObject.SyncJob.Jobs.ServerOnlyJobsPost != null & isServerSide)
            {
                definedQuery.Add("--# BEGIN SERVER JOBS ONLY POST:" + Environment.NewLine);
                foreach (var job in rootObject.BusinessObject.SyncJob.Jobs.ServerOnlyJobsPost)
                {
                    definedQuery.AddRange(GetQueryFromJob(job, currentPreTable, isServerSide: true));
                }
                definedQuery.Add(Environment.NewLine + "--# END SERVER JOBS ONLY POST:" + Environment.NewLine);
            }

            // Every part, including the last, is followed by two line breaks.
            return definedQuery.Aggregate("", (current, query) => current + query + Environment.NewLine + Environment.NewLine);
        }

        /// <summary>
        /// Reads back the catalog block written by GetSqlQueryFromRootOb. For a line "--#abc;Item"
        /// between the BEGIN and END markers, it yields "abc;Item". Lines outside the block are
        /// ignored.
        /// </summary>
        public static List<string> GetGcSyncGuid(string sql)
        {
            var result = new List<string>();
            bool isInGlobalCatalogSyncGuids = false;
            // Splits on CR and on LF separately with empty entries removed, so both CRLF and LF
            // scripts give the same lines.
            var allLines = sql.Split("\r\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            foreach (var current in allLines)
            {
                // The BEGIN marker itself is skipped; the END marker turns collection off before
                // the check below, so neither marker is added to the result.
                if (current.StartsWith("--# BEGIN GLOBAL CATALOG SYNCGUID"))
                {
                    isInGlobalCatalogSyncGuids = true;
                    continue;
                }
                if (current.StartsWith("--# END GLOBAL CATALOG SYNCGUID"))
                {
                    isInGlobalCatalogSyncGuids = false;
                }
                if (isInGlobalCatalogSyncGuids)
                {
                    result.Add(current.Replace("--#", ""));
                }
            }
            return result;
        }

        /// <summary>
        /// Wraps a serialized business object as {"BusinessObject": ...}, the shape that RootOb
        /// deserializes. Indented output puts the wrapper on its own lines.
        /// </summary>
        public static string Jsonify(BusinessObject bo, Formatting formatting = Formatting.Indented)
        {
            var boJson = JsonConvert.SerializeObject(bo, formatting);

            if (formatting == Formatting.None)
            {
                return "{\"BusinessObject\":" + boJson + "}";
            }

            return "{" + Environment.NewLine + "\"BusinessObject\":" + boJson + Environment.NewLine + "}";
        }

        /// <summary>
        /// Compresses under a newly generated SyncGuid derived from StoreID, so Initialize must
        /// have run.
        /// </summary>
        public static string GetCompressed(SerializationFactory bof)
        {
            var guid = Helpers.SyncGuidHelpers.GenerateSyncGuid(StoreID);
            return GetCompressed(bof, guid);
        }
        
        /// <summary>
        /// Returns an empty string for an invalid job instead of throwing. Otherwise it wraps the
        /// job JSON in a DataRootObject with Version 1 and compresses that envelope, which is why
        /// the readers above look for Data.
        /// </summary>
        public static string GetCompressed(SerializationFactory bof, Guid jobSyncGuid)
        {
            if (!bof.ValidateAndImplement(false))
                return string.Empty;

            var json = bof.GenerateJson(jobSyncGuid);
            return CompressString(JsonConvert.SerializeObject(new DataRootObject() { Data = json, Version = 1 }));
        }

        /// <summary>
        /// Renders a field value as text for a SQL literal; callers add the surrounding quotes. A
        /// missing field or value gives the bare word NULL. Double, Decimal, DateTime and Date
        /// types (names compared case-insensitively) are formatted by the helper classes. If
        /// conversion throws, the value falls through to plain text with quotes escaped.
        /// </summary>
        public static string GetStringValue(SchemaObjects.Deserialization.Field recordField)
        {
            object recordFieldValue = recordField?.Value;
            if (recordFieldValue == null)
                return "NULL";
            if (string.Equals(recordField.Type, "Double", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    return DecimalHelper.ToSQLString(Convert.ToDouble(recordFieldValue));
                }
                catch (Exception)
                {
                }
            }

            if (string.Equals(recordField.Type, "Decimal", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    return DecimalHelper.ToSQLString(Convert.ToDecimal(recordFieldValue));
                }
                catch (Exception)
                {
                }
            }

            if (string.Equals(recordField.Type, "DateTime", StringComparison.OrdinalIgnoreCase) || string.Equals(recordField.Type, "Date", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    return DateTimeHelper.ToSQLDateTime(Convert.ToDateTime(recordFieldValue));
                }
                catch (Exception)
                {
                }
            }

            // Reached by all other types and by failed typed conversions; the value's ToString is
            // quote-escaped by the string overload.
            return GetStringValue(recordField?.Value?.ToString());
        }
        /// <summary>
        /// Escapes text for a single-quoted SQL literal, and turns null into NULL. Already-doubled
        /// quotes are first collapsed, so "O'Brien" and "O''Brien" both become "O''Brien" instead
        /// of being doubled twice.
        /// </summary>
        public static string GetStringValue(string record)
        {
            string value = string.Empty;
            if (record == null)
                value = "NULL";
            else
                value = record.Replace("''", "'").Replace("'", "''");
            return value;
        }

        /// <summary>
        /// Envelope with an empty OriginalSyncGuid.
        /// </summary>
        public static string GetBOJson(string data)
        {
            return GetBOJson(data, Guid.Empty);
        }

        /// <summary>
        /// Parses guid with the Guid constructor, so text that is not a GUID throws. This overload
        /// sets Version to 1.
        /// </summary>
        public static string GetBOJson(string data, string guid)
        {
            return JsonConvert.SerializeObject(new DataRootObject()
            {
                Data = data,
                OriginalSyncGuid = new Guid(guid),
                Version = 1
            });
        }

        /// <summary>
        /// Unlike the string overload, Version is not set here, so the serialized envelope carries
        /// the property's default.
        /// </summary>
        public static string GetBOJson(string data, Guid guid)
        {
            return JsonConvert.SerializeObject(new DataRootObject()
            {
                Data = data,
                OriginalSyncGuid = guid
            });
        }

        #region Sql Converting
        /// <summary>
        /// Renders one job as a list of SQL strings, one per record, for delete, update or insert.
        /// Each Find becomes a WHERE term: a match on SyncGuid when there is no lookup, a subquery
        /// resolving the lookup's Return column from another table by SyncGUID, or a direct field
        /// comparison. A non-empty list is wrapped in BEGIN/END, with an optional prerequisite
        /// check first.
        /// </summary>
        private static IEnumerable<string> GetQueryFromJob(SchemaObjects.Deserialization.Job job, PrerequisiteTable prerequisite, bool isServerSide)
        {
            string query;
            var queriesList = new List<string>();
            switch (job.Operation)
            {
                // Deletes handle the single Record and the Records list the same way, Record
                // first.
                case SchemaObjects.Deserialization.JobOperation.delete:
                    {
                        var records = new List<Record>();
                        if (job.Record != null)
                            records.Add(job.Record);
                        if (job.Records != null)
                            records.AddRange(job.Records);
                        foreach (var record in records)
                        {
                            query = "";
                            // With BypassOperationIfNotExists, the DELETE runs inside a
                            // transaction and only if a matching row exists. Its existence check
                            // takes UPDLOCK, so the row stays locked until the delete runs.
                            if (job.BypassOperationIfNotExists)
                            {
                                string conditionQuery = " WHERE ";
                                for (var i = 0; i < record.Find.Count; i++)
                                {
                                    var find = record.Find[i];
                                    if (i > 0)
                                        conditionQuery += Environment.NewLine + "\tAND";
                                    if (find.Lookup == null)
                                    {
                                        conditionQuery += $" [SyncGuid]=N'{ find.SyncGuid}'";
                                    }
                                    else if (!string.IsNullOrWhiteSpace(find.Lookup.Return) && !string.IsNullOrWhiteSpace(find.Lookup.TableName))
                                    {
                                        // In this check, the lookup subquery uses
                                        // ISNULL(MAX(...),0), so a missing lookup row compares
                                        // with 0, while the DELETE itself uses TOP 1.
                                        conditionQuery += " [" + find.Lookup.FieldName + "]=(SELECT ISNULL(MAX(" + find.Lookup.Return + "),0) FROM [dbo].[" + find.Lookup.TableName + "] WHERE [SyncGUID]=N'" + GetStringValue(find.Lookup.Value) + "')";
                                    }
                                    else
                                    {
                                        conditionQuery += " [" + find.Lookup.FieldName + "]='" + GetStringValue(find.Lookup.Value) + "'";
                                    }
                                }
                                    query += "BEGIN TRANSACTION " + Environment.NewLine +
                                 @" IF EXISTS(SELECT * FROM [dbo].[" + job.Table + "] WITH (UPDLOCK) " + conditionQuery + ")" + Environment.NewLine +
                                 @" BEGIN " + Environment.NewLine;
                            }
                            // Without the bypass flag, the DELETE is emitted bare, with no
                            // transaction or existence check.
                            query += "DELETE [dbo].[" + job.Table + "] WHERE ";
                            for (var i = 0; i < record.Find.Count; i++)
                            {
                                var find = record.Find[i];
                                if (i > 0)
                                    query += Environment.NewLine + "\tAND";
                                if (find.Lookup == null)
                                {
                                    query += $" [SyncGuid]=N'{ find.SyncGuid}'";
                                }
                                else if (!string.IsNullOrWhiteSpace(find.Lookup.Return) && !string.IsNullOrWhiteSpace(find.Lookup.TableName))
                                {
                                    query += " [" + find.Lookup.FieldName + "]=(SELECT TOP 1(" + find.Lookup.Return + ") FROM [dbo].[" + find.Lookup.TableName + "] WHERE [SyncGUID]=N'" + GetStringValue(find.Lookup.Value) + "')";
                                }
                                else
                                {
                                    query += " [" + find.Lookup.FieldName + "]='" + GetStringValue(find.Lookup.Value) + "'";
                                }
                            }
                            if (job.BypassOperationIfNotExists)
                            {
                                query += Environment.NewLine + "END";
                                query += Environment.NewLine + " COMMIT TRANSACTION";
                            }
                            queriesList.Add(query);
                        }

                    }
                    break;
                // Updates are always wrapped in BEGIN TRANSACTION/COMMIT. For table Item, fields
                // Name="A'B" and Qty with DeltaOperation "+=" and value 2, and a Find on SyncGuid
                // G, the result is UPDATE [dbo].[Item] WITH (UPDLOCK) SET [Name]='A''B',
                // [Qty]+='2' WHERE [SyncGuid]=N'G'.
                case SchemaObjects.Deserialization.JobOperation.update:
                    if (job.Record != null)
                    {
                        // A record without fields produces no UPDATE, since a SET list cannot be
                        // empty.
                        if (job.Record.Fields == null || job.Record.Fields.Count == 0)
                            break;
                        query = "BEGIN TRANSACTION " + Environment.NewLine + @" ";
                        // The optional existence guard uses the same Find terms as the WHERE
                        // clause built below.
                        if (job.BypassOperationIfNotExists)
                        {
                            string conditionQuery = " WHERE ";
                            for (var i = 0; i < job.Record.Find.Count; i++)
                            {
                                var find = job.Record.Find[i];
                                if (i > 0)
                                    conditionQuery += Environment.NewLine + "\tAND";
                                if (find.Lookup == null)
                                {
                                    conditionQuery += $" [SyncGuid]=N'{find.SyncGuid}'";
                                }
                                else if (!string.IsNullOrWhiteSpace(find.Lookup.Return) && !string.IsNullOrWhiteSpace(find.Lookup.TableName))
                                {
                                    conditionQuery += " [" + find.Lookup.FieldName + "]=(SELECT TOP 1(" + find.Lookup.Return + ") FROM [dbo].[" + find.Lookup.TableName + "] WHERE [SyncGUID]=N'" + GetStringValue(find.Lookup.Value) + "')";
                                }
                                else
                                {
                                    conditionQuery += " [" + find.Lookup.FieldName + "]='" + GetStringValue(find.Lookup.Value) + "'";
                                }
                            }
                            query +=
                                @"IF EXISTS(SELECT 1 FROM [dbo].[" + job.Table + "] WITH (UPDLOCK) " + conditionQuery + ")" + Environment.NewLine +
                                @" BEGIN " + Environment.NewLine;
                        }
                        query += @"UPDATE [dbo].[" + job.Table + "] WITH (UPDLOCK) SET ";

                        var lastRecordField = job.Record.Fields.LastOrDefault();
                        foreach (var recordField in job.Record.Fields)
                        {
                            // On the store side, a numeric primary-key ID is not written, so the
                            // store keeps its own identity values.
                            if (IsLeftOutOnStoreSide(isServerSide, recordField))
                                continue;
                            // A null DeltaOperation means plain assignment; other operators such
                            // as += are inserted as written, applying a delta to the current
                            // value.
                            var fieldOperation = recordField.DeltaOperation ?? "=";
                            if (recordField.ForeignKey == null)
                            {
                                // An ID column is surrounded by "--# BEGIN/END SERVER JOBS ONLY-"
                                // marker lines. These are SQL line comments, so the ID assignment
                                // between them is still part of the statement.
                                if (recordField.Name.ToUpper() == "ID")
                                    query += Environment.NewLine + "--# BEGIN SERVER JOBS ONLY-";
                                var recordValue = GetStringValue(recordField);
                                // A NULL from GetStringValue is written unquoted so the column is
                                // set to SQL NULL, not to a string.
                                if (recordValue == "NULL")
                                {
                                    query += Environment.NewLine + "\t[" + recordField.Name + "]=NULL";
                                }
                                else
                                {
                                    query += Environment.NewLine + "\t[" + recordField.Name + "]" + fieldOperation + "'" + recordValue + "'";
                                }
                                // A comma follows every field except the last one in the record's
                                // field list.
                                if (!recordField.Equals(lastRecordField))
                                    query += @",";

                                if (recordField.Name.ToUpper() == "ID")
                                    query += Environment.NewLine + "--# END SERVER JOBS ONLY-" + Environment.NewLine;
                            }
                            else
                            {
                                // A foreign key is resolved on the target database by looking up
                                // the referenced row; ISNULL(MAX(...),0) gives 0 when no row
                                // matches, instead of NULL.
                                query += Environment.NewLine + "\t\t[" + recordField.Name + "]" + fieldOperation + "(SELECT ISNULL(MAX("
                                    + recordField.ForeignKey.Return.ToForeignKeyConverted(isServerSide) + "), 0) FROM [dbo].[" + recordField.ForeignKey.TableName + "] WHERE [" + recordField.ForeignKey.FieldName + "]=N'" + GetStringValue(recordField.ForeignKey.FieldValue) + "')";
                                if (!recordField.Equals(lastRecordField))
                                    query += @",";
                            }
                        }
                        query += Environment.NewLine + "WHERE";
                        for (var i = 0; i < job.Record.Find.Count; i++)
                        {
                            var find = job.Record.Find[i];
                            if (i > 0)
                                query += Environment.NewLine + "\tAND";
                            if (find.Lookup == null)
                            {
                                query += $" [SyncGuid]=N'{find.SyncGuid}'";
                            }
                            else if (!string.IsNullOrWhiteSpace(find.Lookup.Return) && !string.IsNullOrWhiteSpace(find.Lookup.TableName))
                            {
                                query += " [" + find.Lookup.FieldName + "]=(SELECT TOP 1(" + find.Lookup.Return + ") FROM [dbo].[" + find.Lookup.TableName + "] WHERE [SyncGUID]=N'" + GetStringValue(find.Lookup.Value) + "')";
                            }
                            else
                            {
                                query += " [" + find.Lookup.FieldName + "]='" + GetStringValue(find.Lookup.Value) + "'";
                            }
                        }
                        if (job.BypassOperationIfNotExists)
                        {
                            query += Environment.NewLine + @"END";
                        }
                        query += Environment.NewLine + " COMMIT TRANSACTION";

                        queriesList.Add(query);
                    }

                    // Each record in Records becomes its own transaction-wrapped UPDATE, following
                    // the same rules as the single Record above.
                    if (job.Records != null)
                    {
                        foreach (var record in job.Records)
                        {
                            if (record.Fields == null || record.Fields.Count == 0)
                                continue;
                            query = "BEGIN TRANSACTION " + Environment.NewLine;
                            if (job.BypassOperationIfNotExists)
                            {
                                string conditionQuery = " WHERE ";
                                for (var i = 0; i < record.Find.Count; i++)
                                {
                                    var find = record.Find[i];
                                    if (i > 0)
                                        conditionQuery += Environment.NewLine + "\tAND";
                                    if (find.Lookup == null)
                                    {
                                        conditionQuery += $" [SyncGuid]=N'{find.SyncGuid}'";
                                    }
                                    else if (!string.IsNullOrWhiteSpace(find.Lookup.Return) && !string.IsNullOrWhiteSpace(find.Lookup.TableName))
                                    {
                                        conditionQuery += " [" + find.Lookup.FieldName + "]=(SELECT ISNULL(MAX(" + find.Lookup.Return + "),0) FROM [dbo].[" + find.Lookup.TableName + "] WHERE [SyncGUID]=N'" + GetStringValue(find.Lookup.Value) + "')";
                                    }
                                    else
                                    {
                                        conditionQuery += " [" + find.Lookup.FieldName + "]='" + GetStringValue(find.Lookup.Value) + "'";
                                    }
                                }
                                query +=
                                        @"IF EXISTS(SELECT 1 FROM [dbo].[" + job.Table + "] WITH (UPDLOCK) " + conditionQuery + ")" + Environment.NewLine +
                                        @" BEGIN " + Environment.NewLine;
                            }
                            query += @"UPDATE [dbo].[" + job.Table + "] WITH (UPDLOCK) SET ";
                            var lastRecordField = record.Fields.LastOrDefault();
                            foreach (var recordField in record.Fields)
                            {
                                var fieldOperation = recordField.DeltaOperation ?? "=";
                                if (recordField.ForeignKey == null)
                                {
                                    // Here the store-side ID check applies only to fields without
                                    // a foreign key, because it sits inside that branch.
                                    if (IsLeftOutOnStoreSide(isServerSide, recordField))
                                        continue;

                                    if (recordField.Name.ToUpper() == "ID")
                                        query += Environment.NewLine + "--# BEGIN SERVER JOBS ONLY-";
                                    var recordValue = GetStringValue(recordField);
                                    if (recordValue == "NULL")
                                    {
                                        query += Environment.NewLine + "\t[" + recordField.Name + "]=NULL";
                                    }
                                    else
                                    {
                                        query += Environment.NewLine + "\t[" + recordField.Name + "]" + fieldOperation +
                                                 "'" + recordValue + "'";
                                    }
                                    if (!recordField.Equals(lastRecordField))
                                        query += @",";

                                    if (recordField.Name.ToUpper() == "ID")
                                        query += Environment.NewLine + "--# END SERVER JOBS ONLY-" + Environment.NewLine;
                                }
                                else
                                {
                                    query += Environment.NewLine + "\t\t[" + recordField.Name + "]" + fieldOperation +
                                             "(SELECT ISNULL(MAX("
                                             + recordField.ForeignKey.Return.ToForeignKeyConverted(isServerSide) +
                                             "),0) FROM [dbo].[" +
                                             recordField.ForeignKey.TableName + "] WHERE [" +
                                             recordField.ForeignKey.FieldName + "]=N'" +
                                             GetStringValue(recordField.ForeignKey.FieldValue) + "')";
                                    if (!recordField.Equals(lastRecordField))
                                        query += @",";
                                }
                            }
                            query += Environment.NewLine + "WHERE";
                            for (var i = 0; i < record.Find.Count; i++)
                            {
                                var find = record.Find[i];
                                if (i > 0)
                                    query += Environment.NewLine + "\tAND";
                                if (find.Lookup == null)
                                {
                                    query += $" [SyncGuid]=N'{find.SyncGuid}'";
                                }
                                else if (!string.IsNullOrWhiteSpace(find.Lookup.Return) && !string.IsNullOrWhiteSpace(find.Lookup.TableName))
                                {
                                    query += " [" + find.Lookup.FieldName + "]=(SELECT TOP 1 (" + find.Lookup.Return + ") FROM [dbo].[" + find.Lookup.TableName + "] WHERE [SyncGUID]=N'" + GetStringValue(find.Lookup.Value) + "')";
                                }
                                else
                                {
                                    query += " [" + find.Lookup.FieldName + "]='" + GetStringValue(find.Lookup.Value) + "'";
                                }
                            }
                            if (job.BypassOperationIfNotExists)
                            {
                                query += Environment.NewLine + @"END";
                            }
                            query += Environment.NewLine + " COMMIT TRANSACTION";

                            queriesList.Add(query);
                        }
                    }
                    break;
                // Inserts are idempotent by SyncGuid: for fields SyncGuid=G and Name=X, the result
                // is IF NOT EXISTS(SELECT 1 FROM [dbo].[Item] WITH (UPDLOCK) WHERE
                // [SyncGuid]=N'G') BEGIN INSERT INTO [dbo].[Item]([SyncGuid],[Name])
                // VALUES(N'G',N'X') END, inside a transaction, so replaying the job adds no
                // duplicate.
                case SchemaObjects.Deserialization.JobOperation.insert:
                    if (job.Record != null)
                    {
                        if (job.Record.Fields == null || job.Record.Fields.Count == 0)
                            break;
                        // The column list and the value list are built in the same loop, so each
                        // column lines up with its value.
                        var fieldName = "(";
                        var fieldValue = "(";
                        var syncGuid = "";
                        var lastRecordField = job.Record.Fields.LastOrDefault();
                        foreach (var recordField in job.Record.Fields)
                        {
                            if (IsLeftOutOnStoreSide(isServerSide, recordField))
                                continue;
                            // The ID column and its value each get the server-only marker lines,
                            // matching the UPDATE form.
                            if (recordField.Name.ToUpper() == "ID")
                                fieldName += Environment.NewLine + "--# BEGIN SERVER JOBS ONLY-";
                            fieldName += Environment.NewLine + "\t[" + recordField.Name + "]";
                            if (!recordField.Equals(lastRecordField))
                                fieldName += @",";
                            if (recordField.Name.ToUpper() == "ID")
                                fieldName += Environment.NewLine + "--# END SERVER JOBS ONLY-" + Environment.NewLine;


                            if (recordField.ForeignKey == null)
                            {
                                // The field named SYNCGUID (any case) supplies the value for the
                                // NOT EXISTS guard. Without such a field, the guard compares
                                // SyncGuid with an empty string.
                                if (recordField.Name.ToUpper() == "SYNCGUID")
                                    syncGuid = GetStringValue(recordField.Value.ToString());

                                if (recordField.Name.ToUpper() == "ID")
                                    fieldValue += Environment.NewLine + "--# BEGIN SERVER JOBS ONLY-";
                                var recordValue = GetStringValue(recordField);
                                if (recordValue == "NULL")
                                {
                                    fieldValue += Environment.NewLine + "\t\tNULL";
                                }
                                else
                                {
                                    // Non-null values are written as N'' literals, so they reach
                                    // the server as Unicode text and SQL Server converts them to
                                    // the column type.
                                    fieldValue += Environment.NewLine + "\t\tN'" + recordValue + "'";
                                }
                                if (!recordField.Equals(lastRecordField))
                                    fieldValue += @",";
                                if (recordField.Name.ToUpper() == "ID")
                                    fieldValue += Environment.NewLine + "--# END SERVER JOBS ONLY-" + Environment.NewLine;
                            }
                            else
                            {
                                // A foreign-key value is a subquery on the referenced table,
                                // giving 0 when no row matches.
                                fieldValue += Environment.NewLine + "\t\t(SELECT ISNULL(MAX(" + recordField.ForeignKey.Return.ToForeignKeyConverted(isServerSide)
                                                + "),0) FROM [dbo].[" + recordField.ForeignKey.TableName +
                                              "] WHERE [" + recordField.ForeignKey.FieldName + "]=N'" +
                                              GetStringValue(recordField.ForeignKey.FieldValue) + "')";
                                if (!recordField.Equals(lastRecordField))
                                    fieldValue += @",";
                            }
                        }
                        fieldName += ")";
                        fieldValue += ")";
                        query = "BEGIN TRANSACTION " + Environment.NewLine +
                                @" IF NOT EXISTS(SELECT 1 FROM [dbo].[" + job.Table + "] WITH (UPDLOCK) WHERE [SyncGuid]=N'" +
                                syncGuid + "')" + Environment.NewLine +
                                @" BEGIN " + Environment.NewLine +
                                @" INSERT INTO [dbo].[" + job.Table + "]" + fieldName + Environment.NewLine + "\tVALUES" + fieldValue + Environment.NewLine + @"END ";
                        query += Environment.NewLine + " COMMIT TRANSACTION";
                        queriesList.Add(query);
                    }

                    // Each record in Records gets its own guarded, transaction-wrapped INSERT,
                    // following the same rules as the single Record.
                    if (job.Records != null)
                    {
                        foreach (var record in job.Records)
                        {
                            if (record.Fields == null || record.Fields.Count == 0)
                                continue;
                            string fieldName = "(", fieldValue = "(", syncGuid = "";
                            var lastRecordField = record.Fields.LastOrDefault();
                            foreach (var recordField in record.Fields)
                            {
                                if (IsLeftOutOnStoreSide(isServerSide, recordField))
                                    continue;
                                if (recordField.Name.ToUpper() == "ID")
                                    fieldName += Environment.NewLine + "--# BEGIN SERVER JOBS ONLY-";
                                fieldName += Environment.NewLine + "\t[" + recordField.Name + "]";
                                if (!recordField.Equals(lastRecordField))
                                    fieldName += @",";
                                if (recordField.Name.ToUpper() == "ID")
                                    fieldName += Environment.NewLine + "--# END SERVER JOBS ONLY-" + Environment.NewLine;

                                if (recordField.ForeignKey == null)
                                {
                                    if (recordField.Name.ToUpper() == "SYNCGUID")
                                        syncGuid = GetStringValue(recordField.Value.ToString());

                                    if (recordField.Name.ToUpper() == "ID")
                                        fieldValue += Environment.NewLine + "--# BEGIN SERVER JOBS ONLY-";
                                    var recordValue = GetStringValue(recordField);
                                    if (recordValue == "NULL")
                                    {
                                        fieldValue += Environment.NewLine + "\t\tNULL";
                                    }
                                    else
                                    {
                                        fieldValue += Environment.NewLine + "\t\tN'" + recordValue + "'";
                                    }
                                    if (!recordField.Equals(lastRecordField))
                                        fieldValue += @",";
                                    if (recordField.Name.ToUpper() == "ID")
                                        fieldValue += Environment.NewLine + "--# END SERVER JOBS ONLY-" + Environment.NewLine;
                                }
                                else
                                {
                                    fieldValue += Environment.NewLine + "\t\t(SELECT ISNULL(MAX(" + recordField.ForeignKey.Return.ToForeignKeyConverted(isServerSide)
                                                    + "),0) FROM [dbo].[" + recordField.ForeignKey.TableName +
                                                  "] WHERE [" + recordField.ForeignKey.FieldName + "]=N'" +
                                                  GetStringValue(recordField.ForeignKey.FieldValue) + "')";
                                    if (!recordField.Equals(lastRecordField))
                                        fieldValue += @",";
                                }
                            }
                            fieldName += ")";
                            fieldValue += ")";
                            query = "BEGIN TRANSACTION " + Environment.NewLine +
                                    @" IF NOT EXISTS(SELECT 1 FROM [dbo].[" + job.Table +
                                    "] WITH (UPDLOCK) WHERE [SyncGuid]=N'" +
                                    syncGuid + "')" + Environment.NewLine +
                                    @" BEGIN " + Environment.NewLine +
                                    @" INSERT INTO [dbo].[" + job.Table + "]" + fieldName + Environment.NewLine + "\tVALUES" + fieldValue + " END " + Environment.NewLine;
                            query += "COMMIT TRANSACTION";
                            queriesList.Add(query);
                        }
                    }
                    
                    break;
            }

            // The wrapping is added only when the job produced statements, so a job with nothing
            // to do contributes an empty list.
            if (queriesList.Count > 0)
            {
                if (prerequisite != null)
                {
                    // The prerequisite check is inserted first and then pushed to second place by
                    // the BEGIN inserted after it, so the order is BEGIN, prerequisite check, the
                    // job's statements, END.
                    queriesList.Insert(0,
                        @"BEGIN TRANSACTION IF EXISTS(SELECT 1 from [dbo].[" + prerequisite.TableName +
                        "] WITH (UPDLOCK) WHERE [" +
                        prerequisite.Find.Field +
                        "] = N'" + GetStringValue(prerequisite.Find.Value) + "')" + Environment.NewLine + " COMMIT TRANSACTION");
                }
                queriesList.Insert(0, @"BEGIN" + Environment.NewLine);
                queriesList.Add(@"END");
            }
            return queriesList;
        }

        /// <summary>
        /// True only on the store side, for a field named ID (any case) that is a primary key and
        /// whose value is a boxed long.
        /// </summary>
        private static bool IsLeftOutOnStoreSide(bool isServerSide, SchemaObjects.Deserialization.Field recordField)
        {
            // The long type test matters: an ID whose value was deserialized as another type is
            // still written on the store side.
            if(!isServerSide && recordField.Name.ToUpper() == "ID" && recordField.Value != null && recordField.Value is long  && recordField.IsPK)
            {
                return true;
            }
            return false;
        }
        #endregion
    }
}
