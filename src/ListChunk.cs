/*
 * Splits a sequence lazily into arrays of up to size items, growing each array only as items
 * arrive so that a large size is not allocated up front; an empty source yields nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;


namespace Pelrobex.Connectors.Shopify {
    internal static class ListChunk {
        public static IEnumerable<TSource[]> Chunk<TSource>(this IEnumerable<TSource> source, int size) {
            using (var e = source.GetEnumerator()) if (e.MoveNext()) {
                // Example: size 10 over 13 items grows the first array from 4 to 8 to 10 and
                // yields it full; the second starts at 4, holds 3 and is trimmed to 3.
                int arraySize = Math.Min(size, 4);
                do {
                    var array = new TSource[arraySize];
                    array[0] = e.Current;
                    int i = 1;
                    if (size != array.Length) {
                        for (; i < size && e.MoveNext(); i++) {
                            if (i >= array.Length) {
                                // The uint arithmetic keeps the doubling from overflowing int on
                                // large arrays.
                                arraySize = (int)Math.Min((uint)size, 2 * (uint)array.Length);
                                Array.Resize(ref array, arraySize);
                            }
                            array[i] = e.Current;
                        }
                    } else {
                        Debug.Assert(array.Length == size);
                        for (; i < array.Length && e.MoveNext(); i++) {
                            array[i] = e.Current;
                        }
                    }
                    if (i != array.Length) {
                        Array.Resize(ref array, i);
                    }
                    yield return array;
                    // A short chunk means the source ran out, so enumeration stops without another
                    // MoveNext.
                    if (i < size) {
                        break;
                    }
                } while (e.MoveNext());
            }
        }
    }
}
