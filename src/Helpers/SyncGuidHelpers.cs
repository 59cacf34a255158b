using System;
using System.Collections.Concurrent;
using MELDADEX.Central.ObjectFactory.Rules.Validator;

namespace MELDADEX.Central.ObjectFactory.Helpers
{
    public static class SyncGuidHelpers
    {
        /// <summary>
        /// Generates the sync GUID.
        /// construction is Store ID + 32 other hex
        /// </summary>
        /// <param name="storeId">The store id</param>
        /// <returns>A store ID + 32 alphanumerical characters</returns>
        public static Guid GenerateSyncGuid(int storeId)
        {
            if (storeId < 0 || storeId > 0xfff) // 0xfff = 4095
                throw new ArgumentOutOfRangeException(
                    $"The store ID has to be greater than -1 and lower than 4096. Current value: {storeId}");

            // The store ID replaces the first three hex digits of a random GUID. For example,
            // storeId 26 gives a GUID starting "01a", and 4095 gives "fff".
            var sSyncGuid = $"{storeId:x}".PadLeft(3, '0') + Guid.NewGuid().ToString().Substring(3);
            return Guid.Parse(sSyncGuid);
        }

        /// <summary>
        /// Gets the sync GUID by id.
        /// </summary>
        /// <param name="connectionString">The connection string.</param>
        /// <param name="tableName">Name of the table.</param>
        /// <param name="column">The column.</param>
        /// <param name="id">The ID.</param>
        /// <returns>The sync GUID for the specified id or empty guid if not found.</returns>
        public static Guid GetSyncGuidFromId(string connectionString, string tableName, string column, object id)
        {
            var syncGuid = Guid.Empty;
            // Names are bracket-quoted with "]" doubled, and the id travels as a parameter.
            var query = $"SELECT [SyncGUID] FROM [dbo].[{tableName?.Replace("]", "]]")}] WHERE [{column?.Replace("]", "]]")}]=@id";
            using (var conn = RHSqlConnectionHelper.CreateSqlConnection(connectionString))
            using (var cmd = RHSqlConnectionHelper.CreateCommand(conn))
            {
                cmd.CommandText = query;
                // A null id is sent as NULL, which "=" never matches, so the result is Guid.Empty.
                cmd.Parameters.AddWithValue("@id", id ?? DBNull.Value);
                conn.Open();
                using (var reader = cmd.ExecuteReader())
                    while (reader.Read())
                        syncGuid = reader.GetGuid(0);
                conn.Close();
            }

            return syncGuid;
        }

    }
}
