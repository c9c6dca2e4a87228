/*
 * The kinds of autocomplete items, plus the internal State enum with the values Hidden, Visible
 * and Filtering.
 */
namespace DaxscillaEditor.Features.AutoComplete
{
	public enum AutoCompleteItemType
	{
		Function,
		Table,
		Column,
		Measure,
		Variable,
		Keyword,
		KPI
	}

	internal enum State
	{
		Hidden,
		Visible,
		Filtering
	}

}
