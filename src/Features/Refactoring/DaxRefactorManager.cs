/*
 * Runs the DAX editor's refactoring commands: in-place renaming of variables and extension
 * columns, inlining and defining measures, going to a definition, highlighting references, and
 * extracting a selection into a VAR or a query measure. On each selection or content change the UI
 * handler re-evaluates which commands apply to the parsed node under the caret, and raises a
 * change event when the combined answer flips. Renaming is a mode. RenameSelectionBegin collects
 * the name's ranges, opens an undo group and puts one selection in each range. The insert and
 * delete handlers then keep those ranges in step with the text, and RenameSelectionEnd, reached by
 * Escape, by a user edit outside the ranges or by a caller, closes the group. The other commands
 * are one-shot edits that read the parse tree and write text through the editor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Dax.Analyzer;
using Dax.Analyzer.Ast;
using Dax.Analyzer.Internal;
using Dax.Analyzer.Util;
using DaxscillaEditor.Configuration;
using Microsoft.AnalysisServices.Tabular;
using ScintillaNET;
using ColumnType = Microsoft.AnalysisServices.Tabular.ColumnType;

namespace DaxscillaEditor.Features.Refactoring
{
    /// <summary>
    /// Keeps, between calls, the rename ranges and the nodes found by the last check; the command
    /// methods act on those nodes.
    /// </summary>
    public class DaxRefactorManager
    {
        /// <summary>
        /// Indicator that marks the rename ranges while the mode lasts; RenameSelectionEnd clears
        /// it over the whole text.
        /// </summary>
        private const int RefactoringIndicator = Daxscilla.IndicatorRefactor;

        private readonly Daxscilla daxscilla;

        /// <summary>
        /// Occurrences being renamed, with Start inclusive and End exclusive, since fills use End -
        /// Start. Containment tests take End inclusive, so a caret right after the name still
        /// counts. The insert and delete handlers treat ranges after the edited one as lying later
        /// in the text.
        /// </summary>
        private List<Range> refactorRanges;
        /// <summary>
        /// The range holding the caret, set by SelectAllRefactorRanges; its anchor and caret
        /// offsets are mirrored into the others.
        /// </summary>
        private Range main;

        /// <summary>
        /// MultiPaste setting in force before renaming, put back by RenameSelectionEnd.
        /// </summary>
        private MultiPaste orgMultiPaste;

        /// <summary>
        /// Name text of the first range when renaming began; cancel writes it back into every
        /// range.
        /// </summary>
        private string OrgRefactorText;
        private int OrgRefactorStart;
        private int OrgRefactorEnd;

        internal DaxRefactorManager(Daxscilla daxscilla)
        {
            this.daxscilla = daxscilla;

            // Insert and Delete keep the ranges aligned after an edit, the Before events end
            // renaming for edits outside the ranges, and UpdateUI drives the availability checks.
            this.daxscilla.Insert += DaxscillaOnInsert;
            this.daxscilla.Delete += DaxscillaOnDelete;

            this.daxscilla.BeforeInsert += DaxscillaOnBeforeInsert;
            this.daxscilla.BeforeDelete += DaxscillaOnBeforeDelete;

            this.daxscilla.UpdateUI += DaxscillaOnUpdateUI;
        }

        /// <summary>
        /// Puts one selection into every rename range and marks each range with the indicator. With
        /// entireRange, each selection spans its whole range. Otherwise the anchor and caret
        /// offsets inside main are copied: main 10..15 with anchor 12 and caret 13 gives 42..43 in
        /// a range 40..45. SetSelection replaces all selections for the first other range,
        /// AddSelection follows, and main's selection is added last so Scintilla makes it the main
        /// selection.
        /// </summary>
        private void SelectAllRefactorRanges(bool entireRange)
        {
            daxscilla.IndicatorCurrent = RefactoringIndicator;
            int anchor = daxscilla.AnchorPosition;
            int current = daxscilla.CurrentPosition;

            // With no range around the caret, nothing is selected or marked.
            main = refactorRanges.FirstOrDefault(range => range.Start <= daxscilla.CurrentPosition && range.End >= daxscilla.CurrentPosition);

            if (main == null)
            {
                return;
            }

            bool first = true;
            foreach (Range r in refactorRanges)
            {
                // Anchor offset from main's start and caret offset from main's end, applied to
                // this range; both are zero when the whole range is wanted.
                int start = r.Start + (entireRange ? 0 : anchor - main.Start);
                int end = r.End + (entireRange ? 0 : current - main.End);

                // The first non-main range clears earlier selections; main is skipped here and
                // added after the loop.
                if (first && r != main)
                {
                    daxscilla.SetSelection(end, start);
                    first = false;
                }
                else if (r != main)
                {
                    daxscilla.AddSelection(end, start);
                }

                // Every range, main included, gets the indicator.
                daxscilla.IndicatorFillRange(r.Start, r.End - r.Start);
            }

            if (entireRange)
            {
                // first still true means main is the only range, so it alone is selected.
                if (first)
                {
                    daxscilla.SetSelection(main.End, main.Start);
                }
                else
                {
                    daxscilla.AddSelection(main.End, main.Start);
                }
            }
            else
            {
                if (first)
                {
                    daxscilla.SetSelection(current, anchor);
                }
                else
                {
                    daxscilla.AddSelection(current, anchor);
                }
            }
        }

        /// <summary>
        /// Outside renaming, any selection or content change just recomputes which commands apply.
        /// While renaming, a content change re-mirrors the caret into every range, so caret and
        /// anchor sit at the same offset in each. A selection-only change goes through
        /// DoRefactorCheck, which keeps or drops the multi-selection depending on where the caret
        /// went.
        /// </summary>
        private void DaxscillaOnUpdateUI(object sender, UpdateUIEventArgs e)
        {
            if (e.Change.HasFlag(UpdateChange.Selection) ||
                e.Change.HasFlag(UpdateChange.Content))
            {
                if (!daxscilla.IsRefactoring)
                {
                    DoRefactorCheck();
                    return;
                }
            }
            if (e.Change.HasFlag(UpdateChange.Content) &&
                daxscilla.IsRefactoring)
            {
                SelectAllRefactorRanges(false);
            }
            else if (e.Change.HasFlag(UpdateChange.Selection) &&
                     daxscilla.IsRefactoring)
            {
                DoRefactorCheck();
            }
        }

        /// <summary>
        /// Shrinks the ranges after a delete of e.Text.Length characters at e.Position. The range
        /// holding the position loses length at its end only, and every later range moves left
        /// whole. Example: with ranges 10..17 and 42..47, deleting 2 characters at 12 gives 10..15
        /// and 40..45.
        /// </summary>
        private void DaxscillaOnDelete(object sender, ModificationEventArgs e)
        {
            if (!daxscilla.IsRefactoring)
            {
                return;
            }

            int index = refactorRanges.FirstIndexOf(r => e.Position >= r.Start && e.Position <= r.End);
            int len = e.Text.Length;

            // A negative index (position in no range) starts the loop at zero. Then i > index
            // holds for every range, so each one not ending before the edit moves whole.
            for (int i = Math.Max(index, 0); i < refactorRanges.Count; i++)
            {
                Range r = refactorRanges[i];
                // With the edit outside every range, a range before it stays where it is.
                if (r.End < e.Position) continue;

                r.End -= len;
                if (i > index)
                {
                    r.Start -= len;
                }
            }
        }

        /// <summary>
        /// A user delete that doesn't lie wholly inside one range ends renaming, keeping what was
        /// typed, before the text changes. Deletes from other sources are let through.
        /// </summary>
        private void DaxscillaOnBeforeDelete(object sender, BeforeModificationEventArgs e)
        {
            if (!daxscilla.IsRefactoring)
            {
                return;
            }

            if (e.Source == ModificationSource.User &&
                !InRefactorRange(e.Position, e.Text.Length)) 
            {
                RenameSelectionEnd(false);
            }
        }

        /// <summary>
        /// Only the insert position is tested, so typing at either end of a range (Start or End,
        /// both inclusive) stays in the rename.
        /// </summary>
        private void DaxscillaOnBeforeInsert(object sender, BeforeModificationEventArgs e)
        {
            if (!daxscilla.IsRefactoring)
            {
                return;
            }

            if (e.Source == ModificationSource.User && 
                !InRefactorRange(e.Position)) 
            {
                RenameSelectionEnd(false);
            }
        }

        /// <summary>
        /// Grows the ranges after an insert, mirroring DaxscillaOnDelete: the range holding the
        /// position grows at its end and later ones move right. Example: with ranges 10..15 and
        /// 40..45, inserting 2 characters at 12 gives 10..17 and 42..47.
        /// </summary>
        private void DaxscillaOnInsert(object sender, ModificationEventArgs e)
        {
            if (!daxscilla.IsRefactoring)
            {
                return;
            }

            int index = refactorRanges.FirstIndexOf(r => e.Position >= r.Start && e.Position <= r.End);
            int len = e.Text.Length;

            for (int i = Math.Max(index, 0); i < refactorRanges.Count; i++)
            {
                Range r = refactorRanges[i];
                // With the edit outside every range, a range before it stays where it is.
                if (r.End < e.Position) continue;

                r.End += len;
                if (i > index)
                {
                    r.Start += len;
                }
            }
        }

        /// <summary>
        /// Range around the editor's Position, with both ends inclusive, or null.
        /// </summary>
        private Range CurrentRange()
        {
            return refactorRanges.FirstOrDefault(r => daxscilla.Position >= r.Start && daxscilla.Position <= r.End);
        }

        /// <summary>
        /// True when position through position + length lies within a single range; with length
        /// zero, a position equal to End counts.
        /// </summary>
        private bool InRefactorRange(int position, int length = 0)
        {
            return refactorRanges.Any(r => position >= r.Start && position + length <= r.End);
        }

        /// <summary>
        /// Each command is available exactly when the last check found a node for it.
        /// </summary>
        public bool CanRenameSelection => renameNode != null;
        public bool CanInlineSelection => inlineNode != null;
        public bool CanDefineSelection => defineNode != null;

        /// <summary>
        /// Combined flag, changed only by DoRefactorCheck, which raises CanRefactorSelectionChanged
        /// when it flips.
        /// </summary>
        public bool CanRefactorSelection { get; private set; }

        public event EventHandler CanRefactorSelectionChanged;

        /// <summary>
        /// Kind of rename last found; DoRefactorCheck sets it to NA whenever no rename node was
        /// found.
        /// </summary>
        public RenameInfo RenameInfo { get; private set; }

        /// <summary>
        /// Measure references the last check found inlinable or definable, null when not.
        /// </summary>
        private MeasureRefNode inlineNode;
        private MeasureRefNode defineNode;

        /// <summary>
        /// Inline needs the reference to resolve to a model measure or to a declaration in the
        /// text.
        /// </summary>
        private void DoInlineCheck(DaxBaseNode node)
        {
            this.inlineNode = node is MeasureRefNode measureRefNode && (measureRefNode.Measure != null || measureRefNode.DeclarationNode != null) ? measureRefNode : null;
        }

        private void DoDefineCheck(DaxBaseNode node)
        {
            // Defining copies a model measure, so it needs one and an edit mode other than Object.
            this.defineNode = node is MeasureRefNode measureRefNode && measureRefNode.Measure != null && daxscilla.DaxEditMode != DaxEditMode.Object ? measureRefNode : null;
        }

        /// <summary>
        /// Variable or column node the last check found renamable, null otherwise.
        /// </summary>
        private DaxBaseNode renameNode;

        /// <summary>
        /// Picks the rename kind from the token near the caret and the node where that token
        /// starts. A TableOrVariable token on a VAR declaration or use is a variable rename. A
        /// string literal on a column name, or a column token on a reference to an extension
        /// column, is an extension-column rename. Anything else clears renameNode and leaves
        /// RenameInfo for DoRefactorCheck to reset.
        /// </summary>
        private void DoRenameCheck(DaxBaseNode node)
        {
            DaxToken daxToken = this.daxscilla.GetTextTokenNear(this.daxscilla.CurrentPosition);
            // The token is the one before the caret, so the node is read where that token starts:
            // a caret just after a name renames it too.
            node = daxscilla.ParseInfo.GetNodeAtPos(daxToken.From) ?? node;

            if (daxToken.Type == DaxTokenType.TableOrVariable)
            {
                if (node is VariableDeclarationNode || node is VariableRefNode)
                {
                    this.RenameInfo = RenameInfo.Variable;
                    renameNode = node;
                    return;
                }
            }
            else if (daxToken.Type == DaxTokenType.StringLiteral && node is ColumnNameNode ||
                     daxToken.Type == DaxTokenType.ColumnOrMeasure && node is ColumnRefNode columnRefNode &&
                     columnRefNode.Column.IsExtensionColumn)
            {
                this.RenameInfo = RenameInfo.ExtensionColumn;
                renameNode = node;
                return;
            }

            renameNode = null;
        }

        /// <summary>
        /// While renaming, it only manages the multi-selection. Otherwise it reruns the three
        /// checks on the current node and publishes the combined result.
        /// </summary>
        internal void DoRefactorCheck()
        {
            if (daxscilla.IsRefactoring)
            {
                // A selection still inside a range keeps every range selected at the same offsets.
                if (InRefactorRange(daxscilla.SelectionStart, daxscilla.SelectionEnd - daxscilla.SelectionStart))
                {
                    daxscilla.MultipleSelection = true;
                    SelectAllRefactorRanges(false);
                }
                else
                {
                    // Leaving the ranges collapses to a single selection from the main anchor to
                    // the caret, while the rename state stays set.
                    if (daxscilla.MultipleSelection)
                    {
                        daxscilla.MultipleSelection = false;

                        daxscilla.SetSel(daxscilla.AnchorPosition, daxscilla.CurrentPosition);
                    }
                }

                return;
            }

            // The node under the caret as the editor tracks it; DoRenameCheck may swap it for the
            // node at the token's start.
            DaxBaseNode node = daxscilla.CurrentNode;

            // An unfinished parse or an erroneous node offers no command.
            if (daxscilla.ParseInfo.ParsingCompleted && node != null && !node.HasError)
            {
                DoRenameCheck(node);
                DoInlineCheck(node);
                DoDefineCheck(node);
            }
            else
            {
                renameNode = null;
                inlineNode = null;
                defineNode = null;

            }

            if (renameNode == null)
            {
                RenameInfo = RenameInfo.NA;
            }

            bool refactor = CanRenameSelection || CanInlineSelection || CanDefineSelection;

            // The event fires only on a change, not on every check.
            if (refactor != CanRefactorSelection)
            {
                CanRefactorSelection = refactor;
                CanRefactorSelectionChanged?.Invoke(this, new EventArgs());
            }
        }

        /// <summary>
        /// During a variable rename, returns true for a character a variable name can't hold:
        /// anything but ASCII letters, underscore, and digits not at the range's start. Example:
        /// with the caret at r.Start, typing '1' gives true; the same digit one place later gives
        /// false. Outside a range, during other renames, or outside renaming, it gives false.
        /// </summary>
        internal bool HandleKeyPress(char c)
        {
            if (daxscilla.IsRefactoring)
            {
                if (RenameInfo == RenameInfo.Variable)
                {
                    Range r = CurrentRange();
                    if (r == null)
                    {
                        return false;
                    }

                    if (c >= 'a' && c <= 'z' ||  c >= 'A' && c <= 'Z' ||  c == '_')
                    {
                        return false;
                    }
                    if (c >= '0' && c <= '9' &&  daxscilla.Position > r.Start)
                    {
                        return false;
                    }
                    return true;
                }
            }

            return false;
        }
        /// <summary>
        /// Escape ends renaming and writes the old name back; Return collapses the selections to
        /// the caret. It always returns false.
        /// </summary>
        internal bool HandleKeyDown(Keys keyCode)
        {
            if (daxscilla.IsRefactoring)
            {
                if (keyCode == Keys.Escape)
                {
                    RenameSelectionEnd(true);
                }

                if (keyCode == Keys.Return)
                {
                    daxscilla.SetSel(daxscilla.CurrentPosition, daxscilla.CurrentPosition);
                }
            }

            return false;
        }
        /// <summary>
        /// Starts the rename mode for the node found by the last check, with ranges from
        /// Refactoring.Refactor. A VAR use is renamed through its declaration, found as the parent
        /// of the variable's expression. An extension-column reference is renamed through the
        /// column's extension name.
        /// </summary>
        public void RenameSelectionBegin()
        {
            if (!CanRenameSelection)
            {
                return;
            }

            // MultiPaste.Each makes a paste land in every selection, so all occurrences get the
            // same text.
            orgMultiPaste = daxscilla.MultiPaste;
            daxscilla.MultiPaste = MultiPaste.Each;

            refactorRanges = null;
            switch (renameNode)
            {
                case VariableDeclarationNode variableDeclarationNode:
                    refactorRanges = Refactoring.Refactor(variableDeclarationNode);
                    break;
                case VariableRefNode variableRefNode:
                    refactorRanges = Refactoring.Refactor(variableRefNode.Variable.Expression.Parent as VariableDeclarationNode);
                    break;
                case ColumnNameNode columnNameNode:
                     refactorRanges = Refactoring.Refactor(columnNameNode);
                    break;
                case ColumnRefNode columnRefNode:
                    refactorRanges = Refactoring.Refactor(columnRefNode.Column.ExtensionColumnName);
                    break;
            }

            // With no ranges, the mode doesn't start.
            if (refactorRanges == null || refactorRanges.Count == 0)
            {
                return;
            }

            // One undo group spans the whole rename until RenameSelectionEnd closes it, so a
            // single undo restores every occurrence at once.
            daxscilla.BeginUndoAction();
            daxscilla.State |= DaxscillaState.Refactoring;

            daxscilla.MultipleSelection = true;

            // The first range's text is kept as the old name for cancel.
            OrgRefactorText = daxscilla.GetTextRange(refactorRanges[0].Start, refactorRanges[0].End - refactorRanges[0].Start);
            OrgRefactorStart = daxscilla.SelectionStart;
            OrgRefactorEnd = daxscilla.SelectionEnd;

            SelectAllRefactorRanges(true);
        }

        /// <summary>
        /// Ends the rename mode. It clears the state and the multi-selection, writes the old name
        /// back when cancel is set, removes the indicator, closes the undo group and restores
        /// MultiPaste.
        /// </summary>
        public void RenameSelectionEnd(bool cancel)
        {
            daxscilla.State &= ~DaxscillaState.Refactoring;
            daxscilla.MultipleSelection = false;

            if (cancel)
            {
                // Goes last to first, so each replacement changes lengths only after the ranges
                // still to be handled, and their stored positions stay valid: restoring 40..45
                // first leaves 10..15 where it was.
                for (int i = refactorRanges.Count - 1; i >= 0; i--)
                {
                    Range r = refactorRanges[i];

                    daxscilla.ReplaceRange(r.Start, r.End, OrgRefactorText, true);
                    // A caret inside the replaced range goes to the end of the restored name.
                    if (daxscilla.CurrentPosition >= r.Start && daxscilla.CurrentPosition <= r.End)
                    {
                        daxscilla.SetSel(r.Start + OrgRefactorText.Length, r.Start + OrgRefactorText.Length);
                    }
                }

                OrgRefactorText = null;
            }

            daxscilla.IndicatorCurrent = RefactoringIndicator;
            daxscilla.IndicatorClearRange(0, daxscilla.TextLength);

            daxscilla.EndUndoAction();

            daxscilla.MultiPaste = orgMultiPaste;
        }

        /// <summary>
        /// Replaces the selected measure reference with the text of its definition: a model
        /// measure's expression, or, in query and DDL modes, the expression written in the
        /// document. When the analysis of that text succeeds, FixUnqualifiedColumns rewrites it
        /// using references from GetColumnReference; on errors the text goes in unchanged.
        /// </summary>
        public void InlineSelection()
        {
            if (!CanInlineSelection)
            {
                return;
            }

            Measure measure = inlineNode.Measure;

            if (measure != null)
            {
                SemanticAnalysis sa = AstHelper.BuildMeasure(daxscilla.Model, measure.Table, measure.Expression);

                bool rowContext = inlineNode.EvaluationContext.HasActiveRowContext;

                string definition = sa.HasError ? measure.Expression : AstHelper.FixUnqualifiedColumns(measure.Expression, sa.SemanticTree, GetColumnReference);

                // A measure reference under a row context gets context transition, so the inlined
                // text is wrapped in CALCULATE to keep the result: [Total] inside SUMX becomes
                // CALCULATE(SUM(...)).
                if (rowContext)
                {
                    definition = "CALCULATE(" + definition + ")";
                }

                // ToChar is inclusive, hence the +1. The new text is then selected, with the caret
                // at its end.
                daxscilla.ReplaceRange(inlineNode.FromChar, inlineNode.ToChar + 1, definition, true);

                daxscilla.SetSelection(inlineNode.FromChar + definition.Length, inlineNode.FromChar);
            }
            else
            {
                if (daxscilla.DaxEditMode == DaxEditMode.Query)
                {
                    if (inlineNode.DeclarationNode is MeasureDeclarationNode measureDeclarationNode && measureDeclarationNode.MeasureExpression != null)
                    {
                        // Length ToChar - FromChar + 1 takes the expression's last character too.
                        string definition = daxscilla.GetTextRange(measureDeclarationNode.MeasureExpression.FromChar, measureDeclarationNode.MeasureExpression.ToChar - measureDeclarationNode.MeasureExpression.FromChar + 1);

                        // A query measure's text is analysed against the table of its declaration,
                        // as a model measure's text is against its own table.
                        SemanticAnalysis sa = AstHelper.BuildMeasure(daxscilla.Model, measureDeclarationNode.Table, definition);

                        bool rowContext = inlineNode.EvaluationContext.HasActiveRowContext;

                        string measureExpression = sa.HasError ? definition : AstHelper.FixUnqualifiedColumns(definition, sa.SemanticTree, GetColumnReference);

                        if (rowContext)
                        {
                            measureExpression = "CALCULATE(" + measureExpression + ")";
                        }

                        daxscilla.ReplaceRange(inlineNode.FromChar, inlineNode.ToChar + 1, measureExpression, true);

                        daxscilla.SetSelection(inlineNode.FromChar + measureExpression.Length, inlineNode.FromChar);
                    }
                }

                if (daxscilla.DaxEditMode == DaxEditMode.DDL)
                {
                    if (inlineNode.DeclarationNode is DdlObjectNode ddlObjectNode && ddlObjectNode.ObjectType == ObjectType.Measure)
                    {
                        string definition = daxscilla.GetTextRange(ddlObjectNode.Expression.FromChar, ddlObjectNode.Expression.ToChar - ddlObjectNode.Expression.FromChar + 1);

                        string measureExpression = definition;

                        // A DDL measure's table is looked up by name. When the table isn't in the
                        // model, the text is inserted as written, with no column rewriting and no
                        // CALCULATE.
                        Table table = daxscilla.Model.Tables.Find(ddlObjectNode.TableName);
                        if (table != null)
                        {
                            SemanticAnalysis sa = AstHelper.BuildMeasure(daxscilla.Model, table, definition);

                            bool rowContext = inlineNode.EvaluationContext.HasActiveRowContext;

                            measureExpression = sa.HasError ? definition : AstHelper.FixUnqualifiedColumns(definition, sa.SemanticTree, GetColumnReference);

                            if (rowContext)
                            {
                                measureExpression = "CALCULATE(" + measureExpression + ")";
                            }
                        }

                        daxscilla.ReplaceRange(inlineNode.FromChar, inlineNode.ToChar + 1, measureExpression, true);

                        daxscilla.SetSelection(inlineNode.FromChar + measureExpression.Length, inlineNode.FromChar);
                    }
                }
            }
        }

        /// <summary>
        /// Column reference text in the editor's formatting options, passed to
        /// FixUnqualifiedColumns.
        /// </summary>
        private string GetColumnReference(DaxColumn column)
        {
            return FormattingUtil.GetRef(column, daxscilla.FormattingOptions);
        }

        /// <summary>
        /// Copies the referenced model measure into the document as a local definition, unless one
        /// is already there. In query mode, a MEASURE line goes before the EVALUATE holding the
        /// reference, opening a DEFINE block if the query has none. In DDL mode, the scripted
        /// measure goes before the DDL object holding the reference, followed by a blank line.
        /// </summary>
        public void DefineSelection()
        {
            if (!CanDefineSelection)
            {
                return;
            }

            if (daxscilla.DaxEditMode == DaxEditMode.Query)
            {
                if (daxscilla.ParseInfo?.SyntaxTree is QueryNode queryNode)
                {
                    // The reference's own declaration among the query's MEASURE lines means the
                    // measure is already defined.
                    if (!queryNode.MeasureDeclarations.Any(mdn => mdn == defineNode.DeclarationNode))
                    {
                        EvaluateNode evaluateNode = defineNode.GetFirstAncestor<EvaluateNode>();

                        if (evaluateNode != null)
                        {
                            daxscilla.ReplaceRange(evaluateNode.FromChar, evaluateNode.FromChar, MeasureDefinition(!queryNode.HasDefineBlock, defineNode.Measure.Table.Name, defineNode.Measure.Name, defineNode.Measure.Expression), true);
                        }
                        else
                        {
                            // Outside an EVALUATE, the new MEASURE goes right before the enclosing
                            // definition, without DEFINE; a VAR counts only at query level.
                            DaxBaseNode parent = defineNode.GetFirstAncestor(n => n is MeasureDeclarationNode || n is ColumnDeclarationNode || n is TableDeclarationNode || n is VariableDeclarationNode variableDeclarationNode && variableDeclarationNode.Parent is QueryNode);

                            if (parent != null)
                            {
                                daxscilla.ReplaceRange(parent.FromChar, parent.FromChar, MeasureDefinition(false, defineNode.Measure.Table.Name, defineNode.Measure.Name, defineNode.Measure.Expression), true);
                            }
                        }
                    }
                }
            }

            if (daxscilla.DaxEditMode == DaxEditMode.DDL)
            {
                if (daxscilla.ParseInfo?.SyntaxTree is DdlNode ddlNode && defineNode.Measure != null)
                {
                    // A DDL measure object with the same table and name, compared through EqualsI,
                    // counts as already defined.
                    if (!ddlNode.Objects.Any(d => d.ObjectType == ObjectType.Measure && d.TableName.EqualsI(defineNode.Measure.Table?.Name) && d.Name.EqualsI(defineNode.Measure.Name)))
                    {
                        DdlObjectNode ddlObjectNode = defineNode.GetFirstAncestor<DdlObjectNode>();

                        if (ddlObjectNode == null)
                        {
                            return;
                        }

                        string text = DaxScripter.Script(defineNode.Measure);

                        daxscilla.InsertText(ddlObjectNode.FromChar, text + Environment.NewLine + Environment.NewLine);
                    }
                }
            }
        }

        /// <summary>
        /// These availability checks run the same lookup as their commands.
        /// </summary>
        public bool CanGoToDefinition => NodeAtCaret(DefinitionNode) != null;
        public bool CanFindAllReferences => NodeAtCaret(References)?.Count > 0;
        public bool CanExtractVariable => ExtractVariableTarget(SelectedExpression()) != null;
        public bool CanExtractMeasure => ExtractMeasureTarget(SelectedExpression()) != null;

        /// <summary>What the lookup gives for the node after the caret, else for a node ending just before it.</summary>
        private T NodeAtCaret<T>(Func<DaxBaseNode, T> lookup) where T : class
        {
            // Example: with the caret at 20, right after a name spanning 18..19, if the node at
            // the cursor gives nothing, the node at 19 ends at CurrentPosition - 1 and is looked
            // up instead.
            DaxBaseNode node = daxscilla.GetNodeAtCursor();
            DaxBaseNode before = daxscilla.ParseInfo.GetNodeAtPos(daxscilla.CurrentPosition - 1);
            return node == null ? null : lookup(node) ?? (before.ToChar == daxscilla.CurrentPosition - 1 ? lookup(before) : null);
        }

        /// <summary>The declaration of a variable or query measure reference, or null.</summary>
        private DaxBaseNode DefinitionNode(DaxBaseNode node)
        {
            switch (node)
            {
                case VariableRefNode variableRefNode:
                    // A variable's declaration is found as the parent of its expression.
                    return variableRefNode.Variable?.Expression.Parent as VariableDeclarationNode;
                case MeasureRefNode measureRefNode:
                    return measureRefNode.DeclarationNode as MeasureDeclarationNode;
            }
            return null;
        }

        public void GoToDefinition()
        {
            DaxBaseNode declaration = NodeAtCaret(DefinitionNode);
            if (declaration != null)
            {
                // A variable's caret goes to its name; a query measure's to the start of its MEASURE.
                daxscilla.GotoPosition(declaration is VariableDeclarationNode variableDeclarationNode ? variableDeclarationNode.NameFromChar : declaration.FromChar);
            }
        }

        /// <summary>The occurrences of the variable, measure or column of the node, or null.</summary>
        private List<Range> References(DaxBaseNode node)
        {
            switch (node)
            {
                // Variables and extension columns reuse the rename ranges. The extension case must
                // come before the plain column case, which would otherwise match it first.
                case VariableDeclarationNode variableDeclarationNode:
                    return Refactoring.Refactor(variableDeclarationNode);
                case VariableRefNode variableRefNode:
                    return Refactoring.Refactor(variableRefNode.Variable?.Expression.Parent as VariableDeclarationNode);
                case ColumnNameNode columnNameNode:
                    return Refactoring.Refactor(columnNameNode);
                case ColumnRefNode columnRefNode when columnRefNode.Column?.ExtensionColumnName != null:
                    return Refactoring.Refactor(columnRefNode.Column.ExtensionColumnName);
                case ColumnRefNode columnRefNode when columnRefNode.Column != null:
                    // Other columns: every reference in the tree to an equal column.
                    return NodeRanges(node, n => n is ColumnRefNode c && columnRefNode.Column.Equals(c.Column));
                case MeasureRefNode measureRefNode when measureRefNode.Measure != null || measureRefNode.DeclarationNode != null:
                    // Two references name the same measure when they resolve to the same model
                    // measure and the same query definition.
                    return NodeRanges(node, n => n is MeasureRefNode m && m.Measure == measureRefNode.Measure && m.DeclarationNode == measureRefNode.DeclarationNode);
            }
            return null;
        }

        /// <summary>
        /// Collects the matching nodes from the root of the node's tree, as ranges whose End is one
        /// past ToChar, as the indicator fills expect.
        /// </summary>
        private static List<Range> NodeRanges(DaxBaseNode node, Func<DaxBaseNode, bool> match)
        {
            DaxBaseNode root = node.GetFirstAncestor(n => n.Parent == null);
            return root.Descendants().Where(match).Select(n => new Range { Start = n.FromChar, End = n.ToChar + 1 }).ToList();
        }

        /// <summary>Marks every reference with the highlight indicator, replacing earlier marks.</summary>
        public void FindAllReferences()
        {
            daxscilla.IndicatorCurrent = Daxscilla.IndicatorHighlight;
            daxscilla.IndicatorClearRange(0, daxscilla.TextLength);
            // With no references, the old marks are still cleared.
            foreach (Range r in NodeAtCaret(References) ?? new List<Range>())
            {
                daxscilla.IndicatorFillRange(r.Start, r.End - r.Start);
            }
        }

        /// <summary>The error-free expression node the selection covers exactly, blanks around it ignored.</summary>
        private DaxBaseNode SelectedExpression()
        {
            string text = daxscilla.GetTextRange(daxscilla.SelectionStart, daxscilla.SelectionEnd - daxscilla.SelectionStart);
            if (!daxscilla.ParseInfo.ParsingCompleted || string.IsNullOrWhiteSpace(text))
            {
                return null;
            }
            // start skips leading blanks and end is the last non-blank character, inclusive.
            // Example: SelectionStart 10, SelectionEnd 18 and text "  a + b " give start 12 and
            // end 16, the five characters of a + b.
            int start = daxscilla.SelectionStart + text.Length - text.TrimStart().Length;
            int end = daxscilla.SelectionEnd - (text.Length - text.TrimEnd().Length) - 1;
            // Looks upward from the node at start for one spanning exactly start..end; a selection
            // off node boundaries yields null, and the parentless root is refused below.
            DaxBaseNode node = daxscilla.ParseInfo.GetNodeAtPos(start)?.GetFirstAncestor(n => n.FromChar == start && n.ToChar == end);
            // Names, bare column arguments and statements are not values that can be moved.
            bool expression = node != null && !node.HasError && node.Parent != null &&
                !(node is UnknownNode || node is ColumnNameNode || node is ColumnRefNode || node is VariableDeclarationNode || node is EvaluateNode ||
                  node is MeasureDeclarationNode || node is ColumnDeclarationNode || node is TableDeclarationNode || node is DdlObjectNode || node is DdlObjectPropertyNode);
            return expression ? node : null;
        }

        /// <summary>
        /// The expression of the VAR, RETURN or top-level statement holding the node, where a new
        /// VAR can be declared; null when the node would leave a row context on the way.
        /// </summary>
        private DaxBaseNode ExtractVariableTarget(DaxBaseNode node)
        {
            // Climbs from the node until its parent is a VAR, a VAR block (the RETURN part), an
            // EVALUATE, a definition, or a DDL object or property; that child is where a new VAR
            // can go.
            DaxBaseNode target = node;
            while (target?.Parent != null && !(target.Parent is VariableDeclarationNode || target.Parent is VariableDeclarationBlockNode ||
                target.Parent is EvaluateNode || target.Parent is MeasureDeclarationNode || target.Parent is ColumnDeclarationNode ||
                target.Parent is TableDeclarationNode || target.Parent is DdlObjectNode || target.Parent is DdlObjectPropertyNode))
            {
                target = target.Parent;
            }
            // A VAR placed at the target is evaluated outside any iterator between it and the
            // node, so differing row-context counts mean the value would change. Example: T[a] * 2
            // inside SUMX(T, ...) has one row context and the measure expression holding SUMX has
            // none, so the result is null.
            return target != null && target.EvaluationContext.ActiveRowContexts.Count == node.EvaluationContext.ActiveRowContexts.Count ? target : null;
        }

        /// <summary>Declares the selected expression as a new VAR and uses the variable in its place.</summary>
        public void ExtractVariable()
        {
            DaxBaseNode node = SelectedExpression();
            DaxBaseNode target = ExtractVariableTarget(node);
            if (target == null)
            {
                return;
            }
            // Picks the first of _Var, _Var1, _Var2 and so on that no VAR in the whole tree uses,
            // compared with EqualsI.
            var names = target.GetFirstAncestor(n => n.Parent == null).Descendants().OfType<VariableDeclarationNode>().Select(v => v.Variable?.Name).ToList();
            string name = "_Var";
            for (int i = 1; names.Any(n => n.EqualsI(name)); i++)
            {
                name = "_Var" + i;
            }
            // The expression text is read before any edit.
            string expression = daxscilla.GetTextRange(node.FromChar, node.ToChar - node.FromChar + 1);

            // Both edits form one undo step.
            daxscilla.BeginUndoAction();
            // The use is replaced first. Every insertion point lies at or before the node, so this
            // replacement leaves it where it was.
            daxscilla.ReplaceRange(node.FromChar, node.ToChar + 1, name, true);
            // Position just after the new name, before the declaration is inserted.
            int use = node.FromChar + name.Length;
            string declaration;
            int at;
            if (target.Parent is VariableDeclarationNode || target.Parent is VariableDeclarationBlockNode)
            {
                // In a VAR list: before the VAR holding the node, or after the last VAR for the
                // RETURN expression, with that VAR's indentation.
                DaxBaseNode variable = target.Parent as VariableDeclarationNode ?? ((VariableDeclarationBlockNode)target.Parent).Variables.Last();
                string indent = new string(' ', daxscilla.GetColumn(variable.FromChar));
                at = target.Parent is VariableDeclarationNode ? variable.FromChar : variable.ToChar + 1;
                // Before a VAR, the declaration ends with a newline plus indentation so that VAR
                // keeps its column; after the last VAR, it starts with them.
                declaration = target.Parent is VariableDeclarationNode ? "VAR " + name + " = " + expression + Environment.NewLine + indent : Environment.NewLine + indent + "VAR " + name + " = " + expression;
            }
            else
            {
                at = target.FromChar;
                // A plain statement expression gets VAR and RETURN around it: SUM(a) * 2 with
                // SUM(a) selected becomes VAR _Var = SUM(a), a new line, then RETURN _Var * 2.
                declaration = "VAR " + name + " = " + expression + Environment.NewLine + "RETURN ";
            }
            int length = daxscilla.TextLength;
            daxscilla.InsertText(at, declaration);
            daxscilla.EndUndoAction();
            // The declaration lies before the use, so the caret moves by the growth in text length
            // to land after the new name.
            daxscilla.GotoPosition(use + daxscilla.TextLength - length);
        }

        /// <summary>A query measure definition followed by a blank line, opening a DEFINE block when asked.</summary>
        private static string MeasureDefinition(bool withDefine, string table, string name, string expression)
        {
            // Example: withDefine true, table Sales, name Total and expression SUM(x) give DEFINE,
            // a new line, four spaces, MEASURE 'Sales'[Total] = SUM(x), then two line breaks.
            return (withDefine ? "DEFINE" + Environment.NewLine + "    " : "") + "MEASURE '" + table + "'[" + name + "] = " + expression + Environment.NewLine + Environment.NewLine;
        }

        /// <summary>The query holding the selected scalar expression, when a measure can replace it.</summary>
        private QueryNode ExtractMeasureTarget(DaxBaseNode node)
        {
            // A measure sees no variables and no row context of the place it is used in.
            if (node == null || daxscilla.DaxEditMode != DaxEditMode.Query || node.Result.IsTable || node.EvaluationContext.HasActiveRowContext ||
                node.FirstOfTypeBfs<VariableRefNode>() != null || node.GetFirstAncestor(n => n is EvaluateNode || n is MeasureDeclarationNode) == null)
            {
                return null;
            }
            // The query root is where the new definition is written.
            return daxscilla.ParseInfo.SyntaxTree as QueryNode;
        }

        /// <summary>Defines the selected expression as a query measure (DEFINE MEASURE) and references it in its place.</summary>
        public void ExtractMeasure()
        {
            DaxBaseNode node = SelectedExpression();
            QueryNode queryNode = ExtractMeasureTarget(node);
            if (queryNode == null)
            {
                return;
            }
            // The home table is the table of the first model column or measure used, else the first table.
            Table table = new[] { node }.Concat(node.Descendants()).Select(n => (n as ColumnRefNode)?.Column?.TomColumn?.Table ?? (n as MeasureRefNode)?.Measure?.Table).FirstOrDefault(t => t != null) ?? daxscilla.Model.Tables.First();
            // The name is the first of Measure, Measure 1, Measure 2 and so on that is not used by
            // a model measure in any table or by a MEASURE line of the query.
            string name = "Measure";
            for (int i = 1; daxscilla.Model.Tables.Any(t => t.Measures.ContainsName(name)) || queryNode.MeasureDeclarations.Any(m => m.MeasureName.EqualsI(name)); i++)
            {
                name = "Measure " + i;
            }
            string expression = daxscilla.GetTextRange(node.FromChar, node.ToChar - node.FromChar + 1);
            // Before the definition holding the selection, else before the first EVALUATE, where
            // every definition of the query goes.
            int at = node.GetFirstAncestor<MeasureDeclarationNode>()?.FromChar ?? queryNode.EvaluateStatements.First().FromChar;

            daxscilla.BeginUndoAction();
            // Brackets make the new name a measure reference; use counts them, hence the + 2.
            daxscilla.ReplaceRange(node.FromChar, node.ToChar + 1, "[" + name + "]", true);
            int use = node.FromChar + name.Length + 2;
            int length = daxscilla.TextLength;
            // Inserted before the use, so the caret shift follows the growth in length, as in
            // ExtractVariable.
            daxscilla.InsertText(at, MeasureDefinition(!queryNode.HasDefineBlock, table.Name, name, expression));
            daxscilla.EndUndoAction();
            daxscilla.GotoPosition(use + daxscilla.TextLength - length);
        }
    }
}
