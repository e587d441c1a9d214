using System;
using System.Collections.Concurrent;

namespace Dravora.Core.Collections.Generic
{
    /// <summary>
    /// A dictionary that several threads can use at once. Values is a snapshot.
    /// </summary>
    public class SynchronizedDictionary<TKey, TValue> : ConcurrentDictionary<TKey, TValue>
    {
        /// <summary>
        /// Throws ArgumentException when the key is already there, as Dictionary.Add does.
        /// </summary>
        public void Add(TKey key, TValue value)
        {
            if (!TryAdd(key, value))
            {
                throw new ArgumentException("An item with the same key has already been added.", "key");
            }
        }
    }
}
