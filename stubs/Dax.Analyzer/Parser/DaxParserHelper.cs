// Part of the replacement for the DAX analyzer library, written from its callers: token list navigation and classification.
using System;
using System.Collections.Generic;
using System.Linq;
using Antlr4.Runtime;

namespace Dax.Analyzer.Parser
{
    /// <summary>
    /// Questions about tokens and positions in a token list from <see cref="DaxLexer.Tokenize"/>
    /// (every channel kept, TokenIndex equal to the list index, spans covering every character).
    /// Methods never return null: <see cref="NotFoundToken.Instance"/> stands for "no token".
    /// </summary>
    public static class DaxParserHelper
    {
        /// <summary>The "no token" sentinel: TokenIndex, StartIndex and StopIndex -1, type Eof.</summary>
        public sealed class NotFoundToken : IToken
        {
            public static IToken Instance { get; } = new NotFoundToken();

            private NotFoundToken() { }

            public string Text => "";
            public int Type => DaxLexer.Eof;
            public int Line => -1;
            public int Column => -1;
            public int Channel => Lexer.DefaultTokenChannel;
            public int TokenIndex => -1;
            public int StartIndex => -1;
            public int StopIndex => -1;
            public ITokenSource TokenSource => null;
            public ICharStream InputStream => null;
        }

        public static bool Exists(IToken token) => token != null && !(token is NotFoundToken);

        public static bool IsWhitespace(IToken token) => token.Type == DaxLexer.WS;
        public static bool IsComment(this IToken token) => token.Type == DaxLexer.LINE_COMMENT || token.Type == DaxLexer.BLOCK_COMMENT;
        public static bool IsIgnored(this IToken token) => IsWhitespace(token) || IsComment(token);

        /// <summary>Function-name tokens, whatever follows them.</summary>
        public static bool IsFunction(this IToken token) => IsFunction(token.Type);
        public static bool IsFunction(int type) => (type > 0 && type < DaxLexer.TYPE) || type == DaxLexer.VALUE;

        /// <summary>Reserved words, including the function names that also serve as keyword arguments.</summary>
        public static bool IsKeyword(this IToken token)
        {
            var type = token.Type;
            return (type >= DaxLexer.TYPE && type <= DaxLexer.WEEK && type != DaxLexer.VALUE)
                || type == DaxLexer.NOT || type == DaxLexer.IN || KeywordFunctions.Contains(type);
        }

        private static readonly HashSet<int> KeywordFunctions = new HashSet<int> {
            DaxLexer.CURRENCY, DaxLexer.SECOND, DaxLexer.MINUTE, DaxLexer.HOUR,
            DaxLexer.DAY, DaxLexer.MONTH, DaxLexer.QUARTER, DaxLexer.YEAR };

        public static bool IsProperty(this IToken token) => token.Type >= DaxLexer.FORMATSTRING && token.Type <= DaxLexer.ISHIDDEN;

        /// <summary>"=", IN and the NOT..POW operators; not comma, dot, parentheses or braces.</summary>
        public static bool IsOperator(IToken token) => (token.Type >= DaxLexer.NOT && token.Type <= DaxLexer.POW) || token.Type == DaxLexer.IN;

        public static bool IsLiteral(IToken token) => token.Type == DaxLexer.STRING || token.Type == DaxLexer.NUMBER || token.Type == DaxLexer.DATETIME;

        /// <summary>Names the user types and auto-complete filters on (bare, quoted, bracketed, function and property names).</summary>
        public static bool IsText(IToken token) =>
            token.Type == DaxLexer.ID || token.Type == DaxLexer.QUOTED_IDENTIFIER || token.Type == DaxLexer.BRACKETED_IDENTIFIER || IsFunction(token) || IsProperty(token);

        /// <summary>Bare or quoted names, and keywords or function names spelled like a table name.</summary>
        public static bool IsMaybeTableRef(this IToken token) =>
            token.Type == DaxLexer.ID || token.Type == DaxLexer.QUOTED_IDENTIFIER || IsFunction(token) || IsKeyword(token) || IsProperty(token);

        public static bool IsColumnOrMeasureRef(this IToken token) => token.Type == DaxLexer.BRACKETED_IDENTIFIER;

        /// <summary>True for a table name directly followed by a [column].</summary>
        public static bool IsFullColumnRef(IToken token, IReadOnlyList<IToken> tokens) =>
            (token.Type == DaxLexer.ID || token.Type == DaxLexer.QUOTED_IDENTIFIER) && token.TokenIndex >= 0 &&
            token.TokenIndex + 1 < tokens.Count && tokens[token.TokenIndex + 1].Type == DaxLexer.BRACKETED_IDENTIFIER;

        public static bool IsOneOf(IToken token, params int[] types) => types.Contains(token.Type);

        /// <summary>True when only whitespace lies between the start of the token's line and the token.</summary>
        public static bool IsFirstOnLine(IToken token, IReadOnlyList<IToken> tokens)
        {
            for (var i = token.TokenIndex - 1; i >= 0; i--)
            {
                if (!IsWhitespace(tokens[i]))
                {
                    return false;
                }
                if (tokens[i].Text.Contains('\n'))
                {
                    return true;
                }
            }
            return true;
        }

