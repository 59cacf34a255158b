/*
 * Holds T-SQL scripts as static strings, each run as a batch to create a table when it is missing.
 * Some scripts also bring an existing table up to date: CentralRequestsHolderClient converts
 * StoreId to int, CentralFailedDataPackage widens From and To, WorksheetStoreJob adds columns, and
 * GlobalCatalog adds its clustered index. Each script first checks for the table, column type or
 * index it would create. Running a script again on an up-to-date database therefore changes
 * nothing. Column changes made only inside a CREATE TABLE reach new databases only, because
 * existing tables skip that branch.
 */
namespace MELDADEX.Central.ObjectFactory.SQL
{
    public static class SQLScripts
    {
        /// <summary>
        /// Creates the table with an int StoreId. If the table exists with StoreId as nvarchar,
        /// rows are copied to #Temp with StoreId cut at its first comma and cast to int. The table
        /// is then emptied, the column is altered to int, and the rows are copied back. The copy
        /// must come before the ALTER, because converting a value such as "12,15" straight to int
        /// fails. SUBSTRING starting at 0 with length CHARINDEX returns the characters before the
        /// comma, so "12,15" becomes 12. The existence check tests only the name and the xtype 'U'.
        /// </summary>
        public static string CentralRequestsHolderClient = @"IF NOT EXISTS (select * from sysobjects where name='CentralRequestsHolderClient' and xtype='U')
    CREATE TABLE [dbo].[CentralRequestsHolderClient](
        [SyncGuid] [uniqueidentifier] NOT NULL,
        [Date] [datetime] NULL,
        [ActionVerb] [nvarchar](100) NULL,
        [Job] [nvarchar](max) NULL,
        [JobResponse] [nvarchar](max) NULL,
        [PriorityLevel] [int] NULL,
        [Acknowledged] [bit] NULL,
        [AcknowledgedDate] [datetime] NULL,
        [CheckQueueServer] [bit] NULL,
        [CheckQueueServerDate] [datetime] NULL,
        [AuthorizedToPushToServer] [bit] NULL,
        [AuthorizedToPushToServerDate] [datetime] NULL,
        [AuthorizedToPushToServerAcknowledged] [bit] NULL,
        [AuthorizedToPushToServerAcknowledgedDate] [datetime] NULL,
        [ProcessingError] [nvarchar](max) NULL,
        [StoreId] [int] NULL,
        [PrerequisitesMissing] [nvarchar](max) NULL
	) ON [PRIMARY] TEXTIMAGE_ON [PRIMARY];

ELSE
   IF EXISTS(
      SELECT *
      FROM INFORMATION_SCHEMA.COLUMNS
      WHERE 
        TABLE_NAME = 'CentralRequestsHolderClient'
        AND COLUMN_NAME = 'StoreId' AND DATA_TYPE='nvarchar')
    BEGIN

		CREATE TABLE #Temp(
			[SyncGuid] [uniqueidentifier] NOT NULL,
			[Date] [datetime] NULL,
			[ActionVerb] [nvarchar](100) NULL,
			[Job] [nvarchar](max) NULL,
			[JobResponse] [nvarchar](max) NULL,
			[PriorityLevel] [int] NULL,
			[Acknowledged] [bit] NULL,
			[AcknowledgedDate] [datetime] NULL,
			[CheckQueueServer] [bit] NULL,
			[CheckQueueServerDate] [datetime] NULL,
			[AuthorizedToPushToServer] [bit] NULL,
			[AuthorizedToPushToServerDate] [datetime] NULL,
			[AuthorizedToPushToServerAcknowledged] [bit] NULL,
			[AuthorizedToPushToServerAcknowledgedDate] [datetime] NULL,
			[ProcessingError] [nvarchar](max) NULL,
			[StoreId] [int] NULL,
			[PrerequisitesMissing] [nvarchar](max) NULL)

