using System;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{

    /// <summary>
    /// Angle class
    /// </summary>
    public class Angle
    {
        /// <summary>
        /// Enumeration for converting values
        /// </summary>
        public enum AngleUnit { Rad, Deg };

        /// <summary>
        /// _D and _R hold the same angle in degrees and radians. Both setters write both fields so
        /// they always agree, e.g. setting D = 90 sets R to about 1.5708.
        /// </summary>
        double _D;

        /// <summary>
        /// Angle in degrees
        /// </summary>
        public double D
        {
            get { return _D; }
            set
            {
                _D = value;
                _R = value * Math.PI / 180;
            }
        }
        double _R;

        /// <summary>
        /// Angle in radians
        /// </summary>
        public double R
        {
            get { return _R; }
            set
            {
                _R = value;
                _D = value * 180 / Math.PI;
            }
        }

        ///<remarks>na</remarks>
        /// <param name="AAngle">angle</param>
        /// <param name="AType">enumerator <see cref="AngleUnit"/>angle value=> AngleUnit {Rad, Deg}</param>
        public Angle(double AAngle, AngleUnit AType)
        {
            // Each case assigns both properties, and the second assignment recomputes the first
            // field, so the value passed in is stored exactly in its own unit. An AngleUnit value
            // other than Rad or Deg leaves both fields at zero.
            switch (AType)
            {
                case AngleUnit.Rad:
                    {
                        D = AAngle * 180 / Math.PI;
                        R = AAngle;
                    }
                    break;
                case AngleUnit.Deg:
                    {
                        D = AAngle;
                        R = AAngle * Math.PI / 180;
                    }
                    break;
            }
        }

        /// <summary>
        /// Sinus of angle
        /// </summary>
        public double Sin { get { return Math.Sin(R); } }

        /// <summary>
        /// Cosines of angle
        /// </summary>
        public double Cos { get { return Math.Cos(R); } }

        /// <summary>
        /// Tangens of angle
        /// </summary>
        public double Tan { get { return Math.Tan(R); } }

        /// <summary>
        /// Involute of angle
        /// </summary>
        public double Inv { get { return Tan - R; } }

        /// <summary>
        /// Computes inv(a)
        /// </summary>
        /// <param name="AAngleRad"></param>
        /// <returns></returns>
        private static double Involute(double AAngleRad)
        {
            return Math.Tan(AAngleRad) - AAngleRad;
        }

        /// <summary>
        /// Computes an angle for a defined involute by using a root of a function (Newton-method).
        /// f(x) = tan(a) - a - evol => f'(x) = (1-cos^2(a))/cos(a)^2
        /// Newton-Formel: axtuell-1 = axtuell - f(axtuell-1)/f'(axtuell-1)
        /// </summary>
        /// <param name="AEvol">involute value</param>
        /// <returns>angle of involute value</returns>
        public static Angle Inverse_Inv(double AEvol)
        {
            var stop = 1e-9;
            var times = 100;
            double a = 1.0;
            double a_nxt = 1.0;
            double sign = 1.0;
            double evoly = AEvol;

            // The involute is odd, inv(-a) = -inv(a), so the root is searched for the magnitude
            // and the sign is put back at the end.
            if (evoly < 0.0)
            {
                sign = -1.0;
            }
            evoly *= sign;

            // Near zero tan(a) - a is about a^3/3, so the angle is taken as the cube root of 3*inv
            // instead of iterating, e.g. inv = 3e-10 gives about 9.65e-4 rad. This also keeps
            // Newton from dividing by a derivative close to zero.
            if (evoly < stop)
            {
                return new Angle(sign * Math.Pow(3.0 * evoly, 1.0 / 3.0), AngleUnit.Rad);
            }

            // At most 100 steps, starting from 1 rad. If the change never drops below 1e-9, the
            // last estimate is returned with no signal of it.
            for (var i = 0; i < times; i++)
            {
                a_nxt = a;
                // Newton step on tan(a) - a - evol. The derivative 1/cos^2(a) - 1 equals tan^2(a),
                // and the step is damped to 95 percent of its full size.
                a += 0.95 * (evoly - Involute(a)) / (1.0 / (Math.Cos(a) * Math.Cos(a)) - 1.0);
                if (Math.Abs(a - a_nxt) < stop)
                {
                    break;
                }
            }
            return new Angle(sign * a, AngleUnit.Rad);
        }

        /// <summary>
        /// multiplication operator
        /// </summary>
        /// <param name="AAngle">angle</param>
        /// <param name="AFak">multiplication factor</param>
        /// <returns>angle multiplied with a factor</returns>
        public static Angle operator *(Angle AAngle, double AFak)
        {
            // All operators work through degrees, so the radian value of the result is recomputed
            // from D.
            return new Angle(AAngle.D * AFak, AngleUnit.Deg);
        }

        /// <summary>
        /// division operator
        /// </summary>
        /// <param name="AAngle">angle</param>
        /// <param name="ADiv">congruent part</param>
        /// <returns>angle with divisor</returns>
        public static Angle operator /(Angle AAngle, double ADiv)
        {
            return new Angle(AAngle.D / ADiv, AngleUnit.Deg);
        }

        /// <summary>
        /// summing operator
        /// </summary>
        /// <param name="AAngle1">angle one</param>
        /// <param name="AAngle2">angle two</param>
        /// <returns>a new angle with the sum of two angles</returns>
        public static Angle operator +(Angle AAngle1, Angle AAngle2)
        {
            return new Angle(AAngle1.D + AAngle2.D, AngleUnit.Deg);
        }

        /// <summary>
        /// differentiation operator
        /// </summary>
        /// <param name="AAngle1">angle one</param>
        /// <param name="AAngle2">angle two</param>
        /// <returns>a new angle with the difference of two angles</returns>
        public static Angle operator -(Angle AAngle1, Angle AAngle2)
        {
            return new Angle(AAngle1.D - AAngle2.D, AngleUnit.Deg);
        }

        /// <summary>
        /// convenience operator
        /// </summary>
        /// <returns>a new angle with zero degree</returns>
        public static Angle Zero
        {
            // A new instance on every call. Angle is a mutable class, so a shared zero instance
            // could be changed by a caller.
            get { return new Angle(0, AngleUnit.Deg); }
        }

        /// <summary>
        /// arcsinus operator
        /// </summary>
        /// <param name="AVal">angle</param>
        /// <returns>angle in radian</returns>
        public static Angle ASin(double AVal)
        {
            return new Angle(Math.Asin(AVal), AngleUnit.Rad);
        }

        /// <summary>
        /// arccosinus operator
        /// </summary>
        /// <param name="AVal">angle</param>
        /// <returns>angle in radian</returns>
        public static Angle ACos(double AVal)
        {
            return new Angle(Math.Acos(AVal), AngleUnit.Rad);
        }

        /// <summary>
        /// arctangens operator
        /// </summary>
        /// <param name="AVal">angle</param>
        /// <returns>angle in radian</returns>
        public static Angle ATan(double AVal)
        {
            return new Angle(Math.Atan(AVal), AngleUnit.Rad);
        }

        /// <summary>
        /// absolute value
        /// </summary>
        /// <param name="AAngle">angle</param>
        /// <returns>the positive value of an angle</returns>
        public static Angle Abs(Angle AAngle)
        {
            return new Angle(Math.Abs(AAngle.D), AngleUnit.Deg);
        }
    }
}
