/*
 * Wraps any sequence lazily so that a loop sees each element together with its zero-based index
 * and a flag telling whether it is the last one.
 */
using System.Collections.Generic;

namespace Branelor.Tools
{
    /// <summary>
    /// Enumerates a sequence together with each item's index and whether it is the last one.
    /// </summary>
    public static class ForeachHelper
    {
        public sealed class Item<T>
        {
            public T Value { get; internal set; }

            public int Index { get; internal set; }

            public bool IsLast { get; internal set; }
        }

        public static IEnumerable<Item<T>> WithIndex<T>(this IEnumerable<T> enumerable)
        {
            using (IEnumerator<T> enumerator = enumerable.GetEnumerator())
            {
                bool hasNext = enumerator.MoveNext();
                for (int index = 0; hasNext; index++)
                {
                    T value = enumerator.Current;
                    // Looking one element ahead before yielding is how IsLast is known: for [a, b]
                    // this yields (a, 0, false) and then (b, 1, true), while an empty sequence
                    // yields nothing.
                    hasNext = enumerator.MoveNext();
                    yield return new Item<T> { Value = value, Index = index, IsLast = !hasNext };
                }
            }
        }
    }
}
