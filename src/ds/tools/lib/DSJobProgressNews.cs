/*
 * Build a progress event message from one row of the zLog_ObjectStats table. The constructor
 * stamps the event with an id and a fixed type and name, and keeps the connection string. It then
 * calls FillDsJob, which runs the query against that table and copies the first matching row's
 * columns into the data object. The result is a populated instance or, when nothing matches, one
 * whose data keeps the values it already had.
 */
using System;
using Microsoft.Data.SqlClient;

namespace ds.tools.lib
{
    public class DSJobProgressNews
    {

        public long id { get; set; }
        public string type { get; set; }
        public int entity { get; set; }
        public string name { get; set; }

       public string connectionString { get; set; }
        public DSWebSocketControl data { get; set; }

        public DSJobProgressNews(string query, string _connStr)
        {
            // The id is the current time in Unix milliseconds, so two events made in the same
            // millisecond share an id.
            this.id = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            this.type = "Event";
            this.name = "JobProgressNews";
            // Must come before FillDsJob, which writes into this object's fields.
            this.data = new DSWebSocketControl();
            this.connectionString = _connStr;
            this.FillDsJob(this.connectionString, query);
        }

        /// <summary>
        /// Returns the same instance so calls can be chained. Calling it again overwrites the data
        /// fields only when a row is found.
        /// </summary>
        public DSJobProgressNews FillDsJob(string connectionString, string query)
        {
            // A null or empty query selects from the whole table; otherwise the text is used as a
            // condition, e.g. ObjectID = 5 becomes SELECT * FROM [zLog_ObjectStats]WHERE ObjectID
            // = 5, where the closing bracket ends the table name so no space is needed.
            if (!string.IsNullOrEmpty(query))
            {
                query = "WHERE " + query;


            }
            string execQueryJob =
            @"SELECT * FROM [zLog_ObjectStats]" + query;


            // The using block closes the connection even when opening, executing or reading
            // throws.
            using (SqlConnection connectionJob = new SqlConnection(connectionString))
            {
                SqlCommand oECmdJob = new SqlCommand(execQueryJob, connectionJob);
                connectionJob.Open();

                using (SqlDataReader readerJob = oECmdJob.ExecuteReader())
                {
                    // Only the first row is read; further matches are ignored, and with no match
                    // the data fields stay unchanged.
                    if (readerJob.Read())
                    {
                        // Each column is looked up by name, so a column missing from the result
                        // makes GetOrdinal throw. The key is read as a 32-bit integer and widened
                        // to long?.
                        this.data.zLog_ObjectStats_Key = readerJob.IsDBNull(readerJob.GetOrdinal("zLog_ObjectStats_Key")) ? (long?)null : readerJob.GetInt32(readerJob.GetOrdinal("zLog_ObjectStats_Key"));
                        this.data.ObjectName = readerJob.IsDBNull(readerJob.GetOrdinal("ObjectName")) ? null : readerJob.GetString(readerJob.GetOrdinal("ObjectName"));
                        // For Status, Step, ObjectType, ObjectID and Entity_Key a NULL becomes 0,
                        // so a stored 0 and a missing value look the same afterwards.
                        this.data.Status = readerJob.IsDBNull(readerJob.GetOrdinal("Status")) ? 0 : readerJob.GetInt32(readerJob.GetOrdinal("Status"));
                        this.data.Step = readerJob.IsDBNull(readerJob.GetOrdinal("Step")) ? 0 : readerJob.GetInt32(readerJob.GetOrdinal("Step"));
                        this.data.ObjectType = readerJob.IsDBNull(readerJob.GetOrdinal("ObjectType")) ? 0 : readerJob.GetInt32(readerJob.GetOrdinal("ObjectType"));
                        this.data.ObjectID = readerJob.IsDBNull(readerJob.GetOrdinal("ObjectID")) ? 0 : readerJob.GetInt32(readerJob.GetOrdinal("ObjectID"));
                        this.data.Entity_Key = readerJob.IsDBNull(readerJob.GetOrdinal("Entity_Key")) ? 0 : readerJob.GetInt32(readerJob.GetOrdinal("Entity_Key"));
                        this.data.EntityID = readerJob.IsDBNull(readerJob.GetOrdinal("EntityID")) ? null : readerJob.GetString(readerJob.GetOrdinal("EntityID"));
                        this.data.RefreshRunID = readerJob.IsDBNull(readerJob.GetOrdinal("RefreshRunID")) ? null : readerJob.GetString(readerJob.GetOrdinal("RefreshRunID"));
                        // Timestamp columns stay null when the row has no value, so a consumer can
                        // see which of them are unset.
                        this.data.DTBegin = readerJob.IsDBNull(readerJob.GetOrdinal("DTBegin")) ? (DateTime?)null : readerJob.GetDateTime(readerJob.GetOrdinal("DTBegin"));
                        this.data.DTSPrepare = readerJob.IsDBNull(readerJob.GetOrdinal("DTSPrepare")) ? (DateTime?)null : readerJob.GetDateTime(readerJob.GetOrdinal("DTSPrepare"));
                        this.data.DTSLoad = readerJob.IsDBNull(readerJob.GetOrdinal("DTSLoad")) ? (DateTime?)null : readerJob.GetDateTime(readerJob.GetOrdinal("DTSLoad"));
                        this.data.DTSAdequacy = readerJob.IsDBNull(readerJob.GetOrdinal("DTSAdequacy")) ? (DateTime?)null : readerJob.GetDateTime(readerJob.GetOrdinal("DTSAdequacy"));
                        this.data.DTSTransformation = readerJob.IsDBNull(readerJob.GetOrdinal("DTSTransformation")) ? (DateTime?)null : readerJob.GetDateTime(readerJob.GetOrdinal("DTSTransformation"));
                        this.data.DTSProcessed = readerJob.IsDBNull(readerJob.GetOrdinal("DTSProcessed")) ? (DateTime?)null : readerJob.GetDateTime(readerJob.GetOrdinal("DTSProcessed"));
                        this.data.DTEnd = readerJob.IsDBNull(readerJob.GetOrdinal("DTEnd")) ? (DateTime?)null : readerJob.GetDateTime(readerJob.GetOrdinal("DTEnd"));
                        this.data.DeviceID = readerJob.IsDBNull(readerJob.GetOrdinal("DeviceID")) ? null : readerJob.GetString(readerJob.GetOrdinal("DeviceID"));
                        // Row counts use int?, so a NULL count stays distinct from zero.
                        this.data.RecCount = readerJob.IsDBNull(readerJob.GetOrdinal("RecCount")) ? (int?)null : readerJob.GetInt32(readerJob.GetOrdinal("RecCount"));
                        this.data.RowsBefore = readerJob.IsDBNull(readerJob.GetOrdinal("RowsBefore")) ? (int?)null : readerJob.GetInt32(readerJob.GetOrdinal("RowsBefore"));
                        this.data.RowsDeleted = readerJob.IsDBNull(readerJob.GetOrdinal("RowsDeleted")) ? (int?)null : readerJob.GetInt32(readerJob.GetOrdinal("RowsDeleted"));
                        this.data.RowsUpdated = readerJob.IsDBNull(readerJob.GetOrdinal("RowsUpdated")) ? (int?)null : readerJob.GetInt32(readerJob.GetOrdinal("RowsUpdated"));
                        this.data.RowsKept = readerJob.IsDBNull(readerJob.GetOrdinal("RowsKept")) ? (int?)null : readerJob.GetInt32(readerJob.GetOrdinal("RowsKept"));
                        this.data.RowsInserted = readerJob.IsDBNull(readerJob.GetOrdinal("RowsInserted")) ? (int?)null : readerJob.GetInt32(readerJob.GetOrdinal("RowsInserted"));
                        this.data.RowsAfter = readerJob.IsDBNull(readerJob.GetOrdinal("RowsAfter")) ? (int?)null : readerJob.GetInt32(readerJob.GetOrdinal("RowsAfter"));
                        this.data.RefreshCriteria = readerJob.IsDBNull(readerJob.GetOrdinal("RefreshCriteria")) ? null : readerJob.GetString(readerJob.GetOrdinal("RefreshCriteria"));
                    }

                }
            }

            return this;

        }
    }





}
