using Antlr4.Runtime;

namespace DaxscillaEditor.Utilities
{
    public static class TokenExtensions
    {
        /// <summary>
        /// Rewraps token text in the delimiters its type implies, so joining tokens gives back
        /// formula text.
        /// </summary>
        public static string GetDax(this IToken token)
        {
            switch(token.Type)
            {
                case DaxParser.STRING: return $"\"{token.Text}\"";
                case DaxParser.IDENT: return token.Text;
                case DaxParser.QUOTED_IDENT: return $"'{token.Text}'";
                case DaxParser.BRACKETED_IDENT: return $"[{token.Text}]";

                // Unterminated tokens get only the opening delimiter, since no closing one was
                // typed.
                case DaxParser.ERR_BRACKET_WITHOUT_END: return $"[{token.Text}"; // Can only occur at the end of the query
                case DaxParser.ERR_STRING_WITHOUT_END: return $"\"{token.Text}"; // Can only occur at the end of the query
                case DaxParser.ERR_QUOTED_WITHOUT_END: return $"'{token.Text}"; // Can only occur at the end of the query
                case DaxParser.ERR_COMMENT_WITHOUT_END: return token.Text;
                case DaxParser.ERR_BLOCK_COMMENT_WITHOUT_END: return token.Text;

                // Catch-all: copy text
                default: return token.Text;
            }
        }

        /// <summary>
        /// Start and stop are inclusive offsets, so a token spanning 4 to 6 has length 3.
        /// </summary>
        public static int GetLength(this IToken token)
        {
            return token.StopIndex - token.StartIndex + 1;
        }
    }
}
