/*
 * Builds, but does not run, a T-SQL batch that moves a table from one schema to another. The
 * script acts only when the table exists in the current schema. Inside a transaction it drops any
 * same-named table in the target schema and uses ALTER SCHEMA TRANSFER. On failure it rolls back,
 * creates an empty copy in the target schema with SELECT TOP 0 INTO, moves the rows with ALTER
 * TABLE SWITCH, and drops the source table if it is still there.
 */
using DsEtlPlus.DSC;

namespace galralix.tools.lib
{
    public class DSDatawareHouse
    {
        public static string MoveTableSchema(string SchemaNameNew, string SchemaNameNow, string TargetTableName)
        {
            return $@" 
            IF EXISTS(SELECT 1 FROM sys.objects WITH (NOLOCK) 
							            WHERE schema_Name(schema_id) = N'{DSToolkitBase.DSQuotMarks(DSToolkitBase.DSUnBracket(SchemaNameNow))}' And 
						                        name = N'{DSToolkitBase.DSQuotMarks(DSToolkitBase.DSUnBracket(TargetTableName))}')
            Begin 
                BEGIN TRY -- 'Move table to Schema'
                 BEGIN TRANSACTION;
                    IF EXISTS(SELECT 1 FROM sys.objects WITH (NOLOCK) 
		                WHERE schema_Name(schema_id) = N'{DSToolkitBase.DSQuotMarks(SchemaNameNew)}' and name = N'{DSToolkitBase.DSQuotMarks(TargetTableName)}') 
                         DROP TABLE[{SchemaNameNew}].[{TargetTableName}];
                         ALTER SCHEMA[{SchemaNameNew}] TRANSFER[{SchemaNameNow}].[{TargetTableName}];
                  COMMIT TRANSACTION;      
                END TRY
                BEGIN CATCH -- 'Force Move table to Schema'
                    IF @@TRANCOUNT > 0
                       ROLLBACK TRANSACTION;
                    SELECT top 0 * into [{SchemaNameNew}].[{TargetTableName}] From [{SchemaNameNow}].[{TargetTableName}] WITH (NOLOCK);        
                    ALTER TABLE [{SchemaNameNow}].[{TargetTableName}] SWITCH TO [{SchemaNameNew}].[{TargetTableName}];
                    IF EXISTS(SELECT 1 FROM sys.objects WITH (NOLOCK) 
		                WHERE schema_Name(schema_id) = N'{DSToolkitBase.DSQuotMarks(SchemaNameNow)}' and name = N'{DSToolkitBase.DSQuotMarks(TargetTableName)}') 
                        DROP TABLE[{SchemaNameNow}].[{TargetTableName}];
                END CATCH
            End;";
        }
    }
}
