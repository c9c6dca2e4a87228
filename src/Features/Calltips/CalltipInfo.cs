using System.Collections.Generic;
using System.Linq;
using Antlr4.Runtime;
using Dax.Analyzer.Parser;
using Dax.Analyzer.Util;

namespace DaxscillaEditor.Features.Calltips
{
    /// <summary>
    /// Contains information about a calltip popup.
    /// </summary>
    public class CalltipInfo
    {
        /// <summary>
        /// What different syntax-highlight alternatives are there?
        /// </summary>
        public List<SyntaxAlternative> SyntaxAlternatives { get; set; } = new List<SyntaxAlternative> { new SyntaxAlternative() };

        /// <summary>
        /// Negative parameterIndex means the whole function is highlighted: Parameter stays null
        /// and the function's own description is used. Any index &gt;= 0 must be within Parameters
        /// or the lookup throws.
        /// </summary>
        internal CalltipInfo(FunctionMetadata function, string syntax, int parameterIndex, (int, int) highlight)
        {
            Function = function;
            Syntax = syntax;
            ParameterIndex = parameterIndex;
            Parameter = parameterIndex < 0 ? null : function.Parameters[parameterIndex];
            Description = parameterIndex < 0 ? function.Description : function.Parameters[parameterIndex].Description;
            HighlightFrom = highlight.Item1;
            HighlightUntil = highlight.Item2;
        }

        /// <summary>
        /// Create information about an existing calltip.
        /// </summary>
        /// <param name="function">The actual function used</param>
        /// <param name="parameterIndex">The parameter index</param>
        /// <param name="syntax">The syntax to use</param>
        /// <param name="description">The description of the used syntax</param>
        /// <param name="highlight">The highlight, a (from, until) tuple</param>
        internal CalltipInfo(FunctionMetadata function, string syntax, int parameterIndex, string description,
            (int, int) highlight)
        {
            // Same as the constructor above, but the caller supplies the description instead of
            // taking it from the function or parameter.
            Function = function;
            Syntax = syntax;
            ParameterIndex = parameterIndex;
            Parameter = parameterIndex < 0 ? null : function.Parameters[parameterIndex];
            Description = description;
            HighlightFrom = highlight.Item1;
            HighlightUntil = highlight.Item2;
        }
        
        /// <summary>
        /// Builds the syntax text from the metadata. The highlight is left at 0..0 unless a chained
        /// constructor sets it.
        /// </summary>
        internal CalltipInfo(FunctionMetadata function, int highlightParameterIndex, ParameterMetadata parameter, string description)
        {
            Function = function;
            ParameterIndex = highlightParameterIndex;
            Parameter = parameter;
            Description = description;
            Syntax = CreateSyntaxString(function);
        }

        /// <summary>
        /// Optional parameters are wrapped in brackets, and separators are " , ". For example, F
        /// with required a and optional b gives "F ( a , [b] ) ". The highlight arithmetic below
        /// depends on this exact spacing.
        /// </summary>
        public static string CreateSyntaxString(FunctionMetadata function)
        {
            var result = function.Name + " ( ";

            for (var i = 0; i < function.Parameters.Length; i++)
            {
                if (i > 0) result += " , ";
                result += function.Parameters[i].Optional ? "[" + function.Parameters[i].Name + "]" : function.Parameters[i].Name;
            }

            result += " ) ";
            return result;
        }

        internal CalltipInfo()
        {
        }

        /// <summary>
        /// Chains to the metadata constructor for syntax and description, then overrides the
        /// highlight range.
        /// </summary>
        internal CalltipInfo(FunctionMetadata function, int highlightParameterIndex, ParameterMetadata parameter,
            string description, (int from, int until) highlight)
            : this(function, highlightParameterIndex, parameter, description)
        {
            HighlightFrom = highlight.from;
            HighlightUntil = highlight.until;
        }

        /// <summary>
        /// Create a function like "ADDCOLUMNS ( table, expression...".
        /// </summary>
        /// <param name="function"></param>
        internal CalltipInfo(FunctionMetadata function) : this(function, -1)
        {
        }

