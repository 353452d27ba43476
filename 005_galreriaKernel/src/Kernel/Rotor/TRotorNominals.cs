/*
 * Holds the nominal description of a rotor whose tooth form comes from a shape outline, and
 * answers geometric queries against that shape. Loading first runs the base loading, then reads
 * the outline node into Shape and checks it against the base nominals. It then walks the shape
 * points to set their UV values and scale their tolerances. Shape must be loaded before any member
 * that reads it. Storing additionals writes tooth thickness, gap width, sphere data and the
 * per-point UV values into the results XML. Fit methods turn measured points into offsets and
 * update Phi0 and Offset, while the IOutlineNX members evaluate points, normals, edges and
 * tolerances by spline parameter and tooth number.
 */
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;
using MSXML2;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Rotor
{
    public class TRotorNominals
        : TOffsetNominals
        , IShapeNominals
        , IOutlineNX
    {
        #region Properties
        #region IShapeNominal
        /// <summary>
        /// Generische Formbeschreibung
        /// </summary>
        public TRotorNominalShape Shape;

        /// <summary>
        /// Exposes the rotor-specific Shape through the interface as its base type TNominalShape.
        /// </summary>
        TNominalShape IShapeNominals.Shape
        {
            get { return Shape; }
        }


        /// <summary>
        /// Profilebene einer Generische Formbeschreibung
        /// </summary>
        public RotordefinitionPlane DefinitionPlane
        {
            // Reads through Shape, so it throws if called before loading has assigned Shape.
            get { return Shape.DefinitionPlane; }
        }
        #endregion IShapeNominals

        #region TWorkpieceDataBase
        /// <summary>
        /// Bezugspunkt des Rotors für Index und Winkel
        /// </summary>
        public override double ReferenceRadius
        {
            get
            {
                // The reference radius is half of Dm, and the setter stores twice the value, so
                // the two stay consistent; e.g. Dm 40 gives 20, and setting 25 makes Dm 50.
                return 0.5 * Dm;
            }
            protected set
            {
                Dm = 2.0 * value;
            }
        }
        #endregion TWorkpieceDataBase
        #endregion Properties

        #region Operations
        #region TWorkpiece
        /// <summary>
        /// Constructor
        /// </summary>
        public TRotorNominals() { }
        #endregion Nominaldaten


        #region TWorkpieceNominal
        protected override WorkpieceResult DoLoadNominals(IWorkpieceNX ARootWorkpiece, IXMLDOMNode ABasicdataNode)
        {
            // Base nominals are loaded first; a result that fails IsNotOK is returned at once
            // without touching Shape.
            WorkpieceResult lWorkpieceResult = base.DoLoadNominals(ARootWorkpiece, ABasicdataNode);

            if (lWorkpieceResult.IsNotOK())
            {
                return lWorkpieceResult;
            };

            // A result that passes IsNotOK but differs from NoError records an error entry, yet
            // loading continues and that same result is what the method finally returns.
            if (lWorkpieceResult != WorkpieceResult.NoError)
            {
                DOMDatastore.SetErrorInfo(ARootWorkpiece?.ResultsNode.parentNode, ARootWorkpiece?.Logger, EvaluationError.IsInvalidNominalData("axial_module"), "{C36EEACE-D93D-4485-9EDE-EAB6DBEC8708}", WorkpieceResult.EvaluationError);
            }; // if (lWorkpieceResult != WorkpieceResult.NoError)

            // Selects an outline element under nominals/shape that has no direction attribute.
            IXMLDOMNode lRotordataNode = ARootWorkpiece.DataStore.GetNode("gear_data_interface_format/nominals/shape/outline[not(@direction)]");

            if (lRotordataNode != null)
            {
                // Shape is replaced before Load runs; if Load reports an error, its message, id
                // and result are recorded and returned, ending the load.
                Shape = new TRotorNominalShape();

                TErrorInfo lErrorInfo = Shape.Load(lRotordataNode, this);
                if (lErrorInfo != null)
                {
                    return DOMDatastore.SetErrorInfo(ARootWorkpiece.ResultsNode.parentNode, ARootWorkpiece?.Logger, lErrorInfo.Message, lErrorInfo.GUID, lErrorInfo.WorkpieceResult);
                } // if lErrorInfo != null
            } // if lRotordataNode != null
            else
            {
                // Without an outline node loading stops with an evaluation error and Shape is not
                // replaced.
                return DOMDatastore.SetErrorInfo(ARootWorkpiece.ResultsNode.parentNode, ARootWorkpiece?.Logger, "Kein Knoten für Nominalpunkte vorgegeben", "{F8FB2450-DC95-40FA-BB6A-6BFAC8869906}", WorkpieceResult.EvaluationError);
            };
            // A non-straight rotor defined in the transverse plane needs a non-zero Mx; otherwise
            // loading stops here.
            if (HelixDirection != THelixDirection.Straight && Shape.DefinitionPlane == RotordefinitionPlane.Transverse && CommonMath.IsEqual(Mx, 0.0))
            {
                return DOMDatastore.SetErrorInfo(ARootWorkpiece?.ResultsNode.parentNode, ARootWorkpiece?.Logger, EvaluationError.IsInvalidNominalData("axial_module "), "{F7942292-322F-4A72-B6D8-3A8A8EAAA069}", WorkpieceResult.EvaluationError);
            }; // if HelixDirection != THelixDirection.Straight

            // Endradien für Schrittweiteberechnung prüfen
            if (!CommonMath.IsEqual(Shape.RMax, TipRadius))
            {
                // The radius checks only record an error entry; loading goes on with the
                // mismatching shape.
                DOMDatastore.SetErrorInfo(ARootWorkpiece.ResultsNode.parentNode, ARootWorkpiece?.Logger, "Nominal tip diameter and radial maximum of shape do not match", "{54B7AE23-DD6C-4D67-BEE4-C07AAB35AC43}", WorkpieceResult.EvaluationError);
            }; // if
            if (!CommonMath.IsEqual(Shape.RMin, RootRadius))
            {
                DOMDatastore.SetErrorInfo(ARootWorkpiece.ResultsNode.parentNode, ARootWorkpiece?.Logger, "Nominal root diameter and radial minimum of shape do not match", "{4F70A40A-2092-48E2-8B05-C1E3671622AA}", WorkpieceResult.EvaluationError);
            }; // if

            // A zero fit result is used so every shape point is evaluated at its nominal,
            // unshifted position.
            TRotorFitResult lFitResult = new TRotorFitResult(0.0, 0.0);
            // Computed once and used as the tooth count for the modulo below.
            int lTeethInt = CommonMath.RoundUp(Zz);
            foreach (TNominalShapePoint lShapePoint in Shape.Points)
            {
                TRotorPointResult lResult;
                // The tooth index maps each point's OriginalToothShift onto a tooth counted
                // backwards; e.g. with 5 teeth a shift of 2 gives (5-2)%5 = 3, and a shift of 0
                // gives 0.
                if (Shape.DefinitionPlane == RotordefinitionPlane.Transverse)
                {
                    // Zähnezahl wird geeignet aufgerundet, da innerhalb der Funktion die ganzzahlige, im Nennrad ungeänderte Zähnezahl verwendet wird
                    lResult = RotorMath.TransverseSurfacepoint(this, this, lShapePoint.SplineParameter, 0.0, (lTeethInt - lShapePoint.OriginalToothShift) % lTeethInt, lFitResult);
                } // if (Shape.DefinitionPlane == RotordefinitionPlane.Transverse)
                else
                {
                    // Axial-plane shapes are always evaluated on tooth 0.
                    lResult = RotorMath.AxialSurfacepoint(this, this, lShapePoint.SplineParameter, 0.0, 0, lFitResult);
                }; // else if if (Shape.DefinitionPlane == RotordefinitionPlane.Transverse)
                // A failed normal calculation is only recorded; the point is still processed with
                // whatever the result holds.
                if (lResult.Status.TestOneFlag(StatusMask.CalculationProblems))
                {
                    DOMDatastore.SetErrorInfo(ARootWorkpiece.ResultsNode.parentNode, ARootWorkpiece?.Logger, "Calculation of shape point normal failed", "{DB6DF234-D377-4B07-AFBB-D7FFEC076A0A}", WorkpieceResult.EvaluationError);
                }; // if

                if (Shape.DefinitionPlane == RotordefinitionPlane.Transverse)
                {
                    // Only transverse shapes get UV values: X and Y of the result's NominalUVW are
                    // divided by its Radius, e.g. X 0.3, Y 0.4, Radius 0.5 give UV 0.6 and 0.8.
                    lShapePoint.UV.X = lResult.NominalUVW.X / lResult.NominalUVW.Radius;
                    lShapePoint.UV.Y = lResult.NominalUVW.Y / lResult.NominalUVW.Radius;
                }; // if Shape.DefinitionPlane == RotordefinitionPlane.Transverse

                // Toleranzangabe im Vielfachen der Winkeltoleranz, Radialtoleranz, Axialtoleranz in µ oder mm?
                if (Shape.ToleranceDirection != TDeviationDirection.Invalid)
                {
                    // Angular transverse tolerances are multiplied by the Radius of NominalUVW,
                    // axial ones by its Z, and any other valid direction keeps factor 1. The
                    // scaling is done in place, which is harmless only because Shape is freshly
                    // created on each load.
                    double lFactor = 1.0;
                    if (Shape.ToleranceDirection == TDeviationDirection.AngularTransverse)
                    {
                        lFactor = lResult.NominalUVW.Radius;
                    }; // if
                    if (Shape.ToleranceDirection == TDeviationDirection.Axial)
                    {
                        lFactor = lResult.NominalUVW.Z;
                    }; // if
                    lShapePoint.UpperTolerance *= lFactor;
                    lShapePoint.LowerTolerance *= lFactor;
                }; // if Shape.ToleranceDirection != TDeviationDirection.Invalid
            }; // foreach lShapePoint
            return lWorkpieceResult;
        }

        protected override WorkpieceResult DoStoreAdditionals(IWorkpieceNX ARootWorkpiece, IXMLDOMNode AAdditionaldataNode)
        {
            // Base additionals are stored first and a failing result is returned unchanged.
            WorkpieceResult lWorkpieceResult = base.DoStoreAdditionals(ARootWorkpiece, AAdditionaldataNode);
            if (lWorkpieceResult.IsNotOK())
            {
                return lWorkpieceResult;
            }; //if lWorkpieceResult.IsNotOK()
            // Zahndicke am Bezugsradius
            double lTootThickness = DoCalculateNominalToothThickness(0, ReferenceRadius);
            // Tooth thickness is taken at ReferenceRadius; the gap width is the arc Pitch times
            // ReferenceRadius minus that thickness, e.g. Pitch 0.5, radius 20 and thickness 4 give
            // 10 - 4 = 6.
            AAdditionaldataNode.SetValue("tooththickness", lTootThickness);
            // Lückenweite am Bezugsradius
            AAdditionaldataNode.SetValue("gap_width", Pitch * ReferenceRadius - lTootThickness);

            // Prüfkugelmass am Bezugsradius und Prüfkugelabstand im Bezugsbereich
            double lRadius = ReferenceRadius;
            double lBallDistance;
            StatusMask lStatus;
            // lRadius enters as ReferenceRadius and is returned by reference as the contact
            // radius, which is written doubled as contact_diameter.
            double lSphereDiameter = RotorMath.SphereDiameter(this, this, this, 0.0, ref lRadius, out lBallDistance, out lStatus);
            // The sphere values are written only when none of the NaN, outside or
            // calculation-problem flags is set; otherwise the node is simply left without them.
            if (!lStatus.TestOneFlag(StatusMask.VectorIsNaN | StatusMask.Outside | StatusMask.CalculationProblems))
            {
                AAdditionaldataNode
                    .SetValue("sphere_diameter", lSphereDiameter)
                    .SetAttributeValue("ball_distance", lBallDistance)
                    .SetAttributeValue("contact_diameter", 2.0 * lRadius); // Kontaktradius b_Kr
            }; // if !lStatus.TestOneFlag(StatusMask.VectorIsNaN | StatusMask.Outside | StatusMask.CalculationProblems);

            // The outline node is placed under the results branch named after the workpiece's
            // ModuleName.
            IXMLDOMNode lShapepointsNode = ARootWorkpiece.DataStore.GetNodeExt("gear_data_interface_format/results/" + ARootWorkpiece.ModuleName + "/additionals/shape/outline", true);
            // One point element is added per shape point, carrying its OriginalIndex and the UV
            // values set during loading; axial-plane shapes are written with UV values that
            // loading did not set.
            for (int i = 0; i < Shape.Count; i++)
            {
                lShapepointsNode
                    .AddElement("point")
                    .SetAttributeValue("no", Shape.Points[i].OriginalIndex)
                    .SetAttributeValue("u", Shape.Points[i].UV.X)
                    .SetAttributeValue("v", Shape.Points[i].UV.Y);
            }; // for i = 0
            // After the base check passes, this returns NoError rather than the base result.
            return WorkpieceResult.NoError;
        }
        #endregion TWorkpiece
        
        #region TRotorNominals
        /// <summary>
        /// Evaluates the nominal point at T 0, V 0 on tooth 0 under the given fit and returns NaN
        /// if that evaluation fails.
        /// </summary>
        public double DoCalculateRelativeAngle(TRotorFitResult AFitResult, int APresetToothNo)
        {
            // Berechnen des Nominalpunkts
            TRotorPointResult lPoint = new TRotorPointResult() { V = 0, T = 0, ToothIndex = 0 };
            if (!RotorMath.CalculateSurfacepoint(this, this, ref lPoint, AFitResult))
            {
                return double.NaN;
            };
            // Bezugslage des Rades berechnen
            double lRjn0 = lPoint.NominalXYZ.PolarAngle + AngularDirection * Math.PI / Zz - HelixDirection.AsDouble() * 2.0 * Math.PI * lPoint.NominalXYZ.Z / Lead;
            if (!double.IsNaN(lRjn0))
            {
                // Phi0 is changed only for a non-NaN angle, while Offset is always overwritten
                // from the fit, so callers see both fields updated as a side effect.
                Phi0 = BaseAngleFromPresetTooth(lRjn0, APresetToothNo);
            };
            Offset = BaseAngleFromPresetTooth(AFitResult.Offset, APresetToothNo);
            return lRjn0;
        }

        public override double CalculateFeedin(IEnumerable<TPointResult> APoints, TFlankDirection AFlankDirection, int APresetCountingNo)
        {
            // The fit starts from the current Phi0 and the measured points are converted to rotor
            // point results for RotorMath.
            TRotorFitResult lFitResult = new TRotorFitResult(Phi0, 0.0);
            // Punkte zu Punkten der aktuellen Art vereinigen
            TRotorPointResult[] lPoints = APoints.Select(item => new TRotorPointResult(item)).ToArray();
            // Flankenangabe umrechnen
            // Ausgleichen
            if (RotorMath.Rotorflaeche2013(this, this, RotorEvaluationMask.Actual, lPoints, lFitResult, AFlankDirection.ToRotorFlankDirection(), TInterval.NaN, TInterval.NaN) != null || (lFitResult.Sigma > 0.01))
            {
                // Any non-null result from the fit, or a residual Sigma above 0.01, yields NaN
                // without changing Phi0 or Offset.
                return double.NaN;
            }; // if

            // Korrektur des Teilungsabstandes bei Spurlagebezug aus Lückenlage
            if (TeethCountingIndexMode == TCountingIndexMode.CZ && AFlankDirection == TFlankDirection.Right && TeethCountingGaps == TCountingType.Gaps)
            {
                // For CZ counting by gaps on the right flank, the offset is moved by one Pitch,
                // with the sign given by InternalExternal.
                lFitResult.Offset += InternalExternal.AsDouble()* Pitch;
            }; // if

            // The final angle also updates Phi0 and Offset through DoCalculateRelativeAngle.
            return DoCalculateRelativeAngle(lFitResult, APresetCountingNo);
        }

        public override double DoCalculateNominalSphereSteps(double AZ00, double ASphereDiameter, out double ALeftStep, out double ARightStep)
        {
            // Prüfkugeln im Nennradius
            double lDistance = RotorMath.SphereDistance(this, this, this, 0.5 * ASphereDiameter, 0, 0, AZ00, out double lRadius, out StatusMask lStatus, out TVector3D lNormal);
            if (!double.IsNaN(lDistance))
            {
                // Each step is half the sphere diameter times the Z component of the flank normal
                // at the contact radius; e.g. diameter 4 and normal Z 0.2 give 0.4. The same point
                // object is reused with only T changed for the left flank.
                double lRight = Shape.FindParameterAtRadius(lRadius, TRotorFlankDirection.Right);
                TRotorPointResult lPoint = new TRotorPointResult() { T = lRight, V = 0 };
                TRotorFitResult lFit = new TRotorFitResult(0, 0);
                RotorMath.CalculateSurfacepoint(this, this, ref lPoint, lFit);
                ARightStep = 0.5 * ASphereDiameter * lPoint.NominalUVW.Z;

                double lLeft = Shape.FindParameterAtRadius(lRadius, TRotorFlankDirection.Left);
                lPoint.T = lLeft;
                RotorMath.CalculateSurfacepoint(this, this, ref lPoint, lFit);
                ALeftStep = 0.5 * ASphereDiameter * lPoint.NominalUVW.Z;
                return lDistance;
            };
            // When no distance could be found both steps are NaN, and the NaN distance is
            // returned.
            ARightStep = double.NaN;
            ALeftStep = double.NaN;
            return lDistance;
        }

        public override TVector3D DoCalculateNominalSpherePosition(double AOffsetRight, double AOffsetLeft, double AZ00, double ASphereDiameter)
        {
            // Sollposition der Prüfkugel 
            RotorMath.SphereDistance(this, this, this, 0.5 * ASphereDiameter, AOffsetRight, AOffsetLeft, AZ00, out double lRadius, out StatusMask lStatus, out TVector3D lNormal);
            if (lStatus.TestOneFlag(StatusMask.CalculationProblems))
            {
                lNormal = TVector3D.NaN;
            }; // if lStatus.TestOneFlag(StatusMask.CalculationProblems)
            return lNormal;
        }

        public override double CalculateFlankBestfitOffset(IEnumerable<TPointResult> APoints, TFlankDirection AFlankDirection)
        {
            // Unlike CalculateFeedin, this fit starts from Offset, has no Sigma limit and leaves
            // Phi0 and Offset unchanged.
            TRotorFitResult lFit = new TRotorFitResult(Offset, 0.0);
            TRotorPointResult[] lPoints = APoints.Select(item => new TRotorPointResult(item)).ToArray();
            if (RotorMath.Rotorflaeche2013(this, this, RotorEvaluationMask.Actual, lPoints, lFit, AFlankDirection.ToRotorFlankDirection(), TInterval.NaN, TInterval.NaN) != null)
            {
                lFit.Offset = double.NaN;
            }; // if
            return lFit.Offset;
        }

        public override double DoCalculateNominalToothThickness(double AZ00, double ARadius)
        {
            // AZ00 is not used; thickness is computed at ARadius in the angular transverse
            // direction.
            return RotorMath.NominalTooththickness(this, this, this, ARadius, TDeviationDirection.AngularTransverse);
        }

        /// <returns>Sollabstand der Prüfkugeln</returns>
        public override double DoCalculateNominalSphereDistance(double AZ00, double ASphereDiameter)
        {
            // The sphere is placed at height 0 regardless of AZ00, and the distance becomes NaN
            // when the contact radius is at or below RootRadius or an error flag is set.
            double lDistance = RotorMath.SphereDistance(this, this, this, 0.5 * ASphereDiameter, 0, 0, 0, out double lRadius, out StatusMask lStatus,out TVector3D lNormal);           
            if (lRadius <= RootRadius || lStatus.TestOneFlag(StatusMask.CalculationProblems | StatusMask.CalculationProblems | StatusMask.Invalid))
            {
                lDistance = double.NaN;
            }; 
            return lDistance;
        }

        /// <summary>
        /// Zu einem Referenzdurchmesser gehörender Durchmesser
        /// </summary>
        /// <param name="ADiameterName">Bezeichnung des Durchmessers. Sollte über Konstanten gesetzt werden.</param>
        /// <returns>Vom Durchmesser bezeichnete Wert</returns>
        public override double GetDiameterFromString(string ADiameterName)
        {
            // The three reference, pitch and Petersen pitch diameter tags all return Dm; other
            // names go to the base class, and any non-finite base value ends as NaN.
            switch (ADiameterName)
            {
                case TAdditionaldataCommon.TagRefDiamDefMethodReferenceDiameter:
                case Nodegroup.TagPitchDiameter:
                case TDin3960Methods.TagPetersenPitchDiameter:
                    return Dm;
                default:
                    double lDiameter = base.GetDiameterFromString(ADiameterName);
                    if (lDiameter.IsDoubleFinite())
                    {
                        return lDiameter;
                    };
                    break;
            }; // switch ADiameterName
            return double.NaN;
        }

        #endregion TRotorNominals

        internal override double DoCalculateAxialToothThicknessDeviation(double APhiLeft, double APhiRight, double AHeight, double ARadius)
        {
            // Transverse shapes use the base calculation; axial shapes take APhi in mm, so the
            // flank difference is converted from axial to angular transverse at ARadius and signed
            // by InternalExternal and HelixDirection; AHeight is not used there.
            if (Shape.DefinitionPlane == RotordefinitionPlane.Transverse)
            {
                return base.DoCalculateAxialToothThicknessDeviation(APhiLeft, APhiRight, AHeight, ARadius);
            }
            else
            {
                // hier APhi in mm
                return InternalExternal.AsDouble() * HelixDirection.AsDouble() * (APhiRight - APhiLeft) * GetConversionFactor(ARadius, TDeviationDirection.Axial, TDeviationDirection.AngularTransverse);
            }; // if Shape.DefinitionPlane 
        }

        internal override double DoCalculateAxialGapThicknessDeviation(double APhiLeft, double APhiRight, double AHeight, double ARadius)
        {
            if (Shape.DefinitionPlane == RotordefinitionPlane.Transverse)
            {
                return base.DoCalculateAxialGapThicknessDeviation(APhiLeft, APhiRight, AHeight, ARadius);
            }
            else
            {
                // Uses the reversed flank difference, so for the same inputs this is the negative
                // of the axial tooth thickness deviation.
                return InternalExternal.AsDouble() * HelixDirection.AsDouble() * (APhiLeft - APhiRight) * GetConversionFactor(ARadius, TDeviationDirection.Axial, TDeviationDirection.AngularTransverse);
            }; // if Shape.DefinitionPlane
        }

        internal override double NeighboringToothOffset()
        {
            // Rotors report no offset to the neighbouring tooth.
            return 0.0;
        }
        #endregion IOutline
        /// <summary>
        /// Anzahl der Zahnflankenkonturpunkte.
        /// </summary>
        int IOutlineNX.Count => Shape.Count;

        /// <summary>
        /// A Shape without edge indices reports zero edge points.
        /// </summary>
        int IOutlineNX.EdgePointCount => Shape.EdgeIndices == null ? 0 : Shape.EdgeIndices.Length;

        double IOutlineNX.Length => Shape.SplineParameterEnd;

        /// <summary>
        /// Rounded up the same way as the tooth count used while loading.
        /// </summary>
        int IOutlineNX.Teeth => CommonMath.RoundUp(Zz);

        RotordefinitionPlane IOutlineNX.Type => Shape.DefinitionPlane;

        /// <summary>
        /// Returns -1 with AT NaN for an index outside the edge list; otherwise AT is the spline
        /// parameter of that edge point and the result is 0.
        /// </summary>
        int IOutlineNX.GetEdgePoint(int AIndex, out double AT)
        {
            AT = double.NaN;
            if (AIndex < 0 || AIndex >= ((IOutlineNX)this).EdgePointCount)
            {
                return -1;
            }; // if
            AT = Shape.Parameter(Shape.EdgeIndices[AIndex]);
            return 0;
        }

        /// <summary>
        /// Teeth are counted from 1 here and passed to RotorMath as ATooth - 1; an invalid tooth or
        /// a parameter outside 0 to SplineParameterEnd leaves all outputs NaN.
        /// </summary>
        void IOutlineNX.GetNormal(double AT, double AV, int ATooth, out double AX, out double AY, out double AZ)
        {
            AX = double.NaN;
            AY = double.NaN;
            AZ = double.NaN;

            if (ATooth < 1 || ATooth > Zz)
            {
                return;
            }; // if

            if (!AT.IsInInterval(new TInterval(0.0, Shape.SplineParameterEnd)))
            {
                return;
            }; // if

            TRotorFitResult lFit = new TRotorFitResult(0.0, 0.0);
            TRotorPointResult lResult;
            if (Shape.DefinitionPlane == RotordefinitionPlane.Transverse)
            {
                lResult = RotorMath.TransverseSurfacepoint(this, this, AT, AV, ATooth - 1, lFit);
            } // if Shape.DefinitionPlane == RotordefinitionPlane.Transverse
            else
            {
                lResult = RotorMath.AxialSurfacepoint(this, this, AT, AV, ATooth - 1, lFit);
            }; // else if Shape.DefinitionPlane == RotordefinitionPlane.Transverse

            // A calculation problem leaves the outputs NaN instead of returning a partial normal.
            if (lResult.Status.TestOneFlag(StatusMask.CalculationProblems))
            {
                return;
            }; // if

            AX = lResult.NominalUVW.X;
            AY = lResult.NominalUVW.Y;
            AZ = lResult.NominalUVW.Z;
        }

        int IOutlineNX.GetParameterAtRadius(double ARadius, int AFlankDirection, out double AParameter)
        {
            // Any value other than the Left flank code selects Right, and a single-flank shape
            // always uses its FirstFlank, ignoring the request; the method always returns 0.
            TRotorFlankDirection lDirection = AFlankDirection == (int)TFlankDirection.Left ? TRotorFlankDirection.Left : TRotorFlankDirection.Right;
            if (Shape.IsFlank)
            {
                lDirection = Shape.FirstFlank;
            }; // if Shape.IsFlank
            AParameter = Shape.FindParameterAtRadius(ARadius, lDirection);
            return 0;
        }

        /// <summary>
        /// Same checks and tooth numbering as GetNormal, but returns the NominalXYZ position
        /// instead of the normal vector.
        /// </summary>
        void IOutlineNX.GetPoint(double AT, double AV, int ATooth, out double AX, out double AY, out double AZ)
        {
            AX = double.NaN;
            AY = double.NaN;
            AZ = double.NaN;
            if (ATooth < 1 || ATooth > Zz)
            {
                return;
            }; // if
            if (!AT.IsInInterval(new TInterval(0.0, Shape.SplineParameterEnd)))
            {
                return;
            }; // if
            TRotorFitResult lFit = new TRotorFitResult(0.0, 0.0);
            TRotorPointResult lResult;
            if (Shape.DefinitionPlane == RotordefinitionPlane.Transverse)
            {
                lResult = RotorMath.TransverseSurfacepoint(this, this, AT, AV, ATooth - 1, lFit);
            } // if Shape.DefinitionPlane == RotordefinitionPlane.Transverse
            else
            {
                lResult = RotorMath.AxialSurfacepoint(this, this, AT, AV, ATooth - 1, lFit);
            }; // else if if Shape.DefinitionPlane == RotordefinitionPlane.Transverse
            if (lResult.Status.TestOneFlag(StatusMask.CalculationProblems))
            {
                return;
            }; // if lResult.Status
            AX = lResult.NominalXYZ.X;
            AY = lResult.NominalXYZ.Y;
            AZ = lResult.NominalXYZ.Z;
        }

        void IOutlineNX.GetTolerance(double AT, out double AUpperTolerance, out double ALowerTolerance)
        {
            AUpperTolerance = double.NaN;
            ALowerTolerance = double.NaN;

            if (!AT.IsInInterval(new TInterval(0.0, Shape.SplineParameterEnd)))
            {
                return;
            }; // if

            // FindIndex must return a point that has a successor, since the next point is read to
            // bound the segment.
            int lPointindex = Shape.FindIndex(AT);
            TNominalShapePoint lPointi = Shape.Points[lPointindex];
            TNominalShapePoint lPointi1 = Shape.Points[lPointindex + 1];

            // In the last segment before an end point the tolerances of the segment's start point
            // are used unchanged.
            if (lPointi1.Status.TestOneFlag(NominalMask.EndPoint))
            {
                ALowerTolerance = lPointi.LowerTolerance;
                AUpperTolerance = lPointi.UpperTolerance;
            } // if lPoint[idx + 1].Status
            else
            {
                // Otherwise both tolerances are interpolated over the spline parameter; e.g.
                // points at T 2 and 4 with upper tolerances 10 and 20 give 15 at AT 3.
                TVector2D lStart = new TVector2D(lPointi.SplineParameter, lPointi.UpperTolerance);
                TVector2D lEnd = new TVector2D(lPointi1.SplineParameter, lPointi1.UpperTolerance);
                AUpperTolerance = AT.Interpolate(lStart, lEnd, false);
                lStart.Y = lPointi.LowerTolerance;
                lEnd.Y = lPointi1.LowerTolerance;
                ALowerTolerance = AT.Interpolate(lStart, lEnd, false);
            }; // else if lPointi1.Status
        }
    }
}
