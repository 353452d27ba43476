/*
 * Extension methods that apply status changes to many measuring points at once and measure how far
 * a point lies from a cylinder.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    public static class MeasuringPointExtension
    {
        public static void ResetStatus<T>(this IEnumerable<T> APoints, StatusMask AStatusMask = StatusMask.None) where T : TMeasuringPoint
        {
            foreach(T lPoint in APoints)
                lPoint.ResetStatus(AStatusMask);
        }
        public static void ClearFlags<T>(this IEnumerable<T> APoints, StatusMask AStatusMask) where T : TMeasuringPoint
        {
            foreach(T lPoint in APoints)
                lPoint.ClearFlags(AStatusMask);
        }
        public static Double DistanceToCylinder(this TMeasuringPoint APoint, TInterval ADiameterRange, TInterval AHeightRange, Double ANormP = 2.0)
        {
            // The radial offset is half the distance of the point's doubled XYZ.Radius from the
            // diameter range, and the axial offset is the distance of Z from the height range.
            // Both are combined as a p-norm, or by maximum when ANormP is zero or negative; for
            // example, offsets 3 and 4 give 5 for p 2 and 4 for p 0.
            Double lDislocationC = ADiameterRange.Distance(APoint.XYZ.Radius*2.0)/2.0;
            Double lDislocationS = AHeightRange.Distance(APoint.XYZ.Z);

            return (ANormP > 0.0 ?
                Math.Pow(Math.Pow(lDislocationC, ANormP) + Math.Pow(lDislocationS, ANormP), 1.0 / ANormP)
                : Math.Max(lDislocationC, lDislocationS));
        }
        public static Double Distance(this TMeasuringPoint APoint, double ADiameter, double AHeight, Double ANormP = 2.0)
        {
            // Like DistanceToCylinder but against a single diameter and height, using signed
            // offsets; a NaN or infinite height leaves the axial offset at zero.
            Double lDislocationC = APoint.XYZ.Radius - ADiameter / 2.0;
            Double lDislocationS = 0.0;
            if (!AHeight.IsInfinityOrNaN())
                lDislocationS = APoint.XYZ.Z - AHeight;

            return (ANormP > 0.0 ?
                Math.Pow(Math.Pow(lDislocationC, ANormP) + Math.Pow(lDislocationS, ANormP), 1.0 / ANormP)
                : Math.Max(lDislocationC, lDislocationS));
        }
    }
}
