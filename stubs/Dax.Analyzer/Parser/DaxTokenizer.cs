// Part of the replacement for the DAX analyzer library, written from its callers: locale conversion of DAX text.
using System.Linq;
using Dax.Analyzer.Internal;

namespace Dax.Analyzer.Parser
{
    public static class DaxTokenizer
    {
        /// <summary>
        /// Converts DAX written in the other locale to <paramref name="target"/>: list and decimal
        /// separators are swapped; strings, names and comments are left alone.
        /// </summary>
        public static string ConvertDax(string dax, DaxLocale target)
        {
            var source = target == DaxLocale.USEnglish ? DaxLocale.NonUSEnglish : DaxLocale.USEnglish;
            return string.Concat(DaxLexer.Tokenize(dax, source).Select(t =>
                t.Type == DaxLexer.COMMA ? target.ListSeparator.ToString() :
                t.Type == DaxLexer.NUMBER ? t.Text.Replace(source.DecimalSeparator, target.DecimalSeparator) :
                dax.Substring(t.StartIndex, t.StopIndex - t.StartIndex + 1)));
        }
    }
}
