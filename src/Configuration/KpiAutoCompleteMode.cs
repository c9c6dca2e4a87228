/*
 * Choices for KPI entries in autocomplete; DaxCodeAssistSettings defaults to
 * AllDefinedExpressions.
 */
namespace DaxscillaEditor.Configuration
{
	#region Enums

	public enum KpiAutoCompleteMode
	{
		NeverShow,
		AllDefinedExpressions,
		AllKpis,
		AllMeasures
	}

	#endregion Enums
}
