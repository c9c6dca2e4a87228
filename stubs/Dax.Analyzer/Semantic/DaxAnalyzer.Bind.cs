// Part of the replacement for the DAX analyzer library, written from its callers: binding the tree to the model and typing it.
using System;
using System.Collections.Generic;
using System.Linq;
using Dax.Analyzer.Ast;
using Dax.Analyzer.Parser;
using Dax.Analyzer.Util;
using Microsoft.AnalysisServices.Tabular;
using static Dax.Analyzer.Parser.DaxLexer;

namespace Dax.Analyzer
{
    internal partial class DaxAnalyzer
    {
        private static readonly HashSet<int> IntegerFunctions = new HashSet<int> { COUNT, COUNTA, COUNTAX, COUNTBLANK, COUNTROWS, COUNTX,
            DISTINCTCOUNT, DISTINCTCOUNTNOBLANK, LEN, YEAR, MONTH, DAY, HOUR, MINUTE, SECOND, WEEKDAY, WEEKNUM, QUARTER, RANKX, INT, FIND, SEARCH, DATEDIFF };
        private static readonly Dictionary<int, DataType> TypeKeywords = new Dictionary<int, DataType> { { INTEGER, DataType.Int64 },
            { DOUBLE, DataType.Double }, { STRING_TYPE, DataType.String }, { BOOLEAN_TYPE, DataType.Boolean }, { CURRENCY, DataType.Decimal }, { DATETIME_TYPE, DataType.DateTime } };

        private readonly IDependencyResolver resolver;
        private readonly List<DaxBaseNode> declarations = new List<DaxBaseNode>();
        private readonly HashSet<DaxBaseNode> bound = new HashSet<DaxBaseNode>();
        private Table homeTable;

        internal SemanticAnalysis Run(DaxscillaEditor.DaxEditMode mode, Table measureTable, EvaluationContext context)
        {
            DaxBaseNode root = null;
            try
            {
                root = mode == DaxscillaEditor.DaxEditMode.Query ? ParseQuery() : mode == DaxscillaEditor.DaxEditMode.DDL ? (DaxBaseNode)ParseDdl() : ParseObject();
                foreach (var message in messages)
                    AstHelper.GetNodeAtPos(root, message.FromChar).ownError = true;
                declarations.AddRange(root.Children.Where(c => Kind(c) != null));
                homeTable = measureTable;
                Bind(root, context ?? EvaluationContext.Empty);
            }
            catch (Exception e)
            {
                messages.Add(new DaxMessage(MessageType.Error, "The analysis failed: " + e.Message, 0, text.Length));
            }
            return new SemanticAnalysis(root ?? new UnknownNode { ToChar = text.Length - 1 }, messages);
        }

        private static ObjectType? Kind(DaxBaseNode d) =>
            d is MeasureDeclarationNode ? ObjectType.Measure : d is ColumnDeclarationNode ? ObjectType.Column : d is TableDeclarationNode ? ObjectType.Table : (d as DdlObjectNode)?.ObjectType;

        private static string DeclaredTable(DaxBaseNode d) => (d as MeasureDeclarationNode)?.TableName ?? (d as ColumnDeclarationNode)?.TableName ?? (d as DdlObjectNode)?.TableName;

        private static string DeclaredName(DaxBaseNode d) =>
            (d as MeasureDeclarationNode)?.MeasureName ?? (d as ColumnDeclarationNode)?.ColumnName ?? (d as TableDeclarationNode)?.TableName ?? (d as DdlObjectNode)?.Name;

        private DaxResult Error(DaxBaseNode node, string message, int from = -1, int to = -1)
        {
            node.ownError = true;
            from = from < 0 ? node.FromChar : from;
            to = to < 0 ? node.ToChar : to;
            messages.Add(new DaxMessage(MessageType.Error, message, from, Math.Max(to - from + 1, 0)));
            return DaxResult.Unknown;
        }

        private void BindChildren(DaxBaseNode node, EvaluationContext context) => node.children.ForEach(c => Bind(c, context));

