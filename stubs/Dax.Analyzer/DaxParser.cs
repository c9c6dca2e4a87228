// Part of the replacement for the DAX analyzer library, written from its callers: the token names TokenExtensions.GetDax uses.
using Dax.Analyzer.Parser;

/// <summary>
/// Token types under the names GetDax uses. The tokenizer gives unterminated strings and names
/// their normal type, so the ERR_* types never occur in its output.
/// </summary>
public static class DaxParser
{
    public const int STRING = DaxLexer.STRING, IDENT = DaxLexer.ID, QUOTED_IDENT = DaxLexer.QUOTED_IDENTIFIER, BRACKETED_IDENT = DaxLexer.BRACKETED_IDENTIFIER;
    public const int ERR_BRACKET_WITHOUT_END = 431, ERR_STRING_WITHOUT_END = 432, ERR_QUOTED_WITHOUT_END = 433, ERR_COMMENT_WITHOUT_END = 434, ERR_BLOCK_COMMENT_WITHOUT_END = 435;
}
