/*
 * Checks the editor's visual behaviour and the lexer underneath it. Restyle gives each character a
 * DaxStyle, which the tests read with GetStyleAt at offsets found in the source text. Themes are
 * serialized, read back and applied whole or as partial overrides. Brace lighting and the fold
 * margin react to the caret and a simulated click, and Ctrl word keys act on whole names once
 * parsed. DaxLexer and DaxTokenizer are also called directly for locale separators and
 * unterminated tokens.
 */
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Dax.Analyzer.Internal;
using Dax.Analyzer.Parser;
using DaxscillaEditor.Configuration;
using ScintillaNET;
using Xunit;

namespace DaxscillaEditor.Tests
{
    public class StylingTests
    {
        /// <summary>
        /// Each probe in the test below is found by IndexOf, so its first occurrence must be the
        /// intended one; "v =" and "v," pick the declaration and the use of v.
        /// </summary>
        private const string Formula =
            "-- see https://example.com/dax now\nVAR v = 1.5\nRETURN CALCULATE ( [Sales Amount] + v, 'Product'[Color] = \"Red\", COUNTROWS ( Sales ) > 2 && TRUE )";

        [Fact]
        public void RestyleColoursEachKindOfToken()
        {
            using (var host = new EditorHost(Formula))
            {
                var editor = host.Editor;
                editor.Restyle();
                // The offset moves a probe inside its token: IndexOf of "[Sales Amount]" plus 13
                // lands on its closing bracket.
                DaxStyle At(string text, int offset = 0) => (DaxStyle)editor.GetStyleAt(Formula.IndexOf(text) + offset);
                Assert.Equal(DaxStyle.Comment, At("-- see"));
                Assert.Equal(DaxStyle.Url, At("https"));
                Assert.Equal(DaxStyle.Comment, At(" now"));
                Assert.Equal(DaxStyle.Keyword, At("VAR"));
                Assert.Equal(DaxStyle.Variable, At("v ="));
                Assert.Equal(DaxStyle.Variable, At("v,"));
                Assert.Equal(DaxStyle.String, At("1.5", 2));
                Assert.Equal(DaxStyle.Function, At("CALCULATE"));
                Assert.Equal(DaxStyle.Literal, At("( ["));
                Assert.Equal(DaxStyle.MeasureRef, At("[Sales Amount]", 13));
                Assert.Equal(DaxStyle.ColumnRef, At("[Color]"));
                Assert.Equal(DaxStyle.String, At("\"Red\""));
                Assert.Equal(DaxStyle.TableRef, At("Sales )"));
                Assert.Equal(DaxStyle.Literal, At("TRUE"));
                Assert.Equal(DaxStyle.Default, At("&&"));
                // Still a hotspot after the theme: Ctrl+click opens the link.
                Assert.True(editor.Styles[(int)DaxStyle.Url].Hotspot);
            }
        }

        [Fact]
        public void ThemeRoundTripsAndPartialThemeOverridesOnlyItsMembers()
        {
            var json = ScintillaTheme.DefaultDark.Serialize();
            // The serialized default theme has no null values, so members it leaves unset do not
            // appear in the JSON.
            Assert.DoesNotContain("null", json);
            var dark = ScintillaThemeSerializer.Deserialize(json);
            // This partial theme sets only the foreground of style 2; every other member must come
            // from the base theme given to ApplyCustom.
            var custom = ScintillaThemeSerializer.Deserialize("{ \"ItemStyles\": { \"2\": { \"ForeColor\": \"0, 128, 0\" } } }");
            using (var host = new EditorHost())
            {
                var editor = host.Editor;
                editor.ApplyStyle(dark);
                int Fore(int style) => editor.Styles[style].ForeColor.ToArgb();
                var darkBack = ScintillaTheme.DefaultDark.ItemStyles[Style.Default].BackColor.Value.ToArgb();
                var darkKeyword = ScintillaTheme.DefaultDark.ItemStyles[1].ForeColor.Value.ToArgb();
                Assert.Equal(darkKeyword, Fore(1));
                // The test expects style 3 to take its background from the default style's
                // BackColor.
                Assert.Equal(darkBack, editor.Styles[3].BackColor.ToArgb());

                editor.ApplyStyle(ScintillaTheme.DefaultLight);
                // Light was applied just before, so a dark keyword colour and a dark background on
                // style 2 afterwards prove they came from the base theme and not the previous one.
                editor.ApplyCustom(dark, custom);
                Assert.Equal(System.Drawing.Color.FromArgb(0, 128, 0).ToArgb(), Fore(2));
                Assert.Equal(darkKeyword, Fore(1));
                Assert.Equal(darkBack, editor.Styles[2].BackColor.ToArgb());
            }
        }

        [Fact]
        public void BracesMatchOrShowBadButNotInComments()
        {
            using (var host = new EditorHost("IF ( ( 1 ), 2 -- (\n"))
            {
                var editor = host.Editor;
                // The caret is placed right after a brace. Pump keeps processing messages until
                // the expected style shows, so the assert fails only if it never appears.
                void CaretAt(int caret, int brace, int style)
                {
                    editor.Position = caret;
                    TestEditor.Pump(() => editor.DrawStyle(brace) == style);
                    Assert.Equal(style, editor.DrawStyle(brace));
                }
                // The caret after the brace at 5 lights it and its partner at 9.
                CaretAt(6, 5, Style.BraceLight);
                Assert.Equal(Style.BraceLight, editor.DrawStyle(9));
                // The brace at 3 has no closing partner, so it is marked bad.
                CaretAt(4, 3, Style.BraceBad);
                // In a comment the old highlight is cleared and nothing is lit.
                CaretAt(18, 3, (int)DaxStyle.Literal);
                Assert.Equal((int)DaxStyle.Comment, editor.DrawStyle(17));
            }
        }

