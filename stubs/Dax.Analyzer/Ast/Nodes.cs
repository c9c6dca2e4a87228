// Part of the replacement for the DAX analyzer library, written from its callers: the parse-tree nodes.
using System;
using System.Collections.Generic;
using System.Linq;
using Dax.Analyzer.Parser;
using Dax.Analyzer.Util;
using Microsoft.AnalysisServices.Tabular;

namespace Dax.Analyzer.Ast
{
    /// <summary>
    /// A node of the parse tree. FromChar and ToChar (inclusive) are the first and last character of
    /// the node's tokens in the analysed text.
    /// </summary>
    public abstract class DaxBaseNode
    {
        internal readonly List<DaxBaseNode> children = new List<DaxBaseNode>();
        internal bool ownError;

        public int FromChar { get; internal set; }
        public int ToChar { get; internal set; }
        public DaxBaseNode Parent { get; private set; }
        public IEnumerable<DaxBaseNode> Children => children;
        /// <summary>True when a message was reported for this node or a node below it.</summary>
        public bool HasError => ownError || children.Any(c => c.HasError);
        public DaxResult Result { get; internal set; } = DaxResult.Unknown;
        public EvaluationContext EvaluationContext { get; internal set; } = EvaluationContext.Empty;
        public EvaluationRule EvaluationRule { get; internal set; } = EvaluationRule.None;

        internal T Add<T>(T child) where T : DaxBaseNode
        {
            child.Parent = this;
            children.Add(child);
            return child;
        }

        /// <summary>This node or its nearest ancestor of type T; null when there is none.</summary>
        public T GetFirstAncestor<T>() where T : DaxBaseNode => (T)GetFirstAncestor(n => n is T);

        public DaxBaseNode GetFirstAncestor(Func<DaxBaseNode, bool> predicate)
        {
            for (var n = this; n != null; n = n.Parent)
            {
                if (predicate(n))
                {
                    return n;
                }
            }
            return null;
        }

        /// <summary>Breadth-first search of this node and its subtree.</summary>
        public T FirstOfTypeBfs<T>() where T : DaxBaseNode
        {
            var queue = new Queue<DaxBaseNode>();
            queue.Enqueue(this);
            while (queue.Count > 0)
            {
                var n = queue.Dequeue();
                if (n is T t)
                {
                    return t;
                }
                n.children.ForEach(queue.Enqueue);
            }
            return null;
        }

        internal IEnumerable<DaxBaseNode> Descendants() => children.SelectMany(c => new[] { c }.Concat(c.Descendants()));
    }

    /// <summary>A missing or unparsable part.</summary>
    public class UnknownNode : DaxBaseNode { }

    /// <summary>A number, string, date, TRUE/FALSE or keyword argument; Value is its text.</summary>
    public class LiteralNode : DaxBaseNode
    {
        public string Value { get; internal set; }
        internal int TokenType;
    }

    /// <summary>The "Name" argument of ADDCOLUMNS, SELECTCOLUMNS, ROW, SUMMARIZE and the like.</summary>
    public class ColumnNameNode : LiteralNode
    {
        /// <summary>The extension column this argument creates.</summary>
        public DaxColumn Column { get; internal set; }
    }

    /// <summary>"( a )", or the row "( a, b )" before IN or inside a table constructor.</summary>
    public class ParenthesisNode : DaxBaseNode { }

    /// <summary>"{ ... }"; the elements are the children.</summary>
    public class TableConstructorNode : DaxBaseNode { }

    /// <summary>Unary NOT, + or -.</summary>
    public class UnaryNode : DaxBaseNode
    {
        public int OperatorToken { get; internal set; }
        public DaxBaseNode Operand => children[0];
    }

