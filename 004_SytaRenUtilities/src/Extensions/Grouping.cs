/*
 * An IGrouping whose elements are copied into a list once, at construction. Enumeration therefore
 * keeps the given order and returns the same items on every pass, even if the source sequence
 * changes later.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SytaRen.Utilities.Extensions {
    /// <summary>
    /// Copied from: http://stackoverflow.com/questions/1074824/why-does-linqs-groupby-reverse-the-sequence 
    /// </summary>
    public class Grouping<TKey, TElement> : IGrouping<TKey, TElement> {
        private readonly List<TElement> elements;

        public Grouping(TKey key, IEnumerable<TElement> elements) {
            // A null sequence is rejected here instead of failing later during enumeration.
            if (elements == null) throw new ArgumentNullException("elements");

            Key = key;
            this.elements = elements.ToList();
        }

        public TKey Key { get; private set; }

        public IEnumerator<TElement> GetEnumerator() {
            return elements.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
            return GetEnumerator();
        }
    }
}
