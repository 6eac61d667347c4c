/*
 * Substring search with the comparison the caller names.
 */
using System;

namespace ZALNEVEL.Extensions
{
    public static class StringExtensions
    {
        public static bool CaseInsensitiveContains(this string text, string value, StringComparison comparison)
            => text.IndexOf(value, comparison) >= 0;
    }
}
