using System.Collections.Generic;
using System.Linq;
using Dax.Analyzer.Ast;

namespace DaxscillaEditor.Features.Refactoring
{
    /// <summary>
    /// Finds every occurrence of a name to rename together: the declaration and each reference bound
    /// to it, as ranges over the name text only, sorted by position.
    /// </summary>
    internal static class Refactoring
    {
        public static List<Range> Refactor(VariableDeclarationNode declaration)
        {
            if (declaration == null)
            {
                return null;
            }
            var start = declaration.NameFromChar;
            return Collect(declaration, new Range { Start = start, End = start + declaration.Variable.Name.Length },
                n => (n as VariableRefNode)?.Variable == declaration.Variable ? new Range { Start = n.FromChar, End = n.ToChar + 1 } : null);
        }

        /// <summary>An extension column: the text inside the quotes of its "Name" and inside the brackets of each [Name].</summary>
        public static List<Range> Refactor(ColumnNameNode columnName)
        {
            if (columnName == null)
            {
                return null;
            }
            return Collect(columnName, new Range { Start = columnName.FromChar + 1, End = columnName.ToChar },
                n => n is ColumnRefNode c && c.Column?.ExtensionColumnName == columnName ? new Range { Start = c.NameFromChar + 1, End = c.NameToChar } : null);
        }

        private static List<Range> Collect(DaxBaseNode declaration, Range declared, System.Func<DaxBaseNode, Range> reference)
        {
            var root = declaration.GetFirstAncestor(n => n.Parent == null);
            return root.Descendants().Select(reference).Where(r => r != null).Append(declared).OrderBy(r => r.Start).ToList();
        }
    }
}
