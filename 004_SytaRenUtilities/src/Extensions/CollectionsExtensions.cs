/*
 * Extension methods for lists, sets, linked lists, queues and dictionaries. They add sequences,
 * read or write by index with a fallback, shuffle or swap items in place, cut a linked list after
 * an item, and keep per-key counters or sums. Each method works directly on the collection it is
 * called on, and the class holds no state of its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Provides general purpose Collection-related extensions.
/// </summary>
namespace SytaRen.Utilities.Extensions {
    public static partial class CollectionsExtensions {

        public static void AddRange<T>(this ICollection<T> coll, IEnumerable<T> sequence)
        {
            // A null collection or null sequence makes the call do nothing instead of throwing.
            if (coll == null || sequence == null) {
                return;
            }
            foreach (var element in sequence) {
                coll.Add(element);
            }
        }

        public static void AddRange<T>(this HashSet<T> set, IEnumerable<T> sequence)
        {
            if (set == null || sequence == null) {
                return;
            }
            // HashSet.Add ignores items already in the set, so duplicates in the sequence or in
            // the set are dropped without error.
            sequence.ForEach(t => set.Add(t));
        }

        public static T Last<T>(this IList<T> list)
        {
            // The list must not be empty: with Count 0 the index is -1 and the indexer throws.
            return list[list.Count - 1];
        }

        public static T TryGet<T>(this List<T> list, int index, T defaultValue = default) {
            // Any index outside 0..Count-1 yields defaultValue, e.g. index 3 on a three-item list.
            return list.Count <= index || index < 0 ? defaultValue : list[index];
        }

        public static void Set<T>(this List<T> list, int index, T value)
        {
            list.Set(index, value, default(T));
        }

        public static void Set<T>(this List<T> list, int index, T value,
            T emptyValue) {
            // A negative index is ignored rather than rejected.
            if (index < 0) return;
            // Pads the list with emptyValue up to the target index. Setting index 4 on a two-item
            // list adds fillers at 2, 3 and 4, then overwrites index 4.
            while (index >= list.Count) {
                list.Add(emptyValue);
            }
            list[index] = value;
        }

        public static void AddRange<T, V>(this List<V> list, IEnumerable<T> toAdd) where T : V {
            // The constraint T : V means every element already is a V, so Cast<V> cannot fail.
            list.AddRange(toAdd.Cast<V>());
        }

        /// <summary>
        /// Shuffles the list in a specified randomized order. Copied from site:
        /// http://stackoverflow.com/questions/273313/randomize-a-listt-in-c-sharp
        /// </summary>
        public static void Shuffle<T>(this IList<T> list, System.Random rand) {
            var n = list.Count;
            // Fisher–Yates: n walks down from the end, and each step swaps position n with a
            // random k in 0..n, so every slot is fixed exactly once. A list of 0 or 1 items is
            // left unchanged.
            while (n > 1) {
                n--;
                var k = rand.Next(n + 1);
                var value = list[k];
                list[k] = list[n];
                list[n] = value;
            }
        }

        public static void Shuffle<T>(this IList<T> list) {
            // A new Random is created on each call, so the order cannot be repeated; pass a Random
            // to reproduce a shuffle.
            Shuffle(list, new System.Random());
        }

        /// <summary>
        /// Interchanges the values at the two specified indices.
        /// </summary>
        public static void Swap<T> (this IList<T> list, int first, int second) {
            var temp = list[first];
						list[first] = list[second];
						list [second] = temp;
        }

        public static T RemoveLast<T>(this IList<T> list) {
            var res = list.Last();
            // Removes by position, so the last element goes even when the list has duplicates.
            list.RemoveAt(list.Count - 1);
            return res;
        }

        public static IEnumerable<T> CutAt<T>(this LinkedList<T> list, T item) {
            var index = list.IndexOf(item);
            // The items after the position IndexOf reports are copied out before any removal. The
            // list is then trimmed back to index + 1 nodes, so item stays as its last element.
            var toReturn = list.Skip(index + 1).ToArray();

            while (list.Count > index + 1) {
                list.RemoveLast();
            }

            return toReturn;
        }

        public static void AddLast<T>(this LinkedList<T> list, IEnumerable<T> coll) {
            foreach (var elem in coll) {
                list.AddLast(elem);
            }
        }

        public static void AddAfter<T>(this LinkedList<T> list, LinkedListNode<T> node, IEnumerable<T> coll) {
            LinkedListNode<T> currentNode = node;
            foreach (var elem in coll) {
                // Each new node becomes the anchor for the next one, so the sequence keeps its
                // order after node.
                currentNode = list.AddAfter(currentNode, elem);
            }
        }

        public static void Increment<T>(this Dictionary<T, int> dict, T t) {
            // A missing key starts at 0, so the first Increment stores 1.
            if (!dict.ContainsKey(t)) dict[t] = 0;
            dict[t]++;
        }

        public static void AddTo<T>(this Dictionary<T, float> dict, T t, float value) {
            // A missing key starts at 0f, so the first call stores value itself.
            if (!dict.ContainsKey(t)) dict[t] = 0f;
            dict[t] += value;
        }

				public static V TryGetWithDefault<T,V>(this Dictionary<T,V> dict, T key,
					V defaultValue = default) {
					// defaultValue is returned only when the key is absent; a stored value is
					// returned even if it equals default.
					if (!dict.ContainsKey (key)) {
						return defaultValue;
					}
					return dict [key];
				}

				public static void EnqueueAll<T>(this Queue<T> queue, IEnumerable<T> sequence) {
					sequence.ForEach (e => queue.Enqueue (e));
				}
    }
}
