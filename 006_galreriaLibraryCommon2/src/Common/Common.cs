using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Xml;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Globalization;
using System.Windows.Markup;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public static class TRangeTypeExtensions
  {
    /// <summary>
    /// Wandelt einen String in einen TRangeType um. "main" oder "base" -> RangeSpecific.Base, alles andere -> RangeSpecific.Custom
    /// </summary>
    /// <param name="AValue"></param>
    /// <returns></returns>
    public static RangeSpecific ConvertToRangeType(this string AValue)
    {
      // Matching is case-sensitive; null, empty and any other value give Custom.
      if (AValue == "main" || AValue == "base")
        return RangeSpecific.Base;
      else
        return RangeSpecific.Custom;
    }

  }

  public static class ModelTypeExtensions
  {
    /// <summary>
    /// Wandelt einen String in einen TModelType um. Falls der String nicht gefunden wird, wird ADefault zurückgegeben
    /// </summary>
    /// <param name="AValue">Zu Wandelnden String, z.B. gear oder worm</param>
    /// <param name="ADefault">Standardwert, falls der String nicht gefunden wird</param>
    /// <returns></returns>
    public static ModelType ConvertToModelType(this string AValue, ModelType ADefault)
    {
      // Matching is case-sensitive. Null or any unknown key, including the empty string from
      // ConvertToString, gives ADefault.
      switch (AValue)
      {
        case "gear": return ModelType.Gear;
        case "worm": return ModelType.Worm;
        // Three spline keys map to LinearSpline. ConvertToString always writes linear_spline, so
        // the other two do not survive a round trip.
        case "parallel_key_spline": return ModelType.LinearSpline;
        case "serrated_spline": return ModelType.LinearSpline;
        case "linear_spline": return ModelType.LinearSpline;
        case "rotor": return ModelType.Rotor;
        case "hob": return ModelType.Hob;
        case "rack": return ModelType.Rack;
        case "bevel": return ModelType.Bevel;
        default: return ADefault;
      };
    }

    /// <summary>
    /// Wandelt einen ModelType in einen String um
    /// </summary>
    /// <param name="AValue">Zu wandelnder TModelType</param>
    /// <returns></returns>
    public static string ConvertToString(this ModelType AValue)
    {
      switch (AValue)
      {
        case ModelType.Gear: return "gear";
        case ModelType.Worm: return "worm";
        case ModelType.Rotor: return "rotor";
        case ModelType.Hob: return "hob";
        case ModelType.Rack: return "rack";
        case ModelType.Bevel: return "bevel";
        case ModelType.LinearSpline: return "linear_spline";
      }
      // A ModelType without a case here gives the empty string, which ConvertToModelType maps to
      // its ADefault.
      return "";
    }

  }

  public static class ProfileRangeMode
  {
    /// <summary>
    /// Wandelt einen String in einen ProfileRangeModes um. Falls der String nicht gefunden wird, wird ADefault zurückgegeben
    /// </summary>
    /// <param name="AValue">Zu Wandelnden String, diameter, length oder working_length</param>
    /// <param name="ADefault">Standardwert, falls der String nicht gefunden wird</param>
    /// <returns></returns>
    public static ProfileRangeModes ConvertToProfileRangeMode(this string AValue, ProfileRangeModes ADefault)
    {
      switch (AValue)
      {
        case "diameter": return ProfileRangeModes.Diameter;
        case "length": return ProfileRangeModes.Length;
        // working_length is read as Length and ConvertToString writes it back as length, so the
        // original key is lost.
        case "working_length": return ProfileRangeModes.Length;
        default: return ADefault;
      };
    }

    /// <summary>
    /// Wandelt einen ProfileRangeModes in einen String um
    /// </summary>
    /// <param name="AValue">Zu wandelnder ProfileRangeModes</param>
    /// <returns></returns>
    public static string ConvertToString(this ProfileRangeModes AValue)
    {
      switch (AValue)
      {
        case ProfileRangeModes.Diameter: return "diameter";
        case ProfileRangeModes.Length: return "length";
      }
      return "";
    }

    /// <summary>
    /// Wandelt einen Sollwert in einen anderen Modus um
    /// </summary>
    /// <param name="AValue">Zu wandelnder Wert</param>
    /// <param name="AFrom">Von diesem Modus</param>
    /// <param name="ATo">Zu diesem Modus</param>
    /// <param name="db">Grundkreisdurchmesser</param>
    /// <returns></returns>
    public static double Convert(double AValue, ProfileRangeModes AFrom, ProfileRangeModes ATo, double db)
    {
      // The conversion goes through diameter with base circle diameter db. A Length value becomes
      // a diameter first, then turns back into a length if ATo is Length. Diameter to Diameter
      // returns AValue untouched.
      double Result = AValue;
      if (AFrom == ProfileRangeModes.Length)
        Result = InvoluteMath.RhoToDiameter(Result, db);

      if (ATo == ProfileRangeModes.Length)
        Result = InvoluteMath.DiameterToRho(Result, db);
      return Result;
    }
  }

  /// <summary>
  /// Datenklasse die den Pfad und die ColumnDefinition einer Gridspalte enthält. 
  /// Wird benötigt, weil IValueProvider von MarkupExtension nicht vom Typ ColumnDefinition sein darf
  /// und somit keinen Event bei Entfernen der ColumnDefinition feuert 
  /// </summary>
  public class ColumnLayouter
  {
    public string ElementPath { get; private set; }
    public ColumnDefinition Target { get; private set; }

    public ColumnLayouter(ColumnDefinition ATarget, string AElementPath)
    {
      ElementPath = AElementPath;
      Target = ATarget;
      // The Unloaded subscription keeps this object reachable as long as the ColumnDefinition is.
      ATarget.Unloaded += new RoutedEventHandler(ATarget_Unloaded);
      // NaN is the default when nothing is stored and keeps the width given in XAML. A stored
      // value becomes a fixed pixel width.
      double Width = SettingsService.GetSetting("/configuration/userinterface/layout/" + ElementPath + "/width", double.NaN);
      if (!double.IsNaN(Width))
        Target.Width = new GridLength(Width);
    }

    void ATarget_Unloaded(object sender, RoutedEventArgs e)
    {
      // ActualWidth is the rendered width, so a star or auto column is stored and later restored
      // as a fixed pixel value.
      SettingsService.SetSetting("/configuration/userinterface/layout/" + ElementPath + "/width", Target.ActualWidth);
    }
  }

  /// <summary>
  /// MarkupExtension zum Zugriff auf ColumnDefinition Bindings
  /// Verwendung: <ColumnDefinition Elements="{cl:ColumnLayouter ElementPath=Details.LeftCut}" />
  /// uses: xmlns:cl="clr-namespace:Zenlelio.DortaRa.InvoluteNX.Common;assembly=galreriaLibraryCommon2"
  /// </summary>
  [MarkupExtensionReturnType(typeof(string))]
  public class ColumnLayouterExtension : MarkupExtension
  {
    /// <summary>
    /// Pfadangabe um auf das Binding zuzugreifen
    /// </summary>
    public string ElementPath { get; set; }

    public ColumnLayouterExtension()
    {
    }

    /// <summary>
    /// A target that is not a DependencyObject, as inside a template, gets the extension itself
    /// back, so WPF evaluates it again where it is applied. A ColumnDefinition gets a
    /// ColumnLayouter that persists its width, and any other DependencyObject gets null.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider)
    {
      IProvideValueTarget targetprovider = (IProvideValueTarget)serviceProvider.GetService(typeof(IProvideValueTarget));
      if (targetprovider.TargetObject is DependencyObject)
        if (targetprovider.TargetObject is ColumnDefinition)
          return new ColumnLayouter(targetprovider.TargetObject as ColumnDefinition, ElementPath);
        else
          return null;
      else
        return this;
    }

  }

  /// <summary>
  /// Helferklasse für von Winkelformaten
  /// </summary>
  public static class AngleFormat
  {
    /// <summary>
    /// Wandelt einen String in einen AngleFormats um
    /// </summary>
    /// <param name="AValue">Zu wandelnder String</param>
    /// <param name="ADefault">Standardwert falls der String nicht gefunden wird</param>
    /// <returns></returns>
    public static AngleFormats ConvertToAngleFormat(this string AValue, AngleFormats ADefault)
    {
      switch (AValue)
      {
        case "deg": return AngleFormats.Deg;
        case "rad": return AngleFormats.Rad;
        default: return ADefault;
      };
    }

    /// <summary>
    /// Wandelt einen AngleFormats in einen String um
    /// </summary>
    /// <param name="AValue">Zu wandelnder AngleFormats</param>
    /// <returns></returns>
    public static string ConvertToString(this AngleFormats AValue)
    {
      switch (AValue)
      {
        case AngleFormats.Deg: return "deg";
        case AngleFormats.Rad: return "rad";
        default: return "";
      }
    }

    /// <summary>
    /// Konvertiert einen Wert aus einem Format in ein anderes für Winkeldaten
    /// </summary>
    /// <param name="AValue">Zu konvertierender Wert</param>
    /// <param name="AFrom">Von diesem Format</param>
    /// <param name="ATo">Nach diesem Format</param>
    /// <returns></returns>
    public static double Convert(double AValue, AngleFormats AFrom, AngleFormats ATo)
    {
      // The conversion goes through radians, e.g. 90 deg becomes π/2 ≈ 1.5708 rad. Deg to Deg goes
      // there and back, while Rad to Rad returns AValue untouched.
      double Result = AValue;
      if (AFrom == AngleFormats.Deg)
        Result = Result * Math.PI / 180;
      if (ATo == AngleFormats.Deg)
        Result = Result * 180 / Math.PI;
      return Result;
    }
  }

  public static class GeometryExtension
  {
    /// <summary>
    /// Gibt einen Vektor von diesem Punkt zu einem anderen zurück
    /// </summary>
    /// <param name="p1">Anfangspunkt</param>
    /// <param name="p2">Endpunkt</param>
    /// <returns>Vektor</returns>
    public static Vector Vec(this Point p1, Point p2)  // Vektor
    {
      return new Vector(p2.X - p1.X, p2.Y - p1.Y);
    }
    /// <summary>
    /// Streckt einen Punkt
    /// </summary>
    /// <param name="p">Punkt</param>
    /// <param name="fac">Streckfaktor</param>
    /// <returns></returns>
    public static Point Mul(this Point p, double fac)
    {
      return new Point(p.X * fac, p.Y * fac);
    }
    /// <summary>
    /// Skaliert einen Punkt
    /// </summary>
    /// <param name="p">Punkt</param>
    /// <param name="fac">Skalierungs-Faktor</param>
    /// <returns></returns>
    public static Point Div(this Point p, double fac)
    {
      return new Point(p.X / fac, p.Y / fac);
    }
    /// <summary>
    /// Liefert einen um 90° gedrehten Vektor
    /// </summary>
    /// <param name="v1">Ausgangsvektor</param>
    /// <returns>Gedrehter Vektor</returns>
    public static Vector Ortho(this Vector v1) // um 90 Grad gedrehter Vektor
    {
      // Turns (1, 0) into (0, 1). This is counterclockwise with Y up, and appears clockwise in WPF
      // screen coordinates where Y points down.
      return new Vector(-v1.Y, v1.X);
    }
    /// <summary>
    /// Liefert den Absolutwert bzw. den Betrag
    /// </summary>
    /// <param name="p1">Punkt</param>
    /// <param name="p2">Punkt</param>
    /// <returns>Betrag</returns>
    public static double Abst(this Point p1, Point p2)
    {
      return Math.Sqrt((p1.X - p2.X) * (p1.X - p2.X) + (p1.Y - p2.Y) * (p1.Y - p2.Y));
    }
    public static double RadiusSquared(this Point p1)
    {
      // There is no square root, so distances from the origin compare cheaply; (3, 4) gives 25.
      return p1.X * p1.X + p1.Y * p1.Y;
    }
    public static double Abst(this Vector3D p1, Vector3D p2)   // Abstand zwischen 2 Punkten
    {
      return (p1 - p2).Length;
    }
    /// <summary>
    /// x1 is the constant term, x2 the linear and x3 the quadratic coefficient.
    /// </summary>
    public static double GetParabelPoint(double x, double x1, double x2, double x3)
    {
      return x1 + x * x2 + x * x * x3;
    }

    private static void SaveLine(XmlNode ASVGNode, Point AP1, Point AP2)
    {
      XmlElement line = ASVGNode.CreateChild("line");
      line.SetAttributeValue("x1", AP1.X);
      line.SetAttributeValue("y1", AP1.Y);
      line.SetAttributeValue("x2", AP2.X);
      line.SetAttributeValue("y2", AP2.Y);
      line.SetAttributeValue("stroke", "black");
      line.SetAttributeValue("stroke-width", "1px");
    }
    private static void SavePolyLine(XmlNode ASVGNode, PointCollection APoints)
    {
      XmlNode line = ASVGNode.CreateChild("polyline");
      string data = "";
      foreach (Point p in APoints)
      {
        // InvariantCulture keeps a dot decimal separator on any locale, e.g. " 1.5,2 3,4" for
        // (1.5,2) and (3,4). A comma decimal would clash with the x,y comma.
        data += string.Format(CultureInfo.InvariantCulture, " {0},{1}", p.X, p.Y);
      }
      line.SetAttributeValue("points", data);
    }

    /// <summary>
    /// Speichert eine Geometrie bzw. einen Pfad im SVG-Format
    /// </summary>
    /// <param name="AGeometry">Zu speichernde Geometrie</param>
    /// <param name="AFilename">Zieldateiname</param>
    public static void SaveAsSVG(this Geometry AGeometry, String AFilename)
    {
      // InvariantCulture writes the path data with dot decimals regardless of locale.
      string pathData = AGeometry.ToString(CultureInfo.InvariantCulture);

      XmlDocument d = new XmlDocument();
      XmlNode svg = d.CreateChild("svg");
      XmlElement path = svg.CreateChild("path");
      path.SetAttribute("d", pathData);
      d.Save(AFilename);
    }

    /// <summary>
    /// Returns Points for an Arc segment of the curve beginning at angle 0.
    /// The arc has the radius ARadius, and ends at the angle AAngle. 
    /// </summary>
    /// <param name="ARadius">radius of the arc segment being calculated</param>
    /// <param name="AAngle">angle in radians along the curve where the arc segment end.</param>
    /// <returns></returns>
    public static IEnumerable<Point> Arc(double ARadius, double AAngle)
    {
      return Arc(ARadius, 0, AAngle);
    }

    /// <summary>
    /// Returns Points for an Arc segment of the curve.
    /// The arc has the radius ARadius, and starts at AAngleStart and ends at AAngleEnd
    /// </summary>
    /// <param name="ARadius">radius of the arc segment being calculated</param>
    /// <param name="AAngleStart">start angle in radians of the curve</param>
    /// <param name="AAngleEnd">angle end in radians along the curve where the arc segment end.</param>
    /// <returns></returns>
    public static IEnumerable<Point> Arc(double ARadius, double AAngleStart, double AAngleEnd)
    {
      // The drawing routine basically relies on 
      // a series of chordal line advances. 

      // Here's how close we each advance has to be.
      double chordTolerance = ARadius / 500;

      // Here's our radian Advance. 
      double radianAdvance = 2.0 * Math.Acos((ARadius - chordTolerance) / ARadius);

      // The advance depends only on the 1/500 ratio, not on ARadius: 2·acos(0.998) ≈ 0.1265 rad,
      // about 7.2°. A full circle therefore gets 2π/0.1265 ≈ 49 segments at any radius. The cast
      // truncates, and the remainder is spread over the step computed below.
      uint nPoints = (uint)(Math.Abs(AAngleEnd - AAngleStart) / radianAdvance);
      // Spans under 0.1265 rad truncate to zero segments, so they get span·60 segments with at
      // least 3. For example, 0.1 rad gives 6 and 0.01 rad gives 3. Equal start and end angles
      // still give 3 segments, i.e. four identical points.
      if (nPoints == 0)
        // wenn nur wenig Differenz dann mind. 3 Punkte und maximal 16
        nPoints = (uint)Math.Min(16, Math.Max(3, (Math.Abs(AAngleEnd - AAngleStart) * 60)));

      Point[] points = new Point[nPoints + 1];  // an extra for the end point.

      double fDiffBetweenAngles = AAngleEnd - AAngleStart;
      // The step is recomputed from the segment count so the last point lands exactly on
      // AAngleEnd. It keeps its sign, so an end below the start gives points in decreasing angle
      // on a circle around the origin.
      double radianAdvanceNew = fDiffBetweenAngles / nPoints;

      for (uint i = 0; i < nPoints + 1; ++i)
      {
        double angle = AAngleStart + i * radianAdvanceNew;

        double cosX = Math.Cos(angle);
        double sinX = Math.Sin(angle);

        double x = ARadius * cosX;
        double y = ARadius * sinX;

        points[i] = new Point(x, y);
      }
      return points;
    }
    /// <summary>
    /// Creates a line geometry from a point list
    /// </summary>
    /// <param name="APoints">Point list</param>
    /// <param name="AClosed">true, if the line should end at the first point</param>
    /// <returns></returns>
    public static Geometry ToGeometry(this IList<Point> APoints, bool AClosed = false)
    {
			// check the point list
			if (APoints.Count < 2)
				return null;

      PolyLineSegment PathSegment = new PolyLineSegment(APoints.Subset(1, APoints.Count() - 1),
        true);

      // APoints[0] is the figure's start point. The segment is stroked, and AClosed adds the edge
      // back to that point.
      PathFigure myPath = new PathFigure(APoints[0], new[] { PathSegment }, AClosed);

      return new PathGeometry(new[] { myPath });
    }
    /// <summary>
    /// Creates a parabola from three points
    /// </summary>
    /// <param name="AP1">First point</param>
    /// <param name="AP2">Second point</param>
    /// <param name="AP3">Third point</param>
    /// <returns></returns>
    public static Point[] Parabel(Point AP1, Point AP2, Point AP3)
    {
      // Fits y = c + b·x + a·x² through the three points and samples it from AP1.X to AP3.X. The
      // three X values must differ: equal X makes the denominators zero, and double division then
      // yields infinity or NaN instead of throwing. For example, (0,0), (1,1), (2,4) gives c = 0,
      // b = 0, a = 1.
      double X1 = AP1.X;
      double X2 = AP2.X;
      double X3 = AP3.X;
      double Y1 = AP1.Y;
      double Y2 = AP2.Y;
      double Y3 = AP3.Y;

      // a zunächst für die Mitte einfach berechnen
      double a1 = (X1 * (Y2 - Y3) + X2 * (Y3 - Y1) + X3 * (Y1 - Y2)) / ((X1 - X2) * (X1 - X3) * (X3 - X2));
      // a1 is the quadratic and a0 the linear coefficient. a1's denominator uses (X3 - X2) where
      // the others use (X2 - X3). For (0,0), (1,1), (2,4) this gives a1 = 1, while the other order
      // would give -1.
      double a0 = (X1 * X1 * (Y2 - Y3) + X2 * X2 * (Y3 - Y1) + X3 * X3 * (Y1 - Y2)) / ((X1 - X2) * (X1 - X3) * (X2 - X3));
      // Arguments go in the order constant, linear, quadratic, matching GetParabelPoint.
      return Parabel((X1 * X1 * (X2 * Y3 - X3 * Y2) + X1 * (X3 * X3 * Y2 - X2 * X2 * Y3) + X2 * X3 * Y1 * (X2 - X3)) / ((X1 - X2) * (X1 - X3) * (X2 - X3)),
          a0, a1, X1, X3);
    }

    public static Vector3D ParabelParam(Point AP1, Point AP2, double ACrowning)
    {
      // The middle support point lies halfway between AP1 and AP2 and is raised by ACrowning along
      // Y only. For example, AP1 (0,0), AP2 (2,0) and crowning 1 give (1,1) and the coefficients
      // (0, 2, -1), i.e. y = 2x - x². P2 is a struct copy, so the inputs stay unchanged.
      Point P2 = AP1 + 0.5 * AP1.Vec(AP2);
      P2.Y = P2.Y + ACrowning;
      return ParabelParam(AP1, P2, AP2);
    }

    public static Vector3D ParabelParam(Point AP1, Point AP2, Point AP3)
    {
      double X1 = AP1.X;
      double X2 = AP2.X;
      double X3 = AP3.X;
      double Y1 = AP1.Y;
      double Y2 = AP2.Y;
      double Y3 = AP3.Y;

      // a zunächst für die Mitte einfach berechnen
      double a1 = (X1 * (Y2 - Y3) + X2 * (Y3 - Y1) + X3 * (Y1 - Y2)) / ((X1 - X2) * (X1 - X3) * (X3 - X2));
      double a0 = (X1 * X1 * (Y2 - Y3) + X2 * X2 * (Y3 - Y1) + X3 * X3 * (Y1 - Y2)) / ((X1 - X2) * (X1 - X3) * (X2 - X3));
      // X holds the constant, Y the linear and Z the quadratic coefficient, the order the
      // Parabel(double, ...) overload takes.
      return new Vector3D((X1 * X1 * (X2 * Y3 - X3 * Y2) + X1 * (X3 * X3 * Y2 - X2 * X2 * Y3) + X2 * X3 * Y1 * (X2 - X3)) / ((X1 - X2) * (X1 - X3) * (X2 - X3)),
          a0, a1);
    }

    /// <summary>
    /// Creates a parabola the start and end point of the parabola and by setting a crowning off dimensionless 0..1 or a value for the crowning in mm
    /// </summary>
    /// <param name="AP1">Start point</param>
    /// <param name="AP2">End point</param>
    /// <param name="ACrowning">The crowning of the parabola</param>
    /// <returns></returns>
    public static Point[] Parabel(Point AP1, Point AP2, double ACrowning)
    {
      // Same middle point construction as ParabelParam; AP1.X and AP2.X must differ.
      Point P2 = AP1 + 0.5 * AP1.Vec(AP2);
      P2.Y = P2.Y + ACrowning;
      return Parabel(AP1, P2, AP2);
    }

    /// <summary>
    /// Creates a parabola under the given parameters
    /// </summary>
    /// <param name="AX1">x-component of the linear term of the parabola</param>
    /// <param name="AX2">x²-component of the linear term of the parabola</param>
    /// <param name="AX3">x³-component of the linear term of the parabola</param>
    /// <param name="AStart">Start x value of the parabola</param>
    /// <param name="AEnde">End x value of the parabola</param>
    /// <param name="AMinSteps">Minimum number of segments of the parabola</param>
    /// <returns></returns>
    public static Point[] Parabel(double AX1, double AX2, double AX3, double AStart, double AEnde, int AMinSteps = 10)
    {
      // An |AX3| at or below double.Epsilon is treated as a line and gets one segment, i.e. two
      // points. Otherwise the count grows with the square root of the curvature. AX3 = -1 gives
      // max(10, 100) = 100 segments, AX3 = 0.0025 gives 5, raised to 10, and AX3 = 100 gives 1000.
      int nPoints = 1;
      if (Math.Abs(AX3) > double.Epsilon)
        nPoints = Math.Max(AMinSteps, (int)(100 * Math.Sqrt(Math.Abs(AX3)))); // if true x3-Anteil dann Segment zwischen 10 und 100

      // An AEnde below AStart gives a negative step and points in decreasing X.
      double step = (AEnde - AStart) / nPoints;

      Point[] Result = new Point[nPoints + 1];

      for (int i = 0; i <= nPoints; i++)
      {
        // Array elements are variables, so X and Y of the Point struct can be set in place. The
        // same assignment through a List<Point> indexer would not compile.
        Result[i].X = AStart + i * step;
        Result[i].Y = GetParabelPoint(Result[i].X, AX1, AX2, AX3);
      }
      return Result;
    }

		/// <summary>
		/// GetTransformedBounds
		/// </summary>
		/// <param name="AGeometry">Geometry</param>
		/// <returns>real bounds of the geometry including transform</returns>
    public static Rect GetTransformedBounds(this Geometry AGeometry)
    {
      // Geometry draufsetzen
      Rect VisualBox = AGeometry.Bounds;

      // zur Sicherheit temporäre Variable verwenden
      Transform LTransform = AGeometry.Transform;

      // Only null and the shared Transform.Identity instance skip this step. Any other transform
      // is applied, even one that changes nothing.
      if ((null == LTransform) || (LTransform == Transform.Identity)) // keine Transformation
        return VisualBox;

      // Eckpunkte transformieren
      VisualBox = LTransform.TransformBounds(VisualBox);

      double tl_x = double.MaxValue;
      double br_x = double.MinValue;
      double tl_y = double.MaxValue;
      double br_y = double.MinValue;

      tl_x = CommonMath.MinIgnoreNaN(new[] { VisualBox.TopLeft.X, VisualBox.TopRight.X, VisualBox.BottomLeft.X, VisualBox.BottomRight.X });
      br_x = CommonMath.MaxIgnoreNaN(new[] { VisualBox.TopLeft.X, VisualBox.TopRight.X, VisualBox.BottomLeft.X, VisualBox.BottomRight.X });
      tl_y = CommonMath.MinIgnoreNaN(new[] { VisualBox.TopLeft.Y, VisualBox.TopRight.Y, VisualBox.BottomLeft.Y, VisualBox.BottomRight.Y });
      br_y = CommonMath.MaxIgnoreNaN(new[] { VisualBox.TopLeft.Y, VisualBox.TopRight.Y, VisualBox.BottomLeft.Y, VisualBox.BottomRight.Y });

      // Width and height are absolute differences because the Rect constructor throws on a
      // negative size.
      return new Rect(tl_x, tl_y, Math.Abs(tl_x - br_x), Math.Abs(tl_y - br_y));
    }
  }

}
