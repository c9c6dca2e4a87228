/*
 * Holds fixed completion entries for query and statement keywords, keyed by lexer token type, and
 * builds other keyword entries on request. GetKeywordItem with a token type returns the stored
 * entry after setting its priority, while the text overload creates a new entry on each call.
 */
namespace DaxscillaEditor.Features.AutoComplete
{
    using Antlr4.Runtime;
    using Dax.Analyzer.Parser;
    using System.Collections.Generic;

    #region FixedAutoCompleteItems
    internal static class FixedAutoCompleteItems
    {
        /// <summary>
        /// Keys are DaxLexer token types.
        /// Lookup throws KeyNotFoundException for any type not listed here.
        /// </summary>
        private static readonly Dictionary<int, AutoCompleteItem> Statements = new Dictionary<int, AutoCompleteItem> {
            { DaxLexer.EVALUATE, new AutoCompleteItem() { DisplayText = "EVALUATE", ReplaceText="EVALUATE", OrderText="EVALUATE", ItemType=AutoCompleteItemType.Keyword, Priority=-5, TooltipTitle="Evaluate a DAX table expression", TooltipDescription="Evaluate a DAX table expression and return it as a result to the client" } },
            { DaxLexer.VAR, new AutoCompleteItem() { DisplayText = "VAR", ReplaceText="VAR", OrderText="VAR", ItemType=AutoCompleteItemType.Keyword, Priority=-5, TooltipTitle="Define a variable", TooltipDescription="Define a variable that can be consumed in following expressions" } },
            { DaxLexer.DEFINE, new AutoCompleteItem() { DisplayText = "DEFINE", ReplaceText="DEFINE", OrderText="DEFINE", ItemType=AutoCompleteItemType.Keyword, Priority=-5, TooltipTitle="Define query-scoped measures or variables", TooltipDescription="The optional DEFINE keyword defines entities that exist only for the duration of the query. Definitions are valid for all following EVALUATE statements." } },
            { DaxLexer.MEASURE, new AutoCompleteItem() { DisplayText="MEASURE", ReplaceText="MEASURE", OrderText="MEASURE", ItemType=AutoCompleteItemType.Keyword, Priority=20, TooltipTitle="Define query-scoped measure", TooltipDescription="Used in the DEFINE section to define a query-scoped measure that can be referenced in the following EVALUATE statements." }},
            { DaxLexer.COLUMN, new AutoCompleteItem() { DisplayText="COLUMN", ReplaceText="COLUMN", OrderText="COLUMN", ItemType=AutoCompleteItemType.Keyword, Priority=20, TooltipTitle="Define query-scoped column" , TooltipDescription="Used in the DEFINE section to define a query-scoped column that can be referenced in the following EVALUATE statements."}},
            { DaxLexer.TABLE, new AutoCompleteItem() { DisplayText="TABLE", ReplaceText="TABLE 'New Table' = ", OrderText="TABLE", ItemType=AutoCompleteItemType.Keyword, Priority=20, TooltipTitle="Define query-scoped table", TooltipDescription="Used in the DEFINE section to define a query-scoped table that can be referenced in the following EVALUATE statements.", AfterInsertionAnchor = -13, AfterInsertionCaret = -4}},
            { DaxLexer.RETURN, new AutoCompleteItem() { DisplayText = "RETURN", ReplaceText="RETURN", OrderText="RETURN", ItemType=AutoCompleteItemType.Keyword, Priority=-5, TooltipTitle="The RETURN keyword consumes variables defined in previous VAR statements.", TooltipDescription="When defining variables within a DAX expression, the RETURN keyword must be specified after the variable declarations." } },
            { DaxLexer.ORDER, new AutoCompleteItem() { DisplayText = "ORDER BY", ReplaceText="ORDER BY", OrderText="ORDER BY", ItemType=AutoCompleteItemType.Keyword, Priority=20, TooltipTitle="Optional keyword to specify a sort order for an EVALUATE expression" , TooltipDescription="The optional ORDER BY keyword defines one or more expressions used to sort query results. Any expression that can be evaluated for each row of the result is valid."} },
            { DaxLexer.START, new AutoCompleteItem() { DisplayText = "START AT", ReplaceText="START AT", OrderText="START AT", ItemType=AutoCompleteItemType.Keyword, Priority=20, TooltipTitle="Optional keyword used inside ORDER BY to define the value at which the query result begins" , TooltipDescription="START AT arguments have a one-to-one correspondence with the columns in the ORDER BY clause. There can be as many arguments in the START AT clause as there are in the ORDER BY clause, but not more. The first argument in the START AT defines the starting value in column 1 of the ORDER BY columns. The second argument in the START AT defines the starting value in column 2 of the ORDER BY columns within the rows that meet the first value for column 1."} }
        };

        /// <summary>
        /// Returns the stored instance itself, not a copy. The priority written here stays on that
        /// shared object, and every other holder of it sees that value until the next lookup sets
        /// another.
        /// </summary>
        public static AutoCompleteItem GetKeywordItem(int keywordTokenType, int priority)
        {
            var item = Statements[keywordTokenType];
            item.Priority = priority;
            return item;
        }

        /// <summary>
        /// Builds a fresh item on each call, with OrderText equal to the display text rather than
        /// replaceText, so nothing is shared between callers.
        /// </summary>
        public static AutoCompleteItem GetKeywordItem(string text, string replaceText, int priority)
        {
            return new AutoCompleteItem()
            {
                DisplayText = text,
                ReplaceText = replaceText,
                OrderText = text,
                ItemType = AutoCompleteItemType.Keyword,
                Priority = priority
            };
        }
    }

    #endregion FixedAutoCompleteItems
}
