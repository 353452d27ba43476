/*
 * Base for workpiece objects that own a list of measuring points and extra values per point-info
 * name. Points arrive one at a time through AddPoint or as a whole list through AddPoints. They
 * are read through MeasuringPoints, which turns the growing buffer into the published read-only
 * list. After the basic evaluation, DoBasicEvaluationFinalize writes the distinct probe diameters
 * and the points into the results element, and the IMeasuringPointsNX and IReadMeasuringPointsNX
 * members map onto these methods.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    public abstract class TCommonRootPointsObject : TCommonRootTransformationObject, IMeasuringPointsNX, IReadMeasuringPointsNX, IGetMeasuringPoints, IMeasuringPoints, ISetMeasuringPointInfo
    {
        // for better performance
        // the baseobject manages this list
        // but in this case we have to control it ourselfs
        private List<TMeasuringPoint> _InMeasuringPoints;

        /// <summary>
        /// Published read-only list. After each call at most one of this field and
        /// _InMeasuringPoints is set: AddPoint moves data into the buffer and clears this field,
        /// and the MeasuringPoints getter moves the buffer here.
        /// </summary>
        private IReadOnlyList<TMeasuringPoint> _OutMeasuringPoints;
        public PointAcquisitionCharakteristic Charakteristic
        {
            get;
            set;
        }
        /// <summary>
        /// Lists of extra values per point-info name, appended in the order AddPointInfo is called.
        /// </summary>
        private Dictionary<String, List<double>> _PointInfosCache = new Dictionary<string, List<double>>();
        protected TCommonRootPointsObject(TCommonRootWorkpiece AWorkpiece, TObjectManager<TCommonRootObject> AObjectManager, String AName)
            : base(AWorkpiece, AObjectManager, AName)
        {
            this._InMeasuringPoints = null;
            this._OutMeasuringPoints = null;
            Charakteristic = PointAcquisitionCharakteristic.Scanning;
        }
        protected TCommonRootPointsObject(TCommonRootPointsObject ASourceObject)
            : base(ASourceObject)
        {
            this._InMeasuringPoints = null;
            // Starts from the source's published points, shared rather than copied; AddPoint
            // copies them into a new buffer, so the source's list stays unchanged.
            this._OutMeasuringPoints = ASourceObject.MeasuringPoints;
            this.Charakteristic = PointAcquisitionCharakteristic.Scanning;
        }
        protected bool AddPoint(TMeasuringPoint APoint)
        {
            // Rejects a null point or one with NaN coordinates or a NaN probe radius. The first
            // add after the points were published copies them into a new buffer, so a list
            // returned earlier by MeasuringPoints keeps its contents. Each accepted point clears
            // the point transformation status.
            if (APoint?.XYZ.IsNaN != false || APoint.TasterRadius.IsNaN())
                return false;
            if (this._InMeasuringPoints == null)
            {
                this._InMeasuringPoints = new List<TMeasuringPoint>(256);
                if ((this._OutMeasuringPoints?.Count ?? 0) > 0)
                    this._InMeasuringPoints.AddRange(this._OutMeasuringPoints);
            }
            this._InMeasuringPoints.Add(APoint);
            this._OutMeasuringPoints = null;
            this.PointTransformationStatus = PointTransformationSteps.None;
            return true;
        }
        /// <summary>
        /// Writes the distinct probe diameters, each twice a point's probe radius formatted with
        /// invariant culture, in first-seen order; for example, radii 0.5, 0.5 and 1 give diameters
        /// "1" and "2". With no points it returns before removing the old probe_diameters elements.
        /// </summary>
        protected void DoDetermineProbeDiameter()
        {
            Int32 lCount = this.MeasuringPoints.Count;
            if (lCount == 0)
                return;
            // Removes every existing probe_diameters element, repeating until no more are deleted.
            do { } while (this.ResultsNode.DeleteNode("probe_diameters"));

            List<string> lDiametersStore = new List<string>();
            for (int i = 0; i < lCount; i++)
            {
                string lRadiant = (this.MeasuringPoints[i].TasterRadius * 2.0)
                    .ToString(CultureInfo.InvariantCulture);
                if (!lDiametersStore.Contains(lRadiant))
                    lDiametersStore.Add(lRadiant);
            }

            MSXML2.IXMLDOMNode lProbeDiametersNode = this.ResultsNode.AddElement("probe_diameters");
            foreach (var item in lDiametersStore)
                lProbeDiametersNode.AddElement("probe_diameter").SetValue(item);
        }
        protected override WorkpieceResult DoBasicEvaluationFinalize(WorkpieceResult APreviousBasicEvaluationResult)
        {
            DoDetermineProbeDiameter();
            // All point coordinates are written only if the system features contain
            // contains_measuring_points or contains_all_points; the previous result is returned
            // unchanged, so these elements are written even when the basic evaluation failed.
            Boolean lStorePoints = this.Workpiece.DataStore.GetNode("gear_data_interface_format/system/features/feature[(@title='contains_measuring_points') or (@title='contains_all_points')]") != null;
            DoStorePoints(lStorePoints);
            return APreviousBasicEvaluationResult;
        }
        protected virtual void DoStorePoints(Boolean AStoreAllPoints)
        {
            // Always writes one measuring_points element with the point count; point children with
            // x, y, z, rT and status are added only when AStoreAllPoints is set.
            do { } while (this.ResultsNode.DeleteNode("measuring_points"));
            IReadOnlyList<TMeasuringPoint> lPoints = this.MeasuringPoints;
            MSXML2.IXMLDOMNode lPointsNode = this.ResultsNode.AddElement("measuring_points")
                .SetAttributeValue("pointscount", lPoints.Count);
            if (AStoreAllPoints)
            {
                Int32 lCount = lPoints.Count;
                for (Int32 i = 0; i < lCount; i++)
                {
                    MSXML2.IXMLDOMElement lPointNode = lPointsNode.AddElement("point");
                    lPointNode.SetAttributeValue("x", lPoints[i].XYZ.X, false);
                    lPointNode.SetAttributeValue("y", lPoints[i].XYZ.Y, false);
                    lPointNode.SetAttributeValue("z", lPoints[i].XYZ.Z, false);
                    lPointNode.SetAttributeValue("rT", lPoints[i].TasterRadius, false);
                    lPointNode.SetAttributeValue("status", lPoints[i].Status.ToString());
                }
            }
        }
        #region IMeasuringPointsNX 

        PointAcquisitionCharakteristic IMeasuringPointsNX.Charakteristic
        {
            get { return this.Charakteristic; }
            set { this.Charakteristic = value; }
        }
        /// <summary>
        /// fügt neue Punkte zum TMeasuringPoint hinzu.
        /// Erste aufgerufen mit AddPoint werden die von Charakteristic übernommenen
        /// Messpunkte gelöscht. AddPoint verändert Charakteristic.
        /// </summary>
        CommonResult IMeasuringPointsNX.AddPoint(double AX, double AY, double AZ, double ATasterRad, StatusMask AStatus)
        {
            // Points that AddPoint rejects, such as ones with NaN coordinates, become
            // GeneralError.
            return this.AddPoint(new TMeasuringPoint(AX, AY, AZ, ATasterRad, AStatus)) == true ?
                CommonResult.NoError : CommonResult.GeneralError;
        }
        void IMeasuringPointsNX.ClearPoints()
        {
            // Empties the buffer and drops the published list, so the next read of MeasuringPoints
            // yields an empty list.
            this._InMeasuringPoints?.Clear();
            this._OutMeasuringPoints = null;
        }
        #endregion
        /// <summary>
        /// for internal use only
        /// </summary>
        public Int32 AddPoints(IReadOnlyList<TMeasuringPoint> AMeasuringPoints)
        {
            // Replaces all points with the given list, kept by reference, and resets the whole
            // evaluation; a null or empty list changes nothing and returns 0.
            if ((AMeasuringPoints?.Count ?? 0) > 0)
            {
                // forget creation of articial measuring points
                this._InMeasuringPoints = null;
                this._OutMeasuringPoints = AMeasuringPoints;
                DoResetEvaluation(ResetEvaluation.Full);
                return AMeasuringPoints.Count;
            }
            return 0;
        }
        #region IReadMeasuringPointsNX 

        PointAcquisitionCharakteristic IReadMeasuringPointsNX.Charakteristic
        {
            get { return Charakteristic; }
        }
        int IReadMeasuringPointsNX.Count
        {
            get { return this.MeasuringPoints.Count; }
        }
        CommonResult IReadMeasuringPointsNX.GetPoint(
            int AIndex,
            out double AX, out double AY, out double AZ,
            out double ATasterRad,
            out StatusMask AStatus)
        {
            // Reading the count goes through MeasuringPoints, which publishes any buffered points;
            // an out-of-range index yields NaN values, FullInvalid and InvalidIndex.
            if (AIndex < 0 || AIndex >= this.MeasuringPoints.Count)
            {
                AX = AY = AZ = ATasterRad = double.NaN;
                AStatus = StatusMask.FullInvalid;
                return CommonResult.InvalidIndex;
            }
            TMeasuringPoint lPoint = this.MeasuringPoints[AIndex];
            AX = lPoint.XYZ[0];
            AY = lPoint.XYZ[1];
            AZ = lPoint.XYZ[2];
            ATasterRad = lPoint.TasterRadius;
            AStatus = lPoint.Status;
            return CommonResult.NoError;
        }
        #endregion
        /// <summary>
        /// for internal use only
        /// </summary>
        public IReadOnlyList<TMeasuringPoint> MeasuringPoints
        {
            get
            {
                // Hands the buffer over as the published list and clears the buffer, so later
                // AddPoint calls start a new buffer; with no points at all an empty list is
                // published.
                if (this._OutMeasuringPoints != null)
                    return this._OutMeasuringPoints;
                this._OutMeasuringPoints = this._InMeasuringPoints ?? new List<TMeasuringPoint>(0);
                this._InMeasuringPoints = null;
                return this._OutMeasuringPoints;
            }
        }
        public IReadOnlyDictionary<String, List<double>> PointInfosCache
        {
            get { return this._PointInfosCache; }
        }
        public IEnumerable<String> Names
        {
            get { return this.PointInfosCache.Keys; }
        }
        public CommonResult AddPointInfo(String AName, double AValue)
        {
            // A null or empty name is rejected, and a new name starts its own list.
            if (String.IsNullOrEmpty(AName))
                return CommonResult.InvalidIndex;
            List<double> lPointInfos;
            if (!this._PointInfosCache.TryGetValue(AName, out lPointInfos))
            {
                lPointInfos = new List<double>(256);
                this._PointInfosCache.Add(AName, lPointInfos);
            }
            lPointInfos.Add(AValue);
            return CommonResult.NoError;
        }
        /// <summary>
        /// for internal use only
        /// </summary>
        public IReadOnlyList<double> GetPointsInfos(String AName)
        {
            List<double> lPointInfos;
            // Returns the live list for the name, or null when the name was never added; a null
            // name makes the dictionary throw.
            if (this.PointInfosCache.TryGetValue(AName, out lPointInfos))
                return lPointInfos;
            return null;
        }
    }
}
