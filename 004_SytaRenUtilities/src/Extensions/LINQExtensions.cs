/*
 * Extension methods over IEnumerable<T> for null- and empty-tolerant averages, string joining,
 * index lookup, batching, run clustering and mapping with a neighbour element. The string-building
 * overloads all funnel into the index-mapper BuildString, Batch is built on BatchAfter, and
 * LastIndexOf and NestedIndexOf reuse IndexOf. Many helpers enumerate the source more than once
 * (Count() followed by a loop, or two Sum calls), so a lazy source is evaluated once per pass. The
 * yield-based methods such as BatchAfter, ClusterBy, DistinctBy and SelectByNext run only when
 * their result is enumerated.
 */
using System;
using System.Text;
using System.Security;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace SytaRen.Utilities.Extensions
{
	public static class LINQExtensions
	{
		#region Primitive functions

		public static bool IsEmpty<T>( this IEnumerable<T> coll )
		{
			return coll.Count() == 0;
		}

		public static float? AverageSafe<T>( this IEnumerable<T> coll, Func<T,float> mapper )
		{
			return coll.Select(mapper).AverageSafe();
		}

		public static float? AverageSafe( this IEnumerable<float> coll )
		{
			// Returns null for an empty sequence; otherwise the default of 0 passed on is never
			// used, because the sequence is known to be non-empty.
			if( coll.IsEmpty() )
				return null;

			return coll.AverageSafe(0);
		}

		public static float AverageSafe( this IEnumerable<float> coll, float defaultValue )
		{
			// Returns the default instead of the InvalidOperationException that Enumerable.Average
			// throws on an empty float sequence.
			if( coll.Count()==0 )
				return defaultValue;

			return coll.Average();
		}

		public static float AverageSafe<T>( this IEnumerable<T> coll, Func<T,float> mapper, float defaultValue )
		{
			return coll.Select(mapper).AverageSafe(defaultValue);
		}

		public static double WeightedAverage<T>( this IEnumerable<T> coll, Func<T,double> valueMapper, Func<T,double> weightMapper )
		{
			// Values 2 and 4 with weights 1 and 3 give (2*1 + 4*3) / (1 + 3) = 14 / 4 = 3.5. A
			// weight sum of zero yields NaN or infinity through double division rather than an
			// exception.
			var sumProducts = coll.Sum(t=> valueMapper(t) * weightMapper(t));
			return sumProducts / coll.Sum(weightMapper);
		}

		public static double StdDev<T>( this IEnumerable<T> values, Func<T,double> valueMapper )
		{
			return values.Select(valueMapper).StdDev();
		}

		/// <summary>
		/// Population standard deviation: it divides by count, not count - 1, and returns 0 for
		/// fewer than two values. For 2 and 4 the average is 3, the squared deviations sum to 2,
		/// and sqrt(2 / 2) = 1.
		/// </summary>
		public static double StdDev( this IEnumerable<double> values )
		{
			double ret = 0;
			int count = values.Count();
			if( count > 1 )
			{
				//Compute the Average      
				double avg = values.Average();

				//Perform the Sum of (value-avg)^2      
				double sum = values.Sum(d => (d - avg) * (d - avg));

				//Put it all together      
				ret = Math.Sqrt(sum / count);
			}

			return ret;
		}

		#endregion

		#region String building functions

		public static string BuildString<T>( this IEnumerable<T> coll )
		{
			// The casts pick the index-mapper overload, since a bare null would fit both the
			// Func<int,T,string> and Func<T,string> overloads.
			return BuildString(coll,(Func<int,T,string>)null,(string)null);
		}

		public static string BuildString<T>( this IEnumerable<T> coll, string separator )
		{
			return BuildString(coll,(Func<int,T,string>)null,separator);
		}


		public static string BuildString<T>( this IEnumerable<T> coll, Func<T,string> mapper )
		{
			return BuildString(coll,mapper,(string)null);
		}

		/// <summary>
		/// With sep ",", format "{0}={1}" and selectors for key and value, pairs (a,1) and (b,2)
		/// give "a=1,b=2".
		/// </summary>
		public static string BuildString<T>( this IEnumerable<T> coll, string sep, string format, params Func<T,object>[] formatParams )
		{
			return BuildString(coll, t=>string.Format(format, formatParams.Select(f=>f(t)).ToArray()), sep);
		}

		public static string BuildString<T>( this IEnumerable<T> coll, Func<T,string> mapper, string sep )
		{
			return BuildString(coll,(i,t)=>mapper(t),sep);
		}


		public static string BuildString<T>( this IEnumerable<T> coll, Func<int,T,string> indexMapper, string sep = null )
		{
			// A null collection gives an empty string, and a null mapper falls back to ToString.
			// Null elements are written as "null" without calling the mapper.
			if( coll == null ) return string.Empty;

			indexMapper = indexMapper ?? ((i,t) => t.ToString());

			var sb = new StringBuilder();
			var i = -1;
			foreach(T t in coll)
			{
				i++;
				string s = (t!=null) ? indexMapper(i,t) : "null";
				sb.Append(s);
				if( sep != null ) sb.Append(sep);
			}

			// The separator is appended after every element and the trailing one is cut here:
			// [1,2,3] with ", " builds "1, 2, 3, " and becomes "1, 2, 3". Count() enumerates the
			// source a second time.
			if( sep != null && coll.Count() > 0 ) sb.Length -= sep.Length;

			return sb.ToString();
		}

		#endregion

		#region Index functions

		public static int IndexOf<T>( this IEnumerable<T> coll, T item )
		{
			return coll.IndexOf( t => EqualityComparer<T>.Default.Equals( t, item ) );
		}

		public static int IndexOf<T>( this IEnumerable<T> coll, Predicate<T> predicate )
		{
			// A null predicate means no match rather than an exception; otherwise the result is
			// the zero-based position of the first match.
			if( predicate == null )
				return -1;

			int index = 0;
            foreach (T t in coll)
            {
                if (predicate(t))
                    return index;

                index++;
            }
		    return -1;
		}

		public static int LastIndexOf<T>( this IEnumerable<T> coll, Predicate<T> predicate )
		{
			var index = coll.Reverse().IndexOf(predicate);
			if( index < 0 ) return index;

			// The position in the reversed sequence is mapped back: with 5 items and a reversed
			// index of 1, the last match is at 5 - 1 - 1 = 3.
			return coll.Count() - 1 - index;
		}

		public static IEnumerable<int> IndexesOf<T>( this IEnumerable<T> coll, Func<T,bool> predicate )
		{
			var result = new List<int>();
			// The result is built eagerly into a list through the indexed ForEach, so the
			// predicate runs once per element at call time.
			coll.ForEach((i,v) => {
				if( predicate(v) ) result.Add(i);
			});
			return result;
		}

		public static int[] NestedIndexOf<T>( this IEnumerable<IEnumerable<T>> coll, T target )
		{
			if(target==null)
				return null;

			var i1 = 0;
			foreach( var innerColl in coll )
			{
				// Returns {outer, inner} for the first inner collection containing the target,
				// compared with target.Equals; a null target returns null before any search.
				var i2 = innerColl.IndexOf(t=> target.Equals(t) );
				if( i2 >= 0 ) return new int[] { i1, i2 };

				i1++;
			}

			return null;
		}

		public static int[] NestedIndex<T>( this IEnumerable<IEnumerable<T>> coll, int sequentialIndex )
		{
			var i1 = 0;
			var i2 = sequentialIndex;
			foreach( var innerColl in coll )
			{
				int count = innerColl.Count();
				// Walks the inner collections, subtracting each count until the index falls inside
				// one. Counts 3 and 2 with sequential index 4: 3 is not greater than 4, so i2
				// becomes 1 and i1 becomes 1; 2 is greater than 1, giving {1, 1}. An index past
				// the end returns null.
				if( count > i2 ) return new int[] { i1, i2 };
				i2 = i2-count;
				i1++;
			}
			return null;
		}

		#endregion

		#region Collection modification functions

		public static IEnumerable<T> ForEach<T>( this IEnumerable<T> coll, Action<T> a )
		{
			// A null action returns the source without enumerating it; otherwise it runs eagerly
			// and returns the same source for chaining.
			if( a == null )
				return coll;

			foreach( T t in coll )
			{
				a(t);
			}
			return coll;
		}

		public static IEnumerable<T> ForEach<T>( this IEnumerable<T> coll, Action<int, T> action )
		{
			IEnumerator<T> it = coll.GetEnumerator();
			var i = 0;
			while( it.MoveNext() )
			{
				action(i, it.Current);
				i++;
			}
			return coll;
		}

		public static T Second<T>( this IEnumerable<T> coll )
		{
			// Throws through First when the sequence has fewer than two items; the OrDefault
			// variants return default(T) instead.
			return coll.Skip(1).First();
		}

		public static T SecondOrDefault<T>( this IEnumerable<T> coll )
		{
            return coll.Skip(1).FirstOrDefault();
		}

		public static T Third<T>( this IEnumerable<T> coll )
		{
			return coll.Skip(2).First();
		}

		public static T ThirdOrDefault<T>( this IEnumerable<T> coll )
		{
            return coll.Skip(2).FirstOrDefault();
		}

		public static T MaxBy<T>( this IEnumerable<T> coll, Func<T,IComparable> function )
		{
			if( function == null ) throw new ArgumentNullException("The function to evaluate value by can not be null");
			if( coll.Count() == 0 ) throw new InvalidOperationException("Sequence contains no elements");

			var retVal = default(T);
			IComparable max = null;
			var it = coll.GetEnumerator();
			while( it.MoveNext() )
			{
				var comp = function(it.Current);
				// The first element is always taken because max starts null, and only a strictly
				// greater value replaces it, so ties keep the earliest element. MinBy mirrors this
				// with strictly smaller values.
				if( max == null || comp.CompareTo(max) > 0 )
				{
					retVal = it.Current;
					max = comp;
				}
			}

			return retVal;
		}

		public static T MinBy<T>( this IEnumerable<T> coll, Func<T,IComparable> function )
		{
			if( function == null ) throw new ArgumentNullException("The function to evaluate value by can not be null");
			if( coll.Count() == 0 ) throw new InvalidOperationException("Sequence contains no elements");

			var retVal = default(T);
			IComparable min = null;
			var it = coll.GetEnumerator();
			while( it.MoveNext() )
			{
				var comp = function(it.Current);
				if( min == null || comp.CompareTo(min) < 0 )
				{
					retVal = it.Current;
					min = comp;
				}
			}

			return retVal;
		}

		public static V Max<T,V>( this IEnumerable<T> coll, Func<T,V> selector, V defaultValue ) where V : IComparable
		{
			// An empty source returns the given default; otherwise the call goes to Enumerable.Max
			// with the selector.
			if( coll.Count() == 0 )
			{
				return defaultValue;
			}

			return coll.Max(selector);
		}

		public static V Min<T,V>( this IEnumerable<T> coll, Func<T,V> selector, V defaultValue ) where V : IComparable
		{
			if( coll.Count() == 0 )
			{
				return defaultValue;
			}

			return coll.Min(selector);
		}

		public static IEnumerable<V> Distinct<T,V>( this IEnumerable<T> coll, Func<T,V> function )
		{
			if( function == null ) throw new ArgumentNullException("The function to map values by can not be null");

			// Returns the set of mapped values, not the source elements, in HashSet order.
			// DistinctBy instead yields, lazily and in source order, the first element seen for
			// each key.
			var distinctTarget = new HashSet<V>();
			foreach( T t in coll )
			{
				distinctTarget.Add( function(t) );
			}
			return distinctTarget;
		}

		public static IEnumerable<T> DistinctBy<T,TKey>( this IEnumerable<T> source, Func<T,TKey> keySelector )
		{
			var seenKeys = new HashSet<TKey>();
			foreach( T t in source )
			{
				if( seenKeys.Add(keySelector(t)))
					yield return t;
			}
		}

		public static IEnumerable<T> Union<T>( this IEnumerable<T> coll, T other ){
			return coll.Union( new T[]{ other } );
		}

		public static bool ContainsAll<T>( this IEnumerable<T> coll, IEnumerable<T> toCheck )
		{
			// Every element of toCheck must equal some element of coll, with null matching null,
			// so an empty toCheck returns true. Each check scans coll again.
			return toCheck.All(i  => coll.Any(j => (i == null) ? (j == null || j.Equals(i)) : i.Equals(j)));
		}

		#endregion

		#region Grouping functions

		public static IEnumerable<IEnumerable<T>> Batch<T>( this IEnumerable<T> coll, int itemsPerBundle )
		{
			// With 3 items per bundle, indexes 2, 5 and 8 close a batch, so 7 items give batches
			// of 3, 3 and 1. A bundle size of 0 throws DivideByZeroException once the first item
			// is reached.
			return coll.BatchAfter((i,t) => (i+1) % itemsPerBundle == 0);
		}

		public static IEnumerable<IEnumerable<T>> BatchAfter<T>( this IEnumerable<T> coll, Func<int,T,bool> predicate )
		{
			var currentBatch = new List<T>();
			var i = 0;
			foreach( var t in coll )
			{
				// The element that satisfies the predicate is added before the check, so it ends
				// its own batch. Any leftover items form a final batch, and an empty source yields
				// nothing.
				currentBatch.Add(t);
				if( predicate(i,t) )
				{
					yield return currentBatch;
					currentBatch = new List<T>();
				}
				i++;
			}
			if( currentBatch.Count > 0 )
			{
				yield return currentBatch;
			}
		}

		public static IEnumerable<IEnumerable<T>> BatchAfter<T>( this IEnumerable<T> coll, Func<T,bool> predicate )
		{
			return BatchAfter(coll,(i,t)=>predicate(t));
		}

		public static IEnumerable<IGrouping<V, T>> ClusterBy<T,V>( this IEnumerable<T> coll, Func<T,V> selector )
		{
			// Unlike GroupBy, only adjacent items with equal keys are grouped: keys a, a, b, a
			// give groups a(2), b(1) and a(1).
			var curBatch = new List<T>();
			if( !coll.IsEmpty() ){
				var curV = default(V);
				foreach( var t in coll ){
					var newV = selector(t);
					// Keys are compared with the default equality comparer, so null keys
					// cluster like any other key.
					if( curBatch.Count == 0 || !EqualityComparer<V>.Default.Equals(curV, newV) ){
						if( curBatch.Count > 0 ){
							yield return new Grouping<V, T>(curV, curBatch);
							curBatch = new List<T>();
						}
						curV = newV;
					}
					curBatch.Add(t);
				}
				if( curBatch.Count > 0 ){
					yield return new Grouping<V, T>(curV, curBatch);
				}
			}
		}

		#endregion

		#region Other common statements

		public static IEnumerable<T> Shuffle<T>( this IEnumerable<T> coll, Random rand ){
			// Works on a new List copy of the source and returns that copy.
			var list = new List<T>(coll);
		    list.Shuffle(rand);
			return list;
		}

		public static IEnumerable<T> Shuffle<T>( this IEnumerable<T> coll ){
			// Creates a new Random for each call.
			return coll.Shuffle(new Random());
		}

		public static IEnumerable<T> Replace<T>( this IEnumerable<T> coll, Func<T,IEnumerable<T>> mapper ){
			foreach( T t in coll )
			{
				var newTs = mapper(t);
				// A null result from the mapper drops the element; any other result is flattened
				// into the output.
				if( newTs != null )
				{
					foreach( var newT in newTs )
					{
						yield return newT;
					}
				}
			}
		}

		public static IEnumerable<T> WithValue<T>( this IEnumerable<T?> coll ) where T : struct
		{
			return coll.Where(t=>t.HasValue).Select(t=>t.Value);
		}

		public static IEnumerable<Y> SelectByPrev<T,Y>( this IEnumerable<T> coll, Func<T,T,Y> mapper )
		{
			T prevT = default(T);
			foreach( T t in coll ){
				// The mapper gets (current, previous), and the first element is paired with
				// default(T): [1,2,3] with (c,p) => c - p gives 1, 1, 1.
				yield return mapper( t, prevT );
				prevT = t;
			}
		}

		public static IEnumerable<Y> SelectByNext<T,Y>( this IEnumerable<T> coll, Func<T,T,Y> mapper )
		{
			var first = true;
			T prevT = default(T);
			foreach( T t in coll ){
				if( !first )
				{
					yield return mapper( prevT, t );
				}
				prevT = t;
				first = false;
			}
			if( !first )
			{
				// Each element is mapped with its successor, and the last is paired with
				// default(T): [1,2,3] gives (1,2), (2,3), (3,0). An empty source yields nothing.
				yield return mapper( prevT, default(T) );
			}
		}

		public static IEnumerable<T> WhereByPrev<T>( this IEnumerable<T> coll, Func<T,T,bool> predicate )
		{
			var first = true;
			T prevT = default(T);
			foreach( T t in coll ){
				if( !first )
				{
					// The first element has no predecessor and is never yielded; the predicate
					// gets (current, previous).
					if( predicate( t, prevT )) yield return t;
				}
				prevT = t;
				first = false;
			}
		}

		public static IEnumerable<int> IndexesOfByPrev<T>( this IEnumerable<T> coll, Func<T,T,bool> predicate )
		{
			var index = 0;
			T prevT = default(T);
			foreach( T t in coll ){
				if( index > 0 )
				{
					// Reported indexes start at 1, since index 0 has no predecessor.
					if( predicate( t, prevT )) yield return index;
				}
				prevT = t;
				index++;
			}
		}

		public static IEnumerable<T> Duplicate<T>( this IEnumerable<T> coll, Func<T,int> duplicator )
		{
			foreach( T t in coll ){
				var amount = duplicator(t);
                // A count of zero or less drops the element.
                for( int i = 0; i < amount; i++ )
					yield return t;
			}
		}

		public static IEnumerable<T> Except<T>( this IEnumerable<T> coll, T exceptThis ){
			// Enumerable.Except has set semantics, so duplicates of the remaining items are
			// removed as well.
			return coll.Except( new T[]{ exceptThis } );
		}

		#endregion
	}
}
