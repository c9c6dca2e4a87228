/*
 * Tracks closing characters that the editor inserted on its own after an opening character was
 * typed. It keeps them on a stack whose top is the innermost open pair. HandleCharAdded inserts
 * the closing text through InternalAddChar, HandleKeyPress lets a typed closing char step over a
 * pending one, and HandleBackspace removes an empty pair. HandleInsert and HandleDelete shift the
 * stored positions as the document changes, and HandleUpdateUI and HandleDelete pop entries once
 * the caret has left them. Suspend and Resume nest through a counter, and the noAutoPop and
 * suspendCharAdded flags keep the manager's own edits from re-entering these handlers.
 */
using Dax.Analyzer.Util;
using DaxscillaEditor.Configuration;
using DaxscillaEditor.Contracts;
using DaxscillaEditor.Designer;
using DaxscillaEditor.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DaxscillaEditor.Features.AutoBrace
{
    internal class AutoBraceManager
    {
        public AutoBraceConfiguration AutoBraceConfiguration { get; private set; } = new AutoBraceConfiguration();

        public IAutoBraceSettings Settings { get; set; } = new AutoBraceSettings();

        public event EventHandler<BeforeAutoBraceEventArgs> BeforeAutoBrace;

        private class AutoBraceSettings : IAutoBraceSettings
        {
            public bool AutoBraceEnabled { get; set; } = true;
        }

        /// <summary>
        /// One pending auto-inserted pair. Start is the position just after the opening character
        /// and Stop is just past the closing character, so [Start, Stop) holds the padding and the
        /// closing char; for '(' typed with the caret ending at 6 and no padding, Start is 6 and
        /// Stop is 7. AutoBraceIndex points into AutoBraceConfiguration.
        /// </summary>
        internal class AutoBrace { 
            public int AutoBraceIndex;
            public int StartChar;
            public int StopChar;
            public int Start;
            public int Stop;
            public bool AutoBraceWithin;
        }

        /// <summary>
        /// True when chr opens, closes or escapes any configured pair; HandleCharAdded reacts only
        /// to such characters.
        /// </summary>
        private bool IsAutoBraceChar(char chr)
        {
            return AutoBraceConfiguration.Any(ab => ab.StartChar == chr || ab.StopChar == chr || ab.EscapeChars.Contains(chr));
        }

        private readonly ITextEditor editor;
        private readonly Action<char> charAddedDelegate;

        /// <summary>
        /// Stack enumeration runs from top to bottom, so GetAutoBrace and AdjustAutoBraces see the
        /// innermost pair first.
        /// </summary>
        private Stack<AutoBrace> autoBraces = new Stack<AutoBrace>();

        public AutoBraceManager(ITextEditor editor, Action<char> charAddedDelegate)
        {
            this.editor = editor;
            this.charAddedDelegate = charAddedDelegate;
        }

        /// <summary>
        /// Shifts stored positions after [startPosition, endPosition) was replaced by newLength
        /// characters. Only positions strictly after startPosition move: inserting 3 chars at 4
        /// gives adjust 3, and a pair with Start 5, Stop 6 becomes 8, 9, while a pair starting at 4
        /// keeps its Start. It does nothing while suspended or when the length is unchanged.
        /// </summary>
        public void AdjustAutoBraces(int startPosition, int endPosition, int newLength)
        {
            if (suspendCount > 0)
            {
                return;
            }

            int adjust = newLength - (endPosition - startPosition);

            if (adjust == 0)
            {
                return;
            }

            foreach (AutoBrace ab in autoBraces)
            {
                if (startPosition < ab.Start)
                {
                    ab.Start += adjust;
                }
                if (startPosition < ab.Stop)
                {
                    ab.Stop += adjust;
                }
            }
        }

        /// <summary>
        /// Nesting depth of Suspend calls; any value above zero disables the manager, so each
        /// Suspend needs a matching Resume.
        /// </summary>
        private int suspendCount;

        public void Suspend()
        {
            suspendCount++;
        }

        public void Resume()
        {
            suspendCount--;
        }

        internal IReadOnlyCollection<AutoBrace> AutoBraces
        {
            get
            {
                return autoBraces;
            }
        }

        /// <summary>
        /// Combined switch read by the handlers: the user setting is on and no suspension is
        /// active.
        /// </summary>
        private bool enabled
        {
            get
            {
                return this.Settings.AutoBraceEnabled && suspendCount == 0;
            }
        }

        /// <summary>
        /// Returns the innermost pair that overlaps or directly abuts the range: rangeUntil may
        /// reach one position before Start, and rangeFrom must lie before Stop.
        /// </summary>
        private AutoBrace GetAutoBrace(int rangeFrom, int rangeUntil)
        {
            return autoBraces.FirstOrDefault(ab => rangeUntil >= ab.Start - 1 && rangeFrom < ab.Stop);
        }

        /// <summary>
        /// Pops pairs from the top until the caret lies inside one, within [Start, Stop); an
        /// enclosing pair that still holds the caret is kept even when its inner pairs are gone.
        /// </summary>
        private void AutoBrace_PopInvalid()
        {
            while (autoBraces.Count > 0)
            {
                AutoBrace next = autoBraces.Peek();
                if (editor.Position >= next.Start && editor.Position < next.Stop)
                {
                    break;
                }
                autoBraces.Pop();
            }
        }

        /// <summary>
        /// Order-insensitive check: equal chars match, and an apostrophe matches either square
        /// bracket. The arguments are swapped so the smaller code comes first, which lets the
        /// single switch on the apostrophe cover both orders.
        /// </summary>
        private bool IsInterchangeableAutoBrace(int c1, int c2)
        {
            if (c1 == c2)
            {
                return true;
            }
            else if (c1 > c2)
            {
                return IsInterchangeableAutoBrace(c2, c1);
            }
            else
            {
                switch (c1)
                {
                    case '\'':
                        switch (c2)
                        {
                            case '[':
                            case ']':
                                return true;
                            default:
                                break;
                        }
                        break;
                    default:
                        break;
                }
            }
            return false;
        }

        private void InternalAddChar(char c)
        {
            // Runs after c has been inserted, so pos is the caret just behind it.
            int pos = editor.Position;

            var currentEscapeConfiguration = autoBraces.Count > 0 ? AutoBraceConfiguration[autoBraces.Peek().AutoBraceIndex] : null;


            // Set to 1 by the escape branch, so any new pair is placed one position later than
            // pos.
            int adding = 0;
            // When the top pair treats c as an escape, the character at the caret is deleted, the
            // top pair's StopChar is inserted at pos - 1, and that pair is popped. noAutoPop keeps
            // HandleInsert and HandleDelete from shifting or popping pairs during these two edits.
            if (currentEscapeConfiguration != null && currentEscapeConfiguration.EscapeChars.Contains(c))
            {
                noAutoPop = true;

                // We have a possible escape sequence.
                editor.DeleteRange(pos, 1);
                editor.InsertText(pos - 1, ((char)autoBraces.Peek().StopChar).ToString());
                noAutoPop = false;

                adding = 1;
                autoBraces.Pop();
            }

            // A pair whose configuration disallows nesting blocks any new pair inside it.
            if (autoBraces.Count > 0 && !autoBraces.Peek().AutoBraceWithin)
            {
                // Cancel auto brace.
                return;
            }

            // Inside a pair the look-ahead ends at its closing char (Stop - 1), and otherwise at
            // the end of the caret's line. A negative distance means the caret is past that point,
            // and nothing is inserted.
            var caretLineEndPos = autoBraces.Count > 0 ? autoBraces.Peek().Stop - 1 : editor.GetCurrentLine().EndPosition;
            int rest = caretLineEndPos - editor.Position;

            if (rest < 0)
            {
                return;
            }

            string restOfLine = editor.GetTextRange(editor.Position, rest);

            // Handlers see the text after the caret. The args start cancelled when that text has
            // any non-whitespace, so a handler must clear Cancel to allow insertion there.
            var cancelArgs = new BeforeAutoBraceEventArgs(currentEscapeConfiguration, pos, restOfLine);
            BeforeAutoBrace?.Invoke(this, cancelArgs);

            if (cancelArgs.Cancel)
            {
                return;
            }

            // Every configuration whose StartChar is c inserts its padding and closing char.
            // Example: PaddingLeft 1, PaddingRight 1, pos 10 and adding 0 insert two spaces and
            // the stop char at 10, push Start 10 and Stop 13, and put the caret at 11, between the
            // spaces.
            for (int i = 0; i < AutoBraceConfiguration.Count; i++)
            {
                AutoBraceCharConfiguration cur = AutoBraceConfiguration[i];
                if (cur.StartChar == c)
                {
                    editor.InsertText(pos + adding, new string(' ', cur.PaddingLeft + cur.PaddingRight) + cur.StopChar);
                    autoBraces.Push(new AutoBrace 
                    {
                        AutoBraceIndex = i,
                        StartChar = cur.StartChar,
                        StopChar = cur.StopChar,
                        Start = pos + adding,
                        Stop = pos + adding + cur.PaddingLeft + cur.PaddingRight + 1,
                        AutoBraceWithin = cur.NestedBracing
                    });
                    editor.Position = pos + cur.PaddingLeft + adding;
                }
            }
        }

        private bool noAutoPop;

        /// <summary>
        /// Returning true means the typed character was consumed here. It is handled only when it
        /// is a closing char matching the top pair's configuration, with nothing but whitespace
        /// between the caret and that pair's closing char. The caret then moves to Stop, the pair
        /// is popped, and charAddedDelegate runs with suspendCharAdded set so HandleCharAdded does
        /// not start a new pair.
        /// </summary>
        public bool HandleKeyPress(char c)
        {
            if (!enabled)
            {
                return false;
            }


            bool isAutoBraceControlChar = AutoBraceConfiguration.FirstOrDefault(ab => ab.StopChar == c) != null;

            if (!isAutoBraceControlChar)
            {
                return false;
            }

            var currentAutoBraceLogic = autoBraces.Count > 0 ? AutoBraceConfiguration[autoBraces.Peek().AutoBraceIndex] : null;

            if (currentAutoBraceLogic == null)
            {
                return false;
            }

            // The length Stop - Position - 1 covers only the text before the closing char; with
            // the caret right at it the range is empty and counts as whitespace.
            if (currentAutoBraceLogic.StopChar == c &&
                string.IsNullOrWhiteSpace(editor.GetTextRange(editor.Position,
                                                    autoBraces.Peek().Stop - editor.Position - 1)))
            {
                // Walk past auto brace.
                int rest = autoBraces.Peek().Stop - editor.Position;
                editor.Position += rest;
                autoBraces.Pop();
                suspendCharAdded = true;
                charAddedDelegate(c);
                suspendCharAdded = false;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Lets a completion swallow a pending closing char. When the text starts with a char
        /// interchangeable with the pair's opening char and ends with one interchangeable with its
        /// closing char, the replacement end moves to Stop. text must be non-empty once a pair is
        /// found, since First and Last throw on an empty sequence.
        /// </summary>
        public int AdjustAutoCompleteInsertion(int fromPos, int untilPos, string text)
        {
            AutoBrace ab = GetAutoBrace(fromPos, untilPos);
            if (ab != null && IsInterchangeableAutoBrace(ab.StartChar, text.First()) && IsInterchangeableAutoBrace(ab.StopChar, text.Last()))
            {
                return ab.Stop;
            }
            return untilPos;
        }

        public void HandleUpdateUI(UpdateChange change)
        {
            // Only selection changes matter here; moving the caret out of pairs pops them.
            if (change == UpdateChange.Selection && enabled && autoBraces.Count > 0)
            {
                AutoBrace_PopInvalid();
            }
        }

        private bool suspendCharAdded;

        public void HandleCharAdded(char c)
        {
            // Ignored while HandleKeyPress replays a stepped-over closing char.
            if (suspendCharAdded)
            {
                return;
            }


            if (enabled && IsAutoBraceChar(c))
            {
                editor.BeginUndoAction();
                InternalAddChar(c);
                editor.EndUndoAction();
            }
        }

        /// <summary>
        /// Registers a pair created elsewhere. It is recorded only when a configuration with
        /// exactly this start and stop char exists (a negative index means none), and it is always
        /// allowed to contain nested pairs.
        /// </summary>
        public void AddAutoBrace(char startChar, char stopChar, int startPos, int stopPos)
        {
            int autoBraceIndex = AutoBraceConfiguration.FirstIndexOf(ab => ab.StartChar == startChar && ab.StopChar == stopChar);
            if (autoBraceIndex < 0)
            {
                return;
            }

            autoBraces.Push(new AutoBrace
            {
                AutoBraceIndex = autoBraceIndex,
                StartChar = startChar,
                StopChar = stopChar,
                AutoBraceWithin = true,
                Start = startPos,
                Stop = stopPos
            });
        }

        /// <summary>
        /// Acts when the char before the caret is the top pair's opening char and the text from it
        /// through the closing char is that opening char, whitespace only, then the closing char.
        /// The padding and closing char are then deleted from Start, leaving the opening char.
        /// Example: '(' at 4 with Start 5 and Stop 6 gives delLength 2, reads '()' from 4 and
        /// deletes one char at 5.
        /// </summary>
        public void HandleBackspace()
        {
            if (autoBraces.Count == 0 || editor.Position <= 0)
            {
                return;
            }

            AutoBrace current = autoBraces.Peek();
            if (current.StartChar == editor.GetCharAt(editor.Position - 1))
            {
                int delLength = current.Stop - current.Start + 1;
                if (delLength < 2)
                {
                    return;
                }

                string charsToDelete = editor.GetTextRange(current.Start -1, delLength);
                if (charsToDelete[0] == current.StartChar && charsToDelete[delLength - 1] == current.StopChar &&
                    charsToDelete.Skip(1).Take(delLength - 2).All(c => char.IsWhiteSpace(c)))
                {
                    editor.DeleteRange(current.Start, delLength - 1);
                }
            }
        }

        /// <summary>
        /// A deletion shifts later pairs back by its length, then drops the pairs the caret has
        /// left.
        /// </summary>
        public void HandleDelete(int position, string text)
        {
            if (suspendCount > 0)
            {
                return;
            }

            if (!noAutoPop && enabled)
            {
                AdjustAutoBraces(position, position + text.Length, 0);
                AutoBrace_PopInvalid();
            }
        }

        /// <summary>
        /// Insertions only shift positions; they never pop pairs.
        /// </summary>
        public void HandleInsert(int position, string text)
        {
            if (suspendCount > 0)
            {
                return;
            }

            if (!noAutoPop)
            {
                AdjustAutoBraces(position, position, text.Length);
            }
        }



    }

    /// <summary>
    /// Brace is the configuration of the pair that was on top when the char arrived, or null when
    /// none was open; Position is the caret just after the typed char.
    /// </summary>
    internal class BeforeAutoBraceEventArgs
    {
        public AutoBraceCharConfiguration Brace { get; private set; }
        public int Position { get; private set; }

        public string RestOfLine { get; private set; }
        public bool Cancel { get; set; }

        internal BeforeAutoBraceEventArgs(AutoBraceCharConfiguration brace, int position, string restOfLine)
        {
            this.Brace = brace;
            this.Position = position;
            this.RestOfLine = restOfLine;
            Cancel = !string.IsNullOrWhiteSpace(this.RestOfLine);
        }
    }

    internal static class DaxscillaAutobraceExtension
    {
        /// <summary>
        /// Subscribes only if the editor already has a manager; a manager created later gets no
        /// handler.
        /// </summary>
        public static void HookupDaxSpecificAutoBraceLogic(this IAutoBraceCapableTextEditor editor)
        {
            if (editor.AutoBraceManager != null)
            {
                editor.AutoBraceManager.BeforeAutoBrace += AutoBraceManager_BeforeAutoBrace;
            }
        }

        /// <summary>
        /// Allows insertion even before non-blank text when the first non-blank char after the
        /// caret is one of , . ; - / [ ) }. For example, a rest of line of '  )' trims to ')' and
        /// clears Cancel. This handler never sets Cancel to true.
        /// </summary>
        private static void AutoBraceManager_BeforeAutoBrace(object sender, BeforeAutoBraceEventArgs e)
        {
            string restOfLine = e.RestOfLine.TrimStart();

            if (restOfLine.Length > 0 && ",.;-/[)}".Contains(restOfLine[0]))
            {
                e.Cancel = false;
            }
        }
    }
}
