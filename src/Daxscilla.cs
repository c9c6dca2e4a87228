/*
 * A ScintillaNET editor control for DAX. It tokenizes its text with the Dax.Analyzer lexer, paints
 * token styles and fold levels itself in response to StyleNeeded, and runs semantic analysis
 * against a tabular Model on a delayed background task. The parse results come back on the UI
 * thread as error and warning indicators. Text changes flow through OnCharAdded and OnUpdateUI
 * into TokenizeAndParse, which keeps Tokens while the text is unchanged and otherwise chains or
 * restarts the parse task with a fresh cancellation source. Keys go to the refactor, calltip and
 * autocomplete managers, then to identifier-aware Ctrl commands, then to the base control;
 * hovering shows one tooltip, from MouseHoverEx subscribers, error or warning messages, a node
 * type description, or a URL hint.
 */
using Antlr4.Runtime;
using Dax.Analyzer;
using Dax.Analyzer.Ast;
using Dax.Analyzer.Parser;
using Dax.Analyzer.Util;
using DaxscillaEditor.Commands;
using DaxscillaEditor.Configuration;
using DaxscillaEditor.Contracts;
using DaxscillaEditor.Features.AutoBrace;
using DaxscillaEditor.Features.AutoComplete;
using DaxscillaEditor.Features.Calltips;
using DaxscillaEditor.Features.Refactoring;
using DaxscillaEditor.PopupControl;
using DaxscillaEditor.Utilities;
using Microsoft.AnalysisServices.Tabular;
using ScintillaNET;
using UpdateChange = ScintillaNET.UpdateChange;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DaxscillaEditor
{
    /// <summary>
    /// Helper managers are built in the constructor with this instance and call back through its
    /// interfaces; the IDaxProvider and ITextEditor members are implemented explicitly further down
    /// and forward to the matching public or base members.
    /// </summary>
    public class Daxscilla : ScintillaBase, ISynchronizableDaxEditor, IAutoBraceCapableTextEditor, IAutoCompleteEditor
    {
        /// <summary>
        /// Scintilla indicator slots. ApplyIndicators fills the error and warning slots with each
        /// message's index in ParseInfo.ParseMessages plus one, and the hover code reads that value
        /// back to find the message; a value of zero means no message.
        /// </summary>
        public const int IndicatorError = 1;
        public const int IndicatorWarning = 2;
        public const int IndicatorRefactor = 3;
        public const int IndicatorHighlight = 4;

        public Daxscilla()
            : this(null)
        {
        }

        /// <summary>
        /// Construction order matters: DaxMetadata.Init runs first, and CodeAssistSettings and
        /// FormattingOptions must exist before the calltip and autocomplete managers that take
        /// them. At design time the constructor returns before hooking margin clicks and the
        /// owner-drawn tooltip.
        /// </summary>
        public Daxscilla(IAutoCompletePopup autoCompletePopup)
        {
            DaxMetadata.Init();

            RefactorManager = new DaxRefactorManager(this);
            Shortcuts = new DaxscillaShortcuts(this);
            CodeAssistSettings = new DaxCodeAssistSettings();
            CodeAssistSettings.LinkAutoBraceManagerEditor(this);
            DaxSettings = new DaxSettings(this);
            FormattingOptions = new DaxFormattingOptions(this);
            CalltipManager = new DaxCalltipManager(this, CodeAssistSettings);
            CalltipManager.Popup.FunctionNameClick += CalltipPopupFunctionNameClickHandler;

            this.HookupDaxSpecificAutoBraceLogic();

            AutoCompleteManager = new AutoCompleteManager(this, CodeAssistSettings, FormattingOptions);
            // ApplyIndicators leaves error indicators off while the autocomplete popup is visible,
            // so closing the popup re-applies them; Invoke puts that work on the UI thread.
            AutoCompleteManager.Closed += (s, e) => this.Invoke(new Action(() =>
            {
                ApplyIndicators();
            }));
            // Subscribed to the KeyDown event rather than called from OnKeyDown, so it runs only
            // when OnKeyDown reaches base.OnKeyDown, after neither the rename nor the Ctrl
            // identifier commands consumed the key.
            this.KeyDown += AutoCompleteManager.HandleEditorKeyDown;

            // The DesignMode field set here makes OnUpdateUI and OnStyleNeeded return at once.
            if (LicenseManager.UsageMode == LicenseUsageMode.Designtime)
            {
                DesignMode = true;
                return;
            }

            MarginClick += Daxscilla_MarginClick;
            currentToolTip.Draw += CurrentToolTip_Draw;
            currentToolTip.Popup += CurrentToolTip_Popup;
        }


        /// <summary>
        /// Hides the inherited DesignMode; assigned only in the constructor when LicenseManager
        /// reports design time.
        /// </summary>
        private readonly bool DesignMode;

        /// <summary>
        /// False from the moment TokenizeAndParse starts a new parse until AsyncParsing applies its
        /// result on the UI thread, so node lookups return null in between.
        /// </summary>
        internal bool IsParsingComplete => ParseInfo.ParsingCompleted;
        /// <summary>
        /// When false, the background step clears ParseMessages and the indicators instead of
        /// running semantic analysis.
        /// </summary>
        public bool ParsingEnabled { get; set; } = true;

        [Browsable(false)]
        public ParseInfo ParseInfo { get; } = new ParseInfo();

        /// <summary>
        /// Last task in the parse chain; TokenizeAndParse checks its status to decide between
        /// waiting, chaining after it, or starting a fresh delayed parse.
        /// </summary>
        private Task asyncParsingTask;




        public DaxFormattingOptions FormattingOptions { get; }


        public DaxCodeAssistSettings CodeAssistSettings { get; }

        public DaxSettings DaxSettings { get; }

        IAutoCompleteManager IAutoCompleteEditor.AutoCompleteManager => AutoCompleteManager;
        public AutoCompleteManager AutoCompleteManager { get; }
        public DaxRefactorManager RefactorManager { get; }
        public DaxCalltipManager CalltipManager { get; }

        /// <summary>
        /// Set by ShowToolTip and read by the Draw handler to pick the body font and text flags.
        /// </summary>
        private bool currentTooltipUseDaxFont;
        private ReferencingObject editObject;


        public DaxscillaShortcuts Shortcuts { get; }

        [Category("DAXScilla Features")]
        public bool ShowCalltips { get; set; } = true;


        /// <summary>
        /// Setting an edit object also points the model and the dependency resolver at it; null
        /// clears both. Reading DependencyResolver here may create the default resolver.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public ReferencingObject EditObject
        {
            get => editObject;
            set
            {
                editObject = value;
                if (editObject != null)
                {
                    model = editObject?.Model;
                    DependencyResolver.InitialObject = editObject;
                }
                else
                {
                    model = null;
                    DependencyResolver.InitialObject = null;
                }
            }
        }

        [Browsable(false)]
        public DaxEditMode DaxEditMode { get; set; }

        /// <summary>
        /// Owner-drawn, so its size comes from tooltipSize in the Popup handler and its contents
        /// are painted by CurrentToolTip_Draw.
        /// </summary>
        private readonly System.Windows.Forms.ToolTip currentToolTip = new System.Windows.Forms.ToolTip() { OwnerDraw = true };





        /// <summary>
        /// ResetUI runs before the text is replaced, ending any rename in progress and hiding
        /// popups so none of them refers to positions in the old text.
        /// </summary>
        public override string Text
        {
            get => base.Text;
            set
            {
                ResetUI();
                base.Text = value;
            }
        }
        public DaxscillaState State { get; internal set; }
        /// <summary>
        /// While this flag is set, autoformat, calltip and autocomplete updates and brace matching
        /// are skipped, and Enter ends the rename.
        /// </summary>
        public override bool IsRefactoring => State.HasFlag(DaxscillaState.Refactoring);
        DaxEditMode IDaxProvider.Mode => DaxEditMode;
        ReferencingObject IDaxProvider.Object => editObject;
        IDaxFormattingOptions IDaxProvider.DaxFormattingOptions => FormattingOptions;
        void IDaxProvider.Tokenize() => Tokenize();
        public CalltipInfo CalltipInfo => CalltipManager.CalltipInfo;








        /// <summary>
        /// True once a full scan of VAR declarations before some token ended without a match;
        /// Tokenize resets it together with the cache.
        /// </summary>
        private bool daxVariablesFullyLoaded;
        /// <summary>
        /// Case-insensitive cache of names seen after VAR, used by TokenIsVariable while styling;
        /// emptied whenever Tokenize produces new tokens.
        /// </summary>
        private readonly HashSet<string> daxVariables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);


        /// <summary>
        /// Character from the last OnCharAdded, or -1. OnUpdateUI uses -1 to tell a plain caret
        /// move from typing, since typing already refreshed calltips and autocomplete, and resets
        /// it after each caret move.
        /// </summary>
        private int lastCharAdded = -1;

        private Model model;
        /// <summary>
        /// Assigning a model that differs from the edit object's own model drops the edit object
        /// field; assigning the same model keeps it.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Model Model
        {
            get => model;
            set
            {
                model = value;
                if (editObject != null)
                {
                    if (editObject.Model != model)
                    {
                        editObject = null;
                    }
                }
            }
        }

        /// <summary>
        /// Created lazily: the first read, or the first read after null is assigned, makes an
        /// AutoDependencyResolver.
        /// </summary>
        public IDependencyResolver DependencyResolver
        {
            get
            {
                return dependencyResolver ?? (dependencyResolver = new AutoDependencyResolver());
            }
            set
            {
                dependencyResolver = value;
            }
        }




        public event EventHandler<CalltipEventArgs> CalltipPopupFunctionNameClick;
        /// <summary>
        /// Relays the calltip popup's function-name click to this control's subscribers, with the
        /// editor as sender.
        /// </summary>
        private void CalltipPopupFunctionNameClickHandler(object sender, CalltipEventArgs e)
        {
            CalltipPopupFunctionNameClick?.Invoke(this, e);
        }

        public void UpdateModelCache()
        {
        }

        /// <summary>
        /// Raised from AsyncParsing inside Invoke, so handlers run on the UI thread after
        /// ParseInfo, CurrentNode and the indicators are updated.
        /// </summary>
        public event EventHandler<EventArgs> ParsingComplete;
        protected void OnParsingComplete()
        {
            ParsingComplete?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The three fonts are owned by the control and disposed in Dispose.
        /// </summary>
        private readonly Font daxFont = new Font("Consolas", 7);
        private readonly Font tooltipFont = new Font("Segoe UI", 8.25f, FontStyle.Regular);
        private readonly Font tooltipFontBold = new Font("Segoe UI", 8.25f, FontStyle.Bold);

        /// <summary>
        /// Computed by ShowToolTip before Show; the Popup handler hands it to the owner-drawn
        /// tooltip.
        /// </summary>
        private Size tooltipSize;
        private void CurrentToolTip_Popup(object sender, PopupEventArgs e)
        {
            e.ToolTipSize = tooltipSize;
        }

        /// <summary>
        /// Paints the title near the top and the body below it; the body rectangle starts a font
        /// height plus two pixels down and is only 10 pixels tall, but NoClipping lets the text run
        /// past it.
        /// </summary>
        private void CurrentToolTip_Draw(object sender, DrawToolTipEventArgs e)
        {
            e.DrawBackground();
            e.DrawBorder();
            // The title is drawn with the regular-weight font, not the bold field.
            Font tooltipFontToUse = currentTooltipUseDaxFont ? daxFont : tooltipFont;
            string text = currentToolTip.ToolTipTitle;
            Point location = new Point(e.Bounds.X, e.Bounds.Y + 2);
            TextRenderer.DrawText(e.Graphics, text, tooltipFont, location, TooltipTitleColor);
            var bounds = new Rectangle(e.Bounds.X, e.Bounds.Y + e.Font.Height + 2, e.Bounds.Width - 2, 10);
            // DAX bodies end lines with an ellipsis at word boundaries while other bodies wrap at
            // words, in line with the flags ShowToolTip measured them with.
            var flags = currentTooltipUseDaxFont ? TextFormatFlags.WordEllipsis | TextFormatFlags.NoClipping : TextFormatFlags.NoClipping | TextFormatFlags.WordBreak;
            TextRenderer.DrawText(e.Graphics, e.ToolTipText, tooltipFontToUse, bounds, TooltipForeColor, flags);
        }


        protected override void OnHotspotClick(HotspotClickEventArgs e)
        {
            base.OnHotspotClick(e);
            if (e.Modifiers != Keys.Control)
                return;

            var url = GetUrlFromPosition(e.Position);
            if (string.IsNullOrEmpty(url))
                return;
            if (!url.Contains("://"))
                url = "http://" + url;
            System.Diagnostics.Process.Start(url);
        }

        /// <summary>
        /// Walks outward from the position while the style stays DaxStyle.Url, taking the run of
        /// characters with that style as the URL; returns null when no bound is found.
        /// </summary>
        private string GetUrlFromPosition(int position)
        {
            int start = -1;
            int end = -1;
            // Forward scan: end becomes the last index still styled as Url, or the last character
            // when the text ends first. Example: Url style on 5..9 and hovering at 7 stops at 10,
            // so end is 9.
            for (int i = position; i <= this.Text.Length; i++)
            {
                if (i == this.Text.Length || GetStyleAt(i) != (int)DaxStyle.Url)
                {
                    end = i - 1;
                    break;
                }
            }
            // Backward scan: start becomes one past the first non-Url character. In the same
            // example it stops at 4, so start is 5 and the substring is the five characters from 5
            // to 9.
            for (int i = position; i >= 0; i--)
            {
                if (GetStyleAt(i) != (int)DaxStyle.Url || i == 0)
                {
                    start = i + 1;
                    break;
                }
            }
            if (start == -1 || end == -1)
                return null;
            return this.Text.Substring(start, end - start + 1);
        }

        /// <summary>
        /// Commands are registered before base.Initialize. The container lexer makes Scintilla
        /// raise StyleNeeded so OnStyleNeeded paints every style, and the Url style is a hotspot so
        /// OnHotspotClick receives clicks on links painted there.
        /// </summary>
        protected override void Initialize()
        {
            DaxscillaCommands.AddDaxscillaCommands(this);
            base.Initialize();
            AutoBraceConfiguration.ApplyDaxDefaults();
            AdditionalSelectionTyping = true;
            MouseSelectionRectangularSwitch = true;
            VirtualSpaceOptions = VirtualSpace.RectangularSelection;
            Styles[(int)DaxStyle.Url].Hotspot = true;
            Styles[(int)DaxStyle.Watermark].Font = "Segoe UI";
            IndentationGuides = IndentView.LookBoth;
            Lexer = ScintillaNET.Lexer.Container;

            FoldDisplayTextSetStyle(FoldDisplayText.Boxed);
        }

        /// <summary>
        /// DAX commands come first, grouped by spacers, ahead of the base control's items.
        /// </summary>
        protected override void PopulateContextMenu()
        {
            AddContextMenuItemFromCommand(Commands.DaxscillaCommands.GoToDefinition);
            AddContextMenuItemFromCommand(Commands.DaxscillaCommands.FindAllReferences);
            AddContextMenuSpace();
            AddContextMenuItemFromCommand(Commands.DaxscillaCommands.RefactorRename);
            AddContextMenuItemFromCommand(Commands.DaxscillaCommands.ExtractMeasure);
            AddContextMenuItemFromCommand(Commands.DaxscillaCommands.ExtractVariable);
            AddContextMenuSpace();
            base.PopulateContextMenu();
        }

        /// <summary>
        /// Only margin 2 toggles folding; the clicked line's fold collapses or expands with "..."
        /// shown, drawn boxed as set in Initialize.
        /// </summary>
        private void Daxscilla_MarginClick(object sender, MarginClickEventArgs e)
        {
            if (e.Margin != 2) return;
            Lines[LineFromPosition(e.Position)].ToggleFoldShowText("...");
        }

        /// <summary>
        /// A rename in progress may consume the character; then the base handler, and with it
        /// CharAdded processing, is skipped.
        /// </summary>
        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            if (RefactorManager.HandleKeyPress(e.KeyChar))
            {
                e.Handled = true;
                return;
            }
            base.OnKeyPress(e);
        }

        /// <summary>
        /// Moves or deletes over a whole BRACKETED_IDENTIFIER, IDENTIFIER or TICK token instead of
        /// Scintilla's word step, e.g. Ctrl+Left just after [Sales Amount] lands on the opening
        /// bracket. Returns false for any other token so the default word command runs. StopIndex
        /// is inclusive, hence the +1 in positions and lengths.
        /// </summary>
        bool HandleCommandKey(Keys keyData)
        {
            switch (keyData)
            {
                // Ctrl + Left
                case Keys.Control | Keys.Left:
                    // Position - 1 looks at the token ending just before the caret.
                    var prevToken = Tokens.GetTokenAtPos(Position - 1);
                    if (prevToken.Type == DaxLexer.BRACKETED_IDENTIFIER || prevToken.Type == DaxLexer.IDENTIFIER || prevToken.Type == DaxLexer.TICK)
                    {
                        Position = prevToken.StartIndex;
                        return true;
                    }
                    break;
                // Ctrl + Right
                case Keys.Control | Keys.Right:
                    var currToken = Tokens.GetTokenAtPos(Position);
                    if (currToken.Type == DaxLexer.BRACKETED_IDENTIFIER || currToken.Type == DaxLexer.IDENTIFIER || currToken.Type == DaxLexer.TICK)
                    {

                        Position = currToken.StopIndex + 1;
                        return true;
                    }
                    break;
                // Ctrl + BackSpace
                case Keys.Control | Keys.Back:
                    var prevTokenForDeletion = Tokens.GetTokenAtPos(Position - 1);
                    if (prevTokenForDeletion.Type == DaxLexer.BRACKETED_IDENTIFIER || prevTokenForDeletion.Type == DaxLexer.IDENTIFIER || prevTokenForDeletion.Type == DaxLexer.TICK)
                    {
                        Position = prevTokenForDeletion.StartIndex;
                        // The caret moves first so it rests where the token was; the length is
                        // StopIndex - StartIndex + 1, e.g. 14 for a token on 10..23.
                        DeleteRange(prevTokenForDeletion.StartIndex, prevTokenForDeletion.StopIndex - prevTokenForDeletion.StartIndex + 1);
                        return true;
                    }
                    break;
                // Ctrl + Delete
                case Keys.Control | Keys.Delete:
                    var currTokenForDeletion = Tokens.GetTokenAtPos(Position);
                    if (currTokenForDeletion.Type == DaxLexer.BRACKETED_IDENTIFIER || currTokenForDeletion.Type == DaxLexer.IDENTIFIER || currTokenForDeletion.Type == DaxLexer.TICK)
                    {

                        Position = currTokenForDeletion.StartIndex;
                        DeleteRange(currTokenForDeletion.StartIndex, currTokenForDeletion.StopIndex - currTokenForDeletion.StartIndex + 1);
                        return true;
                    }
                    break;
            }
            return false;
        }

        /// <summary>
        /// Only these four combinations are routed to HandleCommandKey.
        /// </summary>
        public bool IsCommandKey(Keys keyData)
        {
            switch (keyData)
            {
                case Keys.Control | Keys.Back:
                case Keys.Control | Keys.Left:
                case Keys.Control | Keys.Right:
                case Keys.Control | Keys.Delete:
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Checked here, before the key becomes a KeyDown; OnKeyDown repeats the check for keys
        /// that reach it.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (IsCommandKey(keyData) && HandleCommandKey(keyData))
            {
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }
        /// <summary>
        /// Order: the calltip manager sees every key first; a rename may consume it; Escape closes
        /// calltip, autocomplete and tooltip but falls through; the Ctrl identifier commands
        /// suppress the key; only then does base.OnKeyDown raise KeyDown, where AutoCompleteManager
        /// listens.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            CalltipManager.HandleKeyDown(e);

            if (RefactorManager.HandleKeyDown(e.KeyCode))
            {
                e.Handled = true;
                return;
            }

            if (e.KeyCode == Keys.Escape)
            {
                CalltipManager.DoEscape();
                AutoCompleteManager.DoEscape();
                HideAllPopups();
            }

            if (IsCommandKey(e.KeyData) && HandleCommandKey(e.KeyData))
            {
                e.SuppressKeyPress = true;
                e.Handled = true;
                return;
            }
            
            base.OnKeyDown(e);
        }

        /// <summary>
        /// Parentheses and curly braces only; square brackets of column references take no part in
        /// brace matching.
        /// </summary>
        private bool IsBrace(int c)
        {
            switch (c)
            {
                case '(':
                case ')':
                case '{':
                case '}':
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Prefers a brace just before the caret, then one under it, and ignores braces on the
        /// comment channel. Returns (-1,-1) when there is no brace, (pos,-1) when Scintilla finds
        /// no partner, and both positions otherwise.
        /// </summary>
        private (int, int) GetBraces()
        {
            int pos = CurrentPosition;
            int bracePos = -1;
            if (pos > 0 && IsBrace(GetCharAt(pos - 1)))
            {
                bracePos = pos - 1;
            }
            else if (IsBrace(GetCharAt(pos)))
            {
                bracePos = pos;
            }
            var token = bracePos >= 0 ? Tokens.GetTokenAtPos(bracePos) : null;
            if (bracePos >= 0 && token != null && token.Channel != DaxLexer.COMMENTS)
            {
                var braceOpposite = BraceMatch(bracePos);
                if (braceOpposite == -1)
                {
                    return (bracePos, -1);
                }
                return (bracePos, braceOpposite);
            }
            return (-1, -1);
        }

        /// <summary>
        /// Highlights a matched pair and the indentation guide at its column, marks an unmatched
        /// brace as bad, or clears both when no brace is at the caret.
        /// </summary>
        private void DoBraceMatching()
        {
            var (bracePos, braceOpposite) = GetBraces();
            //Need to highlight the braces or clear them
            if (bracePos == -1 && braceOpposite == -1)
            {
                BraceHighlight(-1, -1);
                HighlightGuide = 0;
                return;
            }
            if (bracePos != -1 && braceOpposite != -1)
            {
                BraceHighlight(bracePos, braceOpposite);
                HighlightGuide = GetColumn(bracePos);
                return;
            }
            if (bracePos != -1)
            {
                BraceBadLight(bracePos);
                HighlightGuide = 0;
                return;
            }
        }
        /// <summary>
        /// Carriage returns are stripped from every insertion so the document holds LF line endings
        /// only; Enter during a rename inserts nothing and ends the rename instead.
        /// </summary>
        protected override void OnInsertCheck(InsertCheckEventArgs e)
        {
            if (e.Text.Contains("\r"))
                e.Text = e.Text.Replace("\r", "");

            if (IsRefactoring && e.Text == "\n")
            {
                e.Text = "";
                RefactorManager.RenameSelectionEnd(false);
            }
            base.OnInsertCheck(e);
        }

        /// <summary>
        /// Called before the text is replaced, so the rename and popups are closed against the old
        /// text.
        /// </summary>
        private void ResetUI()
        {
            if (IsRefactoring)
            {
                RefactorManager.RenameSelectionEnd(false);
            }
            HideAllPopups();
        }

        /// <summary>
        /// Closes all three kinds of popup together.
        /// </summary>
        public void HideAllPopups()
        {
            currentToolTip.Hide(this);
            CalltipManager.HidePopup();
            AutoCompleteManager.Close();
        }


        /// <summary>
        /// Calltip state is refreshed after completion, since the inserted text may open or enter a
        /// function call.
        /// </summary>
        public void AutoComplete(AutoCompleteItem item)
        {
            AutoCompleteManager.Complete(item);
            CalltipManager.HandleCharAdded();
        }

        /// <summary>
        /// Tokenize runs first so autoformat and the token lookup see the new character. Position -
        /// 2 is the token before the typed character, as Position - 1 is the character itself; base
        /// handling is skipped inside strings and after an identifier unless '[' was typed. During
        /// a rename only lastCharAdded and parsing are updated.
        /// </summary>
        protected override void OnCharAdded(CharAddedEventArgs e)
        {
            lastCharAdded = e.Char;

            if (!IsRefactoring)
            {
                Tokenize();
                // autoformat
                DoAutoFormat(e);

                var lastToken = Tokens.GetTokenAtPos(Position - 2);
                if (lastToken.Type != DaxLexer.STRING)
                {
                    if (lastToken.Type != DaxLexer.IDENTIFIER || e.Char == '[')
                    {
                        base.OnCharAdded(e);
                    }
                }
            }
            // Runs even during a rename, so the text is parsed again after each renamed character.
            TokenizeAndParse();
            if (!IsRefactoring)
            {
                CalltipManager.HandleCharAdded();
                CalltipManager.UpdateCalltipInfo();
                AutoCompleteManager.HandleEditorCharAdded((char)e.Char);
            }
        }
        /// <summary>
        /// During a rename, deletions are not reported to autocomplete.
        /// </summary>
        protected override void OnDelete(ModificationEventArgs e)
        {
            if (!IsRefactoring)
            {
                AutoCompleteManager.HandleDelete(e.Position, e.Text);
            }
            
            base.OnDelete(e);
        }
        
        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
        }
        /// <summary>
        /// Popups are hidden when focus moves to another control.
        /// </summary>
        protected override void OnLeave(EventArgs e)
        {
            base.OnLeave(e);
            HideAllPopups();
        }


        /// <summary>
        /// Content changes schedule a parse. A caret move with no selection updates CurrentNode
        /// and, unless it came from typing, refreshes calltip and autocomplete state; any selection
        /// hides both popups; brace matching runs on selection or content changes except during a
        /// rename; scrolling hides the tooltip.
        /// </summary>
        protected override void OnUpdateUI(UpdateUIEventArgs e)
        {
            if (DesignMode)
                return;

            if (e.Change.HasFlag(UpdateChange.Content))
            {
                TokenizeAndParse();
            }
            // Only a real caret move with an empty selection, anchor equal to caret, counts here.
            if (CurrentPosition != lastPosition && AnchorPosition == CurrentPosition)
            {
                CurrentNode = GetNodeAtCursor();

                // this should happen automatically
                // but when rename happens by keyboard
                // the node has not updated
                if (lastCharAdded == -1)
                {
                    CalltipManager.UpdateCalltipInfo();
                    AutoCompleteManager.HandleUpdateUI((Contracts.UpdateChange)e.Change);
                }
                CalltipManager.HandleUpdateUI((Contracts.UpdateChange)e.Change);

                // Remembered so the next UI update can tell whether the caret moved.
                lastPosition = CurrentPosition;
                lastCharAdded = -1;
            }
            if (AnchorPosition != CurrentPosition)
            {
                CalltipManager.HidePopup();
                AutoCompleteManager.Close();
            }

            if (e.Change.HasFlag(UpdateChange.Selection) ||
                e.Change.HasFlag(UpdateChange.Content))
            {
                if (!IsRefactoring)
                {
                    DoBraceMatching();
                }

            }

            if (e.Change.HasFlag(UpdateChange.HScroll) ||
                e.Change.HasFlag(UpdateChange.VScroll))
            {
                // closed tooltip
                currentToolTip.Hide(this);
                // A scroll that did not move the caret skips the cursor-driven block above, so
                // the calltip popup is told here (it hides on a pure scroll).
                CalltipManager.Popup.HandleUpdateUI((Contracts.UpdateChange)e.Change);
            }
            base.OnUpdateUI(e);
        }
        
        /// <summary>
        /// Uses the regular tooltip background colour.
        /// </summary>
        private void ShowToolTip(string message, string title, Point position, int delay, bool useDaxFont = false)
        {
            ShowToolTip(message, title, position, delay, TooltipBackColor, useDaxFont);
        }
        /// <summary>
        /// Measures title and body within 600 by 40 pixels and stores the size for the Popup
        /// handler. Width is the wider of the two plus 2; height is the body plus the bold font
        /// height plus 6, capped at 200, e.g. a 30-pixel body and a 13-pixel font give 49.
        /// </summary>
        private void ShowToolTip(string message, string title, Point position, int delay, Color backColor, bool useDaxFont = false)
        {
            var titleSize = TextRenderer.MeasureText(title, tooltipFontBold, new Size(600, 40));
            var bodySize = TextRenderer.MeasureText(message, useDaxFont ? daxFont : tooltipFont, new Size(600, 40), useDaxFont ? TextFormatFlags.WordEllipsis | TextFormatFlags.EndEllipsis : TextFormatFlags.WordBreak);
            tooltipSize = new Size(Math.Max(bodySize.Width, titleSize.Width) + 2, Math.Min(200, bodySize.Height + tooltipFontBold.Height + 6));
            currentToolTip.BackColor = backColor;
            currentToolTip.ToolTipTitle = title;
            currentTooltipUseDaxFont = useDaxFont;
            // An empty body is passed as "." so the text handed to Show is never empty.
            currentToolTip.Show(message == "" ? "." : message, this, position, delay);
        }


        /// <summary>
        /// ResetMouseEventArgs re-arms MouseHover, so resting the pointer again after any move
        /// raises a new hover event.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            ResetMouseEventArgs();
        }
        public event EventHandler<MouseHoverEventArgs> MouseHoverEx;

        /// <summary>
        /// Pointer off any text hides the tooltip and forgets the shown message and URL.
        /// </summary>
        protected override void OnMouseHover(EventArgs e)
        {
            var mousePosition = Control.MousePosition;
            var clientMousePosition = PointToClient(mousePosition);

            var charPos = CharPositionFromPointClose(clientMousePosition.X, clientMousePosition.Y);
            if (charPos == -1)
            {
                currentToolTip.Hide(this);
                this.lastMessageHover = 0;
                this.lastUrlHover = 0;
                return;
            }

            var mouseHoverArgs = new MouseHoverEventArgs(charPos);
            MouseHoverEx?.Invoke(this, mouseHoverArgs);
            // A subscriber that sets TooltipText takes precedence over all built-in tooltips.
            if (!string.IsNullOrEmpty(mouseHoverArgs.TooltipText))
            {
                ShowToolTip(mouseHoverArgs.TooltipText, mouseHoverArgs.TooltipTitle, new Point(clientMousePosition.X + 10, clientMousePosition.Y + 5), 3000);
                return;
            }

            if ( ShowErrorOrWarningTooltip(charPos, clientMousePosition) )
                return;
            if ( ShowStaticCalltip(charPos, clientMousePosition) )
                return;

            // The URL hint is shown once per stay on a link; lastUrlHover stops repeats until
            // ResetTooltips or leaving the text clears it.
            if (GetStyleAt(charPos) == (int)DaxStyle.Url)
            {
                if (this.lastUrlHover == 1)
                {
                    return;
                }
                var url = GetUrlFromPosition(charPos);
                ResetTooltips();
                this.lastUrlHover = 1;

                ShowToolTip("Ctrl+click to open URL in browser", url, new Point(clientMousePosition.X + 10, clientMousePosition.Y + 5), 3000);
                base.OnMouseHover(e);
                return;
            }

            // Pointer on text with nothing to show: hide any tooltip left over.
            currentToolTip.Hide(this);
            base.OnMouseHover(e);
        }






        /// <summary>
        /// Indicator value of the message tooltip now shown, 0 for none.
        /// </summary>
        private int lastMessageHover = 0;
        /// <summary>
        /// Type and index of the token whose static calltip was shown last; together they stop the
        /// same tooltip from being rebuilt on each hover event.
        /// </summary>
        private int lastStaticCalltipTokenType = -1;
        private int lastStaticCalltipTokenIndex = -1;
        /// <summary>
        /// 1 while the URL hint is shown.
        /// </summary>
        private int lastUrlHover;

        /// <summary>
        /// Called before any new tooltip is shown, so each of the three hover paths starts from a
        /// clean state.
        /// </summary>
        private void ResetTooltips()
        {
            lastMessageHover = 0;
            lastUrlHover = 0;
            this.lastStaticCalltipTokenType = -1;
            this.lastStaticCalltipTokenIndex = -1;
        }

        /// <summary>
        /// The title starts by node kind and then gets the result type, e.g. a function returning a
        /// 12-column table ends "returns a table (12 columns)" and its description lists the first
        /// 10 columns as Table[Column] (Type) lines plus "... (+ 2 more)"; a scalar ends "scalar
        /// (DataType)". A variable declaration takes the type of its expression. CustomToolTip
        /// subscribers can rewrite both, even when no title was set; nodes with errors return nulls
        /// without raising it.
        /// </summary>
        private void GetTitleAndDescriptionForTooltip(DaxBaseNode node, out string title, out string description)
        {
            if (node.HasError)
            {
                title = null;
                description = null;
                return;
            }
            title = null;
            description = null;
            switch (node)
            {
                case DataTableNode dataTableNode:
                    title = "Function DATATABLE returns a ";
                    break;
                case FunctionNode functionNode:
                    title = "Function " + functionNode.FunctionName + " returns a ";
                    break;
                case MeasureRefNode measureRefNode:
                    title = "Measure [" + measureRefNode.GetMeasureName() + "] returns a ";
                    // A measure reference uses the measure's own trimmed expression as body, or an
                    // empty one when the measure is not resolved.
                    description = measureRefNode.Measure == null ? "" : measureRefNode.Measure.Expression.Trim();
                    break;
                case VariableRefNode variableRefNode:
                    title = "Variable " + variableRefNode.Variable?.Name + " is a ";
                    break;
                case VariableDeclarationNode variableDeclarationNode:
                    title = "Variable " + variableDeclarationNode.Variable.Name + " is a ";
                    break;
                case TableRefNode tableRefNode:
                    title = "'" + tableRefNode.TableName + "' is a ";
                    break;
                case LiteralNode literalNode:
                    title = "Literal ";
                    break;
            }
            if (node is VariableDeclarationNode variableDecl)
            {
                node = variableDecl.VariableExpression;
            }
            if (title != null)
            {
                // One column gives "1 column", any other count the plural.
                title = title + (node.Result.IsTable ? $"table ({node.Result.Columns.Count} column{(node.Result.Columns.Count == 1 ? "" : "s")})" : $"scalar ({node.Result.DataType})");
                if (node.Result != null && node.Result.IsTable)
                {
                    description = string.Join("\r\n", node.Result.Columns.Take(10).Select(c => $"{c.TableName}[{c.Name}] ({c.DataType})").ToArray());
                    if (node.Result.Columns.Count > 10)
                        description += $"\r\n... (+ {node.Result.Columns.Count - 10} more)";
                }
                else if (description == null)
                {
                    description = "";
                }
            }
            var customEventArgs = new CustomTooltipEventArgs(node, title, description);
            CustomToolTip?.Invoke(this, customEventArgs);
            description = customEventArgs.Description;
            title = customEventArgs.Title;
        }

        public event EventHandler<CustomTooltipEventArgs> CustomToolTip;




        /// <summary>
        /// This is an expensive function for code assist purposes only!
        /// Do not use for scenarios that DO NOT have an underlying parse tree containing the node.
        /// Use CurrentNode, or the optional currentNode column property instead.
        /// </summary>
        public DaxBaseNode GetNodeAtCursor()
        {
            // Null until the parse of the current text has been applied.
            if (!IsParsingComplete)
                return null;
            return ParseInfo.GetNodeAtPos(CurrentPosition);
        }
        public DaxToken GetTokenAtCursor()
        {
            return this.GetTokenAtPos(CurrentPosition);
        }

        internal int GetIndent(int line)
        {
            return base.GetIndent(line);
        }
        internal void SetIndent(int line, int indent)
        {
            base.SetIndent(line, indent);
        }

        /// <summary>
        /// True means a tooltip is shown or kept. Staying on the same token keeps the current one
        /// without rebuilding; ignored tokens, keywords and nodes without a title give false so
        /// later checks run. The tooltip appears below the hovered line and stays until hidden.
        /// </summary>
        private bool ShowStaticCalltip(int charPos, Point clientMousePosition)
        {
            var index = Tokens.GetTokenIndexAtPos(charPos, false);
            if (index < 0)
            {
                return false;
            }
            var token = Tokens[index];
            // Same token index and type means the pointer is still on the token shown last.
            if (index == lastStaticCalltipTokenIndex && token.Type == lastStaticCalltipTokenType)
            {
                return true;
            }
            if (token == null || token.IsIgnored() || token.IsKeyword())
            {
                return false;
            }
            // Just below the line: the line's top y plus the font height plus 8 pixels.
            var tooltipPosition = new Point(clientMousePosition.X + 6, PointYFromPosition(charPos) + FontHeight + 8);
            ResetTooltips();
            lastStaticCalltipTokenIndex = index;
            lastStaticCalltipTokenType = token.Type;
            if (!this.IsParsingComplete)
                return false;
            var node = ParseInfo.GetNodeAtPos(charPos);
            GetTitleAndDescriptionForTooltip(node, out var title, out var description);
            if (title == null)
            {
                return false;
            }
            ShowToolTip(description, title, tooltipPosition, int.MaxValue);
            return true;
        }

        /// <summary>
        /// Evaluate whether or not we should show the tooltip...
        /// Return true if we've shown a tooltip, or we should be hiding it whilst processing this event.
        /// </summary>
        private bool ShowErrorOrWarningTooltip(int charPos, Point clientMousePosition)
        {
            
            // An error value at the position wins; the warning indicator is read only when no
            // error covers it.
            var isWarning = false;
            var messageNumber = Indicators[IndicatorError].ValueAt(charPos);
            if (messageNumber == 0)
            {
                messageNumber = Indicators[IndicatorWarning].ValueAt(charPos);
                isWarning = true;
            }
            // Same message as before: keep the tooltip (true) if there is one, otherwise let later
            // checks run.
            if (messageNumber == lastMessageHover)
            {
                return messageNumber != 0;
            }
            ResetTooltips();

            this.lastMessageHover = messageNumber;

            // Indicator values are index + 1, so value 3 shows ParseMessages[2]; the bounds check
            // skips values left from an older message list.
            if (messageNumber > 0 && messageNumber <= ParseInfo.ParseMessages.Count)
            {
                ShowToolTip(ParseInfo.ParseMessages[messageNumber - 1].Message, isWarning ? "Warning" : "Semantic error", new Point(clientMousePosition.X + 6, PointYFromPosition(charPos) + FontHeight + 8), int.MaxValue, TooltipErrorBackColor);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Forgets the message, so hovering the same one after coming back shows it again.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            currentToolTip.Hide(this);
            lastMessageHover = 0;
        }
        
        /// <summary>
        /// The zero delay applies to this parse only; TokenizeAndParse restores 500 ms after
        /// scheduling it.
        /// </summary>
        public void ParseNow()
        {
            parseDelay = 0;
            // The text is parsed again even when unchanged, since the model or edit object may have changed.
            lastParsedText = null;
            TokenizeAndParse();
        }

        int lastPosition;

        /// <summary>
        /// Milliseconds between an edit and the start of its parse.
        /// </summary>
        private int parseDelay = 500;
        /// <summary>
        /// Replaced on every new parse; cancelling it drops a delayed parse still waiting and skips
        /// chained ones.
        /// </summary>
        CancellationTokenSource parsingCts = new CancellationTokenSource();


        private IDependencyResolver dependencyResolver;

        /// <summary>
        /// With resolveDependencies the shared DependencyResolver is reset and used; otherwise only
        /// TOM lookups through TomOnlyDependencyResolver, as for IDaxProvider callers and
        /// FormatSelection. The edit object supplies the measure's table and, for a table
        /// permission or a calculated column, an evaluation context.
        /// </summary>
        internal SemanticAnalysis GetSemanticAnalysis(string dax, bool resolveDependencies)
        {
            if (resolveDependencies)
                DependencyResolver.Reset();
            return AstHelper.Parse(
                model,
                dax,
                this.DaxEditMode,
                resolveDependencies ? DependencyResolver : TomOnlyDependencyResolver.Instance,
                (EditObject?.Owner as Measure)?.Table,
                // RLS
                EditObject?.TomObject is TablePermission tp
                    ? CreateContextFor.RLS(tp)
                    // calculated column
                    : EditObject?.Owner is CalculatedColumn calc
                    ? CreateContextFor.CalculatedColumn(calc)
                    : null,
                isSelectedMeasureInCommandBar: DaxEditMode == DaxEditMode.PowerPivotCalculation && EditObject.IsMeasureSelectionObject(),
                DaxSettings.DaxLocale,
                this.SemanticEngineFeatures
                );
        }
        SemanticAnalysis IDaxProvider.GetSemanticAnalysis(string dax) => GetSemanticAnalysis(dax, false);

        /// <summary>
        /// Node under the caret; updated on caret moves and after each applied parse.
        /// </summary>
        public DaxBaseNode CurrentNode { get; private set; }

        /// <summary>
        /// Runs as a task continuation off the UI thread; text is the snapshot of Text taken when
        /// the parse was scheduled. It does nothing without a model, after cancellation or after
        /// disposal.
        /// </summary>
        private void AsyncParsing(Task t, object text)
        {
            if (model == null)
                return;
            if (parsingCts.Token.IsCancellationRequested)
                return;
            if (IsDisposed)
                return;
            // Messages are cleared on the UI thread, so turning parsing off also removes existing
            // markers at the next parse.
            if (!ParsingEnabled)
            {
                Invoke(new Action(() =>
                {
                    // Clear all our lists
                    ParseInfo.ParseMessages.Clear();
                    ApplyIndicators();
                }));
                return;
            }
            var dax = (string)text;
            var result = GetSemanticAnalysis(dax, resolveDependencies: true);
            // The edit object's property picks one extra check: calculated-table expressions get
            // CalculatedTableCheck, others are checked against whether the object expects a table
            // or a scalar.
            if (EditObject != null)
            {
                if (EditObject.DaxProperty == DaxProperty.CalculatedTableExpression)
                    result.CalculatedTableCheck(dax, true);
                else if (EditObject.ExpectsTable)
                    result.ExpectTableIfNoOtherErrors(dax);
                else if (!EditObject.ExpectsTable)
                    result.ExpectScalarIfNoOtherErrors(dax);
            }
            // Invoke blocks the worker until the UI thread has applied the results; the disposed
            // check is repeated there because the control may close meanwhile, and results for a
            // text edited meanwhile are dropped, since the newer text has a parse of its own.
            Invoke(new Action(() =>
            {
                if (this.IsDisposed || dax != Text)
                {
                    return;
                }
                this.ParseInfo.SyntaxTree = result.SemanticTree;
                // Binding and TOM element references are complete
                this.ParseInfo.ParsingCompleted = true;
                // Messages are cleared before DoRefactorCheck and refilled after it, with
                // CurrentNode already pointing into the new tree.
                ParseInfo.ParseMessages.Clear();
                CurrentNode = GetNodeAtCursor();
                RefactorManager.DoRefactorCheck();
                // Errors are added before warnings so that they take precedence where they overlap
                this.ParseInfo.ParseMessages.AddRange(result.Messages.Where(msg => msg.Type == MessageType.Error).Take(50));
                // At most 50 errors and 50 warnings are kept.
                this.ParseInfo.ParseMessages.AddRange(result.Messages.Where(msg => msg.Type == MessageType.Warning).Take(50));
                ApplyIndicators();
                OnParsingComplete();

            }));
        }

        /// <summary>
        /// Relies on errors preceding warnings in ParseMessages, as AsyncParsing adds them. Each
        /// slot is cleared over the whole text, then each message fills its range with value index
        /// + 1; e.g. 2 errors and 3 warnings give error values 1 and 2 and warning values 3 to 5.
        /// Hidden messages are skipped but keep their index.
        /// </summary>
        private void ApplyIndicators()
        {
            IndicatorCurrent = IndicatorWarning;
            IndicatorClearRange(0, TextLength);
            var numberOfErrors = this.ParseInfo.ParseMessages.Count(pm => pm.Type == MessageType.Error);

            // Filled from the last message back, so where ranges overlap the earlier message's
            // value is written last and is the one the hover shows.
            for (int i = this.ParseInfo.ParseMessages.Count - 1; i >= numberOfErrors; i--)
            {
                var msg = this.ParseInfo.ParseMessages[i];
                if (msg.Hidden) continue;
                IndicatorValue = i + 1;
                IndicatorFillRange(msg.FromChar, msg.Length);
            }


            IndicatorCurrent = IndicatorError;
            IndicatorClearRange(0, TextLength);
            // Error squiggles stay cleared while the autocomplete popup is visible; its Closed
            // handler calls this again.
            if (!AutoCompleteManager.Popup.Visible)
            {
                for (int i = numberOfErrors - 1; i >= 0; i--)
                {
                    var msg = this.ParseInfo.ParseMessages[i];
                    if (msg.Hidden) continue;
                    IndicatorValue = i + 1;
                    IndicatorFillRange(msg.FromChar, msg.Length);
                }
            }
        }

        private void DoAnnotations()
        {
        }

        //New text has been added, so it needs to be processed by the lexer
        protected override void OnStyleNeeded(StyleNeededEventArgs e)
        {
            // No styling at all without a model or at design time.
            if (DesignMode || model == null)
                return;

            // While autoformat has tokenization suspended, styling waits for a later request.
            if (suspendTokenizationCount > 0)
            {
                return;
            }

            Tokenize();
            // Rebuilt on every styling pass from the model's measure names, case-insensitive, so
            // bracketed names can be told apart as measures or columns.
            measureCache = new HashSet<string>(model.Measures().Select(m => m.Name), StringComparer.OrdinalIgnoreCase);
            // Styling restarts at the start of the line holding the first unstyled position.
            var startPos = GetEndStyled();
            startPos = Lines[LineFromPosition(startPos)].Position;
            var endPos = e.Position;
            var index = Tokens.GetTokenIndexAtPos(startPos, false);
            // No token there: the requested range is painted Default.
            if (index < 0)
            {
                StartStyling(startPos);
                SetStyling(endPos - startPos, (int)DaxStyle.Default);
                return;
            }
            // Starts ten tokens earlier so styles that depend on neighbours, such as a table name
            // before a column, are repainted; index 25 restarts at 15, index 4 at 0.
            index = index >= 10 ? index - 10 : 0;
            StartStyling(Tokens[index].StartIndex);
            int stylePos = Tokens[index].StartIndex;
            for (int i = index; i < Tokens.Count; i++)
            {
                var token = Tokens[i];
                if (token.StartIndex > endPos)
                    break;
                // Gaps between tokens are painted Default so stylePos catches up with the token
                // start.
                if (stylePos < token.StartIndex)
                {
                    SetStyling(token.StartIndex - stylePos, (int)DaxStyle.Default);
                    stylePos = token.StartIndex;
                }
                if (token.StartIndex > endPos)
                    break;
                IToken next = token.GetNext(Tokens);
                // Clamped so the last token never styles past the end of the text.
                int styleLength = System.Math.Min(TextLength - 1, token.StopIndex) - token.StartIndex + 1;
                var tokenIsComment = token.IsComment();
                var tokenIsKeyword = token.IsKeyword();
                var tokenIsProperty = token.IsProperty();
                var tokenIsFunction = token.IsFunction();
                // An ID followed by a bracketed identifier is treated as a table name, not a
                // variable.
                var tokenIsVariable = TokenIsVariable(token) && next.Type != DaxLexer.BRACKETED_IDENTIFIER;
                var tokenIsMaybeTableRef = !tokenIsVariable && token.IsMaybeTableRef();
                // A bracketed name found in measureCache is a measure, otherwise a column; a
                // table-like token takes the kind of the bracketed name after it, so Table[Name]
                // is painted by that kind as a whole.
                var tokenIsMeasureRef = (token.IsColumnOrMeasureRef() &&  measureCache.Contains(token.Text)) || tokenIsMaybeTableRef && next.IsColumnOrMeasureRef() && measureCache.Contains(next.Text);
                var tokenIsColumnRef = (token.IsColumnOrMeasureRef() && !measureCache.Contains(token.Text)) || tokenIsMaybeTableRef && next.IsColumnOrMeasureRef() && !measureCache.Contains(next.Text);

                // A keyword that is also a function name stops counting as a keyword when an
                // opening bracket follows, so it can take the function style.
                if (tokenIsKeyword && tokenIsFunction && next?.Type == DaxLexer.BRACKETLEFT)
                {
                    tokenIsKeyword = false;
                }
                
                if (tokenIsComment)
                {
                    var urlPos = token.Text.IndexOf("http://", StringComparison.OrdinalIgnoreCase);
                    if (urlPos < 0)
                    {
                        urlPos = token.Text.IndexOf("https://", StringComparison.OrdinalIgnoreCase);
                    }
                    if (urlPos < 0)
                    {
                        urlPos = token.Text.IndexOf("www.", StringComparison.OrdinalIgnoreCase);
                    }
                    if (urlPos < 0)
                    {
                        urlPos = token.Text.IndexOf("dax.guide", StringComparison.OrdinalIgnoreCase);
                    }
                    if (urlPos >= 0)
                    {
                        SetStyling(urlPos, (int)DaxStyle.Comment);
                        var space = token.Text.IndexOfAny(new[] { ' ', '\t', '\n' }, urlPos);
                        if (space == -1)
                        {
                            SetStyling(token.Text.Length - urlPos, (int)DaxStyle.Url);
                        }
                        else
                        {
                            SetStyling(space - urlPos, (int)DaxStyle.Url);
                            // styleLength - space is the text after the URL, up to the end of the
                            // comment token.
                            SetStyling(styleLength - space, (int)DaxStyle.Comment);
                        }
                    }
                    else
                    {
                        SetStyling(styleLength, (int)DaxStyle.Comment);
                    }
                }
                else if (token.Type == DaxLexer.QUOTE_DOUBLE || token.Type == DaxLexer.QUOTE_SINGLE)
                {
                    SetStyling(styleLength, (int)DaxStyle.Bracket);
                }
                else if (token.Type == DaxLexer.STRING || token.Type == DaxLexer.NUMBER)
                {
                    SetStyling(styleLength, (int)DaxStyle.String);
                }
                else if (tokenIsKeyword)
                {
                    // Branch order settles tokens that fit several kinds: keyword beats variable,
                    // property, function, measure, column and table reference.
                    SetStyling(styleLength, (int)DaxStyle.Keyword);
                }
                else if (tokenIsVariable)
                {
                    SetStyling(styleLength, (int)DaxStyle.Variable);
                }
                else if (tokenIsProperty)
                {
                    SetStyling(styleLength, (int)DaxStyle.Property);
                }
                else if (tokenIsFunction && next?.Type == DaxLexer.BRACKETLEFT)
                {
                    // Function style needs a following opening bracket; without one a function
                    // name falls through to the reference checks.
                    SetStyling(styleLength, (int)DaxStyle.Function);
                }
                else if (tokenIsMeasureRef)
                {
                    SetStyling(styleLength, (int)DaxStyle.MeasureRef);
                }
                else if (tokenIsColumnRef)
                {
                    SetStyling(styleLength, (int)DaxStyle.ColumnRef);
                }
                else if (tokenIsMaybeTableRef)
                {
                    SetStyling(styleLength, (int)DaxStyle.TableRef);
                }
                else if (token.Type == DaxLexer.BRACKETLEFT || token.Type == DaxLexer.BRACKETRIGHT || token.Type == DaxLexer.BOOLEAN || token.Type == DaxLexer.BLANK)
                {
                    SetStyling(styleLength, (int)DaxStyle.Literal);
                }
                else
                {
                    SetStyling(styleLength, (int)DaxStyle.Default);
                }
                // Advanced by the painted length, so the next gap is measured from the token's
                // end.
                stylePos += styleLength;
            }
            // Remaining text up to the requested end is painted Default.
            if (stylePos < endPos)
            {
                SetStyling(endPos - stylePos, (int)DaxStyle.Default);
            }

            // Fold levels are recomputed over all tokens on every styling pass.
            DoCodeFolding();
            base.OnStyleNeeded(e);
        }

        /// <summary>
        /// Counts opening and closing brackets per line; a whitespace token reaching a later line
        /// closes the current line. That line keeps the current level; a net opening raises the
        /// level of the following lines and marks it a fold header, a net closing lowers it. 1024
        /// is Scintilla's base fold level, so a line ending "CALCULATE(" is a header at 1024 and
        /// the next lines sit at 1025 until a line with a net ")" drops back.
        /// </summary>
        private void DoCodeFolding()
        {
            int startOfLine = 0;
            int foldLevel = 1024;
            int startBraceCount = 0;
            int endBraceCount = 0;
            foreach (var token in Tokens)
            {
                switch (token.Type)
                {
                    case DaxLexer.WS:
                        var newLineAt = LineFromPosition(token.StopIndex + 1);
                        if (newLineAt > startOfLine)
                        {
                            Lines[startOfLine].FoldLevel = foldLevel;
                            if (startBraceCount > endBraceCount)
                            {
                                foldLevel += startBraceCount - endBraceCount;
                                Lines[startOfLine].FoldLevelFlags = FoldLevelFlags.Header;
                            }
                            if (endBraceCount > startBraceCount)
                            {
                                foldLevel -= endBraceCount - startBraceCount;
                            }
                            // Every line up to the new one gets the updated level, covering blank
                            // lines inside a multi-line whitespace token.
                            for (int i = startOfLine + 1; i <= newLineAt; i++)
                            {
                                Lines[i].FoldLevel = foldLevel;
                            }
                            startBraceCount = 0;
                            endBraceCount = 0;
                            startOfLine = newLineAt;
                        }
                        break;
                    case DaxLexer.BRACKETLEFT:
                        startBraceCount++;
                        break;
                    case DaxLexer.BRACKETRIGHT:
                        endBraceCount++;
                        break;
                }
            }
        }

        /// <summary>
        /// Get the token near the given position
        /// </summary>
        public DaxToken GetTextTokenNear(int pos)
        {
            // An index of -1 gives DaxToken.EOF.
            var ndx = Tokens.GetTextTokenIndexNear(pos);
            if (ndx != -1)
            {
                return new DaxToken(Tokens[ndx], ndx);
            }
            return DaxToken.EOF;
        }

        /// <summary>
        /// Get/set the DAX.
        /// </summary>
        public string Dax
        {
            // The control holds text in the editor's own locale; Dax converts to the US English
            // form on read and from it on write, and is plain Text when the locale is US.
            get => DaxSettings.Locale == Locale.US
                ? Text
                : DaxTokenizer.ConvertDax(Text, global::Dax.Analyzer.Internal.DaxLocale.USEnglish);
            set => Text = DaxSettings.Locale == Locale.US
                ? value
                : DaxTokenizer.ConvertDax(value, global::Dax.Analyzer.Internal.DaxLocale.NonUSEnglish);
        }

        /// <summary>
        /// Rewrites separators and decimal marks in one undo step with auto-brace suspended:
        /// towards NonUS, "," separators become ";" and "1.5" becomes "1,5", and the reverse
        /// towards US. Each replacement keeps its length, so the offsets from the single Tokenize
        /// stay valid during the loop. Returns at once when the locale already matches.
        /// </summary>
        public void ConvertToLocale(Locale locale)
        {
            if (DaxSettings.Locale == locale) return;
            BeginUndoAction();
            Tokenize();
            ((IAutoBraceCapableTextEditor)this).AutoBraceManager.Suspend();
            foreach (var token in Tokens)
            {
                if (locale == Locale.NonUS)
                {
                    if (token.Type == DaxLexer.COMMA && token.Text == ",")
                    {
                        ReplaceRange(token.StartIndex, token.StopIndex + 1, ";");
                    }
                    if (token.Type == DaxLexer.NUMBER && token.Text.Contains("."))
                    {
                        ReplaceRange(token.StartIndex, token.StopIndex + 1, token.Text.Replace(".", ","));
                    }
                }
                else
                {
                    if (token.Type == DaxLexer.COMMA && token.Text == ";")
                    {
                        ReplaceRange(token.StartIndex, token.StopIndex + 1, ",");
                    }
                    if (token.Type == DaxLexer.NUMBER && token.Text.Contains(","))
                    {
                        ReplaceRange(token.StartIndex, token.StopIndex + 1, token.Text.Replace(",", "."));
                    }
                }
            }
            ((IAutoBraceCapableTextEditor)this).AutoBraceManager.Resume();
            DaxSettings.Locale = locale;
            EndUndoAction();
        }

        CalltipInfo IDaxProvider.GetParameterCalltipInfo()
        {
            // Required in cases where the calltip needs to be updated separately to the calltip position which may be made valid early...
            return CalltipDeterminer.GetCalltip(Tokens, Position, true);
        }

        /// <summary>
        /// Replaced as a whole by Tokenize; empty until the first tokenize.
        /// </summary>
        public IReadOnlyList<IToken> Tokens { get; private set; } = new List<IToken>();
        void ITextEditor.SetSelection(int caret, int anchor) => SetSelection(caret, anchor);
        string ITextEditor.GetTextRange(int from, int length) => GetTextRange(from, length);
        int ITextEditor.GetCharAt(int position) => GetCharAt(position);
        int ITextEditor.LineFromPosition(int position) => LineFromPosition(position);
        void ITextEditor.BeginUndoAction() => BeginUndoAction();
        void ITextEditor.EndUndoAction() => EndUndoAction();

        /// <summary>
        /// Suspending tokenization keeps StyleNeeded and TokenizeAndParse from re-lexing in the
        /// middle of the formatter's edits; ResumeTokenization then calls TokenizeAndParse. The
        /// edits form a single undo step.
        /// </summary>
        private void DoAutoFormat(CharAddedEventArgs e)
        {
            if (CodeAssistSettings.AutoDaxFormatting == false)
                return;
            if (IsRefactoring)
                return;
            SuspendTokenization();
            BeginUndoAction();
            FormattingUtil.ApplyAutoFormat(this, FormattingOptions, CodeAssistSettings, (char)e.Char);
            EndUndoAction();
            ResumeTokenization();
        }
        /// <summary>
        /// Formats one line as a single undo step.
        /// </summary>
        internal void FormatLine(int lineNumber)
        {
            BeginUndoAction();
            FormattingUtil.FormatLine(this, FormattingOptions, lineNumber);
            EndUndoAction();
        }
        public bool FormatDocument(bool shortFormat)
        {
            return FormattingUtil.FormatDocument(this, FormattingOptions, shortFormat);
        }
        /// <summary>
        /// Formats the selected text as FormatDocument formats the whole; a selection with errors
        /// is left unchanged.
        /// </summary>
        public void FormatSelection(bool shortFormat)
        {
            int start = SelectionStart, end = SelectionEnd;
            var dax = GetTextRange(start, end - start);
            // The analysis skips dependency resolution; an empty selection or any error leaves the
            // text as it is, and shortFormat picks the line width limit.
            var semanticAnalysis = GetSemanticAnalysis(dax, false);
            if (start == end || semanticAnalysis.HasError)
                return;
            ReplaceRange(start, end, FormattingUtil.GetFormattedText(semanticAnalysis.SemanticTree, AstHelper.Tokenize(dax, DaxSettings.DaxLocale, true),
                FormattingOptions, shortFormat ? FormattingUtil.ShortLinesMaxChars : FormattingUtil.LongLinesMaxChars));
        }

        public SemanticEngineFeatures SemanticEngineFeatures { get; private set; } = new SemanticEngineFeatures();

        /// <summary>
        /// Passed to MouseHoverEx with the hovered character position; a subscriber fills
        /// TooltipText, and optionally TooltipTitle, to show its own tooltip.
        /// </summary>
        public class MouseHoverEventArgs
        {
            public int Position { get; private set; }
            public string TooltipText { get; set; }
            public string TooltipTitle { get; set; }
            internal MouseHoverEventArgs(int position)
            {
                Position = position;
            }
        }

        /// <summary>
        /// The pending parse is cancelled whether or not disposing; the tooltip, fonts and
        /// cancellation source are released only when disposing.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            parsingCts?.Cancel();
            if (disposing)
            {
                currentToolTip.Dispose();
                daxFont.Dispose();
                tooltipFont.Dispose();
                tooltipFontBold.Dispose();
                parsingCts?.Dispose();
                parsingCts = null;
            }
            base.Dispose(disposing);
        }

        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern int SendMessage(IntPtr hwnd, uint msg, int wParam, int lParam);
        private const uint TTM_SETMAXTIPWIDTH = 0x0418;

        /// <summary>
        /// Nestable counter; each Suspend needs a matching Resume.
        /// </summary>
        internal void SuspendTokenization()
        {
            suspendTokenizationCount++;
        }
        internal void ResumeTokenization()
        {
            suspendTokenizationCount--;
            TokenizeAndParse();
        }

        private int suspendTokenizationCount;
        /// <summary>
        /// Returns false and keeps Tokens when the text equals what was tokenized last; otherwise
        /// re-lexes and drops the variable cache, whose names may no longer exist.
        /// </summary>
        internal bool Tokenize()
        {
            if (Text == lastTokenizedText)
            {
                return false;
            }
            Tokens = AstHelper.Tokenize(Text, DaxSettings.DaxLocale, true);
            lastTokenizedText = Text;
            daxVariables.Clear();
            daxVariablesFullyLoaded = false;
            return true;
        }

        private string lastTokenizedText;
        /// <summary>
        /// Text last handed to a parse; ParseNow clears it to force a parse of unchanged text.
        /// </summary>
        private string lastParsedText;
        /// <summary>
        /// Parsing starts after parseDelay and is cancelled and restarted on each edit; while a
        /// previous parse is still running after a 100 ms wait the new parse starts once it ends.
        /// </summary>
        private void TokenizeAndParse()
        {
            // Unchanged text is not parsed again.
            if (Text == lastParsedText)
                return;
            lastParsedText = Text;
            ParseInfo.ParsingCompleted = false;
            if (suspendTokenizationCount == 0)
            {
                Tokenize();
                // stop any current operations we have happening
                parsingCts?.Cancel();
                parsingCts = new CancellationTokenSource();
                // A running parse gets up to 100 ms to finish; if it still runs, the new parse is
                // chained after it with no delay of its own.
                if (asyncParsingTask != null && asyncParsingTask.Status == TaskStatus.Running)
                {
                    // just try and wait a little if parsing
                    asyncParsingTask.Wait(100);
                }
                if (asyncParsingTask != null && asyncParsingTask.Status == TaskStatus.Running)
                {
                    asyncParsingTask = asyncParsingTask.ContinueWith(AsyncParsing, Text, parsingCts.Token);
                    return;
                }

                // start up parse
                asyncParsingTask = Task.Delay(parseDelay, parsingCts.Token).ContinueWith(AsyncParsing, Text, parsingCts.Token);
                // next default delay is half a second
                parseDelay = 500;
            }
        }
        /// <summary>
        /// Decides whether an ID token is a DAX variable: a cache hit, a VAR just before it, or an
        /// earlier VAR declaring the same name, compared case-insensitively. The scan adds each
        /// declaration it passes to the cache; once a scan ends without a match, later calls skip
        /// scanning until Tokenize resets the flag.
        /// </summary>
        private bool TokenIsVariable(IToken token)
        {
            if (token.Type != DaxLexer.ID)
            {
                return false;
            }
            var tokenText = token.Text;
            if (daxVariables.Contains(tokenText))
            {
                return true;
            }
            if (token.GetPrev(Tokens).Type == DaxLexer.VAR)
            {
                daxVariables.Add(tokenText);
                return true;
            }
            if (!daxVariablesFullyLoaded)
            {
                for (int i = 0; i < token.TokenIndex; i++)
                {
                    if (Tokens[i].Type == DaxLexer.VAR)
                    {
                        var nextNonWs = Tokens.GetNextNonWhitespace(i);
                        if (nextNonWs.Type == DaxLexer.ID)
                        {
                            daxVariables.Add(nextNonWs.Text);
                            if (nextNonWs.Text.EqualsI(tokenText))
                                return true;
                        }
                    }
                }
                daxVariablesFullyLoaded = true;
            }
            return false;
        }

        /// <summary>
        /// Measure names from the model, rebuilt on each OnStyleNeeded pass.
        /// </summary>
        private HashSet<string> measureCache;

        /// <summary>
        /// Clears all styling and requests it again up to the end of the text, which also
        /// recomputes folding.
        /// </summary>
        public void Restyle()
        {
            ClearDocumentStyle();
            OnStyleNeeded(new StyleNeededEventArgs(this, this.TextLength));
        }
    }
}
