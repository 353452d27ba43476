/*
 * Evaluates pitch for one worm flank and exposes per-tooth pitch angles, heights and a reference
 * plane height Z00. DoPrepareEvaluation reads the harmonic-correction option and the reference
 * radius _Rh, and DoBasicEvaluation then uses both. For the ZI model, every measured point is
 * first fitted on its own to assign it to a tooth and to average Z00. Each tooth's points are then
 * fitted together, optionally refitted with base radius and helix angle from harmonics, and turned
 * into a pitch angle at _Rh. Other models use a rotor surface fit and a transverse pitch
 * calculation instead. Both paths fill PitchFitResults, which the pitch tasks and the query
 * methods read after evaluation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MSXML2;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Gear;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Rotor;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Worm
{
    public class TWormPitch : TWormFlankEvaluation, IGetPitchParameter, IDistancedObject, IMeasuringPointsObjectNX
    {
        #region private und interne Felder

        /// <summary>
        /// Filled only for the ZI model in DoBasicEvaluation; DoEvaluateToothIndex reads it, so
        /// tooth indexing must follow that conversion.
        /// </summary>
        protected TInvolutePointResult[] _InvolutePoints;
        /// <summary>
        /// Radius at which the pitch angle phiP is taken: R0 by default, or half the diameter
        /// parsed from the harmonic_correction option.
        /// </summary>
        private double _Rh;
        /// <summary>
        /// Set in DoPrepareEvaluation and cleared again in DoBasicEvaluation when neither harmonic
        /// (radius base nor helix angle) is valid.
        /// </summary>
        private bool _IsHarmonicCorrection;
        private TGearHarmonicCache _Harmonics;

        #endregion

        /// <summary>
        /// One slot per tooth, sized to Zz rounded up; a slot stays null when its tooth got no
        /// points or no rotor offset.
        /// </summary>
        internal TGearPitchFitResult[] PitchFitResults { get; private set; }

        /// <summary>
        /// Measured points grouped by counting index; the list of a tooth without points stays
        /// null.
        /// </summary>
        internal List<TInvolutePointResult>[] ToothedPoints;

        public TRotorPitchResult[] RotorPitchResults { get; private set; }
        /// <summary>
        /// Mean nominal Z of all points for ZI, alphaP0 from the transverse pitch calculation
        /// otherwise; NaN until evaluated.
        /// </summary>
        public double Z00 { get; protected set; }

        public TWormPitch(TCommonRootWorkpiece AWorkpiece, TObjectManager<TCommonRootObject> AObjectManager, TWormNominals AWormNominals)
            : base(AWorkpiece, AObjectManager, AWormNominals, "pitch")
        {
            // Starting as NaN makes Dist and GetPitchPlaneParameter return NaN before any
            // evaluation.
            Z00 = double.NaN;
        }

        public TWormPitch(TWormPitch ASourceObject) : base(ASourceObject)
        {
            // The copy does not inherit Z00; it must be evaluated again before its plane height is
            // usable.
            Z00 = double.NaN;
        }

        protected override WorkpieceResult DoPrepareEvaluation(EvaluationStage AEvaluationStage)
        {
            if (Nominals.Model == TWormModel.ZI)
            {
                // Only the ZI model reads options here, so the other models never use _Rh or
                // harmonic correction.
                var lOptionsNode = EvaluationNode.GetNode("options");
                _IsHarmonicCorrection = false;
                _Rh = FlankNominals.GearFlankNominals.R0;

                var lOptionValue = DOMDatastore.GetOption(lOptionsNode, "harmonic_correction");

                // Any non-empty option value enables correction; if its diameter cannot be parsed,
                // _Rh stays at R0 while correction remains on. A value giving diameter 40 yields
                // _Rh = 20.
                if (!string.IsNullOrEmpty(lOptionValue))
                {
                    _IsHarmonicCorrection = true;

                    var lRi = FlankNominals.GetDiameterFromString(lOptionValue);
                    if (!CommonMath.IsNaN(lRi))
                        _Rh = lRi / 2.0;

                    DoResetEvaluation(ResetEvaluation.TransformationInfo);
                }
            }
            return base.DoPrepareEvaluation(AEvaluationStage);
        }

        /// <summary>
        /// Fits every point as a one-element array, so each point gets its own nominal position
        /// independent of the others. The nominal Z of each point is summed into Z00, and the point
        /// is filed under the tooth given by its polar angle and Z. Fitting errors return the
        /// stored error info; an out-of-range tooth index throws. With no points, lSum stays 0 and
        /// Z00 becomes 0/0, i.e. NaN.
        /// </summary>
        protected WorkpieceResult DoEvaluateToothIndex(TInterval ARadius, TInterval AWidth)
        {
            var tResult = WorkpieceResult.NoError;
            //Z00-Berechnung
            Z00 = 0;
            var lSum = 0;
            ToothedPoints = new List<TInvolutePointResult>[CommonMath.RoundUp(Nominals.Zz)];
            _InvolutePoints.ResetStatus();

            TInvolutePointResult[] ip = new TInvolutePointResult[1];
            for (int j = 0; j < _InvolutePoints.Count(); ++j)
            {
                // Base radius, helix angle and base angle are passed by ref and overwritten by
                // each fit, so they are reset to nominals for every point.
                double lRb = FlankNominals.GearFlankNominals.Rb;
                double lBetab = FlankNominals.GearFlankNominals.Betabn;
                double lPhib = double.NaN;

                ip[0] = _InvolutePoints[j];
                ip.ResetStatus();
                var lError = KernelMath2.EvolventenFlaeche2002((IInvolutePointResult[])ip, ARadius, AWidth, EvalMode.Deviations, FlankDirection, Nominals.InternalExternal, Nominals.NominalOrientation, ref lRb, ref lBetab, ref lPhib);
                if (lError != null)
                {
                    return DOMDatastore.SetErrorInfo(ResultsNode, Workpiece?.Logger, lError.Message, lError.GUID, lError.WorkpieceResult);
                }
                Z00 += ip[0].NominalXYZ.Z;
                lSum++;

                //zahnindizierte Punkte merken
                int lIndex = Nominals.CalculateCountingIndex(ip[0].NominalXYZ.PolarAngle, ip[0].NominalXYZ.Z);
                if (lIndex < 0 || CommonMath.RoundUp(Nominals.Zz) <= lIndex)
                {
                    throw new IndexOutOfRangeException("{5193346F-9214-4110-9BB6-06A546D82FC6} Zahnindizierung schlägt fehl");
                }
                if (ToothedPoints[lIndex] == null)
                {
                    ToothedPoints[lIndex] = new List<TInvolutePointResult>();
                }
                // A new result object is stored so the per-tooth list holds its own instance,
                // while ip[0] is reassigned on the next pass.
                ToothedPoints[lIndex].Add(new TInvolutePointResult(ip[0]));
            }
            Z00 /= lSum;
            return tResult;
        }

        protected override WorkpieceResult DoBasicEvaluation(EvaluationStage AEvaluationStage)
        {
            if (Nominals.Model == TWormModel.ZI)
            {
                _InvolutePoints = _Points.Select((item) => new TInvolutePointResult(new TPointResult(item))).ToArray();
            }

            PitchFitResults = new TGearPitchFitResult[CommonMath.RoundUp(Nominals.Zz)];
            // When the fresh fit has a NaN offset, it starts from the nominal offset with the
            // Pitch status mask.
            var lFit = new TRotorFitResult();
            var lEvalMask = RotorEvaluationMask.Pitch;

            if (lFit.Offset.IsNaN())
            {
                lFit.Offset = Nominals.Offset;
                lFit.Status = RotorEvaluationMask.Pitch;
            }

            if (Nominals.Model == TWormModel.ZI)
            {
                // Fits are restricted radially from root to tip radius, with no limit across the
                // width.
                var lRadiusInterval = new TInterval(Nominals.RootRadius, Nominals.TipRadius);
                var lWidthInterval = TInterval.Infinity;

                // Any failure from tooth indexing is reported as the same generic inconsistency
                // error; the index exception is not caught here.
                if (DoEvaluateToothIndex(lRadiusInterval, lWidthInterval) != WorkpieceResult.NoError)
                {
                    return DOMDatastore.SetErrorInfo(ResultsNode, Workpiece?.Logger, "Einpassung nicht konsistent", "{5E195FC0-EF15-4255-AAF2-5C94A6EE87A3}", WorkpieceResult.EvaluationError);
                }

                ResultsNode.SetValue("z00", Z00);

                // The info attribute ends as off (no correction requested), no (both harmonics
                // invalid), average_parameter (one lacks its eccentric part) or yes.
                IXMLDOMNode lNode = ResultsNode.GetNodeExt("info[@name='harmonic_correction']");
                lNode.SetAttributeValue("value", "off");
                if (_IsHarmonicCorrection)
                {
                    _Harmonics = Nominals.GearBaseNominals.GetHarmonics(Workpiece, ExtTransformation)[FlankDirection];
                    if (_Harmonics.Harmonics_RadiusBase.NoEccentric)
                    {
                        Workpiece.Logger.Warn("Worm-Pitch: 3D-bestfit calculation for radiusbase without eccentric part due to distribution of profile data {56A95C91-DFCC-475C-BD00-C81448A075DB}");
                    }
                    if (_Harmonics.Harmonics_BetaBase.NoEccentric)
                    {
                        Workpiece.Logger.Warn("Worm-Pitch: 3D-bestfit calculation for helix angle without eccentric part due to distribution of lead data {A8DCDD12-32E5-490E-A697-7C586FF2F6A4}");
                    }

                    // Correction is dropped only when both harmonics are invalid; if just one is
                    // valid, only that quantity is replaced in the refit.
                    if (!_Harmonics.Harmonics_RadiusBase.IsValid() && !_Harmonics.Harmonics_BetaBase.IsValid())
                    {
                        _IsHarmonicCorrection = false;
                        lNode.SetAttributeValue("value", "no");
                        if (AEvaluationStage == EvaluationStage.Full)
                        {
                            Workpiece.Logger?.Warn("pitch id: '" + ID + "' harmonic correction is enabled but invalid");
                        }
                    }
                    else if (_Harmonics.Harmonics_RadiusBase.NoEccentric || _Harmonics.Harmonics_BetaBase.NoEccentric)
                    {
                        lNode.SetAttributeValue("value", "average_parameter");
                    }
                    else
                    {
                        lNode.SetAttributeValue("value", "yes");
                    }
                }

                for (int j = 0; j < CommonMath.RoundUp(Nominals.Zz); j++)
                {
                    if (ToothedPoints[j] != null)
                    {

                        //Einpassen
                        double lRb = FlankNominals.GearFlankNominals.Rb;
                        double lBetab = FlankNominals.GearFlankNominals.Betabn;
                        double lPhib = double.NaN;
                        ToothedPoints[j].ToArray().ResetStatus();
                        var lError = KernelMath2.EvolventenFlaeche2002(ToothedPoints[j].ToArray(), lRadiusInterval, lWidthInterval, EvalMode.Deviations, FlankDirection, Nominals.InternalExternal, Nominals.NominalOrientation, ref lRb, ref lBetab, ref lPhib);
                        if (lError != null)
                        {
                            return DOMDatastore.SetErrorInfo(ResultsNode, Workpiece?.Logger, lError.Message, lError.GUID, lError.WorkpieceResult);
                        }

                        // The refit uses base radius and helix angle that the harmonics give at
                        // this tooth's fitted base angle, so the second fit depends on the first.
                        if (_IsHarmonicCorrection)
                        {
                            if (_Harmonics.Harmonics_RadiusBase.IsValid())
                            {
                                lRb = _Harmonics.Harmonics_RadiusBase.Value(lPhib);
                            }
                            if (_Harmonics.Harmonics_BetaBase.IsValid())
                            {
                                lBetab = _Harmonics.Harmonics_BetaBase.Value(lPhib);
                            }

                            lError = KernelMath2.EvolventenFlaeche2002(ToothedPoints[j].ToArray(), lRadiusInterval, lWidthInterval, EvalMode.Deviations, FlankDirection, Nominals.InternalExternal, Nominals.NominalOrientation, ref lRb, ref lBetab, ref lPhib);
                            if (lError != null)
                            {
                                return DOMDatastore.SetErrorInfo(ResultsNode, Workpiece?.Logger, lError.Message, lError.GUID, lError.WorkpieceResult);
                            }
                        }

                        double lRh = _Rh;
                        // Math.Min clamps the ratio to 1, so a reference radius below the base
                        // radius gives an arccosine of 0 instead of NaN.
                        double lPhiH = InvoluteMath.Evolvence(Math.Acos(Math.Min(1.0, lRb / lRh)));

                        // Shifts the fitted base angle to radius _Rh and onto plane Z00; for
                        // example, Z00 = 10, tan(betab) = 0.1 and rb = 50 add 10·0.1/50 = 0.02
                        // rad.
                        double lphip0 = lPhib - FlankDirection.AsDouble() * lPhiH + Z00 * (Math.Tan(lBetab) / lRb);

                        // PhiBase is normalized, but PhiP is stored as computed.
                        PitchFitResults[j] = new TGearPitchFitResult()
                        {
                            PhiP = lphip0,
                            RadiusBase = lRb,
                            BetaBase = lBetab,
                            PhiBase = CommonMath.NormalizeAngle(lPhib)
                        };
                    }
                }
            }
            else
            {
                // Non-ZI path: a rotor surface fit over all points with NaN intervals. It may
                // update lFit, whose offset is checked below.
                var lRotorError = RotorMath.Rotorflaeche2013(Nominals, FlankNominals, lEvalMask, _Points, lFit, FlankDirection.ToRotorFlankDirection(), TInterval.NaN, TInterval.NaN, -1);
                if (lRotorError != null)
                {
                    return DOMDatastore.SetErrorInfo(ResultsNode, Workpiece?.Logger, lRotorError.Message, lRotorError.GUID, lRotorError.WorkpieceResult);
                }

                // The per-tooth transverse pitch results also yield alphaP0, which becomes Z00 for
                // this model.
                RotorPitchResults = RotorMath.StirnTeilungsBerechnung(Nominals, FlankNominals, _Points, TInterval.NaN, TInterval.NaN, FlankDirection.ToRotorFlankDirection(), lFit, out var alphaP0);

                Z00 = alphaP0;
                ResultsNode.SetValue("z00", Z00);
                if (Nominals.Model != TWormModel.ZI)
                {
                    ResultsNode.SetValue("offset", lFit.Offset);
                    // The fitted offset is accepted only within π/2·Mx of the nominal; with Mx = 2
                    // the limit is about 3.14. The nominal offset is then overwritten, and later
                    // evaluations sharing these nominals see the new value.
                    if ((Math.Abs(lFit.Offset - Nominals.Offset)) < Math.PI / 2 * Nominals.Mx)
                    {
                        Nominals.Offset = lFit.Offset;
                    }
                    else
                    {
                        return DOMDatastore.SetErrorInfo(ResultsNode, Workpiece?.Logger, "Einpassung nicht konsistent", "{00095158-77E6-4741-B3FA-0370D582643E}", WorkpieceResult.EvaluationError);
                    }
                }
                for (int j = 0; j < RotorPitchResults.Length; j++)
                {
                    // Teeth whose rotor offset is NaN keep a null entry; the others store the
                    // total pitch deviation and use the offset as PhiBase.
                    if (!RotorPitchResults[j].Offset.IsNaN())
                    {
                        PitchFitResults[j] = new TGearPitchFitResult()
                        {
                            TransverseAngularDeviation = RotorPitchResults[j].TotalPitchDeviation,
                            PhiBase = RotorPitchResults[j].Offset
                        };
                    }
                }
            }
            return WorkpieceResult.NoError;
        }

        protected override WorkpieceResult DoAdditionalEvaluations()
        {
            foreach (var lTaskNode in EvaluationNode.GetNodes("tasks/task[@type='calculate pitch']").WhereIsEnabled())
            {
                // Every enabled calculate-pitch task runs on the same fit results at the mean
                // radius (half of Dm), with deviations in the normal direction.
                GalreriaPitch.DoCalculate_Pitch(Workpiece, this, Nominals, PitchFitResults, 0.5 * Nominals.Dm, Nominals.HelixAngle, lTaskNode, TDeviationDirection.Normal);
            }
            return WorkpieceResult.NoError;
        }

        /// <summary>
        /// Always writes the point count. Each point's original coordinates, probe radius, diameter
        /// (twice the nominal radius), height (nominal Z), F and status are written only when
        /// AStoreAllPoints is set.
        /// </summary>
        protected override void DoStorePoints(bool AStoreAllPoints)
        {
            var lPointsCount = _Points.Length;
            // pointscount as attribute
            var lNode = ResultsNode.AddElement("measuring_points")
                                   .SetAttributeValue("pointscount", lPointsCount);
            if (AStoreAllPoints)
            {
                for (int j = 0; j < lPointsCount; j++)
                {
                    IXMLDOMElement lPoint = lNode.AddElement("point");
                    // wenn ich KUP-Koordinaten in XML abspeichern muss, dann werden diese hier gespeichert
                    // ansonsten wäre ja jede Auswertung falsch, da der KUP ja immer schon zurückgerechnet wurde
                    // die NE-Koordinaten werden momentan nicht in der XML-Datei gespeichert
                    lPoint.SetAttributeValue("x", _Points[j].OriginalXYZ.X, false);
                    lPoint.SetAttributeValue("y", _Points[j].OriginalXYZ.Y, false);
                    lPoint.SetAttributeValue("z", _Points[j].OriginalXYZ.Z, false);
                    lPoint.SetAttributeValue("rT", _Points[j].TasterRadius, false);
                    lPoint.SetAttributeValue("d", 2 * _Points[j].NominalXYZ.Radius, false);
                    lPoint.SetAttributeValue("h", _Points[j].NominalXYZ.Z, false);
                    lPoint.SetAttributeValue("f", _Points[j].F, false);
                    lPoint.SetAttributeValue("status", _Points[j].Status.ToString());
                }
            }
        }

        /// <summary>
        /// Returns NaN before evaluation, for a tooth without a result, or for an index at or above
        /// Zz. ZI uses the fitted involute parameters together with the supplied plane AZ00. Other
        /// models turn the axial offset into an angle via 2π/Lead, with the sign opposite to the
        /// helix direction. For example, PhiBase = 1 and Lead = 20 give a magnitude of about 0.314
        /// rad.
        /// </summary>
        public double GetPitchAngleAtRadius(int AToothIndex, double ARadius, double AZ00)
        {
            if (AToothIndex >= Nominals.Zz)
            {
                return double.NaN;
            }
            if (Nominals.Model == TWormModel.ZI)
            {
                if (PitchFitResults == null)
                {
                    return double.NaN;
                }
                TGearPitchFitResult lPitchResult = PitchFitResults[AToothIndex];
                if (lPitchResult == null)
                {
                    return double.NaN;
                }
                return InvoluteMath.GetPhiAtRadius(ARadius, lPitchResult.PhiBase, lPitchResult.RadiusBase, lPitchResult.BetaBase, AZ00, FlankDirection, Nominals.NominalOrientation);
            }
            if (PitchFitResults == null)
            {
                return double.NaN;
            }
            if (PitchFitResults[AToothIndex] == null)
            {
                return double.NaN;
            }
            return -Nominals.HelixDirection.AsDouble() * 2.0 * Math.PI * PitchFitResults[AToothIndex].PhiBase / FlankNominals.Lead;
        }

        public double GetPitchPlaneParameter()
        {
            return Z00;
        }

        /// <summary>
        /// After evaluation this is Zz rounded up, null slots included; before evaluation it is 0.
        /// </summary>
        public int PitchParamCount()
        {
            if (PitchFitResults == null)
            {
                return 0;
            }
            return PitchFitResults.Length;
        }

        public double GetPitchHeight(int AToothIndex)
        {
            // Checking the bounds first keeps the array access from running on a null or too-short
            // PitchFitResults.
            if (AToothIndex >= PitchParamCount() || AToothIndex < 0 || PitchFitResults[AToothIndex] == null)
                return double.NaN;
            return PitchFitResults[AToothIndex].Height;
        }

        /// <summary>
        /// Distance is the absolute difference in Z00 and is defined only between worm pitch
        /// objects. It is NaN if either side has not been evaluated.
        /// </summary>
        double IDistancedObject.Dist(IDistancedObject AOtherObject)
        {
            TWormPitch lWormPitch = AOtherObject as TWormPitch;
            if (lWormPitch != null)
            {
                return Math.Abs(Z00 - lWormPitch.Z00);
            }
            return double.NaN;
        }

        /// <summary>
        /// The copy constructor resets Z00, so the copy reports no plane height until it is
        /// evaluated.
        /// </summary>
        public IObjectNX CopyObject()
        {
            return new TWormPitch(this);
        }
    }
}
