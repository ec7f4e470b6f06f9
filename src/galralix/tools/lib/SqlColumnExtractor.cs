/*
 * Parses T-SQL text with the TSql150 ScriptDom parser and returns a comma-joined list of
 * select-list items. ColumnVisitor walks the whole syntax tree and records each scalar select item
 * by its alias or else its source text, so items in subqueries, CTEs and every statement of the
 * batch are included. SELECT * items are SelectStarExpression nodes and are not collected.
 */
using Microsoft.SqlServer.TransactSql.ScriptDom;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace galralix.tools.lib
{
    public class SqlColumnExtractor
    {
        public static string GetColumnsFromQuery(string sqlQuery)
        {
            // Passing true turns on QUOTED_IDENTIFIER, so double-quoted text is read as an
            // identifier.
            TSql150Parser parser = new TSql150Parser(true);
            IList<ParseError> errors;

            using (TextReader reader = new StringReader(sqlQuery))
            {
                var fragment = parser.Parse(reader, out errors);

                // Any parse error aborts the call with one exception listing every parser message.
                if (errors != null && errors.Count > 0)
                {
                    throw new Exception("Erro ao analisar SQL: " + string.Join(", ", errors.Select(e => e.Message)));
                }

                var columnVisitor = new ColumnVisitor();
                fragment.Accept(columnVisitor);
                return string.Join(",", columnVisitor.Columns);
            }
        }
    }

    public class ColumnVisitor : TSqlFragmentVisitor
    {
        public List<string> Columns { get; } = new List<string>();

        public override void Visit(SelectScalarExpression node)
        {
            if (node?.Expression != null)
            {
                // Obtém o alias se existir, caso contrário usa o texto da coluna diretamente
                string columnName = node.ColumnName?.Value ?? string.Concat(node.Expression.ScriptTokenStream
                    .Skip(node.Expression.FirstTokenIndex).Take(node.Expression.LastTokenIndex - node.Expression.FirstTokenIndex + 1).Select(t => t.Text));
                // For example, "SELECT a AS x, b + 1" gives "x" and "b + 1", since whitespace
                // tokens inside the expression's span are kept.
                Columns.Add(columnName);
            }
        }
    }
}
