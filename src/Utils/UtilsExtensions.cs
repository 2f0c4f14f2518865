/*
 * Extension helpers: one tests a value against a list using the type's default equality, the other
 * reads an enum value from text without throwing and falls back to the given default.
 */
using System;
using System.Collections.Generic;

namespace Elravo.Utils
{
    public static class UtilsExtensions
    {
        public static bool IsAnyOf<T>(this T aValue, params T[] aValues)
        {
            if (aValues == null)
            {
                return false;
            }

            var lComparer = EqualityComparer<T>.Default;
            foreach (var lValue in aValues)
            {
                if (lComparer.Equals(aValue, lValue))
                {
                    return true;
                }
            }

            return false;
        }

        public static T SafeParseEnumValue<T>(this string aValue, T aDefault) where T : struct
        {
            if (string.IsNullOrWhiteSpace(aValue))
            {
                return aDefault;
            }

            T lResult;
            // Case is ignored and surrounding spaces are trimmed; a struct T that is not an enum
            // always yields the default, and numeric text such as "5" parses even when no member
            // has that value.
            if (typeof(T).IsEnum && Enum.TryParse<T>(aValue.Trim(), true, out lResult))
            {
                return lResult;
            }

            return aDefault;
        }
    }
}
