using System;
using System.Collections.Generic;
using System.Linq;
using SmartLocalization;
using SytaRen.Extensions;

namespace SytaRen
{
    public static class EnumExtensions
    {
        /// <summary>
        /// All members of the enum T, in the order of their values.
        /// </summary>
        public static IEnumerable<T> EnumAsEnumerable<T>() where T : struct, IConvertible
        {
            return Enum.GetValues(typeof(T)).Cast<T>();
        }

        /// <summary>
        /// The member's text in the current language, by the key "enum.{type}.{member}".
        /// </summary>
        public static string EnumToLocalization<T>(this T member) where T : struct, IConvertible
        {
            return LanguageManager.Instance.GetEnumValue(member);
        }
    }
}
