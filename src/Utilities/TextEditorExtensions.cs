/*
 * Editing helpers over the text-editor interfaces. Each one uses Daxscilla's own method when the
 * editor is a Daxscilla, and otherwise falls back to GetLine, LineFromPosition and ReplaceRange on
 * the interface. The file also inserts autocomplete text with auto-brace tracking and fills an
 * AutoBraceConfiguration with the default DAX brace pairs.
 */
using DaxscillaEditor.Configuration;
using DaxscillaEditor.Contracts;
using DaxscillaEditor.Designer;
using System;
using System.Linq;

namespace DaxscillaEditor.Utilities
{
    static class TextEditorExtensions
    {
        public static void PerformAutoComplete(this IAutoBraceCapableTextEditor editor, int fromPos, int untilPos, string text, int finalCursorPosition)
        {
            // Without an auto-brace manager untilPos is kept as passed; with one, the manager may
            // change the end of the span to replace.
            untilPos = editor.AutoBraceManager?.AdjustAutoCompleteInsertion(fromPos, untilPos, text) ?? untilPos;

            // Replacement, caret move and brace registration share one undo action, so a single
            // undo reverts them all.
            editor.BeginUndoAction();
            editor.ReplaceRange(fromPos, untilPos, text, true);
            editor.Position = finalCursorPosition;

            if (text.Contains("("))
            {
                // Registers only the first '(' and first ')' of the inserted text. Example: text
                // "SUM()" at fromPos 10 gives IndexOf('(') 3 and IndexOf(')') 4, so the positions
                // are 14 and 15.
                editor.AutoBraceManager?.AddAutoBrace('(', ')', fromPos + text.IndexOf('(') + 1, fromPos + text.IndexOf(')') + 1);
            }

            editor.EndUndoAction();
        }

        public static int GetIndent(this ITextEditor editor, int line)
        {
            if (editor is Daxscilla dscintilla)
                return dscintilla.GetIndent(line);
            else
                return editor.GetLine(line).Indentation;
        }

        public static void SetIndent(this ITextEditor editor, int line, int indent, IDaxFormattingOptions options)
        {
            if (editor is Daxscilla dscintilla)
                dscintilla.SetIndent(line, indent);
            else
            {
                var l = editor.GetLine(line);
                // GetLine may return null, in which case nothing is changed.
                if (l != null)
                {
                    // Replaces the span from the line start through Indentation characters with a
                    // freshly built indent string.
                    editor.ReplaceRange(l.Position, l.Position + l.Indentation, FormattingUtil.IndentString(indent, options), true);
                }
            }
        }

        public static ILine GetCurrentLine(this ITextEditor editor)
        {
            if (editor is Daxscilla dscintilla)
                return new LineWrapper(dscintilla.Lines[dscintilla.CurrentLine]);
            else
                return editor.GetLine(editor.LineFromPosition(editor.Position));
        }

        public static void InsertText(this ITextEditor editor, int position, string text)
        {
            if (editor is Daxscilla dscintilla)
                dscintilla.InsertText(position, text);
            else
                editor.ReplaceRange(position, position, text, editor.Position > position);
        }

        public static void DeleteRange(this ITextEditor editor, int position, int length)
        {
            if (editor is Daxscilla dscintilla)
                dscintilla.DeleteRange(position, length);
            else
                editor.ReplaceRange(position, position + length, string.Empty, editor.Position >= position + length);
        }

        public static void ApplyDaxDefaults(this AutoBraceConfiguration config)
        {
            // Clearing first means repeated calls replace the list rather than appending duplicate
            // pairs.
            config.Clear();

            var curly = new AutoBraceCharConfiguration();
            var paren = new AutoBraceCharConfiguration();
            var dquote = new AutoBraceCharConfiguration();
            var quote = new AutoBraceCharConfiguration();
            var bracket = new AutoBraceCharConfiguration();

            curly.StartChar = '{';
            curly.StopChar = '}';

            paren.StartChar = '(';
            paren.StopChar = ')';

            // Quotes and square brackets disable nesting, so no auto brace is added while the
            // caret is inside such a pair.
            dquote.NestedBracing = false;
            dquote.StartChar = '\"';
            dquote.StopChar = '\"';

            quote.NestedBracing = false;
            quote.StartChar = '\'';
            quote.StopChar = '\'';
            // '[' is listed as an escape character for the single-quote pair only.
            quote.EscapeChars = new[] { '[' };

            bracket.NestedBracing = false;
            bracket.StartChar = '[';
            bracket.StopChar = ']';

            // Pairs are added in a fixed order: curly, parenthesis, double quote, single quote,
            // square bracket.
            config.Add(curly);
            config.Add(paren);
            config.Add(dquote);
            config.Add(quote);
            config.Add(bracket);
        }

    }
}