        private void Bind(DaxBaseNode node, EvaluationContext context)
        {
            node.EvaluationContext = context;
            switch (node)
            {
                case LiteralNode literal:
                    node.Result = DaxResult.Scalar(
                        literal.TokenType == NUMBER ? (literal.Value.All(char.IsDigit) ? DataType.Int64 : DataType.Decimal)
                        : literal.TokenType == STRING ? DataType.String
                        : literal.TokenType == DATETIME ? DataType.DateTime
                        : literal.TokenType == BOOLEAN ? DataType.Boolean
                        : DataType.Variant);
                    break;
                case ParenthesisNode _:
                    BindChildren(node, context);
                    node.Result = node.children.Count == 1 ? node.children[0].Result : DaxResult.Scalar(DataType.Variant);
                    break;
                case TableConstructorNode _:
                    BindChildren(node, context);
                    var row = node.children.FirstOrDefault();
                    var cells = row is ParenthesisNode || row is TableConstructorNode ? row.children : node.children.Take(1).ToList();
                    node.Result = DaxResult.Table(cells.Select((c, i) =>
                        new DaxColumn("", cells.Count > 1 ? "Value" + (i + 1) : "Value", c.Result.DataType) { IsExtensionColumn = true }));
                    break;
                case UnaryNode unary:
                    BindChildren(node, context);
                    node.Result = unary.OperatorToken == NOT ? DaxResult.Scalar(DataType.Boolean) : unary.Operand.Result;
                    break;
                case BinaryNode binary:
                    BindChildren(node, context);
                    node.Result = DaxResult.Scalar(BinaryType(binary));
                    break;
                case FunctionNode function:
                    BindFunction(function, context);
                    break;
                case TableRefNode table:
                    node.Result = TableResult(table.TableName)
                        ?? Error(node, table.MaybeVariable ? $"Cannot find table or variable '{table.TableName}'." : $"Cannot find table '{table.TableName}'.");
                    break;
                case ColumnRefNode column:
                    BindColumn(column, context);
                    break;
                case MeasureRefNode measure:
                    BindMeasure(measure);
                    break;
                case VariableRefNode variable:
                    node.Result = variable.Variable.Result;
                    break;
                case EvaluateNode evaluate:
                    Bind(evaluate.Expression, context);
                    node.Result = evaluate.Expression.Result;
                    // ORDER BY and START AT see the columns of the evaluated table.
                    node.children.Skip(1).ToList().ForEach(c => Bind(c, context.With(node.Result)));
                    break;
                case UnknownNode _:
                    break;
                default:
                    if (Kind(node) != null)
                    {
                        BindDeclaration(node);
                        break;
                    }
                    // Query, DDL script, VAR blocks and declarations, DDL properties.
                    node.children.ForEach(c => { if (Kind(c) != null) BindDeclaration(c); else Bind(c, context); });
                    node.Result = node.children.LastOrDefault()?.Result ?? DaxResult.Unknown;
                    break;
            }
        }

        /// <summary>Binds a definition of the text once, on first use or in source order.</summary>
        private void BindDeclaration(DaxBaseNode declaration)
        {
            if (!bound.Add(declaration))
                return;
            var kind = Kind(declaration);
            var tableName = DeclaredTable(declaration);
            var table = tableName == null ? null : model?.Tables.Find(tableName);
            var expression = declaration.children[0];
            if (tableName != null && table == null && (kind == ObjectType.Measure || !declaredTables.Contains(tableName)))
                Error(declaration, $"Cannot find table '{tableName}'.", declaration.FromChar, expression.FromChar - 1);
            var outerHome = homeTable;
            homeTable = table;
            // A calculated column is evaluated for each row of its table.
            var rowTable = kind == ObjectType.Column ? TableResult(tableName) : null;
            Bind(expression, rowTable == null ? EvaluationContext.Empty : EvaluationContext.Empty.With(rowTable));
            homeTable = outerHome;
            declaration.Result = expression.Result;
            declaration.children.Skip(1).ToList().ForEach(c => Bind(c, EvaluationContext.Empty));
            if (declaration is TableDeclarationNode tableDeclaration)
                tableDeclaration.Columns = TableResult(tableDeclaration.TableName).Columns;
        }

        /// <summary>The columns of a model table (with the columns the text adds to it) or of a table the text defines; null when there is none.</summary>
        private DaxResult TableResult(string name)
        {
            var table = model?.Tables.Find(name);
            if (table != null)
            {
                var added = declarations.Where(d => Kind(d) == ObjectType.Column && DeclaredTable(d).EqualsI(name)).Select(d =>
                {
                    BindDeclaration(d);
                    return new DaxColumn(table.Name, DeclaredName(d), d.children[0].Result.DataType) { IsQueryScopedColumn = true };
                });
                return DaxResult.Table(table.Columns.Where(c => c.Type != ColumnType.RowNumber).Select(c => new DaxColumn(c)).Concat(added.ToList()));
            }
            var declaration = declarations.FirstOrDefault(d => Kind(d) == ObjectType.Table && DeclaredName(d).EqualsI(name));
            if (declaration == null)
                return null;
            BindDeclaration(declaration);
            return DaxResult.Table(declaration.children[0].Result.Columns.Select(c => new DaxColumn(name, c.Name, c.DataType) { IsQueryScopedColumn = true }));
        }

