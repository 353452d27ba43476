using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;


namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    [DebuggerStepThrough]
    public static class Utilities
    {
        /// <summary>
        /// Convert variant content into any (basic) default value type.
        /// Conversion example:
        /// <code>
        /// var i = ConvertVariant?lt;int>("123"); // i = 123
        /// var i = ConvertVariant?lt;int>(12.34); //i = 12
        /// var b = ConvertVariant?lt;bool>("yes"); // b = true
        /// </code>
        /// </summary>
        /// <typeparam name="T">
        /// Target type of conversion. Currently supported int, double, string, bool
        /// </typeparam>
        /// <param name="AVariant">Variable holding any unknown a value type</param>
        /// <param name="ADefault">
        /// Default value as applicable for the target type measurement conversion error
        /// </param>
        /// <param name="ASuccces">true upon return if conversion was successful, false when the value of AVariant is outside of T</param>
        /// <returns> Interpreted variable content of T or ADefault in case of error</returns>
        public static T ConvertVariant<T>(dynamic AVariant, T ADefault, out bool ASuccces)
        {
            ASuccces = true;
            if (AVariant is T)
            { // No conversion needed, return as is.
                return (T)AVariant;
            }
            try
            {
                switch (typeof(T).Name)
                {
                    case nameof(Object):
                        return (T)AVariant;
                    case nameof(Int16):
                    case nameof(Int32):
                    case nameof(Int64):
                        if (AVariant is short)
                        {
                            return (T)AVariant;
                        }
                        if (AVariant is int)
                        {
                            return (T)Convert.ChangeType(AVariant, typeof(T), CultureInfo.InvariantCulture);
                        }
                        if (AVariant is long)
                        {
                            return (T)Convert.ChangeType(AVariant, typeof(T), CultureInfo.InvariantCulture);
                        }
                        if (AVariant is ushort)
                        {
                            return (T)Convert.ChangeType(AVariant, typeof(T), CultureInfo.InvariantCulture);
                        }
                        if (AVariant is uint)
                        {
                            return (T)Convert.ChangeType(AVariant, typeof(T), CultureInfo.InvariantCulture);
                        }
                        if (AVariant is ulong)
                        {
                            return (T)Convert.ChangeType(AVariant, typeof(T), CultureInfo.InvariantCulture);
                        }
                        if (AVariant is double)
                        {
                            return (T)Convert.ChangeType(AVariant, typeof(T), CultureInfo.InvariantCulture);
                        }
                        if (AVariant is string)
                        {
                            return (T)Convert.ChangeType(AVariant, typeof(T), CultureInfo.InvariantCulture);
                        }

                        break;
                    case nameof(Double):
                        if (AVariant is short)
                        {
                            return (T)Convert.ToDouble(AVariant);
                        }
                        if (AVariant is int)
                        {
                            return (T)Convert.ToDouble(AVariant);
                        }
                        if (AVariant is long)
                        {
                            return (T)Convert.ToDouble(AVariant);
                        }
                        if (AVariant is double)
                        {
                            return (T)AVariant;
                        }
                        if (AVariant is string)
                        { // Wichtig CultureInfo.InvariantCulture bei der Zahlenkonvertierung, weil Excel-Werte unabhängig von der Systemeinstellung
                          // immer als "US" geschrieben werden, d.h. als Dezimalpunkt.
                            return (T)Convert.ToDouble(AVariant, CultureInfo.InvariantCulture);
                        }

                        break;
                    case nameof(String):
                        if (AVariant is short)
                        {
                            return (T)AVariant.ToString();
                        }

                        if (AVariant is int)
                        {
                            return (T)AVariant.ToString();
                        }
                        if (AVariant is long)
                        {
                            return (T)AVariant.ToString();
                        }
                        if (AVariant is ushort)
                        {
                            return (T)AVariant.ToString();
                        }
                        if (AVariant is uint)
                        {
                            return (T)AVariant.ToString();
                        }
                        if (AVariant is ulong)
                        {
                            return (T)AVariant.ToString();
                        }
                        if (AVariant is double)
                        {
                            return (T)Convert.ToString(AVariant, CultureInfo.InvariantCulture);
                        }
                        if (AVariant is string)
                        {
                            return (T)Convert.ToString(AVariant, CultureInfo.InvariantCulture);
                        }
                        if (AVariant is bool)
                        {
                            return (T)(dynamic)(AVariant ? "true" : "false");
                        }

                        if (AVariant == null)
                        {
                            return (T)(dynamic)"";
                        }

                        break;
                    case nameof(Boolean):
                        if (AVariant is bool)
                        {
                            return (T)AVariant;
                        }

                        if (AVariant is string)
                        { // either "yes"/"true" or "no"/"false" allowed
                            if (AVariant.Equals("yes") || AVariant.Equals("true"))
                            {
                                return (T)(dynamic)true;
                            }

                            if (AVariant.Equals("no") || AVariant.Equals("false"))
                            {
                                return (T)(dynamic)false;
                            }
                        }

                        break;
                }
            }
            catch (Exception)
            {
            }

            ASuccces = false;
            return ADefault;
        }

        /// <summary>
        /// Imitiation of VBA's CreateObject,
        /// </summary>
        /// <typeparam name="T">Type of returned object without ?. Must be a reference type</typeparam>
        /// <param name="AClsid">GUID for COM object</param>
        /// <returns>Object of type T or null when the given CLSID do not exist or no rights gien for creatiing</returns>
        public static T? GetObject<T>(string AClsid) where T : class
        {
            try
            {
                if (AClsid.IsNullOrEmpty())
                {
#if NETFRAMEWORK || NETSTANDARD2_1_OR_GREATER || NET6_0_OR_GREATER
                    return null;
#else
                    return default;
#endif
                }

                // the class of this assembly that carries the CLSID as its [Guid] (without the types that cannot be loaded, as WPF's
                // under Mono), else the COM server registered for it
                Type[] types;
                try { types = typeof(Utilities).Assembly.GetTypes(); }
                catch (System.Reflection.ReflectionTypeLoadException e) { types = e.Types; }
                Type type = Array.Find(types, t => t != null && t.IsClass && !t.IsAbstract && t.GUID == new Guid(AClsid));
                if (type != null)
                    return Activator.CreateInstance(type) as T;

                return Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid(AClsid))) as T;
            }
            catch (COMException)
            {
#if NETFRAMEWORK || NETSTANDARD2_1_OR_GREATER || NET6_0_OR_GREATER
                return null;
#else
                return default;
#endif
            }
            catch (FileNotFoundException)
            {
#if NETFRAMEWORK || NETSTANDARD2_1_OR_GREATER || NET6_0_OR_GREATER
                return null;
#else
                return default;
#endif
            }
            catch (Exception)
            {
#if NETFRAMEWORK || NETSTANDARD2_1_OR_GREATER || NET6_0_OR_GREATER
                return null;
#else
                return default;
#endif
            }
        }


        public static Size Union(Size ADestSize, Size ASourceSize)
        {
            return new Size(Math.Max(ADestSize.Width, ASourceSize.Width), Math.Max(ADestSize.Height, ASourceSize.Height));
        }
        public static bool DeleteFirstStringIf(ref string AString, string ASubString)
        {
            if (AString.StartsWith(ASubString))
            {
                AString = AString.Substring(ASubString.Length);
                return true;
            }
            return false;
        }

        public static bool DeleteLastCharIf(ref string AStr, char AChr)
        {
            if (AStr.EndsWith(AChr.ToString()))
            {
                AStr = AStr.Substring(0, AStr.Length - 1);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Find matching parenthesis counted by stack and return index.
        /// </summary>
        /// <param name="AString">Text</param>
        /// <param name="AStartIndex">Index where to start searching forward (first char, find '('). Avoid to start with __index string behind "("__.</param>
        /// <param name="AOpeningChar">Character for openening a clamped section.</param>
        /// <param name="AClosingChar">Character for closing a clamped section.
        /// At first string type or a container. For non-string container see sibling function FindMatchingClamp with generic.
        /// </param>
        /// <param name="AStackCount">Start the matching process already one step above</param>
        /// <returns>Index of the last character, -1 if no match was found</returns>
        public static int FindMatchingClamp(this string AString, int AStartIndex, char AOpeningChar, char AClosingChar, int AStackCount = 0)
        {
            if (AStartIndex >= 0)
            {
                for (int i = AStartIndex; i < AString.Length; i++)
                {
                    var c = AString[i];
                    if (c == AOpeningChar)
                    {
                        ++AStackCount;
                    }
                    else if (c == AClosingChar)
                    {
                        --AStackCount;
                        if (AStackCount == 0)
                        {
                            return i;
                        }
                    }
                }
            }

            return -1;
        }
        
        /// <summary>
        /// returns a file name with a new extension.
        /// In contrast to System.IO.Path.ChangeExtension it does NOT set the extension to  AFilename if no extensionis there
        /// </summary>
        /// <param name="AFileName"></param>
        /// <param name="ANewExtension">including the '.'</param>
        /// <returns></returns>

        public static string ChangeFileExt(this string AFileName, string ANewExtension)
        {
            int LPP = AFileName.LastIndexOf('.');
            if (LPP > -1 && LPP > AFileName.LastIndexOfAny(new[] { '\\', '/' }))
            {
                return AFileName.Substring(0, LPP) + ANewExtension;
            }
            else
            {
                return AFileName;
            }
        }
        /// <summary>
        /// convert a pure bytes number to a handy user friendly representation.
        /// e.g. 2000 Bytes => 2KiB
        /// </summary>
        /// <param name="APureBytes"></param>
        /// <returns></returns>
        public static string BytesToHandySize(this Int64 APureBytes, System.IFormatProvider? AFormatInfo = null)
        {
            string[] suffixes = new string[] { "B", "KiB", "MiB", "GiB", "TiB", "PiB" };

            int index = 0;
            double temp = APureBytes;

            // Loop divides by 1024 up to the proper suffix.
            while (temp >= 1024 && index < 5)
            {
                temp /= 1024;
                index++;
            }
            int wholeNumber = (int)Math.Round(temp);

            return wholeNumber.ToString("D", AFormatInfo ?? System.Globalization.CultureInfo.InvariantCulture) + " " + suffixes[index];
        }
        /// <summary>
        /// create stream from a string with Unicode text encoding
        /// </summary>
        /// <param name="AString"></param>
        /// <returns>new stream with string content</returns>
        public static Stream ToStream(this string AString)
        {
            return AString.ToStream(Encoding.Unicode);
        }

        /// <summary>
        /// create stream from a string with some text encoding
        /// </summary>
        /// <param name="AString"></param>
        /// <returns>new stream with string content</returns>
        public static Stream ToStream(this string AString, Encoding AEncoding)
        {
            return new MemoryStream(AEncoding.GetBytes(AString ?? ""));
        }
        /// <summary>
        /// runs int.TryParse and evaluates the useable value containing the given integer as text, if there is a possibility to use it as one, not more, no less. 
        /// </summary>
        /// <param name="AInput"></param>
        /// <returns>result of int parsing and conversion</returns>
        public static int TryParseInt(this string AInput, int ADefault = int.MaxValue, System.Globalization.CultureInfo? culture = null)
        {
            int LResult;
            if (int.TryParse(AInput,
                NumberStyles.Integer,
                culture ?? System.Globalization.CultureInfo.InvariantCulture,
                out LResult))
            {
                return LResult;
            }

            return ADefault;
        }
        /// <summary>
        /// runs long.TryParse and evaluates the useable value containing the given long Integer as text, if there is a possibility to use it as one, not more, no less. 
        /// </summary>
        /// <param name="AInput"></param>
        /// <returns>result of int parsing and conversion</returns>
        public static long TryParseLong(this string AInput, long ADefault = long.MaxValue, System.Globalization.CultureInfo? culture = null)
        {
            long LResult;
            if (long.TryParse(AInput,
                NumberStyles.Integer,
            culture ?? System.Globalization.CultureInfo.InvariantCulture,
                out LResult))
            {
                return LResult;
            }

            return ADefault;
        }
        public static double TryParseDouble(this string AInput, double ADefault = Double.NaN, System.Globalization.CultureInfo? ACulture = null)
        {
            double LResult;
            if (double.TryParse(AInput,
                NumberStyles.Float,
            ACulture ?? System.Globalization.CultureInfo.InvariantCulture,
                out LResult))
            {
                return LResult;
            }

            return ADefault;
        }
    }
}
