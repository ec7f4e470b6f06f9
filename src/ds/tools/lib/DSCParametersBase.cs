/*
 * Holds the settings read from the encrypted configuration file: entity selection, user and WTS
 * credentials, login counters, on-demand and refresh flags, the work folder, an agent flag and a
 * SQL connection string, all kept as strings, so numeric flags are text such as "0".
 * GetProgramDataContent builds the path from cad.ApplicationFolderPath and fileConf, decodes the
 * file with DSCInitialFileBase.Dsrestore and the given key, and deserializes the result with
 * Json.NET. Any failure falls back to the defaults set by the constructor that takes a work path.
 * Equals compares the properties as strings, and PrepareEntityParameter copies them into a new
 * instance.
 */
using DsEtlPlus.DSC;
using Newtonsoft.Json;
using System;

namespace ds.tools.lib
{
    public class DSCParametersBase : IEquatable<DSCParametersBase>
    {
        public string DSCP_Select_Entity_Entity_PK { get; set; }
        public string DSCP_Select_Entity_Name_Entity { get; set; }
        public string DSCP_User_UserToken { get; set; }
        public string DSCP_User_UserName { get; set; }
        public string DSCP_User_UserPassword { get; set; }
        public string DSCP_WTS_User { get; set; }
        public string DSCP_WTS_Password { get; set; }
        /// <summary>
        /// Holds a local timestamp string in "yyyy-MM-dd HH:mm:ss.fff" form. Equals does not
        /// compare it, so two instances that differ only here are equal.
        /// </summary>
        public string DSCP_Login_WaitTime { get; set; }
        public string DSCP_Login_Count { get; set; }
        public string DSCP_OnDemand_StartP { get; set; }
        public string DSCP_pOnDemand_StartC { get; set; }
        public string DSCP_iRefresh_Type { get; set; }

        public string DSCP_IsAlternativeMetadata { get; set; }
        public string DSCP_AlternativeMetadata { get; set; }

        public string DSCP_PathDirectoryWork { get; set; }

        public string DSCP_AgentOnPremises { get; set; }

        public string DSCP_SqlConnString { get; set; }

