/*
 * Static ADO.NET helpers that run SQL Server commands and return row counts, scalars,
 * single-column lists or mapped objects. Overloads that take a query string build a command
 * through RHSqlConnectionHelper and pass it on to the SqlCommand overload. Connection-string
 * overloads create, open and dispose their own connection. Connection overloads open the
 * connection only if it is closed and then leave it open. Transaction overloads bind the command
 * to the transaction's connection and never open it. QueryAsync and ExecuteQuery read column 0 of
 * each row. Map fills new T objects by matching writable property names to column names without
 * regard to case, and caches the property list for each type in a shared dictionary.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace MELDADEX.Central.ObjectFactory.Helpers
{
    public static class DataHelpers
    {
        /// <summary>
        /// Cache of each mapped type's writable properties. It is filled on the first Map call for
        /// a type and never cleared. Concurrent, as Map may run on several threads at once.
        /// </summary>
        private static ConcurrentDictionary<Type, List<PropertyInfo>> propertyDict = new ConcurrentDictionary<Type, List<PropertyInfo>>();

        public static async Task<int> ExecuteNonQueryAsync(string connectionString, string query)
        {
            // Wraps the query in a command that has the helper's 600-second timeout, then hands it
            // to the overload that owns the connection.
            return await DataHelpers.ExecuteNonQueryAsync(connectionString, RHSqlConnectionHelper.CreateSqlCommand(query));
        }

        public static async Task<int> ExecuteNonQueryAsync(string connectionString, SqlCommand sqlCommand)
        {
            // This call owns the connection: it is opened here and disposed only after the awaited
            // execution has finished.
            using (SqlConnection conn = RHSqlConnectionHelper.CreateSqlConnection(connectionString))
            {
                sqlCommand.Connection = conn;
                await conn.OpenAsync();
                // The result is the rows-affected count that SQL Server reports for the batch.
                return await sqlCommand.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// T must be a value type, and each element is column 0 of one row.
        /// </summary>
        public static async Task<List<T>> QueryAsync<T>(string connectionString, string query) where T : struct
        {
            return await DataHelpers.QueryAsync<T>(connectionString, RHSqlConnectionHelper.CreateSqlCommand(query));
        }

        public static async Task<List<T>> QueryAsync<T>(string connectionString, SqlCommand sqlCommand) where T : struct
        {
            using (SqlConnection conn = RHSqlConnectionHelper.CreateSqlConnection(connectionString))
            {
                // The connection is new and therefore closed, so the overload called here opens
                // it; the using block disposes it once the list is built.
                return await DataHelpers.QueryAsync<T>(conn, sqlCommand);
            }
        }

        public static async Task<List<T>> QueryAsync<T>(SqlConnection connection, string query) where T : struct
        {
            return await DataHelpers.QueryAsync<T>(connection, RHSqlConnectionHelper.CreateSqlCommand(query));
        }

        public static async Task<List<T>> QueryAsync<T>(SqlConnection connection, SqlCommand sqlCommand) where T : struct
        {
            sqlCommand.Connection = connection;
            // Only a closed connection is opened here. An open connection is reused and left open,
            // so the caller keeps ownership of it.
            if (connection.State == System.Data.ConnectionState.Closed)
            {
                await connection.OpenAsync();
            }
            List<T> results = new List<T>();
            using (SqlDataReader dr = await sqlCommand.ExecuteReaderAsync())
            {
                while (await dr.ReadAsync())
                {
                    // Only the first column is read and any further columns are ignored.
                    // GetFieldValue<T> throws on DBNull or on a mismatched type. A query that
                    // returns no rows gives an empty list.
                    results.Add(dr.GetFieldValue<T>(0));
                }
            }
            return results;
        }

        /// <summary>
        /// Synchronous counterpart of ExecuteNonQueryAsync that opens its own connection and
        /// returns the rows-affected count.
        /// </summary>
        public static int ExecuteNonQuery(string connectionString, SqlCommand command)
        {
            int result = 0;

            // Throw an exception if there is a command missing.

            if (command == null)
            {
                throw new ArgumentNullException("command");
            }

            // Open a SQL connection.

            using (SqlConnection connection = RHSqlConnectionHelper.CreateSqlConnection(connectionString))
            {
                connection.Open();
                command.Connection = connection;

                try
                {

                    // The finally block closes the connection even when execution throws;
                    // disposing the connection at the end of the using block would also close it.
                    result = command.ExecuteNonQuery();

                }

                finally
                {

                    // Close the SQL connection.

                    connection.Close();

                }

            }

            return result;
        }

        /// <summary>
        /// Unlike QueryAsync there is no struct constraint, so reference types such as string can
        /// be read from column 0.
        /// </summary>
        public static List<T> ExecuteQuery<T>(string connectionString, SqlCommand command)
        {
            List<T> data = new List<T>();

            // Throw an exception if there is a command missing.

            if (command == null)
            {
                throw new ArgumentNullException("command");
            }

            // Open a SQL connection.

            using (SqlConnection connection = RHSqlConnectionHelper.CreateSqlConnection(connectionString))
            {
                connection.Open();
                command.Connection = connection;

                try
                {

                    SqlDataReader reader = command.ExecuteReader();

                    while (reader.Read())
                    {
                        data.Add(reader.GetFieldValue<T>(0));
                    }

                }

                finally
                {

                    // Close the SQL connection.

                    connection.Close();

                }

            }

            return data;
        }

        public static async Task<List<T>> QueryAsync<T>(SqlTransaction transaction, string query) where T : struct
        {
            return await DataHelpers.QueryAsync<T>(transaction, RHSqlConnectionHelper.CreateSqlCommand(query));
        }

        public static async Task<List<T>> QueryAsync<T>(SqlTransaction transaction, SqlCommand sqlCommand) where T : struct
        {
            // Nothing here opens the connection, so the transaction's connection must already be
            // open. ADO.NET requires a command on a connection with a pending local transaction to
            // carry that transaction, which is why both properties are set.
            sqlCommand.Connection = transaction.Connection;
            sqlCommand.Transaction = transaction;
            List<T> results = new List<T>();
            using (SqlDataReader dr = await sqlCommand.ExecuteReaderAsync())
            {
                while (await dr.ReadAsync())
                {
                    results.Add(dr.GetFieldValue<T>(0));
                }
            }
            return results;
        }

        public static Task<List<T>> Map<T>(string connectionString, string query) where T : new()
        {
            // Returns the inner task directly without awaiting it; the overload that receives it
            // creates and disposes the connection.
            return DataHelpers.Map<T>(connectionString, RHSqlConnectionHelper.CreateSqlCommand(query));
        }

        public static async Task<List<T>> Map<T>(string connectionString, SqlCommand sqlCommand) where T : new()
        {
            using (SqlConnection conn = RHSqlConnectionHelper.CreateSqlConnection(connectionString))
            {
                sqlCommand.Connection = conn;
                await conn.OpenAsync();
                // The mapping is awaited inside the using block, so the connection stays open
                // until every row has been read.
                return await DataHelpers.Map<T>(sqlCommand);
            }
        }

        public static async Task<List<T>> Map<T>(SqlTransaction transaction, string query) where T : new()
        {
            return await DataHelpers.Map<T>(transaction, RHSqlConnectionHelper.CreateSqlCommand(query));
        }

        public static async Task<List<T>> Map<T>(SqlTransaction transaction, SqlCommand sqlCommand) where T : new()
        {
            // The command runs on the transaction's connection as it stands; that connection is
            // never opened or closed here.
            sqlCommand.Transaction = transaction;
            sqlCommand.Connection = transaction.Connection;
            return await DataHelpers.Map<T>(sqlCommand);
        }

        /// <summary>
        /// Core mapper that the public Map overloads share. The command's connection must already
        /// be open. If the result has no rows, the schema is never read and an empty list is
        /// returned.
        /// </summary>
        private static async Task<List<T>> Map<T>(SqlCommand sqlCommand) where T : new()
        {
            List<T> result = new List<T>();
            using (SqlDataReader dataReader = await sqlCommand.ExecuteReaderAsync())
            {
                if (dataReader.HasRows)
                {
                    // Column names are lower-cased once so that property names match regardless of
                    // case. For example, a column SYNCGUID fills a property SyncGuid.
                    var dataReaderColumns = (from DataRow row in dataReader.GetSchemaTable().Rows
                                             select (row["ColumnName"] as string).ToLower()).ToList();
                    Type type = typeof(T);
                    // Reflection over T runs only the first time that type is mapped, and only
                    // writable properties are kept.
                    if (!DataHelpers.propertyDict.ContainsKey(type))
                    {
                        DataHelpers.propertyDict[type] = type.GetProperties().Where(pInfo => pInfo.CanWrite).ToList();
                    }
                    // Properties that have no matching column are skipped and keep whatever value
                    // T's constructor gave them.
                    var props = (from pInfo in DataHelpers.propertyDict[type]
                                 where dataReaderColumns.Contains(pInfo.Name.ToLower())
                                 select pInfo).ToList();
                    while (await dataReader.ReadAsync())
                    {
                        T item = new T();
                        foreach (PropertyInfo prop in props)
                        {
                            // The indexer looks the column up by the property's own name.
                            // SqlDataReader tries an exact match first and then a case-insensitive
                            // one.
                            object value = dataReader[prop.Name];
                            int dataReaderColumnIndex = dataReaderColumns.IndexOf(prop.Name.ToLower());
                            // timestamp (rowversion) columns arrive as byte arrays. A ulong
                            // property receives them decoded as a number, and any other property
                            // type goes through ChangeType.
                            if (dataReaderColumnIndex >= 0 && dataReader.GetDataTypeName(dataReaderColumnIndex) == "timestamp")
                            {
                                if (prop.PropertyType == typeof(ulong))
                                {
                                    prop.SetValue(item, DataHelpers.TimeStampToULong(value), null);
                                }
                                else
                                {
                                    prop.SetValue(item, DataHelpers.ChangeType(value, prop.PropertyType), null);
                                }

                            }
                            else if (prop.PropertyType.BaseType.FullName == "System.Enum" && !Convert.IsDBNull(value))
                            {
                                prop.SetValue(item, value, null);
                            }
                            else if (Convert.IsDBNull(value))
                            {
                                // DBNull becomes null on the property, whatever its type.
                                prop.SetValue(item, null, null);
                            }
                            else if (value.GetType().ToString() == "System.DateTime")
                            {

                                // DateTime values are assigned as read, so the property must
                                // accept a DateTime.
                                prop.SetValue(item, value, null);
                            }
                            else
                            {
                                // Every other value goes through ChangeType. For example, a
                                // decimal 2.5 placed into an int property becomes 2, because
                                // Convert rounds to even.
                                prop.SetValue(item, DataHelpers.ChangeType(value, prop.PropertyType), null);
                            }
                        }
                        result.Add(item);
                    }
                }
            }
            return result;
        }

        public static Task<object> ExecuteScalarAsync(string connectionString, string query)
        {
            return DataHelpers.ExecuteScalarAsync(connectionString, RHSqlConnectionHelper.CreateSqlCommand(query));
        }

        public static async Task<object> ExecuteScalarAsync(string connectionString, SqlCommand sqlCommand)
        {
            using (SqlConnection conn = RHSqlConnectionHelper.CreateSqlConnection(connectionString))
            {
                sqlCommand.Connection = conn;
                await conn.OpenAsync();
                return await sqlCommand.ExecuteScalarAsync();
            }
        }

        public static Task<object> ExecuteScalarAsync(SqlConnection connection, string query)
        {
            return DataHelpers.ExecuteScalarAsync(connection, RHSqlConnectionHelper.CreateSqlCommand(query));
        }

        public static async Task<object> ExecuteScalarAsync(SqlConnection connection, SqlCommand sqlCommand)
        {
            sqlCommand.Connection = connection;
            // As with QueryAsync, a connection that is already open is used as it is and left
            // open.
            if (connection.State == System.Data.ConnectionState.Closed)
            {
                await connection.OpenAsync();
            }
            // The result is the first column of the first row, or null when the query returns no
            // rows.
            return await sqlCommand.ExecuteScalarAsync();
        }

        public static async Task<int> ExecuteNonQueryAsync(SqlTransaction transaction, string query)
        {
            return await DataHelpers.ExecuteNonQueryAsync(transaction, RHSqlConnectionHelper.CreateSqlCommand(query));
        }

        public static async Task<int> ExecuteNonQueryAsync(SqlTransaction transaction, SqlCommand sqlCommand)
        {
            // The transaction's connection must already be open, and the command joins that
            // transaction.
            sqlCommand.Connection = transaction.Connection;
            sqlCommand.Transaction = transaction;
            return await sqlCommand.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Reads a rowversion byte array as a big-endian unsigned number. The bytes are reversed in
        /// place, so the caller's array is changed, and BitConverter then reads them in machine
        /// order. For example, 00 00 00 00 00 00 07 D1 gives 2001. Null, a value that is not a byte
        /// array, or an empty array returns 0. BitConverter throws if fewer than eight bytes
        /// remain.
        /// </summary>
        public static ulong TimeStampToULong(object timeStamp)
        {
            if (timeStamp != null)
            {
                if (timeStamp is byte[])
                {
                    byte[] converted = timeStamp as byte[];
                    if (converted.Length != 0)
                    {
                        Array.Reverse(converted);
                        return BitConverter.ToUInt64(converted, 0);
                    }
                }
            }

            return 0;
        }

        /// <summary>
        /// Converts a value to a type, unwrapping Nullable&lt;T&gt; first. For a nullable target,
        /// null returns null. An enum target takes the member of that number.
        /// </summary>
        private static object ChangeType(object value, Type conversion)
        {
            Type t = conversion;

            if (t.IsGenericType && t.GetGenericTypeDefinition().Equals(typeof(Nullable<>)))
            {

                if (value == null)
                    return null;

                // From here on the target is the underlying type, so int? is converted as int.
                t = Nullable.GetUnderlyingType(t);
            }

            // Enum.ToObject accepts any integral value, including one that matches no declared
            // member.
            if (t.IsEnum)
                return Enum.ToObject(t, value);

            // Convert.ChangeType needs an IConvertible value unless the value already has the
            // target type. A null value with a non-nullable value-type target throws.
            return Convert.ChangeType(value, t);
        }
    }
}
