/*
 * The shared command contract implemented by both SimpleCommand and DaxscillaCommand.
 */
namespace DaxscillaEditor.Commands
{
	public interface ICommand
	{
		string Name { get; }
		bool CanExecute { get; }
		void Execute();
		bool Visible { get; }
	}
}
