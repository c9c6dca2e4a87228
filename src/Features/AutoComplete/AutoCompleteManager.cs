/*
 * Runs autocompletion for a DAX editor. Editor events (character added, caret or UI change, key
 * down, delete) go to DetermineState, which looks at the tokens around the caret and then starts a
 * completion, narrows the current list with a filter string, or closes the popup. A completion
 * builds the DAX text up to the caret, adds a placeholder literal and any missing closing
 * characters, and runs semantic analysis on it, on a worker task if the setting asks for that. It
 * then finds the AST node at the caret and fills the shared items list from the expected parameter
 * type, the calltip, the Tabular model and any query-scoped declarations. ShowAutoCompleteInternal
 * shows the de-duplicated items on the editor thread, and Complete replaces the text starting at
 * replaceFrom. The fields replaceFrom, filterString, isVisible and items carry state between these
 * steps, and items is locked because a worker task may be filling it.
 */
namespace DaxscillaEditor.Features.AutoComplete
{
    using Antlr4.Runtime;
    using DaxscillaEditor.Configuration;
    using DaxscillaEditor.Contracts;
    using DaxscillaEditor.Features.Calltips;
    using DaxscillaEditor.PopupControl;
    using DaxscillaEditor.Utilities;
    using Dax.Analyzer;
    using Dax.Analyzer.Ast;
    using Dax.Analyzer.Ast.Visitor;
    using Dax.Analyzer.Parser;
    using Dax.Analyzer.Util;
    using Microsoft.AnalysisServices.Tabular;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows.Forms;

    public partial class AutoCompleteManager : IAutoCompleteManager
    {
        /// <summary>
        /// Every read of text, tokens, caret position, model, edit mode and engine features goes
        /// through this editor, and so does every edit.
        /// </summary>
        private readonly IAutoCompleteEditor editor;
        private readonly DaxscillaEditor.Configuration.IAutoCompleteSettings settings;
        private readonly DaxscillaEditor.Configuration.IDaxFormattingOptions formatOptions;

        /// <summary>
        /// Static, so every manager instance in the process shares it. It counts how often each
        /// DisplayText was chosen, with keys compared case-insensitively, and Complete updates it
        /// only when PreselectFromPastUsage is on.
        /// </summary>
        internal static Dictionary<string, int> sessionItemScoreMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps a non-empty filter string to the DisplayText of the item last completed while that
        /// filter was active. Like the score map, it is static and case-insensitive.
        /// </summary>
        internal static Dictionary<string, string> sessionSearchItemMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private Model model;
        /// <summary>
        /// Caret offset captured by DetermineState or HandleDelete. IsSearchToken,
        /// IsAutoCompleteOpener, CanAutoCompleteBefore and the paren scan in StartAutoCompleteAsync
        /// all measure against this value, not against the live editor position.
        /// </summary>
        private int pos;
        private IAutoCompletePopup popup;
        /// <summary>
        /// Parameter calltip captured on the calling thread in StartAutoCompleteAsync before any
        /// worker task starts. Close clears it.
        /// </summary>
        private CalltipInfo calltipInfo;
        /// <summary>
        /// Start offset of the text that Complete replaces. DetermineState and StartAutoComplete
        /// set it, HandleUpdateUI and HasBefore read it, and Complete resets it to -1 afterwards.
        /// </summary>
        private int replaceFrom;
        /// <summary>
        /// Set from showPopup when analysis begins and cleared by Close. Together with filterString
        /// it gives the State property its value.
        /// </summary>
        private bool isVisible;
        /// <summary>
        /// True only while Complete writes its text into the editor, so the character and UI events
        /// raised by that edit do not start another completion.
        /// </summary>
        private bool suspendAutoComplete;
        /// <summary>
        /// Stops a second analysis from starting while one is still running. StartAutoComplete
        /// clears it in a finally block, so it is reset even when analysis throws.
        /// </summary>
        private bool asyncOpInProgress;
        private IReadOnlyList<IToken> tokens = new List<IToken>();
        private string filterString = "";
        /// <summary>
        /// Starts as the not-found sentinel instead of null, so StopIndex and Type can be read
        /// before the first DetermineState.
        /// </summary>
        private IToken lastNonWsToken = DaxParserHelper.NotFoundToken.Instance;
        private IToken prevNonWsToken = DaxParserHelper.NotFoundToken.Instance;
        /// <summary>
        /// The candidate list for the current popup. It is rebuilt under a lock, possibly on a
        /// worker thread, and read under the same lock by the filter, state and show logic.
        /// </summary>
        private List<AutoCompleteItem> items = new List<AutoCompleteItem>();
        /// <summary>
        /// Set only in Query mode, from the semantic tree. It supplies the measures, tables and
        /// columns declared in the query so they can be offered beside the model's own objects.
        /// </summary>
        private QueryNode queryNode;

        /// <summary>
        /// Bit flags, so one request can cover several kinds of result. For example, DateOrNumeric
        /// is 1|4 = 5, and a variable passes if it is a numeric scalar or a date scalar.
        /// </summary>
        [Flags]
        private enum ResultType
        {
            Numeric = 1,
            String = 2,
            Date = 4,
            Table = 8,
            DateOrNumeric = Numeric | Date,
            AnyScalar = Numeric | String | Date,
            Any = Numeric | String | Date | Table
        }

        /// <summary>
        /// The popup is not created here. The Popup getter creates it on first use.
        /// </summary>
        internal AutoCompleteManager(IAutoCompleteEditor editor, DaxscillaEditor.Configuration.IAutoCompleteSettings settings, DaxscillaEditor.Configuration.IDaxFormattingOptions formatOptions)
        {
            this.editor = editor;
            this.settings = settings;
            this.formatOptions = formatOptions;
        }

        /// <summary>
        /// Lets a caller supply the popup, which the Popup getter then returns without creating its
        /// own.
        /// </summary>
        internal AutoCompleteManager(IAutoCompleteEditor editor, DaxscillaEditor.Configuration.IAutoCompleteSettings settings, DaxscillaEditor.Configuration.IDaxFormattingOptions formatOptions, IAutoCompletePopup popup) : this(editor, settings, formatOptions)
        {
            this.popup = popup;
        }

        /// <summary>
        /// When InternalKeyDown uses the key, both Handled and SuppressKeyPress are set, so the
        /// editor does not also insert the Tab or newline or move the caret for that key.
        /// </summary>
        public void HandleEditorKeyDown(object sender, KeyEventArgs e)
        {
            bool handled = InternalKeyDown(e);
            if (handled)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
        }

        /// <summary>
        /// Created on first access by casting the editor to Daxscilla. The setter can replace the
        /// instance at any time.
        /// </summary>
        public IAutoCompletePopup Popup
        {
            get
            {
                if (popup == null)
                {
                    popup = new AutoCompletePopup(editor as Daxscilla);
                }
                return popup;
            }

            set
            {
                popup = value;
            }
        }

        /// <summary>
        /// Hidden when isVisible is false. Otherwise Visible while filterString is empty and
        /// Filtering once it has text; for example, isVisible true with filterString "SU" gives
        /// Filtering.
        /// </summary>
        private State State => isVisible ? filterString == "" ? DaxscillaEditor.Features.AutoComplete.State.Visible : DaxscillaEditor.Features.AutoComplete.State.Filtering : DaxscillaEditor.Features.AutoComplete.State.Hidden;

        /// <summary>
        /// Ignored while Complete is inserting text; otherwise the added character goes to
        /// DetermineState without forcing the popup.
        /// </summary>
        public void HandleEditorCharAdded(char addedChar)
        {
            if (suspendAutoComplete)
                return;

            DetermineState(addedChar, false);
        }

        /// <summary>
        /// Keeps the popup open only while the caret stays between replaceFrom and one past the end
        /// of the last non-whitespace token seen by DetermineState. For example, with replaceFrom
        /// 10 and that token ending at 14, positions 10 to 15 keep it open and any other position
        /// closes it.
        /// </summary>
        public void HandleUpdateUI(UpdateChange updateChange)
        {
            if (suspendAutoComplete)
                return;

            if (editor.Position >= replaceFrom && editor.Position <= lastNonWsToken.StopIndex + 1)
                return;
            Close();
        }

        /// <summary>
        /// Central state machine. It snapshots the model, caret and tokens, classifies the token
        /// before the caret, and then starts a completion, refines the filter, or closes and
        /// re-runs itself. Each recursive call follows a Close, so it runs in the Hidden state and
        /// does not loop.
        /// </summary>
        private void DetermineState(char addedChar, bool forceShow)
        {
            Log($"DetermineState. addedChar={addedChar}, forceShow={forceShow}, orgState={State}");
            model = editor.Model;
            pos = editor.Position;
            tokens = editor.Tokens;
            lastNonWsToken = DaxParserHelper.GetNonWsTokenBefore(tokens, pos);
            // If the caret is inside or directly after lastNonWsToken, the user is still typing
            // that token, so the context is the token before it. If whitespace separates them,
            // lastNonWsToken is the context. For example, in "SUM(Sa|" the previous token is "(".
            prevNonWsToken = pos <= lastNonWsToken.StopIndex + 1 ? DaxParserHelper.GetPrev(lastNonWsToken, tokens) : lastNonWsToken;
            var nextNonWsToken = DaxParserHelper.GetNext(lastNonWsToken, tokens);
            switch (State)
            {
                case DaxscillaEditor.Features.AutoComplete.State.Hidden:

                    // Hidden state: no popup on Enter, or when the token after the caret (for
                    // example, an EVALUATE or VAR that starts at or before the caret) does not
                    // allow a completion in front of it.
                    if (!CanAutoCompleteBefore(nextNonWsToken) || addedChar == '\n')
                    {
                        return;
                    }

                    // Caret inside a bracketed identifier such as "[Amo|unt]". If a table
                    // reference comes before it, the replacement starts at the table so an item
                    // like 'Sales'[Amount] replaces both tokens. This does not apply when that
                    // table follows MEASURE, where the name is being declared.
                    if (pos <= lastNonWsToken.StopIndex && lastNonWsToken.Type == DaxLexer.BRACKETED_IDENTIFIER && addedChar != '\n' && addedChar != '\t')
                    {
                        replaceFrom = DaxParserHelper.IsMaybeTableRef(prevNonWsToken) && DaxParserHelper.GetPrev(prevNonWsToken, tokens).Type != DaxLexer.MEASURE ? prevNonWsToken.StartIndex : lastNonWsToken.StartIndex;
                        filterString = lastNonWsToken.Text;
                        StartAutoCompleteAsync(false, lastNonWsToken, forceShow || settings.ShowAutoComplete);
                    }
                    else if (IsAutoCompleteOpener(lastNonWsToken))
                    {
                        // Enter that leaves the caret at the very start of its line does not open
                        // a popup.
                        if (addedChar == '\n' && pos == editor.GetCurrentLine().Position)
                        {
                            return;
                        }

                        replaceFrom = pos;
                        filterString = "";
                        // The popup shows if it is forced, or if ShowAutoComplete is on and either
                        // the mode is AlwaysShow or the typed character is whitespace or '.'.
                        // Otherwise the items are computed but isVisible stays false.
                        StartAutoCompleteAsync(true, lastNonWsToken, forceShow || settings.ShowAutoComplete && (settings.AutoCompleteMode == DaxAutoCompleteMode.AlwaysShow || char.IsWhiteSpace(addedChar) || addedChar == '.'));
                    }
                    else if (IsSearchToken(lastNonWsToken))
                    {
                        replaceFrom = lastNonWsToken.StartIndex;

                        if (forceShow)
                        {
                            // On a forced show, the caret is moved to the token's end, before a
                            // closing quote or bracket if there is one, so the filter covers the
                            // whole token and not its closing delimiter.
                            pos = lastNonWsToken.StopIndex + (IsQuotedRight(lastNonWsToken) ? 0 : 1);
                        }

                        UpdateFilterStringFromToken(replaceFrom, lastNonWsToken);

                        StartAutoCompleteAsync(false, prevNonWsToken, forceShow || settings.ShowAutoComplete);
                    }
                    else if (!IsAutoCompleteOpener(lastNonWsToken) && lastNonWsToken.StopIndex + 1 < pos)
                    {
                        if (addedChar == '\n' && pos == editor.GetCurrentLine().Position)
                        {
                            return;
                        }

                        replaceFrom = pos;
                        filterString = "";
                        StartAutoCompleteAsync(false, prevNonWsToken, forceShow || settings.ShowAutoComplete);
                    }
                    else if (forceShow)
                    {
                        replaceFrom = pos;
                        filterString = "";

                        StartAutoCompleteAsync(false, lastNonWsToken, forceShow);
                    }
                    break;
                // Visible state with an empty filter. If whitespace follows a non-keyword token
                // whose text exactly matches an item, the user has typed a full name, so the popup
                // closes and the state is worked out again as Hidden.
                case DaxscillaEditor.Features.AutoComplete.State.Visible:
                    if (char.IsWhiteSpace(addedChar) && !DaxParserHelper.IsKeyword(lastNonWsToken))
                    {
                        // Locked because a worker task may still be adding to items. The break
                        // leaves the switch.
                        lock (items)
                        {
                            if (items.Any(i => i.ReplaceText.EqualsI(lastNonWsToken.Text)))
                            {
                                Close();
                                DetermineState(addedChar, false);
                                break;
                            }
                        }
                        // Any other whitespace restarts the replacement at the caret and shows the
                        // current items again.
                        replaceFrom = pos;
                        ShowAutoCompleteInternal(pos, settings.ShowAutoComplete);
                    }
                    else if (DaxParserHelper.IsLiteral(lastNonWsToken) || DaxParserHelper.IsComment(lastNonWsToken))
                    {
                        Close();
                    }
                    else if (IsSearchToken(lastNonWsToken))
                    {
                        FilterStringUpdate();
                    }
                    else if (forceShow)
                    {
                        ShowAutoCompleteInternal(pos, true);
                    }
                    else
                    {
                        Close();
                    }

                    break;

                // Filtering state. It runs the same exact-match check first; then a space after a
                // breaking keyword at replaceFrom ends that keyword and starts over; a token that
                // is no longer searchable also starts over; anything else narrows the filter.
                case DaxscillaEditor.Features.AutoComplete.State.Filtering:
                    if (char.IsWhiteSpace(addedChar) && !DaxParserHelper.IsKeyword(lastNonWsToken))
                    {
                        lock (items)
                        {
                            if (items.Any(i => i.ReplaceText.EqualsI(lastNonWsToken.Text)))
                            {
                                Close();
                                DetermineState(addedChar, false);
                                break;
                            }
                        }
                    }
                    if (replaceFrom == prevNonWsToken.StartIndex && IsBreakingKeyword(prevNonWsToken) && addedChar == ' ')
                    {
                        Close();
                        DetermineState(addedChar, false);
                    }
                    else if (!IsSearchToken(lastNonWsToken))
                    {
                        Close();
                        DetermineState(addedChar, false);
                    }
                    else
                    {
                        FilterStringUpdate();
                    }
                    break;
            }
        }

