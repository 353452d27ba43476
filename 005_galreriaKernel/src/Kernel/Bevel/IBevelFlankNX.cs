using System;
using System.Runtime.InteropServices;
using MSXML2;


namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Bevel
{
    #region Forward, IDiscreteBevelFlankResultsNX

    /// <summary>
    /// COM interface based on IUnknown. COM clients bind to the GUID and to the method order, so
    /// neither may change.
    /// </summary>
    [
        Guid("2091E2F3-514A-4C6C-8A92-A882DEC19099"),
        InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown),
        TypeLibType(TypeLibTypeFlags.FOleAutomation)
    ]
    public interface IDiscreteBevelFlankResultsNX
    {
        /// <summary>
        /// Both methods return an int status and deliver their data through out parameters.
        /// </summary>
        int GetDimensions(out int AM, out int AN);
        int GetResult(int AM, int AN, out double AU, out double AV, out double AF);
    }

    #endregion Forward, IDiscreteBevelFlankResultsNX

    /// <summary>
    /// The numeric values are fixed because they are exchanged as int.
    /// </summary>
    public enum TBevelFlankForm : int
    {
        bevUndefined = 0,
        bevStraight = 1,
        bevHelixContinous = 2,
        bevArc = 3,
        bevEpicycloid = 4,
        bevInvolute = 5
    };

    public enum BevelFlankMode
    {
        /// <summary>
        /// Fit every flank individual.
        /// </summary>
        Fit_Each_M_0,
        /// <summary>
        /// Just fit the first one, copy the result to any other flank.
        /// Use this if there is only one magnet for the whole process.
        /// </summary>
        Fit_One_M_1,
        /// <summary>
        /// Process all flanks, count the occurances of a element and fit the first occurance.
        /// Use this if there is one magnet per profile and/or flank type.
        /// </summary>
        Fit_First_M_2,
    }

    /// <summary>
    /// Flag values are single bits that combine with OR. False is the empty set.
    /// </summary>
    [Flags]
    public enum BevelEvaluationMask : int
    {
        False = 0,
        Offset = 0x1,
        LeadCircle = 0x2,
        ZOffset = 0x4,
        Center = 0x8,
        SecondEvaluation = 0x10,
        BaseCone = 0x20,
        Rotation = 0x40,
        NominalPointMask = 0x80, // Spiral Angle oder Crown Height
        NominalPointWeight = 0x100, // Gewichtung des Soll-Höhenlinie
        NominalPointSynthetic = 0x200, // Synthetischen Sollstreifen verwenden, in der Regel nicht gesetzt
        Tooththickness = 0x400,
        ArcParameter = 0x800,
        OctoidBase = 0x1000,
        PolynomBase = 0x2000,
        ConeCorrection = 0x4000,
        ReferencePoint = 0x8000,
        FlankModification = 0x10000, // Flankenmodifikation der Sollflanke verwenden
        LastEvaluation = 0x20000, // letzter Durchlauf der Optimierung
        NominalFailure = 0x40000, // Sollflanke nicht berechenbar
    }
}
