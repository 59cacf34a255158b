/*
 * Builds a SerializationFactory of Jobs from a rule file. For each rule whose table appears in the
 * request, it reads the row whose SyncGuid matches each requested GUID. Rules run in
 * EnforceQueryOrder order. Each rule becomes a SELECT TOP (1) query in which foreign-key fields
 * are replaced by the SyncGuid of the referenced row. Build uses either its own connection or the
 * caller's transaction, while FastBuild needs a transaction and reuses one parameterised command
 * per rule. A GUID whose read yields no fields adds no Job.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using MELDADEX.Central.ObjectFactory.Rules.Validator;
using MELDADEX.Central.ObjectFactory.SchemaObjects.Serialization;

namespace MELDADEX.Central.ObjectFactory.Helpers
{
    public class SqlJobBuilder
    {
        private static SqlJobBuilder instance;

        /// <summary>
        /// Shared instance of the job builder.
        /// </summary>
        public static SqlJobBuilder Instance
        {
            get
            {
                if (instance == null) instance = new SqlJobBuilder();
                return instance;
            }
        }

        public SerializationFactory Build(string ruleFile, string table, Guid syncGuid, SqlTransaction transaction)
        {
            return this.Build(ruleFile, new Dictionary<string, List<Guid>>() { { table, new List<Guid>() { syncGuid } } }, transaction);
        }

        public SerializationFactory Build(string ruleFile, Dictionary<string, List<Guid>> entitiesSyncGuid, SqlTransaction transaction)
        {
            SerializationFactory serialization = new SerializationFactory(ruleFile);
            // The rule file is rejected before any connection opens if the rules, the jobs rule or
            // the job list is null, or if the job list is empty.
            if (serialization.BusinessObjectRules == null || serialization.BusinessObjectRules.JobsRule == null || serialization.BusinessObjectRules.JobsRule.Job == null || serialization.BusinessObjectRules.JobsRule.Job.Count == 0) throw new Exception(string.Format("The rule file \"{0}\" is not correct.", ruleFile));

            var conn = RHSqlConnectionHelper.CreateSqlConnection(DataFactory.ConnectionString);
            // With a transaction, the caller's connection is used and left open. Without one, a
            // fresh unpooled connection is opened here and closed in the finally block.
            if (transaction != null) conn = transaction.Connection;
            else conn.Open();

            try
            {
                // OrderBy is a stable sort, so rules with equal EnforceQueryOrder keep their order
                // from the file.
                foreach (var jobRule in serialization.BusinessObjectRules.JobsRule.Job.OrderBy(o => o.EnforceQueryOrder))
                {
                    if (!entitiesSyncGuid.ContainsKey(jobRule.TableName)) continue;
                    foreach (var entitySyncGuid in entitiesSyncGuid[jobRule.TableName])
                    {
                        Job job = this.BuildJob(conn, transaction, jobRule, entitySyncGuid);
                        if (job != null) serialization.Jobs.Add(job);
                    }
                }
            }
            finally
            {
                if (transaction == null) conn.Close();
            }
            return serialization;
        }

        /// <summary>
        /// Works on a factory whose rules are already loaded and does no validity check. The
        /// transaction must be non-null and its connection open.
        /// </summary>
        public SerializationFactory FastBuild(SerializationFactory factory, Dictionary<string, List<Guid>> entitiesSyncGuid, SqlTransaction transaction)
        {
            foreach (JobRule jobRule in factory.BusinessObjectRules.JobsRule.Job.OrderBy(o => o.EnforceQueryOrder))
            {
                if (!entitiesSyncGuid.ContainsKey(jobRule.TableName))
                {
                    continue;
                }
                // Enum.Parse is case-sensitive here, so Operation must spell a member name exactly
                // or ArgumentException is thrown.
                JobOperation jobOperation = (JobOperation)Enum.Parse(typeof(JobOperation), jobRule.Operation);
                using (SqlCommand sqlCommand = transaction.Connection.CreateCommand())
                {
                    sqlCommand.Transaction = transaction;
                    sqlCommand.CommandText = this.GetSqlQuery(jobRule);
                    // The parameter is created once with a placeholder value, and each GUID
                    // overwrites the value before the command executes.
                    sqlCommand.Parameters.Add(new SqlParameter("entitySyncGuid", Guid.Empty));
                    foreach (Guid guid in entitiesSyncGuid[jobRule.TableName])
                    {
                        Job job = new Job(jobRule.TableName, jobOperation, guid);
                        // Only update and delete jobs record the GUID as their find key.
                        if (job.JobOperation == JobOperation.update || job.JobOperation == JobOperation.delete)
                        {
                            job.AddFind(guid);
                        }
                        sqlCommand.Parameters["entitySyncGuid"].Value = guid;
                        using (SqlDataReader sqlDataReader = sqlCommand.ExecuteReader())
                        {
                            if (sqlDataReader.Read())
                            {
                                this.MapJob(sqlDataReader, job);
                            }
                        }
                        // The job is added only if it received fields; when no row matched, MapJob
                        // was never called for it.
                        if (job.Fields.Count > 0)
                        {
                            factory.Jobs.Add(job);
                        }
                    }
                }
            }
            return factory;
        }

        public string GetSqlQuery(JobRule jobRule)
        {
            // Produces the parameterised form that FastBuild fills through the entitySyncGuid
            // parameter.
            return this.GetSqlQuery(jobRule, "@entitySyncGuid");
        }

        public string GetSqlQuery(JobRule jobRule, Guid entitySyncGuid)
        {
            // The GUID is embedded as a quoted literal; Guid.ToString yields only hex digits and
            // hyphens.
            return this.GetSqlQuery(jobRule, string.Format("'{0}'", entitySyncGuid));
        }

        public string GetSqlQuery(JobRule jobRule, string entitySyncGuid)
        {
            // For a rule on table Item with a plain field Name and a foreign field StoreId fetched
            // as Id from Store, the result is: SELECT TOP (1) A.[Name], (SELECT [SyncGuid] FROM
            // [Store] WHERE [Id] = A.[StoreId]) AS [StoreId] FROM [Item] AS A WHERE [SyncGuid] =
            // @entitySyncGuid.
            return string.Format("{0} FROM [{1}] AS A WHERE [SyncGuid] = {2}", "SELECT TOP (1) " + string.Join(", ", from fieldRule in jobRule.Fields
                                                                                                                      select (!fieldRule.Foreignkey) ? ("A.[" + fieldRule.Name + "]") : ("(SELECT [SyncGuid] FROM [" + fieldRule.ForeignTable + "] WHERE [" + fieldRule.Fetch + "] = A.[" + fieldRule.Name + "]) AS [" + fieldRule.Name + "]")), jobRule.TableName, entitySyncGuid);
        }

        public void MapJob(SqlDataReader reader, Job job)
        {
            var dictionary = new Dictionary<string, object>();
            for (int i = 0; i < reader.FieldCount; i++)
            {
                var fieldName = reader.GetName(i);
                // Column names become dictionary keys, so a repeated column name makes Add throw.
                // DBNull values are kept as read.
                dictionary.Add(fieldName, reader[i]);
            }
            job.AddFields(dictionary, true);
        }

        private Job BuildJob(SqlConnection connection, SqlTransaction transaction, JobRule jobRule, Guid entitySyncGuid)
        {
            string sqlQuery = this.GetSqlQuery(jobRule, entitySyncGuid);
            if (string.IsNullOrWhiteSpace(sqlQuery)) return null;

            Job job = new Job(jobRule.TableName, (JobOperation)Enum.Parse(typeof(JobOperation), jobRule.Operation), entitySyncGuid);
            // Update and delete jobs get their find key before the row is read, just as in
            // FastBuild.
            if (job.JobOperation == JobOperation.update || job.JobOperation == JobOperation.delete) job.AddFind(entitySyncGuid);

            using (var command = RHSqlConnectionHelper.CreateCommand(connection))
            {
                if (transaction != null) command.Transaction = transaction;
                command.CommandText = sqlQuery;
                // Only the first row is mapped, and the TOP (1) in the query returns at most one.
                using (var sqlReader = command.ExecuteReader())
                    if (sqlReader.Read())
                        this.MapJob(sqlReader, job);
            }
            if (job.Fields.Count > 0)
                return job;
            return null;
        }
    }
}
