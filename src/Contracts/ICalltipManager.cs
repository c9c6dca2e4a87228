/*
 * Calltip manager contract: exposes the current CalltipInfo and its popup, refreshes the info
 * through UpdateCalltipInfo, and hides the popup.
 */
using System.Windows.Forms;
using DaxscillaEditor.Features.Calltips;

namespace DaxscillaEditor.Contracts
{
	public interface ICalltipManager
	{
		ICalltipPopup CalltipPopup { get; }
		void HidePopup();
		CalltipInfo CalltipInfo { get; }
		void UpdateCalltipInfo();
	}
}
