/*
 * Covers what the editor changes in the text as it is typed or formatted: inserted closers and
 * stepping over them, the casing of function and model names, indentation on Enter, line and
 * document formatting in long and short layouts, and locale conversion of separators. Every test
 * goes through Host, which sets spaces with an indent of four and turns off the completion list so
 * typed keys reach the editor rather than a list item. The expected strings are compared exactly,
 * so spacing options such as SpaceAfterFunction show up in them.
 */
using System.Windows.Forms;
using DaxscillaEditor.Configuration;
using Xunit;

namespace DaxscillaEditor.Tests
{
    public class FormattingTests
    {
        private static EditorHost Host(string text = "")
        {
            var host = new EditorHost(text);
            host.Editor.FormattingOptions.UseTabs = false;
            host.Editor.FormattingOptions.IndentWidth = 4;
            // The completion list opens in the background while typing; Enter would take its item.
            host.Editor.CodeAssistSettings.ShowAutoComplete = false;
            // The caller owns the returned host and disposes it with using.
            return host;
        }

        [Theory]
        [InlineData(false, "SUM(")]
        [InlineData(true, "SUM (")]
        public void TypedParenthesisGetsItsCloserWhichTheCloserStepsOver(bool spaceAfterFunction, string opened)
        {
            using (var host = Host())
            {
                host.Editor.FormattingOptions.SpaceAfterFunction = spaceAfterFunction;
                // The closer appears at once and the caret stays between the pair.
                host.Editor.Type("SUM(");
                Assert.Equal(opened + ")", host.Editor.Text);
                Assert.Equal(opened.Length, host.Editor.Position);
                // Typing the closer steps over the one already there instead of adding a second,
                // so the text ends with a single parenthesis and the caret sits after it, at
                // opened.Length + 2.
                host.Editor.Type("1)");
                Assert.Equal(opened + "1)", host.Editor.Text);
                Assert.Equal(opened.Length + 2, host.Editor.Position);
            }
        }

        [Fact]
        public void TypingCorrectsFunctionAndModelNameCasing()
        {
            using (var host = Host())
            {
                // Names are rewritten as they are typed: sum becomes SUM with a space before its
                // parenthesis, and sales and quantity take the model's casing.
                host.Editor.Type("sum(sales[quantity])");
                Assert.Equal("SUM (Sales[Quantity])", host.Editor.Text);
            }
        }

        [Fact]
        public void CtrlJFormatsTheCurrentLine()
        {
            using (var host = Host("1\nround(  1.5,2 )"))
            {
                // The caret, at the end of the text, is on the second line, so only that line
                // changes and the first stays as it was.
                host.Editor.Press(Keys.Control | Keys.J);
                Assert.Equal("1\nround (1.5, 2)", host.Editor.Text);
            }
        }

        [Theory]
        [InlineData(false, "CALCULATE( [Sales Amount], 'Product'[Color] = \"Red\" )")]
        [InlineData(true, "CALCULATE(\n    [Sales Amount],\n    'Product'[Color] = \"Red\"\n)")]
        public void FormatDocumentGivesTheLongOrShortLayout(bool shortFormat, string expected)
        {
            using (var host = Host("CALCULATE([Sales Amount],'Product'[Color]=\"Red\")"))
            {
                // FormatDocument reports success here; the flag picks the layout, and true gives
                // one argument per line.
                Assert.True(host.Editor.FormatDocument(shortFormat));
                Assert.Equal(expected, host.Editor.Text);
                // The caret was at the end of the text, and stays there.
                Assert.Equal(expected.Length, host.Editor.Position);
            }
        }

        [Fact]
        public void FormatDocumentKeepsTheElseValueOfSwitch()
        {
            using (var host = Host("SWITCH([Sales Amount],1,\"One\",\"Other\")"))
            {
                Assert.True(host.Editor.FormatDocument(false));
                // The last argument, with no pair after it, is kept in place as the fourth
                // argument.
                Assert.Equal("SWITCH( [Sales Amount], 1, \"One\", \"Other\" )", host.Editor.Text);
            }
        }

        [Fact]
        public void FormatSelectionChangesOnlyTheSelectedLine()
        {
            using (var host = Host("ROUND(1.5,2)\n+ROUND(2.5,3)"))
            {
                // SetSelection(12, 0) selects the whole first line, 0 to 12, leaving out the
                // newline, so only that line is formatted.
                host.Editor.SetSelection(12, 0);
                host.Editor.FormatSelection(false);
                Assert.Equal("ROUND( 1.5, 2 )\n+ROUND(2.5,3)", host.Editor.Text);
            }
        }

