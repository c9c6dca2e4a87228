// Part of the replacement for the DAX analyzer library, written from its callers: token types and the DAX tokenizer.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Antlr4.Runtime;
using Dax.Analyzer.Internal;

namespace Dax.Analyzer.Parser
{
    /// <summary>
    /// DAX token types (function names 1..347 in alphabetical order, keywords 348.., literals, names and
    /// punctuation 390..) and a hand-written tokenizer producing <see cref="CommonToken"/>s.
    /// </summary>
    public static class DaxLexer
    {
        public const int Eof = TokenConstants.Eof;
        /// <summary>Channel of line and block comments; whitespace is on channel 1 (Lexer.Hidden).</summary>
        public const int COMMENTS = 2;

        // Function names; each is its own token type. AND/OR/NOT as words: AND_FN, OR_FN, NOT.
        public const int ABS = 1, ADDCOLUMNS = 10, ADDMISSINGITEMS = 11, ALL = 12, ALLCROSSFILTERED = 13, ALLEXCEPT = 14;
        public const int ALLNOBLANKROW = 15, ALLSELECTED = 16, AND_FN = 17, APPROXIMATEDISTINCTCOUNT = 18, AVERAGE = 23, AVERAGEA = 24;
        public const int AVERAGEX = 25, BLANK = 26, CALCULATE = 27, CALCULATETABLE = 28, CALENDAR = 29, CALENDARAUTO = 30;
        public const int CEILING = 31, CLOSINGBALANCEMONTH = 32, CLOSINGBALANCEQUARTER = 33, CLOSINGBALANCEYEAR = 34, COALESCE = 35, COMBINEVALUES = 36;
        public const int CONCATENATE = 37, CONCATENATEX = 38, CONTAINS = 39, CONTAINSROW = 40, CONTAINSSTRING = 41, CONTAINSSTRINGEXACT = 42;
        public const int CONVERT = 53, COUNT = 58, COUNTA = 59, COUNTAX = 60, COUNTBLANK = 61, COUNTROWS = 62;
        public const int COUNTX = 63, CROSSFILTER = 64, CROSSJOIN = 65, CURRENCY = 66, CURRENTGROUP = 67, CUSTOMDATA = 68;
        public const int DATATABLE = 69, DATE = 70, DATEADD = 71, DATEDIFF = 72, DATESBETWEEN = 73, DATESINPERIOD = 74;
        public const int DATESMTD = 75, DATESQTD = 76, DATESYTD = 77, DATEVALUE = 78, DAY = 79, DETAILROWS = 81;
        public const int DISTINCT = 82, DISTINCTCOUNT = 83, DISTINCTCOUNTNOBLANK = 84, DIVIDE = 85, EARLIER = 86, EARLIEST = 87;
        public const int EDATE = 88, ENDOFMONTH = 89, ENDOFQUARTER = 90, ENDOFYEAR = 91, EOMONTH = 92, ERROR = 93;
        public const int EVEN = 94, EXACT = 95, EXCEPT = 96, EXP = 97, FACT = 98, FILTER = 99;
        public const int FILTERS = 100, FIND = 101, FIRSTDATE = 102, FIRSTNONBLANK = 103, FIRSTNONBLANKVALUE = 104, FIXED = 105;
        public const int FLOOR = 106, FORMAT = 107, GCD = 108, GENERATE = 109, GENERATEALL = 110, GENERATESERIES = 111;
        public const int GROUPBY = 116, HASONEFILTER = 117, HASONEVALUE = 118, HOUR = 119, IF = 120, IFERROR = 121;
        public const int IGNORE = 122, INDEX = 123, INT = 124, INTERSECT = 125, ISAFTER = 126, ISBLANK = 127;
        public const int ISCROSSFILTERED = 128, ISEMPTY = 129, ISERROR = 130, ISEVEN = 131, ISFILTERED = 132, ISINSCOPE = 133;
        public const int ISLOGICAL = 134, ISNONTEXT = 135, ISNUMBER = 136, ISODD = 137, ISONORAFTER = 138, ISSELECTEDMEASURE = 139;
        public const int ISSUBTOTAL = 140, ISTEXT = 141, KEEPFILTERS = 142, LASTDATE = 143, LASTNONBLANK = 144, LASTNONBLANKVALUE = 145;
        public const int LCM = 146, LEFT = 147, LEN = 148, LN = 149, LOG = 150, LOG10 = 151;
        public const int LOOKUPVALUE = 152, LOWER = 153, MAX = 154, MAXA = 155, MAXX = 156, MEDIAN = 157;
        public const int MEDIANX = 158, MID = 159, MIN = 160, MINA = 161, MINUTE = 162, MINX = 163;
        public const int MOD = 164, MONTH = 165, MROUND = 166, NATURALINNERJOIN = 167, NATURALLEFTOUTERJOIN = 168, NEXTDAY = 169;
        public const int NEXTMONTH = 170, NEXTQUARTER = 171, NEXTYEAR = 172, NONVISUAL = 173, NOW = 174, OFFSET = 175;
        public const int OPENINGBALANCEMONTH = 176, OPENINGBALANCEQUARTER = 177, OPENINGBALANCEYEAR = 178, OR_FN = 179, ORDERBY = 180, PARALLELPERIOD = 181;
        public const int PARTITIONBY = 182, PATH = 183, PATHCONTAINS = 184, PATHITEM = 185, PATHITEMREVERSE = 186, PATHLENGTH = 187;
        public const int PI = 188, POWER = 189, PREVIOUSDAY = 190, PREVIOUSMONTH = 191, PREVIOUSQUARTER = 192, PREVIOUSYEAR = 193;
        public const int PRODUCT = 194, PRODUCTX = 195, QUARTER = 196, QUOTIENT = 197, RAND = 199, RANDBETWEEN = 200;
        public const int RANK = 201, RANKX = 202, RELATED = 203, RELATEDTABLE = 204, REMOVEFILTERS = 205, REPLACE = 206;
        public const int REPT = 207, RIGHT = 208, ROLLUP = 209, ROLLUPADDISSUBTOTAL = 210, ROLLUPGROUP = 211, ROLLUPISSUBTOTAL = 212;
        public const int ROUND = 213, ROUNDDOWN = 214, ROUNDUP = 215, ROW = 227, SAMEPERIODLASTYEAR = 228, SAMPLE = 229;
        public const int SEARCH = 230, SECOND = 231, SELECTCOLUMNS = 232, SELECTEDMEASURE = 233, SELECTEDMEASUREFORMATSTRING = 234, SELECTEDMEASURENAME = 235;
        public const int SELECTEDVALUE = 236, SIGN = 237, SQRT = 240, STARTOFMONTH = 241, STARTOFQUARTER = 242, STARTOFYEAR = 243;
        public const int STDEV_P = 244, STDEV_S = 245, STDEVX_P = 246, STDEVX_S = 247, SUBSTITUTE = 248, SUBSTITUTEWITHINDEX = 249;
        public const int SUM = 250, SUMMARIZE = 252, SUMMARIZECOLUMNS = 253, SUMX = 254, SWITCH = 255, TIME = 258;
        public const int TIMEVALUE = 259, TODAY = 260, TOPN = 261, TOPNPERCENT = 262, TOTALMTD = 263, TOTALQTD = 264;
        public const int TOTALYTD = 265, TREATAS = 266, TRIM = 267, TRUNC = 268, UNICHAR = 269, UNICODE = 270;
        public const int UNION = 271, UPPER = 272, USERELATIONSHIP = 273, USERNAME = 274, USEROBJECTID = 275, USERPRINCIPALNAME = 276;
        public const int UTCNOW = 277, UTCTODAY = 278, VALUES = 279, VAR_P = 280, VAR_S = 281, VARX_P = 282;
        public const int VARX_S = 283, WEEKDAY = 284, WEEKNUM = 285, WINDOW = 286, YEAR = 287, YEARFRAC = 288;
        // Keywords
        public const int TYPE = 348, ASC = 349, DESC = 350, SKIP = 351, MEASURE = 352, COLUMN = 353, TABLE = 354, DEFINE = 355;
        public const int EVALUATE = 356, ORDER = 357, BY = 358, START = 359, AT = 360, RETURN = 361, VAR = 362, DENSE = 363;
        // Data type keywords (TYPE, DATATABLE, CONVERT); CURRENCY is the function token.
        public const int INTEGER = 364, DOUBLE = 365, STRING_TYPE = 366, BOOLEAN_TYPE = 367, DATETIME_TYPE = 368;
        // CROSSFILTER directions, RANKX ties, PATHITEM types, intervals (DAY..YEAR are the function tokens).
        public const int BOTH = 369, NONE = 370, ONEWAY = 371, VALUE = 373, ONEWAY_LEFTFILTERS = 374, ONEWAY_RIGHTFILTERS = 375;
        public const int REL = 376, TEXT = 377, WEEK = 378;
        // DDL property names
        public const int FORMATSTRING = 380, DESCRIPTION = 381, DISPLAYFOLDER = 382, ISHIDDEN = 383;

