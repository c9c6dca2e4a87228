/*
 * Decides which completion items stay visible for the typed filter, where each one's match is
 * highlighted, and which row the popup preselects. FilterItems calls FilterItem on each source
 * object, which stores the result of GetHighlightRange on the item and keeps those reporting
 * visible, then sorts the survivors. GetHighlightRange tries bracket, table and column cases, then
 * a plain substring search, then letter matching, depending on the filter mode.
 * GetDefaultSelection walks the list separately, preferring the lowest Priority and, when asked,
 * the highest usage score from AutoCompleteManager's session map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DaxscillaEditor.Features.AutoComplete;

namespace DaxscillaEditor.PopupControl
{
    public static class AutoCompletePopupHelper
    {
        /// <summary>
        /// Scores are keyed by display text, so items that share a display text share a score; an
        /// item never recorded scores 0.
        /// </summary>
        private static int GetItemScore(AutoCompleteItem item)
        {
            int score;
            if (AutoCompleteManager.sessionItemScoreMap.TryGetValue(item.DisplayText, out score))
                return score;
            return 0;
        }

        /// <summary>
        /// Among eligible items, a lower Priority wins first. An item whose score beats every score
        /// seen so far also wins if its Priority equals the lowest seen. With usage off every score
        /// is 0, so the earliest item of lowest Priority is chosen. A leading "[" is dropped, so
        /// "[am" is matched as "am".
        /// </summary>
        public static int GetDefaultSelection(IEnumerable<AutoCompleteItem> items, string filterString, bool preselectFromUsage)
        {
            if (filterString.StartsWith("["))
                filterString = filterString.Substring(1);

            int defaultSelection = -1;
            int maxScore = -1;
            int minPriority = Int32.MaxValue;

            if (String.IsNullOrEmpty(filterString))
            {
                // With no filter, if any item is flagged DefaultSelect only flagged items are
                // eligible; otherwise every item is.
                bool hasPreselect = items.Any(item => item.DefaultSelect);

                int itemIndex = -1;
                foreach (var item in items)
                {
                    itemIndex++;
                    if (!hasPreselect || item.DefaultSelect)
                    {
                        int score = preselectFromUsage ? GetItemScore(item) : 0;

                        if (item.Priority < minPriority)
                        {
                            defaultSelection = itemIndex;
                            minPriority = item.Priority;
                        }

                        // By this point minPriority is at most item.Priority, so this passes only
                        // for items at the lowest Priority seen. Example with usage on, priorities
                        // 1,1 and scores 0,3: item 0 is taken on priority and sets maxScore to 0,
                        // then item 1 is taken because 3 > 0.
                        if (score > maxScore && item.Priority <= minPriority)
                        {
                            defaultSelection = itemIndex;
                            maxScore = score;
                        }
                    }
                }
            }
            else
            {
                int itemIndex = -1;
                foreach (var item in items)
                {
                    itemIndex++;
                    if (item.ItemType == AutoCompleteItemType.Column || item.ItemType == AutoCompleteItemType.Measure)
                    {
                        // Columns and measures match when the filter begins right after the first
                        // "[": for "Sales[Amount]" and "am", the bracket is at 5 and the search
                        // from 5 finds "am" at 6, which is 5 + 1.
                        int bracketIndex = item.DisplayText.IndexOf("[");
                        if (item.DisplayText.IndexOf(filterString, bracketIndex, StringComparison.OrdinalIgnoreCase) == bracketIndex + 1)
                        {
                            int score = preselectFromUsage ? GetItemScore(item) : 0;

                            if (item.Priority < minPriority)
                            {
                                defaultSelection = itemIndex;
                                minPriority = item.Priority;
                            }

                            if (score > maxScore && item.Priority <= minPriority)
                            {
                                defaultSelection = itemIndex;
                                maxScore = score;
                                minPriority = item.Priority;
                            }
                        }
                    }
                    // Allow selecting items by their filter text
                    else if (item.DisplayText.StartsWith(filterString, StringComparison.OrdinalIgnoreCase))
                    {
                        int score = preselectFromUsage ? GetItemScore(item) : 0;

                        if (item.Priority < minPriority)
                        {
                            defaultSelection = itemIndex;
                            minPriority = item.Priority;
                        }

                        if (score > maxScore && item.Priority <= minPriority)
                        {
                            defaultSelection = itemIndex;
                            maxScore = score;
                            minPriority = item.Priority;
                        }
                    }
                }
            }

            // -1 means nothing was eligible or matched, including an empty list, and the first row
            // is selected instead.
            return Math.Max(0, defaultSelection);
        }
        /// <summary>
        /// Measures are searched over their whole display text, columns only after the first "["
        /// (from 0 when there is none), and other item types give -1.
        /// </summary>
        private static int IndexOfFilterStringColumnOrMeasure(AutoCompleteItem item, string filterString)
        {
            if (item.ItemType == AutoCompleteItemType.Measure)
                return item.DisplayText.IndexOf(filterString, StringComparison.OrdinalIgnoreCase);
            else if (item.ItemType == AutoCompleteItemType.Column)
            {
                int bracketIndex = item.DisplayText.IndexOf("[");
                return item.DisplayText.IndexOf(filterString, bracketIndex + 1, StringComparison.OrdinalIgnoreCase);
            }

            return -1;
        }

        public static void UpdateHighlightRange(AutoCompleteItem item, string filterString, Configuration.AutoCompleteFilterMode filterMode)
        {
            item.CurrentFilterDetails = GetHighlightRange(item, filterString, filterMode);
        }

        /// <summary>
        /// The checks run in order and the first that applies decides, always ignoring case. A
        /// column filter containing "[" whose table part is not found before the bracket falls
        /// through to the general search.
        /// </summary>
        private static FilterMatchDetails GetHighlightRange(AutoCompleteItem item, string filterString, Configuration.AutoCompleteFilterMode filterMode)
        {
            // {[, '[

            if (filterString.StartsWith("["))
            {
                return new FilterMatchDetails(
                    IndexOfFilterStringColumnOrMeasure(item, filterString.Substring(1))
                    , filterString.Length - 1);
            }
            else if (String.IsNullOrEmpty(filterString))
            {
                return FilterMatchDetails.Visible;
            }
            else if (item.ItemType == AutoCompleteItemType.Table && filterString.StartsWith("'"))
            {
                // Every quote is removed, not only the leading one, so "'Sales'" is searched as
                // "Sales".
                filterString = filterString.Replace("'", "");
                return new FilterMatchDetails(item.DisplayText.IndexOf(filterString, StringComparison.OrdinalIgnoreCase), filterString.Length);
            }
            else if (item.ItemType == AutoCompleteItemType.Column)
            {
                int bracketIndex = item.DisplayText.IndexOf("[");
                // A quoted filter with no "[" is matched only against the text before the first
                // "[", so it cannot highlight inside the column name.
                if (filterString.StartsWith("'") && !filterString.Contains('['))
                {
                    filterString = filterString.Replace("'", "");
                    return new FilterMatchDetails(item.DisplayText.Substring(0, bracketIndex).IndexOf(filterString, StringComparison.OrdinalIgnoreCase), filterString.Length);
                }

                // The filter is split at its first "[" into a table part with quotes removed and a
                // column part. For display "Sales[Amount]" and filter "'Sal[Am", "Sal" is found at
                // 0, before the bracket at 5, and "Am" at 6, giving ranges (0,3) and (6,2). An
                // empty column part highlights only the table, and an unmatched column part hides
                // the item.
                if (filterString.Contains("["))
                {
                    var tableIdentifier = filterString.Substring(0, filterString.IndexOf("[")).Replace("'", "");
                    var columnIdentifier = filterString.Substring(filterString.IndexOf("[") + 1);

                    int tableIdentifierIndex = item.DisplayText.IndexOf(tableIdentifier, StringComparison.OrdinalIgnoreCase);
                    int columnIdentifierIndex = item.DisplayText.IndexOf(columnIdentifier, bracketIndex, StringComparison.OrdinalIgnoreCase);

                    if (tableIdentifierIndex >= 0 && tableIdentifierIndex < bracketIndex)
                    {
                        if (columnIdentifier == "")
                            return new FilterMatchDetails(tableIdentifierIndex, tableIdentifier.Length);
                        else if (columnIdentifierIndex >= 0 && columnIdentifierIndex >= bracketIndex)
                            return new FilterMatchDetails(tableIdentifierIndex, tableIdentifier.Length, columnIdentifierIndex, columnIdentifier.Length);
                        else return FilterMatchDetails.Hidden;
                    }
                }
            }

            // General case: the first case-insensitive occurrence of the whole filter anywhere in
            // the display text.
            int defIndex = item.DisplayText.IndexOf(filterString, StringComparison.OrdinalIgnoreCase);
            if (defIndex >= 0)
                return new FilterMatchDetails(defIndex, filterString.Length);

            // Letter matching is reached only by all-letter filters when the mode is not Contains;
            // ExactAndIncrementalLetter also allows letters that do not start a word.
            if (filterMode != Configuration.AutoCompleteFilterMode.Contains && filterString.All(c => Char.IsLetter(c)))
                return GetHighlightRangeIncrementalSearch(item, filterString, filterMode == Configuration.AutoCompleteFilterMode.ExactAndIncrementalLetter);

            return FilterMatchDetails.Hidden;
        }

        /// <summary>
        /// Matches filter letters in order against word starts, so "br" finds "Bike_Repair". With
        /// allowNonFirstLetter, the letters may otherwise fall anywhere, each after the one before.
        /// </summary>
        private static FilterMatchDetails GetHighlightRangeIncrementalSearch(AutoCompleteItem item, string filterString, bool allowNonFirstLetter)
        {
            int firstLetter = -1;
            bool firstLetterIsStart = true;

            int currentStringMatchIndex = 0;            

            // Exact matching
            for (int i = 0; i < item.DisplayText.Length; i++)
            {
                // The filter is non-empty here because an empty filter returns Visible earlier. A
                // filter letter counts only where it starts a word; other occurrences are skipped
                // and the scan goes on, so a full match in this pass always reports its first
                // letter as a word start.
                if (char.ToUpperInvariant(item.DisplayText[i]) == char.ToUpperInvariant(filterString[currentStringMatchIndex]))
                {
                    // If this is the first character (e.g. "b" [Bike]) or the previous is not a letter (e.g. "r" [Bike_Repair])
                    if (i == 0 || !Char.IsLetter(item.DisplayText[i - 1]))
                    {
                        if (firstLetter == -1)
                            firstLetter = i;

                        currentStringMatchIndex++;

                        // Full match found
                        if (currentStringMatchIndex >= filterString.Length)
                            return FilterMatchDetails.LetterHighlight(firstLetter, firstLetterIsStart);
                    }
                }
            }

            // Inexact matching (non-first character)
            if (allowNonFirstLetter)
            {
                // The whole filter is searched again from the start of the display text, and the
                // first hit is where that search finds the first letter.
                currentStringMatchIndex = 0;
                firstLetter = -1;
                foreach (var c in filterString)
                {
                    int letterIndex = item.DisplayText.IndexOf(c.ToString(), currentStringMatchIndex, StringComparison.OrdinalIgnoreCase);
                    if (letterIndex >= 0)
                    {
                        if (firstLetter == -1)
                            firstLetter = letterIndex;

                        // Each letter is searched from just past the previous hit, and the flag is
                        // cleared if any matched letter follows a letter. For "st" in
                        // "SalesAmount", the word-start pass fails, then S is found at 0 and t at
                        // 10 after "n", giving LetterHighlight(0, false).
                        if (letterIndex > 0 && Char.IsLetter(item.DisplayText[letterIndex - 1]))
                            firstLetterIsStart = false;

                        currentStringMatchIndex = letterIndex + 1;
                    }
                    else
                        return FilterMatchDetails.Hidden;
                }

                return FilterMatchDetails.LetterHighlight(firstLetter, firstLetterIsStart);
            }

            return FilterMatchDetails.Hidden;
        }

        /// <summary>
        /// Drops one leading "[" or "'" and turns "'[" into "[", so "'Sales'[Am" shows as
        /// "Sales[Am" and "[Am" shows as "Am"; other filters come back unchanged.
        /// </summary>
        public static string GetVisibleFilterString(string editorFilterString)
        {
            // '[, [
            if (editorFilterString.StartsWith("[") ||
                editorFilterString.StartsWith("'"))
                return editorFilterString.Substring(1).Replace("'[", "[");

            return editorFilterString;
        }

        /// <summary>
        /// Visibility is read from the details just stored on the item, so this call also changes
        /// the item's highlight.
        /// </summary>
        public static bool FilterItem(AutoCompleteItem item, string filterString, Configuration.AutoCompleteFilterMode filterMode)
        {
            UpdateHighlightRange(item, filterString, filterMode);
            return item.CurrentFilterDetails.IsVisible;
        }

        public static T[] FilterItems<T>(IEnumerable<T> sourceObjects, Func<T, AutoCompleteItem> itemSelector, Action<T, FilterMatchDetails> rangeApplier, string filterString, Configuration.AutoCompleteFilterMode filterMode)
        {
            // The filtered set is built into an array before ordering, so each kept item's details
            // are set before the comparer runs. OrderBy is stable, so items that compare equal
            // keep their source order.
            return sourceObjects
                .Where(i => FilterItem(itemSelector(i), filterString, filterMode))
                .ToArray()
                .OrderBy(itemSelector, AutoCompleteItemComparer.Instance)
                .ToArray();
        }
    }
}
