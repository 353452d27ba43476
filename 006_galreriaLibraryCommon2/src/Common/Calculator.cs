/*
 * Static helpers of two kinds, with no shared state. Gear formulas come in overloads that take
 * either Angle objects or plain radians: every overload taking AZ and ABeta first reduces them
 * through Calc_Z_nM, and Calc_DM builds on Calc_a_vnM and Calc_a_knM. Plane-geometry helpers on
 * WPF Point and Vector rely on Cramer for segment intersection and the triangle test, and on
 * Fusspunkt for point-to-line distance.
 */
using System;
using System.Windows;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
	public static class Calculator
	{
    /// <summary>
    /// Divides AZ by the cosine of ABeta raised to the power 3.3, so ABeta = 0 returns AZ
    /// unchanged.
    /// </summary>
    public static double Calc_Z_nM(double AZ, Angle ABeta)
    {
      return AZ / Math.Pow(ABeta.Cos, 3.3);
    }

    public static double Calc_Z_nM(double AZ, double ABeta)
    {
      return AZ / Math.Pow(Math.Cos(ABeta), 3.3);
    }

    public static Angle Calc_a_vnM(double AZ, Angle ABeta, Angle AAlpha_n, double AX)
    {
      var Z_nM = Calc_Z_nM(AZ, ABeta);
      return Angle.ACos((Z_nM * AAlpha_n.Cos) / (Z_nM + 2.0 * AX));
    }

    /// <summary>
    /// The double overloads take angles in radians, because they feed them straight to Math.Cos and
    /// Math.Acos.
    /// </summary>
    public static double Calc_a_vnM(double AZ, double ABeta, double AAlpha_n, double AX)
    {
      var Z_nM = Calc_Z_nM(AZ, ABeta);
      return Math.Acos((Z_nM * Math.Cos(AAlpha_n)) / (Z_nM + 2.0 * AX));
    }

    public static Angle Calc_a_vnM(double AZ_nM, Angle AAlpha_n, double AX)
    {
      return Angle.ACos((AZ_nM * AAlpha_n.Cos) / (AZ_nM + 2.0 * AX));
    }

    public static double Calc_a_vnM(double AZ_nM, double AAlpha_n, double AX)
    {
      return Math.Acos((AZ_nM * Math.Cos(AAlpha_n)) / (AZ_nM + 2.0 * AX));
    }

    public static Angle Calc_a_knM(double AZ, Angle ABeta, Angle AAlpha_n, double AX)
    {
      var Z_nM = Calc_Z_nM(AZ, ABeta);
      // Adds tan of the Calc_a_vnM result, subtracts the pressure angle's Inv value, and adds (π −
      // 4·AX·tan alpha)/(2·Z_nM), all in radians.
      return new Angle(Calc_a_vnM(Z_nM, AAlpha_n, AX).Tan - AAlpha_n.Inv + (Math.PI - 4.0 * AX * AAlpha_n.Tan) / (2.0 * Z_nM), Angle.AngleUnit.Rad);
    }

    public static double Calc_a_knM(double AZ, double ABeta, double AAlpha_n, double AX)
    {
      var Z_nM = Calc_Z_nM(AZ, ABeta);
      return Math.Tan(Calc_a_vnM(Z_nM, AAlpha_n, AX)) - InvoluteMath.Evolvence(AAlpha_n) + (Math.PI - 4.0 * AX * Math.Tan(AAlpha_n)) / (2.0 * Z_nM);
    }

    public static Angle Calc_a_knM(double AZ_nM, Angle AAlpha_n, double AX) {
      return new Angle(Calc_a_vnM(AZ_nM, AAlpha_n, AX).Tan - AAlpha_n.Inv + (Math.PI - 4.0 * AX * AAlpha_n.Tan) / (2.0 * AZ_nM), Angle.AngleUnit.Rad);
    }

    public static double Calc_a_knM(double AZ_nM, double AAlpha_n, double AX)
    {
      return Math.Tan(Calc_a_vnM(AZ_nM, AAlpha_n, AX)) - InvoluteMath.Evolvence(AAlpha_n) + (Math.PI - 4.0 * AX * Math.Tan(AAlpha_n)) / (2.0 * AZ_nM);
    }

    public static double Calc_DM(double AMn, double AZ, Angle ABeta, Angle AAlpha_n, double AX)
    {
      var Z_nM = Calc_Z_nM(AZ, ABeta);
      var a_vnM = Calc_a_vnM(Z_nM, AAlpha_n, AX);
      var a_knM = Calc_a_knM(Z_nM, AAlpha_n, AX);
      // Multiplies the tangent difference of the two angles by Z_nM, module and cos alpha.
      return Z_nM * AMn * AAlpha_n.Cos * (a_knM.Tan - a_vnM.Tan);
    }

    public static double Calc_DM(double AMn, double AZ, double ABeta, double AAlpha_n, double AX)
    {
      var Z_nM = Calc_Z_nM(AZ, ABeta);
      var a_vnM = Calc_a_vnM(Z_nM, AAlpha_n, AX);
      var a_knM = Calc_a_knM(Z_nM, AAlpha_n, AX);
      return Z_nM * AMn * Math.Cos(AAlpha_n) * (Math.Tan(a_knM) - Math.Tan(a_vnM));
    }

    /// <summary>
    /// Solves a11·s + a12·t = b1 and a21·s + a22·t = b2 by Cramer's rule, e.g. the identity matrix
    /// with b = (2, 3) gives s = 2 and t = 3. A zero determinant yields NaN for both and false.
    /// </summary>
    public static bool Cramer(double a11, double a12, double b1, double a21, double a22, double b2, out double s, out double t)
    {
      double det1 = b1 * a22 - b2 * a12;
      double det = a11 * a22 - a21 * a12;
      double det2 = a11 * b2 - a21 * b1;

      if (det != 0)
      {
        s = det1 / det;
        t = det2 / det;
        return true;
      }

      s = Double.NaN;
      t = Double.NaN;
      return false;
    }

    public static Point SchnittpunktStreckeStrecke(Point a, Point b, Point c, Point d, out double s, out double t)
    {
      // Solves a + s(b−a) = c + t(d−c). The point is built from s whatever its range, and parallel
      // lines give a NaN point.
      if (Cramer(b.X - a.X, -d.X + c.X, c.X - a.X, b.Y - a.Y, -d.Y + c.Y, c.Y - a.Y, out s, out t)) {
        var p1 = new Point(a.X + s * (b.X - a.X), a.Y + s * (b.Y - a.Y));
        return p1;
      }
      return new Point(Double.NaN, Double.NaN);
    }

    public static bool PunktInDreieck(Point a, Point b, Point c, Point q)
    {
      double s;
      double t;
      // Writes q − a as s(b−a) + t(c−a). Points on an edge or vertex, or any point of a degenerate
      // triangle, count as outside.
      if (Cramer(b.X - a.X, c.X - a.X, q.X - a.X, b.Y - a.Y, c.Y - a.Y, q.Y - a.Y, out s, out t))
      {
        return s + t > 0 && s + t < 1 && s > 0 && t > 0;
      }
      return false;
    }

    public static double AbstPktPkt(this Point a, Point b)
    {
      return Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
    }

    /// <summary>Fusspunkt des Lots vom Punkt P auf eine Gerade, die durch Pg und Vg beschrieben wird.</summary>
    public static Point Fusspunkt(Point pg, Vector vg, Point p)
    {
      // Projects p onto the line: for pg = (0,0), vg = (2,0) and p = (3,5), s = −6/−4 = 1.5,
      // giving the point (3,0). A zero vg gives NaN.
      double s = ((pg.X - p.X) * vg.X + (pg.Y - p.Y) * vg.Y) / -((vg.X * vg.X) + (vg.Y * vg.Y));
      return new Point(pg.X + s * vg.X, pg.Y + s * vg.Y);
    }

    /// <summary>Abstand eines Punktes p von einer Geraden Pg, Vg</summary>
    public static double AbstPktGerade(Point pg, Vector vg, Point p)
    {
      // For the example above, the distance from (3,0) to (3,5) is 5.
      return AbstPktPkt(Fusspunkt(pg, vg, p), p);
    }
	}
}
