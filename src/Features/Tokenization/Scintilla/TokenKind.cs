using Dax.Analyzer.Parser;

namespace DaxscillaEditor.Features.Tokenization.Scintilla
{
    /// <summary>
    /// Token types under the names the calltip code uses; each equals the DAX lexer's type.
    /// </summary>
    public static class TokenKind
    {
        public const int FUNC_OPENPAREN = DaxLexer.LPAREN;
        public const int FUNC_CLOSEPAREN = DaxLexer.RPAREN;
        public const int FUNC_OPENBRACKET = DaxLexer.LBRACKET;
        public const int FUNC_CLOSEBRACKET = DaxLexer.RBRACKET;
        public const int FUNC_COMMA = DaxLexer.COMMA;
        /// <summary>The "Name" string argument of SUMMARIZE, ADDCOLUMNS and the like.</summary>
        public const int FUNC_NAMESEP = DaxLexer.STRING;
        /// <summary>The [column] after a table name.</summary>
        public const int FUNC_COLNAMESEP = DaxLexer.BRACKETED_IDENTIFIER;
        public const int RAW_BR_IDENT_VALUE = DaxLexer.ID;
        public const int RAW_TICK_IDENT_VALUE = DaxLexer.QUOTED_IDENTIFIER;

        public const int FUNC_ADDCOLUMNS = DaxLexer.ADDCOLUMNS;
        public const int FUNC_ALL = DaxLexer.ALL;
        public const int FUNC_ALLEXCEPT = DaxLexer.ALLEXCEPT;
        public const int FUNC_ALLNOBLANKROW = DaxLexer.ALLNOBLANKROW;
        public const int FUNC_ALLSELECTED = DaxLexer.ALLSELECTED;
        public const int FUNC_CALCULATE = DaxLexer.CALCULATE;
        public const int FUNC_CALCULATETABLE = DaxLexer.CALCULATETABLE;
        public const int FUNC_CLOSINGBALANCEYEAR = DaxLexer.CLOSINGBALANCEYEAR;
        public const int FUNC_COALESCE = DaxLexer.COALESCE;
        public const int FUNC_COMBINEVALUES = DaxLexer.COMBINEVALUES;
        public const int FUNC_CONCATENATEX = DaxLexer.CONCATENATEX;
        public const int FUNC_CONTAINS = DaxLexer.CONTAINS;
        public const int FUNC_CONTAINSROW = DaxLexer.CONTAINSROW;
        public const int FUNC_CROSSJOIN = DaxLexer.CROSSJOIN;
        public const int FUNC_DATATABLE = DaxLexer.DATATABLE;
        public const int FUNC_GROUPBY = DaxLexer.GROUPBY;
        public const int FUNC_ISAFTER = DaxLexer.ISAFTER;
        public const int FUNC_ISONORAFTER = DaxLexer.ISONORAFTER;
        public const int FUNC_ISSELECTEDMEASURE = DaxLexer.ISSELECTEDMEASURE;
        public const int FUNC_LOOKUPVALUE = DaxLexer.LOOKUPVALUE;
        public const int FUNC_OPENINGBALANCEYEAR = DaxLexer.OPENINGBALANCEYEAR;
        public const int FUNC_REMOVEFILTERS = DaxLexer.REMOVEFILTERS;
        public const int FUNC_ROLLUP = DaxLexer.ROLLUP;
        public const int FUNC_ROLLUPADDISSUBTOTAL = DaxLexer.ROLLUPADDISSUBTOTAL;
        public const int FUNC_ROLLUPGROUP = DaxLexer.ROLLUPGROUP;
        public const int FUNC_ROW = DaxLexer.ROW;
        public const int FUNC_SELECTCOLUMNS = DaxLexer.SELECTCOLUMNS;
        public const int FUNC_SUMMARIZE = DaxLexer.SUMMARIZE;
        public const int FUNC_SUMMARIZECOLUMNS = DaxLexer.SUMMARIZECOLUMNS;
        public const int FUNC_SWITCH = DaxLexer.SWITCH;
        public const int FUNC_TOPN = DaxLexer.TOPN;
        public const int FUNC_TOPNPERCENT = DaxLexer.TOPNPERCENT;
        public const int FUNC_TOTALYTD = DaxLexer.TOTALYTD;
        public const int FUNC_TREATAS = DaxLexer.TREATAS;
        public const int FUNC_UNION = DaxLexer.UNION;
    }
}
