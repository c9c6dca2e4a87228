/*
 * Produces the seven standard editing commands for a ScintillaBase editor, each pairing an id from
 * 1 to 7 with an action and an availability test run against that editor; DaxscillaShortcuts maps
 * these same ids to fixed keys.
 */
using System.Collections.Generic;
namespace DaxscillaEditor.Commands
{
	public static class BaseCommands
	{
		public const int Undo = 1;
		public const int Redo = 2;
		public const int Cut = 3;
		public const int Copy = 4;
		public const int Paste = 5;
		public const int Delete = 6;
		public const int SelectAll = 7;

		/// <summary>
		/// The iterator runs again on each enumeration, so every enumeration creates new
		/// SimpleCommand instances bound to the same editor.
		/// </summary>
		public static IEnumerable<SimpleCommand> GetDefaultCommands(ScintillaBase editor)
		{
			yield return new SimpleCommand(editor, Undo, "Undo", e => e.Undo(), e => e.CanUndo);
			yield return new SimpleCommand(editor, Redo, "Redo", e => e.Redo(), e => e.CanRedo);
			yield return new SimpleCommand(editor, Cut, "Cut", e => e.Cut(), e => !e.Selections.IsEmpty);
			yield return new SimpleCommand(editor, Copy, "Copy", e => e.Copy(), e => !e.Selections.IsEmpty);
			yield return new SimpleCommand(editor, Paste, "Paste", e => e.Paste(), e => e.CanPaste);
			// Delete replaces the selection with an empty string, and it is available only when
			// Selections.IsEmpty is false.
			yield return new SimpleCommand(editor, Delete, "Delete", e => e.ReplaceSelection(""), e => !e.Selections.IsEmpty);
			// Select All is disabled for an empty document, where TextLength is 0.
			yield return new SimpleCommand(editor, SelectAll, "Select All", e => e.SelectAll(), e => e.TextLength > 0);
		}
	}
}