        /// <summary>
        /// Create a function like "ADDCOLUMNS ( table, <b>expression...</b>".
        /// </summary>
        internal CalltipInfo(FunctionMetadata function, int highlightParameterIndex)
            : this(function, highlightParameterIndex,
                highlightParameterIndex < 0 ? null : function.Parameters[highlightParameterIndex],
                highlightParameterIndex < 0 ? function.Description : function.Parameters[highlightParameterIndex].Description)
        {
            // With no parameter highlighted, the range covers the function name. HighlightUntil is
            // inclusive: the last character of the name.
            if (highlightParameterIndex < 0)
            {
                HighlightFrom = 0;
                HighlightUntil = function.Name.Length - 1;
                return;
            }

            // Skips "NAME ( " (name + 3), then each earlier parameter plus its " , " (3) and any
            // brackets (2). For example, with SUM(a, [bb]) and index 1: 3 + 3 + (1 + 3) = 10.
            HighlightFrom = function.Name.Length + 3 +
                            function.Parameters.Take(highlightParameterIndex)
                                .Select(p => p.Name.Length + 3 + (p.Optional ? 2 : 0)).Sum();

            // The end is inclusive, as in the name case: from + name length, plus 2 when
            // bracketed, less 1.
            HighlightUntil = HighlightFrom + function.Parameters[highlightParameterIndex].Name.Length +
                             (function.Parameters[highlightParameterIndex].Optional ? 2 : 0) - 1;
        }

        /// <summary>
        /// The syntax of the default alternative.
        /// </summary>
        public string Syntax
        {
            // All of these pass-through properties act on the alternative selected by
            // DefaultAlternative. Changing DefaultAlternative therefore changes what every one of
            // them returns.
            get => SyntaxAlternatives[DefaultAlternative].Syntax;
            set => SyntaxAlternatives[DefaultAlternative].Syntax = value;
        }

        /// <summary>
        /// The description of the default alternative.
        /// </summary>
        public string Description
        {
            get => SyntaxAlternatives[DefaultAlternative].Description;
            set => SyntaxAlternatives[DefaultAlternative].Description = value;
        }

        /// <summary>
        /// The highlight-from of the default alternative.
        /// </summary>
        public int HighlightFrom
        {
            get => SyntaxAlternatives[DefaultAlternative].HighlightFrom;
            set => SyntaxAlternatives[DefaultAlternative].HighlightFrom = value;
        }

        /// <summary>
        /// The highlight-until of the default alternative.
        /// </summary>
        public int HighlightUntil
        {
            get => SyntaxAlternatives[DefaultAlternative].HighlightUntil;
            set => SyntaxAlternatives[DefaultAlternative].HighlightUntil = value;
        }

        /// <summary>
        /// The parameter of the default alternative.
        /// </summary>
        public ParameterMetadata Parameter
        {
            get => SyntaxAlternatives[DefaultAlternative].Parameter;
            set => SyntaxAlternatives[DefaultAlternative].Parameter = value;
        }

        /// <summary>
        /// The function's tokens that have been entered.
        /// </summary>
        public IReadOnlyList<IToken> ParameterTokens { get; internal set; }

        /// <summary>
        /// An out-of-range index returns the shared not-found token rather than throwing, so
        /// callers can probe past the parameters already typed.
        /// </summary>
        internal IToken GetParam(int paramIndex)
        {
            if (paramIndex < 0 || paramIndex >= ParameterTokens.Count)
                return DaxParserHelper.NotFoundToken.Instance;
            return ParameterTokens[paramIndex];
        }

        /// <summary> The [Syntax] has a transition context tag that you must check? </summary>
        public bool ContextTransitionTag =>
            Function.Attributes.ContextTransition &&
            ParameterIndex == 0;

        /// <summary>
        /// The current default alternative.
        /// </summary>
        public int DefaultAlternative { get; set; }

        /// <summary>
        /// Add an alternative syntax.
        /// </summary>
        /// <param name="groupIndex">The parameter group index</param>
        /// <param name="baseParameterIndex">The base parameter index. Note that the parameter group that defines this parameter will be the one used.</param>
        /// <param name="firstGroupParamIndex">The index in the parameter-list of the first parameter within the same group.</param>
        /// <param name="setDefault">Should this alternative be the default?</param>
        /// <returns>The created alternative syntax.</returns>
        public SyntaxAlternative AddAlternativeUsingParameterGroups(int groupIndex, int baseParameterIndex, int firstGroupParamIndex, int[] skipGroups = null, bool setDefault = false, bool skipOptional = false)
        {
            // The highlight comes back from the determiner, and the text shown here is built to
            // match it.
            var syntax = CalltipDeterminer.GetSyntaxUsingParameterGroups(Function, groupIndex, baseParameterIndex, firstGroupParamIndex, skipGroups, skipOptional, out var highlight);

            var groups = Function.ParameterGroups;
            // The modulo maps a parameter index into its repeating group. For example, with a
            // 2-parameter group starting at 1, base index 4 gives (4-1)%2 = 1, the group's second
            // parameter.
            var altParameterIndex = (baseParameterIndex - firstGroupParamIndex) % groups[groupIndex].Parameters.Length;

            var alternative = new SyntaxAlternative
            {
                Syntax = syntax,
                Description = groups[groupIndex].Parameters[altParameterIndex].Description,
                HighlightFrom = highlight.Item1,
                HighlightUntil = highlight.Item2,
                Parameter = groups[groupIndex].Parameters[altParameterIndex]
            };

            SyntaxAlternatives.Add(alternative);
            // The new alternative is always appended, so when it becomes the default its index is
            // the last slot.
            if (setDefault)
                DefaultAlternative = SyntaxAlternatives.Count - 1;

            return alternative;
        }

