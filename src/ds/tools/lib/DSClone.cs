/*
 * Copies ETL metadata held in SQL Server tables. It either clones a whole entity with its data
 * sources, statements, statement columns, jobs, job steps and scripts (and, in one variant, tags),
 * or clones one data source with its statements inside the same entity. Each clone method sends
 * one of three T-SQL batches kept in static strings through MetadataSystemBase, binding keys,
 * names and override values as SqlParameter objects, and reads back the new row. The async clone
 * methods first run a one-row existence query and throw before cloning when an enabled row already
 * uses the requested name. The three Replace methods separately rewrite an entity's EntityID text
 * in statement SQL, the entity row and its jobs, keyed by Entity_Key.
 */
#nullable disable
using System;
using System.Data;
using Microsoft.Data.SqlClient;
using System.Net.Http;
using System.Threading.Tasks;


namespace ds.tools.lib
{

    /// <summary>
    /// Holds no state besides three batch strings and two existence queries, so every method works
    /// only from its arguments and the database. The synchronous clone methods return the int that
    /// MetadataSystemBase.ExecuteScalar produces. The async ones return the clone as a DataTable
    /// and check name uniqueness first. Each batch declares its T-SQL variables from the bound
    /// parameters, so every parameter a batch reads must be supplied by each method that sends it,
    /// or SQL Server rejects the undeclared variable.
    /// </summary>
    public static class DSClone
    {
        private static string CloneDataBaseQuery = @"
            DECLARE @DS_EtryOld_Key   int = @Entity_Key,
	                @DS_DSOLD_Key     int = @DataSource_Key, 
	                @DS_DSNEW_Key     int = 0,
	                @DS_base_Key      int = 0,
	                @MStatementID     int = 0,
	                @StatementID      int = 0,
	                @NewStatementName nvarchar(500),  -- name with suffix if needed
	                @SrcTargetSchema  nvarchar(500),  -- TargetSchemaName of the source statement
	                @NameSuffix       int;

			SELECT @DS_base_Key = IDENT_CURRENT('[DataSource]')

			INSERT INTO [DataSource]
			       ([Entity_Key], [TypeDesc], [TypeID], [ServerName], [AuthenticationType], [Username], [Password], [DBName], [DNS], [ExcelFilePath], [ExcelFileVersion], [OURL], [OSchema]
			      , [ORead], [OPause], [Enabled], [FileHeader], [CsvFilePath], [CsvFileHeader], [CsvFileType], [CsvFileDelimiter], [AccessFilePath], [AccessFileVersion]
			      , [DelimiterLeftChar], [DelimiterRightChar], [DelimiterTableName], [DelimiterColumnName], [GSpredsheetID], [SchemaName], [MetadataDictionary]
			      , [CreatedAt], [PasswordE], [UpdateMDictionary], [DeviceFullName], [Tag], [Name], [Schema], [IsDW], [UpdatedAt], TagIn, AgentDevice_Key, [MetadataETLVersion], [DataSourceDriver_Key], [AllowUnsafeDownload], [ClientId], [SecretId], [DefaultForTypeId], [ApiExMainJson], [ApiExColumnsJson])
			SELECT [Entity_Key], [TypeDesc], [TypeID], [ServerName], [AuthenticationType], [Username], [Password], [DBName], [DNS], [ExcelFilePath], [ExcelFileVersion], [OURL], [OSchema]
			     , [ORead], [OPause], [Enabled], [FileHeader], [CsvFilePath], [CsvFileHeader], [CsvFileType], [CsvFileDelimiter], [AccessFilePath], [AccessFileVersion]
			     , [DelimiterLeftChar], [DelimiterRightChar], [DelimiterTableName], [DelimiterColumnName], [GSpredsheetID], [SchemaName], [MetadataDictionary]
			     , getdate(), [PasswordE], [UpdateMDictionary], [DeviceFullName], [Tag], [Name], [Schema], 0, getdate(), 1 AS TagIn, AgentDevice_Key, [MetadataETLVersion], [DataSourceDriver_Key], [AllowUnsafeDownload], [ClientId], [SecretId], [DefaultForTypeId], [ApiExMainJson], [ApiExColumnsJson]
			FROM [DataSource]
			WHERE Entity_Key = @DS_EtryOld_Key AND [DataSource_Key] = @DS_DSOLD_Key

			SELECT @DS_DSNEW_Key = SCOPE_IDENTITY()

			IF (@DS_DSNEW_Key <> @DS_base_Key)
			BEGIN
			    UPDATE [DataSource] SET [Name]   = COALESCE(@Clone_Name, TRIM([Name]) + ' Clone (' + TRIM(CONVERT(varchar(10), [DataSource_Key])) + ')') WHERE [DataSource_Key] = @DS_DSNEW_Key
			    UPDATE [DataSource] SET [Schema] = TRIM([Name]) WHERE [DataSource_Key] = @DS_DSNEW_Key

			    SELECT @MStatementID = ISNULL(MAX(StatementID), 0)
			    FROM [Statement]
			    WHERE Entity_Key = @DS_EtryOld_Key AND VersionSequential = 0

			    DECLARE DSDWExcute CURSOR FOR
			        SELECT [StatementID]
			        FROM [Statement]
			        WHERE DataSource_Key = @DS_DSOLD_Key AND VersionSequential = 0 AND Enabled = 1
			        ORDER BY Entity_Key, StatementID

			    OPEN DSDWExcute
			    FETCH NEXT FROM DSDWExcute INTO @StatementID

			    WHILE @@FETCH_STATUS = 0
			    BEGIN
			        -- Load source name and schema for this statement
			        SELECT @NewStatementName = Name_Statement,
			               @SrcTargetSchema  = TargetSchemaName
			        FROM [Statement]
			        WHERE Entity_Key = @DS_EtryOld_Key AND VersionSequential = 0 AND StatementID = @StatementID

			        -- Find next available name: if ""Name"" exists, try ""Name (1)"", ""Name (2)"", ...
			        IF EXISTS (
			            SELECT 1 FROM [Statement]
			            WHERE Entity_Key      = @DS_EtryOld_Key
			              AND Name_Statement  = @NewStatementName
			              AND TargetSchemaName = @SrcTargetSchema
			              AND VersionSequential = 0
			              AND Enabled = 1
			        )
			        BEGIN
			            SET @NameSuffix = 1
			            WHILE EXISTS (
			                SELECT 1 FROM [Statement]
			                WHERE Entity_Key      = @DS_EtryOld_Key
			                  AND Name_Statement  = @NewStatementName + ' (' + CAST(@NameSuffix AS varchar(10)) + ')'
			                  AND TargetSchemaName = @SrcTargetSchema
			                  AND VersionSequential = 0
			                  AND Enabled = 1
			            )
			                SET @NameSuffix = @NameSuffix + 1

			            SET @NewStatementName = @NewStatementName + ' (' + CAST(@NameSuffix AS varchar(10)) + ')'
			        END

			        SET @MStatementID = @MStatementID + 1

			        INSERT INTO [Statement]
			            ([Entity_Key], [DataSource_Key], [User_lock_Key], [EditingUser_Key], [User_Key], [StatementID], [Name_Statement], [VersionSequential], [SQLStatement], [LoadPKColumns], [LoadCtrlColumn]
			           , [LoadFunction], [LoadOperator], [LoadConstant], [LoadType], [Load_ReplaceColumn], [Load_UpsertColumn], [PKColumns], [SourceName], [SourceName_ID], [StatementType], [SourceTableName]
			           , [SourceSchemaName], [StructuralModification], [SourceTargetColumns], [LastRefreshBg], [RefreshRunID], [StatementDate], [Status], [ForceLoadAll], [isFreeze], [Enabled], [CreatedAt]
			           , [UpdatedAt], [ForceLoadAllOnce], [Tag], [TargetTableName], [TargetSchemaName], [ExtractionSortExpression], [ExtractionSortType])
			        SELECT @DS_EtryOld_Key, @DS_DSNEW_Key, [User_lock_Key], [EditingUser_Key], [User_Key], @MStatementID, @NewStatementName, [VersionSequential], [SQLStatement], [LoadPKColumns], [LoadCtrlColumn]
			             , [LoadFunction], [LoadOperator], [LoadConstant], [LoadType], [Load_ReplaceColumn], [Load_UpsertColumn], [PKColumns], [SourceName], [SourceName_ID], [StatementType], [SourceTableName]
			             , [SourceSchemaName], 0, [SourceTargetColumns], [LastRefreshBg], [RefreshRunID], [StatementDate], 0, [ForceLoadAll], [isFreeze], [Enabled], getdate()
			             , getdate(), [ForceLoadAllOnce], [Tag], [TargetTableName], [TargetSchemaName], [ExtractionSortExpression], [ExtractionSortType]
			        FROM [Statement]
			        WHERE Entity_Key = @DS_EtryOld_Key AND VersionSequential = 0 AND StatementID = @StatementID

