/*
 * Error codes returned by every native tolerance-library call wrapped in this namespace; callers
 * compare a result against Success (0) and pass any other value on. The high bits sort codes into
 * blocks: general (0x0000), tolerance lookups (0x1000), group, feature and value checks (0x2000),
 * out-of-bounds inputs (0x4000) and incorrect inputs (0x8000).
 */
namespace Zenlelio.DortaRa.InvoluteNX.Tolerance
{
  public enum GalreriaToleranceError
  {
    Success = 0x00000000,
    IndexOutOfRange = 0x00000001,
    InvalidParameters = 0x00000002,

    /// <summary>
    /// This block starts at 0x1001, while the 0x2000 block below starts at 0x2000 itself.
    /// </summary>
    ToleranceTypeNotFound = 0x00001001,
    ToleranceNotFound = 0x00001002,
    ToleranceClassNotFound = 0x00001003,

    ToleranceGroupNotFound = 0x00002000,
    ToleranceFeatureNotFound = 0x00002001,
    ValueOutOfToleranceRange = 0x00002002,

    /// <summary>
    /// The low bits match between this block and the Incorrect block for the same input, e.g.
    /// OutOfBoundsTeeth 0x4008 and IncorrectTeeth 0x8008, so the two lists must stay aligned.
    /// </summary>
    OutOfBoundsNominalParameter = 0x00004000,
    OutOfBoundsNormalModule = 0x00004001,
    OutOfBoundsFaceWidth = 0x00004002,
    OutOfBoundsPitchDiameter = 0x00004003,
    OutOfBoundsReferenceDiameter = 0x00004004,
    OutOfBoundsConstruction = 0x00004005,
    OutOfBoundsAllowance = 0x00004006,
    OutOfBoundsAlpha = 0x00004007,
    OutOfBoundsTeeth = 0x00004008,
    OutOfBoundsProcessing = 0x00004009,
    OutOfBoundsHelixAngle = 0x0000400A,
    OutOfBoundsToleranceDiameter = 0x0000400B,
    OutOfBoundsThreads = 0x0000400C,
    OutOfBoundsFit = 0x0000400D,
    OutOfBoundsTipDiameter = 0x0000400E,
    OutOfBoundsRootDiameter = 0x0000400F,
    OutOfBoundsProbeDiameter = 0x00004010,
    OutOfBoundsDiameter = 0x00004011,
    OutOfBoundsPostProcessing = 0x00004012,
    OutOfBoundsAddendumModificationFactor = 0x00004013,

    IncorrectNominalParameter = 0x00008000,
    IncorrectNormalModule = 0x00008001,
    IncorrectFaceWidth = 0x00008002,
    IncorrectPitchDiameter = 0x00008003,
    IncorrectReferenceDiameter = 0x00008004,
    IncorrectConstruction = 0x00008005,
    IncorrectAllowance = 0x00008006,
    IncorrectAlpha = 0x00008007,
    IncorrectTeeth = 0x00008008,
    IncorrectProcessing = 0x00008009,
    IncorrectHelixAngle = 0x0000800A,
    IncorrectToleranceDiameter = 0x0000800B,
    IncorrectThreads = 0x0000800C,
    IncorrectFit = 0x0000800D,
    IncorrectTipDiameter = 0x0000800E,
    IncorrectRootDiameter = 0x0000800F,
    IncorrectProbeDiameter = 0x00008010,
    IncorrectDiameter = 0x00008011,
    IncorrectPostProcessing = 0x00008012,
    IncorrectAddendumModificationFactor = 0x00008013
  }
}
