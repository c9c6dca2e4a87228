/*
 * Treats two autocomplete items as equal when their ReplaceText strings match exactly, case
 * included, so items that insert the same text count as duplicates.
 */
using DaxscillaEditor.Features.AutoComplete;
using System;
using System.Collections.Generic;

namespace DaxscillaEditor.Features.AutoComplete
{
    public class AutoCompleteItemTextComparer : IEqualityComparer<AutoCompleteItem>
    {
        public static AutoCompleteItemTextComparer Instance { get; } = new AutoCompleteItemTextComparer();
        public bool Equals(AutoCompleteItem x, AutoCompleteItem y)
        {
            return x.ReplaceText.Equals(y.ReplaceText);
        }
        public int GetHashCode(AutoCompleteItem obj)
        {
            // Hashes the same string that Equals compares, so equal items get equal hash codes.
            return obj.ReplaceText.GetHashCode();
        }
    }
}
