using System;

namespace DaxscillaEditor.Contracts
{
	/// <summary>
	/// Bit flags for which parts of the editor view changed; each value is a power of two, so they
	/// combine, for example Content | Selection is 3.
	/// </summary>
	[Flags]
	public enum UpdateChange
	{
		Content = 1,
		Selection = 2,
		VScroll = 4,
		HScroll = 8
	}
}