        // Names the editor knows but the tokenizer never produces (SYMBOL..NAME is a range of name-like types).
        public const int SYMBOL = 390, NAME = 391, QUERYSTRING_ID = 392, QUERYSTRING_OPTION_ID = 393, ASTERISK = 394;
        public const int QUOTE_SINGLE = 395, QUOTE_DOUBLE = 396;

        // Literals, names, punctuation
        public const int BOOLEAN = 397, DATETIME = 398, NUMBER = 399, STRING = 400, WS = 401;
        public const int QUOTED_IDENTIFIER = 402, BRACKETED_IDENTIFIER = 403, ID = 404;
        public const int LBRACKET = 405, RBRACKET = 406, LPAREN = 407, RPAREN = 408, COMMA = 409;
        public const int NOT = 410, OR = 411, AND = 412, EQUALEQUAL = 413, NOTEQUAL = 414, LT = 415, GT = 416, LE = 417;
        public const int EQUAL = 418, GE = 419, AMP = 420, PLUS = 421, MINUS = 422, STAR = 423, DIV = 424, POW = 425;
        public const int IN = 426, DOT = 427, LINE_COMMENT = 428, BLOCK_COMMENT = 429, UNKNOWN_CHAR = 430;

        // Other names callers use for the same tokens
        public const int BRACKETLEFT = LPAREN, BRACKETRIGHT = RPAREN, IDENTIFIER = ID, TICK = QUOTED_IDENTIFIER;

