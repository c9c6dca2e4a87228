/*
 * Registers ten editor-specific commands in the editor's commands collection, keyed by ids 1001 to
 * 1010. These ids sit above the BaseCommands ids 1 to 7, so both sets share one numeric key space
 * without colliding. Each private command class is a thin adapter whose CanExecute and Execute
 * forward to the editor's RefactorManager, AutoCompleteManager, CalltipManager or FormatLine.
 * DaxscillaShortcuts looks commands up in the same collection by these ids, so it relies on
 * AddDaxscillaCommands having registered them.
 */
using DaxscillaEditor.Features.Refactoring;

namespace DaxscillaEditor.Commands
{
	public static class DaxscillaCommands
	{
		public const int ShowAutoComplete = 1001;
		public const int RefactorRename = 1002;
		public const int FormatLine = 1003;
		public const int ShowCalltip = 1004;
		public const int InlineMeasure = 1005;
		public const int DefineMeasure = 1006;
		public const int GoToDefinition = 1007;
		public const int FindAllReferences = 1008;
		public const int ExtractMeasure = 1009;
		public const int ExtractVariable = 1010;

		/// <summary>
		/// Creates one instance of each command per editor. Name and CanExecute are
		/// expression-bodied, so they are evaluated again on every read and follow the editor's
		/// current state.
		/// </summary>
		public static void AddDaxscillaCommands(Daxscilla daxscilla)
		{
			daxscilla.commands.Add(ShowAutoComplete, new ShowAutoCompleteCommand(daxscilla));
			daxscilla.commands.Add(ShowCalltip, new ShowCalltipCommand(daxscilla));
			daxscilla.commands.Add(RefactorRename, new RefactorRenameCommand(daxscilla));
			daxscilla.commands.Add(FormatLine, new FormatLineCommand(daxscilla));
			daxscilla.commands.Add(InlineMeasure, new InlineMeasureCommand(daxscilla));
			daxscilla.commands.Add(DefineMeasure, new DefineMeasureCommand(daxscilla));
			daxscilla.commands.Add(GoToDefinition, new GoToDefinitionCommand(daxscilla));
			daxscilla.commands.Add(FindAllReferences, new FindAllReferencesCommand(daxscilla));
			daxscilla.commands.Add(ExtractMeasure, new ExtractMeasureCommand(daxscilla));
			daxscilla.commands.Add(ExtractVariable, new ExtractVariableCommand(daxscilla));
		}

		/// <summary>
		/// The refactoring commands from here on keep no state of their own; availability and
		/// action both come from RefactorManager at the moment they are queried.
		/// </summary>
		private class GoToDefinitionCommand : DaxscillaCommand
		{
			public GoToDefinitionCommand(Daxscilla daxscilla) : base(daxscilla) { }
			public override string Name => "Go To Definition";
			public override bool CanExecute => Editor.RefactorManager.CanGoToDefinition;
			public override void Execute() => Editor.RefactorManager.GoToDefinition();
		}

		private class FindAllReferencesCommand : DaxscillaCommand
		{
			public FindAllReferencesCommand(Daxscilla daxscilla) : base(daxscilla) { }
			public override string Name => "Find All References";
			public override bool CanExecute => Editor.RefactorManager.CanFindAllReferences;
			public override void Execute() => Editor.RefactorManager.FindAllReferences();
		}

		private class ExtractMeasureCommand : DaxscillaCommand
		{
			public ExtractMeasureCommand(Daxscilla daxscilla) : base(daxscilla) { }
			public override string Name => "Extract Measure";
			public override bool CanExecute => Editor.RefactorManager.CanExtractMeasure;
			public override void Execute() => Editor.RefactorManager.ExtractMeasure();
		}

		private class ExtractVariableCommand : DaxscillaCommand
		{
			public ExtractVariableCommand(Daxscilla daxscilla) : base(daxscilla) { }
			public override string Name => "Extract Variable";
			public override bool CanExecute => Editor.RefactorManager.CanExtractVariable;
			public override void Execute() => Editor.RefactorManager.ExtractVariable();
		}

		private class InlineMeasureCommand : DaxscillaCommand
		{
			public InlineMeasureCommand(Daxscilla daxscilla) : base(daxscilla) { }
			public override string Name => "Inline Measure";
			public override bool CanExecute => Editor.RefactorManager.CanInlineSelection;
			public override void Execute() => Editor.RefactorManager.InlineSelection();
		}

		private class DefineMeasureCommand : DaxscillaCommand
		{
			public DefineMeasureCommand(Daxscilla daxscilla) : base(daxscilla) { }
			public override string Name => "Define Measure";
			public override bool CanExecute => Editor.RefactorManager.CanDefineSelection;
			public override void Execute() => Editor.RefactorManager.DefineSelection();
		}

		private class FormatLineCommand : DaxscillaCommand
		{
			public FormatLineCommand(Daxscilla daxscilla) : base(daxscilla) { }
			public override string Name => "Format Line";
			/// <summary>
			/// Reads the text of the caret line, so a line that is empty or holds only spaces and
			/// tabs (for example "   \t") disables Format Line.
			/// </summary>
			public override bool CanExecute => !string.IsNullOrWhiteSpace(Editor.Lines[Editor.CurrentLine].Text);
			public override void Execute() => Editor.FormatLine(Editor.CurrentLine);
		}

		private class RefactorRenameCommand : DaxscillaCommand
		{
			public RefactorRenameCommand(Daxscilla daxscilla) : base(daxscilla) { }
			/// <summary>
			/// The label follows RenameInfo: NA shows "Refactor", while any other value is
			/// formatted with the enum's ToString, giving "Rename Variable" or "Rename
			/// ExtensionColumn".
			/// </summary>
			public override string Name => Editor.RefactorManager.RenameInfo == RenameInfo.NA ? "Refactor" : $"Rename {Editor.RefactorManager.RenameInfo.ToString()}";
			public override bool CanExecute => Editor.RefactorManager.CanRenameSelection;
			/// <summary>
			/// Execute calls RenameSelectionBegin, which starts the rename in RefactorManager.
			/// </summary>
			public override void Execute() => Editor.RefactorManager.RenameSelectionBegin();
		}

		private class ShowAutoCompleteCommand : DaxscillaCommand
		{
			public ShowAutoCompleteCommand(Daxscilla daxscilla) : base(daxscilla) { }
			public override string Name => "List Objects";
			/// <summary>
			/// Always available, whatever the ShowAutoComplete setting in DaxCodeAssistSettings
			/// says.
			/// </summary>
			public override bool CanExecute => true;
			public override void Execute() => Editor.AutoCompleteManager.ShowAutoComplete();
		}

		private class ShowCalltipCommand : DaxscillaCommand
		{
			public ShowCalltipCommand(Daxscilla daxscilla) : base(daxscilla) { }
			public override string Name => "Parameter Info";
			/// <summary>
			/// Available only while the editor has a non-null CalltipInfo.
			/// </summary>
			public override bool CanExecute => Editor.CalltipInfo != null;
			public override void Execute() => Editor.CalltipManager.ShowCalltip();
		}
	}
}
