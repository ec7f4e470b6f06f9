namespace DsEtlPlus.DSC
{
    /** 
     * Tipos de fonte de dados aceitos pela pré-visualização (DSCPreviewShow.GetData)
     */
    public enum DataSource_Type
    {
        MSSQL,
        ODBC,
        CSV,
        EXCEL,
        ACCESS,
        POSTGRES,
        MYSQL,
        MARIADB,
        ORACLE,
        CLICKUP,
        SQLITE,
        ODATA,
        GSHEET,
        Extract_API
    }
}
