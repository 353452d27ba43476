/*
 * Turns a list of nominal rotor points, given either as radius and height (axial plane) or as x/y
 * in the transverse plane, into a closed one-pitch profile and its spline. FinalSpline runs a
 * fixed order. DetermineDirection may reverse Points to match the nominal rotation or helix sense,
 * and DetermineShift picks a start index from the minimum or maximum radius. FitFirstAndLast then
 * rotates the list cyclically by that index and closes it one pitch later. The spline is built,
 * and PointParameters copies its parameters back. Extend pads the points with pitch-shifted copies
 * on both sides, and AngularParam and HeightParam map positions to spline parameters for
 * ParameterInterval.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Rotor
{
    /// @internal @addtogroup DortaRa
    /// @{
    /// \defgroup DortaRaRotor Rotor interface for DortaRa
    /// @{

    /// @file

    /// @brief Basis class of TRotorNominalShape
    public class TRotorNominalShape : TNominalShape
    {
        /// <summary>
        /// The as-cast gives null when _Nominals holds another nominals type, so every member here
        /// that reads Mx, Dm, Zz or noShift through this property needs TRotorNominals to have been
        /// passed in.
        /// </summary>
        public TRotorNominals RotorBaseNominals
        {
            // castet das Nominals-Objekt in Voll-Spitz oder Voll-Zahn zum leichteren Zugriff
            get { return _Nominals as TRotorNominals; }
        }

        public TRotorNominalShape()
        {
            // Extend adds this many pitch-shifted neighbour points on each side, and
            // PointParameters reads the spline parameters with the same offset, so Points[0] takes
            // _Spline.T[7].
            _ExtensionLength = 7;
        }

        /// <summary>
        /// Houptinitialisierung
        /// </summary>
        /// <param name="APoints"></param>
        /// <param name="AType"></param>
        /// <param name="ANominals"></param>
        /// <returns></returns>
        public TErrorInfo Initialize(TNominalShapePoint[] APoints, RotordefinitionPlane AType, TRotorNominals ANominals)
        {
            // Takes Dm and Mx from the same nominals object for the base overload, so ANominals
            // must not be null.
            return (Initialize(APoints, AType, ANominals, ANominals.Dm, ANominals.Mx));
        }

        /// <summary>
        /// Returns null on success or the first TErrorInfo raised; _IsInitialized is set only when
        /// every step succeeded, and ParameterInterval answers NaN until then.
        /// </summary>
        public override TErrorInfo FinalSpline()
        {
            IsFlank = false;                            // wird für die Rotoren nciht gebraucht
            // Must run before DetermineShift, because it may reverse Points in place and the shift
            // index refers to the final order; it throws for the normal plane.
            DetermineDirection();                       // wird für Winkel- und Höhendefinitionsebene gebraucht -> DefinitionPlane muss gesetzt sein
            Shift = DetermineShift();                   // wird für den Winkel definiert um welchen der Rotor gedreht/verschoben werden muss damit die Schnittstellenpunkte auf [0,Mx*pi] liegen

            // DetermineShift still runs here for its FirstFlank and MidIndex side effects. With
            // noShift the profile must already start near the chosen extreme, within a quarter of
            // the point count by integer division (40 points allow a shift of at most 10), and it
            // is then left unrotated.
            if (RotorBaseNominals.noShift)
            {
                if (Math.Abs(Shift) > Points.Count() / 4)
                {
                    return new TErrorInfo("Rotorshape cannot be aligned to teeth or gap mode", "{A779910F-9CB9-4CD2-BFCA-0D48292B9FE7}", WorkpieceResult.ObjectNotFound);
                }
                Shift = 0;
            }

            TErrorInfo err;
            // FitFirstAndLast changes Points and MidIndex, so CreateSpline sees the rotated,
            // closed list.
            if ((err = FitFirstAndLast(Shift)) != null) // Punktefeld wird an der ersten bzw letzten Stelle aufgefüllt
            {
                return (err);
            }
            if ((err = CreateSpline()) != null)
            {
                return (err);
            }
            // Needs the spline from CreateSpline, since it reads _Spline.T.
            PointParameters();
            _IsInitialized = true;
            return (null);
        }

        /// <summary>
        /// Erstellt zu den Punkten die Spline Parameter
        /// 
        /// Achtung: TNominalShapePoint 0..n ist ExtensionLength+2 kleiner als TCurvePoint 0..n
        /// </summary>
        /// <returns></returns>
        public TErrorInfo PointParameters()
        {
            // Each point takes the spline parameter at its own index plus ExtensionLength, which
            // skips the padded points in front. A point with a non-empty Mark then passes that
            // parameter to every MarkedPoints entry with an equal Mark; marks with no matching
            // entry are ignored.
            for (int i = 0; i < Points.Length; i++)
            {   // create spline params for points
                Points[i].SplineParameter = _Spline.T[i + ExtensionLength];
                if (!string.IsNullOrEmpty(Points[i].Mark))
                { // create spline params for marked points
                    for (int m = 0; m < MarkedPoints.Length; m++)
                    {
                        if (MarkedPoints[m].Mark == Points[i].Mark)
                        {
                            MarkedPoints[m].SplineParameter = Points[i].SplineParameter;
                        }
                    }
                }
            }
            return (null);
        }

        /// <summary>
        /// Kopiert die Punkte 
        /// </summary>
        /// <param name="AOther"></param>
        /// <returns></returns>
        public TErrorInfo Copy(TRotorNominalShape AOther)
        {
            // Rebuilds this shape from the other shape's points, plane and rotor nominals through
            // Initialize, so the same rules and errors apply as for a fresh initialization.
            return (Initialize(AOther.Points, AOther.DefinitionPlane, AOther.RotorBaseNominals));
        }

        /// <summary>
        /// Vom Winkel und Höhendarstellung in Axiale Darstellung
        /// (Sofern Mx möglich ist)
        /// </summary>
        /// <param name="APoints"></param>
        /// <returns></returns>
        public TNominalShapePoint[] Convert2Axial(TNominalShapePoint[] APoints)
        {
            // An empty array is returned when Mx is NaN. DefinitionPlane of this shape is switched
            // to Axial only on the non-empty path, and the converted points exist only in the
            // returned array.
            List<TNominalShapePoint> ret = new List<TNominalShapePoint>();
            if (double.IsNaN(RotorBaseNominals.Mx)) // Mx is NaN when lead angle is not defined (e.g. p-flank) 
                return (ret.ToArray());

            // With Zz 4, Mx 3 and Dm 60 the cone angle is atan(0.2), about 0.1974 rad, giving sin
            // about 0.1961 and cos about 0.9806.
            double coneAngle = Math.Atan(_Nominals.Zz * RotorBaseNominals.Mx / RotorBaseNominals.Dm);
            double sc = Math.Sin(coneAngle);
            double cc = Math.Cos(coneAngle);

            for (int i = 0; i < APoints.Count(); i++)
            {
                ret.Add(new TNominalShapePoint(APoints[i]));

                // Continuing that example, the point (30, 10) becomes X = hypot(30, 1.961), about
                // 30.064, and Y = 6 * atan2(1.961, 30) + 0.9806 * 10, about 0.392 + 9.806 =
                // 10.198.
                ret[i].XY[0] = CommonMath.Hypot(APoints[i].XY[0], APoints[i].XY[1] * sc);
                ret[i].XY[1] = RotorBaseNominals.Zz * RotorBaseNominals.Mx / 2 * Math.Atan2(APoints[i].XY[1] * sc, APoints[i].XY[0]) + cc * APoints[i].XY[1];
            }

            this.DefinitionPlane = RotordefinitionPlane.Axial;
            return ret.ToArray();
        }



        /// <summary>
        /// sorgt dass Direction umgedreht wird.
        /// </summary>
        /// <returns></returns>
        protected TErrorInfo RevertDirection()
        {
            // Reverses the point order in place and flips the direction to its opposite within the
            // same plane; any other direction value is left unchanged.
            Array.Reverse(Points); // zun umdrehen der Punkteliste

            if (_Direction == TDefinitionDirection.CounterClockwise)
                _Direction = TDefinitionDirection.Clockwise;
            else if (_Direction == TDefinitionDirection.Clockwise)
                _Direction = TDefinitionDirection.CounterClockwise;
            else if (_Direction == TDefinitionDirection.BottomToTop)
                _Direction = TDefinitionDirection.TopToBottom;
            else if (_Direction == TDefinitionDirection.TopToBottom)
                _Direction = TDefinitionDirection.BottomToTop;
            return (null);
        }

        /// <summary>
        /// Prüft Richtung nach DefinitionPlane und Uhrzeigersinn
        /// Richtung wird im Uhrzeigersinn oder gegen den Uhrzeigersinn gedacht
        /// </summary>
        /// <returns></returns>
        protected TDefinitionDirection DetermineDirection()
        {
            // Sets _Direction from the raw point order, then calls RevertDirection where that
            // order disagrees with the nominals, so afterwards Points runs in the wanted sense;
            // the normal plane and any other plane throw.
            RotordefinitionPlane tmpType = DefinitionPlane;

            switch (tmpType)
            {
                case RotordefinitionPlane.Axial: // höhendefinition
                    // Axial: a first height above the last one means the list runs downwards.
                    double ySTmp = Points.First().XY[1];
                    double yETmp = Points.Last().XY[1];
                    if (ySTmp > yETmp)
                        _Direction = TDefinitionDirection.TopToBottom;
                    else
                        _Direction = TDefinitionDirection.BottomToTop;

                    // After these two checks the list runs top to bottom when HelixDirection times
                    // AngularDirection is positive, and bottom to top when it is negative; a zero
                    // product keeps the raw order. Only one check can fire, since the first leaves
                    // TopToBottom and the second needs a negative product.
                    if (_Direction == TDefinitionDirection.BottomToTop && _Nominals.HelixDirection.AsDouble() * _Nominals.AngularDirection > 0)
                    {
                        RevertDirection();
                    }
                    if (_Direction == TDefinitionDirection.TopToBottom && _Nominals.HelixDirection.AsDouble() * _Nominals.AngularDirection < 0)
                    {
                        RevertDirection();
                    }
                    break;
                case RotordefinitionPlane.Transverse:
                    int midPoint = Points.Count() / 3; // if all points are copied x-values on pos x axis this could be "Points.Count()/2"
                    // phiEnd is normalized against phiStart, so the comparison below sees both
                    // angles in one consistent range.
                    double phiStart = CommonMath.NormalizeAngle(Math.Atan2(Points.First().XY[1], Points.First().XY[0]), false);
                    double phiEnd = CommonMath.NormalizeAngle(Math.Atan2(Points.Last().XY[1], Points.Last().XY[0]), phiStart);

                    // With fewer than three teeth, the point one third into the list (index 10 of
                    // 30) serves as the end reference instead of the last point.
                    if (_Nominals.Zz < 3) // falls p-flank
                        phiEnd = CommonMath.NormalizeAngle(Math.Atan2(Points[midPoint].XY[1], Points[midPoint].XY[0]), phiStart);

                    // A difference larger than pi is read as wrapping the other way round. A start
                    // of 0.2 rad and an end of 1.0 rad give CounterClockwise, and an end more than
                    // pi below the start also counts as CounterClockwise.
                    if (phiStart > phiEnd)

                        _Direction = Math.Abs(phiEnd - phiStart) > Math.PI ? TDefinitionDirection.CounterClockwise : TDefinitionDirection.Clockwise;
                    else
                        _Direction = Math.Abs(phiEnd - phiStart) > Math.PI ? TDefinitionDirection.Clockwise : TDefinitionDirection.CounterClockwise;

                    // The list is reversed when the direction's integer value differs from the
                    // nominal AngularDirection.
                    if (_Direction.AsInteger() != _Nominals.AngularDirection)
                        RevertDirection();
                    break;
                case RotordefinitionPlane.Normal:
                default:
                    throw (new Exception("not implemented"));
            }
            return (_Direction);
        }

        /// <summary>
        /// Bestimmt Verschiebung um welchen der Winkel verschoben werden soll
        /// </summary>
        /// <returns>int</returns>
        protected override int DetermineShift()
        {
            // Returns how many points FitFirstAndLast must move: a positive value moves that many
            // points from the front to the back, a negative one moves points from the back to the
            // front. It also stores RMin, RMax, FirstFlank and MidIndex.
            int RMinIdx = -1;
            int RMaxIdx = -1;
            int RMinLeftIdx = -1;
            int RMaxLeftIdx = -1;

            // First pass: RMinIdx and RMaxIdx keep the first index of the extreme radius. The Left
            // indices keep the last later index whose radius matched the extreme known at that
            // moment, or stay -1.
            for (int i = 0; i < Points.Count(); i++)
            {
                double dtmp = Points[i].Radius;
                if (i == 0)
                {
                    RMin = dtmp;
                    RMinIdx = i;
                    RMax = dtmp;
                    RMaxIdx = i;
                }
                else
                {
                    if (dtmp > RMax)
                    {
                        RMax = dtmp;
                        RMaxIdx = i;
                    }
                    else if (dtmp == RMax)
                    {
                        RMaxLeftIdx = i;
                    }
                    if (dtmp < RMin)
                    {
                        RMin = dtmp;
                        RMinIdx = i;
                    }
                    else if (dtmp == RMin)
                    {
                        RMinLeftIdx = i;
                    }
                }
            }
            double tol = 1.5*0.001; // fixed tolerance in mm

            // find physical first h-z-point right and left from rmaxidx
            for (int i = RMaxIdx; i < Points.Count(); i++)
            {
                // Forward walk: inside the 1.5 µm band below RMax, RMaxIdx moves to the last point
                // flagged HZPoint; the walk stops at the first point that drops out of the band.
                if (RMax - Points[i].Radius > tol)
                    break;
                if (Points[i].Status.TestOneFlag(NominalMask.HZPoint))
                    RMaxIdx = i;
            }

            // With no exact duplicate, RMaxLeftIdx falls back to the index reached by the forward
            // walk.
            if (RMaxLeftIdx == -1)
                RMaxLeftIdx = RMaxIdx;

            for (int i = RMaxIdx - 1; i >= 0; i--)
            {
                // Backward walk from just before that index: RMaxIdx ends on the earliest HZPoint
                // still in the band, so among flagged points the lowest index wins.
                if (RMax - Points[i].Radius > tol)
                    break;
                if (Points[i].Status.TestOneFlag(NominalMask.HZPoint))
                    RMaxIdx = i;
            }

            // The same two walks are repeated for the minimum radius, with the band lying above
            // RMin.
            for (int i = RMinIdx; i < Points.Count(); i++)
            {
                if (Points[i].Radius - RMin > tol)
                    break;
                if (Points[i].Status.TestOneFlag(NominalMask.HZPoint))
                    RMinIdx = i;
            }

            if (RMinLeftIdx == -1)
                RMinLeftIdx = RMinIdx;

            for (int i = RMinIdx - 1; i >= 0; i--)
            {
                if (Points[i].Radius - RMin > tol)
                    break;
                if (Points[i].Status.TestOneFlag(NominalMask.HZPoint))
                    RMinIdx = i;
            }

            // An exact match at index 0, with its duplicate at least half the list away, means the
            // extreme spans the wrap from the last point to the first, so both indices reset to
            // the start.
            if (RMaxLeftIdx - RMaxIdx >= Points.Count()/2 && Points[0].Radius == RMax) // point with RMax is on edge -> handle cyclic
            {
                RMaxLeftIdx = 0;
                RMaxIdx = 0;
            }

            if (RMinLeftIdx - RMinIdx >= Points.Count() / 2 && Points[0].Radius == RMin) // point with RMin is on edge -> handle cyclic
            {
                RMinLeftIdx = 0;
                RMinIdx = 0;
            }

            int ret;
            // True when exactly one of the two holds, for example an external rotor counted by
            // gaps or an internal one counted by teeth. The profile then starts at the minimum
            // radius and MidIndex marks the maximum; otherwise the roles swap.
            if ((_Nominals.TeethCountingGaps == TCountingType.Teeth) ^ (_Nominals.InternalExternal == TInternalExternal.External))
            {
                if (_Nominals.TeethCountingDirection.AsDouble() > 0)
                {
                    FirstFlank = TRotorFlankDirection.Right;
                }
                else
                {
                    FirstFlank = TRotorFlankDirection.Left;
                }

                // Example with 40 points: a minimum at 12 and a maximum at 30 give 12. A minimum
                // at 35 with no duplicate gives 35 - 40 = -5, so the last five points are moved to
                // the front.
                if (RMinIdx < RMaxIdx)
                    ret = RMinIdx;
                else
                    ret = RMinLeftIdx - Points.Count();
                MidIndex = RMaxIdx;
            }
            else
            {
                if (_Nominals.TeethCountingDirection.AsDouble() > 0)
                {
                    FirstFlank = TRotorFlankDirection.Left;
                }
                else
                {
                    FirstFlank = TRotorFlankDirection.Right;
                }

                // Mirrored case: a maximum at 8 and a minimum at 20 give 8, while a maximum at 20
                // and a minimum at 8 with no duplicate give 20 - 40 = -20.
                if (RMinIdx > RMaxIdx)
                    ret = RMaxIdx;
                else
                    ret = RMaxLeftIdx - Points.Count();
                MidIndex = RMinIdx;
            }

            return ret;
        }

        /// <summary>
        /// Hilfsmethode für Constructed Flank
        /// </summary>
        /// <param name="APos"></param>
        /// <param name="ARange"></param>
        /// <returns></returns>
        public override TInterval ParameterInterval(Double APos, Double ARange)
        {
            // Returns a NaN interval until FinalSpline has succeeded.
            if (!_IsInitialized)
                return (TInterval.NaN);
            TInterval ret = TInterval.NaN;
            if (DefinitionPlane == RotordefinitionPlane.Transverse)
            {
                // Transverse: the angle range is widened by SplineMaxStep on each side before
                // mapping. When the end parameter lands before the start in the profile's
                // direction, Zz times SplineParameterEnd is added to the end so the interval runs
                // forward.
                ret.Start = AngularParam(APos - ARange - SplineMaxStep);
                ret.End = AngularParam(APos + ARange + SplineMaxStep);
                if (_Direction.AsDouble() * ret.End < _Direction.AsDouble() * ret.Start)
                    ret.End += _Nominals.Zz * SplineParameterEnd;
            }
            else // Axial
            {
                // Axial: heights are mapped the same way, without a wrap correction.
                ret.Start = HeightParam(APos - ARange - SplineMaxStep);
                ret.End = HeightParam(APos + ARange + SplineMaxStep);
            }
            ret.Normalize();
            return (ret);
        }

        /// <summary>
        /// Hilfsmehode für Constructed Shape
        /// </summary>
        /// <param name="AAngle"></param>
        /// <returns></returns>
        protected double AngularParam(double AAngle)
        {
            // Maps an angle to the spline parameter of a profile point. The angle relative to
            // SplineStart is split into whole tooth pitches (Faktor) and a remainder; with Zz 4
            // the pitch is pi/2, so a relative angle of 2.0 gives Faktor 1 and a remainder of
            // about 0.429.
            Double zahnteilungswinkel = 2 * Math.PI / _Nominals.Zz;
            double tmp = SplineStart;
            Double rotierterWinkel = CommonMath.NormalizeAngle(AAngle - tmp, false);
            int Faktor = (int)Math.Floor(rotierterWinkel / zahnteilungswinkel);
            switch (_Direction)
            {
                case TDefinitionDirection.Clockwise:  // nötig für rovo geschichte 
                    // Clockwise profiles measure the angle the other way, from 2 pi minus the
                    // relative angle, and compare SplineStart minus each point's polar angle.
                    Faktor = (int)Math.Floor((2 * Math.PI - rotierterWinkel) / zahnteilungswinkel);
                    for (int i = 1; i < Count; i++)
                    {
                        if (SplineStart - this[i].PolarAngle > 2 * Math.PI - rotierterWinkel - Faktor * zahnteilungswinkel)
                        {
                            return (Parameter(i - 1) + Faktor * SplineParameterEnd); // is (Parameter(i)-(Zahnteilungswinkel-Rotierterwinkel)-Faktor*Zeta) wenn ich die Zwischenwerte berechne.
                        }
                    }
                    break;
                case TDefinitionDirection.CounterClockwise:
                    // Returns the parameter of the point just before the first one whose angle
                    // past SplineStart exceeds the remainder, plus Faktor whole spline periods,
                    // without interpolating. When no point exceeds it, or the direction is axial,
                    // the result is NaN.
                    for (int i = 1; i < Count; i++)
                    {
                        if (CommonMath.NormalizeAngle(this[i].PolarAngle - SplineStart, false) > rotierterWinkel - Faktor * zahnteilungswinkel) // rovo 
                        {
                            return (Parameter(i - 1) + Faktor * SplineParameterEnd);
                        }
                    }
                    break;
            }

            return (double.NaN);
        }

        /// <summary>
        /// Hilfsmethode für Constructed Shape
        /// </summary>
        /// <param name="AZ"></param>
        /// <returns></returns>
        protected double HeightParam(double AZ)
        {
            // SplineStart is used here as the start height, and the last point's height minus it
            // as one pitch. With SplineStart 0, a last height of 9.42 and AZ 20, Faktor is 2 and
            // the reduced height is 20 - 18.84 = 1.16.
            double Zahnteilungshoehe = this[Count - 1].XY[1] - SplineStart;
            int Faktor = (int)Math.Floor((AZ - SplineStart) / Zahnteilungshoehe);
            switch (_Direction)
            {
                case TDefinitionDirection.Clockwise:
                case TDefinitionDirection.CounterClockwise:
                    break;
                case TDefinitionDirection.BottomToTop:
                    // Bottom to top: the first point higher than the reduced height gives its own
                    // parameter plus Faktor periods. Top to bottom scans from the end instead, and
                    // angular directions fall through to NaN.
                    for (int i = 0; i < Count; i++)
                    {
                        if (this[i].XY[1] > AZ - Faktor * Zahnteilungshoehe)
                        {
                            return (Parameter(i) + Faktor * SplineParameterEnd);
                        }
                    }

                    break;
                case TDefinitionDirection.TopToBottom:
                    for (int i = Count - 1; i >= 0; i--)
                    {
                        if (this[i].XY[1] > AZ - Faktor * Zahnteilungshoehe)
                        {
                            return (Parameter(i) + Faktor * SplineParameterEnd);
                        }
                    }
                    break;
            }

            return (double.NaN);
        }

        /// <summary>
        /// Normalisiert den Parameter auf Teilung 2pi im Werkstückkoordinatensystem
        /// </summary>
        /// <param name="point"></param>
        /// <returns></returns>
        public override int NormalizeSplineParameter(ref TRotorPointResult point)
        {
            // Delegates to RotorMath with the rotor nominals; the return value and any change to
            // point come from there.
            return (RotorMath.NormalizeSplineParameter(RotorBaseNominals, ref point));
        }

        // handles endpoints that where out of bonds & need to be auto-corrected
        /// <summary>
        /// Fügt die ersten und letzten Punkte hinzu
        /// </summary>
        /// <param name="shift"></param>
        /// <returns></returns>
        protected TErrorInfo FitFirstAndLast(int shift)
        {
            // Rotates the point list cyclically by shift points, carrying each moved point one
            // pitch along, then closes the profile so that its last point is the first point one
            // pitch further on. Points moved onto an existing point within 1e-3 are not kept as
            // duplicates.
            double tol = 1e-3;
            RotordefinitionPlane tmpType = DefinitionPlane;
            switch (tmpType)
            {
                case RotordefinitionPlane.Axial:
                {
                    if (double.IsNaN(RotorBaseNominals.Mx) || double.IsNaN(RotorBaseNominals.Zz))
                        return (new TErrorInfo("Kein Axialmodell möglich", "{ECE7AD7D-F1FA-49A5-A9CF-31A8A08EAB5C}", WorkpieceResult.ObjectNotFound));
                    // One pitch height is pi times Mx, rounded to 12 significant digits: about
                    // 9.42478 with Mx 3, and negative for a top to bottom list.
                    double dZ = CommonMath.RoundToSignificantDigits(Math.PI * RotorBaseNominals.Mx, 12);

                    if (_Direction == TDefinitionDirection.TopToBottom)
                        dZ *= -1;

                    //Punkte in Liste schreiben
                    List<TNominalShapePoint> pList = Points.ToList();
                    // A positive shift moves the front point to the back, one pitch on; a point
                    // landing within tolerance of the current last point is dropped.
                    if (shift > 0)
                    {
                        for (int i = 0; i < shift; i++)
                        {
                            TNominalShapePoint pf = pList.First();
                            pf.XY[1] += dZ;
                            pList.RemoveAt(0);
                            if (pf.Distance(pList.Last()) > tol)
                                pList.Add(pf);


                        }
                    }
                    // A negative shift moves the back point to the front, one pitch back. On a
                    // coincidence the front point keeps the shorter OriginalIndex as primary and
                    // the other in OriginalIndex2.
                    if (shift < 0)
                    {
                        for (int i = 0; i < Math.Abs(shift); i++)
                        {
                            TNominalShapePoint pl = pList.Last();
                            pl.XY[1] -= dZ;
                            pList.RemoveAt(pList.Count - 1);
                            if (pl.Distance(pList.First()) > tol)
                                pList.Insert(0, pl);
                            else if (pl.OriginalIndex.Length < pList.First().OriginalIndex.Length)
                            {
                                pList.First().OriginalIndex2 = pList.First().OriginalIndex;
                                pList.First().OriginalIndex = pl.OriginalIndex;
                            }
                            else
                                pList.First().OriginalIndex2 = pl.OriginalIndex;
                        }
                    }
                    // Closing point: a copy of the first point one pitch on, so a first height of
                    // 0 gives 9.42478 with Mx 3.
                    TNominalShapePoint p1 = new TNominalShapePoint(pList.First());
                    p1.XY[1] += dZ;
                    TNominalShapePoint p2 = pList.Last();

                    if (p1.Distance(p2) > tol)
                    {
                        // When both ends are HZ points, a midpoint flagged Inserted is appended
                        // and its copy one pitch back is put in front. The list then begins and
                        // ends on that midpoint, one pitch apart, instead of closing on the first
                        // point.
                        if (p1.Status.TestOneFlag(NominalMask.HZPoint) && p2.Status.TestOneFlag(NominalMask.HZPoint))// if hzPoints are fitted -> insert zwischenpoint
                        {
                            p1.XY[0] = 0.5 * (p1.XY[0] + p2.XY[0]);
                            p1.XY[1] = 0.5 * (p1.XY[1] + p2.XY[1]);
                            p1.Status = NominalMask.Inserted; // extended point
                            pList.Add(p1);
                            p1 = new TNominalShapePoint(pList.Last());
                            p1.XY[1] -= dZ;
                            pList.Insert(0, p1);
                        }
                        else
                            pList.Add(p1);
                    }
                    else
                    {
                        if (p1.OriginalIndex.Length < pList.Last().OriginalIndex.Length)
                        {
                            pList.Last().OriginalIndex2 = pList.Last().OriginalIndex;
                            pList.Last().OriginalIndex = p1.OriginalIndex;
                        }
                        else
                            pList.Last().OriginalIndex2 = p1.OriginalIndex;

                        // When the ends already meet within tolerance, the last point is replaced
                        // by the exact closing copy, so first and last differ by exactly one
                        // pitch.
                        pList.RemoveAt(pList.Count - 1);
                        pList.Add(p1);
                    }
                    Points = pList.ToArray();
                    break;
                }
                case RotordefinitionPlane.Transverse: // drehung von p1 in richtung p2          
                    {
                        if (double.IsNaN(_Nominals.Zz))
                            return (new TErrorInfo("Zähnezahl fehlt", "{9F6633C1-2C2D-46AB-AD53-2CDEC1E8282D}", WorkpieceResult.ObjectNotFound));

                        // Transverse: one pitch is a rotation of 2 pi / Zz, negative for clockwise
                        // lists; with Zz 4 that is pi/2.
                        double dPhi = 2 * Math.PI / _Nominals.Zz;
                        if (_Direction == TDefinitionDirection.Clockwise)
                            dPhi = -dPhi;

                        //Punkte in Liste schreiben
                        List<TNominalShapePoint> pList = Points.ToList();
                        if (shift > 0)
                        {
                            TMatrix2x2 m = TMatrix2x2.Rotation(dPhi);
                            for (int i = 0; i < shift; i++)
                            {
                                TNominalShapePoint pf = pList.First();
                                pf.XY = m * pf.XY;
                                // Points moved to the back are marked 1 for the next tooth. A
                                // coincidence merges the OriginalIndex values into the last point
                                // and marks that point the same way.
                                pf.OriginalToothShift = 1; //rotate to left
                                pList.RemoveAt(0);
                                if (pf.Distance(pList.Last()) > tol)
                                    pList.Add(pf);
                                else
                                {
                                    if (pf.OriginalIndex.Length < pList.Last().OriginalIndex.Length)
                                    {
                                        pList.Last().OriginalIndex2 = pList.Last().OriginalIndex;
                                        pList.Last().OriginalIndex = pf.OriginalIndex;
                                    }
                                    else
                                        pList.Last().OriginalIndex2 = pf.OriginalIndex;
                                    pList.Last().OriginalToothShift = 1; //rotate to left
                                }
                            }
                        }
                        if (shift < 0)
                        {
                            TMatrix2x2 m = TMatrix2x2.Rotation(-dPhi);
                            for (int i = 0; i < Math.Abs(shift); i++)
                            {
                                TNominalShapePoint pf = pList.Last();
                                pf.XY = m * pf.XY;
                                // Points moved to the front are marked -1 for the previous tooth,
                                // with the same merging into the first point.
                                pf.OriginalToothShift = -1; //rotate to right
                                pList.RemoveAt(pList.Count - 1);
                                if (pf.Distance(pList.First()) > tol)
                                    pList.Insert(0, pf);
                                else
                                {
                                    if (pf.OriginalIndex.Length < pList.First().OriginalIndex.Length)
                                    {
                                        pList.First().OriginalIndex2 = pList.First().OriginalIndex;
                                        pList.First().OriginalIndex = pf.OriginalIndex;
                                    }
                                    else
                                        pList.First().OriginalIndex2 = pf.OriginalIndex;
                                    pList.First().OriginalToothShift = -1; //rotate to right
                                }
                            }
                        }


                        // Closing works as in the axial case, but by rotation and without the HZ
                        // midpoint.
                        TMatrix2x2 mm = TMatrix2x2.Rotation(dPhi);
                        TNominalShapePoint p1 = new TNominalShapePoint(pList.First());
                        p1.XY = mm * p1.XY;
                        TNominalShapePoint p2 = pList.Last();
                        if (p1.Distance(p2) > tol)
                            pList.Add(p1);
                        else
                        {
                            pList.RemoveAt(pList.Count - 1);
                            pList.Add(p1);
                        }
                        Points = pList.ToArray();
                        break;
                    }
                case RotordefinitionPlane.Normal:
                    break;
            }

            // MidIndex moves by the same count as the points: MidIndex 30 with shift 12 ends at
            // 18, and with shift -5 at 35.
            MidIndex -= shift;

            return (null);
        }

        /// <summary>
        /// Erweitert das Spline
        /// </summary>
        /// <returns></returns>
        protected override TNominalShapePoint[] Extend()
        {
            // Returns the points padded on each side with ExtensionLength neighbours one pitch
            // away; Points itself is not changed. After FitFirstAndLast, Points[0] and the last
            // point are one pitch apart, so the front copies start at Count - 2 and the back
            // copies at index 1 to avoid repeating them.
            List<TNominalShapePoint> ret = Points.ToList();
            RotordefinitionPlane tmpType = DefinitionPlane;
            switch (tmpType)
            {
                case RotordefinitionPlane.Axial:
                    double dZ = CommonMath.RoundToSignificantDigits(Math.PI * RotorBaseNominals.Mx, 12);
                    for (int i = 0; i < ExtensionLength; i++)
                    {
                        // Example with 40 points and ExtensionLength 7: indices 32 to 38 are
                        // inserted in front, each moved one pitch back against the direction, and
                        // indices 1 to 7 are appended one pitch on, giving 54 points. Fewer than
                        // ExtensionLength + 2 points would run out of range.
                        TNominalShapePoint tmp = new TNominalShapePoint(Points[Points.Count() - 2 - i]);
                        if (_Direction == TDefinitionDirection.TopToBottom)
                        {
                            tmp.XY[1] += dZ;
                        }
                        else if (_Direction == TDefinitionDirection.BottomToTop)
                        {
                            tmp.XY[1] -= dZ;
                        }
                        ret.Insert(0, tmp);
                    }
                    for (int i = 0; i < ExtensionLength; i++)
                    {
                        TNominalShapePoint tmp = new TNominalShapePoint(Points[i + 1]);
                        if (_Direction == TDefinitionDirection.TopToBottom)
                        {
                            tmp.XY[1] -= dZ;
                        }
                        else if (_Direction == TDefinitionDirection.BottomToTop)
                        {
                            tmp.XY[1] += dZ;
                        }
                        ret.Add(tmp);
                    }
                    break;
                case RotordefinitionPlane.Transverse:
                    {
                        double dPhi = 2 * Math.PI / _Nominals.Zz;
                        TMatrix2x2 mRight = TMatrix2x2.Rotation(dPhi);
                        TMatrix2x2 mLeft = TMatrix2x2.Rotation(-dPhi);
                        int tmpCount = Points.Count();
                        // Transverse: copies in front are rotated one pitch against the listing
                        // direction, and copies at the back one pitch with it.
                        TMatrix2x2 mBefore = (_Direction == TDefinitionDirection.Clockwise) ? mRight : mLeft;
                        for (int i = 0; i < ExtensionLength; i++)
                        {
                            TNominalShapePoint tmp = new TNominalShapePoint(Points[tmpCount - i - 2]);
                            tmp.XY = mBefore * tmp.XY;
                            ret.Insert(0, tmp);
                        }
                        TMatrix2x2 mAfter = (_Direction == TDefinitionDirection.Clockwise) ? mLeft : mRight;
                        for (int i = 0; i < ExtensionLength; i++)
                        {
                            TNominalShapePoint tmp = new TNominalShapePoint(Points[i + 1]);
                            tmp.XY = mAfter * tmp.XY;
                            ret.Add(tmp);
                        }
                        break;
                    }
                // The normal plane gets no padding.
                case RotordefinitionPlane.Normal:
                    break;
            }
            return (ret.ToArray());
        }

        /// <summary>
        /// Erzeugt aus der Transversalform eine Axiale Form
        /// </summary>
        /// <returns></returns>
        public TRotorNominalShape CreateAxialShape()
        {
            // Returns a new shape with only DefinitionPlane and Points set; it is not initialized
            // and has no nominals. For the normal plane the result is null.
            double mx = RotorBaseNominals.Mx;
            double zz = RotorBaseNominals.Zz;
            TRotorNominalShape ret = new TRotorNominalShape();
            ret.DefinitionPlane = RotordefinitionPlane.Axial;
            if (DefinitionPlane == RotordefinitionPlane.Transverse)
            {
                // Each transverse point becomes (radius, normalized polar angle times Mx * Zz /
                // 2). With Mx 3 and Zz 4 the factor is 6, so a quarter turn, one tooth pitch, maps
                // to about 9.42478, the same pitch height FitFirstAndLast uses.
                double dDivisor = 0.5 * mx * zz;

                List<TNominalShapePoint> pointsTmp = new List<TNominalShapePoint>();
                for (int i = 0; i < Points.Count(); i++)
                {
                    TNominalShapePoint p = Points[i];
                    double r = Points[i].Radius;
                    double phi = Math.Atan2(p.XY[1], p.XY[0]);
                    phi = CommonMath.NormalizeAngle(phi, false);
                    TNominalShapePoint ptmp = new TNominalShapePoint();
                    ptmp.XY[0] = r;
                    ptmp.XY[1] = dDivisor * phi;

                    // Indices, status and tolerances are carried over, while XY is replaced.
                    ptmp.OriginalIndex = p.OriginalIndex;
                    ptmp.OriginalIndex2 = p.OriginalIndex2;
                    ptmp.Status = p.Status;
                    ptmp.LowerTolerance = p.LowerTolerance;
                    ptmp.UpperTolerance = p.UpperTolerance;
                    pointsTmp.Add(ptmp);
                }
                ret.Points = pointsTmp.ToArray();
                return (ret);
            }
            else if (DefinitionPlane == RotordefinitionPlane.Axial)
            {
                this.Points.CopyTo(ret.Points, 0);
                return (ret);
            }
            return (null);
        }

        /// <summary>
        /// Erzeugt aus einer Axialformatkonstruierten Flanke
        /// </summary>
        /// <returns></returns>
        public TRotorNominalShape CreateTransversalShape()
        {
            // Returns a new, uninitialized shape with only DefinitionPlane and Points set, or null
            // for the normal plane.
            double mx = RotorBaseNominals.Mx;
            double zz = RotorBaseNominals.Zz;
            var helixAngle = _Nominals.HelixDirection;
            TRotorNominalShape ret = new TRotorNominalShape();
            ret.DefinitionPlane = RotordefinitionPlane.Transverse;
            if (DefinitionPlane == RotordefinitionPlane.Axial)
            {
                List<TNominalShapePoint> pointsTmp = new List<TNominalShapePoint>();
                // Inverse of CreateAxialShape: height is scaled by 2 / (Mx * Zz) into an angle,
                // and the radius gives x = r cos, y = r sin. Height 9.42478 with Mx 3 and Zz 4
                // maps back to pi/2.
                double dDivisor = 2 / (mx * zz);
                for (int i = 0; i < Points.Count(); i++)
                {
                    TNominalShapePoint p = Points[i];
                    double phi = dDivisor * p.XY[1];
                    double r = p.XY[0];
                    CommonMath.NormalizeAngle(phi, false);
                    TNominalShapePoint ptmp = new TNominalShapePoint();
                    ptmp.XY[0] = r * Math.Cos(phi);
                    ptmp.XY[1] = r * Math.Sin(phi);

                    // Only OriginalIndex is carried over here, not OriginalIndex2, together with
                    // status and tolerances.
                    ptmp.OriginalIndex = p.OriginalIndex;
                    ptmp.Status = p.Status;
                    ptmp.LowerTolerance = p.LowerTolerance;
                    ptmp.UpperTolerance = p.UpperTolerance;
                    pointsTmp.Add(ptmp);
                }
                ret.Points = pointsTmp.ToArray();
                return (ret);
            }
            else if (DefinitionPlane == RotordefinitionPlane.Transverse)
            {
                this.Points.CopyTo(ret.Points, 0);
                return (ret);
            }
            return (null);
        }

    }

    /// @}
    /// @}
}
