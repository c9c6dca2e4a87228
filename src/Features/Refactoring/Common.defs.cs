namespace DaxscillaEditor.Features.Refactoring
{
	/// <summary>
	/// NA is zero, meaning no rename target. Its name is used to build the refactor menu text.
	/// </summary>
	public enum RenameInfo
	{
		NA = 0,
		Variable,
		ExtensionColumn
	}

	/// <summary>
	/// A text range [Start, End) that is moved in place as the text around it changes.
	/// </summary>
	public class Range
	{
		public int Start { get; set; }
		public int End { get; set; }
	}
}
