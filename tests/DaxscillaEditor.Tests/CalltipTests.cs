/*
 * Checks the parameter tip shown for a call: when it is visible, which parameter of which syntax
 * alternative is highlighted, the tags it carries, where it is placed, clicks on it and how it is
 * painted. Tests either drive the editor with keys and read editor.CalltipInfo and
 * CalltipManager.Popup, or wait for a parse and call CalltipDeterminer.GetCalltip directly on the
 * tokens with a caret offset. The Highlighted helpers cut the highlighted parameter out of an
 * alternative's syntax text. Mouse raises protected mouse handlers by reflection, so no real
 * pointer is needed.
 */
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Dax.Analyzer.Util;
using DaxscillaEditor.Configuration;
using DaxscillaEditor.Features.Calltips;
using Xunit;

namespace DaxscillaEditor.Tests
{
    public class CalltipTests
    {
        /// <summary>
        /// HighlightUntil is inclusive, hence the plus one: a range from 12 to 21 yields ten
        /// characters.
        /// </summary>
        private static string Highlighted(SyntaxAlternative alt) =>
            alt.Syntax.Substring(alt.HighlightFrom, alt.HighlightUntil - alt.HighlightFrom + 1);

        /// <summary>
        /// Reads the alternative the tip shows by default, which need not be the first.
        /// </summary>
        private static string Highlighted(CalltipInfo info) => Highlighted(info.SyntaxAlternatives[info.DefaultAlternative]);

