/*
 * A WPF binding converter that yields true when a collection of informations has at least one
 * entry.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Data;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  [ValueConversion(typeof(ObservableCollection<IInformation>), typeof(bool))]
  public class Informations2Boolean : IValueConverter
  {
    #region IValueConverter - Members
    public object Convert(object AValue, Type targetType, Object parameter, CultureInfo culture)
    {
      // Null, or a value of any other type, gives false rather than an error.
      ObservableCollection<IInformation> Data = AValue as ObservableCollection<IInformation>;
      return (Data != null) && (Data.Count > 0);
    }

    /// <summary>
    /// The converter is one-way: converting back throws.
    /// </summary>
    public object ConvertBack(Object value, Type targetType, Object parameter, CultureInfo culture)
    {
      throw new NotImplementedException();
    }
    #endregion
  }
}
