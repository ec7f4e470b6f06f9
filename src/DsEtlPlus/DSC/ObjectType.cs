namespace DsEtlPlus.DSC
{
    /** 
     * Esta classe define os tipos de objetos que serão utilizados pelo sistema
     */
    public enum ObjectType
    {
        /// <summary>
        /// No member has value 0, so default(ObjectType) matches no named type.
        /// </summary>
        Table = 1,
        Tableau = 2,
        Script = 3,
        CommandLine = 4,
        Export2CSV = 5,
        PowerBI = 6,
        View = 7,
        Label = 8,
        SpecialExport2CSV = 9
    }
}
