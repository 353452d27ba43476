/*
 * Returns the step width that RangeXX.CreateBaseSteps derives from a bound range and grid spacing,
 * for use as a tile size; an optional third value converts the range ends first. Missing or
 * mistyped first two values give 0.0, and the computed start is discarded.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Data;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public class GalreriaRanges2TileSize : IMultiValueConverter
  {
    public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      if (values.Length < 2 || !(values[0] is RangeXX) || !(values[1] is double))
        return 0.0;

      var ranges = new RangeXX((RangeXX)values[0]);
      double gridSpacing = (double)values[1];

      XXXCommon.IConverter xConverter = null;
      if (values.Length > 2 && values[2] is XXXCommon.IConverter)
        xConverter = values[2] as XXXCommon.IConverter;

      if (xConverter != null)
      {
        ranges.Start = (double)xConverter.Convert(ranges.Start);
        ranges.Stop = (double)xConverter.Convert(ranges.Stop);
      }

      double start;
      double range;

      ranges.CreateBaseSteps(gridSpacing, out start, out range);

      return range;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
    {
      throw new NotImplementedException();
    }
  }
}