			        INSERT INTO [StatementColumn]
			            ([Entity_Key], [StatementID], [ColumnID], [SourceColumnName], [SourceType], [SourceTypeMirrored], [SourcePK], [SourcePKSequence], [TempType], [TempForceVMax], [TransformSQL], [TargetColumnName], [TargetType], [TargetIsNulls], [TargetPK], [TargetPKSequence]
			           , [Load_FilterValue], [Load_ReplaceFilter], [Load_UpsertFilter], [Load_FilterOperator], [UpdatedAt], [CreatedAt], [RowMetadata], [LineOwnerID])
			        SELECT @DS_EtryOld_Key, @MStatementID, [ColumnID], [SourceColumnName], [SourceType], [SourceTypeMirrored], [SourcePK], [SourcePKSequence], [TempType], [TempForceVMax], [TransformSQL], [TargetColumnName], [TargetType], [TargetIsNulls], [TargetPK], [TargetPKSequence]
			             , [Load_FilterValue], [Load_ReplaceFilter], [Load_UpsertFilter], [Load_FilterOperator], getdate(), getdate(), [RowMetadata], [LineOwnerID]
			        FROM [StatementColumn]
			        WHERE Entity_Key = @DS_EtryOld_Key AND StatementID = @StatementID
			        ORDER BY Entity_Key, StatementID, [ColumnID]

			        FETCH NEXT FROM DSDWExcute INTO @StatementID
			    END

			    CLOSE DSDWExcute
			    DEALLOCATE DSDWExcute

			    SELECT * FROM [DataSource] WHERE DataSource_Key = @DS_DSNEW_Key
			END
			ELSE
			    SELECT -1";

        /// <summary>
        /// Clones a whole entity without renumbering: statements, statement columns, jobs, job
        /// steps and scripts keep their StatementID, Job_Key and Script_Key under the new
        /// Entity_Key. The new EntityID in [Entity] and [zEntityAttribute] is the trimmed EntityID
        /// already in each row plus ' Clone (' and the old Entity_Key, so 'ACME' with key 7 becomes
        /// 'ACME Clone (7)'. Only statements whose StatementDate equals the source entity's
        /// StatementDate are copied. Statement columns are copied only when MetadataETLVersion,
        /// with dots removed and cast to int, exceeds 202304300. A NULL version makes that test
        /// unknown and skips them.
        /// </summary>
        private static string CloneEntityQueryEDesktop = @"
            Declare @DS_EtryNEW_Key int = 0,@DS_EtryOld_Key int = @Entity_Key, @DS_DSNEW_Key int = 0,@DS_DSOLD_Key int = 0,@DS_DSOld_Count int = 0,@DS_DSOld_Vesion datetime, @MetaDataVersion int;
		
			SELECT @MetaDataVersion = cast(replace([MetadataETLVersion],'.','') as int) FROM [Entity] WHERE Entity_Key = @DS_EtryOld_Key
            SELECT @DS_DSOld_Vesion = [StatementDate] FROM [Entity] where Entity_Key = @DS_EtryOld_Key; 

            INSERT INTO [Entity] 
                     ([User_Owner_Key],[Name_Entity],[EntityID],[URL],[SourceSystem],[EntityEmailUsername],[EmailNotificationSubject],[Enabled],[StatementDate],[DataWarehouse_Key]
                     ,[Phone],[EmailNotification],[RefreshingCpuID],[chargespeed],[DebugLevel],[User_lock_Key],[EditingUser_Key],[User_Key],[0_EntityID],[MetadataETLVersion],[ETL_License]
                     ,[AnalyticsA_Key],[AnalyticsB_Key],[SetTruncateTable],[SetColumnEntityId],[SetColumnUnionId],[SetColumnTransformedId],[SetTableTransformed],[Locked],[Tag],[LocalExecution],[EmailNotificationType])
            SELECT    [User_Owner_Key],[Name_Entity],[EntityID],[URL],[SourceSystem],[EntityEmailUsername],[EmailNotificationSubject],[Enabled],[StatementDate],[DataWarehouse_Key]
                     ,[Phone],[EmailNotification],[RefreshingCpuID],[chargespeed],[DebugLevel],[User_lock_Key],[EditingUser_Key],[User_Key],[0_EntityID],[MetadataETLVersion] ,[ETL_License]
                     ,[AnalyticsA_Key],[AnalyticsB_Key],[SetTruncateTable],[SetColumnEntityId],[SetColumnUnionId],[SetColumnTransformedId],[SetTableTransformed],[Locked],[Tag],[LocalExecution],4 as EmailNotificationType
            FROM [Entity] 
            WHERE Entity_Key = @DS_EtryOld_Key

            SELECT @DS_EtryNEW_Key = SCOPE_IDENTITY()

            INSERT INTO [zEntityAttribute]
                ([EntityID]
                ,[Entity_Key]
                ,[PnLType]
                ,[FYrStart_Int2]
                ,[CYE_Value]
                ,[ReportingDateSelection])
            SELECT
                TRIM([EntityID]) + ' Clone (' + trim(CONVERT(varchar(10), @DS_EtryOld_Key)) + ')'
                ,@DS_EtryNEW_Key
                ,[PnLType]
                ,[FYrStart_Int2]
                ,[CYE_Value]
                ,[ReportingDateSelection]
            FROM [zEntityAttribute] WHERE Entity_Key = @DS_EtryOld_Key        

            IF (@DS_EtryNEW_Key <> @DS_EtryOld_Key)
            BEGIN
                UPDATE [Entity] SET [EntityID] = TRIM([EntityID]) + ' Clone (' + trim(CONVERT(varchar(10), @DS_EtryOld_Key)) + ')' WHERE [Entity_Key] = @DS_EtryNEW_Key;
            END

            SELECT @DS_DSOld_Count = count(*) FROM [DataSource] WITH (NOLOCK) Where Entity_Key = @DS_EtryOld_Key and [Enabled] = 1
            -- Insert Statement of Data Warehouse (DataSource_Key = 1)
           INSERT INTO [Statement](
						[Entity_Key],
						[DataSource_Key],
						[StructuralModification],
						[Enabled],
						[Status]
						,[StatementID],
						[Name_Statement],
						[SQLStatement],
						[LoadPKColumns],
						[StatementDate],
						[LoadCtrlColumn],
						[Load_ReplaceColumn],
						[Load_UpsertColumn],
						[LoadFunction]
						,[LoadOperator],
						[LoadConstant],
						[PKColumns],
						[LoadType],
						[SourceName],
						[SourceName_ID],
						[StatementType],
						[User_lock_Key],
						[EditingUser_Key],
						[User_Key],
						[SourceTargetColumns]
						,[SourceTableName],
						[SourceSchemaName], 
						[CreatedAt],
						[isFreeze],
						[VersionSequential], 
						[ExtractionSortExpression], 
						[ExtractionSortType],
						[LoadCtrlRplcColumn],
						[LoadCtrlUpsrtColumn],
						[ForceLoadAll],
						[ForceLoadAllOnce],
						[LastRefreshBg],
						[RefreshRunID],
						[UpdatedAt],
						[Tag],
						[TargetTableName],
						[TargetSchemaName],
						[TotalRowCount],
						[LastDataRefreshAt],
						[TagIn],
						[ProcessRunID],
						[Lock_PID],
						[RowMetadata],
						[AgentDevice_Key],
						[Agent_Key],
						[ObjectType],
						[LineOwnerID],
						[UpdatedAtDW],
						[CreatedAtDW]
						)
						SELECT 
						@DS_EtryNEW_Key as [Entity_Key],
						1 as [DataSource_Key], 
						0 as [StructuralModification],
						[Enabled],
						0 as [Status],
						[StatementID],
						[Name_Statement],
						[SQLStatement],
						[LoadPKColumns],
						[StatementDate],
						[LoadCtrlColumn],
						[Load_ReplaceColumn],
						[Load_UpsertColumn],
						[LoadFunction],
						[LoadOperator],
						[LoadConstant],
						[PKColumns],
						[LoadType],
						[SourceName],
						[SourceName_ID],
						[StatementType],
						[User_lock_Key],
						[EditingUser_Key],
						[User_Key],
						[SourceTargetColumns],
						[SourceTableName],
						[SourceSchemaName],
						Getdate(),
						[isFreeze],
						0, 
						[ExtractionSortExpression], 
						[ExtractionSortType],
						[LoadCtrlRplcColumn],
						[LoadCtrlUpsrtColumn],
						[ForceLoadAll],
						[ForceLoadAllOnce],
						[LastRefreshBg],
						[RefreshRunID],
						Getdate() as [UpdatedAt],
						[Tag],
						[TargetTableName],
						[TargetSchemaName],
						[TotalRowCount],
						[LastDataRefreshAt],
						[TagIn],
						[ProcessRunID],
						[Lock_PID],
						[RowMetadata],
						[AgentDevice_Key],
						[Agent_Key],
						[ObjectType],
						[LineOwnerID],
						[UpdatedAtDW],
						[CreatedAtDW]
                                            FROM [Statement] 
                                                Where Entity_Key = @DS_EtryOld_Key and [DataSource_Key] = 1  and [StatementDate] = @DS_DSOld_Vesion order by StatementID
            
