/*
 * Converts the main regression kind between the enum and lower-case text.
 */
using System;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  using System.Windows;

  static public class MainRegressionExtension
  {
    static public TMainRegression ConvertToMainRegression(this string AMainRegression)
    {
      // Matching ignores case, so "Linear" is accepted. Any other text, including empty or
      // whitespace, ends in an exception.
      if(!string.IsNullOrWhiteSpace(AMainRegression)) switch (AMainRegression.ToLower()) {
        case "linear" : return TMainRegression.Linear;
        case "quadratic" : return TMainRegression.Quadratic;
      }
      throw new System.IndexOutOfRangeException(AMainRegression.ToString());
    }

    static public string ConvertToString(this TMainRegression AMainRegression)
    {
      switch (AMainRegression) {
        case TMainRegression.Linear: return "linear";
        case TMainRegression.Quadratic: return "quadratic";
        default: throw new IndexOutOfRangeException(AMainRegression.ToString());
      }
    }
  }
}
