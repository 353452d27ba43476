/*
 * Extension methods for arrays of involute point results. SetBogen gives each point a position
 * along the curve, chosen by filter mode. It then marks a point as an outlier when its position
 * almost equals the one before it, and returns whether any point was marked. SortPoints orders an
 * array by a key the caller supplies, and picks the sort routine from how the points were
 * acquired.
 */
using System;
using System.Linq;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Gear
{
	public static class InvolutePointResultExtension
	{

		public static bool SetBogen(this IInvolutePointResult[] AResults, FilterMode AMode, double ARb, double ABetab)
		{
			// Stays false for an empty array, and for any array where no point gets marked.
			bool LReturn = false;
			if (AResults.Length == 0)
			{
				return LReturn;
			}

			switch (AMode)
			{
				case FilterMode.fmFilterContactPath:
					// The positions here are cumulative chord lengths, so they depend on array
					// order. For example, nominal points (0,0,0) then (3,4,0) give 0 then 5.
					AResults[0].CurveLengthPos = 0.0;
					for (int i = 1; i < AResults.Length; i++)
					{
						double l = (AResults[i].NominalXYZ - AResults[i - 1].NominalXYZ).Norm;
						AResults[i].CurveLengthPos = AResults[i - 1].CurveLengthPos + l;
					}
					break;

				case FilterMode.fmFilterProjectedProfile:                 // Projezierte Profillinie
					foreach (IInvolutePointResult item in AResults)
					{
						// Half of Rb times tan² of alpha, with the sign of alpha. For example, Rb
						// = 10 and tan alpha = 0.2 give 0.2, or −0.2 when alpha is negative.
						item.CurveLengthPos = ARb * CommonMath.Sqr(Math.Tan(item.Alpha)) * 0.5;

						if (item.Alpha < 0)
						{
							item.CurveLengthPos *= -1;
						}
					}
					break;

				case FilterMode.fmFilterRollingLength:                  // Wlz
					foreach (IInvolutePointResult item in AResults)
					{
						// The rolling length Rb·tan(alpha), which keeps the sign of alpha.
						item.CurveLengthPos = ARb * Math.Tan(item.Alpha);
					}
					break;

				case FilterMode.fmFilterProjectedAxialProfile:
					foreach (IInvolutePointResult item in AResults)
					{
						item.CurveLengthPos = KernelMath2.AxialInvoluteProfileLength(item.Alpha, ARb, ABetab);
					}
					break;

				case FilterMode.fmFilterProjectedLead:                // Projizierte Flankenlinie mit verzerrung
					{
						// The mean radial distance of the points not flagged Outside sets the
						// local helix slope.
						double LSumRB = 0;
						var LSelect = AResults.Where(item => !item.Status.TestOneFlag(StatusMask.Outside));
						foreach (IInvolutePointResult item in LSelect)
						{
							LSumRB += CommonMath.Hypot(item.NominalXYZ[0], item.NominalXYZ[1]);
						}
						LSumRB /= LSelect.Count();

						// Ratio = 1/cos(atan(tan(betab)·meanRadius/Rb)). For example, meanRadius =
						// Rb and betab = 45° give atan(1) = 45°, so the ratio is about 1.414.
						double LRatio = 1.0 / Math.Cos(Math.Atan((Math.Tan(ABetab) * LSumRB) / ARb));
						AResults[0].CurveLengthPos = 0.0;
						for (int i = 1; i < AResults.Length; i++)
						{
							// The absolute z step keeps positions rising whether z rises or falls
							// along the array.
							double LTemp = LRatio * Math.Abs(AResults[i - 1].NominalXYZ[2] - AResults[i].NominalXYZ[2]);
							AResults[i].CurveLengthPos = AResults[i - 1].CurveLengthPos + LTemp;
						}
					}
					break;

				case FilterMode.fmFilterHeight:                      // Z - Koordinate
					foreach (IInvolutePointResult item in AResults)
					{
						item.CurveLengthPos = item.NominalXYZ.Z;
					}
					break;

				// Any other mode leaves CurveLengthPos untouched, but the duplicate check still
				// runs on it.
				default:
					break;
			}


			double LEpsilon = 0.0000001;

			for (int i = 1; i < AResults.Length; i++)
			{
				// The check compares neighbours in array order, so the first point is never
				// marked. A marked point still counts as the neighbour of the next point.
				if (Math.Abs(AResults[i - 1].CurveLengthPos - AResults[i].CurveLengthPos) < LEpsilon)
				{
					AResults[i].SetFlags(StatusMask.Outlier);
					LReturn = true;
				}
			}

			return LReturn;
		}

		public static void SortPoints(this TInvolutePointResult[] AResults, Func<TInvolutePointResult, double> AFunctionPointAccess, PointAcquisitionCharakteristic ACharakteristic)
		{
			// An empty array returns here, before the characteristic is checked, so an unlisted
			// value throws only when there are points.
			if (AResults.Length == 0)
			{
				return;
			}
			switch (ACharakteristic)
			{
				case PointAcquisitionCharakteristic.Scanning:
					AResults.SortAscending(AFunctionPointAccess);
					break;

				case PointAcquisitionCharakteristic.Manuell:
					AResults.Mergesort_Ascending(AFunctionPointAccess);
					break;
				default:
					throw new Exception("InvolutePointResultExtension.SortPoints {2A47C19C-F1C5-4753-9319-2DF33770A5D6}");
			}
		}
	}
}
