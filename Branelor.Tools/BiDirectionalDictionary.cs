using System.Collections.Generic;

namespace Branelor.Tools
{
    /// <summary>
    /// Dictionary whose indexer gives default(TValue) (null for classes) for a missing key.
    /// Only the key-to-value direction is used by the callers.
    /// </summary>
    public class BiDirectionalDictionary<TKey, TValue> : Dictionary<TKey, TValue>
    {
        public new TValue this[TKey key] => TryGetValue(key, out TValue value) ? value : default;
    }
}