    /// <summary>Binary operators, by their token types.</summary>
    public enum DaxOperator
    {
        Or = DaxLexer.OR, And = DaxLexer.AND, EqualEqual = DaxLexer.EQUALEQUAL, NotEqual = DaxLexer.NOTEQUAL,
        Less = DaxLexer.LT, Greater = DaxLexer.GT, LessOrEqual = DaxLexer.LE, Equal = DaxLexer.EQUAL,
        GreaterOrEqual = DaxLexer.GE, Concatenate = DaxLexer.AMP, Add = DaxLexer.PLUS, Subtract = DaxLexer.MINUS,
        Multiply = DaxLexer.STAR, Divide = DaxLexer.DIV, Power = DaxLexer.POW, In = DaxLexer.IN
    }

    public class BinaryNode : DaxBaseNode
    {
        public int OperatorToken { get; internal set; }
        public DaxOperator Operator => (DaxOperator)OperatorToken;
        public DaxBaseNode Left => children[0];
        public DaxBaseNode Right => children[1];
    }

    /// <summary>A function call; its arguments are its children, in order.</summary>
    public class FunctionNode : DaxBaseNode
    {
        public string FunctionName { get; internal set; }
        /// <summary>The lexer token type of the function name.</summary>
        public int FunctionToken { get; internal set; }
        public DaxBaseNode[] Args => children.ToArray();
        internal FunctionMetadata Metadata;
        internal int NameToChar;
    }

    public class DataTableNode : FunctionNode { }

    public class KeepFiltersNode : FunctionNode { }

    public class CrossFilterNode : FunctionNode
    {
        public Column Column1 => ColumnArg(0);
        public Column Column2 => ColumnArg(1);
        private Column ColumnArg(int i) => i < children.Count ? (children[i] as ColumnRefNode)?.Column?.TomColumn : null;
    }

    public class TableRefNode : DaxBaseNode
    {
        /// <summary>The name without quotes.</summary>
        public string TableName { get; internal set; }
        internal bool MaybeVariable;
    }

    /// <summary>"T[C]", "'T'[C]" or "[C]".</summary>
    public class ColumnRefNode : DaxBaseNode
    {
        /// <summary>Null for an unqualified reference.</summary>
        public string TableName { get; internal set; }
        public string ColumnName { get; internal set; }
        /// <summary>Null when the reference is not resolved.</summary>
        public DaxColumn Column { get; internal set; }
        internal int NameFromChar;
        internal int NameToChar;
    }

    /// <summary>"[M]" or "T[M]".</summary>
    public class MeasureRefNode : DaxBaseNode
    {
        internal string TableName;
        internal string MeasureName;
        public string GetMeasureName() => MeasureName;
        /// <summary>The model measure of that name, if any.</summary>
        public Measure Measure { get; internal set; }
        /// <summary>The MeasureDeclarationNode (query) or DdlObjectNode (DDL) defining it in the text, if any.</summary>
        public DaxBaseNode DeclarationNode { get; internal set; }
    }

    public class VariableRefNode : DaxBaseNode
    {
        /// <summary>Null when no variable of that name is in scope.</summary>
        public DaxVariable Variable { get; internal set; }
    }

    /// <summary>"VAR name = expression"; starts at VAR.</summary>
    public class VariableDeclarationNode : DaxBaseNode
    {
        public DaxVariable Variable { get; internal set; }
        public DaxBaseNode VariableExpression => children[0];
        internal int NameFromChar;
    }

    /// <summary>VAR declarations followed by RETURN; a missing return expression is an UnknownNode.</summary>
    public class VariableDeclarationBlockNode : DaxBaseNode
    {
        public IEnumerable<VariableDeclarationNode> Variables => children.OfType<VariableDeclarationNode>();
        public DaxBaseNode ReturnExpression => children[children.Count - 1];
    }

    /// <summary>
    /// Root in query mode: children are the definitions in source order, then the EVALUATE statements.
    /// </summary>
    public class QueryNode : DaxBaseNode
    {
        public bool HasDefineBlock { get; internal set; }
        public IEnumerable<EvaluateNode> EvaluateStatements => children.OfType<EvaluateNode>();
        public List<MeasureDeclarationNode> MeasureDeclarations => children.OfType<MeasureDeclarationNode>().ToList();
        public ColumnDeclarationList ColumnDeclarations => new ColumnDeclarationList(children.OfType<ColumnDeclarationNode>());
        public TableDeclarationList TableDeclarations => new TableDeclarationList(children.OfType<TableDeclarationNode>());
    }

