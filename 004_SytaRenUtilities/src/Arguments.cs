/*
 * Wraps a copy of a list of argument strings and answers lookups on it. It supports positional
 * access that gives null past the end, checks for flags, and reads the value that follows a flag
 * as text, an int or separated numbers.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using SytaRen.Utilities.Extensions;

namespace SytaRen.Utilities
{
	public class Arguments
	{
		private string[] args;
		public Arguments(IEnumerable<string> args)
		{
			this.args = args.ToArray();
		}
		/// <summary>
		/// Indices at or past Count give null instead of throwing.
		/// </summary>
		public string this[int index] {
			get {
				if (args.Length > index)
					return args[index];
				else
					return null;
			}
		}
		public int Count { get { return args.Length; } }
		public bool Has(string target)
		{
			return HasAny(target);
		}
		/// <summary>
		/// True when any target equals any argument exactly, using case-sensitive ordinal string
		/// ==. With no targets it is false.
		/// </summary>
		public bool HasAny(params string[] targets)
		{
			return targets.Any(t => args.Any(s => s == t));
		}
		/// <summary>
		/// Returns the argument right after the first match of target, e.g. {"-n","5"} with "-n"
		/// gives "5". Skip and FirstOrDefault give null when target is the last argument.
		/// </summary>
		public string GetAfter(string target)
		{
			int ind = args.IndexOf(s => s.Equals(target));
			if (ind >= 0)
			{
				return args.Skip(ind + 1).FirstOrDefault();
			}
			return null;
		}
		/// <summary>
		/// Null both when the flag or its value is missing and when the value is not an int.
		/// </summary>
		public int? GetIntAfter(string target)
		{
			string arg = GetAfter(target);
			if (arg != null)
			{
				int result;
				if (int.TryParse(arg, out result))
					return result;
			}
			return null;
		}
		/// <summary>
		/// Unlike GetIntAfter, a malformed piece makes int.Parse throw. "1,2,3" gives {1,2,3}.
		/// </summary>
		public int[] GetIntsAfter(string target, char separator = ',')
		{
			string arg = GetAfter(target);
			if (arg != null)
			{
				return arg.Split(separator).Select(int.Parse).ToArray();
			}
			return new int[0];
		}
		public long[] GetLongsAfter(string target, char separator = ',')
		{
			string arg = GetAfter(target);
			if (arg != null)
			{
				return arg.Split(separator).Select(long.Parse).ToArray();
			}
			return new long[0];
		}
	}
}
