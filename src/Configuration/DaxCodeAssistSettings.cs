/*
 * Holds the code-assist options as backing fields and raises PropertyChanged through Set only when
 * a value actually changes. AutoFormatEnabled acts as a master switch: the six formatting flags
 * read as their own value AND AutoFormatEnabled, while their setters store the raw value, so
 * switching the master off hides the flags without losing them. AutoBraceEnabled uses its local
 * field until LinkAutoBraceManagerEditor is called, and after that reads and writes the linked
 * editor's AutoBraceManager settings. Apply copies every property from another settings object
 * through the setters.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using DaxscillaEditor.Contracts;

namespace DaxscillaEditor.Configuration
{
	public class DaxCodeAssistSettings : IDaxCodeAssistSettings
	{
		#region Fields

		// DaxFormattingOptions
		private bool _autoIndentNewline = true;
		private bool _autoFormatOnClose = true;
		private bool _autoDaxFormatting = true;
		private bool _correctObjectCasing = true;
		private bool _correctKeywordFunctionCasing = true;
		private bool _fixQualifiers = true;

		// AutoBraceManager
		private bool _autoBraceEnabled = true;
		/// <summary>
		/// Null until LinkAutoBraceManagerEditor runs; once set, AutoBraceEnabled no longer uses
		/// _autoBraceEnabled.
		/// </summary>
		private IAutoBraceCapableTextEditor autoBraceCapableTextEditor;

		// AutoCompleteManager
		private bool _preselectFromPastUsage = true;
		private bool _showCalltips = true;
		private bool _showNotRecommendedFunctions = false;
		private CalltipsMode _calltipsMode = CalltipsMode.WhenTyping;
		private CalltipPosition _calltipPosition = CalltipPosition.AboveFunction;
		private KpiAutoCompleteMode _kpiAutoCompleteMode = KpiAutoCompleteMode.AllDefinedExpressions;
		private AutoCompleteFilterMode _autoCompleteFilterMode = AutoCompleteFilterMode.ExactAndIncrementalLetter;

		private bool _autoFormatEnabled = true;
		private bool _showAutoComplete = true;
		private bool _asyncAutoCompleteParsing = true;
		private bool _autoCompleteHandleDelete = true;
		private DaxAutoCompleteMode _autoCompleteMode = DaxAutoCompleteMode.AfterWhitespaceOnly;

		#endregion Fields

		#region Constructors

		/// <summary>
		/// Returns a new instance on each read, so changing one result does not affect later reads
		/// of Default.
		/// </summary>
		public static IDaxCodeAssistSettings Default => new DaxCodeAssistSettings();

		#endregion Constructors

		internal void LinkAutoBraceManagerEditor(IAutoBraceCapableTextEditor autoBraceCapableTextEditor)
		{
			this.autoBraceCapableTextEditor = autoBraceCapableTextEditor;
		}

		/// <summary>
		/// Assigns through the setters, so each value that changes raises PropertyChanged. The
		/// formatting flags are read through the source's getters; if the source is a
		/// DaxCodeAssistSettings with AutoFormatEnabled false, a stored true in _autoIndentNewline
		/// reads as false and is copied as false. When this object is linked, AutoBraceEnabled is
		/// written into the AutoBraceManager.
		/// </summary>
		public void Apply(IDaxCodeAssistSettings settings)
		{
			AsyncAutoCompleteParsing = settings.AsyncAutoCompleteParsing;
			AutoBraceEnabled = settings.AutoBraceEnabled;
			AutoCompleteHandleDelete = settings.AutoCompleteHandleDelete;
			AutoCompleteMode = settings.AutoCompleteMode;
			AutoDaxFormatting = settings.AutoDaxFormatting;
			AutoFormatEnabled = settings.AutoFormatEnabled;
			AutoFormatOnClose = settings.AutoFormatOnClose;
			AutoIndentNewline = settings.AutoIndentNewline;
			CalltipsMode = settings.CalltipsMode;
			CalltipPosition = settings.CalltipPosition;
			CorrectKeywordFunctionCasing = settings.CorrectKeywordFunctionCasing;
			CorrectObjectCasing = settings.CorrectObjectCasing;
			FixQualifiers = settings.FixQualifiers;
			PreselectFromPastUsage = settings.PreselectFromPastUsage;
			ShowAutoComplete = settings.ShowAutoComplete;
			ShowCalltips = settings.ShowCalltips;
			ShowNotRecommendedFunctions = settings.ShowNotRecommendedFunctions;
			KpiAutoCompleteMode = settings.KpiAutoCompleteMode;
			AutoCompleteFilterMode = settings.AutoCompleteFilterMode;
		}

		/// <summary>
		/// Gates a formatting flag by the master switch: a specific flag of true with
		/// AutoFormatEnabled false yields false, and both true yield true.
		/// </summary>
		private bool Get(bool specificSetting) => specificSetting && AutoFormatEnabled;

		/// <summary>
		/// Every caller passes a bool or enum field, so property is never null when Equals is
		/// called. CallerMemberName fills in the calling property's name, for example
		/// "ShowCalltips".
		/// </summary>
		private void Set<T>(ref T property, T value, [CallerMemberName] string propertyName = "")
		{
			if (property.Equals(value))
				return;

			property = value;
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		#region AutoCompleteManager

		public bool PreselectFromPastUsage
		{
			get => _preselectFromPastUsage;
			set => Set(ref _preselectFromPastUsage, value);
		}

		public bool ShowCalltips
		{
			get => _showCalltips;
			set => Set(ref _showCalltips, value);
		}

		public CalltipsMode CalltipsMode
		{
			get => _calltipsMode;
			set => Set(ref _calltipsMode, value);
		}

		public CalltipPosition CalltipPosition
		{
			get => _calltipPosition;
			set => Set(ref _calltipPosition, value);
		}

		public KpiAutoCompleteMode KpiAutoCompleteMode
		{
			get => _kpiAutoCompleteMode;
			set => Set(ref _kpiAutoCompleteMode, value);
		}

		public AutoCompleteFilterMode AutoCompleteFilterMode
		{
			get => _autoCompleteFilterMode;
			set => Set(ref _autoCompleteFilterMode, value);
		}

		#endregion AutoCompleteManager

		#region AutoBraceManager

		public bool AutoBraceEnabled
		{
			get
			{
				// Once linked, the value comes from the AutoBraceManager and is not gated by
				// AutoFormatEnabled; while unlinked, it goes through Get like the formatting
				// flags.
				return (autoBraceCapableTextEditor == null)
					? Get(_autoBraceEnabled)
					: autoBraceCapableTextEditor.AutoBraceManager.Settings.AutoBraceEnabled;
			}
			set
			{
				// When linked, the setter writes to the manager and raises no PropertyChanged on
				// this object.
				if (autoBraceCapableTextEditor == null)
					Set(ref _autoBraceEnabled, value);
				else
					autoBraceCapableTextEditor.AutoBraceManager.Settings.AutoBraceEnabled = value;
			}
		}
		#endregion AutoBraceManager

		#region DaxFormattingOptions

		/// <summary>
		/// The formatting flags below all read through Get, so each one is false whenever
		/// AutoFormatEnabled is false.
		/// </summary>
		public bool AutoIndentNewline
		{
			get => Get(_autoIndentNewline);
			set => Set(ref _autoIndentNewline, value);
		}

		public bool AutoFormatOnClose
		{
			get => Get(_autoFormatOnClose);
			set => Set(ref _autoFormatOnClose, value);
		}

		public bool CorrectObjectCasing
		{
			get => Get(_correctObjectCasing);
			set => Set(ref _correctObjectCasing, value);
		}

		public bool CorrectKeywordFunctionCasing
		{
			get => Get(_correctKeywordFunctionCasing);
			set => Set(ref _correctKeywordFunctionCasing, value);
		}

		public bool AutoDaxFormatting
		{
			get => Get(_autoDaxFormatting);
			set => Set(ref _autoDaxFormatting, value);
		}

		public bool FixQualifiers
		{
			get => Get(_fixQualifiers); 
			set => Set(ref _fixQualifiers, value);
		}

		#endregion DaxFormattingOptions

		#region AutoComplete and AutoFormat

		/// <summary>
		/// Changing this value raises PropertyChanged only for AutoFormatEnabled, even though the
		/// values read from the gated formatting flags change with it.
		/// </summary>
		public bool AutoFormatEnabled
		{
			get => _autoFormatEnabled;
			set => Set(ref _autoFormatEnabled, value);
		}

		public bool ShowAutoComplete
		{
			get => _showAutoComplete;
			set => Set(ref _showAutoComplete, value);
		}

		public DaxAutoCompleteMode AutoCompleteMode
		{
			get => _autoCompleteMode;
			set => Set(ref _autoCompleteMode, value);
		}

		public bool AutoCompleteHandleDelete
		{
			get => _autoCompleteHandleDelete;
			set => Set(ref _autoCompleteHandleDelete, value);
		}

		public bool AsyncAutoCompleteParsing
		{
			get => _asyncAutoCompleteParsing;
			set => Set(ref _asyncAutoCompleteParsing, value);
		}

		public bool ShowNotRecommendedFunctions
		{
			get => _showNotRecommendedFunctions;
			set => Set(ref _showNotRecommendedFunctions, value);
		}

		#endregion AutoComplete and AutoFormat

		public event PropertyChangedEventHandler PropertyChanged;
	}
}
