/*
 * Holds one calltip syntax variant with its description, highlight range and parameter. Both tags
 * are false when Parameter is null.
 */
using Dax.Analyzer.Util;

namespace DaxscillaEditor.Features.Calltips
{
    public class SyntaxAlternative
    {
        public string Syntax, Description;
        public int HighlightFrom, HighlightUntil;
        public ParameterMetadata Parameter;

        public bool IteratorTag => Parameter?.Iterator == true;
        public bool RowContextTag => Parameter?.RowContext == true;
    }
}
