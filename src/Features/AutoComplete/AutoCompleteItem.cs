/*
 * Defines the entries offered in the completion list: display, replacement, tooltip and ordering
 * text, a priority, a type and an optional Insertion delegate. An entry's visibility comes from
 * the filter match currently stored on it. Keyword factory methods build plain keyword entries,
 * and static lists group fixed choices for particular function arguments. The lists and their
 * items are single static instances, so state stored on an item, such as its filter details, is
 * seen by every user of that list.
 */
using Dax.Analyzer.Mashup;
using System;
using System.Collections.Generic;

namespace DaxscillaEditor.Features.AutoComplete
{
    /// <summary>
    /// Result type of an Insertion delegate: the text to insert plus anchor and caret values for
    /// after the insertion.
    /// </summary>
    public class AutoCompleteInsertionDetails
    {
        public string ReplaceText { get; set; }

        public int AfterInsertionAnchor { get; set; }

        public int AfterInsertionCaret { get; set; }
    }

    public class AutoCompleteItem
    {
        public string DisplayText { get; internal set; }
        public string AdditionalDisplayText { get; internal set; }
        public string ReplaceText { get; internal set; }
        public Func<AutoCompleteItem, AutoCompleteInsertionDetails> Insertion { get; internal set; }
        public string TooltipTitle { get; internal set; }
        public string TooltipDescription { get; internal set; }
        public string OrderText { get; internal set; }
        public int Priority { get; internal set; }
        public AutoCompleteItemType ItemType { get; internal set; }
        public object Tag { get; internal set; }
        public bool DefaultSelect { get; internal set; }

        /// <summary>
        /// Delegates to CurrentFilterDetails, which starts as Visible, so a new item shows until a
        /// Hidden value or any value with a negative Range1Start is stored.
        /// </summary>
        public bool IsVisible
        {
            get
            {
                return this.CurrentFilterDetails.IsVisible;
            }
        }

        public FilterMatchDetails CurrentFilterDetails
        {
            get;
            internal set;
        } = FilterMatchDetails.Visible;

        public int AfterInsertionAnchor
        {
            get;
            internal set;
        }

        public int AfterInsertionCaret
        {
            get;
            internal set;
        }

        /// <summary>
        /// Uses one word for display, replacement and ordering text; every keyword built here gets
        /// Priority 0.
        /// </summary>
        internal static AutoCompleteItem Keyword(string word)
        {
            return new AutoCompleteItem()
            {
                DisplayText = word,
                ReplaceText = word,
                OrderText = word,
                ItemType = AutoCompleteItemType.Keyword,
                Priority = 0
            };
        }

        /// <summary>
        /// orderText falls back to replaceText, not displayText, so the Basis entries get the order
        /// text '0' through '4'.
        /// </summary>
        internal static AutoCompleteItem Keyword(string replaceText, string displayText, string orderText = null)
        {
            return new AutoCompleteItem()
            {
                DisplayText = displayText,
                ReplaceText = replaceText,
                OrderText = orderText ?? replaceText,
                ItemType = AutoCompleteItemType.Keyword,
                Priority = 0
            };
        }

        #region Keyword Lists

        /// <summary>
        /// Order keys are zero-padded. As strings, '12' comes before '4', while '04' comes before
        /// '12'.
        /// </summary>
        internal static readonly List<AutoCompleteItem> FrequencyKeywords = new List<AutoCompleteItem> 
        {
            Keyword("1", "Annual (1)", "01"),
            Keyword("2", "Semiannual (2)", "02"),
            Keyword("4", "Quarterly (4)", "04"),
            Keyword("12", "Monthly (12)", "12")
        };
        internal static readonly List<AutoCompleteItem> Basis = new List<AutoCompleteItem> 
        {
            Keyword("0", "US (NASD) 30/360 (0)"),
            Keyword("1", "Actual/actual (1)"),
            Keyword("2", "Actual/360 (2)"),
            Keyword("3", "Actual/365 (3)"),
            Keyword("4", "European 30/360 (4)"),
        };
        internal static readonly List<AutoCompleteItem> OrderKeywords = new List<AutoCompleteItem> 
        {
            Keyword("ASC", "Asc"),
            Keyword("DESC", "Desc")
        };
        internal static readonly List<AutoCompleteItem> TiesKeywords = new List<AutoCompleteItem> 
        {
            Keyword("DENSE", "Dense"),
            Keyword("SKIP", "Skip")
        };

        internal static readonly List<AutoCompleteItem> PathItemTypeKeywords = new List<AutoCompleteItem> 
        {
            Keyword("TEXT", "Text"),
            Keyword("INTEGER", "Integer")
        };

        internal static readonly List<AutoCompleteItem> CrossFilterDirectionKeywords = new List<AutoCompleteItem> 
        {
            Keyword("ONEWAY", "OneWay"),
            Keyword("BOTH", "Both"),
            Keyword("NONE", "None"),
        };

        /// <summary>
        /// Holds the same three entries as CrossFilterDirectionKeywords plus two built with the
        /// one-argument Keyword, so their display, replacement and order text are the same
        /// mixed-case word.
        /// </summary>
        internal static readonly List<AutoCompleteItem> CrossFilterDirectionKeywordsDirectional = new List<AutoCompleteItem> 
        {
            Keyword("ONEWAY", "OneWay"),
            Keyword("BOTH", "Both"),
            Keyword("NONE", "None"),
            Keyword("OneWay_RightFiltersLeft"),
                Keyword("OneWay_LeftFiltersRight")
        };

        internal static readonly List<AutoCompleteItem> LogicalKeywords = new List<AutoCompleteItem> 
        {
            Keyword("TRUE", "True"),
            Keyword("FALSE", "False")
        };

        internal static readonly List<AutoCompleteItem> PathTypeKeywords = new List<AutoCompleteItem> 
        {
            Keyword("TEXT", "Text"),
            Keyword("INTEGER", "Integer")
        };

        internal static readonly List<AutoCompleteItem> DataTypeKeywords = new List<AutoCompleteItem> 
        {
            Keyword("INTEGER", "Integer"),
            Keyword("DOUBLE", "Double"),
            Keyword("STRING", "String"),
            Keyword("BOOLEAN", "Boolean"),
            Keyword("CURRENCY", "Currency"),
            Keyword("DATETIME", "DateTime")
        };
        internal static readonly List<AutoCompleteItem> TimeIntervalKeywords = new List<AutoCompleteItem> 
        {
            Keyword("DAY", "Day"),
            Keyword("WEEK", "Week"),
            Keyword("MONTH", "Month"),
            Keyword("QUARTER", "Quarter"),
            Keyword("YEAR", "Year"),
            Keyword("SECOND", "Second"),
            Keyword("MINUTE", "Minute"),
            Keyword("HOUR", "Hour")
        };
        /// <summary>
        /// Holds the TimeIntervalKeywords entries without SECOND, MINUTE and HOUR.
        /// </summary>
        internal static readonly List<AutoCompleteItem> DateIntervalKeywords = new List<AutoCompleteItem> 
        {
            Keyword("DAY", "Day"),
            Keyword("WEEK", "Week"),
            Keyword("MONTH", "Month"),
            Keyword("QUARTER", "Quarter"),
            Keyword("YEAR", "Year")
        };

        #endregion Keyword Lists

    }
}
