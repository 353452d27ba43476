/*
 * Holds one nominal profile point of a rotor section: its coordinates, radius, tolerances, gap and
 * bookkeeping fields. A point is built empty, from given coordinates, as a copy of another point,
 * or from an XML node whose attribute names depend on the section plane. The plane decides how
 * Radius is derived: in the transverse plane it is the length of XY, in the axial plane it is the
 * first coordinate itself. The XML path reads index, coordinates, tolerances, mark and gap, then
 * status through ReadStatus. An extension method gives the planar distance between two points.
 */
using MSXML2;
using System;
using Zenlelio.DortaRa.InvoluteNX.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer
{
  public class TNominalShapePoint
  {
    public NominalMask Status { get; set; }

    public TVector2D XY;
    public TVector2D UV;

    public double Radius { get; }
    
    // in [rad]
    public double PolarAngle => Math.Atan2(XY[1], XY[0]);
		
    // in [mm]
		public double Gap { get; set; }
    
    public double LowerTolerance { get; set; }
    public double UpperTolerance { get; set; }

    // for printing purposes
    public string Mark { get; set; }

		public string OriginalIndex { get; set; }
    public int OriginalToothShift { get; set; }
		public string OriginalIndex2 { get; set; }

		public double SplineParameter { get; internal set; }

    //========================================================constructors =============================
    public TNominalShapePoint()
    {
      // Defaults to Inserted, whereas the coordinate constructor defaults to None.
      Status = NominalMask.Inserted;
      UpperTolerance = double.NaN;
      LowerTolerance = double.NaN;
      OriginalIndex = "-1";
      OriginalIndex2 = "";
      XY = TVector2D.NaN;
      Radius = double.NaN;
      SplineParameter = double.NaN;
      Gap = double.NaN;
      OriginalToothShift = 0;
    }

    public TNominalShapePoint(RotordefinitionPlane ShapeType, double rx, double zy, NominalMask status = NominalMask.None)
    {
      XY[0] = rx;
      XY[1] = zy;
      Status = status;
      // Radius is set only for Transverse and Axial; for Normal and any other plane it is never
      // assigned here.
      switch(ShapeType)
      {
        case RotordefinitionPlane.Transverse:
          // Example: XY = (3, 4) gives Radius 5.
          Radius = CommonMath.Hypot(XY[0], XY[1]);
          break;

        case RotordefinitionPlane.Axial:
          Radius = XY[0];
          break;

        case RotordefinitionPlane.Normal:
          break;

        default:
          break;
      }
      UpperTolerance = double.NaN;
      LowerTolerance = double.NaN;
      OriginalIndex = "-1";
      OriginalIndex2 = "";
      SplineParameter = double.NaN;
      Gap = double.NaN;
      OriginalToothShift = 0;
    }

    public TNominalShapePoint(TNominalShapePoint AOther)
    {
      XY = AOther.XY;
      UV = AOther.UV;
      Status = AOther.Status;
      Radius = AOther.Radius;
      UpperTolerance = AOther.UpperTolerance;
      LowerTolerance = AOther.LowerTolerance;
      OriginalIndex = AOther.OriginalIndex;
      OriginalIndex2 = AOther.OriginalIndex2;
      SplineParameter = AOther.SplineParameter;
      Gap = AOther.Gap;
      OriginalToothShift = AOther.OriginalToothShift;
    }

    /// <summary>
    /// Sets both Status and Mark on this instance as a side effect, and also returns Status.
    /// </summary>
    private NominalMask ReadStatus(IXMLDOMNode APointNode)
    {
      string s = APointNode.GetAttributeValue("status", "");

      Status = NominalMaskExtension.FromString(s);
      Mark = APointNode.GetAttributeValue("mark", "");

      return Status;
    }

    public override string ToString() => 
            $"NomPt({OriginalIndex}, {XY[0],12:F6}, {XY[1],12:F6}, {Radius,12:F6}), Status:{Status}";

    public TNominalShapePoint(RotordefinitionPlane ShapeType, IXMLDOMNode APointNode)
    {
      OriginalIndex = APointNode.GetAttributeValue("no", "-1");

      switch (ShapeType)
      {
        case RotordefinitionPlane.Transverse: // X Y Z
          XY[0] = APointNode.GetAttributeValue("x", double.NaN);
          XY[1] = APointNode.GetAttributeValue("y", double.NaN);
          Radius = CommonMath.Hypot(XY[0], XY[1]);
          break;

        case RotordefinitionPlane.Axial: //R Z
          XY[0] = APointNode.GetAttributeValue("r", double.NaN);
          XY[1] = APointNode.GetAttributeValue("z", double.NaN);
          Radius = XY[0];
          break;

        case RotordefinitionPlane.Normal:
          // The Normal plane cannot be read from XML and fails before any coordinate check.
          throw new Exception("{5350A65C-C17F-4D41-AF73-06B04232FD6A} Rotorschnittdefinition falsch");
      }

      // A missing x/y or r/z attribute comes back as NaN, so this rejects a node lacking either
      // coordinate.
      if (double.IsNaN(XY[0]) || double.IsNaN(XY[1]))
      {
        throw new Exception("{CB013FC5-A97D-4146-8E29-9F90B4445E7D} Nominalpunkt Koordinate fehlt");
      }

      double tol = APointNode.GetAttributeValue("tol", double.NaN);
      // A symmetric "tol" is the fallback for both limits: with tol = 0.02 and no "utol"/"otol",
      // the limits become -0.02 and 0.02. With none of these attributes present, both stay NaN.
      LowerTolerance = APointNode.GetAttributeValue("utol", -tol);
      UpperTolerance = APointNode.GetAttributeValue("otol", tol);
      Mark = APointNode.GetAttributeValue("mark", "");
      Gap = APointNode.GetAttributeValue("gap", double.NaN); // for gap interpolation

      SplineParameter = double.NaN;

      OriginalToothShift = 0;

      // Reading the status last lets ReadStatus overwrite Mark with the same attribute value.
      Status = ReadStatus(APointNode);

    }

  }

  public static class ShapePointExtension
  {
    public static double Distance(this TNominalShapePoint A, TNominalShapePoint B)
    {
      // Euclidean distance of the XY coordinates only; UV and Radius play no part, so (0, 0) and
      // (3, 4) are 5 apart.
      return CommonMath.Hypot(A.XY[0] - B.XY[0], A.XY[1] - B.XY[1]);
    }
  }
}
