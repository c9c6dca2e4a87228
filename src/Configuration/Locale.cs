/*
 * The locale chosen in DaxSettings, which converts it to the analyzer's DaxLocale.
 */
namespace DaxscillaEditor.Configuration
{
	public enum Locale
	{
		US,
		NonUS
	}
}