        public const int MaxTokenType = UNKNOWN_CHAR;

        /// <summary>Operator literals, e.g. GetLiteralName(PLUS) is "'+'".</summary>
        public static readonly IVocabulary DefaultVocabulary = CreateVocabulary();

        /// <summary>Function names, keywords, TRUE and FALSE (upper case) to their token types.</summary>
        public static readonly IReadOnlyDictionary<string, int> Words = CreateWords();

        private static IVocabulary CreateVocabulary()
        {
            var literals = new string[MaxTokenType + 1];
            var ops = new[] { "NOT", "||", "&&", "==", "<>", "<", ">", "<=", "=", ">=", "&", "+", "-", "*", "/", "^", "IN", ".", };
            for (var i = 0; i < ops.Length; i++)
            {
                literals[NOT + i] = "'" + ops[i] + "'";
            }
            literals[LBRACKET] = "'{'";
            literals[RBRACKET] = "'}'";
            literals[LPAREN] = "'('";
            literals[RPAREN] = "')'";
            literals[COMMA] = "','";
            return new Vocabulary(literals, new string[0]);
        }

        private static Dictionary<string, int> CreateWords()
        {
            var words = new Dictionary<string, int> { { "TRUE", BOOLEAN }, { "FALSE", BOOLEAN }, { "NOT", NOT }, { "IN", IN } };
            foreach (var f in typeof(DaxLexer).GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => f.IsLiteral && f.Name != nameof(COMMENTS)))
            {
                var type = (int)f.GetValue(null);
                if (type > 0 && type < TYPE)
                {
                    // STDEV_P is STDEV.P; AND_FN and OR_FN are the functions AND and OR.
                    words[f.Name.EndsWith("_FN") ? f.Name.Substring(0, f.Name.Length - 3) : f.Name.Replace('_', '.')] = type;
                }
                else if (type >= TYPE && type <= ISHIDDEN)
                {
                    words[f.Name.EndsWith("_TYPE") ? f.Name.Substring(0, f.Name.Length - 5) : f.Name] = type;
                }
            }
            return words;
        }

