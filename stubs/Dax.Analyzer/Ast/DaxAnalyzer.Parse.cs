// Part of the replacement for the DAX analyzer library, written from its callers: the recursive-descent parser.
using System.Collections.Generic;
using System.Linq;
using Antlr4.Runtime;
using Dax.Analyzer.Ast;
using Dax.Analyzer.Internal;
using Dax.Analyzer.Parser;
using Dax.Analyzer.Util;
using Microsoft.AnalysisServices.Tabular;
using static Dax.Analyzer.Parser.DaxLexer;

namespace Dax.Analyzer
{
    /// <summary>
    /// Parses DAX text (object expression, query or DDL script) into a tree, then binds it to the model
    /// and the text's own definitions. Problems become messages; nothing throws.
    /// </summary>
    internal partial class DaxAnalyzer
    {
        // Binary operators by precedence, lowest first; null marks a prefix level (NOT, then the sign).
        private static readonly int[][] Levels =
        {
            new[] { OR }, new[] { AND }, null, new[] { EQUAL, EQUALEQUAL, NOTEQUAL, LT, GT, LE, GE, IN },
            new[] { AMP }, new[] { PLUS, MINUS }, new[] { STAR, DIV }, null, new[] { POW }
        };
        private static readonly int[] Structural = { MEASURE, COLUMN, TABLE, DEFINE, EVALUATE, ORDER, BY, START, AT, RETURN, VAR };

        private readonly Model model;
        private readonly string text;
        private readonly List<IToken> tokens;
        private int pos;
        private readonly List<DaxMessage> messages = new List<DaxMessage>();
        private readonly List<DaxVariable> scope = new List<DaxVariable>();
        private readonly HashSet<string> measureNames = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> declaredColumns = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> declaredTables = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        internal DaxAnalyzer(Model model, string text, DaxLocale locale, IDependencyResolver resolver)
        {
            this.model = model;
            this.text = text ?? "";
            this.resolver = resolver ?? TomOnlyDependencyResolver.Instance;
            tokens = AstHelper.Tokenize(this.text, locale ?? DaxLocale.USEnglish, false);
            tokens.RemoveAll(t => t.Type == WS || t.IsComment() || t.Type == Eof);
            measureNames.UnionWith(model?.Tables.SelectMany(t => t.Measures).Select(m => m.Name) ?? new string[0]);
            // The text's own definitions decide below whether [X] is a measure or a column.
            for (var i = 0; i + 1 < tokens.Count; i++)
            {
                if (tokens[i].Type == TABLE)
                {
                    declaredTables.Add(tokens[i + 1].Text);
                }
                else if ((tokens[i].Type == MEASURE || tokens[i].Type == COLUMN) && i + 2 < tokens.Count && tokens[i + 2].Type == BRACKETED_IDENTIFIER)
                {
                    if (tokens[i].Type == MEASURE)
                        measureNames.Add(tokens[i + 2].Text);
                    else
                        declaredColumns.Add(tokens[i + 1].Text + "[" + tokens[i + 2].Text);
                }
            }
        }

        private IToken Tok => pos < tokens.Count ? tokens[pos] : DaxParserHelper.NotFoundToken.Instance;
        private int TypeAt(int offset) => pos + offset < tokens.Count ? tokens[pos + offset].Type : Eof;
        private bool AtEnd => pos >= tokens.Count;
        private bool Is(int type) => Tok.Type == type;
        private IToken Next() => tokens[pos++];

        private bool Accept(int type)
        {
            if (!Is(type))
                return false;
            pos++;
            return true;
        }

        private void Expect(int type, string what)
        {
            if (!Accept(type))
                SyntaxError(what);
        }

        private void SyntaxError(string expected)
        {
            var t = AtEnd ? tokens.LastOrDefault() : Tok;
            var found = AtEnd ? "the end of the text" : "'" + text.Substring(t.StartIndex, t.StopIndex - t.StartIndex + 1) + "'";
            messages.Add(new DaxMessage(MessageType.Error, $"Syntax error: {expected} expected, found {found}.", t?.StartIndex ?? text.Length, t == null ? 0 : t.StopIndex - t.StartIndex + 1));
        }

