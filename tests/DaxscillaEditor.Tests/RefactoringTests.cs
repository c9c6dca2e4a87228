/*
 * Runs the editor's refactoring commands end to end on small DAX snippets hosted in an EditorHost.
 * Open sets the mode, waits for the parse and places the selection. The test then acts through key
 * presses, typing, the RefactorManager or a clicked context-menu item. Results are checked on the
 * plain text or through Render, which draws refactor and highlight indicator ranges as «» and the
 * caret as |, so one string covers text, marked ranges and caret together. EnabledItems reads
 * which commands the control enabled for the current selection.
 */
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace DaxscillaEditor.Tests
{
    public class RefactoringTests
    {
        private static TestEditor Open(EditorHost host, bool query, int anchor, int caret)
        {
            var editor = host.Editor;
            if (query)
                editor.DaxEditMode = DaxEditMode.Query;
            editor.WaitForParse();
            // SetSelection takes the caret first and the anchor second, the reverse of Open's
            // parameters. Open(host, false, 0, 24) therefore selects characters 0 to 24 with the
            // caret at 24, and equal values give an empty selection at that position.
            editor.SetSelection(caret, anchor);
            // Pumping messages lets queued selection handling run before the test reads any editor
            // state.
            Application.DoEvents();
            return editor;
        }

        /// <summary>Opens the context menu the control built and returns its enabled command items.</summary>
        private static ToolStripMenuItem[] EnabledItems(TestEditor editor)
        {
            // The menu is shown at a fixed point inside the editor and closed right after reading.
            // OfType drops separators and other entries that are not menu items.
            editor.ContextMenuStrip.Show(editor, new System.Drawing.Point(5, 5));
            var items = editor.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().Where(i => i.Enabled).ToArray();
            editor.ContextMenuStrip.Close();
            return items;
        }

        /// <summary>The text with refactor and highlight marks as «», and the caret as |.</summary>
        private static string Render(TestEditor editor)
        {
            var s = new StringBuilder();
            // The loop runs to TextLength inclusive so a caret or a closing mark after the last
            // character is still drawn.
            for (int p = 0; p <= editor.TextLength; p++)
            {
                // A position counts as marked when either indicator is non-zero there; positions
                // outside the text count as unmarked, which covers p - 1 at the start and p at the
                // end.
                bool Marked(int q) => q >= 0 && q < editor.TextLength && editor.Indicators[Daxscilla.IndicatorRefactor].ValueAt(q) + editor.Indicators[Daxscilla.IndicatorHighlight].ValueAt(q) != 0;
                // At each boundary a closing mark comes before the caret and an opening mark after
                // it, so a caret at the end of a marked name renders as «_x»|.
                s.Append(Marked(p - 1) && !Marked(p) ? "»" : "").Append(p == editor.CurrentPosition ? "|" : "").Append(!Marked(p - 1) && Marked(p) ? "«" : "");
                s.Append(p < editor.TextLength ? ((char)editor.GetCharAt(p)).ToString() : "");
            }
            return s.ToString();
        }

        [Fact]
        public void RenameEditsEveryOccurrenceEnterKeepsAndEscapeRestores()
        {
            const string text = "VAR _x = 1 RETURN _x + _x";
            using (var host = new EditorHost(text))
            {
                var editor = Open(host, false, 9, 9);
                int changes = 0;
                editor.RefactorManager.CanRefactorSelectionChanged += (s, e) => changes++;
                // Moving from the literal 1 at position 9 to just after the _x reference at 20 is
                // expected to raise the event exactly once.
                editor.Position = 20;
                Application.DoEvents();
                Assert.Equal(1, changes);
                Assert.Contains(EnabledItems(editor), i => i.Text == "Rename Variable");

                editor.Press(Keys.Control | Keys.R);
                Assert.Equal("VAR «_x» = 1 RETURN «_x»| + «_x»", Render(editor));
                // Typing straight after Ctrl+R replaces each whole name, as the second rename
                // below shows; the Right press first collapses to the name's end so y is appended
                // to all three occurrences.
                editor.Press(Keys.Right);
                editor.Type("y");
                Assert.Equal("VAR _xy = 1 RETURN _xy + _xy", editor.Text);
                editor.Press(Keys.Enter);
                Assert.False(editor.IsRefactoring);
                Assert.Equal("VAR _xy = 1 RETURN _xy| + _xy", Render(editor));

                // The rename changed the text, so the parse must catch up before the next Ctrl+R
                // can find the _xy names.
                editor.WaitForParse();
                editor.Press(Keys.Control | Keys.R);
                editor.Type("z");
                Assert.Equal("VAR z = 1 RETURN z + z", editor.Text);
                // Escape restores the text from before this rename, _xy, not the first _x.
                editor.Press(Keys.Escape);
                Assert.False(editor.IsRefactoring);
                Assert.Equal("VAR _xy = 1 RETURN _xy + _xy", editor.Text);
            }
        }

        /// <summary>
        /// The caret goes to text.Length - 3, inside the last bracketed reference: the t of [Sales
        /// Amount] or the M of [M]. The measure expression from the host model comes back wrapped
        /// in CALCULATE. The query-defined M is inlined as its own expression with [Quantity]
        /// qualified to Sales[Quantity].
        /// </summary>
        [Theory]
        [InlineData("SUMX(Product, [Sales Amount])", false, "SUMX(Product, CALCULATE(SUMX ( Sales, Sales[Quantity] * Sales[Net Price] )))")]
        [InlineData("DEFINE MEASURE Sales[M] = SUMX(Sales, [Quantity])\nEVALUATE ROW(\"a\", [M])", true, "DEFINE MEASURE Sales[M] = SUMX(Sales, [Quantity])\nEVALUATE ROW(\"a\", SUMX(Sales, Sales[Quantity]))")]
        public void InlineMeasureReplacesTheReferenceByItsQualifiedExpression(string text, bool query, string expected)
        {
            using (var host = new EditorHost(text))
            {
                var editor = Open(host, query, text.Length - 3, text.Length - 3);
                editor.RefactorManager.InlineSelection();
                Assert.Equal(expected, editor.Text);
            }
        }

        [Fact]
        public void DefineMeasureAddsTheDefineBlockInAQuery()
        {
            using (var host = new EditorHost("EVALUATE ROW(\"a\", [Total Quantity])"))
            {
                // Position 22 falls inside [Total Quantity]; the reference itself stays and the
                // DEFINE block is prepended with a blank line before EVALUATE.
                var editor = Open(host, true, 22, 22);
                editor.RefactorManager.DefineSelection();
                Assert.Equal("DEFINE\n    MEASURE 'Sales'[Total Quantity] = SUM ( Sales[Quantity] )\n\nEVALUATE ROW(\"a\", [Total Quantity])", editor.Text);
            }
        }

        /// <summary>
        /// Go To Definition moves the caret from the reference at 19 to the VAR name at 4. Extract
        /// Variable with 35..40 selects b * 4 from the RETURN, so the new VAR goes after the
        /// existing ones. Single requires exactly one enabled item with the given text.
        /// </summary>
        [Theory]
        [InlineData("VAR _x = 1 RETURN _x + _x", false, 19, 19, "Go To Definition", "VAR |_x = 1 RETURN _x + _x")]
        [InlineData("DEFINE MEASURE Sales[M] = 1\nEVALUATE ROW(\"a\", [M])", true, 47, 47, "Go To Definition", "DEFINE |MEASURE Sales[M] = 1\nEVALUATE ROW(\"a\", [M])")]
        [InlineData("SUM(Sales[Quantity]) + SUMX(Sales, Sales[Quantity])", false, 4, 4, "Find All References", "SUM(|«Sales[Quantity]») + SUMX(Sales, «Sales[Quantity]»)")]
        [InlineData("VAR _x = 1 RETURN _x", false, 19, 19, "Rename Variable", "VAR «_x» = 1 RETURN «_x»|")]
        [InlineData("SUM(Sales[Quantity]) * 2 + 1", false, 0, 24, "Extract Variable", "VAR _Var = SUM(Sales[Quantity]) * 2\nRETURN _Var| + 1")]
        [InlineData("VAR a = 1\nVAR b = a + 2 * 3\nRETURN b * 4", false, 35, 40, "Extract Variable", "VAR a = 1\nVAR b = a + 2 * 3\nVAR _Var = b * 4\nRETURN _Var|")]
        [InlineData("EVALUATE ROW(\"a\", [Sales Amount] * 2)", true, 18, 36, "Extract Measure", "DEFINE\n    MEASURE 'Sales'[Measure] = [Sales Amount] * 2\n\nEVALUATE ROW(\"a\", [Measure]|)")]
        public void ContextMenuCommandRunsFromItsItem(string text, bool query, int anchor, int caret, string item, string expected)
        {
            using (var host = new EditorHost(text))
            {
                var editor = Open(host, query, anchor, caret);
                EnabledItems(editor).Single(i => i.Text == item).PerformClick();
                Assert.Equal(expected, Render(editor));
            }
        }

        /// <summary>
        /// Expected lists, in order, the refactoring commands the selection should enable; no extra
        /// arguments means none at all, as for a caret inside the SUM name or on a literal.
        /// </summary>
        [Theory]
        [InlineData("SUM(Sales[Quantity])", false, 1, 1)]
        [InlineData("VAR _x = 1 RETURN _x", false, 9, 9)]
        [InlineData("SUMX(Sales, Sales[Quantity] * 2)", false, 12, 31)]
        [InlineData("SUM(Sales[Quantity]) * 2 + 1", false, 0, 24, "Extract Variable")]
        [InlineData("EVALUATE VAR _t = 2 RETURN ROW(\"a\", [Sales Amount] * _t)", true, 36, 55, "Go To Definition", "Find All References", "Rename Variable", "Extract Variable")]
        public void CommandsAreOfferedOnlyWhereTheyApply(string text, bool query, int anchor, int caret, params string[] expected)
        {
            using (var host = new EditorHost(text))
            {
                var editor = Open(host, query, anchor, caret);
                // Except removes the standard edit commands so only refactoring entries remain,
                // and Assert.Equal then compares their order too.
                var offered = EnabledItems(editor).Select(i => i.Text).Except(new[] { "Undo", "Redo", "Cut", "Copy", "Paste", "Delete", "Select All" });
                Assert.Equal(expected, offered);
            }
        }

        [Fact]
        public void AnExtensionColumnIsRenamedInItsNameAndItsReferences()
        {
            using (var host = new EditorHost("SUMX(ADDCOLUMNS(Product, \"Margin\", 1), [Margin])"))
            {
                // Position 28 lies inside the "Margin" string literal that names the added column.
                var editor = Open(host, false, 28, 28);
                editor.Press(Keys.Control | Keys.R);
                // The trailing newline acts as Enter and ends the rename, so both the string name
                // and the [Margin] reference change.
                editor.Type("Unit Cost\n");
                Assert.Equal("SUMX(ADDCOLUMNS(Product, \"Unit Cost\", 1), [Unit Cost])", editor.Text);
            }
        }

        [Fact]
        public void TheCaretLeavingEveryRangeEndsTheMultipleSelection()
        {
            using (var host = new EditorHost("VAR _x = 1 RETURN _x + _x"))
            {
                var editor = Open(host, false, 5, 5);
                editor.Press(Keys.Control | Keys.R);
                // Position 9 is the literal 1, outside every name range, so the selections
                // collapse to one.
                editor.Position = 9;
                Application.DoEvents();
                Assert.Equal(1, editor.Selections.Count);
                editor.Type("2");
                Assert.False(editor.IsRefactoring);
                // Dropping the caret checks that the 2 went in only once and that no marks remain.
                Assert.Equal("VAR _x = 21 RETURN _x + _x", Render(editor).Replace("|", ""));
            }
        }
    }
}
