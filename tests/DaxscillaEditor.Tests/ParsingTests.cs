/*
 * Tests background parsing in the editor and the analyzer it uses. Editor tests make an edit and
 * wait for its parse to be applied, through ParsingComplete or WaitForParse. They then read the
 * error and warning indicators, the ParseInfo messages, tooltips, and the node and token at the
 * caret; Marks lists every offset carrying the error indicator. Analyzer tests call Analyse, which
 * parses DAX against the demo model without an editor, and check operator grouping, variable
 * scope, query measures and recovery after a syntax error by the offsets of the messages.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Dax.Analyzer;
using Dax.Analyzer.Ast;
using Dax.Analyzer.Internal;
using Xunit;

namespace DaxscillaEditor.Tests
{
    public class ParsingTests
    {
        /// <summary>
        /// Scans every offset of the text; zero means unmarked, and a non-zero value, minus one, is
        /// used below as an index into ParseMessages.
        /// </summary>
        private static int[] Marks(Daxscilla editor) =>
            Enumerable.Range(0, editor.TextLength).Where(i => editor.Indicators[Daxscilla.IndicatorError].ValueAt(i) != 0).ToArray();

        /// <summary>Makes an edit and pumps until the background parse it starts has been applied.</summary>
        private static void EditAndParse(TestEditor editor, Action edit)
        {
            // The handler is attached before the edit so that a parse which finishes quickly still
            // sets done; Pump gives up after five seconds if it never does.
            var done = false;
            EventHandler<EventArgs> handler = (s, e) => done = true;
            editor.ParsingComplete += handler;
            edit();
            TestEditor.Pump(() => done);
            editor.ParsingComplete -= handler;
        }

        [Fact]
        public void TypingAMistypedColumnMarksThatNameWithItsMessageUntilItIsValid()
        {
            using (var host = new EditorHost("SUM ( Sales[Qantity] "))
            {
                var editor = host.Editor;
                // Typing the closing parenthesis is the edit that starts the parse.
                EditAndParse(editor, () => editor.Type(")"));
                var text = editor.Text;
                var marked = Marks(editor);
                // The mark spans exactly Sales[Qantity], the table name included.
                Assert.Equal(Enumerable.Range(text.IndexOf("Sales["), "Sales[Qantity]".Length), marked);
                // The indicator value is the message's index plus one, which leaves zero free to
                // mean no message.
                var message = editor.ParseInfo.ParseMessages[editor.Indicators[Daxscilla.IndicatorError].ValueAt(marked[0]) - 1];
                Assert.Equal("Cannot find column [Qantity] in table 'Sales'.", message.Message);

                editor.Position = text.IndexOf("Q") + 1;
                // Inserting u after Q gives Quantity, a valid column, so marks and messages go;
                // Backspace restores Qantity and the same offsets are marked again.
                EditAndParse(editor, () => editor.Type("u"));
                Assert.Empty(Marks(editor));
                Assert.Empty(editor.ParseInfo.ParseMessages);
                EditAndParse(editor, () => editor.Press(Keys.Back));
                Assert.Equal(marked, Marks(editor));

                // Turned off, the next edit's parse removes the marks.
                editor.ParsingEnabled = false;
                editor.Position = editor.TextLength;
                editor.Type(" ");
                // The marks are cleared as events are pumped, so the test waits on the marks
                // themselves rather than on ParsingComplete.
                TestEditor.Pump(() => Marks(editor).Length == 0);
                Assert.Empty(Marks(editor));
            }
        }

        [Fact]
        public void AnEditWhileAParseWaitsToBeAppliedIsParsedAndTheOlderResultsAreDropped()
        {
            using (var host = new EditorHost("SUM ( Sales[Qantity] )"))
            {
                var editor = host.Editor;
                editor.Position = editor.Text.IndexOf("Q") + 1;
                // This starts the parse of the valid Quantity.
                editor.Type("u");
                // Without pumping, the parse of the mended name runs and then waits for the UI thread.
                System.Threading.Thread.Sleep(1500);
                // Each parse applied after the next edit must be that of the newest text.
                var applied = new System.Collections.Generic.List<string>();
                // The handler is attached only after the sleep, so it records what is applied from
                // now on; the waiting parse of Quantity would add an empty entry.
                editor.ParsingComplete += (s, e) => applied.Add(string.Join("|", editor.ParseInfo.ParseMessages.Select(m => m.Message)));
                const string message = "Cannot find column [Quxantity] in table 'Sales'.";
                // With the caret after Qu, typing x gives Quxantity, which is invalid.
                editor.Type("x");
                TestEditor.Pump(() => applied.Contains(message));
                // Exactly one result is applied, so the older parse without messages must have
                // been dropped.
                Assert.Equal(new[] { message }, applied);
            }
        }

        [Fact]
        public void ANotRecommendedFunctionIsMarkedWithAWarningOverItsName()
        {
            const string text = "SUMX ( Sales, Sales[Quantity] - EARLIER ( Sales[Quantity] ) )";
            using (var host = new EditorHost(text))
            {
                var editor = host.Editor;
                // The text was set by the host; WaitForParse makes sure its parse has been
                // applied.
                editor.WaitForParse();
                Assert.Empty(Marks(editor));
                // Warnings use their own indicator, so the error indicator stays empty while this
                // one covers EARLIER.
                var warned = Enumerable.Range(0, text.Length).Where(i => editor.Indicators[Daxscilla.IndicatorWarning].ValueAt(i) != 0).ToArray();
                Assert.Equal(Enumerable.Range(text.IndexOf("EARLIER"), "EARLIER".Length), warned);
                var message = editor.ParseInfo.ParseMessages[editor.Indicators[Daxscilla.IndicatorWarning].ValueAt(warned[0]) - 1];
                Assert.Equal((MessageType.Warning, "EARLIER is not recommended."), (message.Type, message.Message));
            }
        }

        [Fact]
        public void RestingThePointerOnANameShowsItsType()
        {
            const string text = "FILTER ( Sales, [Sales Amount] > 1 )";
            using (var host = new EditorHost(text))
            {
                var editor = host.Editor;
                editor.WaitForParse();
                CustomTooltipEventArgs tooltip = null;
                var hovered = -1;
                editor.CustomToolTip += (s, e) => tooltip = e;
                editor.MouseHoverEx += (s, e) => hovered = e.Position;
                // The test moves the real pointer, so the form is brought to the front to receive
                // the hover.
                host.Form.BringToFront();
                // Rests the pointer on the word; the second rest needs the hover re-armed by the move.
                void Hover(string word)
                {
                    var pos = text.IndexOf(word) + 1;
                    tooltip = null;
                    // The point is one character into the word and a few pixels right of and below
                    // that position, so the pointer lies on the word.
                    Cursor.Position = editor.PointToScreen(new Point(editor.PointXFromPosition(pos) + 2, editor.PointYFromPosition(pos) + 3));
                    TestEditor.Pump(() => tooltip != null);
                    // MouseHoverEx reports the hovered position, which must be the one aimed at.
                    Assert.Equal(pos, hovered);
                }
                Hover("FILTER");
                Assert.Equal("Function FILTER returns a table (4 columns)", tooltip?.Title);
                // The description lists the table's columns with their types, one per line,
                // separated by CR LF.
                Assert.Equal("Sales[ProductKey] (Int64)\r\nSales[Order Date] (DateTime)\r\nSales[Quantity] (Int64)\r\nSales[Net Price] (Decimal)", tooltip.Description);
                Hover("Sales Amount");
                Assert.Equal("Measure [Sales Amount] returns a scalar (Decimal)", tooltip?.Title);
                // For a measure the description is its expression.
                Assert.Equal("SUMX ( Sales, Sales[Quantity] * Sales[Net Price] )", tooltip.Description);
            }
        }

        [Fact]
        public void TheHostReadsTheAnalysisNodeAndTokensAtTheCursor()
        {
            const string text = "VAR x = 1 RETURN x + [Sales Amount]";
            using (var host = new EditorHost(text))
            {
                var editor = host.Editor;
                editor.WaitForParse();
                // GetSemanticAnalysis covers the whole text; starting with VAR, its root is a
                // variable declaration block.
                var analysis = editor.GetSemanticAnalysis();
                Assert.False(analysis.HasError);
                Assert.IsType<VariableDeclarationBlockNode>(analysis.SemanticTree);

                editor.Position = text.IndexOf("Sales");
                // CurrentNode follows the caret only as events are processed, so the test pumps
                // until it has moved to the measure reference.
                TestEditor.Pump(() => editor.CurrentNode is MeasureRefNode);
                var node = Assert.IsType<MeasureRefNode>(editor.GetNodeAtCursor());
                Assert.Equal("Sales Amount", node.GetMeasureName());
                Assert.Same(node, editor.CurrentNode);
                Assert.Equal(DaxTokenType.ColumnOrMeasure, editor.GetTokenAtCursor().Type);
                // Asked near the space before +, the method returns the x token, starting at the
                // offset of x.
                var near = editor.GetTextTokenNear(text.IndexOf(" +"));
                Assert.Equal((DaxTokenType.TableOrVariable, text.IndexOf("x +")), (near.Type, near.From));
            }
        }

        [Theory]
        [InlineData("Sales", false, DaxProperty.Expression, "The expression must return a single value, not a table.")]
        [InlineData("1", true, DaxProperty.Expression, "The expression must return a table.")]
        [InlineData("1", false, DaxProperty.CalculatedTableExpression, "A calculated table expression must return a table.")]
        public void AnEditObjectChecksTheShapeOfTheResult(string text, bool expectsTable, DaxProperty property, string message)
        {
            using (var host = new EditorHost(text))
            {
                var editor = host.Editor;
                // EditObject is set before WaitForParse so the parse checks the result against it;
                // the one message marks the whole text, every offset from 0.
                editor.EditObject = new ReferencingObject { Model = editor.Model, ExpectsTable = expectsTable, DaxProperty = property };
                editor.WaitForParse();
                Assert.Equal(message, editor.ParseInfo.ParseMessages.Single().Message);
                Assert.Equal(Enumerable.Range(0, text.Length), Marks(editor));
            }
        }

        /// <summary>
        /// Parses against a fresh demo model with no editor; mode is passed through as the edit
        /// mode, Object by default.
        /// </summary>
        private static SemanticAnalysis Analyse(string dax, DaxEditMode mode = DaxEditMode.Object) =>
            AstHelper.Parse(DaxscillaDemo.Program.BuildModel(), dax, mode, new AutoDependencyResolver(), null, null, false, DaxLocale.USEnglish, new SemanticEngineFeatures());

        [Theory]
        [InlineData("1 + 2 * 3 ^ 2", "(1 + (2 * (3 ^ 2)))")]
        [InlineData("1 - 2 - 3", "((1 - 2) - 3)")]
        [InlineData("-2 ^ 2", "(- (2 ^ 2))")]
        [InlineData("\"a\" & 1 + 2 = \"a3\"", "((\"a\" & (1 + 2)) = \"a3\")")]
        [InlineData("NOT 1 = 2 && TRUE || FALSE", "(((NOT (1 = 2)) && TRUE) || FALSE)")]
        public void OperatorsBindByPrecedence(string dax, string grouped)
        {
            // Rebuilds the grouping from the tree. A binary node is bracketed with its operator
            // cut from the text between its children, a unary node with the text before its
            // operand, and a leaf is shown as its source text, with ToChar inclusive. In 1 - 2 - 3
            // the root's left child ends at 4 and the right starts at 8, so the operator is cut
            // from 5 to 7 and trimmed to -.
            string Show(DaxBaseNode n) =>
                n is BinaryNode b ? $"({Show(b.Left)} {dax.Substring(b.Left.ToChar + 1, b.Right.FromChar - b.Left.ToChar - 1).Trim()} {Show(b.Right)})"
                : n is UnaryNode u ? $"({dax.Substring(u.FromChar, u.Operand.FromChar - u.FromChar).Trim()} {Show(u.Operand)})"
                : dax.Substring(n.FromChar, n.ToChar - n.FromChar + 1);
            var analysis = Analyse(dax);
            Assert.Empty(analysis.Messages);
            Assert.Equal(grouped, Show(analysis.SemanticTree));
        }

        [Theory]
        [InlineData("VAR a = 1 VAR b = a + 1 RETURN b", -1)]
        [InlineData("( VAR a = 1 RETURN a ) + a", 25)]
        [InlineData("VAR a = a + 1 RETURN a", 8)]
        public void AVariableIsSeenFromAfterItsDefinitionToTheEndOfItsReturn(string dax, int unknownAt)
        {
            var analysis = Analyse(dax);
            // Each case expects at most one message, at the offset of the unknown a: 25 is the a
            // after the bracketed block, and 8 is the a inside its own definition.
            Assert.Equal(unknownAt < 0 ? new int[0] : new[] { unknownAt }, analysis.Messages.Select(m => m.FromChar));
        }

        [Fact]
        public void AQueryMeasureIsKnownBeforeAndAfterItsDefinition()
        {
            // MEASURE A uses B before B is defined, yet no message is expected.
            var analysis = Analyse("DEFINE MEASURE Sales[A] = [B] + 1 MEASURE Sales[B] = 2 EVALUATE { [A] }", DaxEditMode.Query);
            Assert.Empty(analysis.Messages);
            var reference = analysis.SemanticTree.Children.OfType<EvaluateNode>().Single().FirstOfTypeBfs<MeasureRefNode>();
            Assert.IsType<MeasureDeclarationNode>(reference.DeclarationNode);
            // The reference resolves to the query's own declaration, and its Int64 type follows
            // from A = [B] + 1 with B = 2.
            Assert.Equal(Microsoft.AnalysisServices.Tabular.DataType.Int64, reference.Result.DataType);
        }

        [Theory]
        [InlineData(DaxEditMode.Object, "SUM ( Sales[Quantity] + ) + SUM ( Sales[Qantity] )", ")|Sales[Qantity]")]
        [InlineData(DaxEditMode.Query, "EVALUATE { 1 + } EVALUATE FILTER ( Sales, Sales[Qantity] > 1 )", "}|Sales[Qantity]")]
        public void AfterASyntaxErrorTheRestIsStillChecked(DaxEditMode mode, string dax, string marked)
        {
            var analysis = Analyse(dax, mode);
            // Each message is shown as the text it covers; the first lies at the token after the
            // dangling +, and the second at the mistyped column, showing checking went on after
            // the error.
            Assert.Equal(marked, string.Join("|", analysis.Messages.Select(m => dax.Substring(m.FromChar, m.Length))));
        }
    }
}