        /// <summary>
        /// Tokenizes <paramref name="text"/>. Every character belongs to one token; every channel is
        /// kept (whitespace, newlines included, on channel 1; comments on <see cref="COMMENTS"/>);
        /// TokenIndex is the list index and Line is 0-based. Strings, quoted and bracketed names and
        /// dt"..." constants span their delimiters while their Text is the unescaped content; an
        /// unterminated one keeps its type (a name stops at a line break). The list ends with an empty
        /// <see cref="Eof"/> token at the end of the text, as a token stream does.
        /// </summary>
        public static List<IToken> Tokenize(string text, DaxLocale locale)
        {
            var tokens = new List<IToken>();
            int i = 0, line = 0, lineStart = 0;
            while (i < text.Length)
            {
                var start = i;
                var c = text[i];
                var next = i + 1 < text.Length ? text[i + 1] : '\0';
                int type;
                string value = null;
                var channel = Lexer.DefaultTokenChannel;
                if (char.IsWhiteSpace(c))
                {
                    while (i < text.Length && char.IsWhiteSpace(text[i])) i++;
                    type = WS;
                    channel = Lexer.Hidden;
                }
                else if ((c == '/' && next == '/') || (c == '-' && next == '-'))
                {
                    while (i < text.Length && text[i] != '\r' && text[i] != '\n') i++;
                    type = LINE_COMMENT;
                    channel = COMMENTS;
                }
                else if (c == '/' && next == '*')
                {
                    var end = text.IndexOf("*/", i + 2);
                    i = end < 0 ? text.Length : end + 2;
                    type = BLOCK_COMMENT;
                    channel = COMMENTS;
                }
                else if (c == '"')
                {
                    value = ReadDelimited(text, ref i, '"', false);
                    type = STRING;
                }
                else if (c == '\'')
                {
                    value = ReadDelimited(text, ref i, '\'', true);
                    type = QUOTED_IDENTIFIER;
                }
                else if (c == '[')
                {
                    value = ReadDelimited(text, ref i, ']', true);
                    type = BRACKETED_IDENTIFIER;
                }
                else if ((c == 'd' || c == 'D') && (next == 't' || next == 'T') && i + 2 < text.Length && text[i + 2] == '"')
                {
                    i += 2;
                    value = ReadDelimited(text, ref i, '"', false);
                    type = DATETIME;
                }
                else if (char.IsDigit(c) || (c == locale.DecimalSeparator && char.IsDigit(next)))
                {
                    while (i < text.Length && char.IsDigit(text[i])) i++;
                    if (i + 1 < text.Length && text[i] == locale.DecimalSeparator && char.IsDigit(text[i + 1]))
                    {
                        i++;
                        while (i < text.Length && char.IsDigit(text[i])) i++;
                    }
                    if (i + 1 < text.Length && (text[i] == 'e' || text[i] == 'E'))
                    {
                        var e = i + 1 < text.Length && (text[i + 1] == '+' || text[i + 1] == '-') ? i + 2 : i + 1;
                        if (e < text.Length && char.IsDigit(text[e]))
                        {
                            i = e;
                            while (i < text.Length && char.IsDigit(text[i])) i++;
                        }
                    }
                    type = NUMBER;
                }
                else if (char.IsLetter(c) || c == '_')
                {
                    i = WordEnd(text, i);
                    // Dotted function names such as STDEV.P
                    if (i + 1 < text.Length && text[i] == '.' && char.IsLetter(text[i + 1]))
                    {
                        var end = WordEnd(text, i + 1);
                        if (Words.TryGetValue(text.Substring(start, end - start).ToUpperInvariant(), out var dotted) && dotted < TYPE)
                        {
                            i = end;
                        }
                    }
                    type = Words.TryGetValue(text.Substring(start, i - start).ToUpperInvariant(), out var word) ? word : ID;
                }
                else
                {
                    type = Symbol(text, ref i, locale);
                }
                var raw = text.Substring(start, i - start);
                tokens.Add(new CommonToken(type, value ?? raw)
                {
                    Channel = channel,
                    Line = line,
                    Column = start - lineStart,
                    StartIndex = start,
                    StopIndex = i - 1,
                    TokenIndex = tokens.Count
                });
                for (var k = raw.IndexOf('\n'); k >= 0; k = raw.IndexOf('\n', k + 1))
                {
                    line++;
                    lineStart = start + k + 1;
                }
            }
            tokens.Add(new CommonToken(Eof, "<EOF>") { Line = line, Column = text.Length - lineStart, StartIndex = text.Length, StopIndex = text.Length - 1, TokenIndex = tokens.Count });
            return tokens;
        }

        private static int WordEnd(string text, int i)
        {
            while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_')) i++;
            return i;
        }

        /// <summary>Reads from the opening delimiter at i to the closing one (doubled = escaped); returns the content.</summary>
        private static string ReadDelimited(string text, ref int i, char close, bool stopAtLineBreak)
        {
            var sb = new StringBuilder();
            for (i++; i < text.Length; i++)
            {
                if (text[i] == close)
                {
                    if (i + 1 < text.Length && text[i + 1] == close)
                    {
                        i++;
                    }
                    else
                    {
                        i++;
                        break;
                    }
                }
                else if (stopAtLineBreak && (text[i] == '\n' || text[i] == '\r'))
                {
                    break;
                }
                sb.Append(text[i]);
            }
            return sb.ToString();
        }

        private static int Symbol(string text, ref int i, DaxLocale locale)
        {
            var c = text[i++];
            var next = i < text.Length ? text[i] : '\0';
            if (c == locale.ListSeparator) return COMMA;
            switch (c)
            {
                case '(': return LPAREN;
                case ')': return RPAREN;
                case '{': return LBRACKET;
                case '}': return RBRACKET;
                case '.': return DOT;
                case '+': return PLUS;
                case '-': return MINUS;
                case '*': return STAR;
                case '/': return DIV;
                case '^': return POW;
                case '|' when next == '|': i++; return OR;
                case '&' when next == '&': i++; return AND;
                case '&': return AMP;
                case '=' when next == '=': i++; return EQUALEQUAL;
                case '=': return EQUAL;
                case '<' when next == '>': i++; return NOTEQUAL;
                case '<' when next == '=': i++; return LE;
                case '<': return LT;
                case '>' when next == '=': i++; return GE;
                case '>': return GT;
            }
            return UNKNOWN_CHAR;
        }
    }
}
