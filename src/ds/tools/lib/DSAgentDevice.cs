/*
 * Reads agent device state from SQL Server through MetadataSystemBase. The three Is… checks each
 * run a single-value query and return true only when it yields 1, rethrowing any database
 * exception. PopulateDeviceDictionary loads every device linked to an entity and passes each row
 * to FillAgentDeviceDic, which turns it into a DSAgentDevice and gives out the key for the
 * dictionary.
 */
using System;
using System.Data;
using System.Collections.Generic;

using Newtonsoft.Json;

using DsEtlPlus.DSC;

namespace ds.tools.lib
{
    public class DSAgentDevice
    {
        public int AgentDevice_Key { get; set; }
        public int User_Key { get; set; }
        public string DeviceFullName { get; set; }
        public string ExePath { get; set; }
        public string NetworkPath { get; set; }
        public DateTime LastRun { get; set; }
        public string Alias { get; set; }
        public bool IsDefault { get; set; }
        public bool Enabled { get; set; }
        public bool IsOnLine { get; set; }
        public string Version { get; set; }
        /// <summary>
        /// Defaults to "C" for instances not filled from a row.
        /// </summary>
        public string AgentType { get; set; } = "C";
        /// <summary>
        /// MinValue marks "never assigned", the same value FillAgentDeviceDic uses for an empty
        /// LastAssign column.
        /// </summary>
        public DateTime LastAssign { get; set; } = DateTime.MinValue;
        /// <summary>
        /// Online means LastRun plus AgentDeviceRefreshTime seconds is later than now, e.g. refresh
        /// time 30 and LastRun 20 seconds ago gives 1. A null LastRun counts as 10 seconds ago, so
        /// it is online only if the refresh time exceeds 10.
        /// </summary>
        public static bool IsAgentDeviceOnline(int AgentDevice_Key, string strConn)
        {
            string myExecuteScalarSQL = $@"SELECT CASE WHEN (DATEADD(ss, {DSConstantArea.AgentDeviceRefreshTime}, COALESCE(LastRun,DATEADD(ss,-10,GETDATE()))) > GETDATE()) THEN 1  ELSE 0  END as IsOnline  
								FROM [AgentDevice] Where AgentDevice_Key = {AgentDevice_Key};";
            try
            {
                return (MetadataSystemBase.ExecuteScalar(myExecuteScalarSQL, strConn) == 1);
            }
            catch (Exception err)
            {
                throw err;
            }
        }
        /// <summary>
        /// Online means the matching job has DS_Agent = 1 and a device name, and the agent's
        /// LastRefreshBg is under 10 seconds old. Single quotes in the name are doubled so they
        /// stay inside the SQL literal. A null name becomes an empty literal.
        /// </summary>
        public static bool IsAgentDeviceOnlineV23(string deviceName, string strConn)
        {
            string myExecuteScalarSQL = @"SELECT TOP 1 CASE
											WHEN j.DS_Agent=1 AND j.DeviceName IS NOT NULL AND DATEDIFF(SECOND, a.LastRefreshBg, GETDATE()) < 10 THEN 1
											ELSE 0
										END AS IsOnline  
								FROM [Agent] a
								LEFT JOIN Job j ON
                                        j.Entity_Key = a.Entity_Key
                                        AND j.DeviceName = a.DeviceName
								Where j.DeviceName = '" + deviceName?.Replace("'", "''") + "';";
            try
            {
                return (MetadataSystemBase.ExecuteScalar(myExecuteScalarSQL, strConn) == 1);
            }
            catch (Exception err)
            {
                throw err;
            }
        }
        public static bool IsAgentDeviceActive(int entity_Key, int? AgentDevice_Key, string strConn)
        {
            // Active means the entity link has a LastAssign value; a null device key is written as
            // NULL and matches no link.
            string myExecuteScalarSQL = $@"SELECT CASE WHEN (LastAssign is null) THEN 0  ELSE 1  END as IsActive  
								FROM [EntityAgentDevice] Where Entity_Key = {entity_Key} and AgentDevice_Key = {AgentDevice_Key?.ToString() ?? "NULL"};";
            try
            {
                return (MetadataSystemBase.ExecuteScalar(myExecuteScalarSQL, strConn) == 1);
            }
            catch (Exception err)
            {
                throw err;
            }
        }
        /// <summary>
        /// IsDefault comes from the entity link and defaults to 0, and Version falls back to
        /// DSConstantArea.version. IsOnline uses the device's own LastRun, with null counted as a
        /// day ago, so such devices read offline. The LastRun column returned is the link's.
        /// </summary>
        public static Dictionary<int, DSAgentDevice> PopulateDeviceDictionary(int entityKey, string strConn)
        {
            return MetadataSystemBase.ExecReaderToDic<DSAgentDevice>($@"SELECT DISTINCT
             ad.AgentDevice_Key,
             ad.User_Key,
             ad.ExePath,
             ad.NetworkPath,
             ad.AgentType,
             ea.LastRun,
             ad.DeviceFullName,
             ad.Alias,
             ad.Enabled, 
             COALESCE(ea.IsDefault, 0) as [IsDefault], 
             CASE WHEN (DATEADD(ss, {DSConstantArea.AgentDeviceRefreshTime}, COALESCE(ad.LastRun, GETDATE() - 1)) > GETDATE()) THEN 1  ELSE 0  END  as IsOnline, 
             COALESCE(ad.[Version], '{DSConstantArea.version}') as [Version], 
             ea.LastAssign	
             FROM [AgentDevice] ad WITH (NOLOCK)
             INNER JOIN  [EntityAgentDevice] ea ON ea.entity_key = {entityKey} AND ea.AgentDevice_Key = ad.AgentDevice_Key", strConn, FillAgentDeviceDic);
        }

        /// <summary>
        /// Boolean columns count as true for "true" in any case or "1". Empty LastRun or LastAssign
        /// become DateTime.MinValue, and Version is lowercased.
        /// </summary>
        public static DSAgentDevice FillAgentDeviceDic(IDataReader Load_Device, out int agentKey)
        {
            DSAgentDevice oDeviceDetail = new DSAgentDevice();
            try
            {
                // Assigned first so the out value is set on the normal path. The catch sets it to
                // 0 because an out parameter must be assigned on every exit.
                agentKey = int.Parse(Load_Device["AgentDevice_Key"].ToString());
                oDeviceDetail.AgentDevice_Key = agentKey;
                oDeviceDetail.User_Key = int.Parse(Load_Device["User_Key"].ToString());
                oDeviceDetail.ExePath = Load_Device["ExePath"].ToString();
                oDeviceDetail.NetworkPath = Load_Device["NetworkPath"].ToString();
                oDeviceDetail.AgentType = Load_Device["AgentType"].ToString();
                oDeviceDetail.LastRun = (Load_Device["LastRun"].ToString()=="") ? DateTime.MinValue : DateTime.Parse(Load_Device["LastRun"].ToString());
                oDeviceDetail.DeviceFullName = Load_Device["DeviceFullName"].ToString();
                oDeviceDetail.Alias = Load_Device["Alias"].ToString();
                oDeviceDetail.Enabled = (Load_Device["Enabled"].ToString().ToLower() == "true" || Load_Device["Enabled"].ToString() == "1");
                oDeviceDetail.IsOnLine = (Load_Device["IsOnline"].ToString().ToLower() == "true" || Load_Device["IsOnline"].ToString() == "1");
                oDeviceDetail.IsDefault = (Load_Device["IsDefault"].ToString().ToLower() == "true" || Load_Device["IsDefault"].ToString() == "1");
                oDeviceDetail.Version = Load_Device["Version"].ToString().ToLower();
                oDeviceDetail.LastAssign = (Load_Device["LastAssign"] != null && !string.IsNullOrEmpty(Load_Device["LastAssign"].ToString())) ? DateTime.Parse(Load_Device["LastAssign"].ToString()) : DateTime.MinValue;
            }
            catch
            {
                // A parse failure keeps the fields already read and marks the device with key 0 in
                // both the out value and the property, so the caller still gets an object.
                agentKey = 0;
                oDeviceDetail.AgentDevice_Key = agentKey;
            }
            return oDeviceDetail;
        }
    }

}
