/*
 * Formatting switches; in DaxCodeAssistSettings, every flag here except AutoFormatEnabled reads as
 * false while AutoFormatEnabled is false.
 */
namespace DaxscillaEditor.Configuration
{
	public interface IAutoFormatSettings
	{
		#region DaxFormattingOptions

		bool AutoDaxFormatting { get; set; }
		bool AutoFormatEnabled { get; set; }
		bool AutoFormatOnClose { get; set; }
		bool AutoIndentNewline { get; set; }
		bool CorrectKeywordFunctionCasing { get; set; }
		bool CorrectObjectCasing { get; set; }
		bool FixQualifiers { get; set; }

		#endregion DaxFormattingOptions

	}
}
