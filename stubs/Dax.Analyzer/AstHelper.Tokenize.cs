// Part of the replacement for the DAX analyzer library, written from its callers: tokenizing entry point.
using System.Collections.Generic;
using Antlr4.Runtime;
using Dax.Analyzer.Internal;
using Dax.Analyzer.Parser;

namespace Dax.Analyzer
{
    public static partial class AstHelper
    {
        /// <summary>
        /// The tokens of <paramref name="text"/> (see <see cref="DaxLexer.Tokenize"/>). Without
        /// <paramref name="includeHidden"/> only default-channel tokens are returned, keeping their
        /// TokenIndex in the full list.
        /// </summary>
        public static List<IToken> Tokenize(string text, DaxLocale locale, bool includeHidden)
        {
            var tokens = DaxLexer.Tokenize(text ?? "", locale);
            if (!includeHidden)
            {
                tokens.RemoveAll(t => t.Channel != Lexer.DefaultTokenChannel);
            }
            return tokens;
        }
    }
}
