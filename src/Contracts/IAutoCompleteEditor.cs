/*
 * Internal editor contract that autocomplete needs: synchronizable DAX editing, brace support,
 * access to the manager, and a method to insert a chosen item.
 */
using DaxscillaEditor.Features.AutoComplete;

namespace DaxscillaEditor.Contracts
{
	internal interface IAutoCompleteEditor : ISynchronizableDaxEditor, IAutoBraceCapableTextEditor
	{
		IAutoCompleteManager AutoCompleteManager { get; }
		void AutoComplete(AutoCompleteItem autoCompleteItem);
	}
}