        /// <summary>Raises a mouse event on a control the way the window system's message would.</summary>
        private static void Mouse(Control control, string method, int x = 3, int y = 3) =>
            typeof(Control).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(control, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, y, 0) });

        [Fact]
        public void TypingACallShowsTheTipAndEscapeHidesIt()
        {
            using (var host = new EditorHost())
            {
                var editor = host.Editor;
                // The opening parenthesis shows the tip at once, with the first argument as
                // parameter index 0.
                editor.Type("CALCULATE(");
                Assert.True(editor.CalltipManager.Popup.IsVisible);
                Assert.Equal(0, editor.CalltipInfo.ParameterIndex);
                Assert.Equal("Expression", Highlighted(editor.CalltipInfo));
                Assert.True(editor.CalltipInfo.ContextTransitionTag);

                // Typing the first argument and a comma moves the highlight on to the first filter
                // parameter while the tip stays open.
                editor.Type("[Sales Amount], ");
                Assert.True(editor.CalltipManager.Popup.IsVisible);
                Assert.Equal("[Filter1]", Highlighted(editor.CalltipInfo));

                editor.Press(Keys.Escape);
                Assert.False(editor.CalltipManager.Popup.IsVisible);
            }
        }

        [Fact]
        public void ParameterInfoShowsOnDemandTheTipFollowsTheCaretAndHidesWhenItLeavesOrTheViewScrolls()
        {
            // Forty blank lines put the call far below the first screen, so setting
            // FirstVisibleLine to 0 later is a real scroll.
            using (var host = new EditorHost(new string('\n', 40) + "SUMX(Sales, Sales[Quantity]"))
            {
                var editor = host.Editor;
                var popup = editor.CalltipManager.Popup;
                // Ctrl+Shift+Space asks for the tip without typing; the caret is at the end,
                // inside the second argument, the Expression.
                editor.Press(Keys.Control | Keys.Shift | Keys.Space);
                Assert.True(popup.IsVisible);
                Assert.Equal("Expression", Highlighted(editor.CalltipInfo));
                Assert.True(editor.CalltipInfo.SyntaxAlternatives[0].RowContextTag);

                // Home takes the caret to the start of the line, outside the call, and the tip
                // closes.
                editor.Press(Keys.Home);
                Assert.False(popup.IsVisible);

                // Five steps right land just after SUMX(, at the start of the first argument,
                // where the tip shows again with Table highlighted.
                for (var i = 0; i < 5; i++)
                    editor.Press(Keys.Right);
                Assert.True(popup.IsVisible);
                Assert.Equal("Table", Highlighted(editor.CalltipInfo));
                Assert.True(editor.CalltipInfo.SyntaxAlternatives[0].IteratorTag);

                // The scroll hides the tip only as messages are processed, so the test pumps until
                // it is hidden.
                editor.FirstVisibleLine = 0;
                TestEditor.Pump(() => !popup.IsVisible);
                Assert.False(popup.IsVisible);
            }
        }

        [Fact]
        public void AlwaysVisibleShowsOnAnyCaretMoveAndBelowCursorPlacesTheTipUnderTheLine()
        {
            using (var host = new EditorHost("SUM(Sales[Quantity])"))
            {
                var editor = host.Editor;
                // With these settings no key asking for the tip is needed: moving the caret to 5,
                // inside SUM's argument, is enough once events are processed.
                editor.CodeAssistSettings.CalltipsMode = CalltipsMode.AlwaysVisible;
                editor.CodeAssistSettings.CalltipPosition = CalltipPosition.BelowCursor;
                editor.Position = 5;
                Application.DoEvents();
                var popup = editor.CalltipManager.Popup;
                Assert.True(popup.IsVisible);
                // The popup's top must be at or below the bottom of the first text line in screen
                // coordinates, the line the caret is on.
                Assert.True(popup.FindForm().Top >= editor.PointToScreen(new System.Drawing.Point(0, editor.FontHeight)).Y);
            }
        }

        [Fact]
        public void AClickOnTheFunctionNameReachesTheHostAndTheUpLabelPagesTheAlternatives()
        {
            using (var host = new EditorHost())
            {
                var editor = host.Editor;
                // The handler records the name of the function carried in the event's tip info.
                string clicked = null;
                editor.CalltipPopupFunctionNameClick += (s, e) => clicked = e.CalltipInfo.Function.Name;
                // SWITCH has more than one alternative here, which brings up the flip panel used
                // below.
                editor.Type("SWITCH(1, 1, 2, 3");
                var popup = editor.CalltipManager.Popup;
                var flipPanel = popup.Controls.OfType<Panel>().Single();
                // Refresh forces a paint before the simulated pointer events.
                popup.Refresh();
                // The function name starts right of the flip panel shown for several alternatives.
                Mouse(popup, "OnMouseMove", flipPanel.Width + 5);
                // A move precedes the click, the order a real pointer produces.
                Mouse(popup, "OnMouseClick", flipPanel.Width + 5);
                Assert.Equal("SWITCH", clicked);

                var labels = flipPanel.Controls.OfType<Label>().ToList();
                // After the up arrow label is released, the counter label must read 2 of 2.
                Mouse(labels.Single(l => l.Text == "▲"), "OnMouseUp");
                Assert.Equal("2 of 2", labels.Single(l => l.Text.Contains(" of ")).Text);
            }
        }

        [Fact]
        public void TheTagsOfATipStandSideBySide()
        {
            using (var host = new EditorHost())
            {
                var editor = host.Editor;
                // CALCULATE gives a tip with the context transition tag; the parameter is then
                // replaced by hand and the tip redrawn with ShowCalltip.
                editor.Type("CALCULATE(");
                // Under the context transition tag, a parameter that is both an iterator and a row context.
                editor.CalltipInfo.Parameter = new ParameterMetadata { Name = "Expression", Description = "", Iterator = true, RowContext = true };
                editor.CalltipManager.ShowCalltip();
                var popup = editor.CalltipManager.Popup;
                // DrawToBitmap paints the popup off screen at its current size; the bitmap is
                // disposed at the end of the block.
                using (var bitmap = new Bitmap(popup.Width, popup.Height))
                {
                    popup.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
                    // Each row read left to right as the runs of tag colour it crosses: G the green of
                    // the context transition and row context tags, P the purple of the iterator tag.
                    var green = ColorTranslator.FromHtml("#42B273").ToArgb();
                    var purple = ColorTranslator.FromHtml("#B24281").ToArgb();
                    // Each row becomes a string of G and P letters alone, other colours yielding
                    // nothing, so a row crossing the tags reads like GGGPPPGGG.
                    var rows = Enumerable.Range(0, bitmap.Height).Select(y => string.Concat(Enumerable.Range(0, bitmap.Width)
                        .Select(x => bitmap.GetPixel(x, y).ToArgb()).Select(c => c == green ? "G" : c == purple ? "P" : "")));
                    // Runs of one letter collapse to a single letter, so GGGPPPGGG becomes GPG;
                    // some row must cross a green tag, then the purple one, then green again.
                    Assert.Contains("GPG", rows.Select(r => string.Concat(r.Where((c, i) => i == 0 || r[i - 1] != c))));
                }
            }
        }

        [Fact]
        public void OnTheRowsOfADataTableTheTipShowsTheOneColumnPairBeforeThem()
        {
            const string text = "DATATABLE(\"A\", STRING, {{\"x\"}, {\"y\"}})";
            using (var host = new EditorHost(text))
            {
                host.Editor.WaitForParse();
                // The caret offset is one past the first opening brace, on the rows of data.
                var info = CalltipDeterminer.GetCalltip(host.Editor.Tokens, text.IndexOf('{') + 1, false);
                // The repeated column pair is shown once and followed by an ellipsis, and the
                // caret maps to Data.
                Assert.Equal("DATATABLE ( ColumnName , DataType , ... , Data)", info.Syntax);
                Assert.Equal("Data", Highlighted(info));
            }
        }

        [Theory]
        // The repeatable pair: the 4th argument is the second pair's value; with nothing after it,
        // it may also be the trailing Else.
        [InlineData("SWITCH(1, 1, \"a\", 2|", "[Value2]", 2)]
        [InlineData("SWITCH(1, 1, \"a\", 2|, \"b\")", "[Value2]", 1)]
        [InlineData("SWITCH(1, 1, \"a\", 2, \"b\"|", "[Result2]", 1)]
        // Several alternatives: ALL inside a CALCULATE filter may also take no arguments.
        [InlineData("CALCULATE([Sales Amount], ALL(|", "Table", 3)]
        [InlineData("TOTALYTD([Sales Amount], Sales[Order Date], 1|", "[Filter]", 2)]
        // Nested calls: the innermost open call decides.
        [InlineData("CALCULATE(SUM(Sales[Quantity]|), 1)", "ColumnName", 1)]
        [InlineData("CALCULATE(SUM(Sales[Quantity]), |)", "[Filter1]", 1)]
        public void TheCaretArgumentMapsToItsParameter(string text, string highlighted, int alternatives)
        {
            // The bar marks the caret: it is removed from the text and its index becomes the caret
            // offset, so in the first case the caret is at the end, 19.
            using (var host = new EditorHost(text.Replace("|", "")))
            {
                // GetCalltip reads the editor's tokens, so the parse must have been applied first.
                host.Editor.WaitForParse();
                var info = CalltipDeterminer.GetCalltip(host.Editor.Tokens, text.IndexOf('|'), false);
                Assert.Equal(highlighted, Highlighted(info));
                // The alternative count checks that readings which overlap, such as a pair's value
                // or the trailing Else, are all offered.
                Assert.Equal(alternatives, info.SyntaxAlternatives.Count);
            }
        }
    }
}
