using System;
using System.Windows;
using System.Windows.Data;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  /// <summary>
  /// A multi-binding converter that calculates math between binding variables.
  /// </summary>
  public class MathConverter : IMultiValueConverter
  {
    /// <summary>
    /// Calculates math between multiple objects. Each object is treated with the operator between it.
    /// </summary>
    /// <param name="value">The values, in the order they are provided.</param>
    /// <param name="targetType">The type of binding target property.</param>
    /// <param name="parameter">The operators to use, must be one less in length than <paramref name="value"/>.</param>
    /// <param name="culture">The culture to use in the converter.</param>
    /// <returns>A <see cref="System.Double"/> equal to the result of the calculation.</returns>
    public object Convert(object[] value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      double[] doubles = new double[value.Length];

      // Any parameter other than a string gives NaN.
      if (parameter == null || parameter == DependencyProperty.UnsetValue || !(parameter is string))
        return double.NaN;

      string operators = (string)parameter;

      for (int i = 0; i < value.Length; i++)
      {
        // Only boxed doubles are accepted; an int or a numeric string gives NaN rather than being
        // converted.
        if (value[i] == null || value[i] == DependencyProperty.UnsetValue || !(value[i] is double))
          return double.NaN;

        doubles[i] = (double)value[i];
      }

      // There must be one operator per gap. Evaluation runs strictly left to right with no
      // precedence: values 2, 3, 4 with "+*" give (2+3)*4 = 20.
      if (operators.Length != doubles.Length - 1)
        return double.NaN;

      if (doubles.Length == 0)
        return double.NaN;

      var val = doubles[0];
      for (int i = 1; i < doubles.Length; i++)
      {
        // An unrecognised operator character silently skips its operand. Division by zero yields
        // infinity or NaN, not an exception.
        switch (operators[i - 1])
        {
          case '+':
            val += doubles[i];
            break;
          case '-':
            val -= doubles[i];
            break;
          case '*':
            val *= doubles[i];
            break;
          case '/':
            val /= doubles[i];
            break;
        }
      }
      return val;
    }

    public object[] ConvertBack(object value, Type[] targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      throw new NotImplementedException();
    }
  }
}
