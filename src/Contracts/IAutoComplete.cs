/*
 * Contracts between the editor and autocomplete. The manager receives typed characters, key
 * presses and deletions from the editor, and it owns a popup that shows items at a text position,
 * filters them by a string, handles keys and reports the selected item.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using DaxscillaEditor.Features.AutoComplete;

namespace DaxscillaEditor.Contracts
{
	public interface IAutoCompleteManager
	{
		IAutoCompletePopup Popup { get; }
		void Close();
		void HandleEditorCharAdded(char c);
		void HandleEditorKeyDown(object sender, KeyEventArgs e);
		void HandleDelete(int position, string text);
	}

	public interface IAutoCompletePopup
	{
		bool Visible { get; }
		void Show(int position, IList<AutoCompleteItem> items, string filterString);
		void Hide();
		void HandleKey(KeyEventArgs key);
		AutoCompleteItem SelectedItem { get; }
		void FilterItems(string filterString);
	}
}