        /// <summary>Sets the node's span from <paramref name="from"/> to the end of the last token read.</summary>
        private T Span<T>(T node, int from) where T : DaxBaseNode
        {
            node.FromChar = from;
            node.ToChar = pos > 0 ? System.Math.Max(tokens[pos - 1].StopIndex, from - 1) : from - 1;
            return node;
        }

        /// <summary>An empty UnknownNode where a part is missing.</summary>
        private UnknownNode Missing()
        {
            var at = AtEnd ? text.Length : Tok.StartIndex;
            return new UnknownNode { FromChar = at, ToChar = at - 1 };
        }

        private static bool IsName(IToken t) =>
            t.Type == ID || t.Type == QUOTED_IDENTIFIER || (DaxParserHelper.IsMaybeTableRef(t) && !Structural.Contains(t.Type) && t.Type != NOT && t.Type != IN);

        private DaxBaseNode ParseObject()
        {
            var root = ParseExpression();
            if (!AtEnd)
                SyntaxError("the end of the expression");
            return root;
        }

        private QueryNode ParseQuery()
        {
            var query = new QueryNode { FromChar = 0, ToChar = text.Length - 1 };
            query.HasDefineBlock = Accept(DEFINE);
            for (var defining = query.HasDefineBlock; defining;)
            {
                switch (Tok.Type)
                {
                    case MEASURE:
                    case COLUMN:
                    case TABLE:
                        query.Add(ParseDefinition(false));
                        break;
                    case VAR:
                        query.Add(ParseVariable());
                        break;
                    default:
                        defining = false;
                        break;
                }
            }
            while (!AtEnd)
            {
                if (Is(EVALUATE))
                {
                    var from = Next().StartIndex;
                    var evaluate = query.Add(new EvaluateNode());
                    evaluate.Add(ParseExpression());
                    if (Accept(ORDER))
                    {
                        Expect(BY, "BY");
                        do
                        {
                            evaluate.Add(ParseExpression());
                            if (Is(ASC) || Is(DESC))
                                pos++;
                        }
                        while (Accept(COMMA));
                    }
                    if (Accept(START))
                    {
                        Expect(AT, "AT");
                        do evaluate.Add(ParseExpression()); while (Accept(COMMA));
                    }
                    Span(evaluate, from);
                }
                else
                {
                    SyntaxError("EVALUATE");
                    while (!AtEnd && !Is(EVALUATE))
                        pos++;
                }
            }
            return query;
        }

        private DdlNode ParseDdl()
        {
            var ddl = new DdlNode { FromChar = 0, ToChar = text.Length - 1 };
            while (!AtEnd)
            {
                if (Is(MEASURE) || Is(COLUMN) || Is(TABLE))
                {
                    ddl.Add(ParseDefinition(true));
                }
                else
                {
                    SyntaxError("MEASURE, COLUMN or TABLE");
                    while (!AtEnd && !Is(MEASURE) && !Is(COLUMN) && !Is(TABLE))
                        pos++;
                }
            }
            return ddl;
        }

        /// <summary>"MEASURE T[M] = e", "COLUMN T[C] = e" or "TABLE T = e"; DDL objects also take ", Property = value" items.</summary>
        private DaxBaseNode ParseDefinition(bool ddl)
        {
            var keyword = Next();
            string table = null, name;
            if (keyword.Type == TABLE)
            {
                name = ReadName();
            }
            else
            {
                table = ReadName();
                name = Is(BRACKETED_IDENTIFIER) ? Next().Text : null;
                if (name == null)
                    SyntaxError("[name]");
            }
            Expect(EQUAL, "'='");
            var kind = keyword.Type == MEASURE ? ObjectType.Measure : keyword.Type == COLUMN ? ObjectType.Column : ObjectType.Table;
            DaxBaseNode node =
                ddl ? new DdlObjectNode { ObjectType = kind, TableName = table, Name = name ?? "" }
                : kind == ObjectType.Measure ? new MeasureDeclarationNode { TableName = table, MeasureName = name ?? "", Table = model?.Tables.Find(table) }
                : kind == ObjectType.Column ? new ColumnDeclarationNode { TableName = table, ColumnName = name ?? "", Table = model?.Tables.Find(table) }
                : (DaxBaseNode)new TableDeclarationNode { TableName = name };
            node.Add(ParseExpression());
            while (ddl && Accept(COMMA))
            {
                var from = Tok.StartIndex;
                var property = node.Add(new DdlObjectPropertyNode());
                if (DaxParserHelper.IsProperty(Tok))
                {
                    property.Name = Next().Text;
                    Expect(EQUAL, "'='");
                    property.Add(ParseExpression());
                    ((DdlObjectNode)node).Properties[property.Name] = property;
                }
                else
                {
                    SyntaxError("a property name");
                    if (!AtEnd && !Structural.Contains(Tok.Type))
                        pos++;
                }
                Span(property, from);
            }
            return Span(node, keyword.StartIndex);
        }

