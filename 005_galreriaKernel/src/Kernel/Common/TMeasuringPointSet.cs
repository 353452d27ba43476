/*
 * List-backed point source for IReadMeasuringPointsNX consumers. Points are appended with AddPoint
 * and read back by index, and both constructors fix the acquisition characteristic to Scanning.
 */
using System.Collections.Generic;
using Zenlelio.DortaRa.InvoluteNX.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Common
{
	public class TMeasuringPointSet : IReadMeasuringPointsNX
	{
		private readonly List<TMeasuringPoint> _MeasuringPoints;

		private readonly PointAcquisitionCharakteristic _Charakteristic;

		public TMeasuringPointSet()
		{
			this._MeasuringPoints = new List<TMeasuringPoint>();
			this._Charakteristic = PointAcquisitionCharakteristic.Scanning;
		}

		public TMeasuringPointSet(IReadOnlyList<TMeasuringPoint> AMeasuringPoints)
		{
			// The given points are copied into a new list, so later additions to or removals from
			// the caller's list are not seen here.
			this._MeasuringPoints = new List<TMeasuringPoint>(AMeasuringPoints);
			this._Charakteristic = PointAcquisitionCharakteristic.Scanning;
		}

		public void AddPoint(TMeasuringPoint AMeasuringPoint)
		{
			this._MeasuringPoints.Add(AMeasuringPoint);
		}

		public PointAcquisitionCharakteristic Charakteristic => this._Charakteristic;

		public int Count => this._MeasuringPoints.Count;

		/// <summary>
		/// Returns the coordinates, taster radius and status of the point at AIndex with NoError.
		/// An index below zero, or at or beyond Count, yields NaN values, Invalid status and
		/// GeneralError instead of throwing.
		/// </summary>
		public CommonResult GetPoint(int AIndex, out double AX, out double AY, out double AZ, out double ATasterRad, out StatusMask AStatus)
		{
			if (AIndex < 0 || this._MeasuringPoints.Count <= AIndex)
			{
				AX = double.NaN;
				AY = double.NaN;
				AZ = double.NaN;
				ATasterRad = double.NaN;
				AStatus = StatusMask.Invalid;
				return CommonResult.GeneralError;
			}
			AX = this._MeasuringPoints[AIndex].XYZ.X;
			AY = this._MeasuringPoints[AIndex].XYZ.Y;
			AZ = this._MeasuringPoints[AIndex].XYZ.Z;
			ATasterRad = this._MeasuringPoints[AIndex].TasterRadius;
			AStatus = this._MeasuringPoints[AIndex].Status;
			return CommonResult.NoError;
		}
	}
}
