/*
 * Three static classes each hold one tag string naming a diameter, so the tags are reached through
 * three class names rather than one.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    /// <summary>
    /// Names of the diameters that GetDiameterFromString resolves
    /// </summary>
    public static class TAdditionaldataCommon
    {
        public const string TagRefDiamDefMethodReferenceDiameter = "reference_diameter";
    }

    public static class Nodegroup
    {
        public const string TagPitchDiameter = "pitch_diameter";
    }

    public static class TDin3960Methods
    {
        public const string TagPetersenPitchDiameter = "petersen_pitch_diameter";
    }
}