        /// <summary>
        /// Returns false for null. Otherwise it uses ordinal string equality on every property
        /// except DSCP_Login_WaitTime; a null value matches only null, never "".
        /// </summary>
        public bool Equals(DSCParametersBase other)
        {
            return (other != null && Compare2Parameters(other));
        }
        private bool Compare2Parameters(DSCParametersBase other)
        {
            if (other == null) { return false; }

            if (
                DSCP_Select_Entity_Entity_PK == other.DSCP_Select_Entity_Entity_PK
                && DSCP_Select_Entity_Name_Entity == other.DSCP_Select_Entity_Name_Entity
                && DSCP_User_UserToken == other.DSCP_User_UserToken
                && DSCP_User_UserName == other.DSCP_User_UserName
                && DSCP_User_UserPassword == other.DSCP_User_UserPassword
                && DSCP_WTS_User == other.DSCP_WTS_User
                && DSCP_WTS_Password == other.DSCP_WTS_Password
                && DSCP_Login_Count == other.DSCP_Login_Count
                && DSCP_OnDemand_StartP == other.DSCP_OnDemand_StartP
                && DSCP_pOnDemand_StartC == other.DSCP_pOnDemand_StartC
                && DSCP_iRefresh_Type == other.DSCP_iRefresh_Type
                && DSCP_IsAlternativeMetadata == other.DSCP_IsAlternativeMetadata
                && DSCP_AlternativeMetadata == other.DSCP_AlternativeMetadata
                && DSCP_PathDirectoryWork == other.DSCP_PathDirectoryWork
                && DSCP_AgentOnPremises == other.DSCP_AgentOnPremises
                && DSCP_SqlConnString == other.DSCP_SqlConnString)
            {
                return true;
            }

            return false;
        }
        /// <summary>
        /// Sets nothing, so every property starts as null. Json.NET uses this constructor when
        /// deserializing, so properties absent from the file stay null.
        /// </summary>
        public DSCParametersBase()
        {
        }
        /// <summary>
        /// Gives the defaults used whenever loading fails: empty strings for the identity and
        /// credential fields, "0" for the counters and flags, and the given work path.
        /// DSCP_IsAlternativeMetadata and DSCP_AlternativeMetadata are left null.
        /// </summary>
        public DSCParametersBase(string PathDirectoryWork)
        {
            DSCP_Select_Entity_Entity_PK = string.Empty;
            DSCP_Select_Entity_Name_Entity = string.Empty;
            DSCP_User_UserToken = string.Empty;
            DSCP_User_UserName = string.Empty;
            DSCP_User_UserPassword = string.Empty;
            DSCP_WTS_User = string.Empty;
            DSCP_WTS_Password = string.Empty;
            // Starts five minutes before the current local time. A clock time of 10:00:00.000
            // stores 09:55:00.000 in the time part.
            DSCP_Login_WaitTime = DateTime.Now.AddMinutes(-5).ToString("yyyy-MM-dd HH:mm:ss.fff");
            DSCP_Login_Count = "0";
            DSCP_OnDemand_StartP = "0";
            DSCP_pOnDemand_StartC = "0";
            DSCP_iRefresh_Type = "0";
            DSCP_PathDirectoryWork = PathDirectoryWork;
            DSCP_AgentOnPremises = "0";
            DSCP_SqlConnString = string.Empty ;
        }
        /// <summary>
        /// Public and mutable. Every later GetProgramDataContent call combines whatever value it
        /// holds with cad.ApplicationFolderPath.
        /// </summary>
        public static string fileConf = "DS_Config_2023.ds";
        /// <summary>
        /// Recupera o DataServiceControlParameters.DSCParametersBase
        /// do DS_Config_2023.ds 
        /// </summary>
        /// <param name="cad">DataServiceControlParameters.DSCCommonApplicationData</param>
        /// <param name="pathDirectoryWork">caminho onde está a pasta workbase</param>
        /// <param name="Resources_EncKey">String chave de criptografia</param>
        /// <returns>DataServiceControlParameters.DSCParametersBase</returns>
        public static DSCParametersBase GetProgramDataContent(DSCCommonApplicationDataBase cad, string pathDirectoryWork, string Resources_EncKey)
        {
            string? poJson = null;
            var gpd = new DSCParametersBase(pathDirectoryWork);

            try
            {
                try
                {

                    // Any exception while opening or decoding the file, such as a missing file or
                    // a wrong key, is swallowed and leaves poJson null.
                    using (System.IO.StreamReader r = new System.IO.StreamReader(System.IO.Path.Combine(cad.ApplicationFolderPath, fileConf)))
                    {
                        poJson = DSCInitialFileBase.Dsrestore(r, Resources_EncKey);
                        r.Close();
                    }
                }
                catch { /*Nenhuma ação requerida*/ }

                try
                {
                    // A null result is sent on purpose to the catch below, so an unreadable file
                    // ends in the same defaults as unparsable JSON.
                    if (poJson == null) { throw new InvalidOperationException("undetermined failure to read users file."); }

                    // A loaded object keeps the DSCP_PathDirectoryWork stored in the file. The
                    // pathDirectoryWork argument only reaches the fallback instances.
                    gpd = JsonConvert.DeserializeObject<DSCParametersBase>(poJson);
                }
                catch
                {
                    gpd = new DSCParametersBase( pathDirectoryWork);
                }
            }
            catch
            {
                gpd = new DSCParametersBase( pathDirectoryWork);
            }

            // DeserializeObject returns null when the text is the JSON literal null, so this check
            // keeps the method from ever returning null.
            if (gpd == null)
            {
                gpd = new DSCParametersBase(pathDirectoryWork);
            }     
            
            return gpd;

        }

        /// <summary>
        /// Copies each property one by one through an object initializer into a new instance. The
        /// strings themselves are immutable, so changes to either instance do not affect the other.
        /// </summary>
        private static DSCParametersBase PrepareEntityParameter(DSCParametersBase defaultParameter)
        {
            return new DSCParametersBase
            {
                DSCP_Select_Entity_Entity_PK = defaultParameter.DSCP_Select_Entity_Entity_PK,
                DSCP_Select_Entity_Name_Entity = defaultParameter.DSCP_Select_Entity_Name_Entity,
                DSCP_User_UserToken = defaultParameter.DSCP_User_UserToken,
                DSCP_User_UserName = defaultParameter.DSCP_User_UserName,
                DSCP_User_UserPassword = defaultParameter.DSCP_User_UserPassword,
                DSCP_WTS_User = defaultParameter.DSCP_WTS_User,
                DSCP_WTS_Password = defaultParameter.DSCP_WTS_Password,
                DSCP_Login_WaitTime = defaultParameter.DSCP_Login_WaitTime,
                DSCP_Login_Count = defaultParameter.DSCP_Login_Count,
                DSCP_OnDemand_StartP = defaultParameter.DSCP_OnDemand_StartP,
                DSCP_pOnDemand_StartC = defaultParameter.DSCP_pOnDemand_StartC,
                DSCP_iRefresh_Type = defaultParameter.DSCP_iRefresh_Type,
                DSCP_AlternativeMetadata = defaultParameter.DSCP_AlternativeMetadata,
                DSCP_IsAlternativeMetadata = defaultParameter.DSCP_IsAlternativeMetadata,
                DSCP_PathDirectoryWork = defaultParameter.DSCP_PathDirectoryWork,
                DSCP_AgentOnPremises = defaultParameter.DSCP_AgentOnPremises,
                DSCP_SqlConnString=defaultParameter.DSCP_SqlConnString
            };
        }
    }
}
