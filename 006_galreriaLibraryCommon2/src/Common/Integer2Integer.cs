/*
 * Shifts an integer binding by a constant given as the converter parameter in the form "+N",
 * adding N toward the target and subtracting it on the way back so the two directions cancel.
 * Values that are neither int nor string pass through unchanged, as does any parameter that
 * DeleteFirstStringIf rejects for "+" or whose remainder fails to parse.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  #region Converter

  [ValueConversion(typeof(int), typeof(int))]
  public class Integer2Integer : IValueConverter
  {
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
      int value_;
      // Strings go through Convert.ToInt32, which throws on non-numeric text rather than passing
      // it through.
      if (value is int)
         value_ = (int)value;
      else if (value is string)
         value_ = System.Convert.ToInt32(value);
      else
        return value;
      

      var str = parameter as string;
      str = str.Trim();

      if (Utilities.DeleteFirstStringIf(ref str, "+"))
      {
        str = str.Trim();
        int add;
        // Example: value 4 with parameter "+ 3" returns 7 if DeleteFirstStringIf accepts the "+"
        // and leaves "3"; on a parse failure the original object, possibly a string, is returned
        // rather than the parsed int.
        if (int.TryParse(str, NumberStyles.Any, CultureInfo.InvariantCulture, out add))
          return value_ + add;
        else
          return value;
      }
      else
        return value; 
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {

      int value_;
      if (value is int)
        value_ = (int)value;
      else if (value is string)
        value_ = System.Convert.ToInt32(value);
      else
        return value;


      var str = parameter as string;
      str = str.Trim();

      if (Utilities.DeleteFirstStringIf(ref str, "+"))
      {
        str = str.Trim();
        int add;
        if (int.TryParse(str, NumberStyles.Any, CultureInfo.InvariantCulture, out add))
          return value_ - add;
        else
          return value;
      }
      else
        return value;
    }
  }
  #endregion
}
