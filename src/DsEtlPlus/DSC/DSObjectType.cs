/*
 * Enumerates the kinds of DS objects by fixed numeric code; Job is 12 but listed last, and no
 * member has 13.
 */
namespace DsEtlPlus.DSC
{
    public enum DSObjectType
    {
        Table = 1,
        Tableau = 2,
        Script = 3,
        CommandLine = 4,
        Export2CSV = 5,
        PowerBI = 6,
        View = 7,
        Label = 8,
        SpecialExport2CSV = 9,
        Statement = 10,
        TSQLScript = 11,
        DataSource = 14,
        Upgrade = 15,
        Job = 12
    }
}
