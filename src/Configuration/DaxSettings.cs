/*
 * Holds an editor's Locale and exposes it as the analyzer's DaxLocale through an implicit
 * conversion from Locale to DaxLocale.
 */
using Dax.Analyzer.Internal;

namespace DaxscillaEditor.Configuration
{
	public class DaxSettings
	{
		private readonly Daxscilla daxscilla;

		internal DaxSettings(Daxscilla daxscilla)
		{
			this.daxscilla = daxscilla;
		}

		public Locale Locale { get; set; }

		internal DaxLocale DaxLocale => Locale;
	}
}
