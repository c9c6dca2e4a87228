/*
 * Finds the token that covers a text position in an IDaxProvider's token list, through
 * DaxParserHelper.GetTokenIndexAtPos with its third argument false.
 */
using DaxscillaEditor.Contracts;
using Dax.Analyzer.Parser;

namespace DaxscillaEditor.Utilities
{
    public static class DaxscillaExtensions
    {
        public static DaxToken GetTokenAtPos(this IDaxProvider daxscilla, int position)
        {
            int index = DaxParserHelper.GetTokenIndexAtPos(daxscilla.Tokens, position, false);
            // A negative index means no token at the position, and callers get DaxToken.EOF rather
            // than null.
            if (index >= 0)
                return new DaxToken(daxscilla.Tokens[index], index);

            return DaxToken.EOF;
        }

        public static int GetTokenIndexAtPos(this IDaxProvider daxscilla, int position)
        {
            return DaxParserHelper.GetTokenIndexAtPos(daxscilla.Tokens, position, false);
        }
    }
}