        [Fact]
        public void FoldMarginClickCollapsesTheBracketFold()
        {
            using (var host = new EditorHost("CALCULATE (\n    [Sales Amount],\n    Sales[Quantity] > 1\n)\n+ 1"))
            {
                var editor = host.Editor;
                editor.Restyle();
                Assert.True(editor.Lines[0].FoldLevelFlags.HasFlag(FoldLevelFlags.Header));
                // The fold margin is the last 16 pixels before the text's 4 pixel gap.
                var x = editor.PointXFromPosition(0) - 4 - 8;
                // OnMouseDown is protected, so it is called through reflection to simulate the
                // click without real mouse input.
                typeof(Control).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(editor, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, 2, 0) });
                Assert.False(editor.Lines[0].Expanded);
                Assert.False(editor.Lines[1].Visible);
                Assert.False(editor.Lines[3].Visible);
                Assert.True(editor.Lines[4].Visible);
            }
        }

        [Theory]
        [InlineData("x + [Sales Amount]|", Keys.Control | Keys.Left, "x + |[Sales Amount]")]
        [InlineData("x + |[Sales Amount] - 1", Keys.Control | Keys.Right, "x + [Sales Amount]| - 1")]
        [InlineData("x + 'Product Name'|", Keys.Control | Keys.Back, "x + |")]
        [InlineData("|Sales + 1", Keys.Control | Keys.Delete, "| + 1")]
        public void WordWiseKeysTakeAWholeName(string before, Keys keys, string after)
        {
            // The | in before marks the caret and is removed from the text; the after string is
            // rebuilt by inserting | at the final Position.
            using (var host = new EditorHost(before.Replace("|", "")))
            {
                var editor = host.Editor;
                editor.Position = before.IndexOf('|');
                // The parse is awaited before the key so the whole bracketed or quoted name is
                // taken as one word, as in Ctrl+Back removing all of 'Product Name'.
                editor.WaitForParse();
                editor.Press(keys);
                Assert.Equal(after, editor.Text.Insert(editor.Position, "|"));
            }
        }

        [Theory]
        [InlineData(Locale.US, "IF ( 1.5 > 2, \"a;b\" )", "1.5", "IF ( 1,5 > 2; \"a;b\" )")]
        [InlineData(Locale.NonUS, "IF ( 1,5 > 2; \"a,b\" )", "1,5", "IF ( 1.5 > 2, \"a,b\" )")]
        public void LocaleDecidesNumberAndListSeparator(Locale locale, string dax, string number, string other)
        {
            // The US text has one comma outside the string, and in the non-US text the semicolon
            // is lexed as COMMA; 1,5 stays one number and the separators inside strings are
            // ignored.
            var tokens = DaxLexer.Tokenize(dax, locale);
            Assert.Contains(tokens, t => t.Type == DaxLexer.NUMBER && t.Text == number);
            Assert.Single(tokens, t => t.Type == DaxLexer.COMMA);
            // Converting to the other locale swaps the decimal and list separators outside strings
            // and leaves string contents unchanged.
            Assert.Equal(other, DaxTokenizer.ConvertDax(dax, locale == Locale.US ? DaxLocale.NonUSEnglish : DaxLocale.USEnglish));
        }

        [Theory]
        [InlineData("x + [Sales Am", DaxLexer.BRACKETED_IDENTIFIER, "Sales Am")]
        [InlineData("x + 'Prod", DaxLexer.QUOTED_IDENTIFIER, "Prod")]
        [InlineData("x & \"ab", DaxLexer.STRING, "ab")]
        public void UnterminatedNameOrStringRunsToTheEnd(string dax, int type, string text)
        {
            var last = DaxLexer.Tokenize(dax, DaxLocale.USEnglish).Last(t => t.Type != DaxLexer.Eof);
            Assert.Equal(type, last.Type);
            Assert.Equal(text, last.Text);
            // Each unterminated token starts at its opening delimiter at index 4 and runs to the
            // last character, while its Text leaves out that opening delimiter.
            Assert.Equal(4, last.StartIndex);
            Assert.Equal(dax.Length - 1, last.StopIndex);
        }

        [Theory]
        [InlineData("1 // see www.example.com\n+ 2", "www.example.com")]
        [InlineData("1 /* read https://example.com/a\nb */ + 2", "https://example.com/a")]
        public void UrlInACommentIsStyledAsUrlUpToItsEnd(string dax, string url)
        {
            using (var host = new EditorHost(dax))
            {
                var editor = host.Editor;
                editor.Restyle();
                var from = dax.IndexOf(url);
                Assert.Equal((int)DaxStyle.Comment, editor.GetStyleAt(from - 1));
                // Link detection works in both line and block comments: the character before is
                // Comment, every character of the link is Url, and the next character is not.
                Assert.All(Enumerable.Range(from, url.Length), i => Assert.Equal((int)DaxStyle.Url, editor.GetStyleAt(i)));
                Assert.NotEqual((int)DaxStyle.Url, editor.GetStyleAt(from + url.Length));
                Assert.Equal((int)DaxStyle.String, editor.GetStyleAt(dax.Length - 1));
            }
        }
    }
}
