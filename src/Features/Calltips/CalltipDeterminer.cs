/*
 * Builds DAX function calltips from a token list and a caret character position. GetCalltip walks
 * left from the caret to find the innermost enclosing call. On the way it collects the first token
 * of each argument, then adds those right of the caret and passes a CalltipRequest to
 * GetCalltipInfo. GetCalltipInfoInternal looks the function up in DaxMetadata and picks a renderer
 * by token kind: a flat parameter list, a repeating last parameter, a repeating pair, or
 * per-function logic that picks among the metadata's parameter groups by the kinds of argument
 * tokens already typed. Renderers fill a CalltipInfo with a syntax string, the described parameter
 * and an inclusive character range to highlight, and some add alternative syntaxes. GetAllCalltip
 * calls back into GetCalltip to inspect the call around it.
 */
using Antlr4.Runtime;
using Dax.Analyzer.Parser;
using Dax.Analyzer.Util;
using DaxscillaEditor.Features.Tokenization.Scintilla;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DaxscillaEditor.Features.Calltips
{
    public class CalltipDeterminer
    {
        /// <summary>
        /// Returns null when the position maps to no usable token or no enclosing call is found.
        /// With parametersOnly set, a function name under the caret is not described by itself, so
        /// the search goes straight to the call that contains it.
        /// </summary>
        public static CalltipInfo GetCalltip(IReadOnlyList<IToken> tokens, int position, bool parametersOnly)
        {
            // Convert from char position to token index.
            var index = DaxParserHelper.GetTextTokenIndexNear(tokens, position);
            // A negative result is treated as the complement of a position. When that position
            // lies past the last token, the caret is taken to be on the last token. Any other
            // negative result ends the search.
            if (~index >= tokens.Count)
                index = tokens.Count - 1;
            if (index < 0)
                return null; // Not found.

            // With the caret on a function name, the request carries only the function token, so
            // the tip describes the function rather than one of its arguments.
            if (DaxParserHelper.IsFunction(tokens[index]))
            {
                var funcToken = tokens[index];
                var prevTok = DaxParserHelper.GetPrevNonWhitespace(tokens, index);
                IToken nextTok = null;
                // Finds the first non-ignored token after the name; it decides whether a name that
                // is also a keyword is really being called.
                for (var i = index + 1; i < tokens.Count; ++i)
                    if (!DaxParserHelper.IsIgnored(tokens[i]))
                    {
                        nextTok = tokens[i];
                        break;
                    }
                // A name that is both function and keyword counts as a call only when an open
                // paren follows it. Otherwise, or in parametersOnly mode, the code falls through
                // to the argument scan below.
                if ((!DaxParserHelper.IsKeyword(funcToken) || (nextTok != null && nextTok.Type == TokenKind.FUNC_OPENPAREN)) && !parametersOnly)
                    return GetCalltipInfo(new CalltipRequest(tokens, funcToken));
            }

            // Counts the commas left of the caret at the call's own depth. For "F ( a , b , |" it
            // reaches 2, and it is passed to the request with the collected argument tokens.
            var numCommaDelimitedParams = 0;
            var paramsOffset = -1;

            // Depth of nested groups passed while walking left; commas and openers only count for
            // the current call when this is zero.
            int openParensNeeded = 0;
            var paramTokens = new List<IToken>();

            var idx = index;
            // Trace for "CALCULATE ( SUM ( x ) , y |": the depth-zero comma gives count 1 and
            // records y. The ")" raises the depth to 1 and the "(" after SUM lowers it to 0. The
            // next "(" at depth zero records SUM, finds CALCULATE to its left and returns.
            while (idx >= 0)
            {
                var cur = tokens[idx];
                // Tokens starting at or after the caret are skipped so that only text before the
                // caret decides the argument index.
                if (DaxParserHelper.IsIgnored(cur) || cur.StartIndex >= position)
                {
                    // Ignore.
                    --idx;
                    continue;
                }

                switch (cur.Type)
                {
                    case TokenKind.FUNC_COMMA:
                        if (openParensNeeded == 0)
                        {
                            if (paramsOffset == -1)
                                paramsOffset = idx + 1;
                            // The token after the comma stands for that argument. A TokenIndex of
                            // -1 is treated as no such token, and the comma itself is recorded so
                            // a trailing comma still yields an entry.
                            var paramToken = DaxParserHelper.GetNext(cur, tokens);
                            if (paramToken.TokenIndex == -1)
                                paramToken = cur;
                            paramTokens.Add(paramToken);
                            numCommaDelimitedParams++;
                        }
                        break;
                    // A closer met while walking left starts a nested group; its commas are
                    // ignored until the matching opener is reached.
                    case TokenKind.FUNC_CLOSEPAREN:
                    case TokenKind.FUNC_CLOSEBRACKET:
                        openParensNeeded++;
                        break;
                    case TokenKind.FUNC_OPENPAREN:
                    case TokenKind.FUNC_OPENBRACKET:
                        // At depth zero this opener encloses the caret, and the token after it is
                        // the first argument.
                        if (openParensNeeded == 0)
                        {
                            paramTokens.Add(DaxParserHelper.GetNext(cur, tokens));
                            if (paramsOffset == -1)
                                paramsOffset = idx + 1;
                            // The first non-ignored token left of the opener is the candidate
                            // name. A plain grouping paren fails the IsFunction test, so the scan
                            // continues outward.
                            IToken funcNameToken = GetFunctionNameToken(idx, tokens, 1, out int funcIndex);
                            if (DaxParserHelper.IsFunction(funcNameToken))
                            {
                                // Arguments right of the caret are appended, and the list is
                                // sorted into source order because the leftward scan collected
                                // them in reverse.
                                AddParamsOnRight(index, tokens, ref paramTokens);
                                paramTokens.Sort((t1, t2) => t1.StartIndex.CompareTo(t2.StartIndex));

                                return GetCalltipInfo(new CalltipRequest(tokens, funcNameToken, paramTokens, numCommaDelimitedParams));
                            }
                        }
                        else
                        {
                            openParensNeeded--;
                        }
                        break;
                }

                --idx;
            }

            // Reaching the first token without finding an opener preceded by a function means the
            // caret is not inside a call.
            return null;
        }

        /// <summary>
        /// Scans forward from the caret's token and adds the token after each depth-zero comma.
        /// Only parentheses change the depth, so commas in nested calls are skipped. An unmatched
        /// close paren ends the call; an unclosed call runs to the end of the list.
        /// </summary>
        private static void AddParamsOnRight(int tokenIndex, IReadOnlyList<IToken> tokens, ref List<IToken> parameterTokens)
        {
            var numCommaDelimitedParams = 0;
            var index = tokenIndex;

            var openParensNeeded = 0;
            while (index < tokens.Count)
            {
                switch (tokens[index].Type)
                {
                    case TokenKind.FUNC_COMMA:
                        if (openParensNeeded == 0)
                        {
                            // A comma on the last token has nothing after it, so no argument token
                            // is added for it.
                            if (index < tokens.Count - 1)
                                parameterTokens.Add(DaxParserHelper.GetNext(tokens[index], tokens));
                            numCommaDelimitedParams++;
                        }
                        break;
                    case TokenKind.FUNC_OPENPAREN:
                        openParensNeeded++;
                        break;
                    case TokenKind.FUNC_CLOSEPAREN:
                        if (openParensNeeded == 0)
                            return;
                        openParensNeeded--;
                        break;
                }
                index++;
            }
            return;
        }

        /// <summary>
        /// Moves left from pos past delta non-ignored tokens and returns the token reached,
        /// reporting its index in functionTokenIndex; delta 0 returns pos itself. The walk stops at
        /// index 0, so with too few tokens on the left the first token is returned even if it is
        /// ignored.
        /// </summary>
        private static IToken GetFunctionNameToken(int pos, IReadOnlyList<IToken> tokens, int delta,
            out int functionTokenIndex)
        {
            if (delta == 0)
            {
                functionTokenIndex = pos;
                return tokens[pos];
            }

            while (delta > 0 && pos > 0)
            {
                pos--;
                if (!DaxParserHelper.IsIgnored(tokens[pos]))
                    delta--;
            }

            functionTokenIndex = pos;

            if (pos >= 0)
                return tokens[pos];

            return tokens[tokens.Count - 1];
        }

        private static readonly string NoParams = "This function does not take any parameters.";
        /// <summary>
        /// Format arguments are the parameter count and a plural suffix: a count of 2 gives
        /// "...more than 2 parameters." and a count of 1 gives "...more than 1 parameter."
        /// </summary>
        private static readonly string TooManyParams = "This function does not take more than {0} parameter{1}.";

        /// <summary>
        /// Renders a flat parameter list. A negative index describes the whole function and
        /// highlights its name, so ABS gives 0..2. An index past the last parameter gives the empty
        /// range 0..-1 and a text saying the call has too many arguments.
        /// </summary>
        private static CalltipInfo GetSimpleCalltip(FunctionMetadata function, int paramIndex)
        {
            var info = new CalltipInfo();
            info.Function = function;
            info.ParameterIndex = paramIndex;
            var simpleHighlight = GetSyntaxHighlightSimple(function, paramIndex);
            info.Syntax = simpleHighlight.Syntax;
            if (paramIndex < 0)
            {
                info.Description = function.Description;
                info.HighlightFrom = 0;
                info.HighlightUntil = info.Function.Name.Length - 1;
            }
            else if (paramIndex < function.Parameters.Length)
            {
                info.Parameter = function.Parameters[paramIndex];
                info.Description = info.Parameter.Description;
                info.HighlightFrom = simpleHighlight.HighlightFrom;
                info.HighlightUntil = simpleHighlight.HighlightTo;
            }
            else
            {
                info.HighlightFrom = 0;
                info.HighlightUntil = -1;
                info.Description = function.Parameters.Length == 0
                    ? NoParams
                    : string.Format(TooManyParams, function.Parameters.Length,
                        function.Parameters.Length == 1 ? "" : "s");
            }

            return info;
        }

        /// <summary>
        /// For ALL, ALLSELECTED and REMOVEFILTERS on the name or the first argument, shows a table
        /// form as the main syntax and a column-list form as an alternative. Both highlight the
        /// name on index -1 and the first placeholder otherwise.
        /// </summary>
        private static CalltipInfo GetAllCalltip(FunctionMetadata function, CalltipRequest request)
        {
            if (function.Token == TokenKind.FUNC_ALL || function.Token == TokenKind.FUNC_ALLSELECTED || function.Token == TokenKind.FUNC_REMOVEFILTERS)
            {
                if (request.CurrentParamIndex <= 0)
                {
                    // Check if this should be two-part, one-part, or separated by parens altogether.
                    var preInfo = GetCalltip(request.Tokens, request.FunctionToken.StartIndex, true);
                    var isCalculateFilterArgument =
                        preInfo != null && (preInfo.FunctionToken == TokenKind.FUNC_CALCULATE || preInfo.FunctionToken == TokenKind.FUNC_CALCULATETABLE) && preInfo.ParameterIndex > 0;

                    // Highlights are inclusive offsets in the syntax string, and name plus " ( "
                    // is 3 characters. For ALL, "Table" spans 6..10 and "Column1" spans 6..12.
                    var noparensHighlight = (0, function.Name.Length - 1);
                    var (tableHighlightFrom, tableHighlightTo) = (function.Name.Length + 3, function.Name.Length + 7);
                    var (colHighlightFrom, colHighlightTo) = (function.Name.Length + 3, function.Name.Length + 9);

                    var infoResp = new CalltipInfo(function, function.Name + " ( Table )", request.CurrentParamIndex, request.CurrentParamIndex == -1
                        ? function.Description
                        : function.Parameters[0].Description, request.CurrentParamIndex == -1 ? noparensHighlight : (tableHighlightFrom, tableHighlightTo));
                    infoResp.AddAlternative(function.Name + " ( Column1 , [Column2] , ... )", request.CurrentParamIndex == -1 ? noparensHighlight : (colHighlightFrom, colHighlightTo), request.CurrentParamIndex == -1
                        ? function.Description
                        : function.Parameters[0].Description);

                    // The empty-parens form is offered only as a filter argument of CALCULATE or
                    // CALCULATETABLE, that is, at an argument index above 0.
                    if (isCalculateFilterArgument)
                    {
                        infoResp.AddAlternative(function.Name + " ( )", noparensHighlight, new ParameterMetadata()
                        {
                            Description = function.Token == TokenKind.FUNC_ALLSELECTED
                                ? "Removes all filters from the filter context, restoring the last shadow filter context."
                                : "Removes all filters from the filter context."
                        });
                    }

                    return infoResp;
                }
            }

            // Later arguments, and ALLNOBLANKROW at any index, use the repeating-tail rendering.
            return GetCalltipTailRepeatable(function, request.CurrentParamIndex);
        }

        private static CalltipInfo GetDataTableCalltip(FunctionMetadata function, CalltipRequest request)
        {
            /**
             * DATATABLE ( Name , Expression, [ColumnName, Type], ... [ColumnName, Type] [, rowcount, expression, ...] )
             */
            if (request.CurrentParamIndex <= 1)
                return GetSimpleCalltip(function, request.CurrentParamIndex);

            // From the third argument on, the position is counted within parameter group 0 from
            // index 0, so it cycles through that group's members.
            var info = GetCalltipUsingParameterGroups(function, 0, request.CurrentParamIndex, 0);
            // ColumnName [, Type]
            if (request.CurrentParamIndex % 2 == 0 && request.RemainingParams == 0)
                info.AddAlternativeUsingParameterGroups(1, request.CurrentParamIndex, 0);
            // stuff...row count, expressions, ...
            var rowCountIndex = request.ParameterTokens.FirstIndexOf(t => t.Type == TokenKind.FUNC_OPENBRACKET);
            if (rowCountIndex >= 0 && request.CurrentParamIndex >= rowCountIndex)
                return GetCalltipUsingParameterGroups(function, 1, request.CurrentParamIndex, rowCountIndex);
            return info;
        }

        /// <summary>
        /// The current argument and any earlier one starting with a name-separator token switch the
        /// rendering from group 1 to group 2.
        /// </summary>
        private static CalltipInfo GetSummarizeGroupByCalltip(FunctionMetadata function, CalltipRequest request)
        {
            if (request.CurrentParamIndex <= 0)
                return GetSimpleCalltip(function, request.CurrentParamIndex);

            // SUMMARIZE(T, [GroupBy_ColumnName1] [, [GroupBy_ColumnName2]]…, Name1, Expression1 [, Name2, Expression2]…)

            var simpleMode = request.ParameterTokens[request.CurrentParamIndex].Type == TokenKind.FUNC_NAMESEP;
            var firstSimpleParamIndex = request.ParameterTokens.FirstIndexOf(t => t.Type == TokenKind.FUNC_NAMESEP);
            CalltipInfo info;
            // Once a name-separator argument exists at or before the caret, group 2 is counted
            // from the first one. If that is argument 1, group 1 is left out of the syntax because
            // no group-by columns were typed.
            if (simpleMode || (firstSimpleParamIndex >= 0 && firstSimpleParamIndex < request.CurrentParamIndex))
            {
                info = GetCalltipUsingParameterGroups(function, 2, request.CurrentParamIndex, firstSimpleParamIndex,
                    firstSimpleParamIndex == 1 ? new[] {1} : null);
            }
            else
            {
                // Before any name-separator argument, the caret is in group 1 counted from
                // argument 1.
                info = GetCalltipUsingParameterGroups(function, 1, request.CurrentParamIndex, 1);
                // At the last argument, group 2 starting here is offered too, leaving group 1 out
                // when this is argument 1.
                if (simpleMode || request.RemainingParams == 0)
                    info.AddAlternativeUsingParameterGroups(
                        2, request.CurrentParamIndex, request.CurrentParamIndex,
                        request.CurrentParamIndex == 1 ? new[] { 1 } : null,
                        simpleMode);
            }

            return info;
        }

        /// <summary>
        /// Index -1 uses the flat rendering so the whole signature is shown; any argument is placed
        /// within group 0 counted from argument 0.
        /// </summary>
        private static CalltipInfo GetCalltipIsOnOrAfter(FunctionMetadata function, CalltipRequest request)
        {
            // No repeatable structure, just odd parenthetical groups.
            if (request.CurrentParamIndex == -1)
            {
                // Highlights all of it.
                return GetSimpleCalltip(function, request.CurrentParamIndex);
            }

            return GetCalltipUsingParameterGroups(function, 0, request.CurrentParamIndex, 0);
        }

        /// <summary>
        /// True for a bracket or tick identifier whose next token, by TokenIndex, is a column name
        /// separator. This relies on TokenIndex matching the token's place in the list.
        /// </summary>
        private static bool IsColumnRef(IToken token, IReadOnlyList<IToken> tokens)
        {
            return (token.Type == TokenKind.RAW_BR_IDENT_VALUE || token.Type == TokenKind.RAW_TICK_IDENT_VALUE) &&
                   tokens.Count > token.TokenIndex + 1 &&
                   tokens[token.TokenIndex + 1].Type == TokenKind.FUNC_COLNAMESEP;
        }

        /// <summary>
        /// Each argument is classified by its first token: 2 for a name separator, 1 for a column
        /// reference, 0 otherwise. Close-paren entries from empty trailing slots are dropped. The
        /// class of the argument just before the caret then picks the spot in group 1.
        /// </summary>
        private static CalltipInfo GetRollupAddIsSubtotalCalltip(FunctionMetadata function, CalltipRequest request)
        {
            if (request.CurrentParamIndex == -1)
            {
                return GetSimpleCalltip(function, request.CurrentParamIndex);
            }

            // ROLLUPADDISSUBTOTAL(<expression>[, <columnName> [, <columnName> [, …] ] ] [, <name>[, <columnName> [, <columnName> [, …] ] ] ] [, …] )
            var paramIndexTypes = request.ParameterTokens.Where(t => t.Type != TokenKind.FUNC_CLOSEPAREN).Select(t =>
            {
                // Expression, ColumnRef, Name
                if (t.Type == TokenKind.FUNC_NAMESEP)
                    return 2;
                return IsColumnRef(t, request.Tokens) ? 1 : 0;
            }).ToArray();

            // Argument 0 is offered both as the first member of group 1 with group 0 left out and
            // as group 0 itself; new int[1] is the one-element array {0}.
            if (request.CurrentParamIndex == 0)
            {
                // Just straight-up expression.
                var info = GetCalltipUsingParameterGroups(function, 1, 0, 0, new int[1]);
                info.AddAlternativeUsingParameterGroups(0, 0, 0);
                return info;
            }

            // Argument classes exist only for typed arguments, so a caret past them gets no tip.
            if (request.CurrentParamIndex - 1 >= paramIndexTypes.Length)
                return null;

            // An expression as the first argument shifts group 1 by one slot and keeps group 0 in
            // the syntax; otherwise group 0 is left out.
            var hasGrandTotalFilter = paramIndexTypes[0] == 0;
            // Counts the column references before the caret, which sets how far into the repeating
            // group the caret is.
            var numColrefGroups = paramIndexTypes.Take(request.CurrentParamIndex).Count(p => p == 1);
            // Trace for class 0 before argument 1 with types [0]: there are no column refs, so the
            // base is 0*3+1=1, the group starts at 1 and the offset is 0.
            if (paramIndexTypes[request.CurrentParamIndex - 1] == 0)
            {
                // Column reference. 1-indexed, skip over prev Name ColumnName, ColumnName, groups, then add counts of 0 and 2.
                return GetCalltipUsingParameterGroups(function, 1, numColrefGroups * 3 + (hasGrandTotalFilter ? 1 : 0), hasGrandTotalFilter ? 1 : 0, hasGrandTotalFilter ? null : new int[1]);
            }

            // Trace for types [0,1] at argument 2: there is one column ref, so the base is
            // (1-1)*3+2=2, the group starts at 1 and the offset is 1 within group 1.
            if (paramIndexTypes[request.CurrentParamIndex - 1] == 1)
            {
                // End of a column reference, so add column ref group.
                return GetCalltipUsingParameterGroups(function, 1, (numColrefGroups - 1) * 3 + (hasGrandTotalFilter ? 2 : 1), hasGrandTotalFilter ? 1 : 0, hasGrandTotalFilter ? null : new int[1]);
            }

            // After a name, the caret may be a column of that name's list or the start of the next
            // part. The main tip counts with optional members dropped, and the alternative counts
            // with them kept.
            if (paramIndexTypes[request.CurrentParamIndex - 1] == 2)
            {
                var info = GetCalltipUsingParameterGroups(function, 1, numColrefGroups * 2 + (hasGrandTotalFilter ? 1 : 0), hasGrandTotalFilter ? 1 : 0, hasGrandTotalFilter ? null : new int[1], true);
                info.AddAlternativeUsingParameterGroups(1, (numColrefGroups - 1) * 3 + (hasGrandTotalFilter ? 3 : 2), hasGrandTotalFilter ? 1 : 0, hasGrandTotalFilter ? null : new int[1]);
                return info;
            }

            return null;
        }

        private static CalltipInfo GetSummarizeColumnsGroupByCalltip(FunctionMetadata function, CalltipRequest request)
        {
            if (request.CurrentParamIndex == -1)
            {
                return GetSimpleCalltip(function, request.CurrentParamIndex);
            }

            // The first argument that is neither a full column reference nor a close paren is
            // taken as a filter table. A missing one becomes int.MaxValue so the range tests below
            // treat it as never reached.
            var firstFilterTableIndex = request.ParameterTokens.FirstIndexOf(t => !DaxParserHelper.IsFullColumnRef(t, request.Tokens) && t.Type != TokenKind.FUNC_CLOSEPAREN);
            if (firstFilterTableIndex == -1)
                firstFilterTableIndex = int.MaxValue;
            // The first name-separator argument starts the name/expression part; none also becomes
            // int.MaxValue.
            var firstNameIndex = request.ParameterTokens.FirstIndexOf(t => t.Type == TokenKind.FUNC_NAMESEP);
            if (firstNameIndex == -1)
                firstNameIndex = int.MaxValue;
            var index = request.CurrentParamIndex;
            // Before any filter table or name, the caret is among the leading columns of group 0.
            if (index < firstFilterTableIndex && index < firstNameIndex)
            {
                var info = GetCalltipUsingParameterGroups(function, 0, index, 0);
                // Alternatives are added only at the last argument, where the next argument could
                // still begin group 1 or group 2.
                if (request.RemainingParams > 0)
                    return info;
                info.AddAlternativeUsingParameterGroups(1, index, index);
                // Group 2 starting here is shown without group 1 because no filter table comes
                // before it.
                info.AddAlternativeUsingParameterGroups(2, index, index, new[] {1});
                return info;
            }

            // Between the first filter table and the first name, the caret is counted within group
            // 1 from that table.
            if (index >= firstFilterTableIndex && index < firstNameIndex)
            {
                var info = GetCalltipUsingParameterGroups(function, 1, index, firstFilterTableIndex);
                if (request.RemainingParams > 0)
                    return info;
                info.AddAlternativeUsingParameterGroups(2, index, index);
                // At the first filter table itself, the argument could still be read as another
                // group-0 column, so that reading is also offered.
                if (index == firstFilterTableIndex)
                    info.AddAlternativeUsingParameterGroups(0, index, 0);
                return info;
            }

            if (index >= firstNameIndex)
            {
                // After the first name, the caret is counted within group 2. Group 1 is left out
                // when no filter table precedes the names, and groups 0 and 1 are left out when a
                // name is the first argument.
                var info = GetCalltipUsingParameterGroups(function, 2, index, firstNameIndex,
                    firstFilterTableIndex > firstNameIndex ? new[] { 1 } : firstNameIndex == 0 ? new[] {0, 1} : null);
                if (request.RemainingParams > 0)
                    return info;
                // At the first name, the argument may instead be a filter table, so group 1
                // starting there is offered.
                if (index == firstNameIndex)
                    info.AddAlternativeUsingParameterGroups(1, index, firstNameIndex);
                return info;
            }

            return null;
        }

        /// <summary>
        /// Renders all parameter groups in order, numbering the selected group's members with the
        /// repetition the caret is in, and returns the inclusive range of the selected member.
        /// </summary>
        internal static string GetSyntaxUsingParameterGroups(FunctionMetadata function, int groupIndex, int baseParameterIndex, int firstGroupParamIndex, int[] skipGroups,
                                                           bool skipOptional,
                                                           out (int, int) highlight)
        {
            // Stays (0, 0) when no member is highlighted.
            highlight = (0, 0);
            var groups = function.ParameterGroups;
            // With skipOptional, the selected group's optional members are dropped from both the
            // index arithmetic and the rendered syntax.
            var group = skipOptional
                ? groups[groupIndex].Parameters.Where(p => !p.Optional).ToArray()
                : groups[groupIndex].Parameters;
            // The offset from the group's first argument gives the member and the repetition. With
            // a group of 2, base 5 and first 1, the offset is 4, giving member 0 in repetition 3.
            var paramIndex = (baseParameterIndex - firstGroupParamIndex) % group.Length;
            var repeatIndex = (baseParameterIndex - firstGroupParamIndex) / group.Length + 1;
            string syntax = function.Name + " ( ";
            bool first = true;
            for (var groupI = 0; groupI < groups.Count; ++groupI)
            {
                // Left-out groups produce no text, but their indices still count for the groupI !=
                // groupIndex test.
                if (skipGroups != null && skipGroups.Contains(groupI))
                    continue;
                // Past the first repetition, an ellipsis is put before a repeatable group that
                // begins a run of repeatable groups to show the earlier repetitions. It needs no
                // leading separator when nothing has been written yet.
                if (groups[groupI].Repeatable && repeatIndex > 1)
                {
                    if (groupI == 0 || !groups[groupI - 1].Repeatable)
                        syntax += first ? "... , " : " , ...";
                }

                group = skipOptional && groupIndex == groupI
                    ? groups[groupI].Parameters.Where(p => !p.Optional).ToArray()
                    : groups[groupI].Parameters;

                for (var j = 0; j < group.Length; ++j)
                {
                    var param = group[j];
                    // A member is bracketed when it or its whole group is optional.
                    var isOptional = groups[groupI].Optional || param.Optional;
                    if (!first)
                        syntax += " , ";
                    first = false;
                    // Groups other than the selected one are listed by plain name with no
                    // repetition number.
                    if (groupI != groupIndex)
                    {
                        syntax += isOptional ? $"[{param.Name}]" : param.Name;
                        continue;
                    }

                    // Highlight start is taken before appending and the end after it, so the range
                    // covers the member's text including brackets.
                    if (j == paramIndex)
                    {
                        highlight.Item1 = syntax.Length;
                    }

                    // Members of a repeatable group get the repetition number, e.g. "Name3" or
                    // "[Name3]".
                    if (groups[groupI].Repeatable)
                        syntax += isOptional ? $"[{param.Name}{repeatIndex}]" : $"{param.Name}{repeatIndex}";
                    else syntax += isOptional ? $"[{param.Name}]" : param.Name;

                    if (j == paramIndex)
                    {
                        highlight.Item2 = syntax.Length - 1;
                    }
                }

                // Every repeatable group is followed by an ellipsis to show that it can repeat
                // further.
                if (groups[groupI].Repeatable)
                {
                    syntax += " , ...";
                }
            }

            syntax += ")";
            return syntax;
        }

        /// <summary>
        /// CONCATENATEX uses the flat rendering for its first three arguments and cycles through
        /// group 1 from argument 3 onward.
        /// </summary>
        private static CalltipInfo GetCalltipConcatenatex(FunctionMetadata function, CalltipRequest request)
        {
            if (request.CurrentParamIndex <= 2)
                return GetSimpleCalltip(function, request.CurrentParamIndex);

            return GetCalltipUsingParameterGroups(function, 1, request.CurrentParamIndex, 3);
        }

        /// <summary>
        /// Describes the selected member of a parameter group. The member index is worked out the
        /// same way as in GetSyntaxUsingParameterGroups so that the description and the highlight
        /// agree.
        /// </summary>
        private static CalltipInfo GetCalltipUsingParameterGroups(FunctionMetadata function, int groupIndex,
                                                                               int baseParameterIndex,
                                                                               int firstGroupParamIndex,
                                                                               int[] skipGroups = null,
                                                                               bool skipOptional = false)
        {
            var info = new CalltipInfo
            {
                Function = function,
                ParameterIndex = baseParameterIndex,
            };
            var groups = function.ParameterGroups;
            var group = skipOptional
                ? groups[groupIndex].Parameters.Where(p => !p.Optional).ToArray()
                : groups[groupIndex].Parameters;
            // Modulo the group length lets the caret run through many repetitions of the same
            // group, e.g. offset 4 in a group of 2 picks member 0.
            var paramIndex = (baseParameterIndex - firstGroupParamIndex) % group.Length;
            info.Parameter = group[paramIndex];
            info.Description = info.Parameter.Description;
            info.Syntax = GetSyntaxUsingParameterGroups(function, groupIndex, baseParameterIndex, firstGroupParamIndex,
            skipGroups, skipOptional, out var highlight);

            info.HighlightFrom = highlight.Item1;
            info.HighlightUntil = highlight.Item2;

            return info;
        }

        /// <summary>
        /// Adds call-site details after rendering so each renderer only has to build the syntax.
        /// </summary>
        private static CalltipInfo GetCalltipInfo(CalltipRequest request)
        {
            var info = GetCalltipInfoInternal(request);
            if (info != null)
            {
                // Parameter tokens are stored ordered by token index, independent of the order
                // they were collected in.
                info.ParameterTokens = request.ParameterTokens.OrderBy(t => t.TokenIndex).ToList();
                info.FunctionTokenIndex = request.FunctionToken.TokenIndex;
                info.FunctionTokenPosition = request.FunctionToken.StartIndex;
            }

            return info;
        }

        private static CalltipInfo GetCalltipInfoInternal(CalltipRequest request)
        {
            var type = request.FunctionToken.Type;
            var paramIndex = request.CurrentParamIndex;
            var remainingParams = request.RemainingParams;

            // A token kind with no metadata entry produces no tip.
            if (!DaxMetadata.Functions.TryGetValue(type, out var function)) return null;

            switch (type)
            {
                case TokenKind.FUNC_DATATABLE: // DATATABLE ( Name , Expression, [ColumnName, Type], ... [ColumnName, Type] [, rowcount, expression, ...] )
                    return GetDataTableCalltip(function, request);
                case TokenKind.FUNC_CLOSINGBALANCEYEAR:
                case TokenKind.FUNC_OPENINGBALANCEYEAR:
                case TokenKind.FUNC_TOTALYTD:
                    // Uses the flat rendering; at the third argument with nothing after it, an
                    // alternative is added through AddAlternative(2, 3).
                    var info = GetSimpleCalltip(function, paramIndex);
                    if (paramIndex == 2 && remainingParams == 0)
                        info.AddAlternative(2, 3);
                    return info;
                case TokenKind.FUNC_GROUPBY:
                case TokenKind.FUNC_SUMMARIZE:
                    // Handles all variations
                    return GetSummarizeGroupByCalltip(function, request);
                case TokenKind.FUNC_SUMMARIZECOLUMNS:
                    return GetSummarizeColumnsGroupByCalltip(function, request);
                case TokenKind.FUNC_ROLLUPADDISSUBTOTAL:
                    return GetRollupAddIsSubtotalCalltip(function, request);
                case TokenKind.FUNC_ALL:
                case TokenKind.FUNC_ALLNOBLANKROW:
                case TokenKind.FUNC_ALLSELECTED:
                case TokenKind.FUNC_REMOVEFILTERS:
                    return GetAllCalltip(function, request);
                default:
                    // Functions whose parameters never repeat always use the flat rendering; the
                    // remaining cases need a repeating layout.
                    if (!function.HasRepeatableParameters)
                        return GetSimpleCalltip(function, paramIndex);

                    // Functions with repeatable parameters that are not listed here get no tip.
                    switch (type)
                    {
                        case TokenKind.FUNC_ALLEXCEPT: // ALLEXCEPT ( TableName , ColumnName [ , ColumnName [ , … ] ] )
                        case TokenKind.FUNC_CALCULATE:
                        case TokenKind.FUNC_CALCULATETABLE:
                        case TokenKind.FUNC_COALESCE: // COALESCE ( <expr>, <expr> [, <expr>]… )
                        case TokenKind.FUNC_COMBINEVALUES:
                        case TokenKind.FUNC_CONTAINSROW:
                        case TokenKind.FUNC_CROSSJOIN:
                        case TokenKind.FUNC_ISSELECTEDMEASURE:
                        case TokenKind.FUNC_ROLLUP:
                        case TokenKind.FUNC_ROLLUPGROUP:
                        case TokenKind.FUNC_TREATAS:
                        case TokenKind.FUNC_UNION:
                            return GetCalltipTailRepeatable(function, paramIndex);
                        case TokenKind.FUNC_ADDCOLUMNS:
                        case TokenKind.FUNC_CONTAINS:
                        case TokenKind.FUNC_LOOKUPVALUE:
                        case TokenKind.FUNC_ROW:
                        case TokenKind.FUNC_SELECTCOLUMNS:
                        case TokenKind.FUNC_SWITCH:
                            return GetCalltipDoubleTailRepeatable(function, paramIndex, remainingParams);
                        case TokenKind.FUNC_ISAFTER:
                        case TokenKind.FUNC_ISONORAFTER:
                            return GetCalltipIsOnOrAfter(function, request);
                        case TokenKind.FUNC_CONCATENATEX:
                            return GetCalltipConcatenatex(function, request);
                        case TokenKind.FUNC_TOPN:
                        case TokenKind.FUNC_TOPNPERCENT:
                            return GetCalltipDoubleTailRepeatable(function, paramIndex, remainingParams);
                        default:
                            return null;
                    }
            }
        }

        /// <summary>
        /// A syntax string plus the inclusive start and end of the highlighted parameter within it.
        /// </summary>
        private struct SyntaxHighlight
        {
            public string Syntax;
            public int HighlightFrom;
            public int HighlightTo;
        }

        /// <summary>
        /// Builds "NAME ( A, [B] )" from the flat parameter list, with optional members bracketed.
        /// An out-of-range index leaves both highlight bounds at 0.
        /// </summary>
        private static SyntaxHighlight GetSyntaxHighlightSimple(FunctionMetadata function,
            int highlightParamIndex)
        {
            SyntaxHighlight info = default;
            var paramList = function.Parameters;
            var numParams = paramList.Length;
            var curSyntax = function.Name + " ( ";
            for (var i = 0; i < numParams; ++i)
            {
                var param = paramList[i];
                if (i > 0)
                    curSyntax += ", ";

                if (i == highlightParamIndex)
                {
                    info.HighlightFrom = curSyntax.Length;
                }

                // Each parameter is written with a trailing space, so the highlight end excludes
                // it. For "ABS ( Number " the range is 6..11.
                curSyntax += param.Optional ? $"[{param.Name}] " : param.Name + " ";

                if (i == highlightParamIndex)
                {
                    info.HighlightTo = curSyntax.Length - 2;
                }
            }

            curSyntax += ")";

            info.Syntax = curSyntax;
            return info;
        }

        // CONCATENATE ( , … )
        private static CalltipInfo GetCalltipTailRepeatable(FunctionMetadata function, int highlightParamIndex)
        {
            /**
             * We want to loop through the syntax pieces and parameters at the same time.
             * The parameters that are repeatable should continue to repeat until we reach the index of the parameter we're highlighting.
             */

            var info = new CalltipInfo();
            // Renders a signature whose last declared parameter repeats, extending it until the
            // caret's argument appears. With no argument selected, the name is highlighted and the
            // function description is used.
            info.Function = function;
            info.ParameterIndex = highlightParamIndex;
            // An argument past the declared list is described by the last parameter, the repeating
            // one.
            info.Parameter = highlightParamIndex >= 0 ? function.Parameters[Math.Min(highlightParamIndex, function.Parameters.Length - 1)] : null;
            info.Description = info.Parameter?.Description ?? function.Description;
            info.HighlightFrom = 0;
            info.HighlightUntil = info.Function.Name.Length - 1;
            // When the repeating parameter is optional, its first occurrence is bracketed as well.
            var repeatingParamsOptional = function.Parameters[function.Parameters.Length - 1].Optional;

            var paramList = function.Parameters;
            var paramCount = paramList.Length;
            var curSyntax = function.Name + " ( ";
            // Runs at least to the caret's argument, reusing the last parameter for extra slots.
            // For parameters A, B with the caret on argument 3, the text is "A, B1, [B2], [B3]"
            // with B3 highlighted.
            for (var i = 0; i < Math.Max(paramCount, highlightParamIndex + 1); ++i)
            {
                var param = paramList[Math.Min(i, paramCount - 1)];
                if (i > 0)
                    curSyntax += ", ";

                // Numbering starts at 1 on the last declared parameter: i - paramCount + 2 gives 1
                // there and 2 on the first extra slot.
                var repeatNumber = i >= paramCount - 1 ? $"{i - paramCount + 2}" : "";

                if (i == highlightParamIndex)
                {
                    info.HighlightFrom = curSyntax.Length;
                }

                // Extra slots are always bracketed, since arguments past the declared list are
                // optional repetitions.
                curSyntax += i >= paramCount || (repeatingParamsOptional && i == paramCount - 1) ? $"[{param.Name}{repeatNumber}] " : param.Name + repeatNumber + " ";

                if (i == highlightParamIndex)
                {
                    info.HighlightUntil = curSyntax.Length - 2;
                }
            }

            // The trailing ellipsis shows that more repetitions may follow.
            curSyntax += ", ...)";

            info.Syntax = curSyntax;
            return info;
        }

        private static CalltipInfo GetCalltipSpecificParameter(FunctionMetadata function,
            List<int[]> paramGroups)
        {
            return null;
        }

        /// <summary>
        /// Renders mandatory leading parameters, then a pair that repeats, then at most one
        /// optional trailing parameter. It shows the first pair, an ellipsis for skipped pairs and
        /// the pair holding the caret.
        /// </summary>
        private static CalltipInfo GetCalltipDoubleTailRepeatable(FunctionMetadata function,
                                                                                   int highlightParamIndex,
                                                                                   int remainingParams)
        {
            /**
             * Custom case for manually figuring out syntax for functions with mandatory prefix parameters, then a repeating pair of parameters, then at most one optional steady parameter.
             * Example:
             * - LOOKUPVALUE: LOOKUPVALUE ( <result_columnName>, <search_columnName>, <search_value> [, [<search_columnName>,] <search_value> [, … ] ] )
             */
            var paramList = function.Parameters;
            // Counts the leading parameters that are neither optional nor repeatable; the
            // repeating pair starts at this index.
            var repeatableParamIndex =
                function.Parameters.TakeWhile(p => !p.Optional && !p.Repeatable)
                    .Count(); // Prefix mandatory params count.
            // Counts trailing parameters that are optional and not repeatable.
            var numOptionalSuffixSteadyParams =
                function.Parameters.Reverse().TakeWhile(p => p.Optional && !p.Repeatable)
                    .Count(); // Suffix optional steady params.

            // A single optional trailing parameter is rendered after the repeats and can give an
            // alternative reading.
            var repeatsRemainingParamsInSyntax = numOptionalSuffixSteadyParams == 1;

            var paramCount = paramList.Length;
            // Finds the zero-based pair the caret is in, or -1 while it is in the leading part.
            // With one leading parameter, argument 4 falls in pair (4-1)/2=1.
            var highlightRepeatIndex = highlightParamIndex >= repeatableParamIndex
                ? (highlightParamIndex - repeatableParamIndex) / 2
                : -1; // 0 indicates index zero, -1 indicates the default
            // Maps the argument onto a declared parameter for its description. With one leading
            // parameter, argument 4 maps to 1 + (3 % 2) = 2, the second member of the pair.
            var highlightParamMod = highlightParamIndex < repeatableParamIndex
                ? highlightParamIndex
                : (highlightParamIndex - repeatableParamIndex) % 2 + repeatableParamIndex;

            // Throw stuff if not as expected.
            if (paramCount != repeatableParamIndex + 2 + numOptionalSuffixSteadyParams)
            {
                // Metadata not shaped as leading parameters, a pair of repeatable parameters with
                // the same optionality, and at most one optional non-repeatable trailing parameter
                // is rejected with NotSupportedException.
                throw new NotSupportedException();
            }

            if (!paramList[repeatableParamIndex].Repeatable)
            {
                throw new NotSupportedException();
            }

            if (!paramList[repeatableParamIndex + 1].Repeatable)
            {
                throw new NotSupportedException();
            }

            if (paramList[repeatableParamIndex].Optional != paramList[repeatableParamIndex + 1].Optional)
            {
                throw new NotSupportedException();
            }

            if (numOptionalSuffixSteadyParams > 1)
            {
                throw new NotSupportedException();
            }

            if (repeatsRemainingParamsInSyntax && !paramList[repeatableParamIndex + 2].Optional)
            {
                throw new NotSupportedException();
            }

            if (repeatsRemainingParamsInSyntax && paramList[repeatableParamIndex + 2].Repeatable)
            {
                throw new NotSupportedException();
            }

            var info = new CalltipInfo();
            info.Function = function;
            // The highlight end starts on the name, as a fallback when no argument matches.
            info.HighlightUntil = function.Name.Length - 1;

            var curSyntax = function.Name + " ( ";

            // Holds the syntax up to just before the caret's pair, when that pair's first argument
            // might instead be the optional trailing parameter.
            string altFirstSyntax = null;

            // All mandatory prefix params.
            for (var i = 0; i < repeatableParamIndex; ++i)
            {
                // Leading parameters are written by plain name, without brackets or numbers.
                var param = paramList[i];
                if (i > 0)
                    curSyntax += ", ";

                if (i == highlightParamIndex)
                {
                    info.HighlightFrom = curSyntax.Length;
                }

                curSyntax += param.Name;

                if (i == highlightParamIndex)
                {
                    info.HighlightUntil = curSyntax.Length - 1;
                }
            }

            // Repeats and stuff
            for (var repeatI = 0; repeatI <= Math.Max(highlightRepeatIndex, 0); ++repeatI)
            {
                // Pairs between the first and the caret's pair are collapsed into one ellipsis,
                // written once at the second pass.
                if (repeatI == 1 && repeatI < highlightRepeatIndex)
                    curSyntax += ", ...";

                // Skipped pairs write nothing; only pair 0 and the caret's pair are rendered.
                if (repeatI >= 1 && repeatI < highlightRepeatIndex) continue;
                for (var j = 0; j < 2; ++j)
                {
                    // Trace with one leading parameter and the caret on argument 6: pair 0 gives
                    // "R, S1, V1", then ", ...", then pair 2 gives ", [S3], [V3]" with V3
                    // highlighted, since 1+2*2+1=6.
                    var paramIndex = repeatableParamIndex + repeatI * 2 + j;

                    // A last argument that opens a later pair could also be the optional trailing
                    // parameter, so the text so far is kept for an alternative.
                    if (repeatsRemainingParamsInSyntax && remainingParams == 0 && j == 0 &&
                        repeatI == highlightRepeatIndex &&
                        paramIndex == highlightParamIndex && repeatI > 0)
                        altFirstSyntax = curSyntax;

                    // With no leading parameters, the first pair member is not preceded by a
                    // separator.
                    if (paramIndex > 0)
                        curSyntax += ", ";

                    if (paramIndex == highlightParamIndex)
                    {
                        info.HighlightFrom = curSyntax.Length;
                    }

                    // The first pair is written unbracketed as required; later pairs are bracketed
                    // and numbered by their pair position.
                    curSyntax += repeatI == 0 ? $"{paramList[j + repeatableParamIndex].Name}{repeatI + 1}" : $"[{paramList[j + repeatableParamIndex].Name}{repeatI + 1}]";

                    if (paramIndex == highlightParamIndex)
                    {
                        info.HighlightUntil = curSyntax.Length - 1;
                    }
                }
            }

            // Last optional suffix param
            curSyntax += ", ...";
            // The optional trailing parameter follows the ellipsis in brackets.
            if (repeatsRemainingParamsInSyntax)
            {
                var lastParam = paramList.Last();
                curSyntax += ", [" + lastParam.Name + "]";

                if (altFirstSyntax != null)
                {
                    // Skipping ", " puts the start on "[", so the alternative's highlight covers
                    // "[Name]" through its closing bracket.
                    var altHighlightFrom = altFirstSyntax.Length + 2;
                    altFirstSyntax += ", [" + lastParam.Name + "]";
                    info.AddAlternative(altFirstSyntax + " ) ", (altHighlightFrom, altFirstSyntax.Length - 1),
                                        lastParam);
                }
            }

            curSyntax += " ) ";

            info.Syntax = curSyntax;
            // Arguments in the leading part or a pair use the description of the parameter they
            // map to; an argument index of -1 gives the function description and no parameter.
            info.Description = highlightParamMod == -1 ? function.Description : paramList[highlightParamMod].Description;
            info.Parameter = highlightParamMod >= 0 ? paramList[highlightParamMod] : null;
            info.ParameterIndex = highlightParamIndex;

            return info;
        }
    }
}