            -- Insert by Datasource
            DECLARE DSDWExcute CURSOR FOR SELECT[DataSource_Key] FROM [DataSource]  where Entity_Key = @DS_EtryOld_Key  and [Enabled] = 1
            OPEN DSDWExcute
            FETCH NEXT FROM DSDWExcute INTO @DS_DSOLD_Key
            WHILE @@FETCH_STATUS = 0   
            BEGIN
               INSERT INTO [DataSource]
                       ([Entity_Key],[TypeDesc],[TypeID],[ServerName],[DBName],[DNS],[ExcelFilePath],[ExcelFileVersion],[OURL],[OSchema],[ORead],[OPause],[Username],[Password],[PasswordE]
                       ,[Enabled],[FileHeader],[CsvFilePath],[CsvFileHeader],[CsvFileType],[CsvFileDelimiter],[Name],[Schema],[AccessFilePath],[AccessFileVersion],[DelimiterLeftChar]
                       ,[DelimiterRightChar],[DelimiterTableName],[DelimiterColumnName],[GSpredsheetID],[SchemaName],[MetadataDictionary],[UpdatedAt],[AuthenticationType],TagIn, [AgentDevice_Key], [MetadataETLVersion],[ClientId]
					   ,[SecretId],[DefaultForTypeID],[ApiExMainJson],[ApiExColumnsJson])
               SELECT @DS_EtryNEW_Key
                       ,[TypeDesc],[TypeID],[ServerName],[DBName],[DNS],[ExcelFilePath],[ExcelFileVersion],[OURL],[OSchema],[ORead],[OPause],[Username],[Password],[PasswordE]
                       ,[Enabled],[FileHeader],[CsvFilePath],[CsvFileHeader],[CsvFileType],[CsvFileDelimiter],[Name],[Schema],[AccessFilePath],[AccessFileVersion],[DelimiterLeftChar]
                       ,[DelimiterRightChar],[DelimiterTableName],[DelimiterColumnName],[GSpredsheetID],[SchemaName],[MetadataDictionary],GetDate(),[AuthenticationType], 1 as TagIn, AgentDevice_Key, [MetadataETLVersion],[ClientId]
					   ,[SecretId],[DefaultForTypeID],[ApiExMainJson],[ApiExColumnsJson]  
               FROM [DataSource] where Entity_Key = @DS_EtryOld_Key and[DataSource_Key] = @DS_DSOLD_Key
                     SELECT @DS_DSNEW_Key = SCOPE_IDENTITY()

               IF @DS_DSOld_Count > 1
               Begin
              INSERT INTO [Statement](
						[Entity_Key],
						[DataSource_Key],
						[StructuralModification],
						[Enabled],
						[Status]
						,[StatementID],
						[Name_Statement],
						[SQLStatement],
						[LoadPKColumns],
						[StatementDate],
						[LoadCtrlColumn],
						[Load_ReplaceColumn],
						[Load_UpsertColumn],
						[LoadFunction]
						,[LoadOperator],
						[LoadConstant],
						[PKColumns],
						[LoadType],
						[SourceName],
						[SourceName_ID],
						[StatementType],
						[User_lock_Key],
						[EditingUser_Key],
						[User_Key],
						[SourceTargetColumns]
						,[SourceTableName],
						[SourceSchemaName], 
						[CreatedAt],
						[isFreeze],
						[VersionSequential], 
						[ExtractionSortExpression], 
						[ExtractionSortType],
						[LoadCtrlRplcColumn],
						[LoadCtrlUpsrtColumn],
						[ForceLoadAll],
						[ForceLoadAllOnce],
						[LastRefreshBg],
						[RefreshRunID],
						[UpdatedAt],
						[Tag],
						[TargetTableName],
						[TargetSchemaName],
						[TotalRowCount],
						[LastDataRefreshAt],
						[TagIn],
						[ProcessRunID],
						[Lock_PID],
						[RowMetadata],
						[AgentDevice_Key],
						[Agent_Key],
						[ObjectType],
						[LineOwnerID],
						[UpdatedAtDW],
						[CreatedAtDW]
						)
						SELECT 
						@DS_EtryNEW_Key as [Entity_Key],
						@DS_DSNEW_Key as [DataSource_Key], 
						0 as [StructuralModification],
						[Enabled],
						0 as [Status],
						[StatementID],
						[Name_Statement],
						[SQLStatement],
						[LoadPKColumns],
						[StatementDate],
						[LoadCtrlColumn],
						[Load_ReplaceColumn],
						[Load_UpsertColumn],
						[LoadFunction],
						[LoadOperator],
						[LoadConstant],
						[PKColumns],
						[LoadType],
						[SourceName],
						[SourceName_ID],
						[StatementType],
						[User_lock_Key],
						[EditingUser_Key],
						[User_Key],
						[SourceTargetColumns],
						[SourceTableName],
						[SourceSchemaName],
						Getdate(),
						[isFreeze],
						0, 
						[ExtractionSortExpression], 
						[ExtractionSortType],
						[LoadCtrlRplcColumn],
						[LoadCtrlUpsrtColumn],
						[ForceLoadAll],
						[ForceLoadAllOnce],
						[LastRefreshBg],
						[RefreshRunID],
						Getdate() as [UpdatedAt],
						[Tag],
						[TargetTableName],
						[TargetSchemaName],
						[TotalRowCount],
						[LastDataRefreshAt],
						[TagIn],
						[ProcessRunID],
						[Lock_PID],
						[RowMetadata],
						[AgentDevice_Key],
						[Agent_Key],
						[ObjectType],
						[LineOwnerID],
						[UpdatedAtDW],
						[CreatedAtDW]
						FROM [Statement] where Entity_Key = @DS_EtryOld_Key and [DataSource_Key] = @DS_DSOLD_Key  and [StatementDate] = @DS_DSOld_Vesion order by StatementID
               End
               Else
               Begin
                  INSERT INTO [Statement](
								[Entity_Key],
								[DataSource_Key],
								[StructuralModification],
								[Enabled],
								[Status]
								,[StatementID],
								[Name_Statement],
								[SQLStatement],
								[LoadPKColumns],
								[StatementDate],
								[LoadCtrlColumn],
								[Load_ReplaceColumn],
								[Load_UpsertColumn],
								[LoadFunction]
								,[LoadOperator],
								[LoadConstant],
								[PKColumns],
								[LoadType],
								[SourceName],
								[SourceName_ID],
								[StatementType],
								[User_lock_Key],
								[EditingUser_Key],
								[User_Key],
								[SourceTargetColumns]
								,[SourceTableName],
								[SourceSchemaName], 
								[CreatedAt],
								[isFreeze],
								[VersionSequential], 
								[ExtractionSortExpression], 
								[ExtractionSortType],
								[LoadCtrlRplcColumn],
								[LoadCtrlUpsrtColumn],
								[ForceLoadAll],
								[ForceLoadAllOnce],
								[LastRefreshBg],
								[RefreshRunID],
								[UpdatedAt],
								[Tag],
								[TargetTableName],
								[TargetSchemaName],
								[TotalRowCount],
								[LastDataRefreshAt],
								[TagIn],
								[ProcessRunID],
								[Lock_PID],
								[RowMetadata],
								[AgentDevice_Key],
								[Agent_Key],
								[ObjectType],
								[LineOwnerID],
								[UpdatedAtDW],
								[CreatedAtDW]
								)
								SELECT 
								@DS_EtryNEW_Key as [Entity_Key],
								@DS_DSNEW_Key as [DataSource_Key], 
								0 as [StructuralModification],
								[Enabled],
								0 as [Status],
								[StatementID],
								[Name_Statement],
								[SQLStatement],
								[LoadPKColumns],
								[StatementDate],
								[LoadCtrlColumn],
								[Load_ReplaceColumn],
								[Load_UpsertColumn],
								[LoadFunction],
								[LoadOperator],
								[LoadConstant],
								[PKColumns],
								[LoadType],
								[SourceName],
								[SourceName_ID],
								[StatementType],
								[User_lock_Key],
								[EditingUser_Key],
								[User_Key],
								[SourceTargetColumns],
								[SourceTableName],
								[SourceSchemaName],
								Getdate(),
								[isFreeze],
								0, 
								[ExtractionSortExpression], 
								[ExtractionSortType],
								[LoadCtrlRplcColumn],
								[LoadCtrlUpsrtColumn],
								[ForceLoadAll],
								[ForceLoadAllOnce],
								[LastRefreshBg],
								[RefreshRunID],
								Getdate() as [UpdatedAt],
								[Tag],
								[TargetTableName],
								[TargetSchemaName],
								[TotalRowCount],
								[LastDataRefreshAt],
								[TagIn],
								[ProcessRunID],
								[Lock_PID],
								[RowMetadata],
								[AgentDevice_Key],
								[Agent_Key],
								[ObjectType],
								[LineOwnerID],
								[UpdatedAtDW],
								[CreatedAtDW]
                                            FROM [Statement] Where Entity_Key = @DS_EtryOld_Key and [DataSource_Key] > 1 and [StatementDate] = @DS_DSOld_Vesion order by StatementID
               End
               FETCH NEXT FROM DSDWExcute INTO @DS_DSOLD_Key
            END
            CLOSE DSDWExcute
            DEALLOCATE DSDWExcute

