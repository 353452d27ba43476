/*
 * Turns an integer into Visible or Collapsed according to a named comparison passed as the
 * converter parameter. Non-integer values, including null, yield Visible, and an unknown or
 * missing parameter behaves like "GreaterThanZero".
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  [ValueConversion(typeof(int), typeof(Visibility))]
  public class Integer2Visibility : IValueConverter
  {
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
      if (value is int)
      {
        int intValue = (int)value;
        // Names are matched exactly and case-sensitively. Example: for a value of 1,
        // "GreaterThanOne" collapses while "EqualToOne" and "GreaterOrEqualThanZero" show the
        // element.
        switch (parameter as string)
        {
          case "GreaterOrEqualThanZero":
            if (intValue >= 0)
              return Visibility.Visible;
            else
              return Visibility.Collapsed;
          case "GreaterThanZero":
            if (intValue > 0)
              return Visibility.Visible;
            else
              return Visibility.Collapsed;
          case "GreaterThanOne":
            if (intValue > 1)
              return Visibility.Visible;
            else
              return Visibility.Collapsed;
          case "EqualToZero":
            if (intValue == 0)
              return Visibility.Visible;
            else
              return Visibility.Collapsed;
          case "EqualToOne":
            if (intValue == 1)
              return Visibility.Visible;
            else
              return Visibility.Collapsed;
          default:
            if (intValue > 0)
              return Visibility.Visible;
            else
              return Visibility.Collapsed;
        }
      }
      // Reached only for non-int values, so boxed longs or numeric strings are shown.
      return Visibility.Visible;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
      throw new NotImplementedException();
    }
  }
}