        /// <summary>
        /// Tokens after which a typed space ends the current word and does not continue a filter.
        /// MEASURE, COLUMN, TABLE and EVALUATE count only in DDL mode.
        /// </summary>
        private bool IsBreakingKeyword(IToken token)
        {
            switch (token.Type)
            {
                case DaxLexer.IN:
                case DaxLexer.RETURN:
                case DaxLexer.VAR:
                case DaxLexer.ASTERISK:
                    return true;
                case DaxLexer.MEASURE:
                case DaxLexer.COLUMN:
                case DaxLexer.TABLE:
                case DaxLexer.EVALUATE:
                    return editor.Mode == DaxEditMode.DDL;
            }

            return false;
        }

        /// <summary>
        /// The filter is the editor text from replaceFrom to the end of the token, without its
        /// closing delimiter. For example, with replaceFrom 20, "[Sales]" at 20..26 gives length
        /// 26-20+0 = 6, so "[Sales"; an unclosed "[Sal" at 20..23 gives length 4, so "[Sal".
        /// </summary>
        private void UpdateFilterStringFromToken(int replaceFrom, IToken token)
        {
            if (IsSearchToken(token))
            {
                filterString = editor.GetTextRange(replaceFrom, token.StopIndex - replaceFrom + (IsQuotedRight(token) ? 0 : 1));
            }
            else
            {
                filterString = "";
            }

        }
        /// <summary>
        /// True when a quoted identifier, bracketed identifier or string ends with its own closing
        /// character. A token still being typed ends with some other character.
        /// </summary>
        public bool IsQuotedRight(IToken token) => (token.Type == DaxLexer.QUOTED_IDENTIFIER && editor.GetCharAt(token.StopIndex) == '\'') || (token.Type == DaxLexer.BRACKETED_IDENTIFIER && editor.GetCharAt(token.StopIndex) == ']') || (token.Type == DaxLexer.STRING && editor.GetCharAt(token.StopIndex) == '"');

        /// <summary>
        /// Decides whether the token at the caret is a word whose text should drive the filter. BY
        /// in ORDER BY is excluded because it opens a list instead.
        /// </summary>
        private bool IsSearchToken(IToken token)
        {
            if (token.Type == DaxLexer.BY && DaxParserHelper.GetPrev(token, tokens).Type == DaxLexer.ORDER)
            {
                return false;
            }

            // Text tokens count only when the caret is inside them or directly after them.
            if (pos >= token.StartIndex && pos <= token.StopIndex + 1 && DaxParserHelper.IsText(token))
            {
                {
                    return true;
                }
            }
            else
            {
                // Keywords, identifiers, query-string ids and token types SYMBOL through NAME
                // count while the caret is at most two characters past the token end (for example,
                // token end 9 and caret 12), provided no newline lies between the token start and
                // the caret and the token is not a breaking keyword.
                return pos >= token.StartIndex && pos <= token.StopIndex + 3 && (DaxParserHelper.IsKeyword(token) || token.Type == DaxLexer.ID || token.Type == DaxLexer.QUERYSTRING_ID || token.Type == DaxLexer.QUERYSTRING_OPTION_ID || token.Type >= DaxLexer.SYMBOL && token.Type <= DaxLexer.NAME) && !editor.GetTextRange(token.StartIndex, pos - token.StartIndex).Contains("\n") && !IsBreakingKeyword(token);
            }

        }

        /// <summary>
        /// Acts only while filtering. The text is re-tokenized first because FilterStringUpdate
        /// reads editor.Tokens, which the deletion has made stale; if the setting is off, the popup
        /// closes instead.
        /// </summary>
        public void HandleDelete(int position, string text)
        {
            pos = editor.Position;

            if (State == DaxscillaEditor.Features.AutoComplete.State.Filtering)
            {
                if (settings.AutoCompleteHandleDelete)
                {
                    editor.Tokenize();

                    FilterStringUpdate();
                }
                else
                {
                    Close();
                }
            }
        }

        /// <summary>
        /// Rebuilds the filter from the token just before the live caret, stepping back over
        /// whitespace. If the popup is hidden it shows it, and if no item passes the filter under
        /// the configured filter mode it closes.
        /// </summary>
        private void FilterStringUpdate()
        {
            IToken lastToken = DaxParserHelper.GetTokenAtPos(editor.Tokens, editor.Position - 1);

            if (DaxParserHelper.IsWhitespace(lastToken))
            {
                lastToken = DaxParserHelper.GetPrev(lastToken, editor.Tokens);
            }
            UpdateFilterStringFromToken(replaceFrom, lastToken);

            Log("FilterStringUpdate. filterString=" + filterString);

            if (!Popup.Visible)
            {
                ShowAutoCompleteInternal(replaceFrom, settings.ShowAutoComplete);
            }

            lock (items)
            {
                if (!items.Any(i => AutoCompletePopupHelper.FilterItem(i, filterString, settings.AutoCompleteFilterMode)))
                {
                    Close();
                }
                else
                {
                    Popup.FilterItems(filterString);
                }
            }
        }

        /// <summary>
        /// Prepares the text for semantic analysis and runs it on a worker task or inline,
        /// depending on settings. A call made while an analysis is running returns at once, so that
        /// keystroke does not start another analysis.
        /// </summary>
        private void StartAutoCompleteAsync(bool insertPlaceholderAtCursor, IToken opener, bool showPopup)
        {
            Log($"ShowAutoCompleteAsync. InsertPlaceholderAtCursor={insertPlaceholderAtCursor}, opener={opener.Text}, showPopup={showPopup}");

            if (asyncOpInProgress)
                return;

            asyncOpInProgress = true;
            Stack<char> parStack = new Stack<char>();
            // Tracks unclosed "(" and LBRACKET tokens before the caret, and single-character
            // quoted-identifier tokens, so the parsed text can be closed. Closers are popped only
            // when they match the top of the stack.
            foreach (var token in tokens.TakeWhile(t => t.StartIndex < pos))
            {
                if (token.Type == DaxLexer.LPAREN)
                {
                    parStack.Push(')');
                }
                else if (token.Type == DaxLexer.LBRACKET)
                {
                    parStack.Push('}');
                }
                else if (token.Type == DaxLexer.QUOTED_IDENTIFIER && token.StartIndex == token.StopIndex)
                {
                    parStack.Push('\'');
                }
                else if (token.Type == DaxLexer.RPAREN && parStack.Count > 0 && parStack.Peek() == ')')
                {
                    parStack.Pop();
                }
                else if (token.Type == DaxLexer.RBRACKET && parStack.Count > 0 && parStack.Peek() == '}')
                {
                    parStack.Pop();
                }
            }
            // The parsed text is everything before the caret, then the placeholder when asked for,
            // then the pending closers. Stack.ToArray yields the top first, so the innermost
            // closer comes first; "CALCULATE(SUM(" gives "))", and an LBRACKET opened after a
            // paren gives "})".
            var dax = editor.GetTextRange(0, pos) + (insertPlaceholderAtCursor ? placeHolder : "") + new string(parStack.ToArray());
            // Copied into a local so the task captures the caret value from this moment, even if
            // pos changes later.
            int position = pos;
            calltipInfo = editor.GetParameterCalltipInfo();

            // On the worker path, ShowAutoCompleteInternal later marshals the popup display back
            // through editor.BeginInvoke.
            if (settings.AsyncAutoCompleteParsing)
            {
                System.Threading.Tasks.Task.Run(() => { StartAutoComplete(dax, opener, position, showPopup); });
            }
            else
            {
                StartAutoComplete(dax, opener, position, showPopup);
            }
        }

        /// <summary>
        /// Literal inserted at the caret so an argument slot that is still empty parses as a
        /// LiteralNode. IsPlaceholder recognises that node by this exact value.
        /// </summary>
        private const string placeHolder = "156705679";

        /// <summary>
        /// isVisible is set before the analysis so State already reflects the pending popup. When
        /// showPopup is false nothing is analysed, but the finally block still releases
        /// asyncOpInProgress.
        /// </summary>
        private void StartAutoComplete(string dax, IToken opener, int position, bool showPopup)
        {
            isVisible = showPopup;

            try
            {
                if (showPopup)
                {
                    var semanticAnalysis = editor.GetSemanticAnalysis(dax);
                    // For a dot, or for a word being typed, the node is looked up at the end of
                    // the context token. For other openers it is looked up at the caret, where the
                    // placeholder sits.
                    var col = opener.Type == DaxLexer.DOT || !IsAutoCompleteOpener(opener) ? opener.StopIndex : position;
                    var node = AstHelper.GetNodeAtPos(semanticAnalysis.SemanticTree, col);
                    // If the node is a resolved variable reference that reaches replaceFrom, the
                    // caret sits just after a finished variable name. The replacement then
                    // restarts at the caret with an empty filter, so the name is neither
                    // overwritten nor used as a filter.
                    if (node is VariableRefNode varRef &&
                        varRef.Variable != null &&
                        replaceFrom <= varRef.ToChar)
                    {
                        replaceFrom = position;
                        filterString = "";
                    }


                    lock (items)
                    {
                        // queryNode is refreshed for every analysis and is null outside Query
                        // mode. The item builders read it for query-scoped measures, tables and
                        // columns.
                        queryNode = editor.Mode == DaxEditMode.Query ? semanticAnalysis.SemanticTree as QueryNode : null;
                        DetermineItemsAndShow(node, opener, position, showPopup);
                    }
                }
            }
            finally
            {
                asyncOpInProgress = false;
            }
        }

        /// <summary>
        /// A completion may open in front of end of input, an operator, or most tokens. EVALUATE or
        /// VAR blocks it only when that token starts at or before the caret.
        /// </summary>
        private bool CanAutoCompleteBefore(IToken token) => token.Type == DaxLexer.Eof || DaxParserHelper.IsOperator(token) || token.Type switch
        {
            DaxLexer.EVALUATE => token.StartIndex > pos,
            DaxLexer.VAR => token.StartIndex > pos,
            _ => true,
        };

