using System.ComponentModel;

namespace DaxscillaEditor.Contracts
{
	/// <summary>
	/// A DAX editor: the text surface plus the model, tokens and analysis of its DAX.
	/// </summary>
	public interface IDaxEditor : IDaxProvider, ITextEditor
	{
	}

	/// <summary>
	/// A DAX editor whose work from background threads comes back through Invoke or BeginInvoke.
	/// </summary>
	public interface ISynchronizableDaxEditor : IDaxEditor, ISynchronizeInvoke
	{
	}
}
