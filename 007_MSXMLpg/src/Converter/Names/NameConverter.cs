/*
 * Translates gear feature and result identifiers between a newer naming scheme and an older one,
 * as string extension methods. Each method is a plain switch that returns its input unchanged when
 * no case matches, null included. The feature pair and the result pair are mostly inverses.
 * Several new names collapse onto one old name, though, so converting old to new cannot restore
 * which variant was meant. ConvertOldNameToType and GetFluctuationName derive further names from
 * old names.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Converter.Names;

public static class NameConverter
{
    /// <summary>
    /// Several inputs share one output. D_mean and D_x give D, the four mean_plus_mean and
    /// meanCaPlusmeanCalpha side variants give meanCaPlusmeanCalpha, and Va_left and Va_right give
    /// Va. ConvertToNewFeatureName maps these back only to D, mean_plus_mean and Va.
    /// </summary>
    public static string ConvertToOldFeatureName(this string AFeatureName)
    {
        switch (AFeatureName)
        {
            case "As":
                return "tooth_thickness_variation";
            case "Ss":
                return "tooth_thickness";
            case "Rs":
                return "tooth_thickness_fluctuation";
            case "AEs":
                return "gap_thickness_variation";
            case "Es":
                return "gap_thickness";
            case "Re":
                return "gap_thickness_fluctuation";
            case "MrK":
                return "measurement_over_ball_single";
            case "MdK":
                return "measurement_over_ball_double";
            case "MdR":
                return "measurement_over_pins_double";
            case "Wk":
                return "base_tangent_length";
            // Fr and FrD shift one step: Fr becomes runout while FrD becomes Fr, and
            // ConvertToNewFeatureName reverses both.
            case "Fr":
                return "runout";
            case "M3R":
                return "measurement_over_three_wire";
            case "kchart_overrun":
                return "devToKChart";
            case "D_mean":
                return "D";
            case "D_x":
                return "D";
            case "FrD":
                return "Fr";
            case "fxD":
                return "excenter";
            case "Kona":
                return "conicity";
            case "meanH+V":
                return "meanHV";
            case "mean_plus_mean":
                return "meanCaPlusmeanCalpha";
            case "mean_plus_mean_right":
                return "meanCaPlusmeanCalpha";
            case "mean_plus_mean_left":
                return "meanCaPlusmeanCalpha";
            case "meanCaPlusmeanCalpha_right":
                return "meanCaPlusmeanCalpha";
            case "meanCaPlusmeanCalpha_left":
                return "meanCaPlusmeanCalpha";
            case "Va_left":
                return "Va";
            case "Va_right":
                return "Va";
            // The result is a path with a predicate rather than a bare name, so callers receive a
            // query fragment selecting the fu element whose specific is mean.
            case "fum":
                return "fu[@specific='mean']";
            case "hump_h":
                return "h";
            case "hump_dh":
                return "dh";
            case "Rfp":
                return "Rp";
            case "RD":
                return "fluctuation";
            case "Frx":
                return "F_rx";
            // ff_max, ff_min and F_s have no reverse case, so ffmax, ffmin and Fs come back
            // unchanged from ConvertToNewFeatureName.
            case "ff_max":
                return "ffmax";
            case "ff_min":
                return "ffmin";
            case "TN":
                return "clearance-normal";
            case "TS":
                return "clearance-axial-distance";
            case "F_s":
                return "Fs";
            default:
                return AFeatureName;
        }
    }


    /// <summary>
    /// Reverses the one-to-one feature mappings. Rp becomes Rfp and Fr becomes FrD, matching the
    /// forward mappings of Rfp to Rp and FrD to Fr.
    /// </summary>
    public static string ConvertToNewFeatureName(this string AFeatureName)
    {
        switch (AFeatureName)
        {
            case "tooth_thickness_variation":
                return "As";
            case "tooth_thickness":
                return "Ss";
            case "tooth_thickness_fluctuation":
                return "Rs";
            case "gap_thickness_variation":
                return "AEs";
            case "gap_thickness":
                return "Es";
            case "gap_thickness_fluctuation":
                return "Re";
            case "measurement_over_ball_single":
                return "MrK";
            case "measurement_over_ball_double":
                return "MdK";
            case "measurement_over_pins_double":
                return "MdR";
            case "base_tangent_length":
                return "Wk";
            case "runout":
                return "Fr";
            case "measurement_over_three_wire":
                return "M3R";
            case "Rp":
                return "Rfp";
            case "devToKChart":
                return "kchart_overrun";
            case "Fr":
                return "FrD";
            case "excenter":
                return "fxD";
            case "conicity":
                return "Kona";
            case "meanHV":
                return "meanH+V";
            case "meanCaPlusmeanCalpha":
                return "mean_plus_mean";
            case "h":
                return "hump_h";
            case "dh":
                return "hump_dh";
            case "fluctuation":
                return "RD";
            case "F_rx":
                return "Frx";
            case "clearance-normal":
                return "TN";
            case "clearance-axial-distance":
                return "TS";
            default:
                return AFeatureName;
        }
    }

    /// <summary>
    /// Result names differ from feature names for the thickness values: As, Ss, AEs and Es become
    /// Ast, Sst, Gst and Lst. Likewise kchart_overrun becomes kchart rather than devToKChart.
    /// Fluctuation names such as Rs pass through unchanged.
    /// </summary>
    public static string ConvertToOldResultName(this string AFeatureName)
    {
        switch (AFeatureName)
        {
            case "As":
                return "Ast";
            case "Ss":
                return "Sst";
            case "AEs":
                return "Gst";
            case "Es":
                return "Lst";
            case "kchart_overrun":
                return "kchart";
            case "FrD":
                return "Fr";
            case "Kona":
                return "conicity";
            case "meanH+V":
                return "meanHV";
            case "hump_h":
                return "h";
            case "hump_dh":
                return "dh";
            case "Frx":
                return "F_rx";
            case "TN":
                return "clearance-normal";
            case "TS":
                return "clearance-axial-distance";
            default:
                return AFeatureName;
        }
    }


    /// <summary>
    /// Fr is ambiguous in old results, so AIsCircle chooses: true gives FrD, and false, the
    /// default, keeps Fr. A round trip of FrD through ConvertToOldResultName therefore needs
    /// AIsCircle set.
    /// </summary>
    public static string ConvertToNewResultName(this string AFeatureName, bool AIsCircle = false)
    {
        switch (AFeatureName)
        {
            case "Ast":
                return "As";
            case "Sst":
                return "Ss";
            case "Gst":
                return "AEs";
            case "Lst":
                return "Es";
            case "kchart":
                return "kchart_overrun";
            case "Fr":
                if (AIsCircle)
                    return "FrD";
                return "Fr";
            case "conicity":
                return "Kona";
            case "meanHV":
                return "meanH+V";
            case "h":
                return "hump_h";
            case "dh":
                return "hump_dh";
            case "F_rx":
                return "Frx";
            case "clearance-normal":
                return "TN";
            case "clearance-axial-distance":
                return "TS";
            default:
                return AFeatureName;
        }
    }

    /// <summary>
    /// Accepts old result names and some old feature names alike; for example, both kchart and
    /// devToKChart give kchart_overrun. It also strips the trailing letters from variants such as
    /// fHalphaC, ffalphaCa and ffbetaCu, leaving their base type.
    /// </summary>
    public static string ConvertOldNameToType(this string AFeatureName)
    {
        switch (AFeatureName)
        {
            case "Ast":
                return "As";
            case "Sst":
                return "Ss";
            case "Gst":
                return "AEs";
            case "Lst":
                return "Es";
            case "kchart":
                return "kchart_overrun";
            case "devToKChart":
                return "kchart_overrun";
            case "meanCaPlusmeanCalpha":
                return "mean_plus_mean";
            case "conicity":
                return "Kona";
            case "meanHV":
                return "meanH+V";
            case "fHalphaC":
                return "fHalpha";
            case "ffalphaCa":
                return "ffalpha";
            case "ffalphaCf":
                return "ffalpha";
            case "fHbetaC":
                return "fHbeta";
            case "ffbetaCo":
                return "ffbeta";
            case "ffbetaCu":
                return "ffbeta";
            case "h":
                return "hump_h";
            case "dh":
                return "hump_dh";
            case "F_rx":
                return "Frx";
            case "clearance-normal":
                return "TN";
            case "clearance-axial-distance":
                return "TS";
            default:
                return AFeatureName;
        }
    }

    /// <summary>
    /// Builds the fluctuation name from an old result name. Ast gives Rs, Gst gives Re and Wk gives
    /// Rw. Anything else is prefixed with R, so Sst gives RSst and null gives R.
    /// </summary>
    public static string GetFluctuationName(this string AFeatureName)
    {
        switch (AFeatureName)
        {
            case "Ast":
                return "Rs";
            case "Gst":
                return "Re";
            case "Wk":
                return "Rw";
            default:
                return "R" + AFeatureName;
        }
    }
}
