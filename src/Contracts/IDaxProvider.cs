/*
 * The editor's source of DAX and analysis: the tabular Model and the referencing object, ANTLR
 * tokens, calltip info, the edit mode, formatting options and the semantic engine features.
 */
using System.Collections.Generic;
using Antlr4.Runtime;
using Dax.Analyzer;
using Dax.Analyzer.Ast;
using DaxscillaEditor.Features.Calltips;
using Microsoft.AnalysisServices.Tabular;
using Dax.Analyzer.Internal;
using DaxscillaEditor.Configuration;

namespace DaxscillaEditor.Contracts
{
	public interface IDaxProvider
	{
		Model Model { get; }
		ReferencingObject Object { get; }
		IReadOnlyList<IToken> Tokens { get; }
		CalltipInfo GetParameterCalltipInfo();
		/// <summary>
		/// Takes the DAX text as an argument, so it can analyse text other than the current Dax
		/// property.
		/// </summary>
		SemanticAnalysis GetSemanticAnalysis(string dax);
		DaxEditMode Mode { get; }
		void Tokenize();
		IDaxFormattingOptions DaxFormattingOptions { get; }
		string Dax { get; set; }
		SemanticEngineFeatures SemanticEngineFeatures { get; }
	}
}
