/*
 * Holds the point deviations of one profile or lead line as 2D positions with their deviations and
 * status, plus the line's mean position. The first constructor builds these from a section's
 * results and then sorts them. The second constructor only allocates an array of a given size,
 * whose entries are then filled through SetPoint. The copy constructor builds new point objects
 * from another instance.
 */
using System;
using System.Linq;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Gear;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel
{
    public class TFlankDeviationInfo
    {
        public TFlankPointDeviation[] FlankPointDeviations { get; private set; }
        public string SectionType { get; private set; }
        public TFlankDirection FlankDirection { get; private set; }
        public int CountingNo { get; private set; }
        public bool IsTopo { get; private set; }
        public double AverageLinePosition { get; internal set; }

        public TFlankDeviationInfo(ICommonSection<TInvolutePointResult> AInvolutePointDeviations, string ASectionType, double ARb,
                                                    int ACountingNo = -1, TFlankDirection ADirection = TFlankDirection.Right)
        {

            FlankPointDeviations = new TFlankPointDeviation[AInvolutePointDeviations.Points.Count()];
            SectionType = ASectionType;
            AverageLinePosition = 0;
            CountingNo = ACountingNo;
            FlankDirection = ADirection;
            for (int i = 0; i < AInvolutePointDeviations.Points.Length; i++)
            {
                // The first coordinate is ARb times tan(Alpha), and the second is Zeta. For
                // example, ARb 50 and Alpha 0.2 rad give about 10.14.
                var APosition = new TVector2D(ARb * Math.Tan(AInvolutePointDeviations.Points[i].Alpha), AInvolutePointDeviations.Points[i].Zeta);
                // F and FN go into the first and second deviation slots, which the copy
                // constructor reads back as OriginalDeviation and Deviation.
                FlankPointDeviations[i] = new TFlankPointDeviation(
                        APosition,
                        AInvolutePointDeviations.Points[i].F,
                        AInvolutePointDeviations.Points[i].FN,
                        AInvolutePointDeviations.Points[i].Status);

                // A profile line is averaged over its second coordinate and a lead line over its
                // first. Other section types add nothing to the sum.
                if (SectionType == "profile")
                {
                    AverageLinePosition += APosition[1];
                }
                else if (SectionType == "lead")
                {
                    AverageLinePosition += APosition[0];
                }
            }
            // order according to p or beta
            if (SectionType == "profile")
            {
                FlankPointDeviations.SortAscending(pt => pt.Position[0]);
            }

            else if (SectionType == "lead")
            {
                FlankPointDeviations.SortAscending(pt => pt.Position[1]);
            }
            // With zero points this is 0/0, so the result is NaN. For section types other than
            // profile and lead, the sum is 0, so the result is 0.
            AverageLinePosition /= FlankPointDeviations.Count();
        }

        public TFlankDeviationInfo(int APointDeviationsCount, string ASectionType, double ARb,
                                                    int ACountingNo = -1, TFlankDirection ADirection = TFlankDirection.Right,
                                                    bool ATopo = false)
        {

            // Leaves AverageLinePosition at 0; only internal code can set it later.
            FlankPointDeviations = new TFlankPointDeviation[APointDeviationsCount];
            SectionType = ASectionType;
            AverageLinePosition = 0;
            CountingNo = ACountingNo;
            FlankDirection = ADirection;
            IsTopo = ATopo;
        }

        public TFlankDeviationInfo(TFlankDeviationInfo AOther)
        {
            FlankPointDeviations = new TFlankPointDeviation[AOther.FlankPointDeviations.Length];

            for (int i = 0; i < FlankPointDeviations.Length; i++)
            {
                var APosition = new TVector2D(AOther.FlankPointDeviations[i].Position);
                // Passes the values in the same argument order as the first constructor, so each
                // field keeps its meaning in the copy.
                FlankPointDeviations[i] = new TFlankPointDeviation(
                        APosition,
                        AOther.FlankPointDeviations[i].OriginalDeviation,
                        AOther.FlankPointDeviations[i].Deviation,
                        AOther.FlankPointDeviations[i].Status);

            }

            SectionType = AOther.SectionType;
            AverageLinePosition = AOther.AverageLinePosition;
            CountingNo = AOther.CountingNo;
            FlankDirection = AOther.FlankDirection;
            IsTopo = AOther.IsTopo;
        }

        /// <summary>
        /// Returns false and leaves the array unchanged when the index is outside the allocated
        /// size.
        /// </summary>
        internal Boolean SetPoint(int AIndex, TFlankPointDeviation APointDeviation)
        {
            if (AIndex < 0 || AIndex >= FlankPointDeviations.Length)
            {
                return false;
            }
            FlankPointDeviations[AIndex] = APointDeviation;
            return true;
        }
    }
}
