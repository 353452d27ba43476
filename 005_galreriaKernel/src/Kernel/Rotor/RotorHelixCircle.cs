/*
 * Evaluates a rotor helix circle with the same shape correction as the rotor circle, but always on
 * the nominal tip or root diameter. Preparation decides whether correction applies and sets
 * NominalDiameter. The basic evaluation averages the offsets stored by other objects and fits the
 * points with that offset forced. It rebuilds the points on that diameter and records the averaged
 * offset before the base helix evaluation. DoStorePoints writes a point summary and, on request,
 * every point.
 */
using System;
using System.Linq;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Common;


namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Rotor
//----------------------------------------------------
{
  
    public class TRotorHelixCircle : TCommonHelixCircle, IMeasuringPointsObjectNX
    //========================================
    {
        TRotorNominals RotorNominals { get;  set; }
        public  bool Fit2Shape { get; protected set; }
        protected double NominalDiameter { get; set; }
      
      
        public TRotorHelixCircle(TCommonRootWorkpiece AWorkpiece, TObjectManager<TCommonRootObject> AObjectManager, TRotorNominals ANominals, string AName = "helix") 
            : base(AWorkpiece, AObjectManager, ANominals, AName)
        //-----------
        {
            RotorNominals = ANominals;
        }



        public TRotorHelixCircle(TRotorHelixCircle ASourceObject) 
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
            // A missing mode parameter defaults to according_to_shape, so correction is on unless
            // the option names another mode.
            Fit2Shape = iNode.GetParameter("mode", "according_to_shape") == "according_to_shape";
            if (Fit2Shape)
            {
                // Only the tip and root positions supply a diameter; any other position, or a zero
                // radius, fails preparation with an invalid-option error.
                if (HelixPosition == THelixLocation.Tip) NominalDiameter = Nominals.TipRadius * 2;
                else if (HelixPosition == THelixLocation.Root) NominalDiameter = Nominals.RootRadius * 2;
                if (NominalDiameter == 0.0) return ResultsNode.SetErrorInfo(Workpiece?.Logger, "invalid evaluation_option", "Invalid correction diameter {A76A9CBF-F3D7-4927-9F87-909C5239BF04}", WorkpieceResult.InvalidEvaluationInformation);
                // Point results are reset ahead of the basic evaluation, which rewrites the
                // coordinates.
                DoResetEvaluation(ResetEvaluation.PointResults);
            }
            return WorkpieceResult.NoError;
        }



       






       
      
        protected override WorkpieceResult DoBasicEvaluation(EvaluationStage AEvaluationStage)
        //--------------------------------------
        {
            var iFitResult = new TRotorFitResult();
            var iEvaluationMode = RotorEvaluationMask.False;
            if (Fit2Shape)
            {
                var iCount = 0;
                iFitResult.Offset = 0.0;
                // Offsets are gathered as in the rotor circle: transverse sections first,
                // otherwise all objects not tagged root or tip, with a numeric nominal offset
                // counted as the first value.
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
                        // Each later offset is normalized with period 2π against the running mean
                        // before summing; 0.1 and 0.3 average to 0.2.
                        if (iCount > 0) iOffset = iOffset.Normalize2FirstValue(2 * Math.PI, iFitResult.Offset / iCount);
                        iFitResult.Offset += iOffset;
                        iCount++;
                    }
                }
                if (iFitResult.Offset.IsDoubleFinite() && iCount > 0)
                {
                    // Points move to their transformed coordinates before the copies for the fit
                    // are built from them.
                    foreach (var item in _Points) item.XYZ = item.TransformedXYZ;
                    iFitResult.Offset /= iCount;
                    iFitResult.Status = RotorEvaluationMask.OffsetAndPhiT_forced;
                    iEvaluationMode = RotorEvaluationMask.Center;

                    var iPoints = _Points.Select(item => new TRotorPointResult(item)).ToArray();

                    // A returned fit error aborts with its message, identifier and result.
                    var iError = RotorMath.Rotorflaeche2013(RotorNominals, RotorNominals, iEvaluationMode, iPoints, iFitResult, TRotorFlankDirection.Default, TInterval.Infinity, TInterval.Infinity);
                    if (iError != null) return ResultsNode.SetErrorInfo(Workpiece?.Logger, iError.Message, iError.GUID, iError.WorkpieceResult);

                    for (int iIndex=0; iIndex<_Points.Length; iIndex++)
                    {
                        // Here the radial direction is taken from the nominal position. The new
                        // radius is half NominalDiameter plus the signed residual and signed probe
                        // radius. With factor 1, diameter 30, residual -0.01 and probe radius 1,
                        // the point sits at radius 15.99 at its nominal height.
                        var iDirection = new TVector3D(iPoints[iIndex].NominalXYZ);
                        iDirection[2] = 0.0;
                        iDirection *= 1.0 / iDirection.Norm;
                        var iResidual = iPoints[iIndex].FN * CommonMath.Dot(iPoints[iIndex].NominalUVW, iDirection);
                        var iROut = 0.5 * NominalDiameter + Nominals.InternalExternal.AsDouble() * iResidual;
                        _Points[iIndex].XYZ = (iROut + Nominals.InternalExternal.AsDouble() * _Points[iIndex].TasterRadius) * iDirection + new TVector3D(0.0, 0.0, iPoints[iIndex].NominalXYZ[2]);

                    }
                    // The averaged offset, already divided by its count, is kept in this object's
                    // results.
                    ResultsNode.SetValue("offset", iFitResult.Offset);
                }
                else ResultsNode.SetErrorInfo(Workpiece?.Logger, "invalid evaluation_option", "{2C2CD647-C7B5-42BA-88A6-FEF3BAA884E3}", WorkpieceResult.InvalidEvaluationInformation);
            }
            // The base evaluation always runs, also with correction off or after the offset error
            // was recorded.
            return base.DoBasicEvaluation(AEvaluationStage);
        }


        protected override void DoStorePoints(bool AStoreAllPoints)
        //------------------------------------------
        {
            int iPointsCount = _Points.Length;
            // A point counts as valid only when none of the gap, outlier, ignore-fit or temp flags
            // is set.
            int iValidpointsCount = _Points.Where(item => !((TPointStatus)item).Status.TestOneFlag(StatusMask.Gap | StatusMask.Outlier | StatusMask.IgnoreFitMask | StatusMask.Temp)).Count();

            var iMeasuringPointsNode = ResultsNode.GetNodeExt("measuring_points", true, false)
                                                  .SetAttributeValue("pointscount", iPointsCount)
                                                  .SetAttributeValue("validpointscount", iValidpointsCount);

            // Each stored point carries its OriginalXYZ coordinates rather than the rewritten XYZ,
            // and d is twice the nominal radius, so a nominal radius of 15 stores d = 30.
            if (AStoreAllPoints)
                for (int iIndex = 0; iIndex < iPointsCount; iIndex++)
                {
                    var iPointNode = iMeasuringPointsNode.AddElement("point");
                    iPointNode.SetAttributeValue("x", _Points[iIndex].OriginalXYZ.X);
                    iPointNode.SetAttributeValue("y", _Points[iIndex].OriginalXYZ.Y);
                    iPointNode.SetAttributeValue("z", _Points[iIndex].OriginalXYZ.Z);
                    iPointNode.SetAttributeValue("rT", _Points[iIndex].TasterRadius);
                    iPointNode.SetAttributeValue("d", _Points[iIndex].NominalXYZ.Radius * 2, true);
                    iPointNode.SetAttributeValue("h", _Points[iIndex].NominalXYZ.Z, true);
                    iPointNode.SetAttributeValue("f", _Points[iIndex].F);
                    iPointNode.SetAttributeValue("u", _Points[iIndex].NominalUVW.X, true);
                    iPointNode.SetAttributeValue("v", _Points[iIndex].NominalUVW.Y, true);
                    iPointNode.SetAttributeValue("w", _Points[iIndex].NominalUVW.Z, true);
                    iPointNode.SetAttributeValue("status", _Points[iIndex].Status.ToString());
                }
        }



     

     



        /// <summary>
        /// The copy constructor shown sets only the rotor nominals; Fit2Shape and NominalDiameter
        /// are filled again by the next preparation.
        /// </summary>
        public IObjectNX CopyObject() { return new TRotorHelixCircle(this); }


    }


 
}
//====================================
