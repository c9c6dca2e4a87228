using System.Collections.Generic;
using Antlr4.Runtime;

namespace DaxscillaEditor.Features.Calltips
{
    /// <summary>
    /// A base type for calltip requests (calls)
    /// </summary>
    class CalltipRequest
    {
        /// <summary>
        /// Gets the token list used to find the current calltip.
        /// </summary>
        public IReadOnlyList<IToken> Tokens { get; private set; }

        /// <summary>
        /// Gets the token with the function.
        /// </summary>
        public IToken FunctionToken { get; private set; }

        /// <summary>
        /// Gets the tokens containing the parameters passed to the function tokens. Does only contain complete parameters.
        /// </summary>
        public IReadOnlyList<IToken> ParameterTokens { get; private set; }

        /// <summary>
        /// Counts complete parameters after the current one. With no current parameter (-1), this
        /// is the whole list.
        /// </summary>
        public int RemainingParams => ParameterTokens.Count - (CurrentParamIndex + 1); 

        /// <summary>
        /// Gets the index of the current parameter. Is -1 if there is no current parameter.
        /// </summary>
        public int CurrentParamIndex { get; private set; } = -1;

        /// <summary>
        /// An empty parameter list.
        /// </summary>
        private static IReadOnlyList<IToken> emptyParamsList { get; } = new List<IToken>();
        /// <summary>
        /// Initializes a new instance of a <see cref="CalltipRequest" />
        /// </summary>
        /// <param name="tokens">The list of tokens in the query.</param>
        /// <param name="functionToken">The function token.</param>
        /// <param name="parameterTokens">The list of parameter tokens with complete parameters.</param>
        /// <param name="currentParamIndex">The index of the current parameter.</param>
        public CalltipRequest(IReadOnlyList<IToken> tokens, IToken functionToken, IReadOnlyList<IToken> parameterTokens,
            int currentParamIndex)
        {
            Tokens = tokens;
            FunctionToken = functionToken;
            ParameterTokens = parameterTokens;
            CurrentParamIndex = currentParamIndex;
        }

        /// <summary>
        /// Creates a new instance of a <see cref="CalltipRequest" />.
        /// </summary>
        public CalltipRequest(IReadOnlyList<IToken> tokens, IToken functionToken) : this(tokens, functionToken,
            emptyParamsList, -1)
        {
        }

        /// <summary>
        /// Currently a no-op; the calltip is not used.
        /// </summary>
        public void AddMetadata(CalltipInfo calltipInfo)
        {

        }
    }
}
