/*
 * Adds zoom, rubber-band zoom, right-drag panning, Ctrl+mouse-wheel zoom and touch pinch/pan to a
 * WPF ScrollViewer through attached properties. All per-viewer state lives in those properties on
 * the viewer itself, not in static fields. Setting one of the Is…Enabled properties runs a change
 * callback that attaches or detaches the matching event handlers. Those handlers read and write
 * RubberBandStart, RubberBandRect, IsRubberBandActive and PanStart, and change Zoom and the scroll
 * offsets. Zoom changes from any path pass through the Zoom change callback, which clamps the
 * value against how the content fits the viewport and applies it as a ScaleTransform on the
 * Content's LayoutTransform. The static commands take the viewer as their parameter, and the two
 * routed page commands are raised when a horizontal touch flick starts at a scroll edge.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common;

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

/// <summary>
/// Erweitert den StandardScrollViewer um Zoom und Rubber-Band-Selektion
///<para>Xaml-Abbildung:</para>
///<code>&lt;ScrollViewer
///    zGraphicControl:ExtendedScrollViewer.Zoom=&quot;1&quot;
///    zGraphicControl:ExtendedScrollViewer.IsRubberBandEnabled=&quot;True&quot;
///    zGraphicControl:ExtendedScrollViewer.IsMouseWheelPanningEnabled=&quot;True&quot;
///    zGraphicControl:ExtendedScrollViewer.IsMouseWheelZoomEnabled=&quot;True&quot;
///    zGraphicControl:ExtendedScrollViewer.IsGesturesZoomEnabled=&quot;True&quot;
///    VerticalScrollBarVisibility=&quot;Auto&quot;
///    HorizontalScrollBarVisibility=&quot;Auto&quot;&gt;
///   &lt;Grid&gt;
///    &lt;Grid.LayoutTransform&gt;
///        &lt;ScaleTransform ScaleX=&quot;{Binding RelativeSource={RelativeSource FindAncestor, AncestorType=ScrollViewer}, Path=(zGraphicControl:ExtendedScrollViewer.Zoom)}&quot;
///                        ScaleY=&quot;{Binding RelativeSource={RelativeSource FindAncestor, AncestorType=ScrollViewer}, Path=(zGraphicControl:ExtendedScrollViewer.Zoom)}&quot;&gt;
///    &lt;/Grid.LayoutTransform&gt;
///    &lt;/Grid&gt;
///&lt;/ScrollViewer&gt;</code>
///<para>Verwendung im Code:</para>
///<code>Dim gc = new System.Windows.Controls.ScrollViewer();
///Dim gcCanvas = new System.Windows.Controls.Canvas();
///gcCanvas.LayoutTransform = new System.Windows.Media.ScaleTransform();
///
///Const sBindingString = "{Binding " +
///                       "RelativeSource={RelativeSource FindAncestor, AncestorType=ScrollViewer}, " +
///                       "Path=(ExtendedScrollViewer.Zoom)}"
///
///BindingOperations.SetBinding(
///    gcCanvas.LayoutTransform, ScaleTransform.ScaleXProperty, New System.Windows.Data.Binding(sBindingString));
///
///BindingOperations.SetBinding(
///    gcCanvas.LayoutTransform, ScaleTransform.ScaleYProperty, New System.Windows.Data.Binding(sBindingString));
///
///ExtendedScrollViewer.SetIsRubberBandEnabled(gc, True)
///ExtendedScrollViewer.SetIsMouseWheelZoomEnabled(gc, True)</code>
/// </summary>
public static class ExtendedScrollViewer
{
    #region Zoom

    #region Variablen

    /// <summary>
    /// NextPage-Command
    /// </summary>
    public static RoutedCommand NextPageRoutedCommand = new("NextPage", typeof(ExtendedScrollViewer));

    /// <summary>
    /// PreviousPage-Command
    /// </summary>
    public static RoutedCommand PreviousPageRoutedCommand = new("PreviousPage", typeof(ExtendedScrollViewer));

    /// <summary>
    /// Zoomt rein
    /// </summary>
    public static readonly DelegateCommand ZoomInCommand =
        new(ASender =>
            {
                // The command parameter must be the control carrying Zoom; any other parameter
                // makes the step a no-op.
                if (ASender is not Control gcContentControl)
                {
                    return;
                }

                var dZoom = (double)gcContentControl.GetValue(ZoomProperty);

                // Each step multiplies by 1.1 and caps at CMaxZoom, so 7.0 gives 7.7 and 7.5 is
                // stored. SetCurrentValue keeps any binding on Zoom in place.
                gcContentControl.SetCurrentValue(ZoomProperty, Math.Min(CMaxZoom, dZoom * 1.1));
            },
            ASender =>
            {
                if (ASender is not Control gcContentControl)
                {
                    return false;
                }

                // CanExecute turns false once the cap is reached, so a bound button is disabled at
                // 7.5.
                if ((double)gcContentControl.GetValue(ZoomProperty) >= CMaxZoom)
                {
                    return false;
                }

                return true;
            });

    /// <summary>
    /// Zoomt raus
    /// </summary>
    public static readonly DelegateCommand ZoomOutCommand =
        new(ASender =>
            {
                if (ASender is not Control gcContentControl)
                {
                    return;
                }

                var dZoom = (double)gcContentControl.GetValue(ZoomProperty);

                // Dividing by 1.1 undoes one zoom-in step, and the result is floored at CMinZoom.
                // For example, 0.105 gives about 0.0955, so 0.1 is stored.
                gcContentControl.SetCurrentValue(ZoomProperty, Math.Max(CMinZoom, dZoom * 1.0 / 1.1));
            },
            ASender =>
            {
                var gcContentControl = ASender as ContentControl;
                // When the parameter is not a ContentControl with FrameworkElement content, the
                // fit check cannot be made and zooming out stays allowed.
                if (gcContentControl?.Content is not FrameworkElement gcElement)
                {
                    return true;
                }

                var dZoom = (double)gcContentControl.GetValue(ZoomProperty);

                if (dZoom <= CMinZoom)
                {
                    return false;
                }

                // This is the same lower bound as in ZoomChanged: 90 % of the smaller
                // viewer-to-content ratio. A 800×600 viewer with 1000×1000 content gives min(0.8,
                // 0.6) × 0.9 = 0.54, so zoom-out is disabled at or below 0.54.
                var dComparison
                    = Math.Min(gcContentControl.ActualWidth / gcElement.ActualWidth,
                               gcContentControl.ActualHeight / gcElement.ActualHeight)
                      * 0.9;

                if (dZoom <= dComparison)
                {
                    return false;
                }

                return true;
            });

    /// <summary>
    /// Zoomt zur Größe des Contents
    /// </summary>
    public static readonly DelegateCommand ZoomToContentSizeCommand
        = new(ASender =>
              {
                  var gcContentControl = ASender as ContentControl;
                  // Viewers under 30 px wide or high are skipped, and the command does nothing.
                  if (gcContentControl is null
                      || gcContentControl.ActualWidth < 30
                      || gcContentControl.ActualHeight < 30)
                  {
                      return;
                  }

                  // Stretched content follows the viewer's size, so no fit factor is computed for
                  // it. The same check also returns when Content is null or not a
                  // FrameworkElement.
                  if (gcContentControl.Content is not FrameworkElement gcElement
                      || gcElement.HorizontalAlignment == HorizontalAlignment.Stretch
                      || gcElement.VerticalAlignment == VerticalAlignment.Stretch)
                  {
                      return;
                  }

                  // Guards the divisions below against zero before the content has been laid out.
                  if (gcElement.ActualWidth <= 0 || gcElement.ActualHeight <= 0)
                  {
                      return;
                  }

                  // Fits the whole content with a 50 px margin: a 850×650 viewer and 400×300
                  // content give min(800/400, 600/300) = 2. SetValue stores a local value, which
                  // replaces any binding on Zoom, unlike the SetCurrentValue calls in the step
                  // commands.
                  gcContentControl.SetValue(ZoomProperty,
                                            Math.Min((gcContentControl.ActualWidth - 50) / gcElement.ActualWidth,
                                                     (gcContentControl.ActualHeight - 50) / gcElement.ActualHeight));
              });

    /// <summary>
    /// Zoomt zur Breite des Contents
    /// </summary>
    public static readonly DelegateCommand ZoomToContentWidthCommand
        = new(ASender =>
              {
                  var gcContentControl = ASender as ContentControl;
                  // Only the width is checked, since the height plays no part in this factor.
                  if (gcContentControl is null || gcContentControl.ActualWidth < 30)
                  {
                      return;
                  }

                  if (gcContentControl.Content is not FrameworkElement gcElement
                      || gcElement.HorizontalAlignment == HorizontalAlignment.Stretch)
                  {
                      return;
                  }

                  if (gcElement.ActualWidth <= 0)
                  {
                      return;
                  }

                  // Fits the width only: a viewer 850 wide and content 400 wide give 800/400 = 2.
                  // The content may then extend beyond the viewport vertically.
                  gcContentControl.SetValue(ZoomProperty,
                                            (gcContentControl.ActualWidth - 50) / gcElement.ActualWidth);
              });

    /// <summary>
    /// Abhängigkeits-Eigenschaft
    /// </summary>
    public static readonly DependencyProperty ZoomProperty
        = DependencyProperty.RegisterAttached("Zoom",
                                              typeof(double),
                                              typeof(ExtendedScrollViewer),
                                              new FrameworkPropertyMetadata
                                              {
                                                  DefaultValue = 1.0,
                                                  AffectsMeasure = true,
                                                  AffectsParentMeasure = true,
                                                  AffectsParentArrange = true,
                                                  AffectsArrange = true,
                                                  AffectsRender = true,
                                                  IsAnimationProhibited = true,
                                                  PropertyChangedCallback = ZoomChanged
                                              });

    /// <summary>
    /// Lower limit used by the zoom-out command. ZoomChanged applies its own fit-based bounds
    /// independently of this constant.
    /// </summary>
    private const double CMinZoom = 0.1;

    /// <summary>
    /// Upper limit checked by the zoom-in command, the rubber-band zoom and the pinch gesture. The
    /// mouse-wheel zoom does not check it.
    /// </summary>
    private const double CMaxZoom = 7.5;

    #endregion Variablen

    /// <summary>
    /// Getter für die Abhängigkeits-Eigenschaft
    /// </summary>
    /// <param name="obj"></param>
    public static object GetZoom(DependencyObject obj)
        => obj.GetValue(ZoomProperty);

    /// <summary>
    /// Setter für die Abhängigkeits-Eigenschaft
    /// </summary>
    /// <param name="obj"></param>
    /// <param name="value"></param>
    public static void SetZoom(DependencyObject obj, object value)
        => obj.SetCurrentValue(ZoomProperty, value);

    /// <summary>
    /// Eine Zoom-Änderung wird verarbeitet
    /// </summary>
    /// <param name="obj"></param>
    /// <param name="args"></param>
    public static void ZoomChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
    {
        // ScrollViewer derives from ContentControl, so this callback works on the viewer and
        // scales its Content.
        if (obj is not ContentControl gcContentControl)
        {
            return;
        }

        // Without a FrameworkElement as content there is nothing to measure the bounds against, so
        // the value is stored but not applied.
        if (gcContentControl.Content is not FrameworkElement gcElement)
        {
            return;
        }

        // Null, unset and non-double values are ignored and leave the current transform untouched.
        if (args.NewValue is not null && args.NewValue != DependencyProperty.UnsetValue)
        {
            if (args.NewValue is double dZoom)
            {
                // The old transform is cleared first. On the clamping paths below, the element
                // stays without a transform until the nested callback applies the clamped value.
                gcElement.LayoutTransform = null;

                // The lower bound is 90 % of the smaller viewer/content ratio. A 800×600 viewer
                // with 400×500 content gives min(2, 1.2) × 0.9 = 1.08.
                var dMinimum
                    = Math.Min(gcContentControl.ActualWidth / gcElement.ActualWidth,
                               gcContentControl.ActualHeight / gcElement.ActualHeight)
                      * 0.9;

                // A smaller value is replaced by the bound, and SetCurrentValue re-enters this
                // callback with 1.08, which passes both checks and sets the transform. With
                // zero-sized content the ratio is infinite, so the bound is skipped.
                if (dZoom < dMinimum && !double.IsInfinity(dMinimum))
                {
                    gcContentControl.SetCurrentValue(ZoomProperty, dMinimum);

                    return;
                }

                // The upper bound is ten times the larger ratio. For the same 800×600 viewer and
                // 400×500 content this gives max(2, 1.2) × 10 = 20.
                var dMaximum
                    = Math.Max(gcContentControl.ActualWidth / gcElement.ActualWidth,
                               gcContentControl.ActualHeight / gcElement.ActualHeight)
                      * 10;

                // This uses the same re-entry as the lower bound. Because 0.9 times the smaller
                // positive ratio never exceeds 10 times the larger one, a clamped value passes
                // both checks on re-entry.
                if (dZoom > dMaximum && !double.IsInfinity(dMaximum))
                {
                    gcContentControl.SetCurrentValue(ZoomProperty, dMaximum);

                    return;
                }

                // The scale is uniform, so the content keeps its aspect ratio, and the viewer's
                // extent follows the scaled size in the next layout pass.
                gcElement.LayoutTransform = new ScaleTransform(dZoom, dZoom);
            }
        }
    }

    #endregion Zoom

    #region Rubber Band Selection

    #region Variablen

    /// <summary>
    /// Abhängigkeits-Eigenschaft.
    /// </summary>
    public static readonly DependencyProperty RubberBandStartProperty
        = DependencyProperty.RegisterAttached("RubberBandStart",
                                              typeof(Point),
                                              typeof(ExtendedScrollViewer),
                                              new PropertyMetadata(new Point(double.NaN, double.NaN)));

    /// <summary>
    /// Abhängigkeits-Eigenschaft.
    /// </summary>
    public static readonly DependencyProperty RubberBandRectProperty
        = DependencyProperty.RegisterAttached("RubberBandRect",
                                              typeof(Rect),
                                              typeof(ExtendedScrollViewer),
                                              new PropertyMetadata(default(Rect)));

    /// <summary>
    /// Abhängigkeits-Eigenschaft.
    /// </summary>
    public static readonly DependencyProperty IsRubberBandActiveProperty
        = DependencyProperty.RegisterAttached("IsRubberBandActive",
                                              typeof(bool),
                                              typeof(ExtendedScrollViewer),
                                              new PropertyMetadata(false));

    /// <summary>
    /// Abhängigkeits-Eigenschaft.
    /// </summary>
    public static readonly DependencyProperty IsRubberBandEnabledProperty
        = DependencyProperty.RegisterAttached("IsRubberBandEnabled",
                                              typeof(bool),
                                              typeof(ExtendedScrollViewer),
                                              new PropertyMetadata(false, IsRubberBandEnabledChanged));

    #endregion Variablen

    #region Getter / Setter

    /// <summary>
    /// RubberBandStart
    /// </summary>
    /// <param name="obj"></param>
    public static object GetRubberBandStart(DependencyObject obj)
        => obj.GetValue(RubberBandStartProperty);

    /// <summary>
    /// RubberBandStart
    /// </summary>
    /// <param name="obj"></param>
    /// <param name="value"></param>
    public static void SetRubberBandStart(DependencyObject obj, object value)
        => obj.SetCurrentValue(RubberBandStartProperty, value);

    /// <summary>
    /// RubberBandRect
    /// </summary>
    /// <param name="obj"></param>
    public static object GetRubberBandRect(DependencyObject obj)
        => obj.GetValue(RubberBandRectProperty);

    /// <summary>
    /// RubberBandRect
    /// </summary>
    /// <param name="obj"></param>
    /// <param name="value"></param>
    public static void SetRubberBandRect(DependencyObject obj, object value)
        => obj.SetCurrentValue(RubberBandRectProperty, value);

    /// <summary>
    /// IsRubberBandActive
    /// </summary>
    /// <param name="obj"></param>
    public static object GetIsRubberBandActive(DependencyObject obj)
        => obj.GetValue(IsRubberBandActiveProperty);

    /// <summary>
    /// IsRubberBandActive
    /// </summary>
    /// <param name="obj"></param>
    /// <param name="value"></param>
    public static void SetIsRubberBandActive(DependencyObject obj, object value)
        => obj.SetCurrentValue(IsRubberBandActiveProperty, value);

    /// <summary>
    /// IsRubberBandEnabled
    /// </summary>
    /// <param name="obj"></param>
    public static object GetIsRubberBandEnabled(DependencyObject obj)
        => obj.GetValue(IsRubberBandEnabledProperty);

    /// <summary>
    /// IsRubberBandEnabled
    /// </summary>
    /// <param name="obj"></param>
    /// <param name="value"></param>
    public static void SetIsRubberBandEnabled(DependencyObject obj, object value)
        => obj.SetCurrentValue(IsRubberBandEnabledProperty, value);

    #endregion Getter / Setter

    /// <summary>
    /// Registriert / deregistriert die Ereignisbehandlung.
    /// </summary>
    /// <param name="obj">ScrollViewer</param>
    /// <param name="args">EventArgs</param>
    public static void IsRubberBandEnabledChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
    {
        // Only ScrollViewers get the mouse handlers; on any other element the property is stored
        // without effect.
        if (obj is not ScrollViewer gcScrollViewer)
        {
            return;
        }

        // WPF runs this callback only when the value actually changes, so setting True twice does
        // not subscribe the handlers twice.
        if (args.NewValue is not null && args.NewValue != DependencyProperty.UnsetValue)
        {
            if (args.NewValue is bool bIsEnabled)
            {
                if (bIsEnabled)
                {
                    // Four handlers make up the gesture: left down starts the band, move tracks
                    // it, left up zooms to it, and right up fits the content.
                    gcScrollViewer.MouseLeftButtonDown += OnViewerMouseDown;
                    gcScrollViewer.MouseLeftButtonUp += OnViewerMouseUp;
                    gcScrollViewer.MouseMove += OnViewerMouseMove;
                    gcScrollViewer.MouseRightButtonUp += OnViewerMouseRightButtonUp;
                }
                else
                {
                    gcScrollViewer.MouseLeftButtonDown -= OnViewerMouseDown;
                    gcScrollViewer.MouseLeftButtonUp -= OnViewerMouseUp;
                    gcScrollViewer.MouseMove -= OnViewerMouseMove;
                    gcScrollViewer.MouseRightButtonUp -= OnViewerMouseRightButtonUp;
                }
            }
        }
    }

    /// <summary>
    /// Rechte Maustaste auf dem Viewer wird losgelassen.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e">Event-Daten des Events <see cref="UIElement.MouseRightButtonUp"/>.</param>
    private static void OnViewerMouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is not ScrollViewer gcScrollViewer)
        {
            return;
        }

        // Releasing the right button while the left one is held zooms to the content width; a
        // plain right-click fits the whole content. If panning is also enabled on the same viewer,
        // the right-button release that ends a pan reaches this handler as well.
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            ZoomToContentWidthCommand.Execute(gcScrollViewer);
        }
        else
        {
            ZoomToContentSizeCommand.Execute(gcScrollViewer);
        }
    }

    /// <summary>
    /// Mausbewegung
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e">Event-Daten des Events <see cref="UIElement.MouseMove"/>.</param>
    private static void OnViewerMouseMove(object sender, MouseEventArgs e)
    {
        if (sender is not ScrollViewer gcScrollViewer)
        {
            return;
        }

        // The enabled flag is read again, so a viewer whose flag is false ignores the move.
        if (!(bool)gcScrollViewer.GetValue(IsRubberBandEnabledProperty))
        {
            return;
        }

        // Mouse moves without a preceding left-button press in the viewer are ignored.
        if (!(bool)gcScrollViewer.GetValue(IsRubberBandActiveProperty))
        {
            return;
        }

        var ptStart = (Point)gcScrollViewer.GetValue(RubberBandStartProperty);
        var ptEnd = e.GetPosition(gcScrollViewer);

        // A NaN start means no band has been started since the last release.
        if (double.IsNaN(ptStart.X) || double.IsNaN(ptStart.Y))
        {
            return;
        }

        // Rect(Point, Point) normalizes its corners, so dragging up or left still gives positive
        // width and height. The rect is only stored here; OnViewerMouseUp builds its own rectangle
        // from the start point.
        gcScrollViewer.SetValue(RubberBandRectProperty, new Rect(ptStart, ptEnd));
    }

    /// <summary>
    /// Die Maustaste wird losgelassen.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e">Event-Daten des Events <see cref="UIElement.MouseLeftButtonUp"/>.</param>
    private static void OnViewerMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is not ScrollViewer gcScrollViewer)
        {
            return;
        }

        // Cleared first, so move events stop updating the band even on the early-return paths
        // below.
        gcScrollViewer.SetValue(IsRubberBandActiveProperty, false);

        // Releasing the left button while the right one is held fits the whole content instead of
        // zooming to the band. On this path the band start keeps its value.
        if (e.RightButton == MouseButtonState.Pressed)
        {
            ZoomToContentSizeCommand.Execute(gcScrollViewer);

            return;
        }

        if (!(bool)gcScrollViewer.GetValue(IsRubberBandEnabledProperty))
        {
            return;
        }

        var ptStart = (Point)gcScrollViewer.GetValue(RubberBandStartProperty);
        var ptEnd = e.GetPosition(gcScrollViewer);
        // The start is reset before the checks, so one press yields at most one zoom.
        gcScrollViewer.SetValue(RubberBandStartProperty, new Point(double.NaN, double.NaN));

        if (double.IsNaN(ptStart.X) || double.IsNaN(ptStart.Y))
        {
            return;
        }

        var gcRubberBand = new Rect(ptStart, ptEnd);
        // Bands under 5 px in either direction count as a click and change nothing.
        if (gcRubberBand.Width < 5 || gcRubberBand.Height < 5)
        {
            return;
        }

        // This is the ratio that makes the band fill the viewer in its tighter direction: a
        // 800×600 viewer and a 200×100 band give min(4, 6) = 4.
        var dRatio
            = Math.Min(gcScrollViewer.ActualWidth / gcRubberBand.Width,
                       gcScrollViewer.ActualHeight / gcRubberBand.Height);

        // Zoom max. Grenzwert nicht überschreiten
        var dZoom = (double)gcScrollViewer.GetValue(ZoomProperty);
        // The result is capped at CMaxZoom by recomputing the ratio from the current zoom, so at
        // zoom 2 a ratio of 4 becomes 7.5 / 2 = 3.75. If the zoom is already above the cap, the
        // ratio drops below 1 and the view zooms out to 7.5.
        if (dZoom > CMaxZoom || dRatio > CMaxZoom || dZoom * dRatio > CMaxZoom)
        {
            dRatio = CMaxZoom / dZoom;
        }

        // The product is the new zoom: with the numbers above, 2 × 3.75 = 7.5.
        gcScrollViewer.SetValue(ZoomProperty, dZoom * dRatio);

        var dOffX = gcRubberBand.Left;
        // Content smaller than the viewport sits after a gap, which is removed from the band
        // position. Center alignment removes half the gap, Left removes none, and every other
        // alignment removes the whole gap.
        if (gcScrollViewer.ExtentWidth < gcScrollViewer.ViewportWidth)
        {
            var dDeltaX
                = (gcScrollViewer.ViewportWidth - gcScrollViewer.ExtentWidth);

            if (gcScrollViewer.HorizontalContentAlignment == HorizontalAlignment.Center)
            {
                dDeltaX *= 0.5;
            }
            else if (gcScrollViewer.HorizontalContentAlignment == HorizontalAlignment.Left)
            {
                dDeltaX *= 0;
            }

            if (dDeltaX > 0)
            {
                // Clamped at 0, so a band starting inside the gap maps to the content's edge.
                dOffX = Math.Max(dOffX - dDeltaX, 0);
            }
        }

        var dOffY = gcRubberBand.Top;
        // Same gap handling as above, on the vertical axis, with Top in place of Left.
        if (gcScrollViewer.ExtentHeight < gcScrollViewer.ViewportHeight)
        {
            var dDeltaY
                = (gcScrollViewer.ViewportHeight - gcScrollViewer.ExtentHeight);

            if (gcScrollViewer.VerticalContentAlignment == VerticalAlignment.Center)
            {
                dDeltaY *= 0.5;
            }
            else if (gcScrollViewer.VerticalContentAlignment == VerticalAlignment.Top)
            {
                dDeltaY *= 0;
            }

            if (dDeltaY > 0)
            {
                dOffY = Math.Max(dOffY - dDeltaY, 0);
            }
        }

        var dScrollOffX = (double)gcScrollViewer.GetValue(ScrollViewer.HorizontalOffsetProperty);
        var dScrollOffY = (double)gcScrollViewer.GetValue(ScrollViewer.VerticalOffsetProperty);
        // Adding the old scroll offset turns the band's corner into content coordinates, and
        // multiplying by the ratio gives that point's position after zooming. With scroll 0, band
        // left 100 and ratio 4, the viewer scrolls to 400, which puts the band's corner at the
        // viewport's left edge.
        gcScrollViewer.ScrollToHorizontalOffset((dScrollOffX + dOffX) * dRatio);
        gcScrollViewer.ScrollToVerticalOffset((dScrollOffY + dOffY) * dRatio);
    }

    /// <summary>
    /// Die linke Maustaste wird gedrückt.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e">Event-Daten des Events <see cref="UIElement.MouseLeftButtonDown"/>.</param>
    private static void OnViewerMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not ScrollViewer gcScrollViewer)
        {
            return;
        }

        if (!(bool)gcScrollViewer.GetValue(IsRubberBandEnabledProperty))
        {
            return;
        }

        // The position is taken relative to the viewer, the same frame that move and up use, so
        // the band and the resulting offsets match.
        gcScrollViewer.SetValue(RubberBandStartProperty, e.GetPosition(gcScrollViewer));
        // An empty rect clears any band left over from the previous drag.
        gcScrollViewer.SetValue(RubberBandRectProperty, new Rect());
        gcScrollViewer.SetValue(IsRubberBandActiveProperty, true);
    }

    #endregion Rubber Band Selection

    #region Panning

    #region Variablen

    /// <summary>
    /// Abhängigkeits-Eigenschaft.
    /// </summary>
    public static readonly DependencyProperty IsPanningProperty
        = DependencyProperty.RegisterAttached("IsPanning",
                                              typeof(bool),
                                              typeof(ExtendedScrollViewer),
                                              new PropertyMetadata(false));

    /// <summary>
    /// Abhängigkeits-Eigenschaft.
    /// </summary>
    public static readonly DependencyProperty PanStartProperty
        = DependencyProperty.RegisterAttached("PanStart",
                                              typeof(Point),
                                              typeof(ExtendedScrollViewer),
                                              new PropertyMetadata(new Point(double.NaN, double.NaN)));

    /// <summary>
    /// Abhängigkeits-Eigenschaft.
    /// </summary>
    public static readonly DependencyProperty IsMouseWheelPanningEnabledProperty
        = DependencyProperty.RegisterAttached("IsMouseWheelPanningEnabled",
                                              typeof(bool),
                                              typeof(ExtendedScrollViewer),
                                              new PropertyMetadata(false, IsMouseWheelPanningEnabledChanged));

    /// <summary>
    /// Abhängigkeits-Eigenschaft.
    /// </summary>
    public static readonly DependencyProperty IsMouseWheelZoomEnabledProperty
        = DependencyProperty.RegisterAttached("IsMouseWheelZoomEnabled",
                                              typeof(bool),
                                              typeof(ExtendedScrollViewer),
                                              new PropertyMetadata(false, IsMouseWheelZoomEnabledChanged));

    #endregion Variablen

    #region Getter / Setter

    /// <inheritdoc cref="IsPanningProperty"/>
    /// <param name="obj"></param>
    public static object GetIsPanning(DependencyObject obj)
        => obj.GetValue(IsPanningProperty);

    /// <inheritdoc cref="IsPanningProperty"/>
    /// <param name="obj"></param>
    /// <param name="value"></param>
    public static void SetIsPanning(DependencyObject obj, object value)
        => obj.SetCurrentValue(IsPanningProperty, value);

    /// <inheritdoc cref="PanStartProperty"/>
    /// <param name="obj"></param>
    public static object GetPanStart(DependencyObject obj)
        => obj.GetValue(PanStartProperty);

    /// <inheritdoc cref="PanStartProperty"/>
    /// <param name="obj"></param>
    /// <param name="value"></param>
    public static void SetPanStart(DependencyObject obj, object value)
        => obj.SetCurrentValue(PanStartProperty, value);

    /// <inheritdoc cref="IsMouseWheelPanningEnabledProperty"/>
    /// <param name="obj"></param>
    public static object GetIsMouseWheelPanningEnabled(DependencyObject obj)
        => obj.GetValue(IsMouseWheelPanningEnabledProperty);

    /// <inheritdoc cref="IsMouseWheelPanningEnabledProperty"/>
    /// <param name="obj"></param>
    /// <param name="value"></param>
    public static void SetIsMouseWheelPanningEnabled(DependencyObject obj, object value)
        => obj.SetCurrentValue(IsMouseWheelPanningEnabledProperty, value);

    #endregion Getter / Setter

    /// <summary>
    /// Registriert / deregistriert die Ereignisbehandlung.
    /// </summary>
    /// <param name="obj">ContentControl</param>
    /// <param name="args">EventArgs</param>
    public static void IsMouseWheelPanningEnabledChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
    {
        // Any ContentControl is accepted, but the handlers only act when the sender is a
        // ScrollViewer.
        if (obj is not ContentControl gcContentControl)
        {
            return;
        }

        if (args.NewValue is not null && args.NewValue != DependencyProperty.UnsetValue)
        {
            if (args.NewValue is bool bIsEnabled)
            {
                if (bIsEnabled)
                {
                    // The right-button press and release bracket the pan, and MouseLeave stops it
                    // when the pointer leaves. OnPanning itself is attached only on each
                    // right-button press.
                    gcContentControl.MouseRightButtonDown += Element_MouseRightButtonDown;
                    gcContentControl.MouseRightButtonUp += Element_MouseRightButtonUp;
                    gcContentControl.MouseLeave += Element_MouseLeave;
                }
                else
                {
                    gcContentControl.MouseRightButtonDown -= Element_MouseRightButtonDown;
                    gcContentControl.MouseRightButtonUp -= Element_MouseRightButtonUp;
                }
            }
        }
    }

    /// <summary>
    /// Maus verlässt Element
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e">Event-Daten des Events <see cref="UIElement.MouseLeave"/>.</param>
    private static void Element_MouseLeave(object sender, MouseEventArgs e)
    {
        if (sender is not ScrollViewer gcScrollViewer)
        {
            return;
        }

        // Only the move handler is detached. PanStart keeps its value, and the next right press
        // overwrites it.
        gcScrollViewer.MouseMove -= OnPanning;
    }

    /// <summary>
    /// Rechte Maustaste auf dem Element wird losgelassen.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e">Event-Daten des Events <see cref="UIElement.MouseRightButtonUp"/>.</param>
    private static void Element_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is not ScrollViewer gcScrollViewer)
        {
            return;
        }

        // A NaN start plus the detached handler ends the pan; a move event that still arrives
        // returns early.
        gcScrollViewer.SetValue(PanStartProperty, new Point(double.NaN, double.NaN));
        gcScrollViewer.MouseMove -= OnPanning;
    }

    /// <summary>
    /// Rechte Maustaste auf dem Element wird gedrückt.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e">Event-Daten des Events <see cref="UIElement.MouseRightButtonDown"/>.</param>
    private static void Element_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not ScrollViewer gcScrollViewer)
        {
            return;
        }

        gcScrollViewer.SetValue(PanStartProperty, e.GetPosition(gcScrollViewer));

        // Removing before adding keeps a single subscription even when several presses arrive
        // without a release.
        gcScrollViewer.MouseMove -= OnPanning;
        gcScrollViewer.MouseMove += OnPanning;
    }

    /// <summary>
    /// Mausbewegung
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e">Event-Daten des Events <see cref="UIElement.MouseMove"/>.</param>
    private static void OnPanning(object sender, MouseEventArgs e)
    {
        if (sender is not ScrollViewer gcScrollViewer)
        {
            return;
        }

        // Views bewegen
        var ptStart = (Point)gcScrollViewer.GetValue(PanStartProperty);
        var ptEnd = e.GetPosition(gcScrollViewer);

        if (double.IsNaN(ptStart.X) || double.IsNaN(ptStart.Y))
        {
            return;
        }

        // The delta is previous minus current, so the content follows the mouse. Moving from
        // (100,100) to (90,120) gives (10,−20): the view scrolls right by 10 and up by 20.
        var gcDelta = ptStart - ptEnd;
        // Storing the current point makes each move event apply only the movement since the
        // previous one.
        gcScrollViewer.SetValue(PanStartProperty, ptEnd);

        var dScrollOffX = (double)gcScrollViewer.GetValue(ScrollViewer.HorizontalOffsetProperty);
        var dScrollOffY = (double)gcScrollViewer.GetValue(ScrollViewer.VerticalOffsetProperty);
        // ScrollViewer limits these offsets to its scrollable range, so dragging past an edge
        // stops at that edge.
        gcScrollViewer.ScrollToHorizontalOffset(dScrollOffX + gcDelta.X);
        gcScrollViewer.ScrollToVerticalOffset(dScrollOffY + gcDelta.Y);
    }

    #endregion Panning

    #region Zoom mit dem MouseWheel

    #region Variablen

    /// <inheritdoc cref="IsMouseWheelZoomEnabledProperty"/>
    /// <param name="obj"></param>
    public static object GetIsMouseWheelZoomEnabled(DependencyObject obj)
        => obj.GetValue(IsMouseWheelZoomEnabledProperty);

    /// <inheritdoc cref="IsMouseWheelZoomEnabledProperty"/>
    public static void SetIsMouseWheelZoomEnabled(DependencyObject obj, object value)
        => obj.SetCurrentValue(IsMouseWheelZoomEnabledProperty, value);

    #endregion Variablen

    /// <summary>
    /// Registriert / deregistriert die Ereignisbehandlung.
    /// </summary>
    /// <param name="obj">ContentControl</param>
    /// <param name="args">EventArgs</param>
    public static void IsMouseWheelZoomEnabledChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
    {
        // Any ContentControl is accepted here, and the wheel handler also works on it.
        if (obj is not ContentControl gcContentControl)
        {
            return;
        }

        if (args.NewValue is not null && args.NewValue != DependencyProperty.UnsetValue)
        {
            if (args.NewValue is bool bIsEnabled)
            {
                if (bIsEnabled)
                {
                    // PreviewMouseWheel tunnels, so this handler runs before the ScrollViewer's
                    // own wheel scrolling and can claim the event.
                    gcContentControl.PreviewMouseWheel += Element_MouseWheelZoom;
                }
                else
                {
                    gcContentControl.PreviewMouseWheel -= Element_MouseWheelZoom;
                }
            }
        }
    }

    /// <summary>
    /// Das Mausrad wird auf dem Element gedreht.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e">Event-Daten des Events <see cref="UIElement.PreviewMouseWheel"/>.</param>
    private static void Element_MouseWheelZoom(object sender, MouseWheelEventArgs e)
    {
        if (sender is not ContentControl gcContentControl)
        {
            return;
        }

        if (gcContentControl.Content is not FrameworkElement gcElement)
        {
            return;
        }

        // Without Ctrl the event stays unhandled, so the wheel scrolls as usual.
        if (!Keyboard.IsKeyDown(Key.LeftCtrl) && !Keyboard.IsKeyDown(Key.RightCtrl))
        {
            e.Handled = false;

            return;
        }

        var dZoom = (double)gcContentControl.GetValue(ZoomProperty);

        // One notch forward (Delta 120) multiplies the zoom by 1 + 120/960 = 1.125, and one notch
        // back by 0.875. Only the fit bounds in ZoomChanged limit the result here, not CMinZoom or
        // CMaxZoom.
        gcContentControl.SetCurrentValue(ZoomProperty, dZoom * (1 + (e.Delta / 960.0)));
        // Marking the event handled stops the viewer from also scrolling.
        e.Handled = true;
    }

    #endregion Zoom mit dem MouseWheel

    #region Zoom mit Multitouch-Gesten

    #region Variablen

    /// <summary>
    /// Abhängigkeits-Eigenschaft.
    /// </summary>
    public static readonly DependencyProperty IsGesturesZoomEnabledProperty
        = DependencyProperty.RegisterAttached("IsGesturesZoomEnabled",
                                              typeof(bool),
                                              typeof(ExtendedScrollViewer),
                                              new PropertyMetadata(false, IsGesturesZoomEnabledChanged));

    /// <summary>
    /// Eine Kosntante, um das unendliche scrollen zu beenden
    /// </summary>
    private const double CDeltaBorderInertialStop = 20;

    #endregion Variablen

    #region Getter / Setter

    /// <inheritdoc cref="IsGesturesZoomEnabledProperty"/>
    /// <param name="obj"></param>
    public static object GetIsGesturesZoomEnabled(DependencyObject obj)
        => obj.GetValue(IsGesturesZoomEnabledProperty);

    /// <inheritdoc cref="IsGesturesZoomEnabledProperty"/>
    /// <param name="obj"></param>
    /// <param name="value"></param>
    public static void SetIsGesturesZoomEnabled(DependencyObject obj, object value)
        => obj.SetCurrentValue(IsGesturesZoomEnabledProperty, value);

    #endregion Getter / Setter

    /// <summary>
    /// Registriert / deregistriert die Ereignisbehandlung.
    /// </summary>
    /// <param name="obj">ScrollViewer</param>
    /// <param name="args">EventArgs</param>
    public static void IsGesturesZoomEnabledChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
    {
        // Only ScrollViewers get the manipulation handlers.
        if (obj is not ScrollViewer gcScrollViewer)
        {
            return;
        }

        if (args.NewValue is not null && args.NewValue != DependencyProperty.UnsetValue)
        {
            if (args.NewValue is bool bIsEnabled)
            {
                if (bIsEnabled)
                {
                    // Starting configures the manipulation, Delta applies pan and pinch, and
                    // InertiaStarting handles the flick once the fingers lift.
                    gcScrollViewer.ManipulationStarting += Viewer_ManipulationStarting;
                    gcScrollViewer.ManipulationDelta += Viewer_ManipulationDelta;
                    gcScrollViewer.ManipulationInertiaStarting += Viewer_ManipulationInertiaStarting;

                    // IsManipulationEnabled makes touch on the viewer raise manipulation events;
                    // disabling the feature turns it off again.
                    gcScrollViewer.IsManipulationEnabled = true;
                }
                else
                {
                    gcScrollViewer.ManipulationStarting -= Viewer_ManipulationStarting;
                    gcScrollViewer.ManipulationDelta -= Viewer_ManipulationDelta;
                    gcScrollViewer.ManipulationInertiaStarting -= Viewer_ManipulationInertiaStarting;

                    gcScrollViewer.IsManipulationEnabled = false;
                }
            }
        }
    }

    /// <summary>
    /// Letzte Manipulations-Ereignis
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e">Event-Daten des Events Viewer_ManipulationInertiaStarting.</param>
    private static void Viewer_ManipulationInertiaStarting(object sender, ManipulationInertiaStartingEventArgs e)
    {
        if (sender is not ScrollViewer svSender)
        {
            return;
        }

        // A flick counts as horizontal when its X speed exceeds three times its Y speed: (900,
        // 200) qualifies, (500, 200) does not.
        if (Math.Abs(e.InitialVelocities.LinearVelocity.X) > Math.Abs(e.InitialVelocities.LinearVelocity.Y * 3))
        {
            var dScrollOffX = (double)svSender.GetValue(ScrollViewer.HorizontalOffsetProperty);
            var dScrollableWidth = (double)svSender.GetValue(ScrollViewer.ScrollableWidthProperty);

            // At the left edge, a rightward flick pages back instead of starting inertia.
            if (dScrollOffX == 0)
            {
                if (e.InitialVelocities.LinearVelocity.X > 0)
                {
                    // With the viewer as target, the routed command is raised on the viewer, so a
                    // CommandBinding on the viewer or an ancestor does the paging.
                    PreviousPageRoutedCommand.Execute(null, svSender);
                    e.Handled = true;

                    return;
                }
            }

            // Exact comparison with ScrollableWidth, so only a viewer scrolled fully right
            // triggers the next page. A viewer with no horizontal scroll range is at both edges at
            // once and pages in either direction.
            if (dScrollOffX == dScrollableWidth)
            {
                if (e.InitialVelocities.LinearVelocity.X < 0)
                {
                    NextPageRoutedCommand.Execute(null, svSender);
                    e.Handled = true;

                    return;
                }
            }
        }

        // Any other flick coasts at its release velocity and slows by 1.44/1000 device-independent
        // units per millisecond squared. It runs until it stops or ManipulationDelta completes it.
        e.TranslationBehavior
            = new()
            {
                InitialVelocity = e.InitialVelocities.LinearVelocity,
                DesiredDeceleration = 1.44 / 1_000
            };

        e.Handled = true;
    }

    /// <summary>
    /// Zwischendurch aufgerufen
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e">Event-Daten des Events Viewer_ManipulationDelta.</param>
    private static void Viewer_ManipulationDelta(object sender, ManipulationDeltaEventArgs e)
    {
        if (sender is not ScrollViewer svSender)
        {
            return;
        }

        if (e.DeltaManipulation.Translation.LengthSquared == 0 || e.DeltaManipulation.Scale.LengthSquared == 1)
        {
            return;
        }

        // Zunächst Scrolloffset holen
        var svScrollOffX = (double)svSender.GetValue(ScrollViewer.HorizontalOffsetProperty);
        var svScrollOffY = (double)svSender.GetValue(ScrollViewer.VerticalOffsetProperty);

        // The larger axis scale drives a uniform zoom.
        var dScale = Math.Max(e.DeltaManipulation.Scale.X, e.DeltaManipulation.Scale.Y);

        if (dScale != 1)
        {
            // ZoomFactor ermitteln und beschränken
            var dZoom = (double)svSender.GetValue(ZoomProperty);
            // The zoom is capped at CMaxZoom, and dScale is recomputed so the scroll math uses the
            // factor actually applied. For example, zoom 7 with scale 1.2 gives 7.5 and dScale
            // 7.5/7 ≈ 1.071.
            var dZoomCalc = Math.Min(dZoom * dScale, CMaxZoom);
            dScale = dZoomCalc / dZoom;

            svSender.SetCurrentValue(ZoomProperty, dZoomCalc);
        }

        // View verschieben
        var dOffY = (e.ManipulationOrigin.Y + svScrollOffY) * dScale - e.ManipulationOrigin.Y;
        // This keeps the content point under the gesture origin in place. Origin X 100 and offset
        // 200 at scale 2 give (100 + 200) × 2 − 100 = 500, and at scale 1 the result is the
        // current offset.
        var dOffX = (e.ManipulationOrigin.X + svScrollOffX) * dScale - e.ManipulationOrigin.X;

        // A NaN in either offset resets both to 0.
        if (double.IsNaN(dOffY) || double.IsNaN(dOffX))
        {
            dOffY = 0;
            dOffX = 0;
        }

        // Subtracting the finger translation makes the content follow the fingers, as in mouse
        // panning.
        dOffY -= e.DeltaManipulation.Translation.Y;
        dOffX -= e.DeltaManipulation.Translation.X;

        // Scrollen
        svSender.ScrollToVerticalOffset(dOffY);
        svSender.ScrollToHorizontalOffset(dOffX);

        // During inertia, the computed offsets are checked against the scroll range, not the
        // limited ones the viewer applies. Overshooting by 20 px or more in a scrollable direction
        // completes the manipulation, which stops the coasting at the edge.
        if (e.IsInertial) // inertial end
        {
            var dScrollableWidth = (double)svSender.GetValue(ScrollViewer.ScrollableWidthProperty);
            var dScrollableHeight = (double)svSender.GetValue(ScrollViewer.ScrollableHeightProperty);

            // check if content out of window borders
            if (dScrollableHeight > 0 && (dOffY <= -CDeltaBorderInertialStop || dOffY >= dScrollableHeight + CDeltaBorderInertialStop)
                || dScrollableWidth > 0 && (dOffX <= -CDeltaBorderInertialStop || dOffX >= dScrollableWidth + CDeltaBorderInertialStop))
            {
                e.Complete();
            }
        }

        // Marking the event handled prevents the manipulation from being handled again by elements
        // further up the tree.
        e.Handled = true;
    }

    /// <summary>
    /// Es beginnt eine Abfolge von Manipulationsereignissen
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e">Event-Daten des Events Viewer_ManipulationStarting.</param>
    private static void Viewer_ManipulationStarting(object sender, ManipulationStartingEventArgs e)
    {
        // Manipulation coordinates, including ManipulationOrigin, are then relative to the viewer
        // and match its scroll offsets.
        e.ManipulationContainer = sender as Control;
        // Rotation is not among the modes, so only pan and pinch are reported.
        e.Mode = ManipulationModes.TranslateX | ManipulationModes.TranslateY | ManipulationModes.Scale;
    }

    #endregion Zoom mit Multitouch-Gesten
}
