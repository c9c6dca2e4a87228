using DaxscillaEditor.Contracts;
using Dax.Analyzer;

namespace DaxscillaEditor
{
    public static class DaxEditorExtensions
    {
        /// <summary>
        /// Creates a semantic analysis based off the Text stored in the editor
        /// </summary>
        /// <param name="editor">The IDaxEditor control containing DAX script</param>
        /// <returns>An analysis of the entire script contained in the DAX editor</returns>
        public static SemanticAnalysis GetSemanticAnalysis(this IDaxEditor editor)
        {
            // Passes the whole editor contents rather than any selection, so the analysis always
            // covers the full script; a null editor throws here.
            return editor.GetSemanticAnalysis(editor.Text);
        }
    }
}
