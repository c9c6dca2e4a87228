/*
 * Abstract base for commands bound to one Daxscilla editor: subclasses supply Name, CanExecute and
 * Execute, and Visible defaults to true.
 */
using DaxscillaEditor;

namespace DaxscillaEditor.Commands
{
	public abstract class DaxscillaCommand : ICommand
	{
		protected Daxscilla Editor;
		public abstract string Name { get; }
		public abstract bool CanExecute { get; }
		public abstract void Execute();

		public DaxscillaCommand(Daxscilla editor) => this.Editor = editor;

		public virtual bool Visible => true;
	}
}
