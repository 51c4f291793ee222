/*
 * Reflection helpers: an ancestry check that walks the BaseType chain, and a runtime equivalent of
 * default(T).
 */
using System;

namespace SytaRen.Extensions
{
    public static class TypeExtensions
    {
        public static bool DerivesFrom(this Type type, Type parent)
        {
            // Starts at the type itself, so a type counts as deriving from itself; interfaces are
            // never on this chain.
            for (; type != null; type = type.BaseType)
            {
                if (type == parent) return true;
            }
            return false;
        }

        public static object GetDefault(this Type type)
        {
            // Value types get a zeroed instance; reference types get null.
            if (type.IsValueType)
            {
                return Activator.CreateInstance(type);
            }
            return null;
        }
    }
}
