using System.Runtime.CompilerServices;

namespace DsEtlPlus.DSC
{
    /** 
     * Funções auxiliares de texto e diagnóstico usadas pelas ferramentas
     */
    public static class DSToolkitBase
    {
        /// <summary>
        /// Line number of the caller, shown in error texts such as "[DS ERROR: DW View 404,line]".
        /// </summary>
        public static int LineNumber([CallerLineNumber] int lineNumber = 0)
        {
            return lineNumber;
        }

        /// <summary>
        /// Doubles single quotes so the text can stand inside an N'...' literal.
        /// </summary>
        public static string DSQuotMarks(string text)
        {
            return text.Replace("'", "''");
        }

        /// <summary>
        /// Removes every square bracket, e.g. "[dbo]" gives "dbo"; the result is trimmed when trim is true.
        /// </summary>
        public static string DSUnBracket(string text, bool trim = true)
        {
            string unBracketed = text.Replace("[", "").Replace("]", "");
            return trim ? unBracketed.Trim() : unBracketed;
        }
    }
}
