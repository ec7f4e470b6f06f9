/*
 * A plain data holder: three public fields that start as null and five string properties that
 * start empty, with no behaviour.
 */
namespace ds.tools.lib
{
    public class ViewObject
    {
        public string ObjectId ;
        public string StatementId ;
        public string Name ;
        public string FullName { get; set; } = "";

        public string ModifyDate { get; set; } = ""; 
        
        public string CreateDate { get; set; } = "";

        public string SQLDW { get; set; } = "";

        public string SQLETL { get; set; } = "";
    }
}
