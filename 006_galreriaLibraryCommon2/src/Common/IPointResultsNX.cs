using System;
using System.Runtime.InteropServices;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    // ========================================================================
    // Documentation IPointResultsNX
    // provides point informations of single points
    // ========================================================================
    /// <summary>
    /// Provides point informations of single points
    /// </summary>
    [Guid("82C28E79-0FAD-4BF2-93A3-BCAB6DA5B34D")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [TypeLibType(TypeLibTypeFlags.FOleAutomation)]
    public interface IPointResultsNX
    {
        // ======================== getter ===============================
        /// <summary>
        /// Total count point informations
        /// </summary>
        int Count { get; }

        // ======================== methods ===============================
        /// <summary>
        /// Gets point meassurements by index
        /// </summary>
        /// <param name="AIndex"> index of point</param>
        /// <param name="AX">point component x </param>
        /// <param name="AY">point component y </param>
        /// <param name="AZ">point component z </param>
        /// <param name="AFx">point analysed value</param>
        /// <param name="AStatus">point state</param>
        /// <returns>AKCommonResult, results could be EOTOutOfIndex, EOTOK</returns>
        CommonResult GetProjectedPoint(int AIndex,
            out double AX, out double AY, out double AZ, out double AFx,
            out StatusMask AStatus);

        /// <summary>
        /// Gets point meassurements by index
        /// </summary>
        /// <param name="AIndex"> index of point</param>
        /// <param name="AX">point component x </param>
        /// <param name="AY">point component y </param>
        /// <param name="AZ">point component z </param>
        /// <param name="ATasterRad">probe radius</param>
        /// <param name="AStatus">additional state</param>
        /// <returns>AKCommonResult, results could be EOTOutOfIndex, EOTOK</returns>
        CommonResult GetOriginalPoint(int AIndex,
            out double AX, out double AY, out double AZ, out double ATasterRad,
            out StatusMask AStatus);


        /// <summary>
        /// Gets transformed point meassurements by index
        /// </summary>
        /// <param name="AIndex"> index of point</param>
        /// <param name="AX">transformed point component x </param>
        /// <param name="AY">transformed point component y </param>
        /// <param name="AZ">transformed point component z </param>
        /// <param name="AStatus">additional state</param>
        /// <returns>AKCommonResult, results could be EOTOutOfIndex, EOTOK</returns>
        CommonResult GetTransformedPoint(int AIndex,
            out double AX, out double AY, out double AZ,
            out StatusMask AStatus);


        /// <summary>
        /// Gets the probecorrected point meassurements by index
        /// </summary>
        /// <param name="AIndex"> index of point</param>
        /// <param name="AX">probe corrected point component x </param>
        /// <param name="AY">probe corrected point component y </param>
        /// <param name="AZ">probe corrected point component z </param>
        /// <param name="AStatus">additional state</param>
        /// <returns>AKCommonResult, results could be EOTOutOfIndex, EOTOK</returns>
        CommonResult GetProbecorrectedPoint(int AIndex,
            out double AX, out double AY, out double AZ,
            out StatusMask AStatus);

        /// <summary>
        /// Gets filtered point meassurements by index
        /// </summary>
        /// <param name="AIndex"> index of point</param>
        /// <param name="AX">point component x </param>
        /// <param name="AY">point component y </param>
        /// <param name="AZ">point component z </param>
        /// <param name="ATasterRad">probe radius</param>
        /// <param name="AStatus">additional state</param>
        /// <returns>AKCommonResult, results could be EOTOutOfIndex, EOTOK</returns>
        CommonResult GetFilteredPoint(int AIndex,
            out double AX, out double AY, out double AZ, out double ATasterRad,
            out StatusMask AStatus);

        /// <summary>
        /// Gets point normal by indes
        /// </summary>
        /// <param name="AIndex"> index of point</param>
        /// <param name="AX">normal component x </param>
        /// <param name="AY">normal component y </param>
        /// <param name="AZ">normal component z </param>
        /// <param name="AStatus">additional state</param>
        /// <returns>AKCommonResult, results could be EOTOutOfIndex, EOTOK</returns>
        CommonResult GetNormal(int AIndex,
            out double AX, out double AY, out double AZ,
            out StatusMask AStatus);

        /// <summary>
        /// Gets special point deviations by index if available
        /// </summary>
        /// <param name="AIndex"> index of point</param>
        /// <param name="AFN">point normal deviation</param>
        /// <param name="AFNUnfiltered">point normal deviation without link to filter</param>
        /// <param name="AFUnfiltered">point deviation without filter</param>
        /// <param name="AStatus">additional state</param>
        /// <returns>AKCommonResult, results could be EOTOutOfIndex, EOTOK</returns>
        CommonResult GetSpecialDeviations(int AIndex,
            out double AFN,
            out double AFNUnfiltered,
            out double AFUnfiltered,
            out StatusMask AStatus);
    }
}
