using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    // ========================================================================
    // Documentation RotordefinitionPlane
    // ========================================================================
    /// <summary>
    /// Position of the spline shape on the rotor
    /// </summary>
    [Guid("3A95BE38-134A-4239-9304-4C139EA17CF9")]
    [ComVisible(true)]
    public enum RotordefinitionPlane : uint
    {
        /// <summary>
        /// Transverse plane
        /// </summary>
        Transverse = 0,
        /// <summary>
        /// Axial plane
        /// </summary>
        Axial = 1,
        /// <summary>
        /// Normal plane
        /// </summary>
        Normal = 2
    }

    // ========================================================================
    // Documentation IOutlineNX
    // provides data from profile outlines
    // ========================================================================
    /// <summary>
    /// Provides data from spline shape line profiles
    /// </summary>
    [Guid("1F10F87D-5618-4FD3-A31E-7E48DE670CEF")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [TypeLibType(TypeLibTypeFlags.FOleAutomation)]
    public interface IOutlineNX
    {
        // ======================== getter ===============================
        /// <summary>
        /// Number of points of meassured profiles
        /// </summary>
        int Count { get; }
        /// <summary>
        /// Number of pioints of meassured tooth outline flank
        /// </summary>
        int EdgePointCount { get; }
        /// <summary>
        /// Length in mm of measured tooth profile
        /// </summary>
        double Length { get; }
        /// <summary>
        /// Number of teeth this profile belongs to
        /// </summary>
        int Teeth { get; }
        /// <summary>
        /// Meassurement section of tooth (transverse, normal, axial)
        /// </summary>
        [ComAliasName("WorkpieceNX.RotordefinitionPlane")]
        RotordefinitionPlane Type { get; }

        // ======================== methods ===============================
        /// <summary>
        /// Gets parameter of one tooth profile point
        /// </summary>
        /// <param name="AIndex">> Index of point to query</param>
        /// <param name="AT">Parameter of point</param>
        /// <returns>AKCommonResult - see <see cref="CommonResult"/> for details</returns>
        int GetEdgePoint(int AIndex, out double AT);

        /// <summary>
        /// Get the surface normal of one tooth profile point
        /// </summary>
        /// <param name="AT">Parameter of tooth outline (via GetEdgePoint) to obtain normal</param>
        /// <param name="AV">Parameter of tooth (middle of tooth is at V = 0.0, valid range: -0.5 .. 0.5)</param>
        /// <param name="ATooth">Tooth index from 1 to Teeth. 1 is at 0 rad</param>
        /// <param name="AX">X component of normal</param>
        /// <param name="AY">Y component of normal</param>
        /// <param name="AZ">Z component of normal</param>
        void GetNormal(System.Double AT, System.Double AV, System.Int32 ATooth, out
            System.Double AX, out System.Double AY, out System.Double AZ);

        /// <summary>
        /// Gets profile angle at given radius
        /// </summary>
        /// <param name="ARadius"> Radius to get the angle of</param>
        /// <param name="AFlankDirection">Flank direction to get the profile angle of</param>
        /// <param name="AParameter">Resulting parameter</param>
        /// <returns>AKCommonResult - see CommonResult_e for details</returns>
        int GetParameterAtRadius(System.Double ARadius, Int32 AFlankDirection, out Double AParameter);

        /// <summary>
        /// Get the three point coordinates of the given tooth at parameter t and v
        /// </summary>
        /// <param name="AT">Parameter of tooth outline (via GetEdgePoint) to obtain normal</param>
        /// <param name="AV">Parameter of tooth (middle of tooth is at V = 0.0, valid range: -0.5 .. 0.5)</param>
        /// <param name="ATooth">Tooth index from 1 to Teeth. 1 is at 0 rad</param>
        /// <param name="AX">X component of normal</param>
        /// <param name="AY">Y component of normal</param>
        /// <param name="AZ">Z component of normal</param>
        void GetPoint(System.Double AT, System.Double AV, Int32 ATooth, out Double AX, out Double AY, out Double AZ);
        
        /// <summary>
        /// Get the upper and lower tolerance at given (corrected) parameter t of the tooth outline.
        /// </summary>
        /// <param name="AT">Parameter of tooth outline (via GetEdgePoint) to obtain the tolerance</param>
        /// <param name="AUpperTolerance">Upper tolerance at parameter AT</param>
        /// <param name="ALowerTolerance">Lower tolerance at parameter AT</param>
        void GetTolerance(System.Double AT, out Double AUpperTolerance, out Double ALowerTolerance);
        }
}
