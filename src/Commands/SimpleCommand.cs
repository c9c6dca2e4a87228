/*
 * A command built from delegates: the editor given at construction is passed to the action and to
 * the availability test on every call.
 */
using System;

namespace DaxscillaEditor.Commands
{
	public class SimpleCommand : ICommand
	{
		private readonly ScintillaBase editor;
		private readonly Action<ScintillaBase> execute;
		private readonly Func<ScintillaBase, bool> canExecute;
		/// <summary>
		/// The numeric id, such as a BaseCommands constant; it is set only in the constructor.
		/// </summary>
		public int Command { get; private set; } 
		public string Name { get; }
		/// <summary>
		/// Calls the delegate on each read; the result is not cached.
		/// </summary>
		public bool CanExecute => canExecute(editor);
		public bool Visible { get; }
		public void Execute() => execute(editor);

		/// <summary>
		/// This shorter overload always creates a visible command.
		/// </summary>
		public SimpleCommand(ScintillaBase editor, int command, string name, Action<ScintillaBase> execute, Func<ScintillaBase, bool> canExecute) : this(editor, command, name, true, execute, canExecute) { }

		public SimpleCommand(ScintillaBase editor, int command, string name, bool visible, Action<ScintillaBase> execute, Func<ScintillaBase, bool> canExecute)
		{
			this.editor = editor;
			Name = name;
			this.execute = execute;
			this.canExecute = canExecute;
			Visible = visible;
			Command = command;
		}
	}
}
