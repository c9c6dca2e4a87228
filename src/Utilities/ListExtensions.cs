/*
 * Generic helpers added as extension methods on List<T> and IEnumerable<T>.
 */
using System;
using System.Collections.Generic;

namespace DaxscillaEditor.Utilities
{
    public static class ListExtensions
    {
        /// <summary>
        /// With a single item the instance List&lt;T&gt;.Add wins overload resolution, so this runs
        /// only for zero, two or more items, or an array.
        /// </summary>
        public static void Add<T>(this List<T> list, params T[] values)
        {
            list.AddRange(values);
        }

        public static int FirstIndexOf<T>(this IEnumerable<T> list, Func<T, bool> predicate)
        {
            int index = 0;
            foreach (var elem in list)
            {
                if (predicate(elem))
                    return index;

                index++;
            }

            // -1 covers both an empty sequence and no match.
            return -1;
        }
    }
}
