using System;
using Dax.Analyzer.Ast;

namespace DaxscillaEditor
{
	public enum DaxEditMode
	{
		Object,
		Query,
		DDL,
		PowerPivotCalculation
	}

	public enum DaxTokenType
	{
		Table,
		TableOrVariable,
		ColumnOrMeasure,
		StringLiteral,
		RealLiteral,
		IntegerLiteral,
		Function,
		Keyword,
		Whitespace,
		Comment,
		OpenParens,
		CloseParens,
		Comma,
		Operator,
		Other,
		EOF
	}

	/// <summary>
	/// A bit set, so states can be combined. None must stay zero.
	/// </summary>
	[Flags]
	public enum DaxscillaState
	{
		None = 0,
		Refactoring = 1
	}

	/// <summary>
	/// Style numbers set by the container lexer; the themes key their ItemStyles by these values
	/// (Url is 8, which the link hover and click read).
	/// </summary>
	public enum DaxStyle
	{
		Default = 0,
		Keyword = 1,
		Function = 2,
		String = 3,
		Comment = 4,
		Literal = 5,
		Bracket = 6,
		Watermark = 7,
		Url = 8,
		Variable = 9,
		Property = 10,
		MeasureRef = 11,
		ColumnRef = 12,
		TableRef = 13
	}

	/// <summary>
	/// Values start at 1, so zero does not stand for any indicator.
	/// </summary>
	public enum TextIndicator
	{
		Error = 1,
		Warning = 2,
		Refactor = 3,
		Highlight = 4
	}

	/// <summary>
	/// Raised before a node tooltip shows; handlers may replace Title and Description, and a null
	/// Title shows no tooltip.
	/// </summary>
	public class CustomTooltipEventArgs : EventArgs
	{
		public DaxBaseNode Node { get; }
		public string Title { get; set; }
		public string Description { get; set; }

		public CustomTooltipEventArgs(DaxBaseNode node, string title, string description)
		{
			Node = node;
			Title = title;
			Description = description;
		}
	}
}
