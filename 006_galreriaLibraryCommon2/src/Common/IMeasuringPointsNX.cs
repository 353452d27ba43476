using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    // ========================================================================
    // Documentation PointAcquisitionCharakteristic
    // defines the incoming mode of the provided point data
    // ========================================================================
    /// <summary>
    /// Defines the incoming mode of the provided point data
    /// </summary>
    [Guid("A7FA3D20-37E8-4B99-8D79-8883730C7FFC")]
    [ComVisible(true)]
    public enum PointAcquisitionCharakteristic : uint
    {
        /// <summary>
        /// scanning mode - mass points
        /// </summary>
        Scanning = 0,

        /// <summary>
        /// manual mode - give emphasis on designated points / e.g. start diameter overwriting
        /// </summary>
        Manuell = 1
    }

    // ========================================================================
    // Documentation IReadMeasuringPointsNX
    // provides measurement point-data from outside to a module
    // ========================================================================
    /// <summary>
    /// Provides measurement point-data from outside to a module
    /// </summary>
    [Guid("CA4632F9-6F2C-4B95-887A-E55AA318E0EE")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [TypeLibType(TypeLibTypeFlags.FOleAutomation)]
    public interface IReadMeasuringPointsNX
    {
        // ======================== getter ===============================
        /// <summary>
        /// Characteristic of incoming data
        /// </summary>
        PointAcquisitionCharakteristic Charakteristic { get; }

        /// <summary>
        /// Count of point data
        /// </summary>
        int Count { get; }

        /// <summary>
        /// Provides double representation of point including result of this
        /// </summary>
        /// <param name="AIndex">index of data array</param>
        /// <param name="AX">point component x </param>
        /// <param name="AY">point component y </param>
        /// <param name="AZ">point component z </param>
        /// <param name="ATasterRad">probe radius</param>
        /// <param name="AStatus">additional state</param> 
        /// <returns>AKCommonResult, results could be EOTOutOfIndex, EOTOK</returns>
        CommonResult GetPoint(int AIndex, out double AX, out double AY, out double AZ, out double ATasterRad, out StatusMask AStatus);
    }

    // ========================================================================
    // Documentation IMeasuringPointsNX
    // provides measurement point-data from one module to another
    // ========================================================================
    /// <summary>
    /// Provides measurement point-data from one module to another
    /// </summary>
    [Guid("BDACDE53-419E-4FC1-89EB-82BDE94D040A")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [TypeLibType(TypeLibTypeFlags.FOleAutomation)]
    public interface IMeasuringPointsNX
    {
        // ======================== setter ===============================
        /// <summary>
        /// Characteristic of incoming data
        /// </summary>
        PointAcquisitionCharakteristic Charakteristic { get; set; }

        // ======================== methods ===============================
        /// <summary>
        /// Adds additional point
        /// </summary>
        /// <param name="AX">x-component of value to add</param>
        /// <param name="AY">y-component of value to add</param>
        /// <param name="AZ">z-component of value to add</param>
        /// <param name="ATasterRad">probe radius</param>
        /// <param name="AStatus">additional state</param>
        /// <returns>AKCommonResult, current result could be: EOTOK</returns>
        CommonResult AddPoint(double AX, double AY, double AZ, double ATasterRad, StatusMask AStatus);

        /// <summary>
        /// Clear all points
        /// </summary>
        void ClearPoints();
    }
    // ========================================================================
    // Documentation StatusMask
    // additional state of point-data
    // ========================================================================
    /// <summary>
    /// Additional information of point value
    /// </summary>
    [Guid("A1BC89EE-8053-4259-BD7A-73DF606A51D5")]
    [ComVisible(true)]
    [Flags]
    public enum StatusMask : uint
    {
        /// <summary>
        /// no additional state
        /// </summary>
        None = 0,
        /// <summary>
        /// invalid point
        /// </summary>
        Invalid = 1 << 0,
        /// <summary>
        /// Outside point of flank range
        /// </summary>
        Outside = 1 << 1,
        /// <summary>
        /// point is in gap for touch
        /// </summary>
        Gap = 1 << 2,
        /// <summary>
        /// point is within flank range
        /// </summary>
        Inside = 1 << 3,
        /// <summary>
        /// Not a referencepoint
        /// </summary>
        NotOnReferenceSegment = 1 << 4,
        /// <summary>
        /// skip point from evaluation
        /// </summary>
        Skip = 1 << 5,
        /// <summary>
        /// Is part of edge point
        /// </summary>
        EdgePoint = 1 << 6,
        /// <summary>
        /// Is part of double touching point
        /// </summary>
        DualContact = 1 << 7,
        /// <summary>
        /// estimated / extrapolated
        /// </summary>
        Estimated = 1 << 8,
        /// <summary>
        /// Is recognized as outlier
        /// </summary>
        Outlier = 1 << 9,
        /// <summary>
        /// internal point has to be filtered
        /// </summary>
        Temp = 1 << 10,
        /// <summary>
        /// additional Outside information
        /// </summary>
        ExtOutside = 1 << 11,
        /// <summary>
        /// internal elimination of outside
        /// </summary>
        ElimOutside = 1 << 18,
        /// <summary>
        /// Within root
        /// </summary>
        TempRoot = 1 << 12,
        /// <summary>
        /// Within tip
        /// </summary>
        TempTip = 1 << 13,
        /// <summary>
        /// Within ignorefit
        /// </summary>
        IgnoreFitMask = 1 << 14,
        /// <summary>
        /// Tolerance not ok, out of tolerance range, negative
        /// </summary>
        TolNotOkNegative = 1 << 15,
        /// <summary>
        /// Tolerance not ok, out of tolerance range, positive
        /// </summary>
        TolNotOkPositive = 1 << 16,
        /// <summary>
        /// point inserted by grid regulation
        /// </summary>
        Gridpoint = 1 << 17,
        /// <summary>
        /// Referencepoint is assigned
        /// </summary>
        Referencepoint = 1 << 19,
        /// <summary>
        /// point is on a left flank
        /// </summary>
        OnLeftFlank = 1 << 20,
        /// <summary>
        /// point is on a right flank
        /// </summary>
        OnRightFlank = 1 << 21,
        /// <summary>
        /// nominal point or normal vector could not be calculated
        /// </summary>
        VectorIsNaN = 1 << 22,
        /// <summary>
        /// foot point calculation failed or left the requested range
        /// </summary>
        CalculationProblems = 1 << 23,
        /// <summary>
        /// foot point lies on a section of changing helix direction
        /// </summary>
        FootPointHelixModDirection = 1 << 25,
        /// <summary>
        /// foot point lies at a nominal point with singular normal direction
        /// </summary>
        SingularNormalDirection = 1 << 26,
        /// <summary>
        /// foot point found by the search over the whole shape, not near the previous point
        /// </summary>
        ShortestPath = 1 << 27,
        /// <summary>
        /// point changed its state too often during the fit
        /// </summary>
        Manipulated = 1 << 28,
        /// <summary>
        /// second point at the same nominal point, corrected by the flank alignment
        /// </summary>
        FitFlankCorrection = 1 << 29,
        /// <summary>
        /// point can not be reached by the probe
        /// </summary>
        Inaccessible = 1 << 30,
        /// <summary>
        /// coordinates already moved from the probe centre onto the surface
        /// </summary>
        VectorTransformed = 1u << 31,
        /// <summary>
        /// Point outside polygon
        /// </summary>
        PermanentInvalid = 1 << 24,
        /// <summary>
        /// Point is permanently invalid and skipped from evaluation
        /// </summary>
        FullInvalid = (StatusMask.Invalid | StatusMask.PermanentInvalid | StatusMask.Skip)
    }

  /// <summary>
  /// Per-point access to a StatusMask. Every bit of the 32-bit StatusMask is already assigned,
  /// including bit 31 (VectorTransformed), so a new flag cannot get a bit of its own. Bits 18
  /// (ElimOutside) and 24 (PermanentInvalid) are declared out of order. Match members by name, not
  /// by declaration position.
  /// </summary>
  public interface IPointStatus
  {
    /// <summary>
    /// Can hold several flags at once. FullInvalid is a combination of Invalid, PermanentInvalid
    /// and Skip. A HasFlag test on FullInvalid is true only when all three bits are set. Testing
    /// for any one of them needs an AND against the mask and a compare with zero.
    /// </summary>
    StatusMask Status { get; }
    /// <summary>
    /// Each of these three methods takes a whole mask, so one call can touch several bits, for
    /// example FullInvalid. VectorTransformed is 1u &lt;&lt; 31. Writing it as 1 &lt;&lt; 31 would
    /// give a negative int that is not a valid uint constant.
    /// </summary>
    void SetFlags(StatusMask AStatusMask);
    void ResetStatus(StatusMask AStatusMask);
    void ClearFlags(StatusMask AStatusMask);
  }
}
