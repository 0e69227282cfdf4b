/*
 * Caches values in a concurrent dictionary, each stamped with an expiry time when added, and reads
 * treat expired entries as absent.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;

namespace StorePlugin
{
    /// <summary>
    /// A thread-safe key/value cache whose entries expire after a fixed lifetime.
    /// </summary>
    public class InMemoryCache<TKey, TValue>(TimeSpan lifetime) where TKey : notnull
    {
        private readonly ConcurrentDictionary<TKey, (TValue Value, DateTime Expires)> entries = new();

        public bool TryGetValue(TKey key, [MaybeNullWhen(false)] out TValue value)
        {
            if (entries.TryGetValue(key, out var entry) && entry.Expires > DateTime.UtcNow)
            {
                value = entry.Value;
                return true;
            }

            value = default;
            return false;
        }

        /// <summary>
        /// Adding an existing key replaces it and restarts its lifetime; expired entries are never
        /// removed, only skipped on read.
        /// </summary>
        public void Add(TKey key, TValue value) => entries[key] = (value, DateTime.UtcNow + lifetime);
    }
}
