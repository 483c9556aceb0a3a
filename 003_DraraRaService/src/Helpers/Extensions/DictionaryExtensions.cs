using System;
using System.Collections.Generic;

namespace DraraRa.Service.Helpers.Extensions
{
    public static class DictionaryExtensions
    {
        /// <summary>
        /// Returns value matching given key, or default value of TV if matching key was not found
        /// </summary>
        public static TV GetOrDefault<TK, TV>(
            this IDictionary<TK, TV> dict,
            TK key,
            TV defaultValue = default
        ) =>
            dict.TryGetValue(key, out var value) ? value : defaultValue;

        /// <summary>
        /// Returns value matching given key, or result of running defaultValueFactory, if matching
        /// key is not found.
        /// </summary>
        public static TV GetOrDefault<TK, TV>(
            this IDictionary<TK, TV> dict,
            TK key,
            Func<TK, TV> valueFactory
        ) =>
            dict.TryGetValue(key, out var value) ? value : valueFactory(key);

        public static TValue GetOrAdd<TKey, TValue>(
            this IDictionary<TKey, TValue> dict,
            TKey key,
            Func<TKey, TValue> valueFactory
        )
        {
            // Existing keys are returned without calling the factory; otherwise the factory result
            // is stored and returned.
            if (dict.TryGetValue(key, out var value))
                return value;

            var result = valueFactory(key);

            // Add throws if valueFactory itself inserted the same key.
            dict.Add(key, result);

            return result;
        }
    }
}
