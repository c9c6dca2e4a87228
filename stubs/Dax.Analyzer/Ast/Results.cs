// Part of the replacement for the DAX analyzer library, written from its callers: results, columns, variables, contexts and rules.
using System.Collections.Generic;
using System.Linq;
using Dax.Analyzer.Util;
using Microsoft.AnalysisServices.Tabular;

namespace Dax.Analyzer.Ast
{
    /// <summary>A column of a model table, of a query-defined table or column, or an extension column. Equal by table and name.</summary>
    public class DaxColumn
    {
        public DaxColumn(Column column) : this(column.Table?.Name, column.Name, column.DataType)
        {
            TomColumn = column;
        }

        /// <summary>A column defined in a query (DEFINE COLUMN).</summary>
        public DaxColumn(ColumnDeclarationNode declaration, bool isExtensionColumn)
            : this(declaration.TableName, declaration.ColumnName, declaration.Expression.Result.DataType)
        {
            IsQueryScopedColumn = true;
            IsExtensionColumn = isExtensionColumn;
        }

        internal DaxColumn(string tableName, string name, DataType dataType)
        {
            TableName = tableName;
            Name = name;
            DataType = dataType;
        }

        public string TableName { get; }
        public string Name { get; }
        public DataType DataType { get; }
        /// <summary>Null unless this is a model column.</summary>
        public Column TomColumn { get; }
        public bool IsQueryScopedColumn { get; internal set; }
        /// <summary>Created by ADDCOLUMNS, SELECTCOLUMNS, ROW, SUMMARIZE and the like, or by a table constructor.</summary>
        public bool IsExtensionColumn { get; internal set; }
        /// <summary>Empty when the column is referenced as [Name].</summary>
        public string ExtensionColumnTableName => IsExtensionColumn ? TableName : null;
        /// <summary>The "Name" argument that created this extension column.</summary>
        public ColumnNameNode ExtensionColumnName { get; internal set; }

        public override bool Equals(object obj) => obj is DaxColumn c && TableName.EqualsI(c.TableName) && Name.EqualsI(c.Name);
        public override int GetHashCode() => ((TableName ?? "") + "[" + Name).ToUpperInvariant().GetHashCode();
    }

    public class DaxColumnList : List<DaxColumn>
    {
        public DaxColumnList() { }
        public DaxColumnList(IEnumerable<DaxColumn> columns) : base(columns) { }
        public DaxColumn FindFirst(string name) => Find(c => c.Name.EqualsI(name));
    }

    /// <summary>What an expression returns: a scalar of a data type, or a table with columns.</summary>
    public class DaxResult
    {
        internal static readonly DaxResult Unknown = Scalar(DataType.Unknown);

        internal static DaxResult Scalar(DataType dataType) => new DaxResult { DataType = dataType };

        internal static DaxResult Table(IEnumerable<DaxColumn> columns)
        {
            var list = new DaxColumnList(columns.Distinct());
            return new DaxResult
            {
                IsTable = true,
                DataType = DataType.Variant,
                Columns = list,
                LineageTables = list.Select(c => c.TomColumn?.Table).Where(t => t != null).Distinct().ToList()
            };
        }

        public bool IsTable { get; private set; }
        public bool IsScalar => !IsTable;
        /// <summary>The scalar's data type (Unknown when it cannot be told).</summary>
        public DataType DataType { get; private set; }
        public DaxColumnList Columns { get; private set; } = new DaxColumnList();
        /// <summary>The model tables the columns come from.</summary>
        public IReadOnlyList<Table> LineageTables { get; private set; } = new Table[0];

        /// <summary>A table, or a value that converts to TRUE/FALSE, can serve as a filter.</summary>
        public bool IsFilter() => IsTable || (DataType != DataType.String && DataType != DataType.DateTime && DataType != DataType.Binary);
    }

    public class DaxVariable
    {
        internal DaxVariable(string name, DaxBaseNode expression)
        {
            Name = name;
            Expression = expression;
        }

        public string Name { get; }
        /// <summary>The assigned expression; its Parent is the VariableDeclarationNode.</summary>
        public DaxBaseNode Expression { get; }
        public DaxResult Result => Expression.Result;
    }

    /// <summary>A row context: the table being iterated.</summary>
    public class RowContext
    {
        internal RowContext(DaxResult iterator) => Iterator = iterator;
        public DaxResult Iterator { get; }
    }

    /// <summary>The row contexts active where a node is evaluated.</summary>
    public class EvaluationContext
    {
        internal static readonly EvaluationContext Empty = new EvaluationContext(new RowContext[0]);

        internal EvaluationContext(IReadOnlyList<RowContext> rowContexts) => ActiveRowContexts = rowContexts;

