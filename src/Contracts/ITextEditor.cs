/*
 * A minimal text-editor abstraction that features depend on instead of a concrete control. It
 * covers the caret and selection, reading text by range or by character, replacing a range, line
 * lookup, and grouping edits into one undo step.
 */
using System;

namespace DaxscillaEditor.Contracts
{
	public interface ILine
	{
		int Position { get; }
		int Indentation { get; }
		int EndPosition { get; }
		int Index { get; }
	}

	public interface ITextEditor
	{
		int Position { get; set; }
		void SetSelection(int caret, int anchor);
		string GetTextRange(int from, int length);
		int GetCharAt(int position);
		/// <summary>
		/// Takes a start and an end position, unlike GetTextRange, which takes a start and a
		/// length; moveCursor defaults to true.
		/// </summary>
		void ReplaceRange(int startPosition, int endPosition, string newText, bool moveCursor = true);
		ILine GetLine(int lineIndex);
		int LineFromPosition(int position);
		int LineCount { get; }
		string Text { get; }
		void BeginUndoAction();
		void EndUndoAction();
	}
}