        [Fact]
        public void ConvertToLocaleSwapsSeparatorsWhileDaxStaysUs()
        {
            using (var host = Host("ROUND(1.5, 2)"))
            {
                // In the non-US locale the decimal point becomes a comma and the list separator a
                // semicolon, while Dax still returns the US form.
                host.Editor.ConvertToLocale(Locale.NonUS);
                Assert.Equal("ROUND(1,5; 2)", host.Editor.Text);
                Assert.Equal("ROUND(1.5, 2)", host.Editor.Dax);
                host.Editor.ConvertToLocale(Locale.US);
                // Converting back restores the original text.
                Assert.Equal("ROUND(1.5, 2)", host.Editor.Text);
            }
        }

        [Theory]
        [InlineData("\"ab\"", 3, "\"ab(\"")]
        [InlineData("abc", 0, "(abc")]
        [InlineData(", 1", 0, "(), 1")]
        public void CloserOnlyWhenWhitespaceOrASeparatorFollowsOutsideStrings(string text, int caret, string expected)
        {
            using (var host = Host(text))
            {
                // At 3 the caret is inside the string, before its closing quote, and in abc a
                // letter follows at 0, so neither gets a closer; before ", 1" a separator follows,
                // so the pair is inserted.
                host.Editor.Position = caret;
                host.Editor.Type("(");
                Assert.Equal(expected, host.Editor.Text);
            }
        }

        [Fact]
        public void BackspaceRemovesOnlyAnEmptyPair()
        {
            using (var host = Host())
            {
                host.Editor.Type("(");
                // Backspace right after an opener removes both characters of the empty pair.
                host.Editor.Press(Keys.Back);
                Assert.Equal("", host.Editor.Text);
                host.Editor.Type("(1");
                // The caret moves back between ( and 1, so the pair is no longer empty and
                // Backspace removes the opener alone.
                host.Editor.Press(Keys.Left);
                host.Editor.Press(Keys.Back);
                Assert.Equal("1)", host.Editor.Text);
            }
        }

        [Fact]
        public void BracketAfterAQuotedNameClosesTheQuote()
        {
            using (var host = Host())
            {
                // The bracket inserts the missing closing quote and a pair of brackets, leaving
                // the caret at 8, between them.
                host.Editor.Type("'Sales[");
                Assert.Equal("'Sales'[]", host.Editor.Text);
                Assert.Equal(8, host.Editor.Position);
            }
        }

        [Fact]
        public void OneUndoRemovesOpenerAndCloser()
        {
            using (var host = Host("x + "))
            {
                host.Editor.Type("(");
                Assert.Equal("x + ()", host.Editor.Text);
                // A single Ctrl+Z removes both characters, so opener and closer form one undo
                // step.
                host.Editor.Press(Keys.Control | Keys.Z);
                Assert.Equal("x + ", host.Editor.Text);
            }
        }

        [Fact]
        public void AutoBraceEnabledFalseInsertsNoCloser()
        {
            using (var host = Host())
            {
                host.Editor.CodeAssistSettings.AutoBraceEnabled = false;
                host.Editor.Type("(");
                Assert.Equal("(", host.Editor.Text);
            }
        }

        [Theory]
        [InlineData(false, "sum(", "sum()")]
        [InlineData(true, "define measure ", "DEFINE measure ")]
        public void CasingStopsWhenAutoFormatIsOffAndSkipsMeasure(bool autoFormat, string typed, string expected)
        {
            using (var host = Host())
            {
                // With autoFormat off nothing is recased and no space is added, but the closer
                // still appears; with it on, DEFINE is raised while measure stays in lower case.
                host.Editor.CodeAssistSettings.AutoFormatEnabled = autoFormat;
                host.Editor.Type(typed);
                Assert.Equal(expected, host.Editor.Text);
            }
        }

        [Fact]
        public void EnterAfterVarAssignmentIndentsOneLevel()
        {
            using (var host = Host())
            {
                // The newline is typed as Enter; the new line gets four spaces from the host's
                // indent settings and the caret ends after them.
                host.Editor.Type("VAR x =\n");
                Assert.Equal("VAR x =\n    ", host.Editor.Text);
                Assert.Equal(host.Editor.Text.Length, host.Editor.Position);
            }
        }

        [Fact]
        public void TypedCloserPutsOpenerAndCloserOnTheirOwnLines()
        {
            using (var host = Host("ROUND(1.5,\n22"))
            {
                // Closing a call that already spans two lines breaks it into the opener's line,
                // one argument per line at four spaces, and the closer on its own line.
                host.Editor.Type(")");
                Assert.Equal("ROUND (\n    1.5,\n    22\n)", host.Editor.Text);
            }
        }

        [Fact]
        public void FormatDocumentKeepsOrderByOfAQuery()
        {
            using (var host = Host("EVALUATE 'Product' ORDER BY 'Product'[Color] DESC"))
            {
                // Query mode is set before formatting, so EVALUATE and ORDER BY are laid out as
                // parts of a query.
                host.Editor.DaxEditMode = DaxEditMode.Query;
                Assert.True(host.Editor.FormatDocument(false));
                Assert.Equal("EVALUATE\n    'Product'\nORDER BY 'Product'[Color] DESC", host.Editor.Text);
            }
        }
    }
}
