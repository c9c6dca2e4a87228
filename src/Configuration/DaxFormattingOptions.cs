/*
 * Formatting options for one Daxscilla editor. UseTabs and IndentWidth are not stored here; they
 * read and write the editor's UseTabs and TabWidth directly, while the other flags are plain
 * auto-properties. Apply copies all six values from another options object. Default returns a
 * standalone object with ParenthesisSpacing and AlwaysQuoteTables true and an indent of 4.
 */
namespace DaxscillaEditor.Configuration
{
	public class DaxFormattingOptions : IDaxFormattingOptions
	{
		private readonly Daxscilla daxscilla;

		public bool SpaceAfterFunction { get; set; } = true;

		internal DaxFormattingOptions(Daxscilla daxscilla)
		{
			this.daxscilla = daxscilla;
		}

		/// <summary>
		/// Setting UseTabs and IndentWidth here changes the editor itself; for example,
		/// Apply(Default) sets the editor's TabWidth to 4.
		/// </summary>
		public void Apply(IDaxFormattingOptions options)
		{
			AlwaysQuoteTables = options.AlwaysQuoteTables;
			AlwaysPrefixExtensionColumns = options.AlwaysPrefixExtensionColumns;
			IndentWidth = options.IndentWidth;
			ParenthesisSpacing = options.ParenthesisSpacing;
			SpaceAfterFunction = options.SpaceAfterFunction;
			UseTabs = options.UseTabs;
		}

		public bool ParenthesisSpacing { get; set; }

		public bool AlwaysQuoteTables { get; set; }

		public bool AlwaysPrefixExtensionColumns { get; set; }

		public bool UseTabs
		{
			get => daxscilla.UseTabs; 
			set => daxscilla.UseTabs = value;
		}

		public int IndentWidth
		{
			get => daxscilla.TabWidth; 
			set => daxscilla.TabWidth = value;
		}

		/// <summary>
		/// Differs from this class's own initial values: Default leaves SpaceAfterFunction false,
		/// whereas a new DaxFormattingOptions starts with true.
		/// </summary>
		public static IDaxFormattingOptions Default => new DefaultOptions();

		private class DefaultOptions : IDaxFormattingOptions
		{
			public bool ParenthesisSpacing { get; set; } = true;
			public bool AlwaysQuoteTables { get; set; } = true;
			public bool SpaceAfterFunction { get; set; }
			public bool UseTabs { get; set; }
			public bool AlwaysPrefixExtensionColumns { get; set; }
			public int IndentWidth { get; set; } = 4;
		}
	}
}
