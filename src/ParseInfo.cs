using Dax.Analyzer;
using Dax.Analyzer.Ast;
using System.Collections.Generic;

namespace DaxscillaEditor
{
    /// <summary>
    /// Result of the last background parse: the tree and the messages whose 1-based index is the
    /// value of the error and warning indicators.
    /// </summary>
    public class ParseInfo
    {
        public List<DaxMessage> ParseMessages { get; } = new List<DaxMessage>();
        public DaxBaseNode SyntaxTree { get; set; }
        public bool ParsingCompleted { get; set; }

        public DaxBaseNode GetNodeAtPos(int pos) => SyntaxTree == null ? null : AstHelper.GetNodeAtPos(SyntaxTree, pos);
    }
}
