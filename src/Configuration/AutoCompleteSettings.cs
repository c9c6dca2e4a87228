/*
 * Declares the autocomplete part of the settings and the mode that controls when the list appears.
 * DaxCodeAssistSettings implements it through IDaxCodeAssistSettings, with AutoCompleteMode
 * defaulting to AfterWhitespaceOnly.
 */
namespace DaxscillaEditor.Configuration
{
	#region Enums

	public enum DaxAutoCompleteMode
	{
		AlwaysShow,
		AfterWhitespaceOnly
	}

	#endregion Enums

	public interface IAutoCompleteSettings
	{
		#region AutoCompleteManager

		bool ShowAutoComplete { get; set; }
		bool PreselectFromPastUsage { get; set; }
		bool AutoCompleteHandleDelete { get; set; }
		DaxAutoCompleteMode AutoCompleteMode { get; set; }
		KpiAutoCompleteMode KpiAutoCompleteMode { get; set; }
		AutoCompleteFilterMode AutoCompleteFilterMode { get; set; }
		bool AsyncAutoCompleteParsing { get; set; }
		bool ShowNotRecommendedFunctions { get; set; }
		#endregion AutoCompleteManager
	}
}
