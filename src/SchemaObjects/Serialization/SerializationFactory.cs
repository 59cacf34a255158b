/*
 * Builds a sync-job JSON payload for one business object from an XML rule template. The
 * constructor deserializes the template into a BusinessObjectRule. Callers then fill Jobs (with
 * their Collections, Find entries and Fields), the catalogs and the prerequisites.
 * ValidateAndImplement checks each job against the rules and rewrites its fields in place, turning
 * foreign keys into lookups and adding defaults and read-only values. GenerateJson does no
 * validation itself: it copies the jobs as they stand into the Deserialization shapes and
 * serializes them. The isImplemented flag makes the rule pass run at most once with success per
 * factory.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using MELDADEX.Central.ObjectFactory.Exceptions;
using MELDADEX.Central.ObjectFactory.Helpers;
using MELDADEX.Central.ObjectFactory.Rules.Validator;
using MELDADEX.Central.ObjectFactory.SchemaObjects.Deserialization;

namespace MELDADEX.Central.ObjectFactory.SchemaObjects.Serialization
{
    public class SerializationFactory
    {
        /// <summary>
        /// Rules come either from LoadTemplateFile or from CloneToBlank. GenerateJson reads Name
        /// and Destination from them, and ValidateAndImplement walks their JobsRule and LinkedJob
        /// entries.
        /// </summary>
        private BusinessObjectRule _businessObjectRules;
        /// <summary>
        /// Set only at the end of a complete ValidateAndImplement pass. Once it is true, later
        /// calls return true at once, so jobs changed after that point are not checked again.
        /// </summary>
        private bool isImplemented;
        
        /// <summary>
        /// Semicolon-terminated list built by AddParentJob. It starts null, and concatenating onto
        /// null gives just the appended text.
        /// </summary>
        public string ParentJobsSyncGuids { get; private set; }
        public string TemplateFile { get; private set; }
        public BusinessObjectRule BusinessObjectRules { get { return _businessObjectRules; } }

        public List<Job> Jobs { get; private set; } = new List<Job>();
        public List<GlobalCatalog> GlobalCatalogs { get; set; } = new List<GlobalCatalog>();
        public List<OtherStoresGlobalCatalog> OtherStoresGlobalCatalogs { get; set; } = new List<OtherStoresGlobalCatalog>();
        public List<PrerequisiteTable> Prerequisites { get; set; } = new List<PrerequisiteTable>();

        /// <summary>
        /// The path must be non-empty and name an existing file, otherwise FileLoadException is
        /// thrown. The rules are loaded at once, so a template that XmlSerializer cannot read fails
        /// in the constructor rather than at validation.
        /// </summary>
        public SerializationFactory(string templateFile)
        {
            if (string.IsNullOrEmpty(templateFile) || !File.Exists(templateFile))
            {
                throw new FileLoadException();
            }
            TemplateFile = templateFile;

            LoadTemplateFile();
        }

        /// <summary>
        /// Leaves TemplateFile and the rules unset; CloneToBlank fills both through an object
        /// initializer.
        /// </summary>
        internal SerializationFactory()
        {
        }

        public void AddParentJob(Guid syncGuid)
        {
            // Guid.Empty is skipped, so it never appears in ParentJobsSyncGuids.
            if (syncGuid == Guid.Empty)
            {
                return;
            }
            // Example: two calls with Guids A and B give "A;B;", with a trailing separator after
            // each entry.
            ParentJobsSyncGuids = ParentJobsSyncGuids + syncGuid + ";";
        }

        public string GenerateJson(Guid jobSyncGuid)
        {
            // The three header versions are fixed at "1.0.0". SyncJob carries the caller's Guid as
            // JobId and starts with an empty Jobs container that the steps below fill.
            var bo = new Deserialization.BusinessObject
            {
                BoName = _businessObjectRules.Name,
                DbVersion = "1.0.0",
                SoftwareVersion = "1.0.0",
                Version = "1.0.0",
                SyncJob = new Deserialization.SyncJob { JobId = jobSyncGuid, Jobs = new Deserialization.Jobs() },
                
            };
            // A blank Destination in the rules leaves bo.Destination null.
            if(!string.IsNullOrWhiteSpace(_businessObjectRules.Destination)) { bo.Destination = _businessObjectRules.Destination; }
            
            // The Prerequisites, GlobalCatalog and OtherStoresGlobalCatalog lists are created only
            // when there is something to put in them, so an empty or null source leaves the target
            // property null rather than an empty list.
            if (Prerequisites != null && Prerequisites.Any())
            {
                bo.SyncJob.Jobs.Prerequisites = new List<PrerequisiteTable>();
                bo.SyncJob.Jobs.Prerequisites.AddRange(Prerequisites);
            }
            
            if (GlobalCatalogs != null && GlobalCatalogs.Any())
            {
                bo.SyncJob.Jobs.GlobalCatalog = new List<Deserialization.GlobalCatalog>();
                // Each catalog entry is copied field by field into a new
                // Deserialization.GlobalCatalog, so the payload does not hold the caller's
                // objects.
                foreach (var jobGc in GlobalCatalogs)
                {
                    var gc = new Deserialization.GlobalCatalog()
                    {
                        StoreId = jobGc.StoreId,
                        SyncGuid = jobGc.SyncGuid,
                        TableName = jobGc.TableName,
                    };
                    bo.SyncJob.Jobs.GlobalCatalog.Add(gc);
                }
            }

            if (OtherStoresGlobalCatalogs != null && OtherStoresGlobalCatalogs.Any())
            {
                bo.SyncJob.Jobs.OtherStoresGlobalCatalog = new List<Deserialization.OtherStoresGlobalCatalog>();
                foreach (var ostore in OtherStoresGlobalCatalogs)
                {
                    var os = new Deserialization.OtherStoresGlobalCatalog
                    {
                        ParentSyncGuid = ostore.ParentSyncGuid,
                        ParentTableName = ostore.ParentTableName,
                        TargetTableName = ostore.TargetTableName,
                        TargetSyncGuid = ostore.TargetSyncGuid
                    };
                    bo.SyncJob.Jobs.OtherStoresGlobalCatalog.Add(os);
                }
            }

            // JobList is always created, so an empty Jobs list yields an empty list rather than
            // null.
            bo.SyncJob.Jobs.JobList = new List<Deserialization.Job>();
            foreach (var j in Jobs)
            {
                var job = new Deserialization.Job
                {
                    Operation = (Deserialization.JobOperation) Enum.Parse(typeof (Deserialization.JobOperation), j.JobOperation.ToString()),
                    Table = j.Table,
                    EnforceQueryOrder = j.EnforceQueryOrder,                    
                    BypassOperationIfNotExists = j.BypassOperationIfNotExists,
                    Record = new Deserialization.Record
                    {
                        Fields = new List<Deserialization.Field>()
                    }
                };
                AddRecord(j, job);
                // The list is flat and ordered: each parent job comes directly before its own
                // collection jobs. For example, with parents A and B the order is A, A's rows, B,
                // B's rows.
                bo.SyncJob.Jobs.JobList.Add(job);
                if (j.Collections != null)
                    foreach (var collection in j.Collections)
                    {
                        // Collection jobs copy the operation, Table and EnforceQueryOrder;
                        // BypassOperationIfNotExists is not set here.
                        var colJob = new Deserialization.Job
                        {
                            Operation = (Deserialization.JobOperation) Enum.Parse(typeof (Deserialization.JobOperation), collection.JobOperation.ToString()),
                            Table = collection.Table,
                            EnforceQueryOrder = collection.EnforceQueryOrder,                      
                            Record = new Deserialization.Record
                            {
                                Fields = new List<Deserialization.Field>()
                            }
                        };
                        AddRecord(collection, colJob);
                        
                        bo.SyncJob.Jobs.JobList.Add(colJob);
                    }
            }

            return DataFactory.Jsonify(bo,Newtonsoft.Json.Formatting.Indented);

        }

        /// <summary>
        /// Carries a job's finds and fields into its record, for a parent job and for each
        /// collection row.
        /// </summary>
        private static void AddRecord(Job j, Deserialization.Job job)
        {
            // Record.Find is created only when the job has finds, so a job without them leaves
            // Find null in the payload.
            if (j.Find != null && j.Find.Any())
            {
                if(job.Record.Find == null) { job.Record.Find = new List<Deserialization.RecordFind>(); }
                foreach (var jobFind in j.Find)
                {
                    // Each find entry is either a bare SyncGuid or, when Lookup is set, a lookup
                    // by table, field and value. The Lookup case does not copy the SyncGuid.
                    if (jobFind.Lookup == null)
                    {
                        job.Record.Find.Add(new Deserialization.RecordFind{SyncGuid = jobFind.SyncGuid});
                    }
                    else
                    {
                        job.Record.Find.Add(new Deserialization.RecordFind{Lookup = new Deserialization.RecordFindLookup
                            {
                                FieldName = jobFind.Lookup.FieldName,
                                Return = jobFind.Lookup.Return,
                                TableName = jobFind.Lookup.TableName,
                                Value = jobFind.Lookup.Value
                            }});   
                    }
                }
            }
            // Plain fields carry Name, Value, IsPK, Type and DeltaOperation; DefaultValue is not
            // copied into the payload.
            foreach (var f in j.Fields)
            {
                if (f.ForeignValue == null)
                {
                    job.Record.Fields.Add(new Deserialization.Field
                    {
                        Name = f.Name,
                        Value = f.Value,
                        IsPK = f.IsPK,
                        Type = f.Type,
                        DeltaOperation = f.DeltaOperation
                    });
                }
                else
                {
                    // Foreign-key fields carry only Name and ForeignKey. Value, Type and
                    // DeltaOperation stay null and are omitted from the JSON, and IsPK is written
                    // as false.
                    var recordField = new Deserialization.Field
                    {
                        Name = f.Name,
                        ForeignKey = new Deserialization.ForeignValue
                        {
                            Return = f.ForeignValue.Return,
                            TableName = f.ForeignValue.TableName,
                            FieldName = f.ForeignValue.FieldName,
                            FieldValue = f.ForeignValue.FieldValue
                        }
                    };
                    job.Record.Fields.Add(recordField);
                }
            }
        }

        /// <summary>
        /// Returns null for blank or unparseable text. Parsing follows the current culture, and
        /// ToUniversalTime treats a value of Unspecified kind as local time: 10:00 parsed on a
        /// machine at UTC+2 becomes 08:00 UTC.
        /// </summary>
        public static DateTime? ConvertToUtc(string value)
        {
            if(string.IsNullOrWhiteSpace(value))
            {
                return null;
            }
            DateTime dt;
            if (DateTime.TryParse(value, out dt))
            {
                return dt.ToUniversalTime();
            }
            return null;
        }

        /// <summary>
        /// Returns false, without throwing, when Jobs is empty, when a value fails
        /// CheckValueIsType, or when a mandatory linked job is missing. It throws for a missing
        /// mandatory job or field, a missing find on update or delete, or a read-only field the
        /// caller set. After a false or thrown result isImplemented stays false, but changes
        /// already made to the jobs remain, so a retry runs the rules over fields that are partly
        /// rewritten.
        /// </summary>
        public bool ValidateAndImplement(bool bypassMandatory = false)
        {
            if (isImplemented) {
                return true;
            }
            if (Jobs == null || !Jobs.Any()) {
                return false;
            }
            // bypassMandatory skips InitialCheck, the mandatory-job check and the missing-field
            // throws. Rule defaults and read-only values are still added.
            if (!bypassMandatory) {
                InitialCheck();
            }
            foreach (var jobRule in _businessObjectRules.JobsRule.Job)
            {
                // Table names are compared ignoring case here, while the linked-job collection
                // tables below are compared with ==, which is case-sensitive.
                if (!bypassMandatory && jobRule.IsMandatory && Jobs.All(x => !x.Table.Equals(jobRule.TableName, StringComparison.InvariantCultureIgnoreCase)))
                {
                    throw new MissingJobException(jobRule.TableName + " is mandatory for this business object");
                }
                // A job matches a rule only when both its table and its operation name agree, so
                // one table can have separate rules per operation. Jobs that match no rule pass
                // through this loop unchanged.
                var matchingJobs = Jobs.Where(x => x.Table.Equals(jobRule.TableName,StringComparison.InvariantCultureIgnoreCase) && x.JobOperation.ToString().Equals(jobRule.Operation,StringComparison.InvariantCultureIgnoreCase));
                foreach (var j in matchingJobs)
                {
                    // These rule values overwrite whatever the caller set on the job.
                    j.EnforceQueryOrder = jobRule.EnforceQueryOrder;
                    j.BypassOperationIfNotExists = jobRule.BypassOperationIfNotExists;
                    if (j.JobOperation == JobOperation.update || j.JobOperation == JobOperation.delete)
                    {
                        // Update and delete jobs need at least one find to locate the target row;
                        // insert jobs are not checked for this.
                        if (j.Find == null || !j.Find.Any())
                        {
                            throw new MissingJobFieldException("An update statement " + jobRule.TableName + " requires to implement a job find (by using AddFind()");
                        }                        
                    }
                    foreach (var ruleField in jobRule.Fields)
                    {
                        // if the field is a PK and the operation is update then it cannot be updated.
                        if (ruleField.IsPK && j.JobOperation == JobOperation.update)
                        {
                            // RemoveAll drops every case-insensitive match, so even a duplicated
                            // PK field is removed entirely. The continue then skips every other
                            // check for this rule field.
                            if (j.Fields.Any(x => x.Name.ToUpper() == ruleField.Name.ToUpper()))
                            {
                                j.Fields.RemoveAll(x=>x.Name.ToUpper() == ruleField.Name.ToUpper());
                            }
                            continue;
                        } 
                        // This branch skips rule fields named SyncGuid and foreign keys. Foreign
                        // keys are handled further down; a SyncGuid rule field that is not a
                        // foreign key gets no handling at all.
                        if (ruleField.Name.ToUpper() != "SYNCGUID" && !ruleField.Foreignkey)
                        {
                            var jobField = j.Fields.FirstOrDefault(x => x.Name.ToUpper() == ruleField.Name.ToUpper());
                            // A missing writable field gets the rule default when one exists. It
                            // is an error only if the rule marks it mandatory and bypassMandatory
                            // is false. In every non-throwing case the continue skips the type
                            // check, so an added default is never type-checked.
                            if (jobField == null && !ruleField.IsReadOnly)
                            {
                                if (!string.IsNullOrEmpty(ruleField.DefaultValue))
                                {
                                    j.Fields.Add(new Field
                                    {
                                        Name = ruleField.Name,
                                        Value = ruleField.DefaultValue,
                                        DeltaOperation = ruleField.DeltaOperation,
                                        Type = ruleField.Type,
                                        IsPK = ruleField.IsPK
                                    });
                                }
                                if (bypassMandatory) continue;
                                if (!ruleField.IsMandatory) continue;
                                throw new MissingJobFieldException(ruleField.Name +
                                                                   " in " + jobRule.TableName +
                                                                   " is mandatory and is missing");
                            }
                            // The rule's DeltaOperation always replaces the caller's, even when
                            // the rule value is null.
                            if(jobField != null)
                            {
                                jobField.DeltaOperation = ruleField.DeltaOperation;
                            }
                            // A read-only field may only come from the rule. Supplying it throws,
                            // and when it is absent the rule's Value is added as given, without a
                            // type check.
                            if (ruleField.IsReadOnly)
                            {
                                if (jobField != null)
                                {
                                    throw new UnauthorizedAccessException(jobField.Name + " is marked as non editable in the rules. You cannot modify its value");
                                }
                                j.Fields.Add(new Field
                                {
                                    Name = ruleField.Name,
                                    Value = ruleField.Value,
                                    DeltaOperation = ruleField.DeltaOperation,
                                    Type = ruleField.Type,
                                    IsPK = ruleField.IsPK
                                });
                                continue;
                            }
                            // jobField is non-null here: the missing writable case has already
                            // continued or thrown, and the read-only case has continued. A type
                            // mismatch returns false and ends the whole pass, leaving
                            // isImplemented false.
                            if (!ruleField.Foreignkey && !CheckValueIsType(jobField.Value, ruleField.Type))
                            {
                                return false;
                            }    
                        }
                        // A foreign key is turned into a lookup: a ForeignValue names the table,
                        // the column to match, the value to match and, through Fetch, the column
                        // to return.
                        if (ruleField.Foreignkey)
                        {
                            // UseParentGuid adds a new field keyed on this job's own SyncGuid,
                            // whether or not the caller already supplied a field with that name.
                            if (ruleField.UseParentGuid)
                            {
                                j.Fields.Add(new Field
                                {
                                    Name = ruleField.Name,
                                    Type = ruleField.Type,
                                    ForeignValue = new ForeignValue
                                    {
                                        Return = ruleField.Fetch,
                                        FieldValue = j.SyncGuid.ToString(),
                                        FieldName = "SyncGuid",
                                        TableName = ruleField.ForeignTable
                                    }
                                });
                            }
                            else
                            {
                                var jobField = j.Fields.FirstOrDefault(x => x.Name.ToUpper() == ruleField.Name.ToUpper());
                                // An absent field, or one whose Value is null, is left untouched,
                                // so an optional foreign key can simply be omitted.
                                if(jobField != null && jobField.Value != null)
                                {
                                    // With no ForeignColumn, or one named syncguid in any case,
                                    // the value is matched against SyncGuid. Any other column gets
                                    // a plain text match below.
                                    if(string.IsNullOrWhiteSpace(ruleField.ForeignColumn)
                                        || ruleField.ForeignColumn.ToLower() == "syncguid")
                                    {
                                        Guid parsedGuid;
                                        // An all-zero Guid, or text that is not a Guid, falls back
                                        // to the rule default, which stays a plain Value with no
                                        // lookup. With no default the field is an error. Example:
                                        // Value "abc" with default "5" leaves Value "5" and
                                        // ForeignValue null.
                                        if (jobField.Value.ToString() == Guid.Empty.ToString()
                                            || !Guid.TryParse(jobField.Value.ToString(), out parsedGuid))
                                        {
                                            if (!string.IsNullOrWhiteSpace(ruleField.DefaultValue))
                                            {
                                                jobField.Value = ruleField.DefaultValue;
                                                jobField.ForeignValue = null;
                                            }
                                            else
                                            {
                                                throw new MissingJobFieldException(
                                                    "The foreign key " + ruleField.Name + " in " + jobRule.TableName +
                                                    " returned no SyncGuid, is mandatory and cannot be defaulted");
                                            }
                                            
                                        }
                                        else
                                        {
                                            // A valid Guid moves into FieldValue and Value is
                                            // cleared, so AddRecord sees the ForeignValue and
                                            // writes the field as a ForeignKey only.
                                            jobField.ForeignValue = new ForeignValue
                                            {
                                                Return = ruleField.Fetch,
                                                FieldValue = jobField.Value.ToString(),
                                                FieldName = "SyncGuid",
                                                TableName = ruleField.ForeignTable
                                            };
                                            
                                            jobField.Value = null;
                                        }
                                        
                                    }
                                    else
                                    {
                                        // For a named ForeignColumn the caller's value is matched
                                        // as text in that column; it is not checked to be a Guid.
                                        jobField.ForeignValue = new ForeignValue
                                        {
                                            Return = ruleField.Fetch,
                                            FieldValue = jobField.Value.ToString(),
                                            TableName = ruleField.ForeignTable,
                                            FieldName = ruleField.ForeignColumn
                                        };
                                        jobField.Value = null;
                                    }

                                }
                            }
                        }
                    }
                    // Linked-job rules apply to the parent's Collections by exact table name. A
                    // mandatory linked job with no collection row of its table makes the method
                    // return false rather than throw.
                    foreach (var ruleLinkedJob in jobRule.LinkedJob)
                    {
                        if (j.Collections.All(x => x.Table != ruleLinkedJob.TableName) && ruleLinkedJob.IsMandatory)
                            return false;
                        // The fields of each CollectionItem are applied to every collection row of
                        // that table, so several items layer their field rules onto the same rows.
                        foreach (var collectionItem in ruleLinkedJob.CollectionItem)
                        {
                            foreach (var col in j.Collections.Where(x=>x.Table == ruleLinkedJob.TableName))
                            {
                                // Collection rows take only EnforceQueryOrder from the rule. Their
                                // operation is not compared with the rule, and no find is required
                                // for update or delete.
                                col.EnforceQueryOrder = ruleLinkedJob.EnforceQueryOrder;
                                foreach (var ruleField in collectionItem.Fields)
                                {
                                    // if the field is a PK and the operation is update then it cannot be updated.
                                    if (ruleField.IsPK && col.JobOperation == JobOperation.update)
                                    {
                                        if (col.Fields.Any(x => x.Name.ToUpper() == ruleField.Name.ToUpper()))
                                        {
                                            col.Fields.RemoveAll(x=>x.Name.ToUpper() == ruleField.Name.ToUpper());
                                        }
                                        continue;
                                    } 
                                     // This is the same value handling as for the parent job,
                                     // except that the missing-field message names the linked
                                     // table.
                                     if (ruleField.Name.ToUpper() != "SYNCGUID" && !ruleField.Foreignkey)
                                    {
                                        var jobField = col.Fields.FirstOrDefault(x => x.Name.ToUpper() == ruleField.Name.ToUpper());
                                        if (jobField == null && !ruleField.IsReadOnly)
                                        {
                                            if (!string.IsNullOrEmpty(ruleField.DefaultValue))
                                            {
                                                col.Fields.Add(new Field
                                                {
                                                    Name = ruleField.Name,
                                                    Value = ruleField.DefaultValue,
                                                    DeltaOperation = ruleField.DeltaOperation,
                                                    Type = ruleField.Type,
                                                    IsPK = ruleField.IsPK
                                                });
                                            }
                                            if (bypassMandatory) continue;
                                            if (!ruleField.IsMandatory) continue;
                                            throw new MissingJobFieldException(ruleField.Name +
                                                                               " in " + ruleLinkedJob.TableName +
                                                                               " is mandatory and is missing");
                                        }
                                        if(jobField != null)
                                        {
                                            jobField.DeltaOperation = ruleField.DeltaOperation;
                                        }
                                        if (ruleField.IsReadOnly)
                                        {
                                            if (jobField != null)
                                            {
                                                throw new UnauthorizedAccessException(jobField.Name + " is marked as non editable in the rules. You cannot modify its value");
                                            }
                                            col.Fields.Add(new Field
                                            {
                                                Name = ruleField.Name,
                                                Value = ruleField.Value,
                                                DeltaOperation = ruleField.DeltaOperation,
                                                Type = ruleField.Type,
                                                IsPK = ruleField.IsPK
                                            });
                                            continue;
                                        }
                                        if (!ruleField.Foreignkey && !CheckValueIsType(jobField.Value, ruleField.Type))
                                        {
                                            return false;
                                        }    
                                    }
                                    if (ruleField.Foreignkey)
                                    {
                                        if (ruleField.UseParentGuid)
                                        {
                                            // For a collection row, UseParentGuid points at the
                                            // parent job's SyncGuid, not at the row's own.
                                            col.Fields.Add(new Field
                                            {
                                                Name = ruleField.Name,
                                                Type = ruleField.Type,
                                                ForeignValue = new ForeignValue
                                                {
                                                    Return = ruleField.Fetch,
                                                    FieldValue = j.SyncGuid.ToString(),
                                                    FieldName = "SyncGuid",
                                                    TableName = ruleField.ForeignTable
                                                }
                                            });
                                        }
                                        else
                                        {
                                            var jobField = col.Fields.FirstOrDefault(x => x.Name.ToUpper() == ruleField.Name.ToUpper());
                                            // As for the parent, an absent or null field is left
                                            // as is. Only an all-zero Guid string triggers the
                                            // default. Any other text is passed on as the SyncGuid
                                            // to look up.
                                            if (jobField == null || jobField.Value == null)
                                                continue;
                                            if (string.IsNullOrWhiteSpace(ruleField.ForeignColumn)
                                                || ruleField.ForeignColumn.ToLower() == "syncguid")
                                            {
                                                if (jobField.Value.ToString() == Guid.Empty.ToString())
                                                {
                                                    if (!string.IsNullOrWhiteSpace(ruleField.DefaultValue))
                                                    {
                                                        jobField.Value = ruleField.DefaultValue;
                                                        jobField.ForeignValue = null;
                                                    }
                                                    else
                                                    {
                                                        // This message names the parent rule's table, not
                                                        // the linked table.
                                                        throw new MissingJobFieldException(
                                                            "The foreign key " + ruleField.Name + " in " + jobRule.TableName +
                                                            " returned no SyncGuid, is mandatory and cannot be defaulted");
                                                    }
                                                    
                                                }
                                                else
                                                {
                                                    jobField.ForeignValue = new ForeignValue
                                                    {
                                                        Return = ruleField.Fetch,
                                                        FieldValue = jobField.Value.ToString(),
                                                        FieldName = "SyncGuid",
                                                        TableName = ruleField.ForeignTable
                                                    };
                                                    
                                                    jobField.Value = null;
                                                }
                                            }
                                            else
                                            {
                                                jobField.ForeignValue = new ForeignValue
                                                {
                                                    Return = ruleField.Fetch,
                                                    FieldValue = jobField.Value.ToString(),
                                                    TableName = ruleField.ForeignTable,
                                                    FieldName = ruleField.ForeignColumn
                                                };
                                                jobField.Value = null;
                                            }

                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Reached only after every matching job and collection row has passed; any earlier
            // return or throw leaves the flag false.
            isImplemented = true;
            return true;
        }
        /// <summary>
        /// Returns a factory with the same template path and no jobs, catalogs, prerequisites or
        /// parent Guids, and with isImplemented false. The rules go through
        /// BusinessObjectRule.Clone, and a null rule set stays null.
        /// </summary>
        public SerializationFactory CloneToBlank()
        {
            return new SerializationFactory
            {
                TemplateFile = TemplateFile,
                _businessObjectRules = _businessObjectRules != null ? _businessObjectRules.Clone() : null
            };
        }

        /// <summary>
        /// Checks that a value parses as the named SQL Server type. Both calls in this class use
        /// the default canBeNull, so null, empty text and "NULL" always pass. A parse failure
        /// returns false, but an over-long nvarchar or varchar value throws
        /// ArgumentOutOfRangeException instead.
        /// </summary>
        private static bool CheckValueIsType(object value, string expectedType, bool canBeNull = true)
        {
            if (canBeNull)
            {
                if (string.IsNullOrEmpty(value?.ToString()) || value.ToString() == "NULL")
                {
                    return true;

                }
            }
            try
            {
                // A null expectedType throws inside the try and so yields false. Type names are
                // matched without regard to case.
                switch (expectedType.ToLower())
                {
                    case "bigint":
                        SqlInt64.Parse(value.ToString());
                        return true;
                    case "bit":
                        SqlBoolean.Parse(value.ToString());
                        return true;
                    case "date":
                    case "datetime":
                    case "datetime2":
                    case "smalldatetime":
                        // These "NULL" checks matter only when canBeNull is false, because the
                        // check above already accepts "NULL" otherwise.
                        if (value.ToString() == "NULL")
                        {
                            return true;
                        }

                        // The yyyy/MM/dd hh:mm:ss pattern applies only to formattable values such
                        // as DateTime. A string value is passed through as its own text, so the
                        // check depends on how SqlDateTime parses it.
                        SqlDateTime.Parse(string.Format("{0:yyyy/MM/dd hh:mm:ss}", value));

                        
                        return true;
                    case "datetimeoffset":
                        if (value.ToString() == "NULL")
                        {
                            return true;
                        }
                        DateTimeOffset t;
                        return DateTimeOffset.TryParse(value.ToString(), out t);

                    case "decimal":
                        // Convert.ToDecimal rejects text that is not a number. The
                        // DecimalHelper.ToSQLString result is then checked against SqlMoney's
                        // range.
                        SqlMoney.Parse(DecimalHelper.ToSQLString(Convert.ToDecimal(value)));
                        return true;
                    case "money":
                        SqlMoney.Parse(DecimalHelper.ToSQLString(Convert.ToDecimal(value)));
                        return true;
                    case "numeric":
                        SqlDecimal.Parse(value.ToString());
                        return true;
                    case "smallmoney":
                        SqlMoney.Parse(value.ToString());
                        return true;

                    case "float":
                        SqlMoney.Parse(DecimalHelper.ToSQLString(Convert.ToDouble(value)));
                        return true;
                    case "int":
                        SqlInt32.Parse(value.ToString());
                        return true;
                    case "real":
                        SqlSingle.Parse(value.ToString());
                        return true;
                    case "smallint":
                        SqlInt16.Parse(value.ToString());
                        return true;
                    // time and datetimeoffset return the TryParse result, while the other cases
                    // rely on Parse throwing into the catch.
                    case "time":
                        TimeSpan ts;
                        return TimeSpan.TryParse(value.ToString(), out ts);
                    case "tinyint":
                        SqlByte.Parse(value.ToString());
                        return true;
                    
                    case "uniqueidentifier":
                        SqlGuid.Parse(value.ToString());
                        return true;
                }
            }
            catch (Exception)
            {
                return false;   
            }

            // Reached only for types the switch did not name. The number inside the parentheses is
            // the limit, and no length or MAX accepts any value. Doubled quotes count as one
            // character, so nvarchar(5) accepts "it''s!": six characters, five after collapsing.
            if (expectedType.ToLower().StartsWith("nvarchar") || expectedType.ToLower().StartsWith("varchar"))
            {
                expectedType = expectedType.Replace(")", "");
                var lengthFromRule = expectedType.Split('(');

                if (lengthFromRule.Length == 1 || lengthFromRule[1].ToUpper() == "MAX")
                {
                    return true;
                }
                Int32 length;
                if (int.TryParse(lengthFromRule[1], out length))
                {
                    // The throw happens outside the try, so it propagates out of
                    // ValidateAndImplement instead of returning false.
                    if (value.ToString().Replace("''", "'").Length > length)
                    {
                        throw new ArgumentOutOfRangeException(
                            $"The length is supposed to be lesser than {length} and was {value.ToString().Length}");
                    }
                }
            }

          
            // Types the code does not recognize, such as char, and text types with an unparseable
            // length, are accepted.
            return true;
        }

        /// <summary>
        /// Runs before any rule so every job's Table is known to be non-empty; the rule loop calls
        /// Equals on Table and would fail on null.
        /// </summary>
        private void InitialCheck()
        {
            foreach (var job in Jobs)
            {
                if (string.IsNullOrEmpty(job.Table))
                {
                    throw new BusinessObjectFactoryException("Job tablename cannot be empty");
                }
                if (string.IsNullOrEmpty(job.SyncGuid.ToString()))
                {
                    throw new BusinessObjectFactoryException("Job SyncGuid cannot be empty");
                }
            }
        }
        /// <summary>
        /// Reads the template XML into a BusinessObjectRule. The using block disposes the reader
        /// even if deserialization throws.
        /// </summary>
        private void LoadTemplateFile()
        {
            using (var fs = new StreamReader(TemplateFile))
            {
                var xs = new XmlSerializer(typeof(BusinessObjectRule));
                _businessObjectRules = (BusinessObjectRule)xs.Deserialize(fs);
            }
        }
    }
}
