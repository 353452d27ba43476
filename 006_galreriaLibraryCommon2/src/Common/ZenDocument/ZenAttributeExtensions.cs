/*
 * Turns attribute content into the text the document reader parses back: strings in single quotes,
 * null, and invariant-culture ints, longs and doubles; any other type throws.
 */
using System;
using System.Globalization;

namespace Zenlelio.DortaRa.InvoluteNX.Common.ZenDocument
{
    public static class ZenAttributeExtensions
    {
        public static string ContentToString(this TZenAttribute AAttribute)
        {
            if (AAttribute.Content is string) return $@"'{AAttribute.Content}'";
            if (AAttribute.Content is null) return "null";
            if (AAttribute.Content is int) return Convert.ToString(AAttribute.Content, CultureInfo.InvariantCulture);
            if (AAttribute.Content is long) return Convert.ToString(AAttribute.Content, CultureInfo.InvariantCulture);
            if (AAttribute.Content is double) return DoubleToString(AAttribute.Content);
            throw new Exception("Invalid ZEN-Type {ECE0FEA7-C332-4FBB-8C58-63117B168B26}");
        }

        /// <summary>
        /// Appends .0 when the text has no point, exponent, NaN or Infinity mark, so 3.0, which is
        /// written as 3, becomes 3.0 and reads back as a double rather than a long.
        /// </summary>
        private static string DoubleToString(object AValue)
        {
            string s = Convert.ToString(AValue, CultureInfo.InvariantCulture);
            if (s.IndexOfAny(new[] { '.', 'E', 'e', 'N', 'I' }) < 0) s += ".0";
            return s;
        }
    }
}
