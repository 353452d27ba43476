/*
 * Evaluates a rotor circle, optionally moving its measured points onto a reference diameter.
 * DoPrepareEvaluation reads the correction options and settles CorrectionDiameter.
 * DoBasicEvaluation then averages the angular offsets already stored by other workpiece objects
 * and runs the rotor surface fit with that offset forced. It rebuilds each point radially from the
 * diameter and its fitted deviation, then hands over to the base circle evaluation, so preparation
 * must run first.
 */
using System;
using System.Linq;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Common;


namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Rotor
//----------------------------------------------------
{
  
    public class TRotorCircle : TCommonCircle, IMeasuringPointsObjectNX
    //========================================
    {
        /// <summary>
        /// Set during preparation; when false the basic evaluation leaves the points untouched and
        /// only runs the base evaluation.
        /// </summary>
        public  bool Fit2Shape { get; protected set; }
        TRotorNominals RotorNominals { get; set; }
        /// <summary>
        /// Diameter the corrected points are placed on; zero means no source has supplied one yet.
        /// </summary>
        protected double CorrectionDiameter {get;  set;}
      
      
        public TRotorCircle(TCommonRootWorkpiece AWorkpiece, TObjectManager<TCommonRootObject> AObjectManager, TRotorNominals ANominals, string AName) 
            : base(AWorkpiece, AObjectManager, ANominals, AName)
        //-----------
        {
            RotorNominals = ANominals;
        }



        public TRotorCircle(TRotorCircle ASourceObject) 
            : base(ASourceObject)
        //-----------
        {
          RotorNominals = ASourceObject.RotorNominals;
        }






        protected override WorkpieceResult DoPrepareEvaluation(EvaluationStage AEvaluationStage)
        //--------------------------------------
        {
            var iResult = WorkpieceResult.NoError;
            if ((iResult = base.DoPrepareEvaluation(AEvaluationStage)).IsNotOK()) return iResult;
            var iNode = EvaluationNode.GetNode("options").GetOptionNode("correction");
            // Correction is on only when the mode is exactly according_to_shape; a missing
            // parameter yields an empty string and leaves it off.
            Fit2Shape = iNode.GetParameter("mode", "") == "according_to_shape";
            if (Fit2Shape)
            {
                var iNominalPointIndex = iNode.GetParameter("pointindex", "");
                var iNominalMark = iNode.GetParameter("mark", "");
                var iDiameter = iNode.GetParameter("diameter", 0.0);
                if (iNominalPointIndex.Length > 0)
                {
                    // Either original index of a nominal shape point may match; the diameter is
                    // twice its distance from the axis in XY, so a point at (3, 4) gives 10.
                    var iPoint = RotorNominals.Shape.Points.Find(item => item.OriginalIndex == iNominalPointIndex || item.OriginalIndex2 == iNominalPointIndex);
                    if (iPoint != null) CorrectionDiameter = 2*iPoint.XY.Length;
                }
                // Each later source is consulted only while the diameter is still zero, so the
                // order is point index, mark, explicit diameter, then tip or root radius.
                if (iNominalMark.Length > 0 && CorrectionDiameter == 0.0)
                {
                    var iPoint = RotorNominals.Shape.Points.Find(item => item.Mark == iNominalMark);
                    if (iPoint != null) CorrectionDiameter = 2 * iPoint.XY.Length;
                }
                if (iDiameter > 0.0 && CorrectionDiameter == 0.0) CorrectionDiameter = iDiameter;
                if (CorrectionDiameter == 0.0)
                {
                    if (CirclePosition == TCircleLocation.Tip) CorrectionDiameter = Nominals.TipRadius * 2;
                    else if (CirclePosition == TCircleLocation.Root) CorrectionDiameter = Nominals.RootRadius * 2;
                }
                // Any other circle position, or a zero radius, leaves the diameter at zero and
                // ends preparation with an invalid-option error.
                if (CorrectionDiameter == 0.0) return ResultsNode.SetErrorInfo(Workpiece?.Logger, "invalid evaluation_option", "Invalid correction diameter {D62A6C74-762F-4FDC-8F38-FBC6FF83ED67}", WorkpieceResult.InvalidEvaluationInformation);
                // Point results are reset here, ahead of the basic evaluation that rewrites the
                // point coordinates.
                DoResetEvaluation(ResetEvaluation.PointResults);
            }
            return WorkpieceResult.NoError;
        }



       






       
       
        protected override WorkpieceResult DoBasicEvaluation(EvaluationStage AEvaluationStage)
        //------------------------------
        {
            var iFitResult = new TRotorFitResult();
            var iEvaluationMode = RotorEvaluationMask.False;
            if (Fit2Shape)
            {
                var iCount = 0;
                iFitResult.Offset = 0.0;
                // Offsets come from the transverse sections; only when none exist are all objects
                // not tagged root or tip used, and then a numeric nominal offset seeds the sum as
                // its first value.
                var iObjects = Workpiece.SelectObjects("transverse_section");
                if (iObjects.Count == 0)
                {
                    iObjects = Workpiece.SelectObjects("*[not(@direction='root' or @direction='tip')]");
                    if (!double.IsNaN(RotorNominals.Offset))
                    {
                        iFitResult.Offset += RotorNominals.Offset;
                        iCount++;
                    }
                }
                for (int iIndex = 0; iIndex < iObjects.Count; iIndex++)
                {
                    var iOffset = iObjects[iIndex].ResultsNode.GetValue("offset", double.NaN);
                    if (!iOffset.IsNaN())
                    {
                        // After the first value, each offset is normalized with period 2π against
                        // the running mean before summing; offsets 0.1 and 0.3 give a mean of 0.2.
                        if (iCount > 0) iOffset = iOffset.Normalize2FirstValue(2 * Math.PI, iFitResult.Offset / iCount);
                        iFitResult.Offset += iOffset;
                        iCount++;
                    }
                }
                if (iFitResult.Offset.IsDoubleFinite() && iCount > 0)
                {
                    foreach (var item in _Points) item.XYZ = item.TransformedXYZ;
                    iFitResult.Offset /= iCount;
                    iFitResult.Status = RotorEvaluationMask.OffsetAndPhiT_forced;
                    iEvaluationMode = RotorEvaluationMask.Center;

                    var iPoints = _Points.Select(item => new TRotorPointResult(item)).ToArray();


                    // The fit works on the copies in iPoints, whose FN, nominal normal and nominal
                    // position are read back below; a returned error aborts with that error's
                    // message and result.
                    var iError = RotorMath.Rotorflaeche2013(RotorNominals, RotorNominals, iEvaluationMode, iPoints, iFitResult, TRotorFlankDirection.Default, TInterval.Infinity, TInterval.Infinity);
                    if (iError != null) return ResultsNode.SetErrorInfo(Workpiece?.Logger, iError.Message, iError.GUID, iError.WorkpieceResult);

                    for (int iIndex = 0; iIndex < _Points.Length; iIndex++)
                    {
                        // The radial direction comes from the fitted point's XY position. The new
                        // radius is half the diameter plus the residual and the probe radius, each
                        // signed by InternalExternal. With factor 1, diameter 40, residual 0.02
                        // and probe radius 1.5, the point lands at radius 21.52 at its nominal
                        // height.
                        var iDirection = new TVector3D(iPoints[iIndex].XYZ);
                        iDirection[2] = 0.0;
                        iDirection *= 1.0 / iDirection.Norm;
                        var iResidual = iPoints[iIndex].FN * CommonMath.Dot(iPoints[iIndex].NominalUVW, iDirection);
                        var iROut = 0.5 * CorrectionDiameter + Nominals.InternalExternal.AsDouble() * iResidual;
                        _Points[iIndex].XYZ = (iROut + Nominals.InternalExternal.AsDouble() * _Points[iIndex].TasterRadius) * iDirection + new TVector3D(0.0, 0.0, iPoints[iIndex].NominalXYZ[2]);
                    }
                    if (_Points.Length > 0)
                    {
                        // Error attributes left in the results are removed once corrected points
                        // exist.
                        ResultsNode.DeleteAttribute("error_guid");
                        ResultsNode.DeleteAttribute("error");
                    }
                }

                else ResultsNode.SetErrorInfo(Workpiece?.Logger, "invalid evaluation_option", "{7939C0A2-0B22-491F-8869-F4A8B89AD9BD}", WorkpieceResult.InvalidEvaluationInformation);
            }
            // The base evaluation runs in every case, also with correction off or after the offset
            // error was recorded.
            return base.DoBasicEvaluation(AEvaluationStage);
        }



        

     
     
     


        public IObjectNX CopyObject() { return new TRotorCircle(this); }

    }


 
}
//====================================
