/*
 * Types, undoes and redoes, then cuts and pastes through the editor's key shortcuts, checking the
 * text after each step.
 */
using System.Windows.Forms;
using Xunit;

namespace DaxscillaEditor.Tests
{
    public class EditingTests
    {
        [Fact]
        public void TypedTextLandsUndoRestoresAndCutPasteGoThroughTheCommands()
        {
            using (var host = new EditorHost())
            {
                var editor = host.Editor;
                editor.Type("1 + 2");
                Assert.Equal("1 + 2", editor.Text);

                // Only inequality is asserted, so how much a single undo removes is left open.
                editor.Press(Keys.Control | Keys.Z);
                Assert.NotEqual("1 + 2", editor.Text);
                editor.Press(Keys.Control | Keys.Y);
                Assert.Equal("1 + 2", editor.Text);

                // SetSelection(1, 0) selects the first character, the 1; the cut leaves " + 2",
                // and pasting at the end gives " + 21".
                editor.SetSelection(1, 0);
                editor.Press(Keys.Control | Keys.X);
                Assert.Equal(" + 2", editor.Text);
                editor.Press(Keys.End);
                editor.Press(Keys.Control | Keys.V);
                Assert.Equal(" + 21", editor.Text);
            }
        }
    }
}
