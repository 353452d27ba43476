/*
 * Looks up child elements and attribute values of a ZEN document by name, returning null or a
 * caller's default instead of failing.
 */
using System;
using System.Globalization;
using System.Linq;

namespace Zenlelio.DortaRa.InvoluteNX.Common.ZenDocument
{
    public static class ZenElementExtensions
    {
        public static TZenElement GetZenElement(this IZenElements AParent, string AName)
        {
            // Exact, case-sensitive match; the first of duplicate names wins.
            return AParent?.Elements.FirstOrDefault(element => element.Name == AName);
        }

        public static T GetZenValue<T>(this IZenAttributes AElement, string AName, T ADefault)
        {
            var attribute = AElement?.Attributes.FirstOrDefault(item => item.Name == AName);
            if (attribute?.Content == null)
                return ADefault;
            if (attribute.Content is T value)
                return value;
            try
            {
                // A stored string "7" read as long converts to 7; content that cannot convert
                // yields ADefault.
                return (T)Convert.ChangeType(attribute.Content, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is InvalidCastException || e is FormatException || e is OverflowException)
            {
                return ADefault;
            }
        }
    }
}
