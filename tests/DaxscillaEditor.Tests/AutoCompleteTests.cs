/*
 * Drives the completion list through a TestEditor in a shown EditorHost form. Each test types or
 * presses keys, then waits with Open until the popup, filled in the background, becomes visible.
 * It reads the offered entries with Items, which walks the selection with keys rather than reading
 * the list directly. The assertions fix which items appear for a caret context, in what order, and
 * what Enter and Escape do to the text and the caret.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using DaxscillaEditor.Contracts;
using DaxscillaEditor.Features.AutoComplete;
using Xunit;

namespace DaxscillaEditor.Tests
{
    public class AutoCompleteTests
    {
        /// <summary>Waits for the list the manager completes in the background.</summary>
        private static IAutoCompletePopup Open(TestEditor editor)
        {
            // Pump returns once the popup shows or after its default five-second limit; the assert
            // turns a timeout into a failure instead of letting later reads see a hidden popup.
            var popup = editor.AutoCompleteManager.Popup;
            TestEditor.Pump(() => popup.Visible);
            Assert.True(popup.Visible);
            return popup;
        }

        /// <summary>The listed items, read by moving the selection from the top to the bottom.</summary>
        private static List<AutoCompleteItem> Items(TestEditor editor, IAutoCompletePopup popup)
        {
            // PageUp is pressed until one press leaves the selection unchanged, which means the
            // top item is selected.
            for (AutoCompleteItem before = null; popup.SelectedItem != before;)
            {
                before = popup.SelectedItem;
                editor.Press(Keys.PageUp);
            }
            var items = new List<AutoCompleteItem> { popup.SelectedItem };
            // Down is pressed until it no longer moves the selection, so the bottom item is read
            // twice but added once.
            for (editor.Press(Keys.Down); popup.SelectedItem != items.Last(); editor.Press(Keys.Down))
                items.Add(popup.SelectedItem);
            return items;
        }

        [Fact]
        public void TypingSuInANumericArgumentOffersSumFirstAndEnterInsertsItWithTheCaretInside()
        {
            using (var host = new EditorHost())
            {
                var editor = host.Editor;
                // The space after the parenthesis and the parenthesis itself both matter: typing
                // the opener also inserts its closer, giving DIVIDE ( SU) before the list opens.
                editor.Type("DIVIDE ( SU");
                var popup = Open(editor);
                // Only numeric functions fit the numerator, and among those starting with SU at
                // the functions' priority, SUM sorts first.
                Assert.Equal("SUM", popup.SelectedItem.DisplayText);
                editor.Press(Keys.Down);
                Assert.Equal("SUMX", popup.SelectedItem.DisplayText);
                // Moving back up makes SUM the selection again, so Enter takes it.
                editor.Press(Keys.Up);

                editor.Press(Keys.Enter);
                Assert.False(popup.Visible);
                // Enter replaces SU with SUM, a space and a new pair, inside the closer typed
                // earlier; the caret lands between the new parentheses at 14, the length of DIVIDE
                // ( SUM (.
                Assert.Equal("DIVIDE ( SUM ())", editor.Text);
                Assert.Equal("DIVIDE ( SUM (".Length, editor.Position);
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void NotRecommendedFunctionsAreOfferedOnlyWhenTheSettingAllowsThem(bool show)
        {
            using (var host = new EditorHost("DIVIDE ( "))
            {
                // The setting is changed before typing, because the list is filled as EA is typed.
                host.Editor.CodeAssistSettings.ShowNotRecommendedFunctions = show;
                host.Editor.Type("EA");
                var names = Items(host.Editor, Open(host.Editor)).Select(i => i.DisplayText).ToList();
                // Both names start with EA, so when show is false their absence comes from the
                // setting, not from the filter.
                Assert.Equal(show, names.Contains("EARLIER"));
                Assert.Equal(show, names.Contains("EARLIEST"));
            }
        }

        [Fact]
        public void CtrlSpaceOpensTheListAtAnEmptyLineAndEscapeClosesIt()
        {
            using (var host = new EditorHost("[Sales Amount]\n"))
            {
                // The host put the caret at the end of the text, the start of the empty second
                // line, so no typed character is there to start the list.
                host.Editor.Press(Keys.Control | Keys.Space);
                var popup = Open(host.Editor);
                Assert.NotNull(popup.SelectedItem);

                host.Editor.Press(Keys.Escape);
                Assert.False(popup.Visible);
                // Escape only closes the list; nothing was inserted.
                Assert.Equal("[Sales Amount]\n", host.Editor.Text);
            }
        }

        [Fact]
        public void ATableOpenerListsOnlyThatTablesColumns()
        {
            using (var host = new EditorHost("CALCULATE ( [Sales Amount], 'Product'"))
            {
                // The caret sits right after the quoted table name, so the bracket starts a column
                // reference on Product.
                host.Editor.Type("[");
                var popup = Open(host.Editor);
                // The sequence is compared exactly, so measures and other tables' columns must be
                // absent and these three must come in this order.
                Assert.Equal(new[] { "Product[Category]", "Product[Color]", "Product[ProductKey]" },
                    Items(host.Editor, popup).Select(i => i.DisplayText));
            }
        }

        [Fact]
        public void AFilterMatchedByItsLettersKeepsItemsAndOneMatchingNothingHidesThemAll()
        {
            using (var host = new EditorHost("DIVIDE ( "))
            {
                // S and X are not next to each other in SUMX, so the filter must match the letters
                // in order rather than only as a prefix.
                host.Editor.Type("SX");
                var popup = Open(host.Editor);
                Assert.Contains("SUMX", Items(host.Editor, popup).Select(i => i.DisplayText));

                // No item holds S, X, Q and Z in that order, so the popup closes instead of
                // showing an empty list.
                host.Editor.Type("QZ");
                Assert.False(popup.Visible);
            }
        }

        [Fact]
        public void ItemsMatchedByLettersInsideWordsSortByWhereTheirFirstLetterIsFound()
        {
            using (var host = new EditorHost("DIVIDE ( "))
            {
                // "at" is found from the "a" of "Sales" (2) and from the "a" of "Total" (4); the
                // word start "Amount" (7) does not decide the place.
                host.Editor.Type("at");
                // Only measure items are compared, so functions and columns that also match do not
                // disturb the order checked.
                Assert.Equal(new[] { "[Sales Amount]", "[Total Quantity]" }, Items(host.Editor, Open(host.Editor))
                    .Where(i => i.ItemType == AutoCompleteItemType.Measure).Select(i => i.DisplayText));
            }
        }

        [Fact]
        public void AVariableDeclaredAboveIsOfferedAndOneDeclaredBelowIsNot()
        {
            const string above = "VAR Alpha = 1\nVAR Beta = ";
            using (var host = new EditorHost(above + "\nVAR Gamma = 2\nRETURN Beta"))
            {
                // The caret goes to the end of the Beta line, between the declarations of Alpha
                // and Gamma.
                host.Editor.Position = above.Length;
                host.Editor.Type("a");
                var popup = Open(host.Editor);
                // Beta and Gamma also contain an a; Beta is the one being defined at the caret and
                // Gamma lies below, so Alpha alone is expected.
                Assert.Equal(new[] { "Alpha" }, Items(host.Editor, popup)
                    .Where(i => i.ItemType == AutoCompleteItemType.Variable).Select(i => i.DisplayText));
            }
        }
    }
}
