/*
 * Static helpers that parse integers and enum names with fallbacks, compare floats and dates, and
 * measure elapsed local time.
 */
using System;
using System.Linq;
using UnityEngine;

public static class BasicUtils
{
    public static int ParseInt(string str, int defaultValue)
    {
        int intVal;
        // Any text TryParse rejects, including null, empty or out-of-range input such as
        // "3000000000", yields defaultValue.
        return (Int32.TryParse(str, out intVal) ? intVal : defaultValue);
    }

    public static DateTime Max(DateTime first, params DateTime[] other)
    {
        DateTime? second;
        if (other.Length > 0)
        {
            second = other.Max();
            // The latest of other wins only if it is strictly later than first, so ties return
            // first.
            return (second > first ? second.Value : first);
        }
        return first;
    }

    public static bool Approx(float first, float second, float threshold)
    {
        // The bound is inclusive: 2 and 2.5 with threshold 0.5 count as equal.
        return Mathf.Abs(first - second) <= threshold;
    }

    public static T? ParseEnum<T>(string stringValue) where T : struct, IConvertible
    {
        try
        {
            return (T)Enum.Parse(typeof(T), stringValue);
        }
        catch (System.ArgumentException)
        {
            // A name Enum.Parse cannot match, which is case-sensitive here, returns null instead
            // of throwing.
            return null;
        }
    }

    public static T GetEnumMember<T>(int number) where T : struct, IConvertible
    {
        // Enum.ToObject does not check that number is a defined member, so an unknown number
        // yields an unnamed value of T.
        return (T)Enum.ToObject(typeof(T), number);
    }

    public static float SecondsSince(this DateTime datetime)
    {
        // Uses local DateTime.Now, so datetime should also be local time.
        return (float)(DateTime.Now - datetime).TotalSeconds;
    }
}
