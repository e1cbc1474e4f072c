/*
 * Adds lookup helpers to IDictionary that fall back to a factory or a default value when a key is
 * missing. It also adds one helper that inverts keys and values, and one that folds a
 * single-valued dictionary into a multi-valued one using GetOrAdd.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;

namespace Quanotra
{
    public static class DictionaryExtensions
    {
        public static TValue GetOrAdd<TKey, TValue>(this IDictionary<TKey, TValue> source, TKey key, Func<TKey, TValue> valueFactory, out bool created)
        {
            TValue value;

            if (source.TryGetValue(key, out value))
            {
                created = false;

                return value;
            }

            created = true;

            // The assignment both stores the factory's value and yields it, so the factory runs
            // only on a miss.
            return source[key] = valueFactory(key);
        }

        public static TValue GetOrAdd<TKey, TValue>(this IDictionary<TKey, TValue> source, TKey key, Func<TKey, TValue> valueFactory)
        {
            TValue value;

            if (source.TryGetValue(key, out value))
            {
                return value;
            }

            return source[key] = valueFactory(key);
        }

        /// <summary>
        /// Unlike GetOrAdd, the factory's result is returned but not stored.
        /// </summary>
        public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> source, TKey key, Func<TKey, TValue> defaultFactory)
        {
            TValue value;

            if (source.TryGetValue(key, out value))
            {
                return value;
            }

            return defaultFactory(key);
        }

        public static TValue TryGetValue<TKey, TValue>(this IDictionary<TKey, TValue> self, TKey key)
        {
            TValue value;
            if (self.TryGetValue(key, out value))
                return value;
            // A missing key yields default(TValue), such as null or 0, which cannot be told apart
            // from a stored default.
            return default(TValue);
        }

        public static IDictionary<TValue, TKey> Swap<TKey, TValue>(this IDictionary<TKey, TValue> source)
        {
            Contract.Requires(source != null);
            var target = new Dictionary<TValue, TKey>(source.Count);
            foreach (var key_value in source)
            {
                // Add throws ArgumentException when two keys share a value, as in {a:1, b:1}.
                target.Add(key_value.Value, key_value.Key);
            }
            return target;
        }

        public static IDictionary<TKey, ICollection<TValue>> Merge<TKey, TValue>(this IDictionary<TKey, ICollection<TValue>> self, IDictionary<TKey, TValue> value, Func<ICollection<TValue>> collectionFactory = null)
        {
            collectionFactory = collectionFactory ?? (() => new List<TValue>());
            // Each pair is appended to the collection under its key, and a collection is created
            // first if none exists. For example, self {x:[1]} merged with {x:2, y:3} gives
            // {x:[1,2], y:[3]}, and self is changed in place.
            value.ForEach(item => self.GetOrAdd(item.Key, _ => collectionFactory()).Add(item.Value));
            return self;
        }
    }
}