        private string ReadName()
        {
            if (IsName(Tok))
                return Next().Text;
            SyntaxError("a name");
            return "";
        }

        private DaxBaseNode ParseExpression() => Is(VAR) ? ParseVariableBlock() : ParseLevel(0);

        private DaxBaseNode ParseVariableBlock()
        {
            var from = Tok.StartIndex;
            var block = new VariableDeclarationBlockNode();
            var outerScope = scope.Count;
            while (Is(VAR))
                block.Add(ParseVariable());
            if (Accept(RETURN))
            {
                block.Add(ParseExpression());
            }
            else
            {
                SyntaxError("RETURN");
                block.Add(Missing());
            }
            scope.RemoveRange(outerScope, scope.Count - outerScope);
            return Span(block, from);
        }

        private VariableDeclarationNode ParseVariable()
        {
            var from = Next().StartIndex;
            var declaration = new VariableDeclarationNode { NameFromChar = Tok.StartIndex };
            var name = "";
            if (Is(ID))
                name = Next().Text;
            else
                SyntaxError("a variable name");
            Expect(EQUAL, "'='");
            declaration.Variable = new DaxVariable(name, declaration.Add(ParseExpression()));
            scope.Add(declaration.Variable);
            return Span(declaration, from);
        }

        private DaxBaseNode ParseLevel(int level)
        {
            if (level == Levels.Length)
                return ParsePrimary();
            var from = Tok.StartIndex;
            if (Levels[level] == null)
            {
                if (level == 2 ? !Is(NOT) : !Is(PLUS) && !Is(MINUS))
                    return ParseLevel(level + 1);
                var unary = new UnaryNode { OperatorToken = Next().Type };
                unary.Add(ParseLevel(level));
                return Span(unary, from);
            }
            var left = ParseLevel(level + 1);
            while (Levels[level].Contains(Tok.Type))
            {
                var binary = new BinaryNode { OperatorToken = Next().Type };
                binary.Add(left);
                // The exponent may carry a sign: 2^-1.
                binary.Add(ParseLevel(level == Levels.Length - 1 ? level - 1 : level + 1));
                left = Span(binary, left.FromChar);
            }
            return left;
        }

        private DaxBaseNode ParsePrimary()
        {
            var t = Tok;
            var from = t.StartIndex;
            switch (t.Type)
            {
                case NUMBER:
                case STRING:
                case DATETIME:
                    pos++;
                    return Span(new LiteralNode { Value = t.Text, TokenType = t.Type }, from);
                case BOOLEAN when TypeAt(1) != LPAREN:
                    pos++;
                    return Span(new LiteralNode { Value = t.Text, TokenType = t.Type }, from);
                case NOT:
                    pos++;
                    var not = new UnaryNode { OperatorToken = NOT };
                    not.Add(ParseLevel(2));
                    return Span(not, from);
                case LPAREN:
                case LBRACKET:
                    pos++;
                    var list = t.Type == LPAREN ? (DaxBaseNode)new ParenthesisNode() : new TableConstructorNode();
                    if (t.Type == LPAREN || !Is(RBRACKET))
                    {
                        do list.Add(Is(COMMA) ? (DaxBaseNode)Missing() : ParseExpression()); while (Accept(COMMA));
                    }
                    Expect(t.Type == LPAREN ? RPAREN : RBRACKET, t.Type == LPAREN ? "')'" : "'}'");
                    return Span(list, from);
                case BRACKETED_IDENTIFIER:
                    return ParseReference(null);
            }
            if (t.Type == BOOLEAN || (TypeAt(1) == LPAREN && (t.IsFunction() || t.Type == ID)))
                return ParseCall();
            if (IsName(t))
            {
                if (TypeAt(1) == BRACKETED_IDENTIFIER)
                {
                    pos++;
                    return ParseReference(t);
                }
                pos++;
                var variable = t.Type == ID ? scope.LastOrDefault(v => v.Name.EqualsI(t.Text)) : null;
                if (variable != null)
                    return Span(new VariableRefNode { Variable = variable }, from);
                if (t.Type == ID || t.Type == QUOTED_IDENTIFIER || model?.Tables.Find(t.Text) != null || declaredTables.Contains(t.Text))
                    return Span(new TableRefNode { TableName = t.Text, MaybeVariable = t.Type == ID }, from);
                // A keyword argument such as DESC, INTEGER or MONTH.
                return Span(new LiteralNode { Value = t.Text, TokenType = t.Type }, from);
            }
            SyntaxError("an expression");
            if (AtEnd || Structural.Contains(t.Type) || t.Type == COMMA || t.Type == RPAREN || t.Type == RBRACKET)
                return Missing();
            pos++;
            return Span(new UnknownNode(), from);
        }

