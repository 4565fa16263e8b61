/*
 * Extension helpers for dictionaries and sequences: key lookups that treat a missing key as absent
 * instead of throwing, a pass-through that runs an action on each item as it is enumerated, and
 * merges that copy entries from several dictionaries into one, with later sources overwriting
 * earlier keys.
 */
namespace Tallavel.Agent.Common
{
    using System;
    using System.Collections.Generic;

    public static class CollectionExtensions
    {
        public static bool ContainsPopulatedKey(this Dictionary<string, string> self, string key)
        {
            return self.ContainsKey(key) && !String.IsNullOrEmpty(self[key]);
        }

        public static V ValueOrNull<K, V>(this Dictionary<K, V> self, K key) where V : class
        {
            if (!self.ContainsKey(key))
                return default(V);

            return self[key];
        }

        /// <summary>
        /// Lazy: the action runs only while the result is enumerated, once per item on each
        /// enumeration, so calling ForEach without enumerating does nothing.
        /// </summary>
        public static IEnumerable<T> ForEach<T>(this IEnumerable<T> set, Action<T> action)
        {
            foreach (var item in set)
            {
                action(item);
                yield return item;
            }
        }

        public static void Merge<T, K, V>(this T self, params T[] toMerge) where T : IDictionary<K, V>
        {
            foreach (var m in toMerge)
            {
                // Null dictionaries in toMerge are skipped.
                if (!object.Equals(m, default(T)))
                {
                   foreach (var kvp in m)
                   {
                       self[kvp.Key] = kvp.Value;
                   } 
                }
            }
        }

        public static void Merge(this Dictionary<string,string> self, params Dictionary<string,string>[] toMerge)
        {
            // The type arguments are spelled out because C# cannot infer K and V from the
            // constraint on T.
            self.Merge<Dictionary<string,string>,string,string>(toMerge);
        }

        public static void Merge(this Dictionary<string, object> self, params Dictionary<string, object>[] toMerge)
        {
            self.Merge<Dictionary<string, object>, string, object>(toMerge);
        }
    }
}