    public class ColumnDeclarationList : List<ColumnDeclarationNode>
    {
        internal ColumnDeclarationList(IEnumerable<ColumnDeclarationNode> items) : base(items) { }

        public bool Get(Table table, string columnName, out ColumnDeclarationNode declaration)
        {
            declaration = Find(c => c.Table == table && c.ColumnName.EqualsI(columnName));
            return declaration != null;
        }
    }

    public class TableDeclarationList : List<TableDeclarationNode>
    {
        internal TableDeclarationList(IEnumerable<TableDeclarationNode> items) : base(items) { }

        public bool Get(string tableName, out TableDeclarationNode declaration)
        {
            declaration = Find(t => t.TableName.EqualsI(tableName));
            return declaration != null;
        }

        public bool Contains(string tableName) => Get(tableName, out _);
    }

    /// <summary>"EVALUATE table [ORDER BY ...] [START AT ...]"; the order and start expressions follow the table expression.</summary>
    public class EvaluateNode : DaxBaseNode
    {
        public DaxBaseNode Expression => children[0];
    }

    /// <summary>"MEASURE T[M] = expression" in DEFINE.</summary>
    public class MeasureDeclarationNode : DaxBaseNode
    {
        public string MeasureName { get; internal set; }
        internal string TableName;
        /// <summary>The model table named as the measure's home; null when the model has none.</summary>
        public Table Table { get; internal set; }
        public DaxBaseNode MeasureExpression => children[0];
    }

    /// <summary>"COLUMN T[C] = expression" in DEFINE.</summary>
    public class ColumnDeclarationNode : DaxBaseNode
    {
        public Table Table { get; internal set; }
        internal string TableName;
        internal string ColumnName;
        internal DaxBaseNode Expression => children[0];
    }

    /// <summary>"TABLE T = expression" in DEFINE.</summary>
    public class TableDeclarationNode : DaxBaseNode
    {
        public string TableName { get; internal set; }
        /// <summary>The columns of the expression, as columns of this table.</summary>
        public DaxColumnList Columns { get; internal set; } = new DaxColumnList();
        internal DaxBaseNode Expression => children[0];
    }

    /// <summary>Root in DDL mode.</summary>
    public class DdlNode : DaxBaseNode
    {
        public IEnumerable<DdlObjectNode> Objects => children.OfType<DdlObjectNode>();
    }

    /// <summary>
    /// "MEASURE T[M] = expression", "COLUMN T[C] = expression" or "TABLE T = expression", followed by
    /// ", Property = value" items. Children: the expression, then the property nodes.
    /// </summary>
    public class DdlObjectNode : DaxBaseNode
    {
        public static readonly IReadOnlyDictionary<int, string> MeasureProperties = new Dictionary<int, string>
        {
            { DaxLexer.FORMATSTRING, "FormatString" }, { DaxLexer.DESCRIPTION, "Description" },
            { DaxLexer.DISPLAYFOLDER, "DisplayFolder" }, { DaxLexer.ISHIDDEN, "IsHidden" }
        };
        public static readonly IReadOnlyDictionary<int, string> ColumnProperties = MeasureProperties;
        public static readonly IReadOnlyDictionary<int, string> TableProperties = new Dictionary<int, string>
        {
            { DaxLexer.DESCRIPTION, "Description" }, { DaxLexer.ISHIDDEN, "IsHidden" }
        };

        public ObjectType ObjectType { get; internal set; }
        /// <summary>Null for a table.</summary>
        public string TableName { get; internal set; }
        public string Name { get; internal set; }
        public DaxBaseNode Expression => children[0];
        /// <summary>The property items by property name; each node covers "Name = value".</summary>
        public Dictionary<string, DdlObjectPropertyNode> Properties { get; } = new Dictionary<string, DdlObjectPropertyNode>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>", Name = value" item of a DDL object (from the name to the value); the value is its child.</summary>
    public class DdlObjectPropertyNode : DaxBaseNode
    {
        internal string Name;
    }
}
