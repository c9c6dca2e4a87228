/*
 * Internal contract for a text editor that owns an AutoBraceManager; DaxCodeAssistSettings can
 * link to such an editor for its AutoBraceEnabled value.
 */
using DaxscillaEditor.Features.AutoBrace;

namespace DaxscillaEditor.Contracts
{
	internal interface IAutoBraceCapableTextEditor : ITextEditor
	{
		AutoBraceManager AutoBraceManager { get; }
	}
}