        /// <summary>"[X]" or "T[X]": a measure when a measure of that name exists and T has no such column.</summary>
        private DaxBaseNode ParseReference(IToken table)
        {
            var from = table?.StartIndex ?? Tok.StartIndex;
            var name = Next();
            var tableName = table?.Text;
            var isColumn = tableName != null && (model?.Tables.Find(tableName)?.Columns.ContainsName(name.Text) == true
                || declaredColumns.Contains(tableName + "[" + name.Text) || declaredTables.Contains(tableName));
            if (!isColumn && measureNames.Contains(name.Text))
                return Span(new MeasureRefNode { TableName = tableName, MeasureName = name.Text }, from);
            // A column variation: T[C].[V]; typed after the dot, the auto-complete placeholder reads as ".123".
            if (Is(DOT) || (Is(NUMBER) && Tok.StartIndex == name.StopIndex + 1 && text[Tok.StartIndex] == '.'))
            {
                pos++;
                Accept(BRACKETED_IDENTIFIER);
            }
            return Span(new ColumnRefNode { TableName = tableName, ColumnName = name.Text, NameFromChar = name.StartIndex, NameToChar = name.StopIndex }, from);
        }

        private DaxBaseNode ParseCall()
        {
            var name = Next();
            pos++;
            var function = name.Type == DATATABLE ? new DataTableNode()
                : name.Type == KEEPFILTERS ? new KeepFiltersNode()
                : name.Type == CROSSFILTER ? new CrossFilterNode()
                : new FunctionNode();
            DaxMetadata.Functions.TryGetValue(name.Type, out function.Metadata);
            function.FunctionName = function.Metadata?.Name ?? (name.Type == ID ? name.Text : name.Text.ToUpperInvariant());
            function.FunctionToken = name.Type;
            function.NameToChar = name.StopIndex;
            var args = new List<DaxBaseNode>();
            if (!Is(RPAREN))
            {
                do args.Add(Is(COMMA) || Is(RPAREN) ? Missing() : ParseExpression()); while (Accept(COMMA));
            }
            Expect(RPAREN, "')'");
            // The "Name" arguments that create extension columns: ADDCOLUMNS and SELECTCOLUMNS from the
            // second argument, ROW from the first, the grouping functions from the first string.
            var first = name.Type == ADDCOLUMNS || name.Type == SELECTCOLUMNS ? 1 : name.Type == ROW ? 0
                : name.Type == SUMMARIZE || name.Type == SUMMARIZECOLUMNS || name.Type == GROUPBY ? args.FindIndex(a => (a as LiteralNode)?.TokenType == STRING)
                : -1;
            for (var i = first; first >= 0 && i < args.Count; i += 2)
            {
                if (args[i] is LiteralNode literal && literal.TokenType == STRING)
                    args[i] = new ColumnNameNode { Value = literal.Value, TokenType = STRING, FromChar = literal.FromChar, ToChar = literal.ToChar };
            }
            args.ForEach(a => function.Add(a));
            return Span(function, name.StartIndex);
        }
    }
}
