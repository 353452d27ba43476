/*
 * Collects the fixed message strings used to report evaluation errors, and converts circle-fit
 * modes to and from their text keys. The error strings are plain constants plus one helper that
 * formats a nominal-data message for any field name. The circle-fit conversions form a pair:
 * ConvertToString writes a key from the enum, and TryConvertToCircleFit reads it back or falls
 * back to a default for unknown text. A value written by one is therefore read back unchanged by
 * the other.
 */
using System;
using MSXML2;
using System.Diagnostics;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    /// <summary>
    /// Nominal-data messages come in two spellings: some have a space before the parenthesis and
    /// some do not, so callers that match on text must use the exact constant.
    /// </summary>
    public static class EvaluationError
    {
        public const string Invalid_nominal_data = "invalid nominal_data";
        public const string Invalid_nominal_data_Number_of_teeth = "invalid nominal_data (number_of_teeth)";
        public const string Invalid_nominal_data_Tip_diameter = "invalid nominal_data (tip_diameter)";
        public const string Invalid_nominal_data_Root_diameter = "invalid nominal_data(root_diameter)";
        public const string Invalid_nominal_data_Face_width = "invalid nominal_data(face_width)";
        public const string Invalid_nominal_data_Type = "invalid nominal_data(type)";
        public const string Invalid_nominal_data_Helix_direction = "invalid nominal_data(helix_direction)";
        public const string Invalid_nominal_data_Teeth_counting_direction = "invalid nominal_data(teeth_counting_direction)";
        public const string Invalid_nominal_data_Teeth_counting_type = "invalid nominal_data(teeth_counting_type)";
        public const string Invalid_nominal_data_Tooth_thickness = "invalid nominal_data(tooth_thickness)";
        public const string Invalid_nominal_data_Base_diameter = "invalid nominal_data(base_diameter)";
        public const string Invalid_nominal_data_Normal_module = "invalid nominal_data(normal_module)";
        public const string Invalid_nominal_data_Pressure_angle = "invalid nominal_data(pressure_angle)";
        public const string Invalid_nominal_data_Helix_angle = "invalid nominal_data(helix_angle)";
        public const string Invalid_nominal_data_Operating_pitch_diameter = "invalid nominal_data(operating_pitch_diameter)";
        public const string Invalid_nominal_data_Pitch_diameter = "invalid nominal_data(pitch_diameter)";
        public const string Invalid_nominal_data_Teeth_in_sector = "invalid nominal_data(teeth_in_sector)";
        public const string Invalid_nominal_data_Ball_diameter = "invalid nominal_data(ball diameter)";

        public const string LicenceExpired = "licence expired";
        public const string LicenceBlocked = "licence blocked";
        public const string LicenceInvalid = "licence invalid";
        public const string Licence_missing = "licence missing";
        public const string Licence_version_improperly = "licence version improperly";

        public const string Oversized_helix_angle = "oversized helix_angle";
        public const string Canceled_evaluation = "canceled evaluation";
        public const string Missing_evaluation_node = "missing evaluation_node";
        public const string Missing_evaluation_ranges = "missing evaluation_ranges";
        public const string Missing_evaluation_main_range = "missing evaluation_main_range";
        public const string Invalid_evaluation_main_range = "invalid evaluation_main_range";
        public const string Invalid_evaluation_range = "invalid evaluation_range";
        public const string Invalid_evaluation_option = "invalid evaluation_option";
        public const string Invalid_direction = "invalid direction";
        public const string Invalid_measuring_data = "invalid measuring data";
        public const string Incomplete_pitch_pair = "incomplete pitch_pair";
        public const string Invalid_pair = "invalid pair";
        public const string Invalid_diameter_of_pin = "invalid diameter_of_pin";
        public const string Invalid_no_of_teeth = "invalid no_of_teeth";
        public const string Missing_task_option = "missing task_option";
        public const string Failed_calculation = "failed calculation";
        public const string Datastore_access_error = "datastore access error";
        /// <summary>
        /// Builds the spaced form for any field name. For "face_width" it yields "invalid
        /// nominal_data (face_width)", which follows the number_of_teeth and tip_diameter constants
        /// but not the unspaced Invalid_nominal_data_Face_width.
        /// </summary>
        public static string IsInvalidNominalData (this string AName) => $"invalid nominal_data ({AName})";
    }
    
    /// <summary>
    /// DebuggerStepThrough makes the debugger step over these conversion methods instead of into
    /// them.
    /// </summary>
    [DebuggerStepThrough]
    public static class CircleFitExtension
    {
        /// <summary>
        /// Text keys for each TCircleFit value; both conversion methods switch on these same
        /// constants, which keeps them in step.
        /// </summary>
        public const string CCircumscribedCircle = "circumscribed_circle";
        public const string CInscribedCircle = "inscribed_circle";
        public const string CConditionGauss = "condition_gauss";
        public const string CASME = "ASME_Y14.5M";
        public const string CISO = "ISO-1101";
        public const string CDistanceToAxis = "distance_to_axis";


        /// <summary>
        /// Maps each known enum value to its key. Any other value, such as one cast from an
        /// undefined integer, throws IndexOutOfRangeException with the value's name as the message.
        /// </summary>
        public static string ConvertToString(this TCircleFit ACircleFit)
        {
            switch (ACircleFit)
            {
                case TCircleFit.CircumscribedCircle:
                    return CCircumscribedCircle;

                case TCircleFit.InscribedCircle:
                    return CInscribedCircle;

                case TCircleFit.ConditionGauss:
                    return CConditionGauss;

                case TCircleFit.ASME:
                    return CASME;

                case TCircleFit.ISO:
                    return CISO;
                
                case TCircleFit.DistanceToAxis:
                    return CDistanceToAxis;
                
                default:
                    throw new IndexOutOfRangeException(ACircleFit.ToString());
            }
        }

        /// <summary>
        /// Matching is exact and case-sensitive, so "ISO-1101" maps to ISO but "iso-1101" does not.
        /// Unmatched text, including null, is passed to AFallback when a callback is given, and
        /// then ADefault is returned. This lets the caller log a bad value without handling an
        /// exception.
        /// </summary>
        public static TCircleFit TryConvertToCircleFit(this string AString, TCircleFit ADefault, Action<string> AFallback = null)
        {
            switch (AString)
            {
                case CCircumscribedCircle:
                    return TCircleFit.CircumscribedCircle;

                case CInscribedCircle:
                    return TCircleFit.InscribedCircle;

                case CConditionGauss:
                    return TCircleFit.ConditionGauss;

                case CASME:
                    return TCircleFit.ASME;

                case CISO:
                    return TCircleFit.ISO;
                
                case CDistanceToAxis:
                    return TCircleFit.DistanceToAxis;

                default:
                    AFallback?.Invoke(AString);
                    return ADefault;
            }
        }
    }
}
