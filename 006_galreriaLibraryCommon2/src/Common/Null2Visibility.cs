/*
 * Maps whether the bound value is null to a Visibility chosen by the converter parameter; an
 * unknown or missing parameter acts like "IsNotNull".
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  [ValueConversion(typeof(object), typeof(Visibility))]
  public class Null2Visibility : IValueConverter
  {
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
      switch (parameter as string)
      {
        case "IsNotNull":
          if (value != null)
            return Visibility.Visible;
          else
            return Visibility.Collapsed;
        case "IsNull":
          if (value == null)
            return Visibility.Visible;
          else
            return Visibility.Collapsed;
        // For a non-null value this returns DependencyProperty.UnsetValue, so the binding falls
        // back to its FallbackValue or the property's default instead of forcing Visible.
        case "IsNotNullAsUnset":
          if (value != null)
            return DependencyProperty.UnsetValue;
          else
            return Visibility.Collapsed;
        default:
          if (value != null)
            return Visibility.Visible;
          else
            return Visibility.Collapsed;
      }
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
      throw new NotImplementedException();
    }
  }
}