			IF @MetaDataVersion > 202304300
			begin
                -- Insert all StatementColumn
                INSERT INTO [StatementColumn]
                         ([Entity_Key]
                        ,[StatementID],[ColumnID],[SourceColumnName],[SourceType],[SourceTypeMirrored],[SourcePK],[SourcePKSequence],[TempType],[TempForceVMax],[TransformSQL],[TargetColumnName]
                        ,[TargetType],[TargetIsNulls],[TargetPK],[TargetPKSequence],[Load_FilterValue],[Load_ReplaceFilter],[Load_UpsertFilter],[Load_FilterOperator],[UpdatedAt],[CreatedAt]
                        ,[RowMetadata],[LineOwnerID])
                SELECT @DS_EtryNEW_Key as [Entity_Key]
                        ,[StatementID],[ColumnID],[SourceColumnName],[SourceType],[SourceTypeMirrored],[SourcePK],[SourcePKSequence],[TempType],[TempForceVMax],[TransformSQL],[TargetColumnName]
                        ,[TargetType],[TargetIsNulls],[TargetPK],[TargetPKSequence],[Load_FilterValue],[Load_ReplaceFilter],[Load_UpsertFilter],[Load_FilterOperator],[UpdatedAt],getdate()
                        ,[RowMetadata],[LineOwnerID]
                FROM [StatementColumn] where Entity_Key = @DS_EtryOld_Key; 
			end

            INSERT INTO [Job] ([Job_Key],[Entity_Key],[Name_Job],[EntityID],[JobType],[Frequency_Type],[Frequency_BgDate],[Frequency_BgTime],[Frequency_Interval],[Frequency_Repeat_Every]
                        ,[Frequency_Recur_Every],[Frequency_Duration],[Frequency_Stop_Running],[Frequency_Monthly_Day],[Frequency_Weekly],[Frequency_Monthly],[Frequency_Daily]
                        ,[LatestDateTimeStart],[LatestDateTimeEnd],[NowDateTimeUpdate],[NextDateTimeStart],[AllTables],[Status],[Enabled],[Loadtype],[DeviceName], AgentDevice_Key, DS_Agent,[EnableSchedule] ,[RunMissedJobs])
                     SELECT[Job_Key], @DS_EtryNEW_Key,[Name_Job],[EntityID],[JobType],[Frequency_Type],[Frequency_BgDate],[Frequency_BgTime],[Frequency_Interval],[Frequency_Repeat_Every]
                        ,[Frequency_Recur_Every],[Frequency_Duration],[Frequency_Stop_Running],[Frequency_Monthly_Day],[Frequency_Weekly],[Frequency_Monthly],[Frequency_Daily]
                        ,[LatestDateTimeStart],[LatestDateTimeEnd],[NowDateTimeUpdate],[NextDateTimeStart],[AllTables],[Status],[Enabled],[Loadtype],[DeviceName], AgentDevice_Key, DS_Agent,[EnableSchedule] ,[RunMissedJobs] 
                    FROM [Job] Where Entity_Key = @DS_EtryOld_Key;

            INSERT INTO [JobStep] ([Entity_Key],[Job_Key],[Statement_ID],[Script_Key],[LineID],[Type],[Enabled],[Status])
                  SELECT @DS_EtryNEW_Key,[Job_Key],[Statement_ID],[Script_Key],[LineID],[Type],[Enabled],0     
                  FROM [JobStep] Where Entity_Key = @DS_EtryOld_Key AND [Enabled] = 1
                Order by [Entity_Key],[Job_Key],[LineID],[Statement_Key];

            INSERT INTO [Script]([Entity_Key],[Script_Key],[Type],[ScriptName],[SPName],[Desc],[SPParameters],[Enabled],[Status],[ObjectType]
					        ,[ObjectID],[PyCode],[PyRequirements])
                  Select @DS_EtryNEW_Key as Entity_Key, [Script_Key],[Type] ,[ScriptName],[SPName],[Desc],[SPParameters],[Enabled],[Status],[ObjectType]
					    ,[ObjectID],[PyCode],[PyRequirements]
		       FROM [Script] Where Entity_Key = @DS_EtryOld_Key and Status = 0 ORDER BY Entity_Key,Type,Script_Key

				-- Clone personalized Tags owned by the source entity (global tags are shared, not duplicated)
				IF  EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[Tag]') AND type in (N'U'))
					INSERT INTO [Tag] ([TagID],[TagDesc],[Entity_Key],[CreatedAt])
						SELECT [TagID],[TagDesc],@DS_EtryNEW_Key,GETDATE()
					FROM [Tag] WHERE Entity_Key = @DS_EtryOld_Key;

					-- Clone Tag usages (covers both global and now-cloned personalized tags, matched by TagID)
				INSERT INTO [EntityTag] ([Entity_Key],[TagID],[TagAlias],[TagDesc],[CreatedAt])
					SELECT @DS_EtryNEW_Key,[TagID],[TagAlias],[TagDesc],GETDATE()
				FROM [EntityTag] WHERE Entity_Key = @DS_EtryOld_Key;

            UPDATE [Statement] SET [Load_ReplaceColumn] = LoadCtrlColumn WHERE [Load_ReplaceColumn] is null and [Entity_Key] = @DS_EtryNEW_Key;
            UPDATE [Statement] SET [Load_UpsertColumn] = LoadCtrlColumn WHERE [Load_UpsertColumn] is null and [Entity_Key] = @DS_EtryNEW_Key;

            SELECT e.*, dw.ServerName, dw.DBName FROM [Entity] e JOIN [DataWarehouse] dw ON e.[DataWarehouse_Key] = dw.[DataWarehouse_Key] WHERE e.[Entity_Key] = @DS_EtryNEW_Key;";
        private static string CloneEntityQuery = @"
            DECLARE @DS_EtryNEW_Key   int = 0,
	        @DS_EtryOld_Key   int = @Entity_Key,
	        @DS_DSNEW_Key     int = 0,
	        @DS_DSOLD_Key     int = 0,
	        @DS_DSOld_Count   int = 0,
	        @MetaDataVersion  int,
	        @BaseStmtID       int = 0;

			-- Mapping table: old StatementID (source entity) -> new StatementID (new entity)
			CREATE TABLE #StmtIDMap (OldID int NOT NULL PRIMARY KEY, NewID int NOT NULL);

			SELECT @MetaDataVersion = CAST(REPLACE([MetadataETLVersion], '.', '') AS int)
			FROM [Entity] WHERE Entity_Key = @DS_EtryOld_Key;

