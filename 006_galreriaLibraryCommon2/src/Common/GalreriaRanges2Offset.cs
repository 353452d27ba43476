/*
 * Computes the negative offset that aligns a tiled grid background with an element's position in
 * its window. It takes a RangeXX, a grid spacing and the element, optionally passes the range ends
 * through a fourth-value converter, and lets RangeXX.CreateBaseSteps derive a base start and step.
 * It then wraps the element's window position plus that start into a span of ten steps.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Data;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public class GalreriaRanges2Offset : IMultiValueConverter
  {
    public object Convert(object[] values, Type targetType, object parameter, 
      System.Globalization.CultureInfo culture)
    {
      // Returns 0.0 instead of throwing when fewer than three values arrive or any of them has the
      // wrong type.
      if (values.Length < 3 || !(values[0] is RangeXX) || !(values[1] is double)
        || !(values[2] is FrameworkElement))
        return 0.0;

      var ranges = new RangeXX((RangeXX)values[0]);
      double gridSpacing = (double)values[1];
      Point origin = new Point(0, 0);

      var frameWorkElement = (values[2] as FrameworkElement);

      // Outside a window the origin stays at (0, 0), so only the range start contributes.
      Window window1 = Window.GetWindow(frameWorkElement);
      if (window1 != null)
      {
        origin = frameWorkElement.TranslatePoint(
            new Point(0, 0), window1);
      }


      XXXCommon.IConverter xConverter = null;
      if (values.Length > 3 &&  values[3] is XXXCommon.IConverter)
        xConverter = values[3] as XXXCommon.IConverter;

      if (xConverter != null)
      {
        ranges.Start = (double)xConverter.Convert(ranges.Start);
        ranges.Stop = (double)xConverter.Convert(ranges.Stop);
      }
      
      double start;
      double range;
      
      ranges.CreateBaseSteps(gridSpacing, out start, out range);

      // The wrap length is ten base steps.
      range *= 10;
      if (parameter != null)
      {
        string str = parameter as string;
        // Example: origin.X 35, start 0 and a wrapped range of 100 give -(35 % 100) = -35; the "y"
        // variant also adds one grid spacing and subtracts start instead of adding it.
        if (str != null && str.Equals("y", StringComparison.OrdinalIgnoreCase))
          start = -((origin.Y + gridSpacing - start) % range);
        else
          start = -((origin.X + start) % range);
      }
      else
        start = -((origin.X + start) % range);

      return start;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
    {
      throw new NotImplementedException();
    }
  }
}
