/*
 * Adds string-style search methods to StringBuilder that scan its characters in place without
 * building a string. Forward searches run from the start or startIndex to the end, backward ones
 * from the end or startIndex down to 0, and each returns the first matching position it reaches or
 * -1.
 */
using System.Text;

namespace SytaRen.Extensions
{
    public static class StringBuilderExtensions
    {
        public static int LastIndexOfAny(this StringBuilder sb, char[] anyOf)
        {
            for (var i = sb.Length - 1; i >= 0; --i)
            {
                foreach (char c in anyOf)
                    if (c == sb[i]) return i;
            }

            return -1;
        }

        public static int LastIndexOfAny(this StringBuilder sb, char[] anyOf, int startIndex)
        {
            // startIndex is inclusive and must be below Length, or the indexer throws
            // IndexOutOfRangeException.
            for (var i = startIndex; i >= 0; --i)
            {
                foreach (char c in anyOf)
                    if (c == sb[i]) return i;
            }

            return -1;
        }

        public static int IndexOf(this StringBuilder sb, char ch)
        {
            for (var i = 0; i < sb.Length; ++i)
            {
                if (ch == sb[i]) return i;
            }

            return -1;
        }

        public static int IndexOf(this StringBuilder sb, char ch, int startIndex)
        {
            // A startIndex at or past Length returns -1 without scanning.
            for (var i = startIndex; i < sb.Length; ++i)
            {
                if (ch == sb[i]) return i;
            }

            return -1;
        }

        public static int IndexOfAny(this StringBuilder sb, char[] anyOf)
        {
            for (var i = 0; i < sb.Length; ++i)
            {
                // Every candidate is checked at each position, so the lowest matching position
                // wins whatever the order of anyOf.
                foreach (char c in anyOf)
                    if (c == sb[i]) return i;
            }

            return -1;
        }

        public static int IndexOfAny(this StringBuilder sb, char[] anyOf, int startIndex)
        {
            for (var i = startIndex; i < sb.Length; ++i)
            {
                foreach (char c in anyOf)
                    if (c == sb[i]) return i;
            }

            return -1;
        }
    }
}
