using System;

namespace ds.tools.lib
{
    /// <summary>
    /// Progress payload of a job run, filled from one zLog_ObjectStats row by DSJobProgressNews.
    /// </summary>
    public class DSWebSocketControl
    {
        public long? zLog_ObjectStats_Key { get; set; }
        public string? ObjectName { get; set; }
        public int Status { get; set; }
        public int Step { get; set; }
        public int ObjectType { get; set; }
        public int ObjectID { get; set; }
        public int Entity_Key { get; set; }
        public string? EntityID { get; set; }
        public string? RefreshRunID { get; set; }
        public DateTime? DTBegin { get; set; }
        public DateTime? DTSPrepare { get; set; }
        public DateTime? DTSLoad { get; set; }
        public DateTime? DTSAdequacy { get; set; }
        public DateTime? DTSTransformation { get; set; }
        public DateTime? DTSProcessed { get; set; }
        public DateTime? DTEnd { get; set; }
        public string? DeviceID { get; set; }
        public int? RecCount { get; set; }
        public int? RowsBefore { get; set; }
        public int? RowsDeleted { get; set; }
        public int? RowsUpdated { get; set; }
        public int? RowsKept { get; set; }
        public int? RowsInserted { get; set; }
        public int? RowsAfter { get; set; }
        public string? RefreshCriteria { get; set; }
    }
}
