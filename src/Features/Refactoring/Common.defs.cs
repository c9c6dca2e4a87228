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
}
