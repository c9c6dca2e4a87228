/*
 * Color properties of the calltip popup, which can be set from outside.
 */
using System.Drawing;

namespace DaxscillaEditor.Contracts
{
	public interface ICalltipPopup
	{
		Color BackColor { get; set; }
		Color ForeColor { get; set; }
		Color UrlColor { get; set; }
		Color DescriptionTextColor { get; set; }
		Color HighlightColor { get; set; }
	}
}
