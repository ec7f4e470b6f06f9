namespace DsEtlPlus.DSC
{
    /** 
     * Esta classe define os códigos de objetos que serão utilizados pelo sistema como flag nos parametros oMessage
     */
    public enum Object_Code
    {
        /// <summary>
        /// Numbering has gaps and no zero; default(Object_Code) matches no named code.
        /// </summary>
        Job = 2,
        Preview = 5,
        Upgrade = 6,
        DataSource = 7,
        Tables = 8,
        RunCommand = 9,
        RunInfoView = 10,
        SendErrorIncompVersion = 11,
        LogView = 12,
        Talk = 14
    }
}
