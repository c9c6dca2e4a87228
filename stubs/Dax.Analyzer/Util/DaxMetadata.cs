// Part of the replacement for the DAX analyzer library, written from its callers: the function catalogue.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dax.Analyzer.Parser;
using Newtonsoft.Json.Linq;

namespace Dax.Analyzer.Util
{
    /// <summary>
    /// The DAX function catalogue, loaded once from the embedded DaxFunctions.json.
    /// </summary>
    /// <remarks>
    /// Each entry: n name, r return kind (v variant, n numeric, s text, d date, b boolean, t table,
    /// 0 none), d description, p parameters as [name, type letters, flags, description?] (flags:
    /// o optional, r repeatable, i iterator, w row context), g groups as [first, count, flags],
    /// f function flags (c context transition, n not recommended, x deprecated, A aggregator,
    /// F filter), v the engine version that introduced it.
    /// </remarks>
    public static class DaxMetadata
    {
        private static readonly Lazy<Dictionary<int, FunctionMetadata>> catalogue = new Lazy<Dictionary<int, FunctionMetadata>>(Load);
        private static readonly Lazy<Dictionary<(string, string), ParamType>> parameterTypes = new Lazy<Dictionary<(string, string), ParamType>>(() =>
        {
            var map = new Dictionary<(string, string), ParamType>();
            foreach (var f in Functions.Values)
            {
                foreach (var p in f.Parameters)
                {
                    map[(f.Name, p.Name)] = map.TryGetValue((f.Name, p.Name), out var t) ? t | p.Type : p.Type;
                }
            }
            return map;
        });
        private static readonly HashSet<int> aggregators = new HashSet<int>();
        private static readonly HashSet<int> filterFunctions = new HashSet<int>();

        private static readonly Dictionary<char, ParamType> typeLetters = new Dictionary<char, ParamType> {
            { 'e', ParamType.Expression }, { 'n', ParamType.Numeric }, { 's', ParamType.String }, { 'd', ParamType.DateTime | ParamType.Date },
            { 't', ParamType.TableExpression }, { 'f', ParamType.FilterExpression }, { 'S', ParamType.SetDef }, { 'u', ParamType.UndefinedKeyword },
            { 'D', ParamType.DateTimeColumnRef }, { 'N', ParamType.NumericColumnRef }, { 'c', ParamType.ColumnRef }, { 'T', ParamType.TableRef },
            { 'm', ParamType.MeasureRef }, { 'o', ParamType.OrderKeyword }, { 'k', ParamType.TiesKeyword }, { 'p', ParamType.PathItemTypeKeyword },
            { 'i', ParamType.IntervalKeyword }, { 'y', ParamType.DataTypeKeyword }, { 'x', ParamType.DirectionKeyword }, { 'l', ParamType.LogicalKeyword },
            { 'q', ParamType.FrequencyKeyword }, { 'b', ParamType.BasisKeyword }, { 'a', ParamType.ColumnRefFromArg }, { 'A', ParamType.Any } };

        private static readonly Dictionary<char, ReturnValue> returnLetters = new Dictionary<char, ReturnValue> {
            { 'v', ReturnValue.Variant }, { 'n', ReturnValue.Numeric }, { 's', ReturnValue.String }, { 'd', ReturnValue.Date },
            { 'b', ReturnValue.Boolean }, { 't', ReturnValue.Table }, { '0', ReturnValue.Void } };

        /// <summary>Functions keyed by their token type (<see cref="FunctionMetadata.Token"/>).</summary>
        public static IReadOnlyDictionary<int, FunctionMetadata> Functions => catalogue.Value;

        /// <summary>(function name, parameter name) to the parameter's accepted types, for every parameter.</summary>
        public static IReadOnlyDictionary<(string fn, string param), ParamType> ParameterNameToTypeMap => parameterTypes.Value;

        /// <summary>Loads the catalogue; safe to call any number of times from any thread.</summary>
        public static void Init() => _ = parameterTypes.Value;

        public static bool IsAggregator(int tokenType) => Functions.Count > 0 && aggregators.Contains(tokenType);
        public static bool IsFilterFunction(FunctionMetadata f) => filterFunctions.Contains(f.Token);
        /// <summary>Scalar functions, usable in a scalar filter predicate.</summary>
        public static bool AllowedInScalarPredicate(FunctionMetadata f) => f.Returns != ReturnValue.Table && f.Returns != ReturnValue.Void;
        public static bool ReturnsNumeric(FunctionMetadata f) => f.Returns == ReturnValue.Numeric || f.Returns == ReturnValue.Boolean || f.Returns == ReturnValue.Variant;
        public static bool ReturnsDate(FunctionMetadata f) => f.Returns == ReturnValue.Date || f.Returns == ReturnValue.Variant;
        public static bool ReturnsText(FunctionMetadata f) => f.Returns == ReturnValue.String || f.Returns == ReturnValue.Variant;
        public static bool ReturnsTable(FunctionMetadata f) => f.Returns == ReturnValue.Table;

