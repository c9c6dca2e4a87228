// Part of the replacement for the DAX analyzer library, written from its callers: name comparison and list helpers.
using System;
using System.Collections.Generic;

namespace Dax.Analyzer.Util
{
    public static class DaxObjectNameComparison
    {
        /// <summary>DAX object names compare case-insensitively.</summary>
        public static bool EqualsI(this string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    public static class ReadOnlyListExtensions
    {
        /// <summary>Index of the first item matching the predicate, -1 when none does.</summary>
        public static int FirstIndexOf<T>(this IReadOnlyList<T> list, Func<T, bool> predicate)
        {
            for (var i = 0; i < list.Count; i++)
            {
                if (predicate(list[i]))
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