        /// <summary>
        /// Add a custom alternative with the specified syntax and highlight.
        /// </summary>
        public SyntaxAlternative AddAlternative(string syntax, (int, int) highlight, string description)
        {
            // This alternative has no parameter, so its iterator and row-context tags are always
            // false.
            var alternative = new SyntaxAlternative
            {
                Syntax = syntax,
                Description = description,
                HighlightFrom = highlight.Item1,
                HighlightUntil = highlight.Item2,
                Parameter = null
            };

            SyntaxAlternatives.Add(alternative);
            return alternative;
        }

        /// <summary>
        /// Add a custom alternative using the description and parameter of the <paramref name="parameter"/>.
        /// </summary>
        public SyntaxAlternative AddAlternative(string syntax, (int, int) highlight,
            ParameterMetadata parameter)
        {
            var alternative = new SyntaxAlternative
            {
                Syntax = syntax,
                Description = parameter.Description,
                HighlightFrom = highlight.Item1,
                HighlightUntil = highlight.Item2,
                Parameter = parameter
            };

            SyntaxAlternatives.Add(alternative);
            return alternative;
        }

        /// <summary>
        /// Add an alternative syntax by skipping a parameter.
        /// </summary>
        /// <param name="skippedParamIndex">The parameter to skip</param>
        /// <param name="optionalParamIndex">The optional parameter to highlight</param>
        public SyntaxAlternative AddAlternative(int skippedParamIndex, int optionalParamIndex)
        {
            // Builds a variant that leaves out skippedParamIndex and brackets optionalParamIndex.
            // The range stays -1,-1 if optionalParamIndex is never reached, and optionalParamIndex
            // must be a valid index because it is used in the final call.
            var syntax = Function.Name + " ( ";
            var from = -1;
            var until = -1;

            for (var i = 0; i < Function.Parameters.Length; i++)
            {
                if (skippedParamIndex == i)
                    continue;

                // The first parameter written takes no separator: index 1 when index 0 is skipped.
                if (i > (skippedParamIndex == 0 ? 1 : 0)) syntax += " , ";
                if (i == optionalParamIndex) from = syntax.Length;
                syntax += i == optionalParamIndex ? "[" + Function.Parameters[i].Name + "]" : Function.Parameters[i].Name;
                // This end is inclusive: it points at the closing bracket.
                if (i == optionalParamIndex) until = syntax.Length - 1;
            }

            syntax += " ) ";
            return AddAlternative(syntax, (from, until), Function.Parameters[optionalParamIndex]);
        }

        /// <summary>
        /// The token type of the function.
        /// </summary>
        public int FunctionToken => Function.Token;

        /// <summary>
        /// The index of the function token in the list of tokens.
        /// </summary>
        public int FunctionTokenIndex { get; set; }

        /// <summary>
        /// The character position of the function token in the list of tokens.
        /// </summary>
        public int FunctionTokenPosition { get; set; }

        /// <summary>
        /// The index of the highlighted parameter.
        /// </summary>
        public int ParameterIndex { get; set; }

        /// <summary>
        /// The actual function.
        /// </summary>
        public FunctionMetadata Function { get; set; }

        /// <summary>
        /// Compares this calltip to the <paramref name="calltipInfo"/> calltip.
        /// </summary>
        public bool IsSame(CalltipInfo calltipInfo)
        {
            // Equality is structural but coarse. Only the token, position, parameter index,
            // alternative count and default alternative are compared, so a changed description or
            // highlight still counts as the same.
            if (this == calltipInfo) return true;
            if (calltipInfo == null) return false;

            return
                calltipInfo.FunctionToken == FunctionToken &&
                calltipInfo.FunctionTokenIndex == FunctionTokenIndex &&
                calltipInfo.ParameterIndex == ParameterIndex &&
                calltipInfo.SyntaxAlternatives.Count == SyntaxAlternatives.Count &&
                calltipInfo.DefaultAlternative == DefaultAlternative;
        }
    }
}
