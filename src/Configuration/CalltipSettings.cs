/*
 * Settings for calltips: whether they show, whether only while typing or always, and where they
 * appear. DaxCodeAssistSettings defaults them to WhenTyping and AboveFunction.
 */
namespace DaxscillaEditor.Configuration
{
	#region Enums

	public enum CalltipsMode
	{
		WhenTyping,
		AlwaysVisible
	}

	public enum CalltipPosition
	{
		AboveFunction,
		AboveCursor,
		BelowCursor
	}

	#endregion Enums

	public interface ICalltipSettings
	{
		CalltipsMode CalltipsMode { get; set; }
		CalltipPosition CalltipPosition { get; set; }
		bool ShowCalltips { get; set; }

	}
}
