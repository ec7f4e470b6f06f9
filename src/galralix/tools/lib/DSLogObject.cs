/*
 * Plain data holder with ten settable properties and no methods; nothing here reads or validates
 * them.
 */
namespace galralix.tools.lib
{
    public class DSLogObject
    {
        public string DSUL_MSN { get; set; }
        public string DSUL_MSN2 { get; set; }
        public string DSUL_MSNTitle { get; set; }
        public int DSUL_Type { get; set; }
        public bool DSUL_WDatabase { get; set; }
        public bool DSUL_Debug { get; set; }
        public bool DSUL_Write { get; set; }
        public bool DSUL_DisplayMessage { get; set; }
        public int TimeAutoClose { get; set; }
        public int Control { get; set; }
    }
}