        private void BindColumn(ColumnRefNode node, EvaluationContext context)
        {
            var name = node.ColumnName;
            string error;
            if (node.TableName != null)
            {
                var table = TableResult(node.TableName);
                node.Column = table?.Columns.FindFirst(name);
                error = table == null ? $"Cannot find table '{node.TableName}'." : $"Cannot find column [{name}] in table '{node.TableName}'.";
            }
            else
            {
                // Row contexts from the innermost out, then the table argument of the enclosing
                // function (SUMMARIZE(T, [C])), then the home table of the measure.
                var first = node.Parent is FunctionNode f && f.children[0] != node ? f.children[0].Result : null;
                node.Column = context.ActiveRowContexts.Reverse().Select(r => r.Iterator.Columns.FindFirst(name)).FirstOrDefault(c => c != null)
                    ?? first?.Columns.FindFirst(name)
                    ?? (homeTable == null ? null : TableResult(homeTable.Name).Columns.FindFirst(name));
                error = $"Cannot find column or measure [{name}].";
            }
            node.Result = node.Column == null ? Error(node, error) : DaxResult.Scalar(node.Column.DataType);
        }

        private void BindMeasure(MeasureRefNode node)
        {
            var name = node.MeasureName;
            node.Measure = (node.TableName == null ? null : model?.Tables.Find(node.TableName)?.Measures.Find(name))
                ?? model?.Tables.Select(t => t.Measures.Find(name)).FirstOrDefault(m => m != null);
            node.DeclarationNode = declarations.FirstOrDefault(d => Kind(d) == ObjectType.Measure && DeclaredName(d).EqualsI(name));
            if (node.DeclarationNode != null)
                BindDeclaration(node.DeclarationNode);
            node.Result = node.DeclarationNode?.children[0].Result ?? (node.Measure == null ? DaxResult.Unknown : resolver.GetMeasureResult(node.Measure));
            if (node.TableName != null && TableResult(node.TableName) == null)
                Error(node, $"Cannot find table '{node.TableName}'.");
        }

        /// <summary>The catalogue parameter for argument i, repeating the run of repeatable parameters.</summary>
        private static ParameterMetadata Parameter(FunctionMetadata function, int i)
        {
            var parameters = function?.Parameters ?? new ParameterMetadata[0];
            var first = Array.FindIndex(parameters, p => p.Repeatable);
            if (i < parameters.Length && (first < 0 || i < first))
                return parameters[i];
            if (first < 0)
                return null;
            return parameters[first + (i - first) % (Array.FindLastIndex(parameters, p => p.Repeatable) - first + 1)];
        }

        private void BindFunction(FunctionNode node, EvaluationContext context)
        {
            var function = node.Metadata;
            var args = node.children;
            if (function == null && !DaxParserHelper.IsFunction(node.FunctionToken) && node.FunctionToken != BOOLEAN)
                Error(node, $"Unknown function '{node.FunctionName}'.", node.FromChar, node.NameToChar);
            if (function != null)
            {
                var min = function.Parameters.Count(p => !p.Optional);
                var max = function.HasRepeatableParameters ? int.MaxValue : function.Parameters.Length;
                if (args.Count < min)
                    Error(node, $"Function {node.FunctionName} needs at least {min} argument(s), but {args.Count} were given.", node.FromChar, node.NameToChar);
                else if (args.Count > max)
                    Error(args[max], $"Function {node.FunctionName} takes at most {max} argument(s), but {args.Count} were given.");
                // The only warnings: a function the catalogue flags as not recommended or deprecated.
                if (function.NotRecommended || function.Deprecated)
                    messages.Add(new DaxMessage(MessageType.Warning, $"{function.Name} is {(function.Deprecated ? "deprecated" : "not recommended")}.",
                        node.FromChar, node.NameToChar - node.FromChar + 1));
            }
            var iterator = -1;
            for (var i = 0; i < args.Count; i++)
            {
                var parameter = Parameter(function, i);
                // Parameters marked as row context are evaluated for each row of the iterated table.
                Bind(args[i], parameter?.RowContext == true && iterator >= 0 && args[iterator].Result.IsTable ? context.With(args[iterator].Result) : context);
                if (parameter?.Iterator == true && iterator < 0)
                    iterator = i;
                if (args[i] is UnknownNode && args[i].ToChar < args[i].FromChar && parameter?.Optional != true)
                    Error(args[i], "Syntax error: an argument is missing.", args[i].FromChar, args[i].FromChar);
                if (parameter != null && parameter.Type.HasAnyFlag(ParamType.FilterExpression) && args[i].Result.IsScalar)
                    ApplyScalarRule(args[i]);
            }
            for (var i = 0; i < args.Count; i++)
            {
                if (args[i] is ColumnNameNode name)
                    name.Column = new DaxColumn("", name.Value, i + 1 < args.Count ? args[i + 1].Result.DataType : DataType.Unknown) { IsExtensionColumn = true, ExtensionColumnName = name };
            }
            node.Result = FunctionResult(node);
        }

