namespace DsEtlPlus.DSC
{
    /** 
     * Pastas da aplicação usadas pelas ferramentas
     */
    public class DSCCommonApplicationDataBase
    {
        /// <summary>
        /// Folder that holds the settings file DS_Config_2023.ds.
        /// </summary>
        public string ApplicationFolderPath { get; set; } = string.Empty;
    }
}
