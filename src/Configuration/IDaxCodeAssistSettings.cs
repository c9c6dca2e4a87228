/*
 * Combines the brace, autocomplete, format and calltip settings with change notification, and adds
 * Apply to copy from another settings object.
 */
using System.ComponentModel;

namespace DaxscillaEditor.Configuration
{
	public interface IDaxCodeAssistSettings : IAutoBraceSettings, IAutoCompleteSettings, IAutoFormatSettings, ICalltipSettings, INotifyPropertyChanged
	{
		void Apply(IDaxCodeAssistSettings settings);
	}
}
