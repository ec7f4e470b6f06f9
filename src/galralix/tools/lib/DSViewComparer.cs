/*
 * Offers two independent helpers for view scripts. ParseColumns runs a regex over any text and
 * records each word, whitespace, word pair, with an optional parenthesised number, as a column in
 * match order. CompareViews reports whether a ViewObject's SQLETL and SQLDW texts are equal once
 * trailing semicolons are removed.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using ds.tools.lib;

namespace galralix.tools.lib
{
    public class ViewColumn
    {
        public string Name { get; set; }
        public string DataType { get; set; }
        public int Length { get; set; }
        public int Position { get; set; }
    }

    public static class DSViewComparer
    {
        /// <summary>
        /// 解析視圖的列資訊
        /// </summary>
        public static List<ViewColumn> ParseColumns(string viewScript)
        {
            var columns = new List<ViewColumn>();
            // For example, "id int, name varchar(50)" yields (id, int, 0, 0) and (name, varchar,
            // 50, 1); the pattern ignores SQL structure, so keyword pairs such as "create view"
            // match too.
            var regex = new Regex(@"(\w+)\s+(\w+)(?:\((\d+)\))?", RegexOptions.IgnoreCase);
            var matches = regex.Matches(viewScript);


            int position = 0;
            foreach (Match match in matches)
            {
                columns.Add(new ViewColumn
                {
                    Name = match.Groups[1].Value.ToLower(),
                    DataType = match.Groups[2].Value.ToLower(),
                    Length = string.IsNullOrEmpty(match.Groups[3].Value) ? 0 : int.Parse(match.Groups[3].Value),
                    Position = position++
                });
            }

            return columns;
        }


        /// <summary>
        /// 比較兩個視圖是否相同
        /// </summary>
        public static bool CompareViews(ViewObject viewObj)
        {

            // string.Equals is ordinal and case-sensitive, so any whitespace or case difference
            // makes the views unequal, and a null SQLETL or SQLDW throws.
            string etlEx = viewObj.SQLETL.TrimEnd(';');
            string dwEx = viewObj.SQLDW.TrimEnd(';');

            // SQL比較
            return etlEx.Equals(dwEx);
        }
    }
}