        internal EvaluationContext With(DaxResult table) => new EvaluationContext(ActiveRowContexts.Concat(new[] { new RowContext(table) }).ToList());

        public IReadOnlyList<RowContext> ActiveRowContexts { get; }
        public bool HasActiveRowContext => ActiveRowContexts.Count > 0;

        private IEnumerable<Table> RowTables => ActiveRowContexts.SelectMany(r => r.Iterator.LineageTables).Distinct();

        /// <summary>Tables on the many side of the row context tables (what RELATEDTABLE reaches).</summary>
        public IEnumerable<Table> GetRelatedTables() => Relationships.Reachable(RowTables, false).Except(RowTables);

        /// <summary>Columns of tables on the one side of the row context tables (what RELATED reaches).</summary>
        public IEnumerable<Column> GetRelatedColumns() =>
            Relationships.Reachable(RowTables, true).Except(RowTables).SelectMany(t => t.Columns).Where(c => c.Type != ColumnType.RowNumber);
    }

    public enum EvaluationRuleType
    {
        None,
        /// <summary>Inside a scalar predicate used as a CALCULATE/CALCULATETABLE filter.</summary>
        Scalar
    }

    /// <summary>How a node inside a filter argument is evaluated.</summary>
    public class EvaluationRule
    {
        internal static readonly EvaluationRule None = new EvaluationRule();

        public EvaluationRuleType Type { get; internal set; }
        /// <summary>Model columns the predicate refers to.</summary>
        public IList<Column> ScalarPredicateColumns { get; internal set; } = new Column[0];
        public bool AllowMultipleColumnPredicates { get; internal set; }
    }

    public static class BinaryNodeHelper
    {
        public static bool IsNumeric(this DataType dataType) => dataType == DataType.Int64 || dataType == DataType.Double || dataType == DataType.Decimal;
        public static bool IsDateOrNumeric(this DataType dataType) => dataType == DataType.DateTime || IsNumeric(dataType);
        public static bool IsComparison(this DaxOperator op) => op >= DaxOperator.EqualEqual && op <= DaxOperator.GreaterOrEqual;
    }

    public static class ColumnExtensions
    {
        /// <summary>Columns of the tables the column's active many-to-one relationships lead to.</summary>
        public static IList<Column> GetVariations(this Column column) =>
            column.Table?.Model?.Relationships.OfType<SingleColumnRelationship>().Where(r => r.IsActive && r.FromColumn == column)
                .SelectMany(r => r.ToTable.Columns).Where(c => c.Type != ColumnType.RowNumber).ToList() ?? new List<Column>();
    }

    internal static class Relationships
    {
        /// <summary>The tables reachable from the start over active relationships, toward the one side or the many side.</summary>
        internal static IEnumerable<Table> Reachable(IEnumerable<Table> start, bool toOneSide)
        {
            var visited = new HashSet<Table>();
            var stack = new Stack<Table>(start);
            while (stack.Count > 0)
            {
                var table = stack.Pop();
                if (!visited.Add(table) || table.Model == null)
                {
                    continue;
                }
                foreach (var r in table.Model.Relationships.OfType<SingleColumnRelationship>().Where(r => r.IsActive))
                {
                    if ((toOneSide ? r.FromTable : r.ToTable) == table)
                    {
                        stack.Push(toOneSide ? r.ToTable : r.FromTable);
                    }
                }
            }
            return visited;
        }
    }
}

namespace Dax.Analyzer.Ast.Visitor
{
    public static class NodeNavigation
    {
        /// <summary>True when a strict ancestor is a T.</summary>
        public static bool HasAncestor<T>(this DaxBaseNode node) => node.HasAncestor(n => n is T);

        public static bool HasAncestor(this DaxBaseNode node, System.Func<DaxBaseNode, bool> predicate) => node.Parent?.GetFirstAncestor(predicate) != null;

        public static FunctionNode GetFirstAncestorFunction(this DaxBaseNode node, System.Func<FunctionNode, bool> predicate) =>
            (FunctionNode)node.GetFirstAncestor(n => n is FunctionNode f && predicate(f));

        /// <summary>The variables in scope at the node, outermost first, each scope in declaration order.</summary>
        public static IEnumerable<DaxVariable> GetVariables(this DaxBaseNode node)
        {
            var result = new List<DaxVariable>();
            for (DaxBaseNode child = node, parent = node.Parent; parent != null; child = parent, parent = parent.Parent)
            {
                if (parent is VariableDeclarationBlockNode || parent is QueryNode)
                {
                    result.InsertRange(0, parent.Children.TakeWhile(c => c != child).OfType<VariableDeclarationNode>().Select(v => v.Variable));
                }
            }
            return result;
        }
    }
}

namespace Dax.Analyzer.Mashup { }
