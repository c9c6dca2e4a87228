// Part of the replacement for the DAX analyzer library, written from its callers: the function catalogue types.
using System;
using System.Collections.Generic;

namespace Dax.Analyzer.Util
{
    /// <summary>Kinds of values and words a function parameter accepts.</summary>
    [Flags]
    public enum ParamType
    {
        None = 0,
        Numeric = 1,
        String = 2,
        DateTime = 4,
        // A distinct bit (not an alias) so Enum.GetValues lists each kind once.
        Date = 8,
        Expression = Numeric | String | DateTime | Date,
        TableExpression = 1 << 4,
        FilterExpression = 1 << 5,
        SetDef = 1 << 6,
        UndefinedKeyword = 1 << 7,
        DateTimeColumnRef = 1 << 8,
        NumericColumnRef = 1 << 9,
        ColumnRef = 1 << 10,
        TableRef = 1 << 11,
        MeasureRef = 1 << 12,
        OrderKeyword = 1 << 13,
        TiesKeyword = 1 << 14,
        PathItemTypeKeyword = 1 << 15,
        IntervalKeyword = 1 << 16,
        DataTypeKeyword = 1 << 17,
        DirectionKeyword = 1 << 18,
        LogicalKeyword = 1 << 19,
        FrequencyKeyword = 1 << 20,
        BasisKeyword = 1 << 21,
        ColumnRefFromArg = 1 << 22,
        Any = (1 << 23) - 1
    }

    /// <summary>What a function returns.</summary>
    public enum ReturnValue
    {
        Variant,
        Numeric,
        String,
        Date,
        Boolean,
        Table,
        Void
    }

    public static class ParamTypeExtensions
    {
        public static bool HasAnyFlag(this ParamType value, ParamType mask) => (value & mask) != 0;
        public static bool HasAllFlags(this ParamType value, ParamType mask) => (value & mask) == mask;
        /// <summary>True when the value has flags and all of them are within the mask.</summary>
        public static bool HasAnyFlagX(this ParamType value, ParamType mask) => value != 0 && (value & ~mask) == 0;
    }

    public class ParameterMetadata
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public ParamType Type { get; set; }
        public bool Optional { get; set; }
        public bool Repeatable { get; set; }
        public bool Iterator { get; set; }
        public bool RowContext { get; set; }
    }

    /// <summary>A run of parameters that may repeat or be left out together.</summary>
    public class ParameterGroupMetadata
    {
        public ParameterMetadata[] Parameters { get; set; }
        public bool Repeatable { get; set; }
        public bool Optional { get; set; }
    }

    public class FunctionAttributes
    {
        public bool ContextTransition { get; set; }
    }

    public class FunctionMetadata
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public int Token { get; set; }
        public ReturnValue Returns { get; set; }
        public ParameterMetadata[] Parameters { get; set; } = new ParameterMetadata[0];
        public IReadOnlyList<ParameterGroupMetadata> ParameterGroups { get; set; } = new ParameterGroupMetadata[0];
        public FunctionAttributes Attributes { get; set; } = new FunctionAttributes();
        public bool NotRecommended { get; set; }
        public bool Deprecated { get; set; }
        public int AsVersion { get; set; }
        public bool HasRepeatableParameters => Array.Exists(Parameters, p => p.Repeatable);
    }
}
