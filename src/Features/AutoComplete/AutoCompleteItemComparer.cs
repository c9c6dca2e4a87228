/*
 * Orders autocomplete items for display. Items are first split by whether letter highlighting
 * applies to their current filter, then ranked by priority and ordinal text. Letter-highlighted
 * items are also ranked by first-letters-only matches and by the index of their first hit.
 * Instance is a shared, stateless comparer.
 */
using DaxscillaEditor.Features.AutoComplete;
using System;
using System.Collections.Generic;

namespace DaxscillaEditor.Features.AutoComplete
{
    public class AutoCompleteItemComparer : IComparer<AutoCompleteItem>
    {
        public static AutoCompleteItemComparer Instance { get; } = new AutoCompleteItemComparer();
        public int Compare(AutoCompleteItem item1, AutoCompleteItem item2)
        {
            int result;
            var filter1Details = item1.CurrentFilterDetails;
            var filter2Details = item2.CurrentFilterDetails;

            // bool.CompareTo puts false before true, so items without letter highlight sort ahead
            // of highlighted ones.
            result = filter1Details.IsLetterHighlight.CompareTo(filter2Details.IsLetterHighlight);
            if (result != 0)
                return result;

            if (filter1Details.IsLetterHighlight)
            {
                // First letters first
                result = filter2Details.IsLetterHighlightFirstLettersOnly.CompareTo(filter1Details.IsLetterHighlightFirstLettersOnly);
                // The operands above are swapped, so first-letters-only matches come before other
                // highlighted items.
                if (result != 0)
                    return result;

                // Then compare priority
                result = item1.Priority.CompareTo(item2.Priority);
                if (result != 0)
                    return result;

                // Then compare index of first found letter
                result = filter1Details.LetterHighlightFirstHit.CompareTo(filter2Details.LetterHighlightFirstHit);
                // A lower first-hit index ranks earlier: a hit at 0 beats one at 3.
                if (result != 0)
                    return result;

                // Finally compare alphabetically
                result = string.Compare(item1.OrderText, item2.OrderText, StringComparison.Ordinal);
                // Ordinal order compares code units, so "Zeta" sorts before "alpha".
                if (result != 0)
                    return result;

                return 0;
            }
            else
            {
                // Compare priority
                result = item1.Priority.CompareTo(item2.Priority);
                if (result != 0)
                    return result;

                // Finally compare alphabetically
                result = string.Compare(item1.OrderText, item2.OrderText, StringComparison.Ordinal);
                if (result != 0)
                    return result;

                return 0;
            }
        }
    }
}
