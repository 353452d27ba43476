/*
 * Evaluates the axial pitch of worm flanks from measured points. DoBasicEvaluation takes the
 * radius range from DoGetActiveTestRange, then fits either a rotor model or, for the ZI model, an
 * involute model. The fit fills PitchFitResults, ZRef and Phi00. The pitch-query methods and
 * DoAdditionalEvaluations read PitchFitResults, so they give results only after basic evaluation
 * has run; before that, PitchParamCount is 0. Distance between two such objects compares their
 * Phi00 values.
 */
using System;
using System.Linq;
using MSXML2;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Gear;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Rotor;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Worm
{
	public class TWormAxialPitch : TWormFlankEvaluation, IGetPitchParameter, IDistancedObject, IMeasuringPointsObjectNX
	{
		#region fields

		/// <summary>
		/// Holds one entry per pitch result. On the rotor path an entry stays null when its rotor
		/// result has a NaN Offset, and the query methods return NaN for null entries.
		/// </summary>
		internal TGearPitchFitResult[] PitchFitResults;

		/// <summary>
		/// Filled only for the ZI model, by wrapping each measured point.
		/// </summary>
		protected TInvolutePointResult[] _InvolutePoints;
		#endregion

		#region properties

		internal TRotorPitchResult[] RotorPitchResults { get; private set; }
		public double ZRef { get; protected set; }
		public double Phi00 { get; protected set; }

		#endregion

		#region construction

		public TWormAxialPitch(TCommonRootWorkpiece AWorkpiece, TObjectManager<TCommonRootObject> AObjectManager, TWormNominals AWormNominals)
				: base(AWorkpiece, AObjectManager, AWormNominals, "axial_pitch")
		{
			_Points = null;
		}

		public TWormAxialPitch(TWormAxialPitch ASourceObject) : base(ASourceObject)
		{
			// The copy starts without measured points, whatever the base copy constructor set.
			_Points = null;
		}

		#endregion

		#region abstract implementations

		protected override WorkpieceResult DoBasicEvaluation(EvaluationStage AEvaluationStage)
		{
			WorkpieceResult lResult = DoGetActiveTestRange(out TInterval lRadius, out TInterval lMainHeight);

			if (lResult != WorkpieceResult.NoError) return lResult;
			lRadius.Normalize();

			_Points.ResetStatus();

			if (Nominals.Model == TWormModel.ZI)
			{
				// Convert rotor points to gear points for evaluation
				_InvolutePoints = _Points.Select(item =>  new TInvolutePointResult(new TPointResult(item))).ToArray();
			}
			
			if (Nominals.Model != TWormModel.ZI)
			{
				// A freshly created fit result. When its Offset is NaN it is seeded with the
				// nominal offset and flagged, and Offset is the only flag in the mask passed to
				// Rotorflaeche2013.
				TRotorFitResult lRotorFitting = new TRotorFitResult();
				var lMask = RotorEvaluationMask.Offset;

				if (double.IsNaN(lRotorFitting.Offset))
				{
					lRotorFitting.Offset = Nominals.Offset;
					lRotorFitting.Status = RotorEvaluationMask.Offset;
				}

				var lError = RotorMath.Rotorflaeche2013(Nominals, FlankNominals, lMask, _Points, lRotorFitting, FlankDirection.ToRotorFlankDirection(), TInterval.NaN, TInterval.NaN, -1);
				if (lError != null)
				{
					return ResultsNode.SetErrorInfo(Workpiece?.Logger, lError.Message, lError.GUID, lError.WorkpieceResult);
				}

				RotorPitchResults = RotorMath.AxialTeilungsBerechnung(Nominals, FlankNominals, _Points, lRadius, FlankDirection.ToRotorFlankDirection(), lRotorFitting, out var lPhi00, out var lz00);
				ZRef = lz00;
				Phi00 = lPhi00;

				ResultsNode.SetValue("z00", ZRef);
				ResultsNode.SetValue("offset", lRotorFitting.Offset);
				// Accepts the fitted offset if the nominal is NaN or lies within pi/2 times Mx of
				// it. For example, with Mx = 2 the tolerance is about 3.14: nominal 10 and fitted
				// 12 is stored into Nominals, while fitted 14 aborts with an error.
				if (double.IsNaN(Nominals.Offset) || Math.Abs(lRotorFitting.Offset - Nominals.Offset) < Math.PI / 2.0 * Nominals.Mx)
				{
					Nominals.Offset = lRotorFitting.Offset;
				}
				else
				{
					return ResultsNode.SetErrorInfo(Workpiece?.Logger, "Einpassung nicht konsistent", "{7A7B75D9-E44C-4EF2-98CD-86C5FE03CFE1}", WorkpieceResult.EvaluationError);
				}

				PitchFitResults = new TGearPitchFitResult[RotorPitchResults.Length];
				for (int i = 0; i < RotorPitchResults.Length; i++)
				{
					// A NaN offset leaves this slot null.
					if (!double.IsNaN(RotorPitchResults[i].Offset))
					{
						PitchFitResults[i] = new TGearPitchFitResult()
						{
							AxialPitchDeviation = RotorPitchResults[i].TotalPitchDeviation,
							PhiBase = RotorPitchResults[i].Offset,
							Height = RotorPitchResults[i].Height,
						};
					}
				}
			}
			else
			{ 
				// The ZI path passes no harmonic cache, does not use a fitting offset, and passes
				// 0.0 for the offset value.
				TGearHarmonicCache lInvCache = null;
				bool UseFittingOffset = false;
				PitchFitResults = KernelMath2.AxialTeilungsBerechnung(FlankNominals.GearFlankNominals, _InvolutePoints, lRadius, FlankDirection, lInvCache, UseFittingOffset, 0.0, out double lPhi00, out double lzRef, true);
				ZRef = lzRef;
				Phi00 = lPhi00;
			}
			
			return WorkpieceResult.NoError;
		}

		protected override WorkpieceResult DoInit_ReadEvaluationInfo()
		{
			WorkpieceResult Result = WorkpieceResult.NoError;

			if ((Result = base.DoInit_ReadEvaluationInfo()).IsNotOK()) return Result;
			return WorkpieceResult.NoError;
		}

		protected WorkpieceResult DoGetActiveTestRange(out TInterval ARadius,out TInterval AMainHeight)
		{
			ARadius=null;
			AMainHeight = null;

			ARadius=new TInterval(Nominals.RootRadius, Nominals.TipRadius);
			// Widens the root-to-tip interval using half its length; for root 20 and tip 24 the
			// value passed is 2.
			ARadius.Spread(ARadius.Length/2);

			if (ARadius.Length <= 1e-13)
				return ResultsNode.SetErrorInfo(Workpiece?.Logger, "invalid evaluation_main_range", "{70EB22B9-D3E0-4166-936F-2A1E3585FD46}", WorkpieceResult.InvalidEvaluationInformation);

			// The height is left unbounded, so no height limit applies to the evaluation.
			AMainHeight = new TInterval(Double.NegativeInfinity, Double.PositiveInfinity);

			if (AMainHeight.Span<=1e-13)
				return ResultsNode.SetErrorInfo(Workpiece?.Logger, "invalid evaluation_main_range", "{30F73B6B-58CE-436E-B0DD-6A3DF34D17DE}", WorkpieceResult.InvalidEvaluationInformation);

			return WorkpieceResult.NoError;
		}

		protected override WorkpieceResult DoAdditionalEvaluations()
		{
			foreach (IXMLDOMNode lCalcNode in EvaluationNode.GetNodes("tasks/task[@type='calculate pitch']").WhereIsEnabled())
			{
				// Each enabled task gets half of Dm as the radius, the helix angle and the axial
				// deviation direction, and all tasks share the same PitchFitResults.
				GalreriaPitch.DoCalculate_Pitch(
					Workpiece,
					this, Nominals, PitchFitResults,
					0.5 * Nominals.Dm, Nominals.HelixAngle,
					lCalcNode, TDeviationDirection.Axial);
			}
			return WorkpieceResult.NoError;
		}
		#endregion

		#region interfaces

		public double GetPitchAngleAtRadius(int AToothIndex, double ARadius, double AZ00)
		{
			// PitchParamCount is 0 when PitchFitResults is null, so every index returns NaN before
			// any evaluation.
			if (AToothIndex >= PitchParamCount() || AToothIndex < 0) return double.NaN;

			if (Nominals.Model == TWormModel.ZI)
			{
				if (PitchFitResults == null) return double.NaN;
				var lResult = PitchFitResults[AToothIndex];
				if (lResult == null) return double.NaN;
				// For ZI the angle is recomputed at the requested radius from the fitted base
				// parameters. The other models return PhiBase and ignore ARadius and AZ00.
				return InvoluteMath.GetPhiAtRadius(ARadius, lResult.PhiBase, lResult.RadiusBase, lResult.BetaBase, AZ00, FlankDirection, Nominals.NominalOrientation);
			}
			else
			{
				if (PitchFitResults == null) return double.NaN;
				if (PitchFitResults[AToothIndex] == null) return double.NaN;
				return PitchFitResults[AToothIndex].PhiBase;
			}
		}

		public double GetPitchPlaneParameter()
		{
			return Phi00;
		}

		public double GetPitchHeight(int AToothIndex)
		{
			if (AToothIndex >= PitchParamCount() || AToothIndex < 0) return double.NaN;
			// The index check already covers a null array, because the count is then 0.
			if (PitchFitResults[AToothIndex] == null) return double.NaN;
			return PitchFitResults[AToothIndex].Height;
		}

		public int PitchParamCount()
		{
			if (PitchFitResults == null) return 0;
			return PitchFitResults.Length;
		}

		double IDistancedObject.Dist(IDistancedObject AOtherObject)
		{
			if (AOtherObject is TWormAxialPitch lOtherObject)
				return Math.Abs((this.Phi00 - lOtherObject.Phi00).NormalizeAngle(true));
			return Double.NaN;
		}

		public IObjectNX CopyObject()
		{
			return new TWormAxialPitch(this);

		}

		#endregion
	}
}
