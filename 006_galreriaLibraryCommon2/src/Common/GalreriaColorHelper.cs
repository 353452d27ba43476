/*
 * Extension methods for WPF colors. BrightenUp moves each RGB channel toward white, ToHexString
 * writes RGB as #RRGGBB, and ToColor parses #RRGGBB or #AARRGGBB text back, returning a
 * caller-given default otherwise. ToHexString drops alpha, so a round trip through it and ToColor
 * always yields an opaque color.
 */
using System;
using System.Globalization;
using System.Windows.Media;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    public static class GalreriaColorHelper
    {
        /// <summary>
        /// AFactor is the share of each channel's remaining distance to 255 that it gains, from 0
        /// (unchanged) to 1 (white); alpha is kept.
        /// </summary>
        public static Color BrightenUp(this Color AColor, double AFactor = 0.65)
        {
            if (AFactor < 0.0 || 1.0 < AFactor)
            {
                throw new ArgumentOutOfRangeException("Utilities.BrightenUp expect AFactor in range of 0..1.0 {0B6B1473-7B44-4F6D-8966-9B19FA4ADCC1}");
            }

            // Color is a struct, so result is a copy. Example: R = 100 with factor 0.65 adds (255
            // - 100) * 0.65 = 100.75, rounded to 101, giving 201; a factor of at most 1 keeps the
            // sum within 255.
            Color result = AColor;
            result.R += Convert.ToByte(((double)255 - result.R) * AFactor);
            result.G += Convert.ToByte(((double)255 - result.G) * AFactor);
            result.B += Convert.ToByte(((double)255 - result.B) * AFactor);
            return result;
        }

        public static string ToHexString(this System.Windows.Media.Color AColor)
        {
            return string.Format("#{0:X2}{1:X2}{2:X2}", AColor.R, AColor.G, AColor.B);
        }

        public static Color ToColor(this string AColorString, Color ADefault)
        {
            // Surrounding quotes and spaces are stripped, so '#FF8000' in quotes parses like
            // #FF8000; a null string stays null and yields ADefault.
            string chosen_color = AColorString?.Trim('\'', '"', ' ');
            if (!string.IsNullOrEmpty(chosen_color) && chosen_color[0] == '#')
            {
                // Only 7 characters (#RRGGBB, opaque) or 9 (#AARRGGBB) are accepted; any other
                // length or an invalid hex pair returns ADefault. Example: #80FF0000 gives alpha
                // 128, red 255.
                switch (chosen_color.Length)
                {
                    case 7:
                        byte r;
                        if (!byte.TryParse(chosen_color.Substring(1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture.NumberFormat, out r))
                            return ADefault;
                        byte g;
                        if (!byte.TryParse(chosen_color.Substring(3, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture.NumberFormat, out g))
                            return ADefault;
                        byte b;
                        if (!byte.TryParse(chosen_color.Substring(5, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture.NumberFormat, out b))
                            return ADefault;
                        return Color.FromRgb(r, g, b);
                    case 9:
                        byte a;
                        if (!byte.TryParse(chosen_color.Substring(1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture.NumberFormat, out a))
                            return ADefault;
                        byte r1;
                        if (!byte.TryParse(chosen_color.Substring(3, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture.NumberFormat, out r1))
                            return ADefault;
                        byte g1;
                        if (!byte.TryParse(chosen_color.Substring(5, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture.NumberFormat, out g1))
                            return ADefault;
                        byte b1;
                        if (!byte.TryParse(chosen_color.Substring(7, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture.NumberFormat, out b1))
                            return ADefault;
                        return Color.FromArgb(a, r1, g1, b1);
                }
            }
            return ADefault;
        }
    }
}
