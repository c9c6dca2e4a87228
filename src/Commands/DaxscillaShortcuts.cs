/*
 * Connects key combinations to commands for one Daxscilla editor. The constructor subscribes to
 * the editor's KeyDown event, and each key press is checked against four configurable shortcuts;
 * on a match the key is consumed and the command runs if its CanExecute allows. GetShortcut maps
 * in the other direction, from a command id to its keys, and also covers the fixed keys of the
 * base editing commands.
 */
using DaxscillaEditor;
using System.Windows.Forms;
using DaxscillaEditor.Commands;

namespace DaxscillaEditor.Commands
{
	public class DaxscillaShortcuts
	{
		private readonly Daxscilla daxscilla;

		public Keys ShowAutoCompleteShortcut { get; set; } = Keys.Space | Keys.Control;
		public Keys ShowCalltipShortcut { get; set; } = Keys.Space | Keys.Shift | Keys.Control;
		public Keys RefactorShortcut { get; set; } = Keys.R | Keys.Control;
		public Keys FormatLineShortcut { get; set; } = Keys.J | Keys.Control;

		/// <summary>
		/// Constructing the object is enough to make the shortcuts active, because the KeyDown
		/// handler is attached here.
		/// </summary>
		internal DaxscillaShortcuts(Daxscilla daxscilla)
		{
			this.daxscilla = daxscilla;
			this.daxscilla.KeyDown += DaxscillaOnKeyDown;
		}

		private void DaxscillaOnKeyDown(object sender, KeyEventArgs e)
		{
			var command = GetCommand(e.KeyData);
			if (command == null)
				return;

			// Handled and SuppressKeyPress are set even when CanExecute is false. A matched
			// shortcut therefore never reaches the editor as a typed character; for example,
			// Ctrl+R where nothing can be renamed does nothing at all.
			e.Handled = true;
			e.SuppressKeyPress = true;
			if (command.CanExecute)
				command.Execute();
		}

		/// <summary>
		/// Compares the whole KeyData, modifiers included, so Ctrl+Space matches only
		/// ShowAutoComplete and Ctrl+Shift+Space matches only ShowCalltip. Checks run in order and
		/// the first match wins if two properties hold equal keys. Returns null when nothing
		/// matches; base commands are never returned here.
		/// </summary>
		public ICommand GetCommand(Keys keys)
		{
			if (keys == ShowCalltipShortcut)
				return daxscilla.commands[DaxscillaCommands.ShowCalltip];
			if (keys == ShowAutoCompleteShortcut)
				return daxscilla.commands[DaxscillaCommands.ShowAutoComplete];
			if (keys == RefactorShortcut)
				return daxscilla.commands[DaxscillaCommands.RefactorRename];
			if (keys == FormatLineShortcut)
				return daxscilla.commands[DaxscillaCommands.FormatLine];
			return null;
		}

		/// <summary>
		/// Base command keys are fixed here, and Delete maps to the plain Delete key. Ids without a
		/// case, such as GoToDefinition, return Keys.None.
		/// </summary>
		public Keys GetShortcut(int daxscillaCommandId)
		{
			switch (daxscillaCommandId)
			{
				case DaxscillaCommands.ShowCalltip:
					return ShowCalltipShortcut;
				case DaxscillaCommands.ShowAutoComplete:
					return ShowAutoCompleteShortcut;
				case DaxscillaCommands.RefactorRename:
					return RefactorShortcut;
				case DaxscillaCommands.FormatLine:
					return FormatLineShortcut;
				// Default commands
				case BaseCommands.Undo:
					return Keys.Z | Keys.Control;
				case BaseCommands.Redo:
					return Keys.Y | Keys.Control;
				case BaseCommands.Cut:
					return Keys.X | Keys.Control;
				case BaseCommands.Copy:
					return Keys.C | Keys.Control;
				case BaseCommands.Paste:
					return Keys.V | Keys.Control;
				case BaseCommands.SelectAll:
					return Keys.A | Keys.Control;
				case BaseCommands.Delete:
					return Keys.Delete;
				default:
					return Keys.None;
			}
		}
	}
}