        /// <summary>A name made of letters, digits and underscores, not starting with a digit and not a DAX word.</summary>
        public static bool IsValidUnquotedTableName(string name) =>
            !string.IsNullOrEmpty(name) && !char.IsDigit(name[0]) && name.All(c => char.IsLetterOrDigit(c) || c == '_') &&
            !DaxLexer.Words.ContainsKey(name.ToUpperInvariant());

        private static Dictionary<int, FunctionMetadata> Load()
        {
            JArray entries;
            using (var stream = typeof(DaxMetadata).Assembly.GetManifestResourceStream("Dax.Analyzer.DaxFunctions.json"))
            using (var reader = new StreamReader(stream))
            {
                entries = JArray.Parse(reader.ReadToEnd());
            }
            var functions = new Dictionary<int, FunctionMetadata>();
            foreach (JObject e in entries)
            {
                var name = (string)e["n"];
                var flags = (string)e["f"] ?? "";
                var parameters = (e["p"] ?? new JArray()).Select(p => new ParameterMetadata
                {
                    Name = (string)p[0],
                    Type = ((string)p[1]).Aggregate(ParamType.None, (t, c) => t | typeLetters[c]),
                    Optional = ((string)p.ElementAtOrDefault(2) ?? "").Contains('o'),
                    Repeatable = ((string)p.ElementAtOrDefault(2) ?? "").Contains('r'),
                    Iterator = ((string)p.ElementAtOrDefault(2) ?? "").Contains('i'),
                    RowContext = ((string)p.ElementAtOrDefault(2) ?? "").Contains('w'),
                    Description = (string)p.ElementAtOrDefault(3)
                }).ToArray();
                foreach (var p in parameters.Where(p => p.Description == null))
                {
                    p.Description = DescribeType(p.Type);
                }
                var f = new FunctionMetadata
                {
                    Name = name,
                    Token = DaxLexer.Words[name],
                    Description = (string)e["d"],
                    Returns = returnLetters[((string)e["r"])[0]],
                    Parameters = parameters,
                    ParameterGroups = (e["g"] ?? new JArray()).Select(g => new ParameterGroupMetadata
                    {
                        Parameters = parameters.Skip((int)g[0]).Take((int)g[1]).ToArray(),
                        Repeatable = ((string)g.ElementAtOrDefault(2) ?? "").Contains('r'),
                        Optional = ((string)g.ElementAtOrDefault(2) ?? "").Contains('o')
                    }).ToArray(),
                    Attributes = new FunctionAttributes { ContextTransition = flags.Contains('c') },
                    NotRecommended = flags.Contains('n'),
                    Deprecated = flags.Contains('x'),
                    AsVersion = (int?)e["v"] ?? 0
                };
                functions[f.Token] = f;
                if (flags.Contains('A')) aggregators.Add(f.Token);
                if (flags.Contains('F')) filterFunctions.Add(f.Token);
            }
            return functions;
        }

        /// <summary>Default parameter description, from the parameter's type.</summary>
        private static string DescribeType(ParamType type)
        {
            if (type.HasAnyFlag(ParamType.FilterExpression)) return "A filter: a boolean condition or a table of values.";
            if (type.HasAnyFlag(ParamType.TableExpression)) return "A table, or an expression that returns one.";
            if (type.HasAnyFlag(ParamType.ColumnRef | ParamType.NumericColumnRef | ParamType.DateTimeColumnRef | ParamType.ColumnRefFromArg)) return "A column reference.";
            if (type.HasAnyFlag(ParamType.TableRef)) return "A table reference.";
            if (type.HasAnyFlag(ParamType.SetDef)) return "The name of a new column, as a string.";
            if (type.HasAnyFlag(ParamType.OrderKeyword)) return "ASC or DESC.";
            if (type == ParamType.Numeric) return "A number.";
            if (type == ParamType.String) return "A text value.";
            if (type.HasAllFlags(ParamType.Expression)) return "A scalar expression.";
            if (type.HasAnyFlag(ParamType.DateTime)) return "A date.";
            return "A keyword.";
        }
    }
}
