// Part of the replacement for the DAX analyzer library, written from its callers: the DAX separator locale.
namespace Dax.Analyzer.Internal
{
    /// <summary>
    /// Separators of a DAX locale: US English uses "," between arguments and "." in numbers; the
    /// other locales use ";" and ",".
    /// </summary>
    public sealed class DaxLocale
    {
        public static readonly DaxLocale USEnglish = new DaxLocale(',', '.');
        public static readonly DaxLocale NonUSEnglish = new DaxLocale(';', ',');

        public char ListSeparator { get; }
        public char DecimalSeparator { get; }

        private DaxLocale(char listSeparator, char decimalSeparator)
        {
            ListSeparator = listSeparator;
            DecimalSeparator = decimalSeparator;
        }

        public static implicit operator DaxLocale(DaxscillaEditor.Configuration.Locale locale) =>
            locale == DaxscillaEditor.Configuration.Locale.NonUS ? NonUSEnglish : USEnglish;
    }
}
