/*
 * Adds an insert-or-overwrite Set to Dictionary: an existing key gets the new value, where Add
 * would throw.
 */
using System.Collections.Generic;

namespace MediaMonkey_Remote_Library.Helpers
{
    public static class DictionaryExtensions
    {
        public static void Set<TKey, TValue>(this Dictionary<TKey, TValue> dict, TKey key, TValue value)
        {
            if (dict.ContainsKey(key))
            {
                dict[key] = value;
            }
            else
            {
                dict.Add(key, value);
            }
        }
    }
}