			-- Clone Entity record, overriding configurable fields with the supplied parameters
			INSERT INTO [Entity]
			         ([User_Owner_Key],[Name_Entity],[EntityID],[URL],[SourceSystem],[EntityEmailUsername],[EmailNotificationSubject],[Enabled],[StatementDate],[DataWarehouse_Key]
			         ,[Phone],[EmailNotification],[RefreshingCpuID],[chargespeed],[DebugLevel],[User_lock_Key],[EditingUser_Key],[User_Key],[0_EntityID],[MetadataETLVersion],[ETL_License]
			         ,[AnalyticsA_Key],[AnalyticsB_Key],[SetTruncateTable],[SetColumnEntityId],[SetColumnUnionId],[SetColumnTransformedId],[SetTableTransformed],[Locked],[Tag],[LocalExecution],[EmailNotificationType])
			SELECT   [User_Owner_Key],
			         @Name_Entity,                  -- override Name_Entity
			         @EntityID,                     -- override EntityID
			         [URL],[SourceSystem],
			         COALESCE(@EntityEmailUsername,     [EntityEmailUsername]),
			         COALESCE(@EmailNotificationSubject, [EmailNotificationSubject]),
			         COALESCE(@Enabled, [Enabled]),  -- override Enabled (keeps original if null)
			         [StatementDate],[DataWarehouse_Key],
			         COALESCE(@Phone,                   [Phone]),
			         COALESCE(@EmailNotification,       [EmailNotification]),
			         [RefreshingCpuID],[chargespeed],[DebugLevel],
			         COALESCE(@User_lock_Key, [User_lock_Key]),  -- override User_lock_Key (keeps original if null)
			         [EditingUser_Key],[User_Key],[0_EntityID],[MetadataETLVersion],
			         COALESCE(@ETL_License,             [ETL_License]),
			         [AnalyticsA_Key],[AnalyticsB_Key],[SetTruncateTable],[SetColumnEntityId],[SetColumnUnionId],[SetColumnTransformedId],[SetTableTransformed],[Locked],[Tag],[LocalExecution],
			         4 AS EmailNotificationType
			FROM [Entity] WHERE Entity_Key = @DS_EtryOld_Key;

			SELECT @DS_EtryNEW_Key = SCOPE_IDENTITY();

			INSERT INTO [zEntityAttribute]
			    ([EntityID],[Entity_Key],[PnLType],[FYrStart_Int2],[CYE_Value],[ReportingDateSelection])
			SELECT @EntityID,              -- use the supplied EntityID instead of the auto-generated clone suffix
			       @DS_EtryNEW_Key, [PnLType], [FYrStart_Int2], [CYE_Value], [ReportingDateSelection]
			FROM [zEntityAttribute] WHERE Entity_Key = @DS_EtryOld_Key;

			-- EntityID was already set via the parameter; no suffix update needed
			-- (The block below is kept for safety but will be a no-op since EntityID = @EntityID)
			IF (@DS_EtryNEW_Key <> @DS_EtryOld_Key)
			BEGIN
			    UPDATE [Entity]
			    SET [EntityID] = @EntityID
			    WHERE [Entity_Key] = @DS_EtryNEW_Key;
			END

			SELECT @DS_DSOld_Count = COUNT(*) FROM [DataSource] WITH (NOLOCK) WHERE Entity_Key = @DS_EtryOld_Key AND [Enabled] = 1;

			-- DataSource_Key = 1 (DW) statements
			SELECT @BaseStmtID = ISNULL(MAX(StatementID), 0)
			FROM [Statement] WHERE Entity_Key = @DS_EtryNEW_Key AND VersionSequential = 0;

			INSERT INTO #StmtIDMap (OldID, NewID)
			SELECT StatementID,
			       @BaseStmtID + ROW_NUMBER() OVER (ORDER BY StatementID)
			FROM [Statement]
			WHERE Entity_Key = @DS_EtryOld_Key AND DataSource_Key = 1 AND VersionSequential = 0;

			INSERT INTO [Statement]
			         ([Entity_Key],[DataSource_Key],[StructuralModification],[Enabled],[Status]
			         ,[StatementID],[Name_Statement],[SQLStatement],[LoadPKColumns],[StatementDate],[LoadCtrlColumn],[Load_ReplaceColumn],[Load_UpsertColumn]
			         ,[LoadFunction],[LoadOperator],[LoadConstant],[LoadType],[SourceName],[SourceName_ID],[StatementType],[User_lock_Key],[EditingUser_Key]
			         ,[User_Key],[SourceTargetColumns],[SourceTableName],[SourceSchemaName],VersionSequential,[ExtractionSortExpression],[ExtractionSortType])
			SELECT @DS_EtryNEW_Key, 1, 0, s.[Enabled], 0,
			       m.NewID, s.[Name_Statement], s.[SQLStatement], s.[LoadPKColumns], s.[StatementDate], s.[LoadCtrlColumn], s.[Load_ReplaceColumn], s.[Load_UpsertColumn],
			       s.[LoadFunction], s.[LoadOperator], s.[LoadConstant], s.[LoadType], s.[SourceName], s.[SourceName_ID], s.[StatementType], s.[User_lock_Key], s.[EditingUser_Key],
			       s.[User_Key], s.[SourceTargetColumns], s.[SourceTableName], s.[SourceSchemaName], 0, s.[ExtractionSortExpression], s.[ExtractionSortType]
			FROM [Statement] s
			JOIN #StmtIDMap m ON m.OldID = s.StatementID
			WHERE s.Entity_Key = @DS_EtryOld_Key AND s.DataSource_Key = 1 AND s.VersionSequential = 0
			ORDER BY s.StatementID;

			-- Cursor over DataSources
			DECLARE DSDWExcute CURSOR FOR
			    SELECT [DataSource_Key] FROM [DataSource] WHERE Entity_Key = @DS_EtryOld_Key AND [Enabled] = 1;

			OPEN DSDWExcute;
			FETCH NEXT FROM DSDWExcute INTO @DS_DSOLD_Key;

			WHILE @@FETCH_STATUS = 0
			BEGIN
			    INSERT INTO [DataSource]
			            ([Entity_Key],[TypeDesc],[TypeID],[ServerName],[DBName],[DNS],[ExcelFilePath],[ExcelFileVersion],[OURL],[OSchema],[ORead],[OPause],[Username],[Password],[PasswordE]
			            ,[Enabled],[FileHeader],[CsvFilePath],[CsvFileHeader],[CsvFileType],[CsvFileDelimiter],[Name],[Schema],[AccessFilePath],[AccessFileVersion],[DelimiterLeftChar]
			            ,[DelimiterRightChar],[DelimiterTableName],[DelimiterColumnName],[GSpredsheetID],[SchemaName],[MetadataDictionary],[UpdatedAt],[AuthenticationType],TagIn,[AgentDevice_Key],[MetadataETLVersion],[ApiExMainJson],[ApiExColumnsJson])
			    SELECT @DS_EtryNEW_Key,
			            [TypeDesc],[TypeID],[ServerName],[DBName],[DNS],[ExcelFilePath],[ExcelFileVersion],[OURL],[OSchema],[ORead],[OPause],[Username],[Password],[PasswordE]
			            ,[Enabled],[FileHeader],[CsvFilePath],[CsvFileHeader],[CsvFileType],[CsvFileDelimiter],[Name],[Schema],[AccessFilePath],[AccessFileVersion],[DelimiterLeftChar]
			            ,[DelimiterRightChar],[DelimiterTableName],[DelimiterColumnName],[GSpredsheetID],[SchemaName],[MetadataDictionary],GETDATE(),[AuthenticationType],1,AgentDevice_Key,[MetadataETLVersion],[ApiExMainJson],[ApiExColumnsJson]
			    FROM [DataSource] WHERE Entity_Key = @DS_EtryOld_Key AND [DataSource_Key] = @DS_DSOLD_Key;

			    SELECT @DS_DSNEW_Key = SCOPE_IDENTITY();

			    IF @DS_DSOld_Count > 1
			    BEGIN
			        SELECT @BaseStmtID = ISNULL(MAX(StatementID), 0)
			        FROM [Statement] WHERE Entity_Key = @DS_EtryNEW_Key AND VersionSequential = 0;

