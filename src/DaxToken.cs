using Antlr4.Runtime;
using Dax.Analyzer.Parser;

namespace DaxscillaEditor
{
    /// <summary>
    /// A lexer token with its index in the editor's Tokens and its kind as the editor features see
    /// it. EOF stands for "no token here".
    /// </summary>
    public class DaxToken
    {
        public static DaxToken EOF { get; } = new DaxToken(null, int.MaxValue);

        public DaxTokenType Type { get; }
        /// <summary>
        /// Start character of the token; 0 for EOF.
        /// </summary>
        public int From { get; }
        /// <summary>
        /// Index in Tokens; int.MaxValue for EOF, so it comes after every real token.
        /// </summary>
        public int Index { get; }

        public DaxToken(IToken token, int index)
        {
            Index = index;
            From = token?.StartIndex ?? 0;
            Type = token == null ? DaxTokenType.EOF : GetTokenType(token);
        }

        private static DaxTokenType GetTokenType(IToken token)
        {
            switch (token.Type)
            {
                case DaxLexer.Eof: return DaxTokenType.EOF;
                case DaxLexer.QUOTED_IDENTIFIER: return DaxTokenType.Table;
                case DaxLexer.ID: return DaxTokenType.TableOrVariable;
                case DaxLexer.BRACKETED_IDENTIFIER: return DaxTokenType.ColumnOrMeasure;
                case DaxLexer.STRING: return DaxTokenType.StringLiteral;
                // The decimal separator is '.' or, in the non-US locale, ','.
                case DaxLexer.NUMBER: return token.Text.IndexOfAny(new[] { '.', ',' }) >= 0 ? DaxTokenType.RealLiteral : DaxTokenType.IntegerLiteral;
                case DaxLexer.LPAREN: return DaxTokenType.OpenParens;
                case DaxLexer.RPAREN: return DaxTokenType.CloseParens;
                case DaxLexer.COMMA: return DaxTokenType.Comma;
            }
            if (DaxParserHelper.IsFunction(token)) return DaxTokenType.Function;
            if (DaxParserHelper.IsKeyword(token)) return DaxTokenType.Keyword;
            if (DaxParserHelper.IsOperator(token)) return DaxTokenType.Operator;
            if (DaxParserHelper.IsComment(token)) return DaxTokenType.Comment;
            if (DaxParserHelper.IsWhitespace(token)) return DaxTokenType.Whitespace;
            return DaxTokenType.Other;
        }
    }
}