        /// <summary>
        /// Openers are tokens after which a new operand or argument begins: start of text (EOF),
        /// operators, brackets, parens, commas, bracketed identifiers and dots.
        /// </summary>
        private bool IsAutoCompleteOpener(IToken token)
        {
            if (token.Type == DaxLexer.Eof || DaxParserHelper.IsOperator(token))
            {
                return true;
            }

            switch (token.Type)
            {
                case DaxLexer.LBRACKET:
                case DaxLexer.LPAREN:
                case DaxLexer.COMMA:
                case DaxLexer.BRACKETED_IDENTIFIER:
                case DaxLexer.DOT:
                    return true;

                case DaxLexer.MEASURE:
                case DaxLexer.COLUMN:
                case DaxLexer.TABLE:
                case DaxLexer.DEFINE:
                case DaxLexer.EVALUATE:
                case DaxLexer.RETURN:
                    // Declaration keywords open only after a gap. For example, with RETURN ending
                    // at 20, caret 22 opens (22 > 21) but caret 21 is still on the word.
                    return token.StopIndex + 1 < pos;

                case DaxLexer.BY:
                    // BY opens only as part of ORDER BY.
                    return DaxParserHelper.GetPrev(token, tokens).Type == DaxLexer.ORDER;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Checks tokens that start before replaceFrom, skipping ignored tokens such as whitespace
        /// and comments, in document order, for one that meets the criteria.
        /// </summary>
        private bool HasBefore(Func<IToken, bool> criteria) => tokens.Where(t => !DaxParserHelper.IsIgnored(t)).TakeWhile(t => t.StartIndex < replaceFrom).Any(criteria);

        /// <summary>
        /// Raised only by Close, and only when a visible popup was hidden.
        /// </summary>
        public event EventHandler Closed;

        public void ShowAutoComplete()
        {
            Log("ShowAutoComplete()");
            // Manual trigger. 'a' is neither whitespace nor a newline, so none of the
            // character-specific branches in DetermineState fire; forceShow makes the popup
            // appear.
            DetermineState('a', true);
        }

        /// <summary>
        /// ORs together the parameter types of the current argument over every syntax alternative
        /// of the function. Each alternative uses its own parameter name, or the calltip's when it
        /// has none; for example, alternatives typed ColumnRef and TableRef give
        /// ColumnRef|TableRef. A function and parameter pair missing from the metadata map throws.
        /// </summary>
        private ParamType DetermineExpectedParamTypesFromCalltip(CalltipInfo calltip)
        {
            if (calltip.Parameter == null || calltip.ParameterIndex < 0)
            {
                return ParamType.None;
            }
            var paramTypeFromCallTip = ParamType.None;
            foreach (var syntaxAlt in calltip.SyntaxAlternatives)
            {
                if (!DaxMetadata.ParameterNameToTypeMap.TryGetValue((calltip.Function.Name, syntaxAlt.Parameter?.Name ?? calltip.Parameter.Name), out ParamType paramType))
                {
                    throw new NotImplementedException($"Unknown parameter '{syntaxAlt.Parameter.Name}' on function '{calltip.Function.Name}'");
                }
                paramTypeFromCallTip |= paramType;
            }

            return paramTypeFromCallTip;
        }

        /// <summary>
        /// Type expected at the top level of the edited text: in Object mode a table if the object
        /// expects one, otherwise a scalar expression; in Query mode a table; otherwise Any.
        /// </summary>
        private ParamType ExpressionType() => editor.Mode switch
        {
            DaxEditMode.Object => (editor.Object?.ExpectsTable ?? false) ? ParamType.TableExpression : ParamType.Expression,
            DaxEditMode.Query => ParamType.TableExpression,
            _ => ParamType.Any
        };

        /// <summary>
        /// Works out what may go at the caret from the opener token, the AST node and the calltip.
        /// The checks run in order and the first match wins.
        /// </summary>
        private ParamType DetermineExpectedParamTypes(DaxBaseNode node, IToken openerToken, CalltipInfo calltip = null)
        {
            // Inside a query, after a word or bracketed identifier and outside any function call,
            // only ordering keywords are offered.
            if (node is QueryNode && (!IsAutoCompleteOpener(openerToken) || openerToken.Type == DaxLexer.BRACKETED_IDENTIFIER) && calltip == null)
            {
                return ParamType.OrderKeyword;
            }
            if (openerToken.Type == DaxLexer.ASTERISK)
            {
                return ParamType.TableExpression;
            }

            // At the start of text, after RETURN or after EVALUATE with no enclosing function
            // call, the construct around the caret decides the type.
            if (DaxParserHelper.IsOneOf(openerToken, DaxLexer.Eof, DaxLexer.RETURN, DaxLexer.EVALUATE))
            {
                if (calltip == null)
                {
                    if (openerToken.Type == DaxLexer.RETURN && node.HasAncestor<TableConstructorNode>())
                    {
                        return ParamType.Expression;
                    }
                    // RETURN of a VAR block takes the type of whatever holds the block. Inside a
                    // function argument it recurses with the calltip at the block's start, and the
                    // token before the block as the opener.
                    if (openerToken.Type == DaxLexer.RETURN &&
                        node.Parent is VariableDeclarationBlockNode vdbn)
                    {

                        if (vdbn.Parent is FunctionNode)
                        {
                            var calltipForVarDeclaration = CalltipDeterminer.GetCalltip(tokens, vdbn.FromChar, true);
                            return DetermineExpectedParamTypes(vdbn.Parent, DaxParserHelper.GetTokenAtPos(tokens, vdbn.FromChar - 1), calltipForVarDeclaration);
                        }
                        else if (vdbn.Parent is MeasureDeclarationNode)
                        {
                            return ParamType.Expression;
                        }
                        else if (vdbn.Parent is TableDeclarationNode)
                        {
                            return ParamType.TableExpression;
                        }
                        else if (vdbn.Parent is ColumnDeclarationNode)
                        {
                            return ParamType.Expression;
                        }
                        else if (vdbn.Parent is EvaluateNode)
                        {
                            return ParamType.TableExpression;
                        }
                        else if (vdbn.Parent is null || vdbn.Parent is UnknownNode)
                        {
                            // A VAR block with no known parent returns a scalar only when the
                            // edited object is scalar; otherwise either a scalar or a table is
                            // allowed.
                            if (editor.Object != null && editor.Object.IsScalar())
                            {
                                return ParamType.Expression;
                            }
                        }

                        return ParamType.Expression | ParamType.TableExpression;
                    }
                    return ExpressionType();
                }

                if (calltip.ParameterIndex >= 0)
                {
                    return DetermineExpectedParamTypesFromCalltip(calltip);
                }
                return ParamType.None;
            }
            else if (openerToken.Type == DaxLexer.EQUAL)
            {
                var prev = DaxParserHelper.GetPrev(openerToken, tokens);

                if (prev.Type == DaxLexer.ID && DaxParserHelper.GetPrev(prev, tokens).Type == DaxLexer.VAR)
                {
                    return ParamType.Expression | ParamType.TableExpression;
                }

                if ((prev.Type == DaxLexer.ID || prev.Type == DaxLexer.QUOTED_IDENTIFIER))
                {
                    if (DaxParserHelper.GetPrev(prev, tokens).Type == DaxLexer.TABLE)
                    {
                        return ParamType.TableExpression;
                    }
                }
            }

            // Operator token types from NOT through POW, and IN, take a scalar operand.
            if ((openerToken.Type >= DaxLexer.NOT && openerToken.Type <= DaxLexer.POW) || openerToken.Type == DaxLexer.IN)
            {
                return ParamType.Expression;
            }

            // Argument-position openers use the calltip's parameter type. With no calltip, or with
            // the caret outside any parameter (index -1), they fall back to a scalar expression.
            if (openerToken.Type == DaxLexer.DOT ||
                openerToken.Type == DaxLexer.COMMA ||
                openerToken.Type == DaxLexer.LPAREN ||
                openerToken.Type == DaxLexer.BRACKETED_IDENTIFIER ||
                openerToken.Type == DaxLexer.QUOTED_IDENTIFIER)
            {
                if (calltip == null || calltip.ParameterIndex == -1)
                {
                    return ParamType.Expression;
                }
                else
                {
                    return DetermineExpectedParamTypesFromCalltip(calltip);
                }
            }
            return ParamType.None;
        }

        /// <summary>
        /// Builds the candidates for a filter argument. It yields columns first, then measures and
        /// aggregators, then filter functions, variables and tables, and finally functions allowed
        /// in scalar predicates.
        /// </summary>
        private IEnumerable<AutoCompleteItem> GetACItemsForFilter(DaxBaseNode node)
        {
            // No predicate column yet: offer every model column at priority -2, the lowest value
            // used in this file.
            if (node.EvaluationRule.ScalarPredicateColumns.Count == 0)
            {
                foreach (var item in GetACItemsForColumns(model.Columns(), -2))
                {
                    yield return item;
                }
            }
            else
            {
                // Once a predicate column exists, offer either all columns of its table or only
                // that column, depending on whether the rule allows predicates over several
                // columns.
                if (node.EvaluationRule.AllowMultipleColumnPredicates)
                {
                    foreach (var item in GetACItemsForColumns(node.EvaluationRule.ScalarPredicateColumns[0].Table.Columns, -2))
                    {
                        yield return item;
                    }
                }
                else
                {
                    yield return GetACItemForColumn(node.EvaluationRule.ScalarPredicateColumns[0], 2);
                }

                if (editor.SemanticEngineFeatures.AllowCalculateShortcutMeasuresAndAggFunctions)
                {
                    foreach (var item in GetACItemsForMeasures(50))
                    {
                        yield return item;
                    }
                    foreach (var item in GetACItemsForFunctions(55, DaxMetadata.Functions.Values.Where(f => DaxMetadata.IsAggregator(f.Token))))
                    {
                        yield return item;
                    }
                }
            }

            // A filter argument under a non-scalar parent, or a placeholder directly inside
            // KEEPFILTERS, may also take a table: table variables, filter functions and tables are
            // offered.
            if (node.Result.IsFilter())
            {
                if (node.Parent.EvaluationRule.Type != EvaluationRuleType.Scalar || (IsPlaceholder(node) && node.Parent is KeepFiltersNode))
                {
                    foreach (var item in GetACItemsForVariables(node, ResultType.Table, 0))
                    {
                        yield return item;
                    }
                    foreach (var item in GetACItemsForFunctions(4, DaxMetadata.Functions.Values.Where(DaxMetadata.IsFilterFunction)))
                    {
                        yield return item;
                    }
                    foreach (var item in GetACItemsForTables(5))
                    {
                        yield return item;
                    }
                }
            }

            // When the node is one side of a comparison, the other side's data type picks between
            // date/numeric and text variables and functions.
            if (node.Parent is BinaryNode bn && bn.Operator.IsComparison())
            {
                if ((bn.Left == node ? bn.Right : bn.Left).Result.DataType.IsDateOrNumeric())
                {
                    foreach (var item in GetACItemsForVariables(node, ResultType.DateOrNumeric, 0))
                    {
                        yield return item;
                    }

                    foreach (var item in GetACItemsForFunctions(10, DaxMetadata.Functions.Values.Where(DaxMetadata.AllowedInScalarPredicate).Where(f => DaxMetadata.ReturnsNumeric(f) || DaxMetadata.ReturnsDate(f))))
                    {
                        yield return item;
                    }
                }
                else
                {
                    foreach (var item in GetACItemsForVariables(node, ResultType.String, 0))
                    {
                        yield return item;
                    }
                    foreach (var item in GetACItemsForFunctions(10, DaxMetadata.Functions.Values.Where(DaxMetadata.AllowedInScalarPredicate).Where(f => DaxMetadata.ReturnsText(f))))
                    {
                        yield return item;
                    }
                }
            }
            else
            {
                foreach (var item in GetACItemsForFunctions(10, DaxMetadata.Functions.Values.Where(DaxMetadata.AllowedInScalarPredicate)))
                {
                    yield return item;
                }
            }
        }

        /// <summary>
        /// Only the literal produced from placeHolder matches, so a real literal with other text is
        /// not treated as the empty slot.
        /// </summary>
        private bool IsPlaceholder(DaxBaseNode node) => node is LiteralNode ln && ln.Value == placeHolder;

        /// <summary>
        /// Maps a single ParamType flag to its source of items. Unhandled flags, and cases that
        /// break out of the switch, return an empty sequence.
        /// </summary>
        private IEnumerable<AutoCompleteItem> GetACItemsBySingleParamType(ParamType paramTypes, CalltipInfo calltipInfo, DaxBaseNode node)
        {
            switch (paramTypes)
            {
                case ParamType.None:
                    break;
                case ParamType.SetDef:
                    // The placeholder stands in for a missing argument, so its parent function
                    // node is used to inspect the other arguments.
                    if (IsPlaceholder(node))
                    {
                        node = node.Parent;
                    }
                    // Text of string tokens already passed to the function, compared
                    // case-insensitively. Items whose OrderText equals one of them are left out.
                    var prevParams = new HashSet<string>(calltipInfo.ParameterTokens.Where(t => t.Type == DaxLexer.STRING).Select(t => t.Text), StringComparer.OrdinalIgnoreCase);
                    switch (calltipInfo.FunctionToken)
                    {
                        case DaxLexer.GROUPBY:
                        case DaxLexer.ROW:
                        case DaxLexer.SUMMARIZE:
                        case DaxLexer.SUMMARIZECOLUMNS:
                            return GetACItemsForMeasures(10, false, true).Where(i => !prevParams.Contains(i.OrderText));
                        case DaxLexer.ADDCOLUMNS:
                        case DaxLexer.SELECTCOLUMNS:
                            // ADDCOLUMNS and SELECTCOLUMNS get suggestions only once their first
                            // argument is a table. They then get that table's columns and the
                            // measures, both in "name", reference form.
                            if (node is FunctionNode fn && fn.Args.Length > 0 && fn.Args[0] != null && fn.Args[0].Result.IsTable)
                            {
                                return GetACItemsForColumns(fn.Args[0].Result.Columns, 5, true).Concat(GetACItemsForMeasures(10, false, true)).Where(i => !prevParams.Contains(i.OrderText));
                            }
                            break;
                    }
                    break;
                case ParamType.FilterExpression:
                    return GetACItemsForFilter(node);
                case ParamType.Numeric:
                    return GetACItemsForFunctions(AutoCompleteManager.ResultType.Numeric, 50).Concat(GetACItemsForVariables(node, AutoCompleteManager.ResultType.Numeric, 0));
                case ParamType.String:
                    return GetACItemsForFunctions(AutoCompleteManager.ResultType.String, 50).Concat(GetACItemsForVariables(node, AutoCompleteManager.ResultType.String, 0));
                case ParamType.DateTime:
                    return GetACItemsForFunctions(AutoCompleteManager.ResultType.Date, 50).Concat(GetACItemsForVariables(node, AutoCompleteManager.ResultType.Date, 0));
                case ParamType.UndefinedKeyword:
                    return Enumerable.Empty<AutoCompleteItem>();
                case ParamType.DateTimeColumnRef:
                    return GetACItemsForColumns(model.Columns().Where(c => c.DataType == Microsoft.AnalysisServices.Tabular.DataType.DateTime), 10).Concat(GetACItemsForFunctions(50, DaxMetadata.Functions.Values.Where(f => f.Returns == ReturnValue.Date)));
                case ParamType.TableExpression:
                    return GetACItemsForTables(11).Concat(GetACItemsForFunctions(AutoCompleteManager.ResultType.Table, 50)).Concat(GetACItemsForVariables(node, AutoCompleteManager.ResultType.Table, 1));
                case ParamType.NumericColumnRef:
                    return GetACItemsForColumns(model.NumericColumns(), 10);
                case ParamType.ColumnRef:
                    return GetValidColumnRefs(calltipInfo, node, 10);
                case ParamType.TableRef:
                    return GetValidTableRefs(calltipInfo, node, 20);
                case ParamType.MeasureRef:
                    return GetACItemsForMeasures(30);
                case ParamType.OrderKeyword:
                    return AutoCompleteItem.OrderKeywords;
                case ParamType.TiesKeyword:
                    return AutoCompleteItem.TiesKeywords;
                case ParamType.PathItemTypeKeyword:
                    return AutoCompleteItem.PathItemTypeKeywords;
                case ParamType.IntervalKeyword:
                    // DATEDIFF gets the time-interval keywords; every other function with an
                    // interval parameter gets the date-interval list.
                    return calltipInfo.FunctionToken == DaxLexer.DATEDIFF ? AutoCompleteItem.TimeIntervalKeywords : AutoCompleteItem.DateIntervalKeywords;
                case ParamType.DataTypeKeyword:
                    return AutoCompleteItem.DataTypeKeywords;
                case ParamType.DirectionKeyword:
                    // The engine's directional cross-filter feature flag chooses which direction
                    // keyword list is offered.
                    if (!editor.SemanticEngineFeatures.AllowDirectionalCrossFilter)
                    {
                        return AutoCompleteItem.CrossFilterDirectionKeywords;
                    }
                    else
                    {
                        return AutoCompleteItem.CrossFilterDirectionKeywordsDirectional;
                    }
                case ParamType.LogicalKeyword:
                    return AutoCompleteItem.LogicalKeywords;
                case ParamType.FrequencyKeyword:
                    return AutoCompleteItem.FrequencyKeywords;
                case ParamType.BasisKeyword:
                    return AutoCompleteItem.Basis;
                // Functions with a ColumnRefFromArg parameter that are not listed here get no
                // items. SUMMARIZE and SUMMARIZECOLUMNS also offer their grouping helper
                // functions.
                case ParamType.ColumnRefFromArg:
                    switch (calltipInfo.FunctionToken)
                    {
                        case DaxLexer.ROLLUP:
                        case DaxLexer.ROLLUPGROUP:
                            return GetValidColumnRefs(calltipInfo, node, 10);
                        case DaxLexer.GROUPBY:
                            return GetValidColumnRefs(calltipInfo, node, 10);
                        case DaxLexer.SUMMARIZE:
                            return GetValidColumnRefs(calltipInfo, node, 10).Concat(GetACItemsForFunctions(50, new[] { DaxLexer.ROLLUP, DaxLexer.ROLLUPGROUP }));
                        case DaxLexer.SUMMARIZECOLUMNS:
                            return GetValidColumnRefs(calltipInfo, node, 10).Concat(GetACItemsForFunctions(50, new[] { DaxLexer.ROLLUPADDISSUBTOTAL, DaxLexer.ROLLUPGROUP }));
                    }
                    break;
            }
            return Enumerable.Empty<AutoCompleteItem>();
        }

        /// <summary>
        /// Table candidates that depend on the function. With no calltip, every model table and
        /// query table is offered.
        /// </summary>
        private IEnumerable<AutoCompleteItem> GetValidTableRefs(CalltipInfo calltipInfo, DaxBaseNode node, int priority)
        {
            if (calltipInfo == null)
            {
                return GetACItemsForTables(priority);
            }
            switch (calltipInfo.FunctionToken)
            {
                case DaxLexer.ALLEXCEPT:
                    // The first ALLEXCEPT argument may be any table. Later ones are limited to
                    // tables reachable from it through active relationships, minus the tables
                    // already named.
                    if (calltipInfo.ParameterIndex == 0)
                    {
                        return GetACItemsForTables(5);
                    }
                    else
                    {
                        var prevTables = Enumerable.Range(0, calltipInfo.ParameterIndex).Select(n => GetTableFromParameter(calltipInfo, n, out _)).ToList();
                        // If the first argument is not a model table, all tables are offered
                        // again.
                        GetTableFromParameter(calltipInfo, 0, out Table tomTable);
                        if (tomTable == null)
                        {
                            return GetACItemsForTables(priority);
                        }
                        else
                        {
                            var tables = GetExpandedTables(tomTable).Where(t => !prevTables.Contains(t.Name));
                            return GetACItemsForTables(tables, priority);
                        }
                    }
                case DaxLexer.ALL:
                case DaxLexer.ALLCROSSFILTERED:
                case DaxLexer.ALLNOBLANKROW:
                case DaxLexer.ALLSELECTED:
                case DaxLexer.REMOVEFILTERS:
                    if (calltipInfo.ParameterIndex == 0)
                    {
                        return GetACItemsForTables(5);
                    }
                    break;
                case DaxLexer.RELATEDTABLE:
                    // RELATEDTABLE offers the tables that the parent node's evaluation context
                    // reports as related.
                    return GetACItemsForTables(node.Parent.EvaluationContext.GetRelatedTables(), priority);
            }
            return GetACItemsForTables(priority);
        }

        /// <summary>
        /// Columns visible under a table name. A model table gets its own columns; when the query
        /// defines columns, row-number columns are dropped and the query columns for that table are
        /// added. A query-defined table gets its declared columns, and a null or unknown name gives
        /// none.
        /// </summary>
        private IEnumerable<DaxColumn> GetColumnsForTable(string tableName)
        {
            if (tableName == null)
            {
                return Enumerable.Empty<DaxColumn>();
            }

            if (model.Tables.Find(tableName) is Table foundTable)
            {
                return queryNode == null || queryNode.ColumnDeclarations.Count == 0
                    ? foundTable.Columns.Select(c => new DaxColumn(c))
                    : foundTable.Columns.Where(c => c.Type != ColumnType.RowNumber).Select(c => new DaxColumn(c)).Concat(queryNode.ColumnDeclarations.Where(cd => cd.Table == foundTable).Select(cd => new DaxColumn(cd, false)));
            }
            if (queryNode != null && queryNode.TableDeclarations.Get(tableName, out TableDeclarationNode qst))
            {
                return qst.Columns;
            }
            return Enumerable.Empty<DaxColumn>();
        }

        /// <summary>
        /// Outside a query these are the model's columns. Inside a query they are the columns of
        /// every model table and every query-declared table, each resolved through
        /// GetColumnsForTable.
        /// </summary>
        private IEnumerable<DaxColumn> GetModelColumns()
        {
            return queryNode == null
                    ? model.Columns().Select(c => new DaxColumn(c))
                    : model.Tables.SelectMany(t => GetColumnsForTable(t.Name)).Concat(queryNode.TableDeclarations.SelectMany(tdn => GetColumnsForTable(tdn.TableName)));
        }

        /// <summary>
        /// Column candidates that depend on the function in the calltip. Functions without a case
        /// below get every model column.
        /// </summary>
        private IEnumerable<AutoCompleteItem> GetValidColumnRefs(CalltipInfo calltipInfo, DaxBaseNode node, int priority)
        {
            switch (calltipInfo.FunctionToken)
            {
                case DaxLexer.RELATED:
                    return GetACItemsForColumns(node.EvaluationContext.GetRelatedColumns(), priority);
                case DaxLexer.ALL:
                case DaxLexer.ALLNOBLANKROW:
                case DaxLexer.ALLSELECTED:
                    // The first argument of ALL, ALLNOBLANKROW or ALLSELECTED may be any column.
                    // Later arguments are limited to the first argument's table, minus columns
                    // already listed; for example, ALL(Sales[A], | offers Sales columns other than
                    // A.
                    if (calltipInfo.ParameterIndex == 0)
                    {
                        return GetACItemsForColumns(model.Columns(), priority);
                    }
                    else
                    {
                        var prevColumns = Enumerable.Range(0, calltipInfo.ParameterIndex).Select(n => GetBaseColumnFromParameter(calltipInfo, n)).ToList();
                        var tableColumns = GetColumnsForTable(prevColumns.FirstOrDefault()?.TableName);
                        return GetACItemsForColumns(tableColumns.Where(c => !prevColumns.Contains(c)), priority, false);
                    }
                case DaxLexer.ALLEXCEPT:
                    {
                        // Arguments 1 to index-1 are the columns already given; argument 0 is the
                        // table. For example, at index 3 arguments 1 and 2 are read.
                        var prevColumns = Enumerable.Range(1, calltipInfo.ParameterIndex - 1).Select(n => GetBaseColumnFromParameter(calltipInfo, n)).ToList();
                        // Without a completed table argument (a table reference followed by a
                        // comma) there is nothing to offer.
                        if (!(GetTableFromParameter(calltipInfo, 0, out Table filterTable) is string filterTableName))
                        {
                            return Enumerable.Empty<AutoCompleteItem>();
                        }

                        var filterTableColumns = filterTable == null
                                                 ? GetColumnsForTable(filterTableName)
                                                 : GetExpandedTableColumns(new List<Table> { filterTable }).Select(c => new DaxColumn(c));

                        var remainingColumns = filterTableColumns.Where(c => !prevColumns.Contains(c));
                        // Columns of the ALLEXCEPT table keep the given priority. Columns reached
                        // through relationships are offered at priority + 15, so 10 becomes 25.
                        return GetACItemsForColumns(remainingColumns.Where(c => c.TableName == filterTableName), priority, false).Concat(GetACItemsForColumns(remainingColumns.Where(c => c.TableName != filterTableName), priority + 15, false));
                    }
                case DaxLexer.SUMMARIZECOLUMNS:
                    {
                        var prevColumns = Enumerable.Range(0, calltipInfo.ParameterIndex).Select(n => GetBaseColumnFromParameter(calltipInfo, n)).ToList();

                        var allColumns = GetModelColumns();
                        var filtered = allColumns.Where(c => !prevColumns.Contains(c));

                        return GetACItemsForColumns(filtered, priority, false);
                    }

                case DaxLexer.ROLLUP:
                case DaxLexer.ROLLUPGROUP:
                case DaxLexer.SUMMARIZE:
                    {
                        // Columns already given as column-reference arguments of the nearest
                        // function around the node.
                        var prevNamedNonNullColumns = Enumerable.Range(0, calltipInfo.ParameterIndex).Select(n => GetColumnFromParameter(node, n)).Where(c => c != null).ToList();

                        // Candidates come from the first argument of the nearest SUMMARIZE:
                        // columns of its lineage tables expanded through relationships, plus
                        // result columns that have no Tabular column or are query-scoped.
                        var fn = node.GetFirstAncestorFunction(f => f.FunctionToken == DaxLexer.SUMMARIZE);
                        if (fn == null || fn.Args.Length == 0)
                        {
                            return Enumerable.Empty<AutoCompleteItem>();
                        }
                        var newCols = GetExpandedTableColumns(fn.Args[0].Result.LineageTables);
                        var moreCols = fn.Args[0].Result.Columns.Where(c => c.TomColumn == null || c.IsQueryScopedColumn);


                        return GetACItemsForColumns(newCols.Where(c => !prevNamedNonNullColumns.Any(pc => pc.TomColumn == c)), 10).Concat(GetACItemsForColumns(moreCols.Where(c => !prevNamedNonNullColumns.Contains(c)), 10, false));
                    }
                case DaxLexer.LOOKUPVALUE:
                    // At LOOKUPVALUE's Search_ColumnName parameter, the first argument's table
                    // supplies the columns. The result column, which is the bracketed identifier
                    // right after that table token, is left out; for example,
                    // LOOKUPVALUE(Sales[Price], | offers the Sales columns other than Price.
                    if (calltipInfo.Parameter.Name == "Search_ColumnName" && calltipInfo.ParameterTokens.Count > 0)
                    {
                        var tableToken = calltipInfo.ParameterTokens[0];
                        if (DaxParserHelper.IsMaybeTableRef(tableToken))
                        {
                            var columns = GetColumnsForTable(tableToken.Text).ToList();
                            if (columns.Count > 0)
                            {
                                DaxColumn resultColumn = null;
                                var colIx = tableToken.TokenIndex + 1;
                                if (colIx + 1 < tokens.Count && tokens[colIx].Type == DaxLexer.BRACKETED_IDENTIFIER)
                                {
                                    resultColumn = columns.Find(c => c.Name.EqualsI(tokens[colIx].Text));
                                }
                                return GetACItemsForColumns(columns.Where(c => c != resultColumn), priority, false);
                            }
                        }
                    }
                    break;
                case DaxLexer.ROLLUPADDISSUBTOTAL:
                    {
                        // Model columns already passed to ROLLUPADDISSUBTOTAL are left out; the
                        // remaining ones are inserted as column plus total-name pairs.
                        var prevColumns = Enumerable.Range(0, calltipInfo.ParameterIndex).Select(n => GetColumnFromParameter(node, n)).Where(c => c != null).ToList();

                        return GetACItemsForTotalColumns(model.Columns().Where(c => !prevColumns.Any(pc => pc.TomColumn == c)));
                    }

            }
            return GetACItemsForColumns(model.Columns(), priority);
        }

        /// <summary>
        /// Finds every table reachable from the lineage tables by following active single-column
        /// relationships from their From side to their To side. It returns the columns of all those
        /// tables except row-number columns. The visited set stops cycles, and empty input returns
        /// before First() is called.
        /// </summary>
        private IEnumerable<Column> GetExpandedTableColumns(IReadOnlyList<Table> lineageTables)
        {
            if (lineageTables.Count == 0)
            {
                return Enumerable.Empty<Column>();
            }

            // Adjacency list keyed by FromTable. For example, Sales→Product and Product→Category
            // make a walk from Sales collect the columns of Sales, Product and Category.
            var graph = lineageTables.First().Model.Relationships.OfType<SingleColumnRelationship>().Where(r => r.IsActive).GroupBy(r => r.FromTable).ToDictionary(r => r.Key, r => r.ToList());
            HashSet<Table> visited = new HashSet<Table>();
            Stack<Table> stack = new Stack<Table>();

            foreach (var table in lineageTables)
            {
                stack.Push(table);
            }
            while (stack.Count > 0)
            {
                var currentTable = stack.Pop();
                if (visited.Add(currentTable) && graph.TryGetValue(currentTable, out List<SingleColumnRelationship> rels))
                {
                    foreach (var rel in rels)
                    {
                        stack.Push(rel.ToTable);
                    }
                }
            }
            return visited.SelectMany(t => t.Columns).Where(c => c.Type != ColumnType.RowNumber);
        }

        /// <summary>
        /// The same relationship walk as GetExpandedTableColumns, from a single table. The result
        /// includes the starting table itself.
        /// </summary>
        private IEnumerable<Table> GetExpandedTables(Table table)
        {
            var graph = table.Model.Relationships.OfType<SingleColumnRelationship>().Where(r => r.IsActive).GroupBy(r => r.FromTable).ToDictionary(r => r.Key, r => r.ToList());
            HashSet<Table> visited = new HashSet<Table>();
            Stack<Table> stack = new Stack<Table>();
            stack.Push(table);

            while (stack.Count > 0)
            {
                var currentTable = stack.Pop();
                if (visited.Add(currentTable) && graph.TryGetValue(currentTable, out List<SingleColumnRelationship> rels))
                {
                    foreach (var rel in rels)
                    {
                        stack.Push(rel.ToTable);
                    }
                }
            }
            return visited;
        }

        /// <summary>
        /// Reads a parameter as a table name only when it looks like a table reference and a comma
        /// follows it, meaning the argument is finished. The name is returned even when it is not a
        /// model table, and tomTable is then null.
        /// </summary>
        private string GetTableFromParameter(CalltipInfo calltipInfo, int parameterIndex, out Table tomTable)
        {
            tomTable = null;
            var tableToken = calltipInfo.GetParam(parameterIndex);

            if (DaxParserHelper.IsMaybeTableRef(tableToken) && DaxParserHelper.GetNext(tableToken, tokens).Type == DaxLexer.COMMA)
            {
                string tn = tableToken.Text;
                tomTable = model.Tables.Find(tn);
                if (tomTable != null)
                {
                    return tn;
                }
                else if (queryNode != null)
                {
                    queryNode.TableDeclarations.Contains(tn);
                }
                return tn;
            }

            return null;
        }

        /// <summary>
        /// Resolves a finished argument of the form Table[Column] followed by a comma. It tries a
        /// model column first, then a query-defined column on that model table, then a column of a
        /// query-declared table; otherwise it returns null.
        /// </summary>
        private DaxColumn GetBaseColumnFromParameter(CalltipInfo calltipInfo, int parameterIndex)
        {
            var tableToken = calltipInfo.GetParam(parameterIndex);
            var colToken = DaxParserHelper.GetNext(tableToken, tokens);
            var nextToken = DaxParserHelper.GetNext(colToken, tokens);
            if (DaxParserHelper.IsMaybeTableRef(tableToken) && colToken.Type == DaxLexer.BRACKETED_IDENTIFIER && nextToken.Type == DaxLexer.COMMA)
            {
                string tableNameStr = tableToken.Text;
                var tomTable = model.Tables.Find(tableNameStr);
                if (tomTable != null)
                {
                    var tomColumn = tomTable.Columns.Find(colToken.Text);
                    if (tomColumn != null)
                    {
                        return new DaxColumn(tomColumn);
                    }
                }
                if (tomTable != null && queryNode != null && queryNode.ColumnDeclarations.Get(tomTable, colToken.Text, out ColumnDeclarationNode qsc))
                {
                    return new DaxColumn(qsc, false);
                }
                else if (tomTable == null && queryNode != null && queryNode.TableDeclarations.Get(tableNameStr, out TableDeclarationNode qst))
                {
                    return qst.Columns.FindFirst(colToken.Text);
                }
            }
            return null;
        }

        /// <summary>
        /// Reads the argument from the AST instead of the tokens. It returns null when there is no
        /// function ancestor, the index is past the arguments, or the argument is not a column
        /// reference.
        /// </summary>
        private DaxColumn GetColumnFromParameter(DaxBaseNode node, int parameterIndex)
        {
            var fn = node.GetFirstAncestor<FunctionNode>();
            if (fn == null)
            {
                return null;
            }
            if (parameterIndex >= fn.Args.Length)
            {
                return null;
            }
            return (fn.Args[parameterIndex] as ColumnRefNode)?.Column;
        }

        /// <summary>
        /// A FilterExpression flag replaces every other source. Otherwise, scalar-expression slots
        /// get measures (priority 9) and KPI items (11), unless measure references are expected,
        /// and then each set flag is handled in enum order.
        /// </summary>
        private IEnumerable<AutoCompleteItem> GetACItemsByParamTypes(ParamType paramTypes, CalltipInfo calltipInfo, DaxBaseNode node)
        {
            if (paramTypes.HasFlag(ParamType.FilterExpression))
            {
                foreach (var item in GetACItemsForFilter(node))
                {
                    yield return item;
                }
            }
            else
            {
                if (paramTypes.HasAnyFlag(ParamType.Expression) && !paramTypes.HasFlag(ParamType.MeasureRef))
                {
                    foreach (var item in GetACItemsForMeasures(9))
                    {
                        yield return item;
                    }

                    foreach (var item in GetACItemsForKpis(11))
                    {
                        yield return item;
                    }
                }

                // HasFlag is also true for a combined enum member whose bits are all set, so such
                // members are passed in too. They return nothing unless
                // GetACItemsBySingleParamType has a case for them.
                foreach (ParamType pt in Enum.GetValues(typeof(ParamType)))
                {
                    if (paramTypes.HasFlag(pt) && pt != ParamType.None)
                    {
                        foreach (var item in GetACItemsBySingleParamType(pt, calltipInfo, node))
                        {
                            yield return item;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True right after VAR, or while the name after VAR is being typed. A new name is being
        /// declared there, so DetermineItemsAndShow closes without offering items.
        /// </summary>
        private bool IsVariableDeclaration()
        {
            if (lastNonWsToken != null)
            {
                if (lastNonWsToken.Type == DaxLexer.VAR && lastNonWsToken.StopIndex < pos) //Right after VAR
                {
                    return true;
                }
                else
                {
                    var prev = DaxParserHelper.GetPrev(lastNonWsToken, tokens);
                    if (prev != null && prev.Type == DaxLexer.VAR)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// True when the node is a T, or when it is the placeholder or an errored node (other than
        /// a function or DATATABLE node) directly inside a T. Text still being typed usually parses
        /// as such an error or placeholder child.
        /// </summary>
        private bool IsOn<T>(DaxBaseNode node)
        {
            if (node is T)
            {
                return true;
            }

            if ((IsPlaceholder(node) || (node.HasError && !(node is FunctionNode) && !(node is DataTableNode))) && node.Parent is T)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// True when the node or any of its ancestors is a T.
        /// </summary>
        private bool IsIn<T>(DaxBaseNode node)
        {
            if (node is T)
            {
                return true;
            }

            return node.HasAncestor<T>();
        }

        /// <summary>
        /// Like IsIn&lt;T&gt;, for a node of type T that also matches the predicate.
        /// </summary>
        private bool IsIn<T>(DaxBaseNode node, Func<T, bool> predicate)
        {
            return node is T self && predicate(self) || node.HasAncestor(n => n is T t && predicate(t));
        }

        /// <summary>
        /// DDL mode. If the context token is not a comma, the object keywords are offered and each
        /// property inserts ", Name = "; after a comma the property inserts "Name = ". Only
        /// properties of the enclosing object kinds (measure, column, table) are added.
        /// </summary>
        private void AddDdlObjectProps(IToken opener, DaxBaseNode node)
        {
            bool hasMembersOfDdl = opener.Type != DaxLexer.COMMA;
            if (hasMembersOfDdl)
            {
                items.Add(FixedAutoCompleteItems.GetKeywordItem(DaxLexer.MEASURE, 1));
                items.Add(FixedAutoCompleteItems.GetKeywordItem(DaxLexer.COLUMN, 1));
                items.Add(FixedAutoCompleteItems.GetKeywordItem(DaxLexer.TABLE, 1));
            }

            if (IsIn<DdlObjectNode>(node, n => n.ObjectType == ObjectType.Measure))
            {
                foreach (var prop in DdlObjectNode.MeasureProperties)
                {
                    items.Add(FixedAutoCompleteItems.GetKeywordItem(prop.Value, (hasMembersOfDdl ? ", " : "") + prop.Value + " = ", 2));
                }
            }
            if (IsIn<DdlObjectNode>(node, n => n.ObjectType == ObjectType.Column))
            {
                foreach (var prop in DdlObjectNode.ColumnProperties)
                {
                    items.Add(FixedAutoCompleteItems.GetKeywordItem(prop.Value, (hasMembersOfDdl ? ", " : "") + prop.Value + " = ", 2));
                }
            }
            if (IsIn<DdlObjectNode>(node, n => n.ObjectType == ObjectType.Table))
            {
                foreach (var prop in DdlObjectNode.TableProperties)
                {
                    items.Add(FixedAutoCompleteItems.GetKeywordItem(prop.Value, (hasMembersOfDdl ? ", " : "") + prop.Value + " = ", 2));
                }
            }
        }

        /// <summary>
        /// Called with items locked. It clears items, fills them for the context, strips
        /// self-references, and then shows the popup. Each branch returns early or falls through to
        /// the query-keyword step.
        /// </summary>
        private void DetermineItemsAndShow(DaxBaseNode node, IToken opener, int position, bool showPopup)
        {
            Log("DetermineItemsAndShow");
            items.Clear();
            object currentItem = null;

            // The enclosing measure, column, table or DDL declaration, used at the end to remove
            // items that would refer to the object being defined.
            if (editor.Mode == DaxEditMode.Object || editor.Mode == DaxEditMode.Query)
            {
                currentItem = node.GetFirstAncestor<MeasureDeclarationNode>() ??
                              node.GetFirstAncestor<ColumnDeclarationNode>() ??
                              (object)node.GetFirstAncestor<TableDeclarationNode>() ??
                              node.GetFirstAncestor<DdlObjectNode>();
            }

            var expectedParamType = ParamType.None;

            if (IsVariableDeclaration())
            {
                Close();
                return;
            }

            if (editor.Mode != DaxEditMode.Object && opener.Type == DaxLexer.MEASURE)
            {
                // MEASURE outside Object mode: each table gets "[New Measure] = " appended. With
                // ReplaceText "Sales[New Measure] = " (21 chars), anchor -15 gives 6 and caret -4
                // gives 17, which selects "New Measure" for overtyping. An existing measure
                // inserts its name followed by " = " and its current expression.
                items.AddRange(GetACItemsForTables(10).Select(aci => { aci.ReplaceText += "[New Measure] = "; aci.AfterInsertionAnchor = -15; aci.AfterInsertionCaret = -4; return aci; }));
                items.AddRange(GetACItemsForMeasures(11, true).Select(aci => { if (aci.Tag is Measure m) aci.Insertion = (i) => new AutoCompleteInsertionDetails { ReplaceText = i.ReplaceText + " = " + m.Expression, AfterInsertionAnchor = i.ReplaceText.Length + 3 }; return aci; }));
            }
            else if (editor.Mode != DaxEditMode.Object && opener.Type == DaxLexer.COLUMN)
            {
                // The same scheme for COLUMN: "[New Column] = " is 15 chars, so anchor -14 lands
                // on "N" and caret -4 lands before "]".
                items.AddRange(GetACItemsForTables(10).Select(aci => { aci.ReplaceText += "[New Column] = "; aci.AfterInsertionAnchor = -14; aci.AfterInsertionCaret = -4; return aci; }));
            }
            else if (editor.Mode != DaxEditMode.Object && opener.Type == DaxLexer.TABLE)
            {
                // After TABLE outside Object mode no items are offered and the popup is not shown.
                return;
            }
            else if (editor.Mode == DaxEditMode.DDL && (opener.Type == DaxLexer.Eof || !IsAutoCompleteOpener(opener)))
            {
                AddDdlObjectProps(opener, node);
            }
            else if (editor.Mode == DaxEditMode.DDL && node is DdlObjectPropertyNode)
            {
                AddDdlObjectProps(opener, node);
            }
            else if (editor.Mode == DaxEditMode.Object || HasBefore(t => t.Type == DaxLexer.ORDER || t.Type == DaxLexer.EVALUATE || t.Type == DaxLexer.MEASURE || t.Type == DaxLexer.COLUMN || t.Type == DaxLexer.TABLE || t.Type == DaxLexer.VAR))
            {
                // Typing a word inside a VAR declaration, or in a VAR block whose RETURN
                // expression is missing, offers only the VAR and RETURN keywords.
                if (!IsAutoCompleteOpener(opener) && (IsIn<VariableDeclarationNode>(node) || (node is VariableDeclarationBlockNode vdbn && vdbn.ReturnExpression is UnknownNode)))
                {
                    items.Add(FixedAutoCompleteItems.GetKeywordItem(DaxLexer.VAR, 1));
                    items.Add(FixedAutoCompleteItems.GetKeywordItem(DaxLexer.RETURN, 1));
                    ShowAutoCompleteInternal(position, showPopup);
                    return;
                }

                // After ORDER BY, or after a comma once BY has appeared, the columns of the
                // evaluated table expression are offered.
                if (node is EvaluateNode && (opener.Type == DaxLexer.BY || (HasBefore(t => t.Type == DaxLexer.BY) && opener.Type == DaxLexer.COMMA)))
                {
                    items.AddRange(GetACItemsForColumns(node.Result.Columns, 1, false));
                }
                else if (IsAutoCompleteOpener(opener))
                {
                    // The construct around the node takes precedence over the calltip: EVALUATE
                    // and table declarations expect a table, table constructors a scalar, and VAR
                    // declarations either one.
                    expectedParamType = IsOn<EvaluateNode>(node) ? ParamType.TableExpression :
                        IsOn<TableConstructorNode>(node) ? ParamType.Expression :
                        IsOn<VariableDeclarationNode>(node) ? ParamType.Expression | ParamType.TableExpression :
                        IsOn<TableDeclarationNode>(node) ? ParamType.TableExpression :
                        DetermineExpectedParamTypes(node, opener, calltipInfo);
                    AddItemsForParamType(node, opener, calltipInfo, expectedParamType, items);

                    if (opener.Type == DaxLexer.BRACKETED_IDENTIFIER)
                    {
                        // After a bracket, only columns whose display text starts with the typed
                        // table's "Name[" survive, plus measures. Without a table prefix, all
                        // columns and measures survive.
                        if (DaxParserHelper.IsMaybeTableRef(prevNonWsToken) && !string.IsNullOrEmpty(prevNonWsToken.Text))
                        {
                            var tableName = prevNonWsToken.Text + "[";
                            items.RemoveAll(aci => (aci.ItemType != AutoCompleteItemType.Column || !aci.DisplayText.StartsWith(tableName)) && !(aci.ItemType == AutoCompleteItemType.Measure));
                        }
                        else
                        {
                            items.RemoveAll(aci => aci.ItemType != AutoCompleteItemType.Column && !(aci.ItemType == AutoCompleteItemType.Measure));
                        }
                    }
                }
            }

            if (editor.Mode == DaxEditMode.Query && queryNode != null)
            {
                // Query mode with no other expected type, ordering keywords, or a table before any
                // EVALUATE: query-level keywords are added.
                if (expectedParamType == ParamType.OrderKeyword || expectedParamType == ParamType.None || (expectedParamType == ParamType.TableExpression && !HasBefore(t => t.Type == DaxLexer.EVALUATE)))
                {
                    var prevIsEvaluate = HasBefore(t => t.Type == DaxLexer.EVALUATE);
                    var prevIsDefine = HasBefore(t => t.Type == DaxLexer.DEFINE);

                    var prevToken = DaxParserHelper.GetPrev(lastNonWsToken, tokens);

                    // Keywords are skipped after an opener, after VAR or DEFINE, after a comma or
                    // BY, and inside a table constructor whose end is not before the caret.
                    if ((!FormattingUtil.IsOpener(lastNonWsToken)) &&
                        prevToken.Type != DaxLexer.VAR &&
                        prevToken.Type != DaxLexer.DEFINE &&
                        lastNonWsToken.Type != DaxLexer.COMMA &&
                        lastNonWsToken.Type != DaxLexer.BY &&
                        !node.HasAncestor(n => n is TableConstructorNode && !(n.ToChar < pos))
                        )
                    {
                        if (expectedParamType == ParamType.OrderKeyword)
                        {
                            items.AddRange(AutoCompleteItem.OrderKeywords);
                        }

                        // DEFINE is offered only when no token precedes replaceFrom, which is the
                        // start of the query.
                        if (!HasBefore(n => true))
                        {
                            items.Add(FixedAutoCompleteItems.GetKeywordItem(DaxLexer.DEFINE, 50));
                        }

                        items.Add(FixedAutoCompleteItems.GetKeywordItem(DaxLexer.EVALUATE, 50));
                        if (prevIsEvaluate)
                        {
                            items.Add(FixedAutoCompleteItems.GetKeywordItem(DaxLexer.ORDER, 55));
                        }

                        if (!prevIsEvaluate)
                        {
                            if (prevIsDefine)
                            {
                                items.Add(FixedAutoCompleteItems.GetKeywordItem(DaxLexer.MEASURE, 50));

                                // COLUMN and TABLE declarations are offered only when the engine's
                                // AsVersion is at least 2021.
                                if (editor.SemanticEngineFeatures.AsVersion >= 2021)
                                {
                                    items.Add(FixedAutoCompleteItems.GetKeywordItem(DaxLexer.COLUMN, 50));
                                    items.Add(FixedAutoCompleteItems.GetKeywordItem(DaxLexer.TABLE, 50));
                                }

                                if (!items.Any(acItem => acItem.DisplayText == "VAR"))
                                {
                                    items.Add(FixedAutoCompleteItems.GetKeywordItem(DaxLexer.VAR, 1));
                                }
                            }
                        }
                        else
                        {
                            items.Add(FixedAutoCompleteItems.GetKeywordItem(DaxLexer.EVALUATE, 50));
                        }
                    }
                }
            }
            // Self-references are removed before showing; ShowAutoCompleteInternal later removes
            // duplicate texts.
            RemoveCircularReferenceItems(items, currentItem);
            ShowAutoCompleteInternal(position, showPopup);
        }

        /// <summary>
        /// A declaration must not refer to itself. This drops items tagged with the declaration
        /// node and, for a measure, any measure item whose text ends with its case-insensitive
        /// "[Name]", which includes a model measure of the same name.
        /// </summary>
        private void RemoveCircularReferenceItems(List<AutoCompleteItem> items, object currentItem)
        {
            if (currentItem != null)
            {
                if (currentItem is MeasureDeclarationNode mdn && !string.IsNullOrEmpty(mdn.MeasureName))
                {
                    var measureName = $"[{mdn.MeasureName}]";
                    items.RemoveAll(i => i.Tag == currentItem || (i.ItemType == AutoCompleteItemType.Measure && i.ReplaceText.EndsWith(measureName, StringComparison.OrdinalIgnoreCase)));
                }
                else
                {
                    items.RemoveAll(i => i.Tag == currentItem);
                }
            }
        }

        /// <summary>
        /// Fills items for an opener that has already been classified. Column variations follow a
        /// dot, CROSSFILTER gets relationship columns, and everything else goes through the
        /// ParamType sources plus row-context columns.
        /// </summary>
        private void AddItemsForParamType(DaxBaseNode node, IToken opener, CalltipInfo calltipInfo, ParamType expectedParamType, List<AutoCompleteItem> items)
        {
            CrossFilterNode cfNode;
            if (opener.Type == DaxLexer.DOT)
            {
                if (node is ColumnRefNode colRef && colRef.Column?.TomColumn?.GetVariations() is IList<Microsoft.AnalysisServices.Tabular.Column> colVariations && colVariations.Count > 0)
                {
                    items.AddRange(GetACItemsForVariations(colVariations, 0));
                }
            }
            else if (expectedParamType == (ParamType.ColumnRef | ParamType.DirectionKeyword) && (cfNode = node.GetFirstAncestor<CrossFilterNode>()) != null)
            {
                // In CROSSFILTER, the column in the other argument picks the candidates: columns
                // on the opposite end of a relationship with it. With neither filled in, every
                // relationship endpoint is offered once.
                var existingColumn = calltipInfo.ParameterIndex == 0 ? cfNode.Column2 : cfNode.Column1;
                var relationships = model.Relationships.Cast<SingleColumnRelationship>();
                if (existingColumn == null)
                {
                    items.AddRange(GetACItemsForColumns(relationships.Select(r => r.FromColumn).Concat(relationships.Select(r => r.ToColumn)).Distinct(), 1));
                }
                else
                {
                    items.AddRange(GetACItemsForColumns(relationships.Where(r => r.ToColumn == existingColumn).Select(r => r.FromColumn).Concat(relationships.Where(r => r.FromColumn == existingColumn).Select(r => r.ToColumn)).Distinct(), 1));
                }
            }
            else
            {
                // A scalar evaluation rule adds filter-style candidates unless the slot expects a
                // specific reference or direction, or the function is ROLLUPADDISSUBTOTAL.
                if (node.EvaluationRule?.Type == EvaluationRuleType.Scalar && expectedParamType != ParamType.DateTimeColumnRef && expectedParamType != ParamType.DirectionKeyword && expectedParamType != ParamType.ColumnRef && expectedParamType != ParamType.TableRef)
                {
                    if (calltipInfo?.FunctionToken != DaxLexer.ROLLUPADDISSUBTOTAL)
                    {
                        expectedParamType |= ParamType.FilterExpression;
                    }
                }
                items.AddRange(GetACItemsByParamTypes(expectedParamType, calltipInfo, node));

                if (editor.Mode == DaxEditMode.Query && expectedParamType.HasAnyFlag(ParamType.Expression))
                {
                    // In Query mode, measures declared in the query are added for scalar slots.
                    var measureDeclarations = node.GetFirstAncestor<QueryNode>().MeasureDeclarations;
                    items.AddRange(GetACItemsForMeasures(measureDeclarations, 9));
                }
                // VAR is offered in expression-like slots after an opener, unless the HasAnyFlagX
                // test on the reference and keyword flags passes.
                if (expectedParamType.HasAnyFlag(ParamType.Expression | ParamType.DateTimeColumnRef | ParamType.TableExpression | ParamType.FilterExpression | ParamType.NumericColumnRef | ParamType.ColumnRef | ParamType.TableRef | ParamType.MeasureRef) && IsAutoCompleteOpener(opener) && !expectedParamType.HasAnyFlagX(ParamType.NumericColumnRef | ParamType.ColumnRef | ParamType.TableRef | ParamType.SetDef | ParamType.LogicalKeyword | ParamType.DirectionKeyword | ParamType.DataTypeKeyword | ParamType.IntervalKeyword | ParamType.OrderKeyword | ParamType.TiesKeyword | ParamType.PathItemTypeKeyword))
                {
                    items.Add(FixedAutoCompleteItems.GetKeywordItem(DaxLexer.VAR, 10));
                }
                // With an active row context, the iterated table's columns are offered. A full
                // Expression slot gets all of them; a narrower slot gets only those matching its
                // Numeric, Date or String flags, and Numeric also admits date columns.
                if (expectedParamType.HasAnyFlag(ParamType.Expression) && node != null && node.EvaluationContext != null && node.EvaluationContext.HasActiveRowContext)
                {
                    if (expectedParamType.HasAllFlags(ParamType.Expression))
                    {
                        items.AddRange(GetACItemsForColumns(node.EvaluationContext.ActiveRowContexts.SelectMany(sm => sm.Iterator.Columns), 1));
                    }
                    else
                    {
                        if (expectedParamType.HasFlag(ParamType.Numeric))
                        {
                            items.AddRange(GetACItemsForColumns(node.EvaluationContext.ActiveRowContexts.SelectMany(sm => sm.Iterator.Columns).Where(c => c.DataType.IsDateOrNumeric()), 1));
                        }
                        if (expectedParamType.HasFlag(ParamType.Date))
                        {
                            items.AddRange(GetACItemsForColumns(node.EvaluationContext.ActiveRowContexts.SelectMany(sm => sm.Iterator.Columns).Where(c => c.DataType == DataType.DateTime), 1));
                        }
                        if (expectedParamType.HasFlag(ParamType.String))
                        {
                            items.AddRange(GetACItemsForColumns(node.EvaluationContext.ActiveRowContexts.SelectMany(sm => sm.Iterator.Columns).Where(c => c.DataType == DataType.String), 1));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// No-op. Callers still build their interpolated messages before calling it.
        /// </summary>
        private void Log(string message)
        {

        }

        /// <summary>
        /// Shows the popup only if this request wanted it and no Close has happened since
        /// (isVisible). Items are copied and de-duplicated by text under the lock, then shown on
        /// the editor's thread through BeginInvoke. An empty list closes only when no analysis is
        /// in progress, so the empty list StartAutoComplete sees during its own run does not close
        /// here.
        /// </summary>
        private void ShowAutoCompleteInternal(int position, bool showPopup)
        {
            Log($"ShowAutoCompleteInternal: {items.Count} items, filter: {filterString}. Position: {position} ShowPopup: {showPopup}");

            if (items.Count > 0)
            {
                if (showPopup && isVisible)
                {
                    IList<AutoCompleteItem> copiedItems;
                    lock (items)
                    {
                        copiedItems = items.Distinct(AutoCompleteItemTextComparer.Instance).ToArray();
                    }
                    if (copiedItems.Any())
                    {
                        editor.BeginInvoke(new Action(() =>
                        {
                            Popup.Show(position, copiedItems, filterString);
                        }), null);
                    }
                }
            }
            else if (!asyncOpInProgress)
            {
                Close();
            }
        }

        /// <summary>
        /// Column items from analyzer columns. In named-parameter form ReplaceText starts with the
        /// quoted name and a comma, as in "Name", 'T'[Name], and OrderText is "Table|Name".
        /// </summary>
        private IEnumerable<AutoCompleteItem> GetACItemsForColumns(IEnumerable<DaxColumn> columns, int priority, bool namedParameter = false) => columns.Select(c => new AutoCompleteItem()
        {
            DisplayText = FormattingUtil.GetDisplayRef(c, formatOptions),
            AdditionalDisplayText = c.DataType.ToString(),
            ReplaceText = (namedParameter ? "\"" + c.Name + "\", " : "") + FormattingUtil.GetRef(c, formatOptions),
            OrderText = c.TableName + "|" + c.Name,
            ItemType = AutoCompleteItemType.Column,
            Priority = priority,
            TooltipTitle = c.IsExtensionColumn ? "Extension Column" : "Column",
            Tag = c
        });

        /// <summary>
        /// Each item inserts the column, a comma and a quoted "&lt;name&gt; total" label, and
        /// selects the label. With ReplaceText "Sales[Region]" (13 chars) and name Region, the
        /// anchor is 13+3 = 16 and the caret 13+6+9 = 28, which spans "Region total".
        /// </summary>
        private IEnumerable<AutoCompleteItem> GetACItemsForTotalColumns(IEnumerable<Column> columns) => columns.Select(c => new AutoCompleteItem()
        {
            DisplayText = FormattingUtil.GetDisplayRef(c, formatOptions),
            AdditionalDisplayText = c.DataType.ToString(),
            ReplaceText = FormattingUtil.GetRef(c, formatOptions),
            OrderText = c.Table.Name + "|" + c.Name,
            ItemType = AutoCompleteItemType.Column,
            Priority = 5,
            TooltipTitle = "Column",
            Tag = c,
            Insertion = (aci) => new AutoCompleteInsertionDetails
            {
                ReplaceText = aci.ReplaceText + ", \"" + (aci.Tag as Column).Name + " total\"",
                AfterInsertionAnchor = aci.ReplaceText.Length + 3,
                AfterInsertionCaret = aci.ReplaceText.Length + (aci.Tag as Column).Name.Length + 9
            }
        });

        /// <summary>
        /// Row-number columns are never offered from Tabular column lists.
        /// </summary>
        private IEnumerable<AutoCompleteItem> GetACItemsForColumns(IEnumerable<Microsoft.AnalysisServices.Tabular.Column> columns, int priority) => columns.Where(c => c.Type != ColumnType.RowNumber).Select(c => GetACItemForColumn(c, priority));

        private AutoCompleteItem GetACItemForColumn(Microsoft.AnalysisServices.Tabular.Column column, int priority) => new AutoCompleteItem()
        {
            DisplayText = FormattingUtil.GetDisplayRef(column, formatOptions),
            AdditionalDisplayText = column.DataType.ToString(),
            ReplaceText = FormattingUtil.GetRef(column, formatOptions),
            OrderText = column.Table.Name + "|" + column.Name,
            ItemType = AutoCompleteItemType.Column,
            Priority = priority,
            TooltipTitle = "Column",
            Tag = column
        };

        /// <summary>
        /// Model measures, plus query-declared measures that parsed without error.
        /// </summary>
        private IEnumerable<AutoCompleteItem> GetACItemsForMeasures(int priority, bool fullyQualified = false, bool namedParameter = false)
        {
            if (queryNode != null && queryNode.MeasureDeclarations.Count > 0)
            {
                return GetACItemsForMeasures(model.Tables.SelectMany(t => t.Measures), priority, fullyQualified, namedParameter).Concat(GetACItemsForMeasures(queryNode.MeasureDeclarations.Where(mdn => !mdn.HasError), priority, fullyQualified, namedParameter));
            }
            return GetACItemsForMeasures(model.Tables.SelectMany(t => t.Measures), priority, fullyQualified, namedParameter);
        }

        /// <summary>
        /// Fully qualified items show the raw table name but insert the table reference formatted
        /// under formatOptions.
        /// </summary>
        private IEnumerable<AutoCompleteItem> GetACItemsForMeasures(IEnumerable<Measure> measures, int priority, bool fullyQualified = false, bool namedParameter = false) => measures.Select(m => new AutoCompleteItem()
        {
            DisplayText = fullyQualified ? m.Table.Name + "[" + m.Name + "]" : "[" + m.Name + "]",
            ReplaceText = (namedParameter ? "\"" + m.Name + "\", " : "") + (fullyQualified ? FormattingUtil.GetRef(m.Table, formatOptions) + "[" + m.Name + "]" : "[" + m.Name + "]"),
            OrderText = m.Name,
            ItemType = AutoCompleteItemType.Measure,
            Priority = priority,
            TooltipTitle = "Measure",
            Tag = m
        });

        private IEnumerable<AutoCompleteItem> GetACItemsForMeasures(IEnumerable<MeasureDeclarationNode> measures, int priority, bool fullyQualified = false, bool namedParameter = false) => measures.Select(m => new AutoCompleteItem()
        {
            DisplayText = fullyQualified ? m.Table.Name + "[" + m.MeasureName + "]" : "[" + m.MeasureName + "]",
            ReplaceText = (namedParameter ? "\"" + m.MeasureName + "\", " : "") + (fullyQualified ? FormattingUtil.GetRef(m.Table, formatOptions) + "[" + m.MeasureName + "]" : "[" + m.MeasureName + "]"),
            OrderText = m.MeasureName,
            ItemType = AutoCompleteItemType.Measure,
            Priority = priority,
            TooltipTitle = "Measure",
            Tag = m
        });

        /// <summary>
        /// Shown with a leading dot to match the context, but inserted without it because the user
        /// has already typed the dot.
        /// </summary>
        private IEnumerable<AutoCompleteItem> GetACItemsForVariations(IEnumerable<Microsoft.AnalysisServices.Tabular.Column> columnVariations, int priority) => columnVariations.Select(c => new AutoCompleteItem()
        {
            DisplayText = ".[" + c.Name + "]",
            ReplaceText = "[" + c.Name + "]",
            OrderText = c.Name,
            ItemType = AutoCompleteItemType.Column,
            Priority = priority,
            TooltipTitle = "Column",
            Tag = c
        });

        /// <summary>
        /// The tag is the measure's KPI, or the measure itself when it has none, which happens in
        /// AllMeasures mode.
        /// </summary>
        private AutoCompleteItem GetACItemForKpi(Measure measure, string name, int priority) => new AutoCompleteItem()
        {
            DisplayText = "[" + name + "]",
            ReplaceText = "[" + name + "]",
            OrderText = name,
            ItemType = AutoCompleteItemType.KPI,
            Priority = priority,
            TooltipTitle = "KPI Expression",
            Tag = measure.KPI ?? (object)measure
        };

        /// <summary>
        /// Names are "_&lt;measure&gt; Status", "_&lt;measure&gt; Trend" and "_&lt;measure&gt;
        /// Goal". AllDefinedExpressions yields only those with a non-empty expression, AllKpis all
        /// three per KPI, and AllMeasures all three for every measure.
        /// </summary>
        private IEnumerable<AutoCompleteItem> GetACItemsForKpis(int priority)
        {
            switch (settings.KpiAutoCompleteMode)
            {
                case DaxscillaEditor.Configuration.KpiAutoCompleteMode.AllDefinedExpressions:
                    foreach (var kpi in model.Measures().Where(i => i.KPI != null).Select(p => p.KPI))
                    {
                        if (!string.IsNullOrEmpty(kpi.StatusExpression))
                        {
                            yield return GetACItemForKpi(kpi.Measure, "_" + kpi.Measure.Name + " Status", priority);
                        }

                        if (!string.IsNullOrEmpty(kpi.TrendExpression))
                        {
                            yield return GetACItemForKpi(kpi.Measure, "_" + kpi.Measure.Name + " Trend", priority);
                        }

                        if (!string.IsNullOrEmpty(kpi.TargetExpression))
                        {
                            yield return GetACItemForKpi(kpi.Measure, "_" + kpi.Measure.Name + " Goal", priority);
                        }
                    }
                    break;

                case DaxscillaEditor.Configuration.KpiAutoCompleteMode.AllKpis:
                    foreach (var measure in model.Measures().Where(r => r.KPI != null))
                    {
                        yield return GetACItemForKpi(measure, "_" + measure.Name + " Status", priority);
                        yield return GetACItemForKpi(measure, "_" + measure.Name + " Trend", priority);
                        yield return GetACItemForKpi(measure, "_" + measure.Name + " Goal", priority);
                    }
                    break;

                case DaxscillaEditor.Configuration.KpiAutoCompleteMode.AllMeasures:
                    foreach (var measure in model.Measures())
                    {
                        yield return GetACItemForKpi(measure, "_" + measure.Name + " Status", priority);
                        yield return GetACItemForKpi(measure, "_" + measure.Name + " Trend", priority);
                        yield return GetACItemForKpi(measure, "_" + measure.Name + " Goal", priority);
                    }
                    break;
            }
        }

        private IEnumerable<AutoCompleteItem> GetACItemsForTables(IEnumerable<Table> tables, int priority) => tables.Select(t => new AutoCompleteItem()
        {
            DisplayText = t.Name ?? "",
            ReplaceText = FormattingUtil.GetRef(t, formatOptions),
            OrderText = t.Name,
            ItemType = AutoCompleteItemType.Table,
            Priority = priority,
            TooltipTitle = "Table",
            Tag = t
        });

        /// <summary>
        /// Tables declared in the query, with references formatted from their names. There are none
        /// outside Query mode.
        /// </summary>
        private IEnumerable<AutoCompleteItem> GetACItemsForQueryScopedTables(int priority)
        {
            if (queryNode == null)
            {
                return Enumerable.Empty<AutoCompleteItem>();
            }

            return queryNode.TableDeclarations.Select(t => new AutoCompleteItem()
            {
                DisplayText = t.TableName ?? "",
                ReplaceText = FormattingUtil.GetTableRef(t.TableName, formatOptions),
                OrderText = t.TableName,
                ItemType = AutoCompleteItemType.Table,
                Priority = priority,
                TooltipTitle = "Table",
                Tag = t
            });
        }

        private IEnumerable<AutoCompleteItem> GetACItemsForTables(int priority) => GetACItemsForTables(model.Tables, priority).Concat(GetACItemsForQueryScopedTables(priority));

        /// <summary>
        /// In-scope variables filtered by result-type flags. The variable whose declaration
        /// encloses the node is removed so it is not offered inside its own definition, and the
        /// last remaining one in GetVariables order is marked DefaultSelect.
        /// </summary>
        private IEnumerable<AutoCompleteItem> GetACItemsForVariables(DaxBaseNode node, ResultType resultType, int priority)
        {
            var localVars = node.GetVariables().Where(v => ((resultType.HasFlag(ResultType.Numeric) && v.Result.IsScalar && (v.Result.DataType.IsNumeric())) ||
                                                         (resultType.HasFlag(ResultType.String) && v.Result.IsScalar && v.Result.DataType == DataType.String) ||
                                                         (resultType.HasFlag(ResultType.Date) && v.Result.IsScalar && v.Result.DataType == DataType.DateTime) ||
                                                         (resultType.HasFlag(ResultType.Table) && v.Result.IsTable))).ToList();
            var vdn = node.GetFirstAncestor<VariableDeclarationNode>();
            if (vdn != null)
            {
                localVars.Remove(vdn.Variable);
            }
            var lastVar = localVars.LastOrDefault();

            return localVars.Select(v => new AutoCompleteItem()
            {
                DisplayText = v.Name,
                AdditionalDisplayText = v.Result.DataType.ToString(),
                ReplaceText = v.Name,
                OrderText = v.Name,
                ItemType = AutoCompleteItemType.Variable,
                Priority = priority,
                TooltipTitle = "Variable",
                Tag = v,
                DefaultSelect = v == lastVar
            });
        }

        /// <summary>
        /// Functions whose return type matches any requested flag. Not-recommended and deprecated
        /// functions appear only when ShowNotRecommendedFunctions is on.
        /// </summary>
        private IEnumerable<AutoCompleteItem> GetACItemsForFunctions(AutoCompleteManager.ResultType resultType, int priority) => GetACItemsForFunctions(priority, DaxMetadata.Functions.Values.Where(f => ((resultType.HasFlag(ResultType.Table) && DaxMetadata.ReturnsTable(f)) ||
                                                                          (resultType.HasFlag(ResultType.Numeric) && DaxMetadata.ReturnsNumeric(f)) ||
                                                                          (resultType.HasFlag(ResultType.String) && DaxMetadata.ReturnsText(f)) ||
                                                                          (resultType.HasFlag(ResultType.Date) && DaxMetadata.ReturnsDate(f))) && (settings.ShowNotRecommendedFunctions || (!f.NotRecommended && !f.Deprecated))));

        /// <summary>
        /// Functions newer than the engine's AsVersion are left out.
        /// </summary>
        private IEnumerable<AutoCompleteItem> GetACItemsForFunctions(int priority, IEnumerable<FunctionMetadata> functions) => functions.Where(f => f.AsVersion <= editor.SemanticEngineFeatures.AsVersion).Select(f => new AutoCompleteItem()
        {
            DisplayText = f.Name,
            ReplaceText = f.Name,
            OrderText = f.Name,
            ItemType = AutoCompleteItemType.Function,
            Priority = priority,
            TooltipTitle = f.Name,
            TooltipDescription = f.Description,
            Tag = f
        });

        /// <summary>
        /// Looks up each function by its lexer token id in DaxMetadata.Functions.
        /// </summary>
        private IEnumerable<AutoCompleteItem> GetACItemsForFunctions(int priority, params int[] functions) => GetACItemsForFunctions(priority, functions.Select(f => DaxMetadata.Functions[f]));

        /// <summary>
        /// Inserts the chosen item over the text from replaceFrom and positions the caret or
        /// selection. It is ignored when no popup state is active.
        /// </summary>
        public void Complete(AutoCompleteItem item)
        {
            if (State == DaxscillaEditor.Features.AutoComplete.State.Hidden)
            {
                return;
            }

            // record some statistics for the session
            if (settings.PreselectFromPastUsage)
            {
                if (!string.IsNullOrEmpty(filterString))
                {
                    sessionSearchItemMap[filterString] = item.DisplayText;
                }
                if (sessionItemScoreMap.ContainsKey(item.DisplayText))
                {
                    sessionItemScoreMap[item.DisplayText]++;
                }
                else
                {
                    sessionItemScoreMap[item.DisplayText] = 1;
                }
            }

            // The popup is closed and events are suspended before the edit, so the text change
            // does not reopen or refilter it.
            Close();
            suspendAutoComplete = true;

            // A per-item Insertion delegate, when present, overrides ReplaceText and the anchor
            // and caret offsets.
            var insertionDetails = item.Insertion?.Invoke(item);

            var textToInsert = insertionDetails?.ReplaceText ?? item.ReplaceText;
            var insertionAnchor = insertionDetails?.AfterInsertionAnchor ?? item.AfterInsertionAnchor;
            var insertionCaret = insertionDetails?.AfterInsertionCaret ?? item.AfterInsertionCaret;
            bool isFunction = false;
            var nextToken = Dax.Analyzer.Parser.DaxParserHelper.GetTokenAtPos(editor.Tokens, editor.Position);
            // If the token at the caret ends with its closing quote, bracket or double quote, the
            // replacement extends past it so that delimiter is not doubled.
            var replaceTo = IsQuotedRight(nextToken) ? nextToken.StopIndex + 1 : editor.Position;
            if (item.ItemType == AutoCompleteItemType.Function)
            {
                // Functions get "()" or " ()", and the caret goes before ")": for "SUM" the text
                // is "SUM()" (5 chars), so the caret ends at replaceFrom + 4.
                textToInsert += formatOptions.SpaceAfterFunction ? " ()" : "()";
                isFunction = true;
            }
            int positionAfterInsertion = textToInsert.Length - (isFunction ? 1 : 0);
            editor.PerformAutoComplete(replaceFrom, replaceTo, textToInsert, replaceFrom + positionAfterInsertion);
            // move the caret to the anchor (if needed) plus add the offset
            if (insertionAnchor != 0 || insertionCaret != 0)
            {
                // Negative offsets count back from the end of the inserted text, positive ones
                // from replaceFrom. A zero caret with a larger anchor also counts from the end;
                // for example, ReplaceText length 21 with anchor -15 gives replaceFrom+6.
                editor.SetSelection(((insertionCaret < 0 || insertionAnchor > insertionCaret && insertionCaret == 0) ? positionAfterInsertion : 0) + replaceFrom + insertionCaret, ((insertionAnchor < 0) ? positionAfterInsertion : 0) + replaceFrom + insertionAnchor);
            }

            suspendAutoComplete = false;
            replaceFrom = -1;

            // In AlwaysShow mode after a function, the text is re-tokenized and the character
            // before pos is replayed as if typed, so the state machine runs again on the new text.
            if (pos > 0 && item.ItemType == AutoCompleteItemType.Function && settings.AutoCompleteMode == DaxAutoCompleteMode.AlwaysShow)
            {
                var lastChar = editor.GetTextRange(pos - 1, 1);
                editor.Tokenize();
                HandleEditorCharAdded(lastChar[0]);
            }
        }

        internal void DoEscape()
        {
            Close();
        }

        /// <summary>
        /// Handles keys only while the popup is visible. Tab or Enter completes the selected item,
        /// and Escape closes.
        /// </summary>
        private bool InternalKeyDown(KeyEventArgs e)
        {
            if (!Popup.Visible)
                return false;

            if (e.KeyCode == Keys.Tab || e.KeyCode == Keys.Enter)
            {
                if (Popup.SelectedItem != null)
                {
                    editor.AutoComplete(Popup.SelectedItem);
                    return true;
                }
            }

            if (e.KeyCode == Keys.Escape)
            {
                DoEscape();
                return true;
            }

            if (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down || e.KeyCode == Keys.PageUp || e.KeyCode == Keys.PageDown)
            {
                // Navigation keys with a modifier close the popup and go back to the editor
                // unhandled.
                if (e.Modifiers != Keys.None)
                {
                    Close();
                    return false;
                }

                Popup.HandleKey(e);

                return true;
            }


            return false;
        }

        /// <summary>
        /// Resets the filter and calltip and hides the popup. replaceFrom and items are kept, and
        /// Closed fires only if something was actually hidden.
        /// </summary>
        public void Close()
        {
            Log("Close");
            isVisible = false;
            filterString = "";
            calltipInfo = null;
            if (Popup.Visible)
            {
                Popup.Hide();
                Closed?.Invoke(this, new EventArgs());
            }
        }
    }
}
