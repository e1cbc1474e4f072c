/*
 * Keeps, for each key, a registered order of values, with one static dictionary per closed generic
 * TKey and TValue pair. The non-generic class only forwards to the generic one. A key that was
 * never registered falls back to every value that EnumEx.GetValues gives for TValue.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Quanotra.Xml.Linq
{
    public static class XTagOrdering
    {
        public static void Register<TKey, TValue>(TKey key, params TValue[] orderedValues)
            where TKey : struct
            where TValue : struct
        {
            XTagOrdering<TKey, TValue>.Register(key, orderedValues);
        }


        public static IEnumerable<TValue> GetOrderedValues<TKey, TValue>(TKey key)
            where TKey : struct
            where TValue : struct
        {
            return XTagOrdering<TKey, TValue>.GetOrderedValues(key);
        }
    }


    public static class XTagOrdering<TKey, TValue>
        where TKey : struct
        where TValue : struct
    {
        public static void Register(TKey key, params TValue[] orderedValues)
        {
            // TryAdd keeps the first registration for a key and silently ignores later ones; the
            // caller's array is stored by reference.
            XTagOrdering<TKey, TValue>.table.TryAdd(key, orderedValues);
        }


        public static IEnumerable<TValue> GetOrderedValues(TKey key)
        {
            TValue[] orderedValues;
            if (XTagOrdering<TKey, TValue>.table.TryGetValue(key, out orderedValues))
            {
                return orderedValues;
            }
            return EnumEx.GetValues<TValue>();
        }


        /// <summary>
        /// ConcurrentDictionary lets registration and lookup run from several threads at once.
        /// </summary>
        private readonly static ConcurrentDictionary<TKey, TValue[]> table =
            new ConcurrentDictionary<TKey, TValue[]>();
    }
}
