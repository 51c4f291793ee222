/*
 * Adds two small helpers: a dictionary lookup that falls back to the value type's default, and a
 * loop running an action on each item.
 */
using System;
using System.Collections.Generic;

namespace SytaRen.Extensions
{
    public static class CollectionExtensions
    {
        public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> collection, TKey key)
        {
            TValue value = default;
            // On a miss TryGetValue leaves value at default, so both returns give default.
            if (collection.TryGetValue(key, out value))
                return value;

            return value;
        }

        public static void Foreach<TValue>(this ICollection<TValue> collection, Action<TValue> action)
        {
            foreach (TValue item in collection)
            {
                action(item);
            }
        }
    }
}
