/*
 * Ways of filtering autocomplete items against typed text; DaxCodeAssistSettings defaults to
 * ExactAndIncrementalLetter.
 */
namespace DaxscillaEditor.Configuration
{
	public enum AutoCompleteFilterMode
	{
		Contains,
		ExactAndFirstLetter,
		ExactAndIncrementalLetter
	}
}