	-- populate to temp
		INSERT INTO #Temp
				SELECT [SyncGuid]
				  ,[Date]
				  ,[ActionVerb]
				  ,[Job]
				  ,[JobResponse]
				  ,[PriorityLevel]
				  ,[Acknowledged]
				  ,[AcknowledgedDate]
				  ,[CheckQueueServer]
				  ,[CheckQueueServerDate]
				  ,[AuthorizedToPushToServer]
				  ,[AuthorizedToPushToServerDate]
				  ,[AuthorizedToPushToServerAcknowledged]
				  ,[AuthorizedToPushToServerAcknowledgedDate]
				  ,[ProcessingError]
			  ,CAST(CASE 
				WHEN CHARINDEX(',',CAST(StoreId as nvarchar)) != 0 
					THEN SUBSTRING(CAST(StoreId as nvarchar), 0, CHARINDEX(',',CAST(StoreId as nvarchar))) 
				ELSE StoreId
			END AS INT) as StoreId
				  ,[PrerequisitesMissing]
			  FROM [dbo].[CentralRequestsHolderClient]

		DELETE CentralRequestsHolderClient

		ALTER TABLE [CentralRequestsHolderClient]
			ALTER COLUMN StoreId int;

		-- populate back from temp to table
		INSERT INTO [CentralRequestsHolderClient]
			SELECT [SyncGuid]
				  ,[Date]
				  ,[ActionVerb]
				  ,[Job]
				  ,[JobResponse]
				  ,[PriorityLevel]
				  ,[Acknowledged]
				  ,[AcknowledgedDate]
				  ,[CheckQueueServer]
				  ,[CheckQueueServerDate]
				  ,[AuthorizedToPushToServer]
				  ,[AuthorizedToPushToServerDate]
				  ,[AuthorizedToPushToServerAcknowledged]
				  ,[AuthorizedToPushToServerAcknowledgedDate]
				  ,[ProcessingError]
				  ,StoreId
				  ,[PrerequisitesMissing]
			FROM #Temp

		-- clean up
		IF(OBJECT_ID('tempdb..#temp') IS NOT NULL)
		BEGIN
			DROP TABLE #Temp
		END

    END
";


        /// <summary>
        /// Creates the table only when absent, with StoreID required. An existing table is left as
        /// it is, so later column changes here never reach it.
        /// </summary>
        public static string CentralHolderUpstream = @"IF NOT EXISTS (select * from sysobjects where name='CentralHolderUpstream' and xtype='U')
CREATE TABLE [dbo].[CentralHolderUpstream](
    [StoreID] [int] NOT NULL,
    [Date] [datetime] NULL,
    [Job] [nvarchar](max) NULL,
    [NotifiedClient] [bit] NULL,
    [NotifiedClientDate] [datetime] NULL,
    [Acknowledged] [bit] NULL,
    [AcknowledgedDate] [datetime] NULL,
    [DownloadedByClient] [bit] NULL,
    [DownloadedByClientDate] [datetime] NULL,
    [DownloadedByClientAcknowledged] [bit] NULL,
    [DownloadedByClientAcknowledgedDate] [datetime] NULL,
    [ProcessedByClient] [bit] NULL,
    [ProcessedByClientDate] [datetime] NULL,
    [SyncGuid] [uniqueidentifier] NULL
) ON [PRIMARY] TEXTIMAGE_ON [PRIMARY];";


        /// <summary>
        /// The clustered index keys are StoreId, then SyncGuid. On a new table the CreatedOn
        /// default getdate() is added with the index. On an existing table only the index is added,
        /// and only when no index by that name exists. The index is not unique, so duplicate
        /// StoreId and SyncGuid pairs are allowed.
        /// </summary>
        public static string GlobalCatalog = @"
IF NOT EXISTS (select * from sysobjects where name='GlobalCatalog' and xtype='U')
    BEGIN
        CREATE TABLE [dbo].[GlobalCatalog](
                [SyncGuid] [uniqueidentifier] NOT NULL,
                [StoreId] [int] NOT NULL,
                [TableName] [nvarchar](50) NOT NULL,
                [CreatedOn] [datetime] NOT NULL,
                [UpdatedOn] [datetime] NULL,
                [IsActive] [bit] NULL
        ) ON [PRIMARY];
 
