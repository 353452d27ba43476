/*
 * Two attached properties for WPF elements: IsVisible turns a true/false value into the element's
 * Visibility through its change callback, and ColumnLayouter just stores a ColumnLayouter object
 * on any DependencyObject for other code to read back.
 */
using System.Windows;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public static class ControlProperties
  {
    #region IsVisible

    /// <summary>
    /// Defaults to true, and WPF runs no change callback for a default value, so an element keeps
    /// its own Visibility until a value is actually set.
    /// </summary>
    public static readonly DependencyProperty IsVisibleProperty =
      DependencyProperty.RegisterAttached("IsVisible", typeof(bool), typeof(ControlProperties),
                                          new PropertyMetadata(true, IsVisibleChanged));

    public static object GetIsVisible(DependencyObject obj)
    {
      return (bool)obj.GetValue(IsVisibleProperty);
    }

    public static void SetIsVisible(DependencyObject obj, object value)
    {
      // SetCurrentValue changes the value without removing a binding or style setter that targets
      // the property.
      obj.SetCurrentValue(IsVisibleProperty, value);
    }

    public static void IsVisibleChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
    {
      if (obj is FrameworkElement LElement)
      {
        // Targets that are not FrameworkElements are ignored, and false gives Collapsed rather
        // than Hidden, so the element also gives up its layout space.
        if (args.NewValue is bool LIsVisible)
          LElement.Visibility = LIsVisible ? Visibility.Visible : Visibility.Collapsed;
      }
    }

    #endregion Isvisible

    #region ColumnLayout

    public static readonly DependencyProperty ColumnLayouterProperty =
      DependencyProperty.RegisterAttached("ColumnLayouter", typeof(ColumnLayouter), typeof(ControlProperties));

    public static ColumnLayouter GetLayouter(DependencyObject obj)
    {
      return (ColumnLayouter)obj.GetValue(ColumnLayouterProperty);
    }

    public static void SetLayouter(DependencyObject obj, ColumnLayouter value)
    {
      obj.SetCurrentValue(ColumnLayouterProperty, value);
    }
    #endregion
  }
}
