// Part of the replacement for the DAX analyzer library, written from its callers: engine capabilities the editor adapts to.
namespace Dax.Analyzer
{
    public class SemanticEngineFeatures
    {
        /// <summary>CALCULATE filter arguments may be measures or aggregations.</summary>
        public bool AllowCalculateShortcutMeasuresAndAggFunctions { get; set; } = true;
        /// <summary>CROSSFILTER accepts the one-way left/right directions.</summary>
        public bool AllowDirectionalCrossFilter { get; set; } = true;
        /// <summary>Year-like engine level; functions and keywords introduced later are hidden.</summary>
        public int AsVersion { get; set; } = 2024;
    }
}