        ALTER TABLE dbo.GlobalCatalog ADD  CONSTRAINT DF_GlobalCatalog_CreatedOn  DEFAULT (getdate()) FOR CreatedOn;

        CREATE CLUSTERED INDEX idx_GlobalCatalog_SyncGuidStoreID
            ON dbo.GlobalCatalog
            (StoreId ASC, SyncGuid ASC) 
              WITH
            (SORT_IN_TEMPDB=OFF, DROP_EXISTING=OFF, ONLINE=OFF)
            ON [PRIMARY];
    END
ELSE
    IF NOT EXISTS
    (
      SELECT *
      FROM sys.indexes
      WHERE name='idx_GlobalCatalog_SyncGuidStoreID'
            AND object_id=OBJECT_ID( '[dbo].[GlobalCatalog]' )
    )
        BEGIN
        CREATE CLUSTERED INDEX idx_GlobalCatalog_SyncGuidStoreID
            ON dbo.GlobalCatalog
            (StoreId ASC, SyncGuid ASC) 
              WITH
            (SORT_IN_TEMPDB=OFF, DROP_EXISTING=OFF, ONLINE=OFF)
            ON [PRIMARY];
        END";


        /// <summary>
        /// Creates DependentsHolder with client-side flag names (RequestedByClient, NotifiedClient,
        /// SentToClient). The CentralHolderClient script creates the same table name with
        /// server-side names. On a given database, whichever script runs first decides the columns,
        /// because the other then skips creation.
        /// </summary>
        public static string DependentsHolder = @"
IF  NOT EXISTS (SELECT * FROM sys.objects 
WHERE object_id = OBJECT_ID(N'[dbo].[DependentsHolder]') AND type in (N'U')) 
BEGIN
CREATE TABLE [dbo].[DependentsHolder](
	[SyncGuid] [uniqueidentifier] NOT NULL,
	[OriginalParentSyncGuid] [uniqueidentifier] NOT NULL,
	[Job] [nvarchar](max) NULL,
	[RequestedByClient] [bit] NULL,
	[NotifiedClient] [bit] NULL,
	[Acknowledged] [bit] NULL,
	[SentToClient] [bit] NULL,
	[ParentJobs] [nvarchar](max) NULL)
END;";

        /// <summary>
        /// [From] and [To] are bracketed because FROM is a reserved word. Only the length of From
        /// is checked. When it is 1, both From and To are widened to nvarchar(5) together, and
        /// widening keeps the existing values.
        /// </summary>
        public static string CentralFailedDataPackage = @"IF NOT EXISTS (select * from sysobjects where name='CentralFailedDataPackage' and xtype='U')
	CREATE TABLE [dbo].[CentralFailedDataPackage](
		[SyncGuid] [uniqueidentifier] NOT NULL,
		[StoreID] [int] NULL,
		[FailedDate] [datetime] NULL,
		[Job] [nvarchar](max) NULL,
		[Exception] [nvarchar](max) NULL,
		[OriginalEntity] [nvarchar](max) NULL,
		[Retry] [smallint] NULL,
		[LastRetryTime] [datetime] NULL,
		[From] [nvarchar](5) NULL,
		[To] [nvarchar](5) NULL,
		[JobFailedType] [nvarchar](1) NULL
	) ON [PRIMARY] TEXTIMAGE_ON [PRIMARY];
ELSE
	IF EXISTS(
		SELECT *
		FROM INFORMATION_SCHEMA.COLUMNS
		WHERE 
		TABLE_NAME = 'CentralFailedDataPackage'
		AND COLUMN_NAME = 'From' AND DATA_TYPE='nvarchar' AND CHARACTER_MAXIMUM_LENGTH = 1)
	BEGIN
		ALTER TABLE [CentralFailedDataPackage]
			ALTER COLUMN [From] [nvarchar](5);
		ALTER TABLE [CentralFailedDataPackage]
			ALTER COLUMN [To] [nvarchar](5);
	END

";

