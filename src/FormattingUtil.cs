/*
 * Reformats DAX text in an editor in two ways: a whole-document layout pass, and small fixes
 * applied as the user types. It also builds quoted table and column references. FormatDocument
 * runs semantic analysis and hands the tree to the recursive GetFormattedText, which lays out
 * nodes by measured width and falls back to GetFormattedLine for token runs that stay on one line.
 * ApplyAutoFormat reacts to the character just typed: it first fixes casing and qualifiers, then
 * reflows bracket pairs on close and sets indentation on newline or space. Several steps call
 * Tokenize after editing, so that later token lookups see the new text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Antlr4.Runtime;
using Antlr4.Runtime.Misc;
using Dax.Analyzer;
using Dax.Analyzer.Ast;
using Dax.Analyzer.Internal;
using Dax.Analyzer.Parser;
using Dax.Analyzer.Util;
using DaxscillaEditor.Configuration;
using DaxscillaEditor.Contracts;
using DaxscillaEditor.Utilities;

namespace DaxscillaEditor
{
    internal static class FormattingUtil
    {
        /// <summary>
        /// Line width budgets that FormatDocument passes to GetFormattedText: the short one when
        /// shortLines is true, the long one otherwise.
        /// </summary>
        public const int ShortLinesMaxChars = 30;
        public const int LongLinesMaxChars = 60;

        // token types of the DAX lexer
        private const int TokenAddColumns = 10;
        private const int TokenConvert = 53;
        private const int TokenDataTable = 69;
        private const int TokenGroupBy = 116;
        private const int TokenRow = 227;
        private const int TokenSelectColumns = 232;
        private const int TokenSummarize = 252;
        private const int TokenSummarizeColumns = 253;
        private const int TokenSwitch = 255;
        private const int TokenType = 348;
        private const int TokenDefine = 361;
        private const int TokenVar = 362;
        private const int TokenMeasure = 352;
        private const int TokenValue = 373;
        private const int TokenDateTimeConstant = 398;
        private const int TokenTableNameQuoted = 402;
        private const int TokenColumnName = 403;
        private const int TokenTableOrVariable = 404;
        private const int TokenOpenCurly = 405;
        private const int TokenCloseCurly = 406;
        private const int TokenOpenParens = 407;
        private const int TokenCloseParens = 408;
        private const int TokenComma = 409;
        private const int TokenAssign = 418;
        private const int TokenDot = 427;

        /// <summary>
        /// Turns a column count of indentation into text. With tabs, whole indent widths become
        /// tabs and the remainder becomes spaces, e.g. 10 columns at width 4 give two tabs and two
        /// spaces. Without tabs it is plain spaces. indentWidth must not be zero when useTabs is
        /// set, since it is a divisor.
        /// </summary>
        public static string IndentString(int indentation, bool useTabs, int indentWidth)
        {
            if (useTabs)
            {
                return new string('\t', indentation / indentWidth) + new string(' ', indentation % indentWidth);
            }
            return new string(' ', indentation);
        }

        public static string IndentString(int indentation, IDaxFormattingOptions options)
        {
            return IndentString(indentation, options.UseTabs, options.IndentWidth);
        }

        /// <summary>
        /// True for the column part of Table[Column], where the column name token directly follows
        /// a quoted or unquoted table name; GetFormattedLine uses it to put no space between the
        /// two.
        /// </summary>
        private static bool IsFullyQualifiedColumn(IToken current, IToken lastNonWs)
        {
            return current.Type == TokenColumnName && (lastNonWs.Type == TokenTableNameQuoted || lastNonWs.Type == TokenTableOrVariable);
        }

        /// <summary>
        /// Lays out a semantic tree node recursively and returns its text. Every result starts with
        /// the indentation of indentLevel. A caller that lays out a child at indentLevel + 1 and
        /// wants it inline therefore strips exactly nextLevelIndentLength characters with
        /// Substring. Line breaks are chosen by comparing estimated lengths, without indentation,
        /// against maxCharsPerLine. Node kinds without their own branch are printed from their
        /// token range as one line.
        /// </summary>
        public static string GetFormattedText(DaxBaseNode node, IReadOnlyList<IToken> tokens, IDaxFormattingOptions options, int maxCharsPerLine, int indentLevel = 0)
        {
            // With tabs one level is one tab character, otherwise IndentWidth spaces, so the
            // indent lengths below count characters, not visual columns.
            var indentString = options.UseTabs ? new string('\t', indentLevel) : new string(' ', options.IndentWidth * indentLevel);
            var nextLevelIndentString = options.UseTabs ? new string('\t', indentLevel + 1) : new string(' ', options.IndentWidth * (indentLevel + 1));
            var nextLevelIndentLength = nextLevelIndentString.Length;

            if (node is QueryNode query)
            {
                var definitions = "";

                // A DEFINE block is emitted only when the query has some child that is not an
                // EvaluateNode; definitions are taken only up to the first EvaluateNode and
                // printed at level 1.
                if (query.Children.Any(c => !(c is EvaluateNode)))
                {
                    definitions = "DEFINE\n" +
                           string.Join("\n",
                               query.Children
                                   .TakeWhile(c => !(c is EvaluateNode))
                                   .Select(n => GetFormattedText(n, tokens, options, maxCharsPerLine, indentLevel: 1))) +
                           "\n\n";
                }

                // EVALUATE statements are separated by a blank line, each with its expression
                // printed at level 1 under the keyword.
                return definitions +
                       string.Join("\n\n",
                           query.EvaluateStatements.Select(es => "EVALUATE\n" +
                           GetFormattedText(es.Expression, tokens, options, maxCharsPerLine, indentLevel: 1) +
                           // ORDER BY and START AT follow the expression and keep their own line.
                           (es.ToChar > es.Expression.ToChar
                               ? "\n" + GetFormattedLine(tokens, options, DaxParserHelper.GetTokenIndexAtPos(tokens, es.Expression.ToChar, includeChannel1: false) + 1,
                                   DaxParserHelper.GetTokenIndexAtPos(tokens, es.ToChar, includeChannel1: false), cursorPos: 0, newCursorPos: out _)
                               : "")));
            }
            else if (node is DdlNode ddlNode)
            {
                // A DDL node prints each of its objects at level 0, separated by blank lines.
                return string.Join("\n\n",
                    ddlNode.Objects.Select(n =>
                            GetFormattedText(n, tokens, options, maxCharsPerLine)));
            }
            else if (node is DdlObjectNode ddlObject)
            {
                var expr = GetFormattedText(ddlObject.Expression, tokens, options, maxCharsPerLine, indentLevel: 1);

                // The object's header, from its first token up to the token two characters before
                // the expression, is reprinted on one line with only its spacing normalized.
                var objectRef = GetFormattedLine(tokens, options,
                        firstToken: DaxParserHelper.GetTokenIndexAtPos(tokens, node.FromChar, includeChannel1: false),
                        lastToken: DaxParserHelper.GetTokenIndexAtPos(tokens, ddlObject.Expression.FromChar - 2, includeChannel1: false),
                        cursorPos: 0, newCursorPos: out _);

                // The expression stays after the header when the estimated width of the names, the
                // expression and a fixed allowance fits the budget; otherwise it goes on the next
                // line. Properties follow, each on its own line at level 1 with a leading comma,
                // their values stripped of their own indentation.
                return objectRef +
                    ((expr.Length - nextLevelIndentLength + (ddlObject.TableName?.Length ?? 0) + ddlObject.Name.Length + 8 > maxCharsPerLine ?
                        "\n" + expr : expr)) +
                    (ddlObject.Properties.Count > 0
                    ? ("\n" + nextLevelIndentString + ", " +
                        string.Join("\n" + nextLevelIndentString + ", ",
                            ddlObject.Properties.Select(p =>
                            GetFormattedText(p.Value, tokens, options, maxCharsPerLine, indentLevel: 1).Substring(nextLevelIndentLength))))
                    : "");
            }
            else if (node is FunctionNode funcNode)
            {
                // Each argument is laid out at the next level, so each string starts with
                // nextLevelIndentString.
                var rawParams = funcNode.Children.Select(n => GetFormattedText(n, tokens, options, maxCharsPerLine, indentLevel + 1)).ToList();

                List<string> paramsText;
                // The first n arguments stay one per line, and the remaining ones are joined in
                // pairs, such as name and expression or condition and result. If the argument
                // count after n is odd, the last unpaired argument, such as the else value of
                // SWITCH, stays a single item.
                void pairParamsAfter(int n)
                {
                    paramsText = new List<string>(rawParams.Take(n));
                    // Example for SWITCH with n = 1 and arguments x, 1, "a", 2, "b", "c": x stays
                    // alone, (1, "a") and (2, "b") become pairs, and "c", left over from an odd
                    // count of five, is added alone by the check after the loop.
                    for (int i = n; i < rawParams.Count - 1; i += 2)
                    {
                        // A pair whose two argument widths, indentation removed, exceed the budget
                        // is split, and the second argument moves to the next line with one extra
                        // indent unit ahead of its own indentation. Otherwise the second argument
                        // is joined after ", " with its indentation stripped. Either way the pair
                        // keeps the first argument's indent.
                        if (rawParams[i].Length + rawParams[i + 1].Length - nextLevelIndentLength - nextLevelIndentLength >
                                maxCharsPerLine)
                        {
                            paramsText.Add(rawParams[i] + ",\n" + (options.UseTabs ? "\t" : new string(' ', options.IndentWidth)) + rawParams[i + 1]);
                        }
                        else
                        {
                            paramsText.Add(rawParams[i] + ", " + rawParams[i + 1].Substring(nextLevelIndentLength));
                        }
                    }
                    if (rawParams.Count > n && (rawParams.Count - n) % 2 == 1) { paramsText.Add(rawParams[rawParams.Count - 1]); }
                }

                // Functions whose arguments come as name and expression, or as condition and
                // result, get pairing; every other function keeps one item per argument.
                switch (funcNode.FunctionToken)
                {
                    case TokenAddColumns:
                    case TokenSelectColumns:
                    case TokenSwitch:
                        pairParamsAfter(1); break;
                    case TokenRow:
                        pairParamsAfter(0); break;
                    case TokenGroupBy:
                    case TokenSummarize:
                    case TokenSummarizeColumns:
                        // For the grouping functions, the leading arguments before the first
                        // ColumnNameNode in Args stay single and pairing starts there.
                        pairParamsAfter(funcNode.Args.TakeWhile(arg => !(arg is ColumnNameNode)).Count()); break;
                    default:
                        paramsText = rawParams; break;
                }

                // Estimated width of the items without their indentation; the separators between
                // them are not counted.
                int funcCharCountEstim = paramsText.Sum(s => s.Length - nextLevelIndentLength);
                // A function with no arguments prints as its name followed by "()" at this node's
                // indent.
                if (paramsText.Count == 0) { return indentString + funcNode.FunctionName + "()"; }
                else if (funcNode.FunctionName.Length + funcCharCountEstim <= maxCharsPerLine)
                {
                    // Fits on one line. E.g. SUM with the single argument 'T'[x] is 3 + 6 = 9
                    // characters, within a budget of 30, so it prints as SUM( 'T'[x] ), with
                    // spaces inside the parentheses and the arguments' leading indent removed.
                    return indentString + funcNode.FunctionName + "( " + string.Join(", ", paramsText.Select(p => p.Substring(nextLevelIndentLength))) + " )";
                }
                else
                {
                    // Otherwise each item goes on its own line with its next-level indent, and the
                    // closing parenthesis returns to this node's indent.
                    return indentString + funcNode.FunctionName + "(\n" + string.Join(",\n", paramsText) + "\n" + indentString + ")";
                }
            }
            else if (node is VariableDeclarationBlockNode varBlock)
            {
                // The return expression is laid out one level deeper, so that it can either sit on
                // its own line under RETURN or be stripped and appended after it.
                var expr = GetFormattedText(varBlock.ReturnExpression, tokens, options, maxCharsPerLine, indentLevel: indentLevel + 1);

                // Variables print at the block's own level, one per line. RETURN follows inline
                // when a fixed allowance plus the stripped expression fit the budget; otherwise it
                // stands on its own line with the expression below it.
                return string.Join("\n", varBlock.Variables.Select(n => GetFormattedText(n, tokens, options, maxCharsPerLine, indentLevel))) + "\n" +
                       (7 + expr.Length - nextLevelIndentLength > maxCharsPerLine
                        ? indentString + "RETURN\n" + expr
                        : indentString + "RETURN " + expr.Substring(nextLevelIndentLength));
            }
            else if (node is VariableDeclarationNode varDecl)
            {
                // The expression is laid out one level deeper. FirstOfTypeBfs searches the whole
                // expression, so a function call nested anywhere inside, not only at the top,
                // moves the expression to the lines after "=" even when it would fit.
                var expr = GetFormattedText(varDecl.VariableExpression, tokens, options, maxCharsPerLine, indentLevel: indentLevel + 1);

                // If the variable definition with its expression doesn't fit on a line or has a function
                return indentString + "VAR " + varDecl.Variable.Name +
                    (varDecl.Variable.Name.Length + 6 + expr.Length - nextLevelIndentLength <= maxCharsPerLine &&
                        varDecl.VariableExpression.FirstOfTypeBfs<FunctionNode>() == null
                        ? " = " + expr.Substring(nextLevelIndentLength)
                        : " =\n" + expr);

            }
            else if (node is BinaryNode binNode)
            {
                // The left operand keeps this node's level, while the right one is laid out one
                // level deeper so it can start a continuation line.
                var left = GetFormattedText(binNode.Left, tokens, options, maxCharsPerLine, indentLevel: indentLevel);
                var right = GetFormattedText(binNode.Right, tokens, options, maxCharsPerLine, indentLevel: indentLevel + 1);

                // The operator text is the token's literal name from the lexer vocabulary, which
                // is written inside single quotes, so the quotes are removed.
                var op = DaxLexer.DefaultVocabulary.GetLiteralName(binNode.OperatorToken).Replace("'", "");
                // Only the last line of a multi-line left operand counts toward the width; when a
                // newline is found, the measured length includes that newline character.
                int lineStartIndex = left.LastIndexOf("\n");
                int lineLength = lineStartIndex >= 0 ? left.Length - lineStartIndex : left.Length;

                // The operator stays on the same line when the last left line, the stripped right
                // operand and a small fixed allowance fit the budget. Otherwise the operator
                // begins a new line at the next level, followed by the right operand.
                return (lineLength - indentString.Length + right.Length - nextLevelIndentLength + 3 <= maxCharsPerLine
                    ? left + " " + op + " " + right.Substring(nextLevelIndentLength)
                    : left + "\n" + nextLevelIndentString + op + " " + right.Substring(nextLevelIndentLength));
            }
            else
            {
                // Leaf node: its character span is mapped to token indexes and reprinted as one
                // line at this node's indent.
                var firstToken = DaxParserHelper.GetTokenIndexAtPos(tokens, node.FromChar, includeChannel1: false);
                var lastToken = DaxParserHelper.GetTokenIndexAtPos(tokens, node.ToChar, includeChannel1: false);

                return indentString + GetFormattedLine(tokens, options, firstToken, lastToken, cursorPos: 0, newCursorPos: out _);
            }
        }

        /// <summary>
        /// Reprints tokens firstToken through lastToken, both inclusive, on one line. Whitespace
        /// tokens are dropped and spaces are added according to token kinds and the options. It
        /// also shifts cursorPos by the length change of every token that ends at or before it, so
        /// the caller can keep the cursor on the same text.
        /// </summary>
        public static string GetFormattedLine(IReadOnlyList<IToken> tokens, IDaxFormattingOptions options, int firstToken, int lastToken, int cursorPos, out int newCursorPos)
        {
            newCursorPos = 0;
            var formattedLine = "";

            // lastNonWs starts as the not-found token, so the first printed token gets no leading
            // space from the rules that test Exists.
            var lastNonWs = DaxParserHelper.NotFoundToken.Instance;
            for (int i = firstToken; i <= lastToken; i++)
            {
                // prev is the token just before, whitespace included, and is used only to measure
                // the gap before a comment.
                var prev = (i - 1 >= firstToken) ? tokens[i - 1] : DaxParserHelper.NotFoundToken.Instance;
                var token = tokens[i];

                string formattedToken;
                // Whitespace disappears; any spacing is rebuilt by the rules below.
                if (DaxParserHelper.IsWhitespace(token)) { formattedToken = ""; }
                else if (DaxParserHelper.IsComment(token))
                {
                    // A comment keeps the width of the whitespace before it, with each tab counted
                    // as one indent unit of the options. With no whitespace before it, it gets one
                    // space unless it is the first printed token.
                    int spacesCount = DaxParserHelper.IsWhitespace(prev)
                        ? prev.Text.Replace("\t", IndentString(1, options)).Length
                        : DaxParserHelper.Exists(lastNonWs) ? 1 : 0;
                    formattedToken = new string(' ', spacesCount) + token.Text;
                }
                else if (DaxParserHelper.IsOperator(token) && DaxParserHelper.Exists(lastNonWs))
                {
                    // Operators get a leading space unless they start the line; the space after
                    // them comes from the next token's own rule.
                    formattedToken = " " + token.Text;
                }
                else if (token.Type == TokenComma) { formattedToken = token.Text; }
                else if (IsOpener(token))
                {
                    var next = DaxParserHelper.GetNextNonWhitespace(tokens, i);
                    // Opening brackets get a space before them after an operator, or after a
                    // function name when SpaceAfterFunction is set. With ParenthesisSpacing they
                    // also get a space after them, except when the next token is the matching
                    // closer, so empty pairs stay "()". The following token then adds no space of
                    // its own because it follows an opener.
                    formattedToken =
                              ((options.SpaceAfterFunction && DaxParserHelper.IsFunction(lastNonWs)) ||
                              DaxParserHelper.IsOperator(lastNonWs) ? " " : "") +
                              token.Text +
                              (options.ParenthesisSpacing && !(IsAnti(next, token)) ? " " : "");
                }
                else if (IsCloser(token))
                {
                    // A closer gets a space before it only with ParenthesisSpacing, and only when
                    // it does not close a bracket that was just opened.
                    formattedToken =
                              (options.ParenthesisSpacing && !(IsAnti(lastNonWs, token)) ? " " : "") +
                              token.Text;
                }
                else if (token.Type == TokenDateTimeConstant)
                {
                    // Date-time constants are written back in the dt"..." literal form around the
                    // token text.
                    formattedToken = "dt\"" + token.Text + "\"";
                }
                else
                {
                    formattedToken =  // no space after an opening brace, inside a fully qualified column ref
                              // or in a simple `(-1)` situation to avoid a `( -1)`
                              (DaxParserHelper.Exists(lastNonWs) && !(IsFullyQualifiedColumn(token, lastNonWs)) &&
                                  !(IsOpener(lastNonWs)) && token.Type != TokenDot && lastNonWs.Type != TokenDot
                                ? " " : "") +
                              token.GetDax();
                }

                // Only tokens that end at or before the cursor move it. Example: "a+b" with the
                // cursor at 3 becomes "a + b"; "+" and "b" each grow by one, so the cursor becomes
                // 5. Removed whitespace gives negative deltas.
                if (token.StopIndex <= cursorPos)
                {
                    newCursorPos += (formattedToken.Length - (token.StopIndex - token.StartIndex + 1));
                }

                formattedLine += formattedToken;
                // Whitespace does not reset lastNonWs, so spacing decisions look past it to the
                // last real token.
                if (!DaxParserHelper.IsWhitespace(token)) { lastNonWs = token; }
            }

            // The accumulated delta is applied to the original cursor position.
            newCursorPos = cursorPos + newCursorPos;
            return formattedLine;
        }

        /// <summary>
        /// Reformats one editor line in place. The line's existing leading indentation is kept as a
        /// width and rebuilt with IndentString. Tokens are taken from the first character after
        /// that indentation to the last character of the line, and the cursor moves to the shifted
        /// position that GetFormattedLine computes.
        /// </summary>
        public static void FormatLine(IDaxEditor editor, IDaxFormattingOptions options, int lineNumber)
        {
            var line = editor.GetLine(lineNumber);

            var firstToken = editor.GetTokenIndexAtPos(line.Position + line.Indentation);
            var lastToken = editor.GetTokenIndexAtPos(line.EndPosition - 1);

            var formattedLine = IndentString(line.Indentation, options) +
                GetFormattedLine(editor.Tokens, options, firstToken, lastToken, editor.Position, out int newCursorPos);

            // A newline is added back for every line except the last, since the replaced range
            // runs to the line's end position.
            formattedLine += line.Index == editor.LineCount - 1 ? "" : "\n";

            editor.ReplaceRange(line.Position, line.EndPosition, formattedLine);
            editor.Position = newCursorPos;
        }

        /// <summary>
        /// Reformats the whole document and returns false, without touching the text, when semantic
        /// analysis reports an error. The change is one undo action. The cursor is restored by its
        /// place among default-channel tokens rather than by character offset, since offsets shift
        /// throughout the text.
        /// </summary>
        public static bool FormatDocument(Daxscilla editor, IDaxFormattingOptions options, bool shortLines)
        {
            var semanticAnalysis = editor.GetSemanticAnalysis();

            if (semanticAnalysis.HasError) { return false; }

            editor.BeginUndoAction();
            
            // The cursor's offset inside its token is kept, to be reapplied to the token at the
            // same ordinal after formatting.
            var cursorToken = editor.GetTokenAtPos(editor.Position);
            int cursorIndexOffset = editor.Position - cursorToken.From;
            // keep this before cursor pos. The rest of the line may not change, but the prev tokens would.
            int nonWsTokenIndex = editor.Tokens.Where(t => t.Channel == Lexer.DefaultTokenChannel).TakeWhile(t => t.TokenIndex < cursorToken.Index).Count();

            // The semantic tree is laid out from level 0 and replaces the whole text.
            editor.Text = FormattingUtil.GetFormattedText(semanticAnalysis.SemanticTree, editor.Tokens, options, shortLines ? ShortLinesMaxChars : LongLinesMaxChars);

            // Tokens must be rebuilt from the new text before the cursor's token can be looked up.
            editor.Tokenize();

            if (nonWsTokenIndex >= 0)
            {
                // set cursor back to where it was
                var token = editor.Tokens.Where(t => t.Channel == Lexer.DefaultTokenChannel).SkipWhile((t, i) => i < nonWsTokenIndex).FirstOrDefault();
                // Example: a cursor two characters into the fifth default-channel token ends up
                // two characters into the fifth default-channel token of the formatted text. If
                // there are now fewer tokens, the cursor is not moved here.
                if(token != null)
                {
                    editor.Position = token.StartIndex + cursorIndexOffset;
                }
            }

            editor.EndUndoAction();

            return true;
        }

        /// <summary>
        /// Only round parentheses and curly braces count as brackets here; square brackets do not.
        /// </summary>
        public static bool IsOpener(this IToken token)
        {
            return token.Type == TokenOpenParens || token.Type == TokenOpenCurly;
        }

        public static bool IsCloser(this IToken token)
        {
            return token.Type == TokenCloseParens || token.Type == TokenCloseCurly;
        }

        private static bool IsAnti(this IToken token, IToken other)
        {
            return AntiType(token.Type) == other.Type;
        }

        /// <summary>
        /// Maps each parenthesis or curly brace type to its counterpart and any other type to -1,
        /// so IsAnti is false for non-bracket tokens.
        /// </summary>
        private static int AntiType(int braceType)
        {
            switch (braceType)
            {
                case TokenOpenCurly:
                    return TokenCloseCurly;
                case TokenCloseCurly:
                    return TokenOpenCurly;
            }
            switch (braceType)
            {
                case TokenOpenParens:
                    return TokenCloseParens;
                case TokenCloseParens:
                    return TokenOpenParens;
            }
            return -1;
        }

        /// <summary>
        /// Finds the bracket that matches the one at searchFromIndex, scanning forward from an
        /// opener and backward from a closer. closeQueue is the unmatched depth: same-type brackets
        /// raise it and counterparts lower it. Example: for "( ( ) )" from index 0 the count goes
        /// 2, 1, 0 and index 3 is returned. Other bracket kinds are ignored, and the not-found
        /// token comes back if the list ends first.
        /// </summary>
        private static IToken FindMatchingBraceToken(IReadOnlyList<IToken> tokens, int searchFromIndex, int startType)
        {
            var anti = AntiType(startType);
            var direction = startType == TokenOpenCurly || startType == TokenOpenParens ? 1 : -1;

            int i = searchFromIndex + direction;

            int closeQueue = 1;
            while (i >= 0 && i < tokens.Count)
            {
                var curr = tokens[i];
                if (curr.Type == startType) { closeQueue++; }
                if (curr.Type == anti) { closeQueue--; }
                if (closeQueue == 0) { return curr; }
                i += direction;
            }
            return DaxParserHelper.NotFoundToken.Instance;
        }

        /// <summary>
        /// Scans backward from the token before searchFrom for the nearest opening parenthesis or
        /// curly brace that is still open at searchFrom. Each kind has its own counter, so the two
        /// kinds are never matched against each other. Example: in "{ ( a ) , b" starting at b, ")"
        /// and "(" cancel and "{" is returned.
        /// </summary>
        private static IToken FindOpeningBrace(IReadOnlyList<IToken> tokens, IToken searchFrom)
        {
            int i = searchFrom.TokenIndex - 1;
            int parenQueue = 1;
            int bracketQueue = 1;

            while (i >= 0 && i < tokens.Count)
            {
                var current = tokens[i];
                switch (current.Type)
                {
                    case TokenCloseCurly:
                        bracketQueue++;
                        break;
                    case TokenOpenCurly:
                        bracketQueue--;
                        break;
                    case TokenCloseParens:
                        parenQueue++;
                        break;
                    case TokenOpenParens:
                        parenQueue--;
                        break;
                }

                if (parenQueue == 0 || bracketQueue == 0) { return current; }
                i--;
            }

            return DaxParserHelper.NotFoundToken.Instance;
        }

        private static IToken FindMatchingBraceToken(IReadOnlyList<IToken> tokens, IToken token)
        {
            return FindMatchingBraceToken(tokens, token.TokenIndex, token.Type);
        }

        /// <summary>
        /// The table reference is quoted under the AlwaysQuoteTables option, or when the name needs
        /// quotes.
        /// </summary>
        public static string GetRef(this Microsoft.AnalysisServices.Tabular.Table table, IDaxFormattingOptions formattingOptions)
        {
            return GetTableRef(table.Name, formattingOptions.AlwaysQuoteTables);
        }
        /// <summary>
        /// A "]" inside a column name is doubled, which is the DAX escape inside [ ]. Extension
        /// columns without a table name are written bare unless AlwaysPrefixExtensionColumns is
        /// set; all others get the table reference in front.
        /// </summary>
        public static string GetRef(this DaxColumn column, IDaxFormattingOptions formattingOptions)
        {
            if (column.IsExtensionColumn && string.IsNullOrEmpty(column.ExtensionColumnTableName) && !formattingOptions.AlwaysPrefixExtensionColumns)
            {
                return "[" + column.Name.Replace("]", "]]") + "]";
            }

            return GetTableRef(column.TableName, formattingOptions.AlwaysQuoteTables) + "[" + column.Name.Replace("]", "]]") + "]";
        }
        /// <summary>
        /// Same choice as GetRef, but for display: the table is not quoted and brackets are not
        /// escaped, so the text may not parse as DAX when names contain quotes or brackets.
        /// </summary>
        public static string GetDisplayRef(this DaxColumn column, IDaxFormattingOptions formattingOptions)
        {
            if (column.IsExtensionColumn && string.IsNullOrEmpty(column.ExtensionColumnTableName) && !formattingOptions.AlwaysPrefixExtensionColumns)
            {
                return "[" + column.Name + "]";
            }

            return column.TableName + "[" + column.Name + "]";
        }
        /// <summary>
        /// Same rules for a tabular-model column: the escaped column name follows its table's
        /// reference.
        /// </summary>
        public static string GetRef(this Microsoft.AnalysisServices.Tabular.Column column, IDaxFormattingOptions formattingOptions)
        {
            return GetTableRef(column.Table.Name, formattingOptions.AlwaysQuoteTables) + "[" + column.Name.Replace("]", "]]") + "]";
        }
        public static string GetDisplayRef(this Microsoft.AnalysisServices.Tabular.Column column, IDaxFormattingOptions formattingOptions)
        {
            return column.Table.Name + "[" + column.Name + "]";
        }
        public static string GetTableRef(string unquotedTableName, IDaxFormattingOptions formattingOptions)
        {
            return GetTableRef(unquotedTableName, formattingOptions.AlwaysQuoteTables);
        }

        /// <summary>
        /// Builds a DAX table reference. A null or empty name gives an empty quoted pair, and
        /// single quotes inside the name are doubled, e.g. It's becomes 'It''s'. Without
        /// alwaysQuote, the bare name is returned only when DaxMetadata accepts it as a valid
        /// unquoted table name.
        /// </summary>
        public static string GetTableRef(string unquotedTableName, bool alwaysQuote)
        {
            if (string.IsNullOrEmpty(unquotedTableName)) { return "''"; } 

            var quotedTref = "'" + unquotedTableName.Replace("'", "''") + "'";

            if (alwaysQuote) { return quotedTref; }

            if (!DaxMetadata.IsValidUnquotedTableName(unquotedTableName))
            {
                return quotedTref;
            }

            return unquotedTableName;
        }

        /// <summary>
        /// Runs the as-you-type fixes for the character just entered, given as added. The steps run
        /// in this order: casing and qualifier fixes, the space before a function's parenthesis,
        /// bracket reflow on ')' or '}', indentation on newline, and DEFINE/VAR alignment on space.
        /// Nothing happens when there are no tokens.
        /// </summary>
        public static void ApplyAutoFormat(IDaxEditor editor, IDaxFormattingOptions formattingOptions, IAutoFormatSettings autoFormatSettings, char added)
        {
            var tokens = editor.Tokens;
            var position = editor.Position;
            var lineNumber = editor.LineFromPosition(position);
            var currentLine = editor.GetLine(lineNumber);

            if (tokens.Count == 0) { return; }

            // The token under the character just typed, at position - 1.
            var cursorToken = DaxParserHelper.GetTokenAtPos(tokens, position - 1);

            if (DaxParserHelper.IsWhitespace(cursorToken) && cursorToken.TokenIndex > 0 && tokens[cursorToken.TokenIndex - 1].StopIndex == position - 1)
            {
                // the previous token was stil close to the cursor
                cursorToken = tokens[cursorToken.TokenIndex - 1];
            }

            // lastToken is the token before the typed one. isLastOnSameLine tells whether it ends
            // on the cursor's line, so that a function name on an earlier line is not joined to
            // the parenthesis.
            var lastToken = DaxParserHelper.GetPrev(cursorToken, tokens);
            bool isLastOnSameLine = lastToken.StopIndex >= currentLine.Position;

            // Casing and qualifier fixes run first, using the token list read at the start of this
            // method.
            CorrectCasings(editor, formattingOptions, autoFormatSettings, added, lastToken, cursorToken, tokens);

            if (formattingOptions.SpaceAfterFunction && added == '(' && (DaxParserHelper.IsFunction(lastToken) && isLastOnSameLine))
            {
                // Everything between the end of the function name and the typed '(' is replaced by
                // one space, e.g. "SUM(" becomes "SUM (" and "SUM   (" also becomes "SUM (".
                editor.ReplaceRange(lastToken.StopIndex + 1, position - 1, formattingOptions.SpaceAfterFunction ? " " : "");
            }

            if (autoFormatSettings.AutoFormatOnClose)
            {
                if ((added == ')' || added == '}'))
                {
                    // The typed closer is cursorToken, so the search runs backward to its opener.
                    var openerToken = FindMatchingBraceToken(tokens, cursorToken);
                    if (openerToken.TokenIndex >= 0)
                    {
                        // found a matching brace
                        var line = openerToken.Line;
                        var lastLine = cursorToken.Line;

                        var funcToken = DaxParserHelper.GetPrev(openerToken, tokens);
                        // Formatting starts at the function name when one sits directly before the
                        // opener on the same line, so that "SUM(" is reflowed together with its
                        // arguments.
                        var startToken = funcToken.TokenIndex >= 0 && DaxParserHelper.IsFunction(funcToken) && funcToken.Line == openerToken.Line ? funcToken : openerToken;

                        if (line == lastLine)
                        {
                            // single line, merge all tokens in the same line
                            var formatted = GetFormattedLine(tokens, formattingOptions, startToken.TokenIndex, cursorToken.TokenIndex,
                                                                        editor.Position, out int newCursorPos);
                            // The replaced range runs to position, just after the typed closer,
                            // and the cursor goes to the shifted position.
                            editor.ReplaceRange(startToken.StartIndex, position, formatted);
                            editor.Position = newCursorPos;
                        }
                        else
                        {
                            //multi line parse
                            var addNLAfterOpen = DaxParserHelper.GetNext(openerToken, tokens).Line == openerToken.Line;
                            var addNLBeforeClose= DaxParserHelper.GetPrev(cursorToken, tokens).Line == cursorToken.Line;
                            // A pair spread over several lines gives the opener's contents and the
                            // closer lines of their own. A newline is inserted after the opener if
                            // content follows it on its line, and before the closer if content
                            // precedes it. lastLine grows with each insertion.
                            if (addNLAfterOpen)
                            {
                                editor.ReplaceRange(openerToken.StartIndex + 1, openerToken.StartIndex + 1, "\n", false);
                                lastLine++;
                            }
                            if (addNLBeforeClose)
                            {
                                // The newline after the opener has moved the closer one character on.
                                var closerPos = cursorToken.StartIndex + (addNLAfterOpen ? 1 : 0);
                                editor.ReplaceRange(closerPos, closerPos, "\n", false);
                                lastLine++;
                            }
                            if (addNLAfterOpen || addNLBeforeClose) { editor.Tokenize(); }
                            // Lines are first stripped and reformatted, then reindented relative
                            // to the indent of the opener's line.
                            var baseIndent = editor.GetIndent(openerToken.Line);
                            var curIndentLevel = 0;
                            int prevLineScore = 0;
                            // Lines are rewritten bottom-up, so an edit never shifts the positions
                            // of lines above that are still to be read from the token list. Each
                            // line is trimmed here, and indentation is rebuilt in the next loop.
                            for (var i = lastLine; i >= line; i--)
                            {
                                var curLine = editor.GetLine(i);
                                var firstPos = curLine.Position;
                                var lastPos = curLine.EndPosition - 1;

                                var formattedLine = GetFormattedLine(editor.Tokens, formattingOptions, editor.GetTokenIndexAtPos(firstPos),
                                                                    editor.GetTokenIndexAtPos(lastPos), position, out int newCursorPos).Trim();

                                formattedLine += curLine.Index == editor.LineCount - 1 ? "" : "\n";
                                
                                editor.ReplaceRange(curLine.Position, curLine.EndPosition, formattedLine, false);
                            }

                            // Tokenize so that the line scores below count brackets in the
                            // rewritten text.
                            editor.Tokenize();
                            for (var i = line; i <= lastLine; i++)
                            {
                                // lineScore is openers minus closers on the line. The level goes
                                // up after a line that opened more than it closed, and down on a
                                // line that closes more than it opens. Example: lines "SUM(", "x",
                                // ")" get scores 1, 0, -1 and levels 0, 1, 0.
                                var lineScore = editor.Tokens.Where(t => t.Line == i
                                                                         && (t.IsOpener() || t.IsCloser()))
                                                              .Aggregate(0, (v, t) => t.IsOpener() ? v + 1 : v - 1);

                                if (prevLineScore > 0) { curIndentLevel++; }
                                if (lineScore < 0) { curIndentLevel--; }

                                var indent = baseIndent + formattingOptions.IndentWidth * curIndentLevel;
                                editor.SetIndent(i, indent, formattingOptions);
                
                                prevLineScore = lineScore;
                            }

                            // The cursor goes to the end of the last reflowed line, one character
                            // back except on the document's last line.
                            editor.Position = editor.GetLine(lastLine).EndPosition - (lastLine == editor.LineCount - 1 ? 0 : 1);
                        }
                    }
                }
            }

            if (autoFormatSettings.AutoIndentNewline && added == '\n')
            {
                // On Enter, the nearest unclosed bracket before the cursor decides the new indent.
                // When the new line directly follows the opener's line, it is one unit more than
                // that line; otherwise it is the previous line's indent.
                var openingBrace = FindOpeningBrace(tokens, cursorToken);
                if (openingBrace.TokenIndex >= 0)
                {
                    var closingBrace = FindMatchingBraceToken(tokens, openingBrace);

                    var openingIndent = editor.GetIndent(openingBrace.Line);
                    var newIndent = currentLine.Index == (openingBrace.Line + 1) ? openingIndent + formattingOptions.IndentWidth
                        : editor.GetIndent(currentLine.Index - 1);
        
                    // If the matching closer is on the line right after the opener, Enter was
                    // pressed between the brackets, so the closer is pushed to a line of its own
                    // at the opener's indent. The cut starts at the cursor or just after the last
                    // token before the closer, whichever is later, so the whitespace between them
                    // is replaced.
                    if (closingBrace != default && closingBrace.Line == (openingBrace.Line + 1))
                    {
                        var prev = DaxParserHelper.GetPrev(closingBrace, tokens);
                        var openerPos = position > prev.StopIndex + 1 ? position : prev.StopIndex + 1;

                        // if its the adjacent close brace, then move it to the next line and set the indentation properly
                        editor.ReplaceRange(openerPos, closingBrace.StartIndex, "\n", false);
                        editor.SetIndent(closingBrace.Line + 1, openingIndent, formattingOptions);
                    }

                    // The line is fetched again because the edit above may have changed its text.
                    currentLine = editor.GetLine(lineNumber);
                    editor.SetIndent(lineNumber, newIndent, formattingOptions);

                    // The cursor lands just after the new indentation.
                    editor.Position = currentLine.Position + IndentString(newIndent, formattingOptions).Length;
                }
                else
                {
                    var prevToken = DaxParserHelper.GetPrev(cursorToken, tokens);
                    // Outside brackets, a newline after DEFINE indents one unit deeper than the
                    // DEFINE line.
                    if (prevToken.Type == TokenDefine)
                    {
                        var newIndent = editor.GetIndent(prevToken.Line) + formattingOptions.IndentWidth;
                        currentLine = editor.GetLine(lineNumber);
                        editor.SetIndent(lineNumber, newIndent, formattingOptions);

                        editor.Position = currentLine.Position + IndentString(newIndent, formattingOptions).Length;
                    }
                    else if (prevToken.Type == TokenAssign)
                    {
                        // After "VAR name =", the new line indents one unit deeper than the line
                        // holding the name; an "=" not preceded by VAR and a name changes nothing.
                        var nameToken = DaxParserHelper.GetPrev(prevToken, tokens);
                        var potentialVar = DaxParserHelper.GetPrev(nameToken, tokens);
                        if (nameToken.Type == TokenTableOrVariable && potentialVar.Type == TokenVar)
                        {
                            var newIndent = editor.GetIndent(nameToken.Line) + formattingOptions.IndentWidth;
                            currentLine = editor.GetLine(lineNumber);
                            editor.SetIndent(lineNumber, newIndent, formattingOptions);

                            editor.Position = currentLine.Position + IndentString(newIndent, formattingOptions).Length;
                        }
                    }
                    else if (lineNumber > 0)
                    {
                        // Any other newline copies the previous line's indent; on the first line
                        // nothing happens.
                        var newIndent = editor.GetIndent(lineNumber - 1);
                        editor.SetIndent(lineNumber, newIndent, formattingOptions);
                        editor.Position = currentLine.Position + IndentString(newIndent, formattingOptions).Length;
                    }
                }
            }

            if (autoFormatSettings.AutoIndentNewline && added == ' ')
            {
                // keep indent in DEFINE and VAR
                if ((lastToken.Type == TokenVar || lastToken.Type == TokenDefine))
                {
                    // A VAR or DEFINE that is first on its line and follows an earlier VAR or
                    // DEFINE takes that earlier line's indent when a space is typed after it.
                    if (DaxParserHelper.IsFirstOnLine(lastToken, tokens) && DaxParserHelper.IsPrevOfType(lastToken, tokens,
                        TokenVar, TokenDefine, out var prevDefOrVar))
                    {
                        editor.SetIndent(lastToken.Line, editor.GetIndent(prevDefOrVar.Line), formattingOptions);
                    }
                }
            }
        }

        /// <summary>
        /// Looks back from the cursor to the nearest '(' token, without regard to nesting, and
        /// reports whether the token just before it is of type TokenType, TokenDataTable or
        /// TokenConvert. It returns false at that first parenthesis otherwise, and when there is
        /// none. Index 0 is never tested, since it would need a token before it.
        /// </summary>
        private static bool CurrentFunctionExpectsDataType(IToken cursorToken, IReadOnlyList<IToken> orgTokens)
        {
            for (var i = cursorToken.TokenIndex; i >= 1; i--)
            {
                if (orgTokens[i].Type == TokenOpenParens)
                {
                    if (orgTokens[i - 1].Type == TokenType ||
                        orgTokens[i - 1].Type == TokenDataTable || 
                        orgTokens[i - 1].Type == TokenConvert)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Applies three casing and qualifier stages for the character just typed. A stage that
        /// handles the character returns, so later stages run only when the earlier ones did not
        /// apply.
        /// </summary>
        private static void CorrectCasings(IDaxEditor editor, IDaxFormattingOptions formattingOptions, IAutoFormatSettings autoFormatSettings, char added, IToken prevToken, IToken cursorToken, IReadOnlyList<IToken> orgTokens)
        {
            if (autoFormatSettings.CorrectKeywordFunctionCasing)
            {
                // Characters that end a word trigger uppercasing of the preceding function or
                // keyword.
                if (added == '(' || added == ' ' || added == '\t' || added == '\n')
                {
                    if (DaxParserHelper.IsFunction(prevToken) || DaxParserHelper.IsKeyword(prevToken))
                    {
                        // Tokens of type TokenValue and TokenMeasure keep their casing, but the
                        // method still returns for them, so object casing is skipped.
                        if (prevToken.Type != TokenValue && prevToken.Type != TokenMeasure)
                        {
                            editor.ReplaceRange(prevToken.StartIndex, prevToken.StopIndex + 1, prevToken.Text.ToUpper());
                        }
                        return;
                    }
                }
            }

            if (autoFormatSettings.CorrectObjectCasing)
            {
                // Characters and tokens that end an object name trigger object casing.
                if (added == '[' || added == '\'' || added == ' ' || added == '\t' || added == '\n' || added == ')' || DaxParserHelper.IsOperator(cursorToken) || cursorToken.Type == TokenComma)
                {
                    // When a quote was typed and it closed a quoted table name, that token is the
                    // reference; otherwise the token before the typed one is checked.
                    var tableRefToken = added == '\'' && cursorToken.Type == TokenTableNameQuoted ? cursorToken : prevToken;
                    var tableRef = editor.Model.Tables.Find(tableRefToken.Text);

                    // ignore the refs that expect a data type
                    if (DaxParserHelper.IsMaybeTableRef(tableRefToken) && tableRef != null &&
                        !(DaxParserHelper.IsKeyword(prevToken) && CurrentFunctionExpectsDataType(prevToken, orgTokens)))
                    {
                        // A quoted reference stays quoted, with the model's casing; an unquoted
                        // one follows the options through GetRef.
                        var formattedTableRef = tableRefToken.Type == TokenTableNameQuoted ? GetTableRef(tableRef.Name, true) : tableRef.GetRef(formattingOptions);
                        editor.ReplaceRange(tableRefToken.StartIndex, tableRefToken.StopIndex + 1, formattedTableRef);
                        return;
                    }

                    // normalize the casing of a variable to the one of its declaration
                    if (added == '[' || added == '\'' || tableRefToken.Type != TokenTableOrVariable) { return; }

                    // Scans backward for a name declared with VAR that equals the typed name
                    // ignoring case, and replaces the typed name with the declared spelling; the
                    // nearest declaration wins. Here tableRefToken is the previous token, since
                    // the quote case returned above.
                    for (var i = cursorToken.TokenIndex - 1; i >= 0; i--)
                    {
                        if (orgTokens[i].Type == TokenTableOrVariable && DaxParserHelper.GetPrevNonWhitespace(orgTokens, i).Type == TokenVar)
                        {
                            if (DaxObjectNameComparison.EqualsI(orgTokens[i].Text, prevToken.Text))
                            {
                                editor.ReplaceRange(tableRefToken.StartIndex, tableRefToken.StopIndex + 1, orgTokens[i].Text);
                                return;
                            }
                        }
                    }
                    return;
                }
            }

            if (autoFormatSettings.CorrectObjectCasing || autoFormatSettings.FixQualifiers)
            {
                // cursor token is the col, prev token the table ref
                // case one: Closed bracket typed after column name
                // cursorToken     VVV
                // TABLE_REF_TOKEN[COLUMN_NAME]

                if (added == ']' && cursorToken.Type == TokenColumnName)
                {
                    // With a table reference before the column, a matching column gets the whole
                    // Table[Column] rewritten in model casing. A matching measure is rewritten
                    // too, dropping the table part when FixQualifiers is set; with FixQualifiers
                    // alone, only the table token is removed.
                    if (DaxParserHelper.IsMaybeTableRef(prevToken))
                    {
                        var tableRef = editor.Model.Tables.Find(prevToken.Text);
                        if (tableRef != null)
                        {
                            var formattedTableRef = prevToken.Type == TokenTableNameQuoted ? GetTableRef(tableRef.Name, true) : tableRef.GetRef(formattingOptions);

                            var correctColumn = tableRef.Columns.Find(cursorToken.Text);
                            if (correctColumn != null)
                            {
                                if (autoFormatSettings.CorrectObjectCasing)
                                {
                                    editor.ReplaceRange(prevToken.StartIndex, cursorToken.StopIndex + 1,
                                                       formattedTableRef + "[" + correctColumn.Name.Replace("]", "]]") + "]");
                                }
                            }
                            else
                            {
                                var correctMeasure = tableRef.Measures.Find(cursorToken.Text);
                                if (correctMeasure != null)
                                {
                                    if (autoFormatSettings.CorrectObjectCasing)
                                    {
                                        editor.ReplaceRange(prevToken.StartIndex, cursorToken.StopIndex + 1,
                                                           (autoFormatSettings.FixQualifiers ? "" : formattedTableRef) + "[" + correctMeasure.Name.Replace("]", "]]") + "]");
                                    }
                                    else if (autoFormatSettings.FixQualifiers)
                                    {
                                        editor.ReplaceRange(prevToken.StartIndex, prevToken.StopIndex + 1, "");
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Without a table reference, the table of the calculated column or measure
                        // being edited is used, but only if it has a column of that name.
                        Microsoft.AnalysisServices.Tabular.Table tableRef = (editor.Object?.TomObject as Microsoft.AnalysisServices.Tabular.CalculatedColumn)?.Table is Microsoft.AnalysisServices.Tabular.Table columnTable 
                            && columnTable.Columns.ContainsName(cursorToken.Text) ? columnTable
                            : (editor.Object?.TomObject as Microsoft.AnalysisServices.Tabular.Measure)?.Table is Microsoft.AnalysisServices.Tabular.Table measureTable
                                && measureTable.Columns.ContainsName(cursorToken.Text) ? measureTable
                                : null;

                        if (tableRef != null)
                        {
                            // The name was checked with ContainsName above, so this lookup finds
                            // the column.
                            var correctColumn = tableRef.Columns[cursorToken.Text];

                            if (autoFormatSettings.CorrectObjectCasing)
                            {
                                // The casing fix rewrites the column with the model's spelling,
                                // prefixed with the table reference when FixQualifiers is set;
                                // FixQualifiers alone inserts the table reference before the
                                // token.
                                editor.ReplaceRange(cursorToken.StartIndex, cursorToken.StopIndex + 1,
                                                    (autoFormatSettings.FixQualifiers ? tableRef.GetRef(formattingOptions) : "") + "[" + correctColumn.Name.Replace("]", "]]") + "]");
                            }
                            else if (autoFormatSettings.FixQualifiers)
                            {
                                editor.ReplaceRange(cursorToken.StartIndex, cursorToken.StartIndex, tableRef.GetRef(formattingOptions));
                            }
                        }
                        else if (autoFormatSettings.CorrectObjectCasing)
                        {
                            // measure or column doesn't belong to the same table
                            foreach (var table in editor.Model.Tables)
                            {
                                // Otherwise the first table that has a measure of that name
                                // supplies its spelling, written without a table.
                                var correctMeasure = table.Measures.Find(cursorToken.Text);
                                if (correctMeasure != null)
                                {
                                    editor.ReplaceRange(cursorToken.StartIndex, cursorToken.StopIndex + 1,
                                                        "[" + correctMeasure.Name.Replace("]", "]]") + "]");
                                    return;
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