			        INSERT INTO #StmtIDMap (OldID, NewID)
			        SELECT s.StatementID,
			               @BaseStmtID + ROW_NUMBER() OVER (ORDER BY s.StatementID)
			        FROM [Statement] s
			        WHERE s.Entity_Key   = @DS_EtryOld_Key
			          AND s.DataSource_Key = @DS_DSOLD_Key
			          AND s.VersionSequential = 0
			          AND NOT EXISTS (SELECT 1 FROM #StmtIDMap t WHERE t.OldID = s.StatementID);

			        INSERT INTO [Statement]
			             ([Entity_Key],[DataSource_Key],[StructuralModification],[Enabled],[Status]
			             ,[StatementID],[Name_Statement],[SQLStatement],[LoadPKColumns],[StatementDate],[LoadCtrlColumn],[Load_ReplaceColumn],[Load_UpsertColumn],[LoadFunction]
			             ,[LoadOperator],[LoadConstant],[LoadType],[SourceName],[SourceName_ID],[StatementType],[User_lock_Key],[EditingUser_Key],[User_Key],[SourceTargetColumns]
			             ,[SourceTableName],[SourceSchemaName],[CreatedAt],[isFreeze],VersionSequential,[ExtractionSortExpression],[ExtractionSortType])
			        SELECT @DS_EtryNEW_Key, @DS_DSNEW_Key, 0, s.[Enabled], 0,
			             m.NewID, s.[Name_Statement], s.[SQLStatement], s.[LoadPKColumns], s.[StatementDate], s.[LoadCtrlColumn], s.[Load_ReplaceColumn], s.[Load_UpsertColumn],
			             s.[LoadFunction], s.[LoadOperator], s.[LoadConstant], s.[LoadType], s.[SourceName], s.[SourceName_ID], s.[StatementType], s.[User_lock_Key], s.[EditingUser_Key],
			             s.[User_Key], s.[SourceTargetColumns], s.[SourceTableName], s.[SourceSchemaName], GETDATE(), s.[isFreeze], 0, s.[ExtractionSortExpression], s.[ExtractionSortType]
			        FROM [Statement] s
			        JOIN #StmtIDMap m ON m.OldID = s.StatementID
			        WHERE s.Entity_Key    = @DS_EtryOld_Key
			          AND s.DataSource_Key  = @DS_DSOLD_Key
			          AND s.VersionSequential = 0
			        ORDER BY s.StatementID;
			    END
			    ELSE
			    BEGIN
			        SELECT @BaseStmtID = ISNULL(MAX(StatementID), 0)
			        FROM [Statement] WHERE Entity_Key = @DS_EtryNEW_Key AND VersionSequential = 0;

			        INSERT INTO #StmtIDMap (OldID, NewID)
			        SELECT s.StatementID,
			               @BaseStmtID + ROW_NUMBER() OVER (ORDER BY s.StatementID)
			        FROM [Statement] s
			        WHERE s.Entity_Key   = @DS_EtryOld_Key
			          AND s.DataSource_Key > 1
			          AND s.VersionSequential = 0
			          AND NOT EXISTS (SELECT 1 FROM #StmtIDMap t WHERE t.OldID = s.StatementID);

			        INSERT INTO [Statement]
			             ([Entity_Key],[DataSource_Key],[StructuralModification],[Enabled],[Status]
			             ,[StatementID],[Name_Statement],[SQLStatement],[LoadPKColumns],[StatementDate],[LoadCtrlColumn],[Load_ReplaceColumn],[Load_UpsertColumn],[LoadFunction]
			             ,[LoadOperator],[LoadConstant],[LoadType],[SourceName],[SourceName_ID],[StatementType],[User_lock_Key],[EditingUser_Key],[User_Key],[SourceTargetColumns]
			             ,[SourceTableName],[SourceSchemaName],[CreatedAt],[isFreeze],VersionSequential,[ExtractionSortExpression],[ExtractionSortType])
			        SELECT @DS_EtryNEW_Key, @DS_DSNEW_Key, 0, s.[Enabled], 0,
			             m.NewID, s.[Name_Statement], s.[SQLStatement], s.[LoadPKColumns], s.[StatementDate], s.[LoadCtrlColumn], s.[Load_ReplaceColumn], s.[Load_UpsertColumn],
			             s.[LoadFunction], s.[LoadOperator], s.[LoadConstant], s.[LoadType], s.[SourceName], s.[SourceName_ID], s.[StatementType], s.[User_lock_Key], s.[EditingUser_Key],
			             s.[User_Key], s.[SourceTargetColumns], s.[SourceTableName], s.[SourceSchemaName], GETDATE(), s.[isFreeze], 0, s.[ExtractionSortExpression], s.[ExtractionSortType]
			        FROM [Statement] s
			        JOIN #StmtIDMap m ON m.OldID = s.StatementID
			        WHERE s.Entity_Key   = @DS_EtryOld_Key
			          AND s.DataSource_Key > 1
			          AND s.VersionSequential = 0
			        ORDER BY s.StatementID;
			    END

			    FETCH NEXT FROM DSDWExcute INTO @DS_DSOLD_Key;
				END

				CLOSE DSDWExcute;
				DEALLOCATE DSDWExcute;

				-- Rename duplicate Name_Statement within same TargetSchemaName
				;WITH Dups AS (
				    SELECT StatementID,
				           Name_Statement + ' (' + CAST(ROW_NUMBER() OVER (PARTITION BY Name_Statement, ISNULL(TargetSchemaName, '') ORDER BY StatementID) - 1 AS varchar(10)) + ')' AS NewName,
				           ROW_NUMBER() OVER (PARTITION BY Name_Statement, ISNULL(TargetSchemaName, '') ORDER BY StatementID) AS rn
				    FROM [Statement]
				    WHERE Entity_Key = @DS_EtryNEW_Key AND VersionSequential = 0 AND Enabled = 1
				)
				UPDATE s
				SET s.Name_Statement = d.NewName
				FROM [Statement] s
				JOIN Dups d ON d.StatementID = s.StatementID
				WHERE d.rn > 1 AND s.Entity_Key = @DS_EtryNEW_Key;

				-- StatementColumn — uses mapping to translate StatementIDs
				IF @MetaDataVersion > 202304300
				BEGIN
				    INSERT INTO [StatementColumn]
				             ([Entity_Key],[StatementID],[ColumnID],[SourceColumnName],[SourceType],[SourceTypeMirrored],[SourcePK],[SourcePKSequence],[TempType],[TempForceVMax],[TransformSQL],[TargetColumnName]
				             ,[TargetType],[TargetIsNulls],[TargetPK],[TargetPKSequence],[Load_FilterValue],[Load_ReplaceFilter],[Load_UpsertFilter],[Load_FilterOperator],[UpdatedAt],[CreatedAt]
				             ,[RowMetadata],[LineOwnerID])
				    SELECT @DS_EtryNEW_Key,
				             m.NewID, sc.[ColumnID], sc.[SourceColumnName], sc.[SourceType], sc.[SourceTypeMirrored], sc.[SourcePK], sc.[SourcePKSequence], sc.[TempType], sc.[TempForceVMax], sc.[TransformSQL], sc.[TargetColumnName]
				            ,sc.[TargetType], sc.[TargetIsNulls], sc.[TargetPK], sc.[TargetPKSequence], sc.[Load_FilterValue], sc.[Load_ReplaceFilter], sc.[Load_UpsertFilter], sc.[Load_FilterOperator], sc.[UpdatedAt], GETDATE()
				            ,sc.[RowMetadata], sc.[LineOwnerID]
				    FROM [StatementColumn] sc
				    JOIN #StmtIDMap m ON m.OldID = sc.StatementID
				    WHERE sc.Entity_Key = @DS_EtryOld_Key;
				END

				INSERT INTO [Job] ([Job_Key],[Entity_Key],[Name_Job],[EntityID],[JobType],[Frequency_Type],[Frequency_BgDate],[Frequency_BgTime],[Frequency_Interval],[Frequency_Repeat_Every]
				            ,[Frequency_Recur_Every],[Frequency_Duration],[Frequency_Stop_Running],[Frequency_Monthly_Day],[Frequency_Weekly],[Frequency_Monthly],[Frequency_Daily]
				            ,[LatestDateTimeStart],[LatestDateTimeEnd],[NowDateTimeUpdate],[NextDateTimeStart],[AllTables],[Status],[Enabled],[Loadtype],[DeviceName],[AgentDevice_Key],[DS_Agent],[EnableSchedule])
				SELECT [Job_Key], @DS_EtryNEW_Key,[Name_Job],@EntityID,[JobType],[Frequency_Type],[Frequency_BgDate],[Frequency_BgTime],[Frequency_Interval],[Frequency_Repeat_Every]
				            ,[Frequency_Recur_Every],[Frequency_Duration],[Frequency_Stop_Running],[Frequency_Monthly_Day],[Frequency_Weekly],[Frequency_Monthly],[Frequency_Daily]
				            ,[LatestDateTimeStart],[LatestDateTimeEnd],[NowDateTimeUpdate],[NextDateTimeStart],[AllTables],[Status],[Enabled],[Loadtype],[DeviceName],[AgentDevice_Key],[DS_Agent],[EnableSchedule]
				FROM [Job] WHERE Entity_Key = @DS_EtryOld_Key;

				-- Translate StatementIDs via map; LEFT JOIN preserves script-type steps (Statement_ID IS NULL)
				INSERT INTO [JobStep] ([Entity_Key],[Job_Key],[Statement_ID],[Script_Key],[LineID],[Type],[Enabled],[Status])
				SELECT @DS_EtryNEW_Key, js.[Job_Key], m.NewID, js.[Script_Key], js.[LineID], js.[Type], js.[Enabled], 0
				FROM [JobStep] js
				LEFT JOIN #StmtIDMap m ON m.OldID = js.Statement_ID
				WHERE js.Entity_Key = @DS_EtryOld_Key AND js.[Enabled] = 1
				ORDER BY js.[Entity_Key], js.[Job_Key], js.[LineID], js.[Statement_Key];

				DROP TABLE #StmtIDMap;

				INSERT INTO [Script]([Entity_Key],[Script_Key],[Type],[ScriptName],[SPName],[Desc],[SPParameters],[Enabled],[Status])
				SELECT @DS_EtryNEW_Key,[Script_Key],[Type],[ScriptName],[SPName],[Desc],[SPParameters],[Enabled],[Status]
				FROM [Script] WHERE Entity_Key = @DS_EtryOld_Key AND Status = 0
				ORDER BY Entity_Key, Type, Script_Key;

				UPDATE [Statement] SET [Load_ReplaceColumn] = LoadCtrlColumn WHERE [Load_ReplaceColumn] IS NULL AND [Entity_Key] = @DS_EtryNEW_Key;
				UPDATE [Statement] SET [Load_UpsertColumn]  = LoadCtrlColumn WHERE [Load_UpsertColumn]  IS NULL AND [Entity_Key] = @DS_EtryNEW_Key;

				SELECT e.*, dw.ServerName, dw.DBName
				FROM [Entity] e
				JOIN [DataWarehouse] dw ON e.[DataWarehouse_Key] = dw.[DataWarehouse_Key]
				WHERE e.[Entity_Key] = @DS_EtryNEW_Key;";

        public static int CloneDatabase(int Entity_Key, int DataSource_Key, string strconn)
        {
            // The batch produces exactly one result set: the full new [DataSource] row, or a
            // single column holding -1 when nothing was cloned. The int returned is whatever
            // MetadataSystemBase.ExecuteScalar takes from that set. If it reads the first column
            // of the first row, as SqlCommand.ExecuteScalar does, a failed clone gives -1 and a
            // success gives the first column of the new row. Which column that is depends on the
            // column order of [DataSource].
            return MetadataSystemBase.ExecuteScalar(CloneDataBaseQuery, strconn,
                                new SqlParameter("@Entity_Key", Entity_Key),
                                new SqlParameter("@Clone_Name", DBNull.Value),
                                new SqlParameter("@DataSource_Key", DataSource_Key));
        }

        /// <summary>
        /// Clones entity Entity_Key with the batch that keeps every original key. When the source
        /// entity has more than one enabled data source, each cloned source receives the statements
        /// that belonged to its own original. With exactly one, that single clone receives every
        /// statement whose DataSource_Key is above 1. Statements with DataSource_Key 1 are copied
        /// once, before the loop, and stay on key 1. The IF EXISTS test on [dbo].[Tag] guards only
        /// the [Tag] insert that follows it, so [EntityTag] rows are copied whether or not that
        /// table exists.
        /// </summary>
        public static int CloneEntity(int Entity_Key, string Entity_Name, string strconn)
        {
            // The only result set is the new entity row joined to its data warehouse's ServerName
            // and DBName. Because that is an inner join, an entity whose DataWarehouse_Key has no
            // [DataWarehouse] row yields no row at all. Before that select, the batch fills any
            // NULL Load_ReplaceColumn and Load_UpsertColumn of the new entity's statements from
            // LoadCtrlColumn. Job steps are copied only when enabled, all with Status 0, and
            // scripts only when their Status is 0. New jobs keep their source Job_Key, so the
            // copied steps still point at them.
            return MetadataSystemBase.ExecuteScalar(CloneEntityQueryEDesktop, strconn,
                                new SqlParameter("@Entity_Key", Entity_Key),
                                new SqlParameter("@Clone_Name", Entity_Name));
        }

        private static readonly string ExistsEntityQuery = "SELECT TOP 1 1 FROM [Entity] WHERE [Enabled] = 1 AND [EntityID] = @Clone_Name";

        private static readonly string ExistsDataSourceQuery = "SELECT TOP 1 1 FROM [DataSource] WHERE [Enabled] = 1 AND [Name] = @Clone_Name AND [Entity_Key] = @Entity_Key";

        /// <summary>
        /// Async clone of one data source that lets the caller choose its name. A null name skips
        /// the uniqueness check, reaches the batch as DBNull, and falls back to the generated '
        /// Clone (key)' name. The returned DataTable holds the new [DataSource] row. When no source
        /// row matches Entity_Key and DataSource_Key, it holds a single column with -1, so callers
        /// must check for that shape before reading data source fields.
        /// </summary>
        public static async Task<DataTable> CloneDatabaseAsync(int Entity_Key, int DataSource_Key, string name, string strconn)
        {
            // The existence query runs only for a non-null name. Its result is compared with 0, so
            // the clone goes ahead only when ExecuteScalarAsync yields 0 for the empty result. An
            // empty string is not null: it is checked like any other name, then bound as
            // @Clone_Name. COALESCE keeps it, so the copy is named '' rather than getting the
            // generated suffix.
            bool exists = name != null && await MetadataSystemBase.ExecuteScalarAsync(ExistsDataSourceQuery, strconn,
                            new SqlParameter("@Clone_Name", name),
                            new SqlParameter("@Entity_Key", Entity_Key)) != 0;
            // Thrown before the clone batch runs, so a name clash leaves the database unchanged
            // and the caller sees the message 'Name must be unique.'.
            if (exists) throw new HttpRequestException("Name must be unique.");

            // Copied statements get a ' (n)' suffix when their name already exists for the same
            // TargetSchemaName among the entity's enabled VersionSequential = 0 statements. The
            // source statement itself counts as such a match, so 'Orders' becomes 'Orders (1)', or
            // 'Orders (2)' if that is taken. Clones inserted earlier in the same loop are seen
            // too: two source statements both named 'Orders' become 'Orders (1)' and 'Orders (2)'.
            // A NULL TargetSchemaName never satisfies '=', so such names are copied unchanged.
            return await MetadataSystemBase.ExecuteReaderAsync(CloneDataBaseQuery, strconn,
                                new SqlParameter("@Entity_Key", Entity_Key),
                                new SqlParameter("@DataSource_Key", DataSource_Key),
                                new SqlParameter("@Clone_Name", (object)name ?? DBNull.Value));
        }

        /// <summary>
        /// New StatementIDs come from ROW_NUMBER over the old IDs, offset by the highest ID already
        /// given to the new entity, which starts at 0. With data warehouse statements 5 and 9, the
        /// map assigns 1 and 2. A data source holding statements 3 and 12 then gets 3 and 4. The
        /// NOT EXISTS guard keeps an old ID from being mapped twice, which the OldID primary key
        /// would reject with an error. Statements with VersionSequential other than 0 are not
        /// mapped. Their columns are not copied, and job steps pointing at them get a NULL
        /// Statement_ID.
        /// </summary>
        public static async Task<DataTable> CloneEntityAsync(int Entity_Key, string strconn,
                                                              string entityId = null, string nameEntity = null,
                                                              string emailNotificationSubject = null, string entityEmailUsername = null,
                                                              string emailNotification = null, string etlLicense = null,
                                                              int? userLockKey = null, string phone = null, int? enabled = null)
        {
            // entityId is checked when it is not null or empty. Otherwise nameEntity is
            // checked, and it is compared against the EntityID column too, because the name
            // checked becomes the new EntityID.
            string checkName = !string.IsNullOrEmpty(entityId) ? entityId : nameEntity;
            // The checked name is the value bound as @EntityID, so the check tests exactly what
            // will be written. With entityId empty and nameEntity 'North', the clone is checked
            // and stored with EntityID 'North', and [zEntityAttribute] and the copied jobs get
            // 'North' too. When both are null, the check is skipped and EntityID is written as
            // NULL.
            bool exists = checkName != null && await MetadataSystemBase.ExecuteScalarAsync(ExistsEntityQuery, strconn,
                            new SqlParameter("@Clone_Name", checkName)) != 0;
            // A clash stops the call before any insert, so this path leaves no partial entity
            // behind.
            if (exists) throw new HttpRequestException("Name must be unique.");

            // After the data-source loop, names are made unique within each Name_Statement and
            // TargetSchemaName pair, with NULL schemas grouped together. Three enabled statements
            // named 'Orders' in one schema become 'Orders', 'Orders (1)' and 'Orders (2)' in
            // StatementID order, and the first keeps its name. The DataTable holds the new entity
            // row with its warehouse's ServerName and DBName, and it is empty when no warehouse
            // row matches. Passing userLockKey, enabled or the string overrides as null keeps the
            // source entity's values.
            return await MetadataSystemBase.ExecuteReaderAsync(CloneEntityQuery, strconn,
                                new SqlParameter("@Entity_Key", Entity_Key),
                                new SqlParameter("@EntityID", (object)checkName ?? DBNull.Value),
                                new SqlParameter("@Name_Entity", (object)nameEntity ?? DBNull.Value),
                                new SqlParameter("@EmailNotificationSubject", (object)emailNotificationSubject ?? DBNull.Value),
                                new SqlParameter("@EntityEmailUsername", (object)entityEmailUsername ?? DBNull.Value),
                                new SqlParameter("@EmailNotification", (object)emailNotification ?? DBNull.Value),
                                new SqlParameter("@ETL_License", (object)etlLicense ?? DBNull.Value),
                                new SqlParameter("@User_lock_Key", (object)userLockKey ?? DBNull.Value),
                                new SqlParameter("@Phone", (object)phone ?? DBNull.Value),
                                new SqlParameter("@Enabled", (object)enabled ?? DBNull.Value));
        }

        /// <summary>
        /// Rewrites references to the old EntityID inside every SQLStatement of the given entity.
        /// EntityID_Old and EntityID_New must be non-null, because Trim() is called on them.
        /// Both are trimmed before use.
        /// </summary>
        public static async Task ReplaceStatementsAsync(string EntityID_Old, string EntityID_New, int Entity_Key, string strConn)
        {
            // These patterns feed the nested Replace calls in order: the bracketed and qualified
            // forms first, then the bare old id, and finally "[[" and "]]" are collapsed. With old
            // "A" and new "B", "[A].[T]" becomes "[[B].[T]" and then "[B].[T]". Likewise "0_A"
            // becomes "[0_B]", and "[0_A].[T]" becomes "[0_B].[T]".
            SqlParameter[] args = new[] {
                new SqlParameter() { ParameterName = "@AntEntityID", SqlDbType = SqlDbType.NVarChar, Size = 200, Value = EntityID_Old.Trim() },
                new SqlParameter() { ParameterName = "@EntityIDx", SqlDbType = SqlDbType.NVarChar, Size = 200, Value = EntityID_New.Trim() },
                new SqlParameter() { ParameterName = "@Entity_Key", SqlDbType = SqlDbType.Int, Value = Entity_Key },
                new SqlParameter() { ParameterName = "@BaseEntity_ID1", SqlDbType = SqlDbType.NVarChar, Size = 200, Value = EntityID_Old.Trim() + "]." },
                new SqlParameter() { ParameterName = "@BaseEntity_ID2", SqlDbType = SqlDbType.NVarChar, Size = 200, Value = EntityID_Old.Trim() + "."},
                new SqlParameter() { ParameterName = "@BaseEntity_ID3", SqlDbType = SqlDbType.NVarChar, Size = 200, Value = "0_" + EntityID_Old.Trim() },
                new SqlParameter() { ParameterName = "@DEntity_ID4", SqlDbType = SqlDbType.NVarChar, Size = 200, Value = "_[" + EntityID_New.Trim() },
                new SqlParameter() { ParameterName = "@DEntity_ID5", SqlDbType = SqlDbType.NVarChar, Size = 200, Value = EntityID_New.Trim() + "].]"},
                new SqlParameter() { ParameterName = "@Entity_ID0", SqlDbType = SqlDbType.NVarChar, Size = 200, Value = "[" + EntityID_New.Trim() + "]."},
                new SqlParameter() { ParameterName = "@Entity_ID3", SqlDbType = SqlDbType.NVarChar, Size = 200, Value = "[0_" + EntityID_New.Trim() + "]"},
                new SqlParameter() { ParameterName = "@Entity_ID4", SqlDbType = SqlDbType.NVarChar, Size = 200, Value = "_" + EntityID_New.Trim()},
                new SqlParameter() { ParameterName = "@Entity_ID5", SqlDbType = SqlDbType.NVarChar, Size = 200, Value = EntityID_New.Trim() + "]"}
            };

            // The bare @AntEntityID replacement runs after the specific patterns. If it ran first,
            // it would consume the "A]." and "0_A" forms before they could be bracketed. When the new
            // id contains the old one, as "A Clone (7)" does, the bare replacement also hits the new
            // ids already written, and the step after it sets those back. The outer "[[" and "]]"
            // collapses undo the doubled brackets that the earlier steps create.
            MetadataSystemBase.ExecuteNonQuery(@"UPDATE [Statement] WITH (ROWLOCK, UPDLOCK) SET [SQLStatement] = 
						                            Replace(Replace(
						                            Replace(Replace(
						                            Replace(Replace(
						                            Replace(Replace(Replace(SQLStatement, 
						                            @BaseEntity_ID1,@Entity_ID0),
						                            @BaseEntity_ID2,@Entity_ID0),
						                            @BaseEntity_ID3,@Entity_ID3),
						                            @DEntity_ID4,@Entity_ID4), 
						                            @DEntity_ID5,@Entity_ID5) , 
						                            @AntEntityID, @EntityIDx), 
						                            Replace(@EntityIDx, @AntEntityID, @EntityIDx), @EntityIDx), 
						                            '[[', '['), 
						                            ']]', ']') 
						                            From [Statement]  Where Entity_Key = @Entity_Key; ", strConn, args);
        }

        /// <summary>
        /// Sets both Name_Entity and EntityID of entity Entity_Key to the trimmed EntityID_New,
        /// whatever they held before. Both string arguments must be non-null, or Trim throws a
        /// NullReferenceException before any SQL runs. Statement SQL and jobs are not touched here;
        /// ReplaceStatementsAsync and ReplaceEntityIDJobAsync update those with the same pair of
        /// ids.
        /// </summary>
        public static async Task ReplaceNameEntityAsync(string EntityID_Old, string EntityID_New, int Entity_Key, string strConn)
        {
            // Both ids are trimmed and bound as NVarChar with Size 200, so a longer value is cut
            // to 200 characters when the parameter is sent.
            SqlParameter[] args = new[] {
                new SqlParameter() { ParameterName = "@AntEntityID", SqlDbType = SqlDbType.NVarChar, Size = 200, Value = EntityID_Old.Trim() },
                new SqlParameter() { ParameterName = "@EntityIDx", SqlDbType = SqlDbType.NVarChar, Size = 200, Value = EntityID_New.Trim() },
                new SqlParameter() { ParameterName = "@Entity_Key", SqlDbType = SqlDbType.Int, Value = Entity_Key }};

            // Two UPDATE statements in one batch, each taking row and update locks on the entity's
            // row. Neither filters on the old value, so the new id is written even if the stored
            // EntityID no longer matches EntityID_Old. Running the call twice leaves the same
            // result.
            MetadataSystemBase.ExecuteNonQuery(@"UPDATE [Entity] WITH (ROWLOCK, UPDLOCK) SET [Name_Entity] = @EntityIDx From [Entity]  Where Entity_Key = @Entity_Key;
									   UPDATE [Entity] WITH (ROWLOCK, UPDLOCK) SET [EntityID] = @EntityIDx From [Entity]  Where Entity_Key = @Entity_Key;", strConn, args);
        }

        /// <summary>
        /// Rewrites [Job].[EntityID] on every job of entity Entity_Key to the trimmed EntityID_New.
        /// Both strings must be non-null because they are trimmed before any SQL runs. Only jobs
        /// change; the entity row and statement SQL need ReplaceNameEntityAsync and
        /// ReplaceStatementsAsync.
        /// </summary>
        public static async Task ReplaceEntityIDJobAsync(string EntityID_Old, string EntityID_New, int Entity_Key, string strConn)
        {
            // Same parameter set as ReplaceNameEntityAsync: trimmed ids as NVarChar(200), which
            // cuts longer values to 200 characters, plus the integer entity key.
            SqlParameter[] args = new[] {
                new SqlParameter() { ParameterName = "@AntEntityID", SqlDbType = SqlDbType.NVarChar, Size = 200, Value = EntityID_Old.Trim() },
                new SqlParameter() { ParameterName = "@EntityIDx", SqlDbType = SqlDbType.NVarChar, Size = 200, Value = EntityID_New.Trim() },
                new SqlParameter() { ParameterName = "@Entity_Key", SqlDbType = SqlDbType.Int, Value = Entity_Key }};

            // Every job row of the entity is overwritten whatever its current EntityID, so jobs
            // that already carry the new id are left as they were, and a second call changes
            // nothing further.
            MetadataSystemBase.ExecuteNonQuery(@"UPDATE [Job] WITH (ROWLOCK, UPDLOCK) SET [EntityID] = @EntityIDx From [Job]  Where Entity_Key = @Entity_Key;", strConn, args);
        }
    }
}