        /// <summary>Finds the nearest earlier token of type t1 or t2.</summary>
        public static bool IsPrevOfType(IToken token, IReadOnlyList<IToken> tokens, int t1, int t2, out IToken found)
        {
            for (var i = token.TokenIndex - 1; i >= 0; i--)
            {
                if (tokens[i].Type == t1 || tokens[i].Type == t2)
                {
                    found = tokens[i];
                    return true;
                }
            }
            found = NotFoundToken.Instance;
            return false;
        }

        /// <summary>The next token that is not whitespace (comments count as tokens).</summary>
        public static IToken GetNext(this IToken token, IReadOnlyList<IToken> tokens) => Exists(token) ? GetNextNonWhitespace(tokens, token.TokenIndex) : NotFoundToken.Instance;

        /// <summary>The previous token that is not whitespace (comments count as tokens).</summary>
        public static IToken GetPrev(this IToken token, IReadOnlyList<IToken> tokens) => Exists(token) ? GetPrevNonWhitespace(tokens, token.TokenIndex) : NotFoundToken.Instance;

        public static IToken GetNextNonWhitespace(this IReadOnlyList<IToken> tokens, int index)
        {
            for (var i = Math.Max(index + 1, 0); i < tokens.Count; i++)
            {
                if (!IsWhitespace(tokens[i]))
                {
                    return tokens[i];
                }
            }
            return NotFoundToken.Instance;
        }

        public static IToken GetPrevNonWhitespace(IReadOnlyList<IToken> tokens, int index)
        {
            for (var i = Math.Min(index, tokens.Count) - 1; i >= 0; i--)
            {
                if (!IsWhitespace(tokens[i]))
                {
                    return tokens[i];
                }
            }
            return NotFoundToken.Instance;
        }

        /// <summary>The last non-whitespace token starting before pos (it may contain or touch pos); comments count.</summary>
        public static IToken GetNonWsTokenBefore(IReadOnlyList<IToken> tokens, int pos)
        {
            var index = IndexAt(tokens, Math.Min(pos - 1, LastStop(tokens)));
            return index < 0 ? NotFoundToken.Instance : GetPrevNonWhitespace(tokens, index + 1);
        }

        /// <summary>The token of any channel whose span contains pos.</summary>
        public static IToken GetTokenAtPos(this IReadOnlyList<IToken> tokens, int pos)
        {
            var index = IndexAt(tokens, pos);
            return index < 0 ? NotFoundToken.Instance : tokens[index];
        }

        /// <summary>
        /// Index of the token containing pos, -1 outside the text. Without includeChannel1 a
        /// whitespace token gives way to a neighbour: the token before it when pos is on the same
        /// line as that token, otherwise (pos after a line break, e.g. in indentation) the token
        /// after it.
        /// </summary>
        public static int GetTokenIndexAtPos(this IReadOnlyList<IToken> tokens, int pos, bool includeChannel1)
        {
            var index = IndexAt(tokens, pos);
            if (index < 0 || includeChannel1 || tokens[index].Channel != Lexer.Hidden)
            {
                return index;
            }
            var ws = tokens[index];
            var afterBreak = ws.Text.IndexOf('\n') is int nl && nl >= 0 && nl < pos - ws.StartIndex;
            if ((afterBreak || index == 0) && index + 1 < tokens.Count)
            {
                return index + 1;
            }
            return index > 0 ? index - 1 : index;
        }

        /// <summary>
        /// Index of the non-ignored token at the caret: the one containing pos - 1 (the caret is
        /// just after or inside it), else the nearest one before the caret. When no such token
        /// exists, returns ~0 (-1), the complement of the insertion index.
        /// </summary>
        public static int GetTextTokenIndexNear(this IReadOnlyList<IToken> tokens, int pos)
        {
            var index = IndexAt(tokens, Math.Min(pos - 1, LastStop(tokens)));
            for (var i = index; i >= 0; i--)
            {
                if (!IsIgnored(tokens[i]))
                {
                    return i;
                }
            }
            return ~0;
        }

        private static int LastStop(IReadOnlyList<IToken> tokens) => tokens.Count == 0 ? -1 : tokens[tokens.Count - 1].StopIndex;

        /// <summary>Binary search for the token whose span contains pos; -1 when none. The empty end-of-file token holds the end of the text.</summary>
        private static int IndexAt(IReadOnlyList<IToken> tokens, int pos)
        {
            if (tokens.Count > 0 && tokens[tokens.Count - 1].Type == DaxLexer.Eof && pos == tokens[tokens.Count - 1].StartIndex)
            {
                return tokens.Count - 1;
            }
            int lo = 0, hi = tokens.Count - 1;
            while (lo <= hi)
            {
                var mid = (lo + hi) / 2;
                if (pos < tokens[mid].StartIndex)
                {
                    hi = mid - 1;
                }
                else if (pos > tokens[mid].StopIndex)
                {
                    lo = mid + 1;
                }
                else
                {
                    return mid;
                }
            }
            return -1;
        }
    }
}
