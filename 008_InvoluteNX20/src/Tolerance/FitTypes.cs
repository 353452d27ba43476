/*
 * Maps each GalreriaFitTypes value to a fixed lowercase, underscore-separated text token and back,
 * through two extension methods whose switches mirror each other. ConvertToString turns an enum
 * value into its token, and ConvertToFitType parses a token into the enum value, so a value
 * written with one reads back unchanged with the other. Both throw IndexOutOfRangeException for
 * anything outside the eleven known pairs. Adding a fit type needs a new constant and a case in
 * both switches, or round-tripping breaks in one direction.
 */
#region Using directives

using System;

#endregion

namespace Zenlelio.DortaRa.InvoluteNX.Tolerance
{
    public static class FitTypes
    {
        /// <summary>
        /// Token texts shared by both switches; each must stay distinct, because a duplicate would
        /// make the compiler reject the repeated case label in ConvertToFitType.
        /// </summary>
        private const string CFT_Undefined = "undefined";
        private const string CFT_SideFit = "side_fit";
        private const string CFT_ExternalDiameter = "external_diameter";
        private const string CFT_InternalDiameter = "internal_diameter";
        private const string CFT_FilletRoot = "fillet_root";
        private const string CFT_FlatRoot = "flat_root";
        private const string CFT_Sliding = "sliding";
        private const string CFT_Close = "close";
        private const string CFT_FilletRootSide = "fillet_root_side";
        private const string CFT_FlatRootSide = "flat_root_side";
        private const string CFT_FlatRootDiameter = "flat_root_diameter";

        /// <summary>
        /// Extension method on the enum, so callers write fit.ConvertToString(); the receiver's
        /// type picks this overload over the same-named methods for the other enum types.
        /// </summary>
        public static string ConvertToString(this GalreriaFitTypes AFitType)
        {
            switch (AFitType)
            {
                case GalreriaFitTypes.Undefined:
                    return CFT_Undefined;
                case GalreriaFitTypes.SideFit:
                    return CFT_SideFit;
                case GalreriaFitTypes.ExternalDiameter:
                    return CFT_ExternalDiameter;
                case GalreriaFitTypes.InternalDiameter:
                    return CFT_InternalDiameter;
                case GalreriaFitTypes.FilletRoot:
                    return CFT_FilletRoot;
                case GalreriaFitTypes.FlatRoot:
                    return CFT_FlatRoot;
                case GalreriaFitTypes.Sliding:
                    return CFT_Sliding;
                case GalreriaFitTypes.Close:
                    return CFT_Close;
                case GalreriaFitTypes.FilletRootSide:
                    return CFT_FilletRootSide;
                case GalreriaFitTypes.FlatRootSide:
                    return CFT_FlatRootSide;
                case GalreriaFitTypes.FlatRootDiameter:
                    return CFT_FlatRootDiameter;
                default:
                    // Reached by an integer cast to the enum that names no member, where ToString
                    // gives the bare number (for example "42"), or by a member added to the enum
                    // without a case here.
                    throw new IndexOutOfRangeException(AFitType.ToString());
            }
        }

        /// <summary>
        /// Matching is exact and case-sensitive, so "Side_Fit" or " side_fit" with a leading space
        /// fails rather than mapping to SideFit.
        /// </summary>
        public static GalreriaFitTypes ConvertToFitType(this string AString)
        {
            switch (AString)
            {
                case CFT_Undefined:
                    return GalreriaFitTypes.Undefined;
                case CFT_SideFit:
                    return GalreriaFitTypes.SideFit;
                case CFT_ExternalDiameter:
                    return GalreriaFitTypes.ExternalDiameter;
                case CFT_InternalDiameter:
                    return GalreriaFitTypes.InternalDiameter;
                case CFT_FilletRoot:
                    return GalreriaFitTypes.FilletRoot;
                case CFT_FlatRoot:
                    return GalreriaFitTypes.FlatRoot;
                case CFT_Sliding:
                    return GalreriaFitTypes.Sliding;
                case CFT_Close:
                    return GalreriaFitTypes.Close;
                case CFT_FilletRootSide:
                    return GalreriaFitTypes.FilletRootSide;
                case CFT_FlatRootSide:
                    return GalreriaFitTypes.FlatRootSide;
                case CFT_FlatRootDiameter:
                    return GalreriaFitTypes.FlatRootDiameter;
                default:
                    // A null string matches no case constant and also lands here.
                    throw new IndexOutOfRangeException(AString);
            }
        }
    }
}