        /// <summary>A scalar filter predicate: the rule spans its operators and names the model columns it uses.</summary>
        private static void ApplyScalarRule(DaxBaseNode predicate)
        {
            var region = new List<DaxBaseNode>();
            void Collect(DaxBaseNode n)
            {
                region.Add(n);
                if (n is BinaryNode || n is UnaryNode || n is ParenthesisNode)
                    n.children.ForEach(Collect);
            }
            Collect(predicate);
            var rule = new EvaluationRule
            {
                Type = EvaluationRuleType.Scalar,
                ScalarPredicateColumns = region.OfType<ColumnRefNode>().Select(c => c.Column?.TomColumn).Where(c => c != null).Distinct().ToList()
            };
            region.ForEach(n => n.EvaluationRule = rule);
        }

        private static DaxResult FunctionResult(FunctionNode node)
        {
            var args = node.children;
            if (node.FunctionToken == BOOLEAN)
                return DaxResult.Scalar(DataType.Boolean);
            switch (node.Metadata?.Returns)
            {
                case null:
                    return DaxResult.Unknown;
                case ReturnValue.Table:
                    return DaxResult.Table(TableColumns(node));
                case ReturnValue.Numeric:
                    return DaxResult.Scalar(IntegerFunctions.Contains(node.FunctionToken) ? DataType.Int64 : DataType.Decimal);
                case ReturnValue.String:
                    return DaxResult.Scalar(DataType.String);
                case ReturnValue.Date:
                    return DaxResult.Scalar(DataType.DateTime);
                case ReturnValue.Boolean:
                    return DaxResult.Scalar(DataType.Boolean);
            }
            // Variant: the type of the value returned (IF, SWITCH) or of the first argument (MAX, CALCULATE, SELECTEDVALUE).
            var k = node.FunctionToken == IF ? 1 : node.FunctionToken == SWITCH ? 2 : 0;
            return DaxResult.Scalar(k < args.Count && args[k].Result.IsScalar && args[k].Result.DataType != DataType.Unknown ? args[k].Result.DataType : DataType.Variant);
        }

        private static IEnumerable<DaxColumn> TableColumns(FunctionNode node)
        {
            var args = node.children;
            var added = args.OfType<ColumnNameNode>().Select(c => c.Column);
            var firstTable = args.FirstOrDefault(a => a.Result.IsTable);
            switch (node.FunctionToken)
            {
                case ADDCOLUMNS:
                    return (firstTable?.Result.Columns ?? new DaxColumnList()).Concat(added);
                case SELECTCOLUMNS:
                case ROW:
                    return added;
                case SUMMARIZE:
                case SUMMARIZECOLUMNS:
                case GROUPBY:
                    return args.SelectMany(a => a is FunctionNode f && (f.FunctionToken == ROLLUP || f.FunctionToken == ROLLUPGROUP || f.FunctionToken == ROLLUPADDISSUBTOTAL) ? f.children : new List<DaxBaseNode> { a })
                        .OfType<ColumnRefNode>().Select(c => c.Column).Where(c => c != null).Concat(added);
                case DATATABLE:
                    return Enumerable.Range(0, Math.Max(args.Count - 1, 0) / 2).Select(i => new DaxColumn("", (args[2 * i] as LiteralNode)?.Value ?? "",
                        TypeKeywords.TryGetValue((args[2 * i + 1] as LiteralNode)?.TokenType ?? 0, out var type) ? type : DataType.Variant) { IsExtensionColumn = true });
                case CROSSJOIN:
                case GENERATE:
                case GENERATEALL:
                case NATURALINNERJOIN:
                case NATURALLEFTOUTERJOIN:
                    return args.Where(a => a.Result.IsTable).SelectMany(a => a.Result.Columns);
            }
            return firstTable?.Result.Columns ?? args.OfType<ColumnRefNode>().Select(c => c.Column).Where(c => c != null);
        }

        private static DataType BinaryType(BinaryNode node)
        {
            var op = node.Operator;
            if (op == DaxOperator.Concatenate)
                return DataType.String;
            if (op < DaxOperator.Concatenate || op == DaxOperator.In)
                return DataType.Boolean;
            DataType left = node.Left.Result.DataType, right = node.Right.Result.DataType;
            if ((op == DaxOperator.Add || op == DaxOperator.Subtract) && (left == DataType.DateTime || right == DataType.DateTime))
                return DataType.DateTime;
            if (op == DaxOperator.Divide || op == DaxOperator.Power || left == DataType.Double || right == DataType.Double)
                return DataType.Double;
            return left == DataType.Int64 && right == DataType.Int64 ? DataType.Int64 : DataType.Decimal;
        }
    }
}
