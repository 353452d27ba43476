/*
 * Extension methods for strings. They make a name usable as a file name, append a bracketed
 * condition to a query, parse a command of the form word[name] parameter, and capitalise the first
 * character.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

using System.Text;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    //! This class defines a new string extensions.
    public static class StringExtensions
    {

        //! This procedure makes a string usable to wrote in a file.
        public static String MakeFileable(this string AName)
        {
            // Replaces each character that is not allowed in Windows file names with '_', '-' or a
            // single quote. For example, "a/b:c?" becomes "a_b-c_".
            StringBuilder ret = new StringBuilder(AName);
            ret.Replace('/', '_');
            ret.Replace('\\', '_');
            ret.Replace(':', '-');
            ret.Replace('*', '-');
            ret.Replace('?', '_');
            ret.Replace('\"', '\'');
            ret.Replace('>', '-');
            ret.Replace('<', '-');
            ret.Replace('|', '_');
            return ret.ToString();
        }

        //! This function adds a restriction query to a string.
        public static String AddCondition(this String AQuery, String ACondition, String AOperation = "and")
        {
            // If the query already ends with a bracketed condition, the new one is joined inside
            // the brackets. "item" with "x=1" gives "item[x=1]", and adding "y=2" then gives
            // "item[x=1 and y=2]".
            if (AQuery.Length >= 1 && AQuery[AQuery.Length - 1] == ']')
                return AQuery.Insert(AQuery.Length - 1, " " + AOperation + " " + ACondition);
            else
                return AQuery + "[" + ACondition + "]";
        }

        //! This function splits a command into its keywords
        public static Boolean SplitCommand(this String ASourceCommand, out String ACommandType, out String ACommandName, out String ACommandParameter)
        {
            // Matches a word, an optional [name], then an optional parameter. The parameter is
            // either quoted text or unquoted text without quotes or brackets. "set[speed] 10"
            // yields type "set", name "speed" and parameter "10".
            String pattern = @"^\s*(?<cmd>\w+){1}(\[(?<name>\w*)\])?(\s+((?:[\'\x22](?<parameter>.+)[\'\x22])|(?<parameter>[^\'\x22\[\]]+)))?\s*$";

            Match m = Regex.Match(ASourceCommand, pattern);
            if (!m.Success)
            {
                // On failure all outputs are empty strings, so callers must check the return value
                // rather than test for null.
                ACommandType = ACommandName = ACommandParameter = String.Empty;
                return false;
            }

            ACommandType = m.Groups["cmd"].Value.Trim();
            ACommandName = m.Groups["name"].Value.Trim();
            ACommandParameter = m.Groups["parameter"].Value.Trim();

            return true;
        }

        public static String ToUpperFirstChar(this String AInput)
        {
            if (String.IsNullOrEmpty(AInput))
                return AInput;

            // Only the first character is uppercased, in the current culture. Null or empty input
            // is returned as given.
            return AInput.First().ToString().ToUpper() + AInput.Substring(1);
        }
    }
}
