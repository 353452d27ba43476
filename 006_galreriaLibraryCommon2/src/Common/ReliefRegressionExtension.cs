/*
 * Converts relief regression kinds between the enum and text, ignoring case when parsing.
 */
using System;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  using System.Windows;

  static public class ReliefRegressionExtension
  {
    static public TReliefRegression ConvertToReliefRegression(this string AReliefRegression)
    {
      if (AReliefRegression != null) switch (AReliefRegression.ToLower()) {
          // Empty text counts as Linear, while null or unknown text falls through to
          // NotInitialized.
          case "": return TReliefRegression.Linear;
          case "linear": return TReliefRegression.Linear;
          case "quadratic": return TReliefRegression.Quadratic;
          case "parabolic": return TReliefRegression.Parabolic;
          case "tangential_parabolic": return TReliefRegression.TangentialParabolic;
      }
      return TReliefRegression.NotInitialized;
    }

    /// <summary>
    /// Unlike the overload above, empty text is not Linear here: null, empty and unknown text all
    /// return ADefault.
    /// </summary>
    static public TReliefRegression ConvertToReliefRegression(
        this string AReliefRegression,
        TReliefRegression ADefault)
    {
      if (AReliefRegression != null) switch (AReliefRegression.ToLower()) {
          case "linear": return TReliefRegression.Linear;
          case "quadratic": return TReliefRegression.Quadratic;
          case "parabolic": return TReliefRegression.Parabolic;
          case "tangential_parabolic": return TReliefRegression.TangentialParabolic;
      }
      return ADefault;
    }

    static public string ConvertToString(this TReliefRegression AReliefRegression)
    {
      switch (AReliefRegression) {
        case TReliefRegression.Linear: return "linear";
        case TReliefRegression.Quadratic: return "quadratic";
        case TReliefRegression.Parabolic: return "parabolic";
        case TReliefRegression.TangentialParabolic: return "tangential_parabolic";
        // NotInitialized has no case of its own, so it throws like any unlisted value.
        default: throw new System.IndexOutOfRangeException("{87346B7C-01E8-478E-9F28-4F15282A5E2A}" + AReliefRegression.ToString());
      }
    }
  }
}
