/*
 * Draws a graph-paper grid as a WPF control over a horizontal and a vertical value range, each
 * optionally inverted and passed through an IConverter. A change to any of its six dependency
 * properties, and Update events from the converters, invalidate the visual so OnRender redraws.
 * OnRender picks one of two paths: with no converters or only linear ones, RenderWithBrush draws
 * one 10-by-10 cell tile and repeats it as a brush; otherwise RenderWithLines draws each grid line
 * from computed steps. The grid colour comes from BorderBrush, or gray when that is null.
 */
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.XXXCommon;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    public class GraphPaper : Control
    {
        /// <summary>
        /// Assigned in the static constructor; each has InvalidateCallback as its
        /// PropertyChangedCallback.
        /// </summary>
        public static DependencyProperty HorizontalRangeProperty;
        public static DependencyProperty VerticalRangeProperty;
        public static DependencyProperty InvertHorizontalProperty;
        public static DependencyProperty InvertVerticalProperty;
        public static DependencyProperty HorizontalConverterProperty;
        public static DependencyProperty VerticalConverterProperty;
        /// <summary>
        /// The wrappers write with SetCurrentValue, which changes the effective value without
        /// replacing a binding or style setter on the property.
        /// </summary>
        public RangeXX HorizontalRange { get { return (RangeXX)GetValue(HorizontalRangeProperty); } set { SetCurrentValue(HorizontalRangeProperty, value); } }
        public RangeXX VerticalRange { get { return (RangeXX)GetValue(VerticalRangeProperty); } set { SetCurrentValue(VerticalRangeProperty, value); } }
        public bool InvertHorizontal { get { return (bool)GetValue(InvertHorizontalProperty); } set { SetCurrentValue(InvertHorizontalProperty, value); } }
        public bool InvertVertical { get { return (bool)GetValue(InvertVerticalProperty); } set { SetCurrentValue(InvertVerticalProperty, value); } }
        public IConverter HorizontalConverter { get { return (IConverter)GetValue(HorizontalConverterProperty); } set { SetCurrentValue(HorizontalConverterProperty, value); } }
        public IConverter VerticalConverter { get { return (IConverter)GetValue(VerticalConverterProperty); } set { SetCurrentValue(VerticalConverterProperty, value); } }

        /// <summary>
        /// Runs on every property change. Removing the handler before adding it keeps one
        /// subscription per converter however often this runs, since removing an absent handler
        /// does nothing.
        /// </summary>
        private static void InvalidateCallback(DependencyObject ASender, DependencyPropertyChangedEventArgs AArguments)
        {
            GraphPaper _GraphPaper = ASender as GraphPaper;
            if (_GraphPaper != null)
            {
                if (_GraphPaper.HorizontalConverter != null)
                {
                    _GraphPaper.HorizontalConverter.Update -= _GraphPaper.OnConverterUpdate;
                    _GraphPaper.HorizontalConverter.Update += _GraphPaper.OnConverterUpdate;
                }
                if (_GraphPaper.VerticalConverter != null)
                {
                    _GraphPaper.VerticalConverter.Update -= _GraphPaper.OnConverterUpdate;
                    _GraphPaper.VerticalConverter.Update += _GraphPaper.OnConverterUpdate;
                }
                _GraphPaper.InvalidateVisual();
            }
        }
        /// <summary>
        /// Receives the converters' Update events so a converter change redraws the grid.
        /// </summary>
        public void OnConverterUpdate(object ASender, EventArgs AArguments)
        {
            InvalidateVisual();
        }

        /// <summary>
        /// Defaults: both ranges 0 to 1, no inversion, no converters. The DefaultStyleKey override
        /// makes WPF look up this control's default style by the GraphPaper type rather than by
        /// Control.
        /// </summary>
        static GraphPaper()
        {
            HorizontalRangeProperty = DependencyProperty.Register(
                "HorizontalRange",
                typeof(RangeXX),
                typeof(GraphPaper),
                new PropertyMetadata()
                {
                    DefaultValue = new RangeXX(0.0, 1.0),
                    PropertyChangedCallback = InvalidateCallback
                }
            );
            VerticalRangeProperty = DependencyProperty.Register(
                "VerticalRange",
                typeof(RangeXX),
                typeof(GraphPaper),
                new PropertyMetadata()
                {
                    DefaultValue = new RangeXX(0.0, 1.0),
                    PropertyChangedCallback = InvalidateCallback
                }
            );
            InvertHorizontalProperty = DependencyProperty.Register(
                "InvertHorizontal",
                typeof(bool),
                typeof(GraphPaper),
                new PropertyMetadata()
                {
                    DefaultValue = false,
                    PropertyChangedCallback = InvalidateCallback
                }
            );
            InvertVerticalProperty = DependencyProperty.Register(
                "InvertVertical",
                typeof(bool),
                typeof(GraphPaper),
                new PropertyMetadata()
                {
                    DefaultValue = false,
                    PropertyChangedCallback = InvalidateCallback
                }
            ); ;
            HorizontalConverterProperty = DependencyProperty.Register(
                "HorizontalConverter",
                typeof(IConverter),
                typeof(GraphPaper),
                new PropertyMetadata()
                {
                    DefaultValue = null,
                    PropertyChangedCallback = InvalidateCallback
                }
            );
            VerticalConverterProperty = DependencyProperty.Register(
                "VerticalConverter",
                typeof(IConverter),
                typeof(GraphPaper),
                new PropertyMetadata()
                {
                    DefaultValue = null,
                    PropertyChangedCallback = InvalidateCallback
                }
            );
            DefaultStyleKeyProperty.OverrideMetadata(typeof(GraphPaper), new FrameworkPropertyMetadata(typeof(GraphPaper)));
        }
        /// <summary>
        /// Loaded and Unloaded handlers are attached here, so they exist only for instances that go
        /// through BeginInit, as XAML-created controls do.
        /// </summary>
        public override void BeginInit()
        {
            base.BeginInit();
            Unloaded += OnUnloaded;
            Loaded += OnLoaded;
        }
        /// <summary>
        /// Detaching on unload stops a converter that outlives the control from keeping it
        /// referenced through its Update event.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (HorizontalConverter != null)
            {
                HorizontalConverter.Update -= OnConverterUpdate;
            }
            if (VerticalConverter != null)
            {
                VerticalConverter.Update -= OnConverterUpdate;
            }
        }
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (HorizontalConverter != null)
            {
                HorizontalConverter.Update += OnConverterUpdate;
            }
            if (VerticalConverter != null)
            {
                VerticalConverter.Update += OnConverterUpdate;
            }
        }
        private void RenderWithBrush(DrawingContext AContext)
        {
            // The pens take a snapshot of BorderBrush via CloneCurrentValue; with no border brush
            // the grid is gray.
            Brush _ForeGround = Brushes.Gray;
            if (BorderBrush != null)
            {
                _ForeGround = BorderBrush.CloneCurrentValue();
            }
            // Primary lines are 0.5 thick and secondary ones 0.125, so the first line of each tile
            // stands out.
            Pen _PrimaryPen = new Pen(_ForeGround, 0.5);
            Pen _SecondaryPen = new Pen(_ForeGround, 0.125);
            double _VerticalGridStep = double.NaN;
            double _VerticalGridStart = double.NaN;
            double _HorizontalGridStep = double.NaN;
            double _HorizontalGridStart = double.NaN;

            // Works on a copy so converting and inverting leave the HorizontalRange property's
            // value unchanged; here conversion happens before inversion.
            RangeXX _HorizontalRange = new RangeXX(HorizontalRange.Start, HorizontalRange.Stop);
            if (HorizontalConverter != null)
            {
                _HorizontalRange.Start = (double)HorizontalConverter.Convert(_HorizontalRange.Start);
                _HorizontalRange.Stop = (double)HorizontalConverter.Convert(_HorizontalRange.Stop);
            }
            if (InvertHorizontal)
            {
                _HorizontalRange = _HorizontalRange.GetInvert();
            }
            // CreateBaseSteps supplies, for the control's width, the offset used to place the
            // tiles and the spacing of the grid lines drawn below.
            _HorizontalRange.CreateBaseSteps(ActualWidth, out _HorizontalGridStart, out _HorizontalGridStep);

            RangeXX _VerticalRange = new RangeXX(VerticalRange.Start, VerticalRange.Stop);
            if (VerticalConverter != null)
            {
                _VerticalRange.Start = (double)VerticalConverter.Convert(_VerticalRange.Start);
                _VerticalRange.Stop = (double)VerticalConverter.Convert(_VerticalRange.Stop);
            }
            if (InvertVertical)
            {
                _VerticalRange = _VerticalRange.GetInvert();
            }
            _VerticalRange.CreateBaseSteps(ActualHeight, out _VerticalGridStart, out _VerticalGridStep);

            DrawingGroup _Grid = new DrawingGroup();
            DrawingContext _GridContext = _Grid.Open();
            // Dashes and gaps are each half a horizontal step, offset by three quarters of a step:
            // a step of 20 gives dashes {10, 10} with offset 15. The same pattern serves lines in
            // both directions.
            DashStyle _DashStyle = new DashStyle(new double[] { _HorizontalGridStep * 0.5, _HorizontalGridStep * 0.5 }, _HorizontalGridStep * 0.75);
            _DashStyle.Freeze();
            _PrimaryPen.DashStyle = _DashStyle;
            _SecondaryPen.DashStyle = _DashStyle;
            // Draws one tile of 10 by 10 cells: i = 0 draws the tile's top and left edge with the
            // primary pen, i = 1 to 9 the inner lines with the secondary pen. With steps 20 and 15
            // the tile is 200 by 150, vertical lines sit at x = 0, 20, ..., 180 and horizontal
            // ones at y = 0, 15, ..., 135; the far edges come from the next tile's first lines.
            for (int i = 0; i < 10; i++)
            {
                double _Y = i * _VerticalGridStep;
                double _X = i * _HorizontalGridStep;
                if (i == 0)
                {
                    _GridContext.DrawLine(_PrimaryPen, new Point(0.0, _Y), new Point(_HorizontalGridStep * 10.0, _Y));
                    _GridContext.DrawLine(_PrimaryPen, new Point(_X, 0.0), new Point(_X, _VerticalGridStep * 10.0));
                }
                else
                {
                    _GridContext.DrawLine(_SecondaryPen, new Point(0.0, _Y), new Point(_HorizontalGridStep * 10.0, _Y));
                    _GridContext.DrawLine(_SecondaryPen, new Point(_X, 0.0), new Point(_X, _VerticalGridStep * 10.0));
                }
            }
            _GridContext.Close();
            _Grid.Freeze();

            // An absolute viewport of one tile, shifted by the start offsets and repeated with
            // TileMode.Tile, covers a control of any size; Stretch.None keeps the drawing at its
            // own scale.
            DrawingBrush _Brush = new DrawingBrush()
            {
                TileMode = TileMode.Tile,
                Stretch = Stretch.None,
                ViewportUnits = BrushMappingMode.Absolute,
                Viewport = new Rect(_HorizontalGridStart, _VerticalGridStart, _HorizontalGridStep * 10.0, _VerticalGridStep * 10.0),
                Drawing = _Grid
            };
            // The brush fills the whole control; no outline is drawn.
            AContext.DrawRectangle(_Brush, null, new Rect(0, 0, ActualWidth, ActualHeight));
        }
        /// <summary>
        /// Used when a converter is not linear, where grid spacing need not be uniform and a
        /// repeating tile cannot show it.
        /// </summary>
        private void RenderWithLines(DrawingContext AContext)
        {
            Brush _ForeGround = Brushes.Gray;
            if (BorderBrush != null)
            {
                _ForeGround = BorderBrush.CloneCurrentValue();
            }
            // _ZeroPen has the same brush and thickness as _PrimaryPen; it is kept separate for
            // the line at horizontal value zero.
            Pen _ZeroPen = new Pen(_ForeGround, 0.5);
            Pen _PrimaryPen = new Pen(_ForeGround, 0.5);
            Pen _SecondaryPen = new Pen(_ForeGround, 0.125);

            RangeXX _DeviceWidthRange = new RangeXX(0.0, ActualWidth);
            RangeXX _HorizontalPhysical = new RangeXX(HorizontalRange.Start, HorizontalRange.Stop);
            // Here inversion swaps the range ends before the converter is applied.
            if (InvertHorizontal)
            {
                _HorizontalPhysical.Start = HorizontalRange.Stop;
                _HorizontalPhysical.Stop = HorizontalRange.Start;
            }
            if (HorizontalConverter != null)
            {
                //< Zu Anwendungsabhängig!!!
                _HorizontalPhysical.Start = (double)HorizontalConverter.Convert(_HorizontalPhysical.Start);
                _HorizontalPhysical.Stop = (double)HorizontalConverter.Convert(_HorizontalPhysical.Stop);
            }
            // CreateSteps returns a value and a kind for each step; below, kind 2 gets the primary
            // pen and any other kind the secondary pen. Horizontal step values are used directly
            // as x positions.
            List<Tuple<double, int>> _HorizontalSteps = _HorizontalPhysical.CreateSteps(_DeviceWidthRange, 10);

            RangeXX _DeviceHeightRange = new RangeXX(0.0, ActualHeight);
            RangeXX _VerticalPhysical = new RangeXX(VerticalRange.Start, VerticalRange.Stop);
            if (InvertVertical)
            {
                _VerticalPhysical.Start = VerticalRange.Stop;
                _VerticalPhysical.Stop = VerticalRange.Start;
            }
            // Kept as the swapped but unconverted range so that, after ConvertBack, a position can
            // be mapped back through it.
            RangeXX _VerticalPhysicalOriginal = new RangeXX(_VerticalPhysical.Start, _VerticalPhysical.Stop);
            if (VerticalConverter != null)
            {
                //< Zu Anwendungsabhängig!!!
                _VerticalPhysical.Start = (double)VerticalConverter.Convert(_VerticalPhysical.Start);
                _VerticalPhysical.Stop = (double)VerticalConverter.Convert(_VerticalPhysical.Stop);
            }
            List<Tuple<double, int>> _VerticalSteps = _VerticalPhysical.CreateSteps(_DeviceHeightRange, 10);
            foreach (var _Step in _VerticalSteps)
            {
                double _Value = _Step.Item1;
                // Each vertical step value is mapped between the device-height range and the
                // possibly converted physical range; with a converter the result is converted back
                // and mapped again with the unconverted range, and the final _Value is used as the
                // line's y position.
                double _Y = RangeXX.Transform(_Value, _DeviceHeightRange, _VerticalPhysical);

                if (VerticalConverter != null)
                {
                    _Y = (double)VerticalConverter.ConvertBack(_Y);
                    _Value = RangeXX.Transform(_Y, _VerticalPhysicalOriginal, _DeviceHeightRange);
                }
                if (_Step.Item2 == 2)
                {
                    AContext.DrawLine(_PrimaryPen, new Point(0.0, _Value), new Point(ActualWidth, _Value));
                }
                else
                {
                    AContext.DrawLine(_SecondaryPen, new Point(0.0, _Value), new Point(ActualWidth, _Value));
                }
            }

            foreach (var _Step in _HorizontalSteps)
            {
                if (_Step.Item2 == 2)
                {
                    // A primary line whose mapped value lies within 1e-12 of zero uses _ZeroPen;
                    // this check maps with the HorizontalRange property as set, not the swapped or
                    // converted copy.
                    if (Math.Abs(RangeXX.Transform(_Step.Item1, _DeviceWidthRange, HorizontalRange)) < 1.0E-12)
                    {
                        AContext.DrawLine(_ZeroPen, new Point(_Step.Item1, 0.0), new Point(_Step.Item1, ActualHeight));
                    }
                    else
                    {
                        AContext.DrawLine(_PrimaryPen, new Point(_Step.Item1, 0.0), new Point(_Step.Item1, ActualHeight));
                    }
                }
                else
                {
                    AContext.DrawLine(_SecondaryPen, new Point(_Step.Item1, 0.0), new Point(_Step.Item1, ActualHeight));
                }
            }
        }
        /// <summary>
        /// Draws nothing while the control has no size or either range is null or not positive in
        /// size.
        /// </summary>
        protected override void OnRender(DrawingContext AContext)
        {
            if (ActualWidth == 0.0 || ActualHeight == 0.0)
            {
                return;
            }
            if (HorizontalRange == null || HorizontalRange.Size <= 0.0)
            {
                return;
            }
            if (VerticalRange == null || VerticalRange.Size <= 0.0)
            {
                return;
            }
            // Any non-linear converter forces the line-by-line path; for example, a linear
            // horizontal converter with no vertical converter still uses the tiled brush.
            if ((HorizontalConverter != null && !HorizontalConverter.IsLinearConversion)
            || (VerticalConverter != null && !VerticalConverter.IsLinearConversion))
            {
                RenderWithLines(AContext);
                return;
            }
            RenderWithBrush(AContext);
        }
    }
}
