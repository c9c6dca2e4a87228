/*
 * The single flag for automatic braces; DaxCodeAssistSettings forwards it to a linked
 * AutoBraceManager when one is present.
 */
namespace DaxscillaEditor.Configuration
{
	public interface IAutoBraceSettings
	{
		#region AutoBraceManager

		bool AutoBraceEnabled { get; set; }
		#endregion AutoBraceManager
	}
}
