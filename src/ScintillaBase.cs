using DaxscillaEditor.Commands;
using DaxscillaEditor.Contracts;
using DaxscillaEditor.Designer;
using DaxscillaEditor.Features.AutoBrace;
using ScintillaNET;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace DaxscillaEditor
{
    /// <summary>
    /// Editor base below Daxscilla: the command table with its context menu and keys, the
    /// ITextEditor surface the features use, and the auto-brace manager fed from the editor events.
    /// </summary>
    public class ScintillaBase : Scintilla, IAutoBraceCapableTextEditor
    {
        /// <summary>
        /// Keyed by command id: BaseCommands (1-7) and DaxscillaCommands (1001+).
        /// </summary>
        internal readonly Dictionary<int, ICommand> commands = new Dictionary<int, ICommand>();

        private readonly AutoBraceManager autoBraceManager;
        private int refreshLocks;

        public ScintillaBase()
        {
            // A swallowed closer (the caret steps over it) is still reported as an added character.
            autoBraceManager = new AutoBraceManager(this, c => OnCharAdded(new CharAddedEventArgs(c)));
            Initialize();
        }

        AutoBraceManager IAutoBraceCapableTextEditor.AutoBraceManager => autoBraceManager;
        public AutoBraceConfiguration AutoBraceConfiguration => autoBraceManager.AutoBraceConfiguration;

        public virtual bool IsRefactoring => false;

        public Color TooltipBackColor { get; set; } = Color.FromArgb(248, 243, 253);
        public Color TooltipErrorBackColor { get; set; } = Color.FromArgb(255, 220, 226);
        public Color TooltipForeColor { get; set; } = Color.FromArgb(70, 80, 100);
        public Color TooltipTitleColor { get; set; } = Color.Black;

        public new int FontHeight => base.FontHeight;

        /// <summary>
        /// Runs once, from the constructor. Margin 2 is the fold margin (Daxscilla toggles folds on
        /// its clicks).
        /// </summary>
        protected virtual void Initialize()
        {
            foreach (var command in BaseCommands.GetDefaultCommands(this))
                commands.Add(command.Command, command);
            Margins[2].Width = 16;
            Margins[2].Sensitive = true;
            ContextMenuStrip = new ContextMenuStrip();
            PopulateContextMenu();
        }

        protected virtual void PopulateContextMenu()
        {
            AddContextMenuItemFromCommand(BaseCommands.Undo);
            AddContextMenuItemFromCommand(BaseCommands.Redo);
            AddContextMenuSpace();
            AddContextMenuItemFromCommand(BaseCommands.Cut);
            AddContextMenuItemFromCommand(BaseCommands.Copy);
            AddContextMenuItemFromCommand(BaseCommands.Paste);
            AddContextMenuItemFromCommand(BaseCommands.Delete);
            AddContextMenuSpace();
            AddContextMenuItemFromCommand(BaseCommands.SelectAll);
        }

        /// <summary>
        /// An id with no registered command adds nothing. Text, enabled state and visibility are
        /// read again each time the menu opens.
        /// </summary>
        protected void AddContextMenuItemFromCommand(int commandId)
        {
            if (!commands.TryGetValue(commandId, out var command))
                return;
            // The text is read when the menu opens: Initialize runs before the subclass is built.
            var item = new ToolStripMenuItem();
            item.Click += (s, e) => command.Execute();
            ContextMenuStrip.Items.Add(item);
            ContextMenuStrip.Opening += (s, e) =>
            {
                var keys = GetShortcut(commandId);
                item.Text = command.Name;
                item.Enabled = command.CanExecute;
                item.Visible = command.Visible;
                item.ShortcutKeyDisplayString = keys == Keys.None ? null : new KeysConverter().ConvertToString(keys);
            };
        }

        protected void AddContextMenuSpace()
        {
            ContextMenuStrip.Items.Add(new ToolStripSeparator());
        }

        private Keys GetShortcut(int commandId) => (this as Daxscilla)?.Shortcuts?.GetShortcut(commandId) ?? Keys.None;

        public int Position
        {
            get => CurrentPosition;
            set => SetSelection(value, value);
        }

        public int LineCount => Lines.Count;

        public ILine GetLine(int lineIndex) => new LineWrapper(Lines[lineIndex]);

        /// <summary>
        /// Replaces [startPosition, endPosition) in one undo step. With moveCursor a caret at or
        /// after endPosition keeps its place relative to the text after the range.
        /// </summary>
        public void ReplaceRange(int startPosition, int endPosition, string newText, bool moveCursor = true)
        {
            int caret = CurrentPosition, length = TextLength;
            BeginUndoAction();
            DeleteRange(startPosition, endPosition - startPosition);
            InsertText(startPosition, newText);
            EndUndoAction();
            // Only a caret right at endPosition is left behind by the insert; others already moved.
            int movedCaret = caret + TextLength - length;
            if (moveCursor && caret >= endPosition && CurrentPosition != movedCaret)
                Position = movedCaret;
        }

        /// <summary>
        /// In columns.
        /// </summary>
        protected int GetIndent(int line) => Lines[line].Indentation;

        /// <summary>
        /// The line then starts with exactly FormattingUtil.IndentString(indent, UseTabs, TabWidth).
        /// </summary>
        protected void SetIndent(int line, int indent) => Lines[line].Indentation = indent;

        /// <summary>
        /// Calls nest; painting resumes with one full repaint when the last lock is released.
        /// </summary>
        public void LockRefresh()
        {
            refreshLocks++;
        }

        public void UnlockRefresh()
        {
            if (--refreshLocks == 0)
                Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (refreshLocks == 0)
                base.OnPaint(e);
        }

        /// <summary>
        /// Backspace lets the auto-brace manager remove an empty pair's closer before the opener is
        /// deleted. The base command keys (GetShortcut) run their command when it can execute, and
        /// are otherwise left to the editor.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyData == Keys.Back)
                autoBraceManager.HandleBackspace();
            var command = commands.FirstOrDefault(c => c.Key <= BaseCommands.SelectAll && GetShortcut(c.Key) == e.KeyData).Value;
            if (command != null && command.CanExecute)
            {
                command.Execute();
                e.Handled = e.SuppressKeyPress = true;
                return;
            }
            base.OnKeyDown(e);
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            if (autoBraceManager.HandleKeyPress(e.KeyChar))
            {
                e.Handled = true;
                return;
            }
            base.OnKeyPress(e);
        }

        protected override void OnCharAdded(CharAddedEventArgs e)
        {
            autoBraceManager.HandleCharAdded((char)e.Char);
            base.OnCharAdded(e);
        }

        protected override void OnInsert(ModificationEventArgs e)
        {
            autoBraceManager.HandleInsert(e.Position, e.Text);
            base.OnInsert(e);
        }

        protected override void OnDelete(ModificationEventArgs e)
        {
            autoBraceManager.HandleDelete(e.Position, e.Text);
            base.OnDelete(e);
        }

        protected override void OnUpdateUI(UpdateUIEventArgs e)
        {
            autoBraceManager.HandleUpdateUI((Contracts.UpdateChange)e.Change);
            base.OnUpdateUI(e);
        }
    }

    /// <summary>
    /// ILine over an editor line; the values are read through unchanged.
    /// </summary>
    internal class LineWrapper : ILine
    {
        private readonly Line line;

        public LineWrapper(Line line) => this.line = line;

        public int Position => line.Position;
        public int Indentation => line.Indentation;
        public int EndPosition => line.EndPosition;
        public int Index => line.Index;
    }
}
