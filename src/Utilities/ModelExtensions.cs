/*
 * Extension methods that flatten a tabular Model's tables into single sequences of measures or
 * columns. The column variants drop row-number columns, and two of them further split columns by
 * whether BinaryNodeHelper.IsDateOrNumeric accepts the data type.
 */
using Microsoft.AnalysisServices.Tabular;
using System;
using System.Collections.Generic;
using System.Linq;

using Dax.Analyzer.Ast;


using Antlr4.Runtime;

namespace DaxscillaEditor.Utilities
{
    static class ModelExtensions
    {
        /// <summary>
        /// Results are lazy, so each enumeration walks the model's tables again.
        /// </summary>
        public static IEnumerable<Measure> Measures(this Model model) { return model.Tables.SelectMany(t => t.Measures); }
        public static IEnumerable<Column> Columns(this Model model) { return model.Tables.SelectMany(t => t.Columns).Where(c => c.Type != ColumnType.RowNumber); }
        public static IEnumerable<Column> NumericColumns(this Model model) { return model.Tables.SelectMany(t => t.Columns).Where(c => c.Type != ColumnType.RowNumber && BinaryNodeHelper.IsDateOrNumeric(c.DataType) ); }
        public static IEnumerable<Column> NonNumericColumns(this Model model) { return model.Tables.SelectMany(t => t.Columns).Where(c => c.Type != ColumnType.RowNumber && !BinaryNodeHelper.IsDateOrNumeric(c.DataType)); }
    }
}
