/*
 * Extension method that removes every list item matching the filter in place, walking from the end
 * so removals never shift unvisited indexes.
 */
using System;
using System.Collections.Generic;

namespace TelriNia.Xrm.PowerPack.PowerViewConfiguration
{
    public static class Helper
    {
        public static void RemoveAll<T>(this List<T> list, Func<T, bool> filter)
        {
            for (int i = list.Count - 1; i >= 0; i--)
            {
                if (filter(list[i]))
                {
                    list.RemoveAt(i);
                }
            }
        }
    }
}