        /// <summary>
        /// Runs two independent creation checks in one batch, so an existing CentralHolderClient
        /// does not stop DependentsHolder from being created. Neither table is altered once it
        /// exists.
        /// </summary>
        public static string CentralHolderClient = @"IF  NOT EXISTS (SELECT * FROM sys.objects 
WHERE object_id = OBJECT_ID(N'[dbo].[CentralHolderClient]') AND type in (N'U')) 
BEGIN
CREATE TABLE [dbo].[CentralHolderClient](
	[SyncGuid] [uniqueidentifier] NOT NULL,
	[Date] [datetime] NULL,
	[Job] [nvarchar](max) NULL,
	[JobResponse] [nvarchar](max) NULL,
	[NotifiedServer] [bit] NULL,
	[NotifiedServerDate] [datetime] NULL,
	[Acknowledged] [bit] NULL,
	[AcknowledgedDate] [datetime] NULL,
	[AuthorizedToPushToServer] [bit] NULL,
	[AuthorizedToPushToServerDate] [datetime] NULL,
	[SentToServer] [bit] NULL,
	[SentToServerDate] [datetime] NULL,
	[SentToServerAcknowledged] [bit] NULL,
	[SentToServerAcknowledgedDate] [datetime] NULL,
	[ProcessedByServer] [bit] NULL,
	[ProcessedByServerDate] [datetime] NULL,
	[ParentJobs] [nvarchar](max) NULL)
END;
IF  NOT EXISTS (SELECT * FROM sys.objects 
WHERE object_id = OBJECT_ID(N'[dbo].[DependentsHolder]') AND type in (N'U')) 
BEGIN
CREATE TABLE [dbo].[DependentsHolder](
	[SyncGuid] [uniqueidentifier] NOT NULL,
	[OriginalParentSyncGuid] [uniqueidentifier] NOT NULL,
	[Job] [nvarchar](max) NULL,
	[RequestedByServer] [bit] NULL,
	[NotifiedServer] [bit] NULL,
	[Acknowledged] [bit] NULL,
	[SentToServer] [bit] NULL,
	[ParentJobs] [nvarchar](max) NULL)
END;";




        /// <summary>
        /// The existence check has no xtype filter, so any object with this name counts. On an
        /// existing table, StoreID and WorksheetRecordID2 are added with default 0, so existing
        /// rows get 0.
        /// </summary>
        public static string WorksheetStoreJob = @"IF NOT EXISTS (select * from sysobjects where name='WorksheetStoreJob')
CREATE TABLE [dbo].[WorksheetStoreJob](
	[ID] [int] IDENTITY(1,1) NOT NULL,
	[WorksheetStoreID] [int] NOT NULL,
    [WorksheetStyle] [int] NOT NULL,
	[WorksheetRecordID] [int] NULL,
    [JobSyncGuid] [uniqueidentifier] NOT NULL DEFAULT '00000000-0000-0000-0000-000000000000',
    [Status] [int] NOT NULL DEFAULT 0,
	[StoreID] [int] NOT NULL,
	[WorksheetRecordID2] [int] NOT NULL DEFAULT 0,
    CONSTRAINT [PK_WorksheetStoreJob] PRIMARY KEY NONCLUSTERED 
(
	[ID] ASC
)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]
) ON [PRIMARY];
ELSE
BEGIN
    IF NOT EXISTS(
      SELECT *
      FROM INFORMATION_SCHEMA.COLUMNS
      WHERE 
        TABLE_NAME = 'WorksheetStoreJob'
        AND COLUMN_NAME = 'StoreID')
    BEGIN
      ALTER TABLE WorksheetStoreJob
        ADD [StoreID] [int] NOT NULL DEFAULT(0)
    END
    IF NOT EXISTS(
      SELECT *
      FROM INFORMATION_SCHEMA.COLUMNS
      WHERE 
        TABLE_NAME = 'WorksheetStoreJob'
        AND COLUMN_NAME = 'WorksheetRecordID2')
    BEGIN
      ALTER TABLE WorksheetStoreJob
        ADD [WorksheetRecordID2] [int] NOT NULL DEFAULT(0)
    END

END
";

    }
}
