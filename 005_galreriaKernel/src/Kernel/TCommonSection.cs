/*
 * Keeps one section's raw measured points and serves its evaluated per-point results, each through
 * index-based getters. Raw points go in through AddPoint into MeasuringPoints, and each addition
 * tells the parent topography to reset its point-result evaluation. Evaluated results live in
 * _Points, which this code reads but never assigns. CopyPoints and FilterPoints are left to
 * subclasses. Each result getter checks the index against the result array, and while that array
 * is null its Count is 0 and every call returns InvalidIndex. On a bad index the getters write NaN
 * to their numeric outputs and Invalid to the status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Gear;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel
{
    public abstract partial class TCommonSection<PointResultType> : ISection
        , ICommonSection<PointResultType>
        , IMeasuringPointsNX
        , IReadMeasuringPointsNX
        , IPointResultsNX
        where PointResultType : TPointResult, new()
    {
        /// <summary>
        /// Supplies SourceID and SectionType; SectionType is the node name of its ResultsNode.
        /// </summary>
        protected TCommonRootPointResultsObject<TInvolutePointResult> _BaseObject;

        /// <summary>
        /// Evaluated results, one per point; stays null until a subclass assigns it, so every
        /// reader tests for null first.
        /// </summary>
        protected PointResultType[] _Points;

        /// <summary>
        /// Gets notified from AddPoint so that stale point results are reset.
        /// </summary>
        protected TCommonRootSectionsObject<PointResultType> _ParentTopography;


        public int SourceID { get { return _BaseObject.ID; } }

        public string SectionType { get { return _BaseObject.ResultsNode.nodeName; } }

        public TCommonRootSectionsObject<PointResultType> ParentTopography { get { return _ParentTopography; } }

        public PointResultType[] Points { get { return _Points; } }
        protected List<TMeasuringPoint> MeasuringPoints { get; private set; }
        public PointAcquisitionCharakteristic Charakteristic { get; set; }
        /// <summary>
        /// Exposes the same array as _Points through IList&lt;IFitPoint&gt;, so getters using
        /// either one see the same elements.
        /// </summary>
        protected IList<IFitPoint> ResultPoints { get { return _Points; } }

        public TCommonSection(TCommonRootSectionsObject<PointResultType> AParentTopography,
                              TCommonRootPointResultsObject<TInvolutePointResult> ABaseObject)
        {
            _ParentTopography = AParentTopography;
            _BaseObject = ABaseObject;
            MeasuringPoints = new List<TMeasuringPoint>();
        }

        public string Type
        {
            get { return SectionType; }
        }

        /// <summary>
        /// Always returns NoError; the reset is requested on every single addition, not once per
        /// batch.
        /// </summary>
        public CommonResult AddPoint(double AX, double AY, double AZ, double ATasterRad, StatusMask AStatus)
        {
            MeasuringPoints.Add(new TMeasuringPoint(AX, AY, AZ, ATasterRad, AStatus));
            _ParentTopography.DoResetEvaluation(ResetEvaluation.PointResults);
            return CommonResult.NoError;
        }
        /// <summary>
        /// Unlike AddPoint, clearing does not ask the parent to reset its evaluation.
        /// </summary>
        public void ClearPoints()
        {
            MeasuringPoints.Clear();
        }
        PointAcquisitionCharakteristic IReadMeasuringPointsNX.Charakteristic { get { return Charakteristic; } }
        int IReadMeasuringPointsNX.Count { get { return MeasuringPoints.Count; } }
        /// <summary>
        /// Reads raw measured input, not evaluated results, so it works before any result array
        /// exists.
        /// </summary>
        CommonResult IReadMeasuringPointsNX.GetPoint(int AIndex, out double AX, out double AY, out double AZ,
                                                     out double ATasterRad, out StatusMask AStatus)
        {
            // Rejects both negative indices and indices at or past the end, for example index 3
            // when three points are stored.
            if (AIndex < 0 || MeasuringPoints.Count <= AIndex)
            {
                AX = Double.NaN;
                AY = Double.NaN;
                AZ = Double.NaN;
                ATasterRad = Double.NaN;
                AStatus = StatusMask.Invalid | StatusMask.Invalid;
                return CommonResult.InvalidIndex;
            }
            var AMeasuringPoint = MeasuringPoints[AIndex];
            AX = AMeasuringPoint.XYZ[0];
            AY = AMeasuringPoint.XYZ[1];
            AZ = AMeasuringPoint.XYZ[2];
            ATasterRad = AMeasuringPoint.TasterRadius;
            AStatus = AMeasuringPoint.Status;
            return CommonResult.NoError;
        }
        /// <summary>
        /// Counts evaluated result points, which can differ from the number of measured points
        /// reported by IReadMeasuringPointsNX.Count.
        /// </summary>
        public virtual int Count { get { return ResultPoints == null ? 0
                                                                     : ResultPoints.Count; } }
        IEnumerable<TMeasuringPoint> ICommonSection<PointResultType>.MeasuringPoints { get { return MeasuringPoints; } }


        /// <summary>
        /// Returns the nominal coordinates together with the deviation F of the result at AIndex.
        /// </summary>
        public virtual CommonResult GetProjectedPoint(int AIndex, out double AX, out double AY, out double AZ,
                                              out double AFx, out StatusMask AStatus)
        {
            if (ResultPoints != null && 0 <= AIndex && AIndex < ResultPoints.Count)
            {
                var ADeviation = ResultPoints[AIndex];
                AX = ADeviation.NominalXYZ.X;
                AY = ADeviation.NominalXYZ.Y;
                AZ = ADeviation.NominalXYZ.Z;
                AFx = ADeviation.F;
                AStatus = ADeviation.Status;
                return CommonResult.NoError;
            }
            AX = Double.NaN;
            AY = Double.NaN;
            AZ = Double.NaN;
            AFx = Double.NaN;
            AStatus = StatusMask.Invalid | StatusMask.Invalid;
            return CommonResult.InvalidIndex;
        }
        /// <summary>
        /// Returns the coordinates as originally measured, plus the stored tip radius.
        /// </summary>
        public virtual CommonResult GetOriginalPoint(int AIndex, out double AX, out double AY, out double AZ, 
                                                    out double ATasterRad, out StatusMask AStatus)
        {
            if (ResultPoints != null && 0 <= AIndex && AIndex < ResultPoints.Count)
            {
                var ADeviation = ResultPoints[AIndex];
                AX = ADeviation.OriginalXYZ.X;
                AY = ADeviation.OriginalXYZ.Y;
                AZ = ADeviation.OriginalXYZ.Z;
                ATasterRad = ADeviation.TasterRadius;
                AStatus = ADeviation.Status;
                return CommonResult.NoError;
            }
            AX = Double.NaN;
            AY = Double.NaN;
            AZ = Double.NaN;
            ATasterRad = Double.NaN;
            AStatus = StatusMask.Invalid | StatusMask.Invalid;
            return CommonResult.InvalidIndex;
        }
        /// <summary>
        /// Returns the coordinates after the transformation that was applied to the result.
        /// </summary>
        public virtual CommonResult GetTransformedPoint(int AIndex, 
                                        out double AX, out double AY, out double AZ, out StatusMask AStatus)
        {
            if (ResultPoints != null && 0 <= AIndex && AIndex < ResultPoints.Count)
            {
                var ADeviation = ResultPoints[AIndex];
                AX = ADeviation.TransformedXYZ.X;
                AY = ADeviation.TransformedXYZ.Y;
                AZ = ADeviation.TransformedXYZ.Z;
                AStatus = ADeviation.Status;
                return CommonResult.NoError;
            }
            AX = Double.NaN;
            AY = Double.NaN;
            AZ = Double.NaN;
            AStatus = StatusMask.Invalid | StatusMask.Invalid;
            return CommonResult.InvalidIndex;
        }

        /// <summary>
        /// Shifts the nominal point along its nominal normal by FN. For example, nominal (10, 0,
        /// 0), normal (1, 0, 0) and FN 0.005 give (10.005, 0, 0).
        /// </summary>
        public virtual CommonResult GetProbecorrectedPoint(int AIndex, out double AX, out double AY, out double AZ, out StatusMask AStatus)
        {
            if (ResultPoints != null && 0 <= AIndex && AIndex < ResultPoints.Count)
            {
                var ADeviation = ResultPoints[AIndex];
                AX = ADeviation.NominalXYZ.X + ADeviation.FN * ADeviation.NominalUVW.X;
                AY = ADeviation.NominalXYZ.Y + ADeviation.FN * ADeviation.NominalUVW.Y;
                AZ = ADeviation.NominalXYZ.Z + ADeviation.FN * ADeviation.NominalUVW.Z;
                AStatus = ADeviation.Status;
                return CommonResult.NoError;
            }
            AX = Double.NaN;
            AY = Double.NaN;
            AZ = Double.NaN;
            AStatus = StatusMask.Invalid | StatusMask.Invalid;
            return CommonResult.InvalidIndex;
        }
        public virtual CommonResult GetNormal(int AIndex, out double AX, out double AY, out double AZ, 
                                      out StatusMask AStatus)
        {
            if (ResultPoints != null && 0 <= AIndex && AIndex < ResultPoints.Count)
            {
                var ADeviation = ResultPoints[AIndex];
                AX = ADeviation.NominalUVW.X;
                AY = ADeviation.NominalUVW.Y;
                AZ = ADeviation.NominalUVW.Z;
                AStatus = ADeviation.Status;
                return CommonResult.NoError;
            }
            AX = Double.NaN;
            AY = Double.NaN;
            AZ = Double.NaN;
            AStatus = StatusMask.Invalid | StatusMask.Invalid;
            return CommonResult.InvalidIndex;
        }
        /// <summary>
        /// Reads _Points directly rather than ResultPoints; both refer to the same array.
        /// </summary>
        public virtual CommonResult GetSpecialDeviations(int AIndex, out double AFN, out double AFNUnfiltered, out double AFUnfiltered, out StatusMask AStatus)
        {
            if (_Points != null && 0 <= AIndex && AIndex < _Points.Length)
            {
                var ADeviation = _Points[AIndex];
                AFN = ADeviation.FN;
                AFNUnfiltered = ADeviation.FN_unfiltered;
                AFUnfiltered = ADeviation.F_unfiltered;
                AStatus = ADeviation.Status;
                return CommonResult.NoError;
            }
            AFN = Double.NaN;
            AFNUnfiltered = Double.NaN;
            AFUnfiltered = Double.NaN;
            AStatus = StatusMask.Invalid | StatusMask.Invalid;
            return CommonResult.InvalidIndex;
        }

        /// <summary>
        /// Returns the working XYZ of the result with its tip radius; unlike the other getters,
        /// this one is not virtual.
        /// </summary>
        public CommonResult GetFilteredPoint(int AIndex, out double AX, out double AY, out double AZ, 
                                     out double ATasterRad, out StatusMask AStatus)
        {
            if (ResultPoints != null && 0 <= AIndex && AIndex < ResultPoints.Count)
            {
                var ADeviation = ResultPoints[AIndex];
                AX = ADeviation.XYZ.X;
                AY = ADeviation.XYZ.Y;
                AZ = ADeviation.XYZ.Z;
                AStatus = ADeviation.Status;
                ATasterRad = ADeviation.TasterRadius;
                return CommonResult.NoError;
            }
            AX = Double.NaN;
            AY = Double.NaN;
            AZ = Double.NaN;
            AStatus = StatusMask.Invalid | StatusMask.Invalid;
            ATasterRad = Double.NaN;
            return CommonResult.InvalidIndex;
        }
        /// <summary>
        /// Subclasses implement how measured points become result points under the given
        /// transformation.
        /// </summary>
        public abstract void CopyPoints(ITransformation ATransformation);

        /// <summary>
        /// Subclasses implement the filtering and report the outcome as a TErrorInfo.
        /// </summary>
        public abstract TErrorInfo FilterPoints(double ARadiusbase, double ABetabase);
    }
}
