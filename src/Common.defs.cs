using System;

namespace DaxscillaEditor
{
	public enum DaxEditMode
	{
		Object,
		Query,
		DDL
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
	/// Values start at 1, so zero does not stand for any indicator.
	/// </summary>
	public enum TextIndicator
	{
		Error = 1,
		Warning = 2,
		Refactor = 3,
		Highlight = 4
	}
}
