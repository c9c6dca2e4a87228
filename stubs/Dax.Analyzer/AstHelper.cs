// Part of the replacement for the DAX analyzer library, written from its callers: parsing entry points.
using System;
using System.Linq;
using System.Text;
using Dax.Analyzer.Ast;
using Dax.Analyzer.Internal;
using Microsoft.AnalysisServices.Tabular;

namespace Dax.Analyzer
{
    public static partial class AstHelper
    {
        /// <summary>
        /// Parses and checks <paramref name="dax"/> as an expression (Object), a query (Query) or a DDL
        /// script (DDL). Never throws; the tree is never null. <paramref name="measureTable"/> is the home
        /// table of an edited measure, <paramref name="context"/> the row context of an edited calculated
        /// column or row filter. <paramref name="isSelectedMeasureInCommandBar"/> and
        /// <paramref name="features"/> do not change the analysis.
        /// </summary>
        public static SemanticAnalysis Parse(Model model, string dax, DaxscillaEditor.DaxEditMode mode, IDependencyResolver resolver, Table measureTable,
            EvaluationContext context, bool isSelectedMeasureInCommandBar, DaxLocale locale, SemanticEngineFeatures features) =>
            new DaxAnalyzer(model, dax, locale, resolver).Run(mode, measureTable, context);

        /// <summary>Analyses a measure expression of the given home table.</summary>
        public static SemanticAnalysis BuildMeasure(Model model, Table homeTable, string expression) =>
            new DaxAnalyzer(model, expression, null, null).Run(DaxscillaEditor.DaxEditMode.Object, homeTable, null);

        /// <summary>Replaces each resolved unqualified column reference of the tree with the callback's text.</summary>
        public static string FixUnqualifiedColumns(string expression, DaxBaseNode tree, Func<DaxColumn, string> getColumnRef)
        {
            var result = new StringBuilder(expression);
            foreach (var c in tree.Descendants().Prepend(tree).OfType<ColumnRefNode>().Where(c => c.TableName == null && c.Column != null).OrderByDescending(c => c.FromChar))
            {
                result.Remove(c.FromChar, c.ToChar - c.FromChar + 1).Insert(c.FromChar, getColumnRef(c.Column));
            }
            return result.ToString();
        }

        /// <summary>
        /// The innermost node whose span holds the position; the root when none does. A caret past
        /// the end of a node (at the end of the text, after the name being typed) is on the last
        /// non-empty node that ends right before it.
        /// </summary>
        public static DaxBaseNode GetNodeAtPos(DaxBaseNode tree, int charPos)
        {
            var node = tree;
            for (DaxBaseNode child; (child = node.children.FirstOrDefault(c => c.FromChar <= charPos && charPos <= c.ToChar)
                ?? (charPos > node.ToChar ? node.children.LastOrDefault(c => c.FromChar <= c.ToChar && c.ToChar + 1 == charPos) : null)) != null;)
            {
                node = child;
            }
            return node;
        }
    }
}
