/*
 * Reads per-job status for one entity from the metadata database, condenses it into a short code
 * and expands that code into display text, and also issues kill requests for running jobs.
 * GetJobsState runs one query and maps each row through FillJobStatusList. GetStatusJob3words
 * turns a DSJobStatus into a code such as "E R T" or "WTS", and GetLabelStatus renders that code
 * as three labelled lines. KillJob marks runs as killed in the protocol tables and inserts
 * request-code 8 rows into AgentProtocol, taking one of three paths depending on which keys are
 * given.
 */
using DsEtlPlus.DSC;
using ds.tools.lib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace galralix.tools.lib
{
    public class DSJobStatus
    {
        public string Entity_Key { get; set; }

        public string Job_Key { get; set; }
        public string Enabled { get; set; }
        /// <summary>
        /// Filled from the query's Status column, which is COALESCEd to 0 when no DealingProtocol
        /// row matched; GetStatusJob3words reads "1" as executing.
        /// </summary>
        public string StatusAgentProtocol { get; set; }
        public string LastRefreshBg { get; set; }
        public string NextRun { get; set; }

        /// <summary>
        /// Empty when no protocol row matched or the column is NULL; any non-empty value makes
        /// GetStatusJob3words report stopping.
        /// </summary>
        public string End_This_PID { get; set; }
        /// <summary>
        /// The value "0" makes GetStatusJob3words return the single token WTS.
        /// </summary>
        public string AgentDevice_Key { get; set; }
        /// <summary>
        /// "1" when the job's device, or the entity's default device, ran within the last 10
        /// seconds according to GetJobsState.
        /// </summary>
        public string IsOnline { get; set; }
        /// <summary>
        /// This and the properties below it are not assigned by FillJobStatusList and keep their
        /// default values.
        /// </summary>
        public string LastAssign { get; set; }
        public string DS_Agent { get; set; }

        public bool? AgentActive { get; set; }

        public string JobStatusEnabled { get; set; }
        public string JobStatusState { get; set; }
        public string JobStatusAgent { get; set; }
        public int MasterEnabled { get; set; }
        public string DeviceName { get; set; }

        public string App { get; set; }
        public string JobExecution { get; set; }

        /// <summary>
        /// Expects a code built by GetStatusJob3words: for example, "E S F" gives Job Situation:
        /// Enabled, Current Action: Stopping, Agent Status: Offline. Anything but E in the first
        /// slot reads as Disabled, anything but S or E in the second as Ready, and anything but T
        /// in the third as Offline.
        /// </summary>
        public static string GetLabelStatus(string label)
        {
            try
            {
                // WTS has no space-separated parts, so it is handled before splitting.
                if (label == "WTS")
                {
                    return "          Commad Line(WTS)";
                }

                // A label with fewer than three parts throws IndexOutOfRangeException and a null
                // label throws NullReferenceException; both land in the catch and yield
                // "Unavailable".
                string[] statusJob = label.Split(' ');

                StringBuilder sb = new StringBuilder();

                string labelState = "";
                if (statusJob[1] == "S")
                {
                    labelState = "Stopping";
                }
                else if (statusJob[1] == "E")
                {
                    labelState = "Executing";
                }
                else
                {
                    labelState = "Ready";
                }

                sb.AppendLine("          Job Situation: " + (statusJob[0] == "E" ? "Enabled" : "Disabled"));
                sb.AppendLine("          Current Action: " + labelState);
                sb.AppendLine("          Agent Status: " + (statusJob[2] == "T" ? "Online" : "Offline"));

                return sb.ToString();
            }
            catch
            {
                return "Unavailable";
            }
        }

        /// <summary>
        /// Builds an "enable state online" code; for example, Enabled "1", empty End_This_PID,
        /// StatusAgentProtocol "1" and IsOnline "0" give "E E F".
        /// </summary>
        public static string GetStatusJob3words(DSJobStatus jobstatus)
        {
            string currentStatus = string.Empty;

            // Device key "0" short-circuits to WTS and ignores every other field, matching the
            // special case in GetLabelStatus.
            if (jobstatus.AgentDevice_Key == "0")
            {
                currentStatus = "WTS";
            }
            else
            {
                string enable = jobstatus.Enabled == "1" ? "E" : "D";

                string labelState;

                // A set End_This_PID takes priority over the protocol status, so a run being
                // killed reads as stopping even while Status is 1.
                if (!string.IsNullOrEmpty(jobstatus.End_This_PID))
                {
                    labelState = "S";
                }
                else
                    switch (jobstatus.StatusAgentProtocol)
                    {
                        case "1":
                            labelState = "E";
                            break;
                        case "0":
                            labelState = "R";
                            break;
                        // Status "0" and any unknown value both map to R (ready).
                        default:
                            labelState = "R";
                            break;
                    }

                string serverOnline = jobstatus.IsOnline == "1" ? "T" : "F";

                currentStatus = $"{enable} {labelState} {serverOnline}";
            }


            return currentStatus;
        }

        /// <summary>
        /// Returns one row per job of entity_Key, ordered by Job_Key. Any exception is swallowed,
        /// so a failed query and an entity with no jobs both yield an empty list.
        /// </summary>
        public static List<DSJobStatus> GetJobsState(string ConnectionStrings, int entity_Key, string timeZoneLabel, bool onlyScheduledJob = false)
        {
            List<DSJobStatus> jobStatuses = new List<DSJobStatus>();

            try
            {
                // The default-device CTE is joined for jobs on that device or on keys 0 and -1,
                // letting them use its LastRun. IsOnline is 1 when the job's own device ran under
                // 10 seconds ago or, for keys other than 0, the default device did; a missing
                // LastRun counts as a day ago. NextRun is the style-100 start time plus
                // timeZoneLabel with quotes doubled, without the label for device 0, and '-' when
                // no start exists. Only protocol rows with Status 0 or 1 join, so a job with
                // several such rows appears once per row.
                jobStatuses = MetadataSystemBase.ExecReaderToList<DSJobStatus>(
                    $@"
                        DECLARE @Entity_Key int =  {entity_Key};
						WITH DefaultAgentDevice AS (
						  SELECT 
							ad.AgentDevice_Key,
							ad.LastRun
						  FROM AgentDevice ad WITH(NOLOCK)
						  INNER JOIN EntityAgentDevice ea WITH(NOLOCK)
							ON ad.AgentDevice_Key = ea.AgentDevice_Key 
						   AND ea.Entity_Key = @Entity_Key
						   AND ea.IsDefault = 1
						)
						, JobWithDevice AS (
						  SELECT 
							j.Entity_Key,
							j.Job_Key,
							j.Enabled,
							j.AgentDevice_Key,
							j.NextDateTimeStart,
							ad.LastRun as JobLastRun,
							dad.LastRun as DefaultDeviceLastRun
						  FROM Job j WITH(NOLOCK)
						  LEFT JOIN AgentDevice ad WITH(NOLOCK) ON j.AgentDevice_Key = ad.AgentDevice_Key
						  LEFT JOIN DefaultAgentDevice dad WITH(NOLOCK) ON j.AgentDevice_Key = dad.AgentDevice_Key OR j.AgentDevice_Key IN (0,-1)
						  WHERE j.Entity_Key = @Entity_Key
						)
						SELECT 
						  jwd.Entity_Key,
						  jwd.Job_Key,
						  jwd.Enabled,
						  COALESCE(ap.Status, 0) as Status,
						  ap.UpdatedAt as LastRefreshBg,
						  COALESCE(
							CONVERT(VARCHAR(20), jwd.NextDateTimeStart, 100) +
							  CASE WHEN jwd.AgentDevice_Key = 0 THEN '' ELSE ' {timeZoneLabel?.Replace("'", "''")}' END,
							'-'
						  ) AS NextRun,
						  ap.End_This_PID,
						  jwd.AgentDevice_Key,
						  CASE
							WHEN DATEDIFF(SECOND, COALESCE(jwd.JobLastRun, DATEADD(DAY, -1, GETDATE())), GETDATE()) < 10 THEN 1
							WHEN jwd.AgentDevice_Key <> 0
							  AND DATEDIFF(SECOND, COALESCE(jwd.DefaultDeviceLastRun, DATEADD(DAY, -1, GETDATE())), GETDATE()) < 10 THEN 1
							ELSE 0
						  END AS IsOnline
						FROM JobWithDevice jwd
						LEFT JOIN [DealingProtocol] ap ON ap.Job_Key = jwd.Job_Key 
						  AND ap.Entity_Key = @Entity_Key 
						  {(onlyScheduledJob ? " AND ap.RequestCode = 2" : " AND ap.RequestCode IN (2,8)")}
                          AND [Status] IN (0,1)  
						ORDER BY jwd.Job_Key", ConnectionStrings, FillJobStatusList);
            }
            catch
            {
                // ignored
            }


            // Ensures callers never receive null, whatever ExecReaderToList returned.
            if (jobStatuses == null)
            {
                jobStatuses = new List<DSJobStatus>();
            }

            return jobStatuses;
        }

        /// <summary>
        /// Row mapper handed to ExecReaderToList; columns are copied as text, so NULLs become empty
        /// strings. If a column is missing the catch stops filling, and the partly filled object is
        /// still returned.
        /// </summary>
        private static object FillJobStatusList(System.Data.IDataReader reader)
        {
            var galralix = new DSJobStatus();
            try
            {
                galralix.Entity_Key = reader["Entity_Key"].ToString();
                galralix.Job_Key = reader["Job_Key"].ToString();
                galralix.Enabled = reader["Enabled"].ToString();
                galralix.StatusAgentProtocol = reader["Status"].ToString();
                galralix.LastRefreshBg = reader["LastRefreshBg"].ToString();
                galralix.NextRun = reader["NextRun"].ToString();
                galralix.End_This_PID = reader["End_This_PID"].ToString();
                galralix.AgentDevice_Key = reader["AgentDevice_Key"].ToString();
                galralix.IsOnline = reader["IsOnline"].ToString();
            }
            catch
            {
            }

            return galralix;
        }

        /// <summary>
        /// With entityKey and jobKey it kills one run of that job; with only entityKey it inserts
        /// an entity-wide kill request for the entity's default device; with no entityKey, whatever
        /// jobKey is, it inserts a bare "-k" request for agentDeviceKeyMaster. entityID is embedded
        /// with single quotes doubled. Returns the killed ProcessRunID on the first path, otherwise
        /// 1.
        /// </summary>
        public static long? KillJob(string connectionString, int? entityKey, string entityID, int? jobKey, Dictionary<int, DSAgentDevice> deviceDic, int? agentDeviceKeyMaster)
        {
            string entityIDSql = entityID?.Replace("'", "''");

            if (entityKey != null && jobKey != null)
            {
                // The batch takes the open run (PID set, End_This_PID null) with the lowest
                // ProcessRunID and marks it killed in AgentProtocol, DealingProtocol and
                // DealingRequest, then selects the id. With no open run, @ProcessRunID keeps its
                // initial 0, so the result is 0 and the else branch runs.
                var lRet = long.Parse(MetadataSystemBase.ExecuteScalar($@"
				  DECLARE @ProcessRunID bigint  = 0;

					SELECT TOP 1 
						@ProcessRunID = [ProcessRunID]
						FROM AgentProtocol WITH (NOLOCK)
							WHERE 
								Job_Key = {jobKey} AND 
								Entity_Key = {entityKey} AND 
								[PID] IS NOT NULL and [End_This_PID] IS NULL
							ORDER BY [ProcessRunID] ASC;

					IF @ProcessRunID IS NULL
					BEGIN
						SELECT TOP 1 
							@ProcessRunID = [ProcessRunID]
							FROM [AgentProtocol] WITH (NOLOCK)
							WHERE 
								Job_Key = {jobKey} AND 
								Entity_Key = {entityKey} AND 
								[Status] IN (0, 1 ,2) AND
								[PID] IS NOT NULL and [End_This_PID] IS NULL
							ORDER BY [ProcessRunID] DESC;
					END

					IF @ProcessRunID IS NOT NULL
					BEGIN
						UPDATE [AgentProtocol] WITH (ROWLOCK, UPDLOCK) SET [End_This_PID] = [PID], End_All_PID = 1,
												[Comment] = NULL, [Return] = 'Killed', [ReturnCode] = 4, LastRefreshBg = null, [ReceivedAt_DT] = Getdate()
							From [AgentProtocol] WITH (ROWLOCK, UPDLOCK) WHERE [ProcessRunID] = @ProcessRunID;

						UPDATE [DealingProtocol]  WITH (ROWLOCK, UPDLOCK) SET [End_This_PID] = [PID],End_All_PID = 1,  
												Status = 4, [Return] = 'Killed', [ReturnCode] = 4, [ReceivedAt_DT] = Getdate()
							From [DealingProtocol] WITH (ROWLOCK, UPDLOCK) WHERE ProcessRunID = @ProcessRunID;

						UPDATE [DealingRequest] WITH (ROWLOCK, UPDLOCK) SET [End_This_PID] = Executor_PID,End_All_PID = 1,
						    Status = 0, [ReturnCommand] = 'Operation Aborted By User (Kill)!', [ReturnCode] = 4
						WHERE [ProcessRunID] = @ProcessRunID;
					END
        
					Select @ProcessRunID", connectionString).ToString());
                if (lRet > 0)
                {
                    // Replaces the static DSUtil.dicAgentDeviceList with deviceDic sorted by key,
                    // which other code reading that member will see.
                    DSUtil.dicAgentDeviceList = deviceDic.OrderBy(k => k.Key).ToDictionary(x => x.Key, y => y.Value);

                    string strSql = string.Empty;
                    foreach (var agentDeviceItem in DSUtil.dicAgentDeviceList)
                    {
                        int agentDeviceKeyTem = agentDeviceItem.Key;
                        // Positive device keys are replaced by agentDeviceKeyMaster, which must
                        // then have a value or .Value throws; zero and negative keys are kept as
                        // they are.
                        if (agentDeviceItem.Key > 0)
                        {
                            agentDeviceKeyTem = agentDeviceKeyMaster.Value;
                        }

                        // The request uses RequestCode 8 and a command carrying the entity ID and
                        // the killed ProcessRunID, with Status 0 and Enabled 1.
                        strSql = $@"
				  Insert into [AgentProtocol]
						  ([Entity_Key],[EntityID]
							  ,[RequestCode] ,[RequestCommand]
							  ,[ReceivedAt_DT],[UpdatedAt],[CreatedAt],[LastRun_DT],[NextRun_DT],[ProcessRunID]
							  ,[AgentDevice_Key],[Status],[Enabled],[LineOwnerID])
						  VALUES ({entityKey},'{entityIDSql}'
							  ,8,'-e {entityIDSql} -k {lRet} -mkz 102'
							  ,Getdate(),Getdate(),Getdate(),Getdate(),Getdate(),{lRet}
							  ,{agentDeviceKeyTem},0, 1,'{DSConstantArea.OwnerId}')";
                    }

                    MetadataSystemBase.ExecuteScalar(strSql, connectionString);
                    return lRet;
                }
                else
                {
                    // No run id was found, so every still-open AgentProtocol row of this job with
                    // Status 0 to 2 is marked aborted with Status 4 directly.
                    MetadataSystemBase.ExecuteNonQuery($@"
			            UPDATE[AgentProtocol] 
			                SET [End_This_PID] = [PID],End_All_PID = 1,  
			                [Enabled] = 1, Status = 4  , [Comment] = 'Operation Aborted By User (Kill)!',
			                ReturnCode = 4, LastRefreshBg = null 
			                -- ,[NextRun_DT] = Getdate()-10,   [ReceivedAt_DT] = Getdate()
			                From [AgentProtocol] WITH(ROWLOCK, UPDLOCK) 
			                    WHERE
			                        Entity_Key = {entityKey} and  
			                        [End_This_PID] is null and
			                        Job_Key = {jobKey} and 
			                        [Status] IN (0, 1 ,2);", connectionString);

                    return 1L;
                }
            }
            else if (entityKey != null && jobKey == null)
            {
                var agentDeviceDefaultKey = GetDefaultAgent(connectionString, entityKey.Value);
                // Entity-wide request: the command names only the entity, and ProcessRunID is
                // NULL.
                MetadataSystemBase.ExecuteScalar($@"
				  Insert into [AgentProtocol]
						  ([Entity_Key],[EntityID]
							  ,[RequestCode] ,[RequestCommand]
							  ,[ReceivedAt_DT],[UpdatedAt],[CreatedAt],[LastRun_DT],[NextRun_DT],[ProcessRunID]
							  ,[AgentDevice_Key],[Status],[Enabled],[LineOwnerID])
						  VALUES ({entityKey},'{entityIDSql}'
							  ,8,'-e {entityIDSql} -k'
							  ,Getdate(),Getdate(),Getdate(),Getdate(),Getdate(),null
							  ,{agentDeviceDefaultKey},0, 1,'{DSConstantArea.OwnerId}')", connectionString);
                return 1L;
            }
            else
            {
                // With no entity key, a null key is written as NULL in the VALUES list.
                MetadataSystemBase.ExecuteScalar($@"
				  Insert into [AgentProtocol]
						  ([Entity_Key],[EntityID]
							  ,[RequestCode] ,[RequestCommand]
							  ,[ReceivedAt_DT],[UpdatedAt],[CreatedAt],[LastRun_DT],[NextRun_DT],[ProcessRunID]
							  ,[AgentDevice_Key],[Status],[Enabled],[LineOwnerID])
						  VALUES ({entityKey?.ToString() ?? "NULL"},'{entityIDSql}'
							  ,8,'-k'
							  ,Getdate(),Getdate(),Getdate(),Getdate(),Getdate(),null
							  ,{agentDeviceKeyMaster?.ToString() ?? "NULL"},0, 1,'{DSConstantArea.OwnerId}')", connectionString);
                return 1L;
            }
        }

        /// <summary>
        /// Looks up the entity's device in EntityAgentDevice using the same IsDefault = 1 rule that
        /// GetJobsState uses for its default-device check.
        /// </summary>
        private static int GetDefaultAgent(string connectionString, int entityKey)
        {
            return MetadataSystemBase.ExecuteScalar($@"SELECT [AgentDevice_Key] FROM [EntityAgentDevice] WHERE [Entity_Key]={entityKey} AND [IsDefault]=1;", connectionString);
        }
    }
}
