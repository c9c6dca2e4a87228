/*
 * Formatting options exposed by IDaxProvider; in DaxFormattingOptions, UseTabs and IndentWidth map
 * onto the editor's tab settings.
 */
namespace DaxscillaEditor.Configuration
{
	public interface IDaxFormattingOptions
	{
		int IndentWidth { get; set; }
		bool ParenthesisSpacing { get; set; }
		bool SpaceAfterFunction { get; set; }
		bool UseTabs { get; set; }
		bool AlwaysQuoteTables { get; set; }
		bool AlwaysPrefixExtensionColumns { get; set; }
	}
}
