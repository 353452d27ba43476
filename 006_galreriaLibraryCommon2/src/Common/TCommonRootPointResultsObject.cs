using MSXML2;
using System;
using System.Collections.Generic;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    /// <summary>
    /// abstract root class for all point result objects.
    /// </summary>
    /// <typeparam name="PointResultType">type of the points</typeparam>
    public abstract class TCommonRootPointResultsObject<PointResultType>
        : TCommonRootPointsObject, IPointResultsNX 
        , IPointResultsCache<PointResultType> 
        where PointResultType : IFitPoint
    {
        /// <summary>
        /// storage area for all point results.
        /// </summary>
        protected PointResultType[] _Points;

        /// <summary>
        /// storage area for all point results, without filtering.
        /// </summary>
        protected List<PointResultType> _PreEvaluatedPointResults;

        /// <summary>
        /// access to the point results, see <see cref="PointResultType"/>
        /// </summary>
        public IReadOnlyList<PointResultType> Points
        {
            // Array.AsReadOnly wraps the array, so entries cannot be assigned through this
            // property. It is null, not an empty list, while no points have been stored.
            get
            {
                if (_Points != null)
                    return Array.AsReadOnly(_Points);
                return null;
            }
        }

        /// <summary>
        /// access to the direction of the deviation.
        /// </summary>
        public TDeviationDirection DeviationDirection { get; protected set; }

        /// <summary>
        /// constructor.
        /// </summary>
        /// <param name="AWorkpiece">the parent <see cref="TCommonRootWorkpiece"/> object</param>
        /// <param name="AObjectManager">the <see cref="TCommonRootObject.TObjectManager{TCommonRootObject}"/> object, owning all objects</param>
        /// <param name="AName">object name for debugging</param>
        protected TCommonRootPointResultsObject(TCommonRootWorkpiece AWorkpiece, TObjectManager<TCommonRootObject> AObjectManager, string AName)
            : base(AWorkpiece, AObjectManager, AName)
        {
            // The points stay null until a derived class stores them. Until then Count reports 0
            // and every point getter returns InvalidIndex.
            _Points = null;
        }

        /// <summary>
        /// copy constructor.
        /// </summary>
        /// <param name="ASourceObject">the source object</param>
        protected TCommonRootPointResultsObject(TCommonRootPointResultsObject<PointResultType> ASourceObject)
            : base(ASourceObject)
        {
            // The copy does not take over the source's points. It starts empty, like an object
            // built by the other constructor.
            _Points = null;
        }

        /// <summary>
        /// get reported point count.
        /// </summary>
        public virtual int Count
        {
            get
            {
                // Null storage counts as zero points, so Count can be read before any evaluation
                // has run.
                return (_Points == null) ? 0 : _Points.Length;
            }
        }

        /// <summary>
        /// get filtered point and quality value.
        /// </summary>
        /// <param name="AIndex">index starting with zero</param>
        /// <param name="AX">the x-value of the point</param>
        /// <param name="AY">the y-value of the point</param>
        /// <param name="AZ">the z-value of the point</param>
        /// <param name="AFx">the quality value at this point</param>
        /// <param name="AStatus"><see cref="StatusMask"/> </param>
        public virtual CommonResult GetProjectedPoint(int AIndex, out double AX, out double AY, out double AZ, out double AFx, out StatusMask AStatus)
        {
            // One guard covers null storage and both index bounds. On failure every output is NaN,
            // the status is StatusMask.FullInvalid and the result is InvalidIndex, so callers can
            // test either the return code or the values. The other point getters keep the same
            // rule.
            if ((_Points != null) && (0 <= AIndex) && (AIndex < _Points.Length))
            {
                PointResultType lPoint = _Points[AIndex];
                // The position reported here is the nominal one, paired with the quality value F.
                AX = lPoint.NominalXYZ.X;
                AY = lPoint.NominalXYZ.Y;
                AZ = lPoint.NominalXYZ.Z;
                AFx = lPoint.F;
                AStatus = lPoint.Status;
                return CommonResult.NoError;
            }
            else
            {
                AX = double.NaN;
                AY = double.NaN;
                AZ = double.NaN;
                AFx = double.NaN;
                AStatus = StatusMask.FullInvalid;
                return CommonResult.InvalidIndex;
            }
        }

        /// <summary>
        /// provide read access to original point after some optional evaluation steps.
        /// </summary>
        /// <param name="AIndex">index starting with zero</param>
        /// <param name="AX">the x-value of the point</param>
        /// <param name="AY">the y-value of the point</param>
        /// <param name="AZ">the z-value of the point</param>
        /// <param name="ATasterRad">current active probe radius</param>
        /// <param name="AStatus"><see cref="StatusMask"/> </param>
        public virtual CommonResult GetOriginalPoint(int AIndex, out double AX, out double AY, out double AZ, out double ATasterRad, out StatusMask AStatus)
        {
            if ((_Points != null) && (0 <= AIndex) && (AIndex < _Points.Length))
            {
                PointResultType lPoint = _Points[AIndex];
                // The original coordinates are paired with the probe radius stored for this point.
                AX = lPoint.OriginalXYZ.X;
                AY = lPoint.OriginalXYZ.Y;
                AZ = lPoint.OriginalXYZ.Z;
                ATasterRad = lPoint.TasterRadius;
                AStatus = lPoint.Status;
                return CommonResult.NoError;
            }
            else
            {
                AX = double.NaN;
                AY = double.NaN;
                AZ = double.NaN;
                ATasterRad = double.NaN;
                AStatus = StatusMask.FullInvalid;
                return CommonResult.InvalidIndex;
            }
        }

        /// <summary>
        /// provide read access to transformed point after some optional evaluation steps.
        /// </summary>
        /// <param name="AIndex">index starting with zero</param>
        /// <param name="AX">the x-value of the point</param>
        /// <param name="AY">the y-value of the point</param>
        /// <param name="AZ">the z-value of the point</param>
        /// <param name="AStatus"><see cref="StatusMask"/> </param>
        public virtual CommonResult GetTransformedPoint(int AIndex, out double AX, out double AY, out double AZ, out StatusMask AStatus)
        {
            if ((_Points != null) && (0 <= AIndex) && (AIndex < _Points.Length))
            {
                PointResultType lPoint = _Points[AIndex];
                AX = lPoint.TransformedXYZ.X;
                AY = lPoint.TransformedXYZ.Y;
                AZ = lPoint.TransformedXYZ.Z;
                AStatus = lPoint.Status;
                return CommonResult.NoError;
            }
            else
            {
                AX = double.NaN;
                AY = double.NaN;
                AZ = double.NaN;
                AStatus = StatusMask.FullInvalid;
                return CommonResult.InvalidIndex;
            }
        }

        /// <summary>
        /// provide read access to filtered point.
        /// </summary>
        /// <param name="AIndex">index starting with zero</param>
        /// <param name="AX">the x-value of the point</param>
        /// <param name="AY">the y-value of the point</param>
        /// <param name="AZ">the z-value of the point</param>
        /// <param name="ATasterRad">current active probe radius</param>
        /// <param name="AStatus"><see cref="StatusMask"/> </param>
        public CommonResult GetFilteredPoint(int AIndex, out double AX, out double AY, out double AZ, out double ATasterRad, out StatusMask AStatus)
        {
            if ((_Points != null) && (0 <= AIndex) && (AIndex < _Points.Length))
            {
                PointResultType lPoint = _Points[AIndex];
                // XYZ is the filtered position. It is distinct from OriginalXYZ, TransformedXYZ
                // and NominalXYZ.
                AX = lPoint.XYZ.X;
                AY = lPoint.XYZ.Y;
                AZ = lPoint.XYZ.Z;
                ATasterRad = lPoint.TasterRadius;
                AStatus = lPoint.Status;
                return CommonResult.NoError;
            }
            else
            {
                AX = double.NaN;
                AY = double.NaN;
                AZ = double.NaN;
                ATasterRad = double.NaN;
                AStatus = StatusMask.FullInvalid;
                return CommonResult.InvalidIndex;
            }
        }

        /// <summary>
        /// provide read access to probe-corrected point.
        /// </summary>
        /// <param name="AIndex">index starting with zero</param>
        /// <param name="AX">the x-value of the point</param>
        /// <param name="AY">the y-value of the point</param>
        /// <param name="AZ">the z-value of the point</param>
        /// <param name="AStatus"><see cref="StatusMask"/> </param>
        public virtual CommonResult GetProbecorrectedPoint(int AIndex, out double AX, out double AY, out double AZ, out StatusMask AStatus)
        {
            if ((_Points != null) && (0 <= AIndex) && (AIndex < _Points.Length))
            {
                PointResultType lPoint = _Points[AIndex];
                // The nominal point is shifted along its nominal normal by the normal deviation
                // FN. Example: nominal (10, 0, 0), normal (1, 0, 0) and FN 0.02 give (10.02, 0,
                // 0). The shift equals FN in length only when NominalUVW has unit length.
                AX = lPoint.NominalXYZ.X + lPoint.FN * lPoint.NominalUVW.X;
                AY = lPoint.NominalXYZ.Y + lPoint.FN * lPoint.NominalUVW.Y;
                AZ = lPoint.NominalXYZ.Z + lPoint.FN * lPoint.NominalUVW.Z;
                AStatus = lPoint.Status;
                return CommonResult.NoError;
            }
            else
            {
                AX = double.NaN;
                AY = double.NaN;
                AZ = double.NaN;
                AStatus = StatusMask.FullInvalid;
                return CommonResult.InvalidIndex;
            }
        }

        /// <summary>
        /// get original point and surface normal, lying on the specification.
        /// </summary>
        /// <param name="AIndex">index starting with zero</param>
        /// <param name="AX">the x-value of the point</param>
        /// <param name="AY">the y-value of the point</param>
        /// <param name="AZ">the z-value of the point</param>
        /// <param name="AStatus"><see cref="StatusMask"/> </param>
        public virtual CommonResult GetNormal(int AIndex, out double AX, out double AY, out double AZ, out StatusMask AStatus)
        {
            if ((_Points != null) && (0 <= AIndex) && (AIndex < _Points.Length))
            {
                PointResultType lPoint = _Points[AIndex];
                // Only the components of the nominal normal vector are written here. No point
                // coordinates are returned.
                AX = lPoint.NominalUVW.X;
                AY = lPoint.NominalUVW.Y;
                AZ = lPoint.NominalUVW.Z;
                AStatus = lPoint.Status;
                return CommonResult.NoError;
            }
            else
            {
                AX = double.NaN;
                AY = double.NaN;
                AZ = double.NaN;
                AStatus = StatusMask.FullInvalid;
                return CommonResult.InvalidIndex;
            }
        }

        /// <summary>
        /// get some special fit deviation values.
        /// </summary>
        /// <param name="AIndex">index starting with zero</param>
        /// <param name="AFN">the normal quality value</param>
        /// <param name="AFNUnfiltered">the normal quality value without filtering</param>
        /// <param name="AFUnfiltered">the quality value without filtering</param>
        /// <param name="AStatus"><see cref="StatusMask"/> </param>
        public virtual CommonResult GetSpecialDeviations(int AIndex, out double AFN, out double AFNUnfiltered, out double AFUnfiltered, out StatusMask AStatus)
        {
            if ((_Points != null) && (0 <= AIndex) && (AIndex < _Points.Length))
            {
                PointResultType lPoint = _Points[AIndex];
                // The filtered FN is returned together with the unfiltered FN and F of the same
                // point.
                AFN = lPoint.FN;
                AFNUnfiltered = lPoint.FN_unfiltered;
                AFUnfiltered = lPoint.F_unfiltered;
                AStatus = lPoint.Status;
                return CommonResult.NoError;
            }
            else
            {
                AFN = double.NaN;
                AFNUnfiltered = double.NaN;
                AFUnfiltered = double.NaN;
                AStatus = StatusMask.FullInvalid;
                return CommonResult.InvalidIndex;
            }
        }

        /// <summary>
        /// create a new, empty cache for the point results without filtering.
        /// </summary>
        /// <returns>the new cache</returns>
        public IList<PointResultType> CreatePreEvaluatedPointResultsCache()
        {
            // Each call replaces the stored cache with a new empty list. A list returned by an
            // earlier call is no longer the one held in _PreEvaluatedPointResults.
            _PreEvaluatedPointResults = new List<PointResultType>();
            return _PreEvaluatedPointResults;
        }

        /// <summary>
        /// Afer calling the common evaluation code a common error analysis is made.
        /// </summary>
        /// <typeparam name="RangeDefinition">type of the range definitions</typeparam>
        /// <param name="ARangeDefinitions">range definition list</param>
        /// <returns>calculation result</returns>
        protected WorkpieceResult HandleError<RangeDefinition>(TRangeDefinitions<RangeDefinition> ARangeDefinitions) where RangeDefinition : TRangeSwatch
        {
            // An empty range list is tested first, so it is reported as missing rather than
            // invalid. Both checks return InvalidEvaluationInformation and differ only in message
            // and identifier. When Parent is null, a null node and logger are passed on.
            if (ARangeDefinitions.Ranges.Count == 0)
                return DOMDatastore.SetErrorInfo(
                    Parent?.ResultsNode
                    , Parent?.Logger
                    , "missing evaluation_ranges"
                    , "{68C03730-9F93-4556-82F9-C6C75D6277B4}"
                    , WorkpieceResult.InvalidEvaluationInformation
                );
            // Any non-null InvalidRanges value is treated as an error here, whatever it contains.
            if (ARangeDefinitions.InvalidRanges != null)
            {
                return DOMDatastore.SetErrorInfo<WorkpieceResult>(
                    Parent?.ResultsNode
                    , Parent?.Logger
                    , "invalid evaluation_range"
                    , "{4BE96F1F-3FDD-45EB-B087-68A59390B9D7}"
                    , WorkpieceResult.InvalidEvaluationInformation
                );
            }
            return WorkpieceResult.NoError;
        }
    }
}
