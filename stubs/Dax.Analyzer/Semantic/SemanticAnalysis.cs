// Part of the replacement for the DAX analyzer library, written from its callers: analysis results, messages and the edited object.
using System.Collections.Generic;
using System.Linq;
using Dax.Analyzer.Ast;
using Microsoft.AnalysisServices.Tabular;

namespace Dax.Analyzer
{
    public enum MessageType
    {
        Error,
        Warning
    }

    /// <summary>A problem found in the text, at FromChar for Length characters.</summary>
    public class DaxMessage
    {
        internal DaxMessage(MessageType type, string message, int fromChar, int length)
        {
            Type = type;
            Message = message;
            FromChar = fromChar;
            Length = length;
        }

        public MessageType Type { get; }
        public string Message { get; }
        public int FromChar { get; }
        public int Length { get; }
        /// <summary>Hidden messages count but are not drawn.</summary>
        public bool Hidden { get; internal set; }
    }

    /// <summary>The tree of an analysed text and the messages found in it.</summary>
    public class SemanticAnalysis
    {
        internal SemanticAnalysis(DaxBaseNode tree, List<DaxMessage> messages)
        {
            SemanticTree = tree;
            Messages = messages;
        }

        public DaxBaseNode SemanticTree { get; }
        public List<DaxMessage> Messages { get; }
        public bool HasError => Messages.Any(m => m.Type == MessageType.Error);

        /// <summary>A calculated table's expression must return a table.</summary>
        public void CalculatedTableCheck(string dax, bool ifNoOtherErrors) => Expect(true, dax, ifNoOtherErrors, "A calculated table expression must return a table.");

        public void ExpectTableIfNoOtherErrors(string dax) => Expect(true, dax, true, "The expression must return a table.");

        public void ExpectScalarIfNoOtherErrors(string dax) => Expect(false, dax, true, "The expression must return a single value, not a table.");

        private void Expect(bool table, string dax, bool ifNoOtherErrors, string message)
        {
            if ((ifNoOtherErrors && HasError) || SemanticTree.Result.IsTable == table)
                return;
            // Marks the whole expression, without surrounding white space.
            var from = dax.Length - dax.TrimStart().Length;
            Messages.Add(new DaxMessage(MessageType.Error, message, from, dax.Trim().Length));
        }
    }

    /// <summary>The kind of DAX property being edited.</summary>
    public enum DaxProperty
    {
        Expression,
        CalculatedTableExpression
    }

    /// <summary>The model object whose DAX property the editor edits; set by the host.</summary>
    public class ReferencingObject
    {
        public Model Model { get; set; }
        /// <summary>The measure, column or table that owns the edited property.</summary>
        public object Owner { get; set; }
        /// <summary>The object holding the edited property (for row-level security a TablePermission).</summary>
        public object TomObject { get; set; }
        public DaxProperty DaxProperty { get; set; }
        public bool ExpectsTable { get; set; }

        public bool IsMeasureSelectionObject() => TomObject is Measure;
        public bool IsScalar() => !ExpectsTable;
    }

    /// <summary>Tells the result type of the model measures an expression refers to.</summary>
    public interface IDependencyResolver
    {
        /// <summary>The object being edited; its stored expression is not used.</summary>
        ReferencingObject InitialObject { get; set; }
        /// <summary>Forgets what was resolved, before a new full analysis.</summary>
        void Reset();
        DaxResult GetMeasureResult(Measure measure);
    }

    /// <summary>Uses only what the model states: a measure's type is unknown. Stateless, shared.</summary>
    public sealed class TomOnlyDependencyResolver : IDependencyResolver
    {
        public static TomOnlyDependencyResolver Instance { get; } = new TomOnlyDependencyResolver();

        private TomOnlyDependencyResolver() { }

        public ReferencingObject InitialObject { get => null; set { } }
        public void Reset() { }
        public DaxResult GetMeasureResult(Measure measure) => DaxResult.Unknown;
    }

    /// <summary>Analyses the expressions of the measures referred to (and theirs), keeping the results until Reset.</summary>
    public class AutoDependencyResolver : IDependencyResolver
    {
        private readonly Dictionary<Measure, DaxResult> results = new Dictionary<Measure, DaxResult>();

        public ReferencingObject InitialObject { get; set; }

        public void Reset()
        {
            lock (results)
                results.Clear();
        }

        public DaxResult GetMeasureResult(Measure measure)
        {
            lock (results)
            {
                if (results.TryGetValue(measure, out var result))
                    return result;
                // Stored first, so a measure that refers back to itself ends the recursion.
                results[measure] = DaxResult.Unknown;
                if (measure == InitialObject?.TomObject)
                    return DaxResult.Unknown;
                return results[measure] = new DaxAnalyzer(measure.Table?.Model, measure.Expression, null, this)
                    .Run(DaxscillaEditor.DaxEditMode.Object, measure.Table, null).SemanticTree.Result;
            }
        }
    }

    /// <summary>The initial evaluation context of expressions evaluated for each row of a table.</summary>
    public static class CreateContextFor
    {
        public static EvaluationContext RLS(TablePermission permission) => Over(permission.Table);

        public static EvaluationContext CalculatedColumn(Microsoft.AnalysisServices.Tabular.CalculatedColumn column) => Over(column.Table);

        private static EvaluationContext Over(Table table) =>
            table == null ? EvaluationContext.Empty : EvaluationContext.Empty.With(DaxResult.Table(table.Columns.Where(c => c.Type != ColumnType.RowNumber).Select(c => new DaxColumn(c))));
    }

    public static class DaxScripter
    {
        /// <summary>The DDL definition of a model measure: MEASURE 'Table'[Name] = expression.</summary>
        public static string Script(Measure measure) =>
            "MEASURE '" + measure.Table?.Name.Replace("'", "''") + "'[" + measure.Name.Replace("]", "]]") + "] = " + measure.Expression;
    }
}
