using System;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    // ========================================================================
    // Documentation RotorEvaluationMask
    // special information for evaluation part
    // ========================================================================
    /// <summary>
    /// Special information for evaluation part
    /// </summary>
    [Flags]
    public enum RotorEvaluationMask : int
    {
        /// <summary>
        /// no special flag
        /// </summary>
        False = 0,
        /// <summary>
        /// circle fit option, offset
        /// </summary>
        Offset = (1 << 0),
        /// <summary>
        /// circle fit option, axial modul
        /// </summary>
        AxialModul = (1 << 1),
        /// <summary>
        /// circle fit option, radial offset
        /// </summary>
        RadialOffset = (1 << 2),
        /// <summary>
        /// circle fit option, mid point 
        /// </summary>
        Center = (1 << 3),
        /// <summary>
        /// Activate separate evaluation of second flank
        /// </summary>
        SecondEvaluation = (1 << 4),
        /// <summary>
        /// Overrides NX default behaviour - does not use cylindrical substitution
        /// </summary>
        NoCylindricalPoints = (1 << 5),
        /// <summary>
        /// Internal rotation point is forced to aggregate nominal variance
        /// </summary>
        Rotation = (1 << 6),
        /// <summary>
        /// Overrides incoming nominal point mask
        /// </summary>
        NominalPointMask = (1 << 7),
        /// <summary>
        /// Overrides incoming nominal point weight
        /// </summary>
        NominalPointWeight = (1 << 8),
        /// <summary>
        /// Special handling of synthetic nominal points
        /// </summary>
        NominalPointSynthetic = (1 << 9),
        /// <summary>
        /// Calculate separate quality for tooth thickness
        /// </summary>
        Tooththickness = (1 << 10),

        /// <summary>
        /// Every member owns its own bit (0 to 22), so options combine with | and fit in the int. A
        /// new option needs an unused bit, because a shared bit would make two options impossible
        /// to tell apart. Since False is zero, HasFlag(False) is always true and tells nothing.
        /// </summary>
        IgnoreUserSectionFlags = (1 << 11),
        /// <summary>
        /// fit the lead (axial module) too
        /// </summary>
        FitLead = (1 << 12),
        /// <summary>
        /// filter points lying near each other
        /// </summary>
        FilterNearNeighbours = (1 << 13),
        /// <summary>
        /// filter points at singular normal directions
        /// </summary>
        FilterSingularPoints = (1 << 14),
        /// <summary>
        /// fit of the jaw: region ends are not marked
        /// </summary>
        FitJaw = (1 << 15),
        /// <summary>
        /// align several points at one nominal point
        /// </summary>
        AlignFlankPoint = (1 << 16),
        /// <summary>
        /// fit the rotation about the x axis
        /// </summary>
        VariationXRotation = (1 << 17),
        /// <summary>
        /// fit the rotation about the y axis
        /// </summary>
        VariationYRotation = (1 << 18),
        /// <summary>
        /// fit for the pitch
        /// </summary>
        Pitch = (1 << 19),
        /// <summary>
        /// fit of actual points
        /// </summary>
        Actual = (1 << 20),
        /// <summary>
        /// fit for the teeth counting
        /// </summary>
        CalculateForCounting = (1 << 21),
        /// <summary>
        /// offset and start angle forced by the caller
        /// </summary>
        OffsetAndPhiT_forced = (1 << 22)
    } 
}
