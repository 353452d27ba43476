/*
 * Copies evaluation range definitions from an old XML layout into a new one. AddRanges reads the
 * container's specific attribute as the range type. For each old range element it either appends a
 * fresh range (AddRange) or merges into a matching existing one (UpdateRange). Appending fills the
 * regression, extension and modification children, while merging only refreshes the nominal limits
 * and the extension. The type decides which limits the extension compares and whether a tangential
 * reference option is written.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Microsoft.Win32;
using MSXML2;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Converter.Names;

namespace Zenlelio.DortaRa.InvoluteNX.Converter.Evaluation;

internal static class GalreriaRangesUpdater
{
    /// <summary>
    /// Always returns true, and an empty old container adds nothing. The type is read once from the
    /// container, not from each range.
    /// </summary>
    internal static bool AddRanges(this IXMLDOMNode ANewRanges, IXMLDOMNode AOldRanges, bool AIsUpdate = false)
    {
        var lType = AOldRanges.GetAttributeValue("specific");
        foreach (IXMLDOMNode range in AOldRanges.GetNodes("range"))
        {
            if (AIsUpdate)
                ANewRanges.UpdateRange(range, lType);
            else ANewRanges.AddRange(range, lType);
        }

        return true;
    }

    internal static void AddRange(this IXMLDOMNode ANewRanges, IXMLDOMNode AOldRange, string AType)
    {
        var lNewRange = ANewRanges.AddElement("range");
        lNewRange.TransferValue(AOldRange, "@name");
        lNewRange.TransferValue(AOldRange, "@specific");
        // A range named main is always stored as specific base, overriding the specific value
        // copied just before.
        if (lNewRange.GetAttributeValue("name") == "main")
            lNewRange.SetAttributeValue("specific", "base");
        lNewRange.TransferValue(AOldRange, "@enabled");
        lNewRange.UpdateRegression(AOldRange, AType);
        lNewRange.UpdateExtension(AOldRange, AType);
        lNewRange.UpdateModifications(AOldRange);
    }

    /// <summary>
    /// Finds the target range by name and by specific, treating involute as base. A blank value
    /// drops its condition, so with both blank the first range child is taken. If nothing matches,
    /// a range is created with those values.
    /// </summary>
    internal static void UpdateRange(this IXMLDOMNode ANewRanges, IXMLDOMNode AOldRange, string AType)
    {
        var lSelectText = "range";
        var lName = AOldRange.GetAttributeValue("name");
        if (!string.IsNullOrWhiteSpace(lName))
            lSelectText = lSelectText.AddCondition($"@name='{lName}'", "and");
        var lSpecific = AOldRange.GetAttributeValue("specific");
        if (lSpecific == "involute")
            lSpecific = "base";
        if (!string.IsNullOrWhiteSpace(lSpecific))
            lSelectText = lSelectText.AddCondition($"@specific='{lSpecific}'", "and");
        var lNewRange = ANewRanges.GetNode(lSelectText);
        if (lNewRange == null)
        {
            lNewRange = ANewRanges.AddElement("range");
            lNewRange.SetAttributeValue("name", lName);
            lNewRange.SetAttributeValue("specific", lSpecific);
        }

        // Unlike AddRange, this leaves the regression mode and the modifications untouched.
        lNewRange.UpdateFitting(AOldRange);
        lNewRange.UpdateExtension(AOldRange, AType);
    }

    /// <summary>
    /// Maps the old nominal limits dnf, dna, znu and zno onto the df, da, zu and zo attributes of
    /// the regression child, creating that child if it is absent.
    /// </summary>
    private static void UpdateFitting(this IXMLDOMNode ANewRange, IXMLDOMNode AOldRange)
    {
        var lRegNode = ANewRange.GetNodeExt("regression", true);
        lRegNode.TransferValue(AOldRange, "dnf", "@df");
        lRegNode.TransferValue(AOldRange, "dna", "@da");
        lRegNode.TransferValue(AOldRange, "znu", "@zu");
        lRegNode.TransferValue(AOldRange, "zno", "@zo");
    }

    private static void UpdateRegression(this IXMLDOMNode ANewRange, IXMLDOMNode AOldRange, string AType)
    {
        var lRegNode = ANewRange.GetNodeExt("regression", true);
        lRegNode.TransferValue(AOldRange, "@regression", "@mode");
        lRegNode.TransferValue(AOldRange, "dnf", "@df");
        lRegNode.TransferValue(AOldRange, "dna", "@da");
        lRegNode.TransferValue(AOldRange, "znu", "@zu");
        lRegNode.TransferValue(AOldRange, "zno", "@zo");
        // Only a tangential parabolic regression gets options. It gets a d reference for profile,
        // a z reference for lead, and none for other types or a blank reference. It always gets a
        // range option naming main.
        if (lRegNode.GetAttributeValue("mode") == "tangential_parabolic")
        {
            var lReference = AOldRange.GetAttributeValue("tangential_reference");
            if (!string.IsNullOrWhiteSpace(lReference))
            {
                switch (AType)
                {
                    case "profile":
                        lRegNode.CreateOptionNode("d", lReference);
                        break;
                    case "lead":
                        lRegNode.CreateOptionNode("z", lReference);
                        break;
                }
            }

            lRegNode.CreateOptionNode("range", "main");
        }
    }

    /// <summary>
    /// An extension child is written only when the actual limits differ from the nominal ones. For
    /// example, a profile range with df 40, dnf 40, da 50 and dna 50 gets none, while df 39.5 adds
    /// one holding both df and da. Types other than the three listed never get one.
    /// </summary>
    private static void UpdateExtension(this IXMLDOMNode ANewRange, IXMLDOMNode AOldRange, string AType)
    {
        switch (AType)
        {
            case "profile":
                if (AOldRange.GetValue("da") != AOldRange.GetValue("dna") ||
                    AOldRange.GetValue("df") != AOldRange.GetValue("dnf"))
                {
                    var lExtNode = ANewRange.GetNodeExt("extension", true);
                    lExtNode.TransferValue(AOldRange, "df", "@df");
                    lExtNode.TransferValue(AOldRange, "da", "@da");
                }

                break;
            case "lead":
                if (AOldRange.GetValue("zu") != AOldRange.GetValue("znu") ||
                    AOldRange.GetValue("zo") != AOldRange.GetValue("zno"))
                {
                    var lExtNode = ANewRange.GetNodeExt("extension", true);
                    lExtNode.TransferValue(AOldRange, "zu", "@zu");
                    lExtNode.TransferValue(AOldRange, "zo", "@zo");
                }

                break;
            case "section_composite_flank":
                if (AOldRange.GetValue("zu") != AOldRange.GetValue("znu") ||
                    AOldRange.GetValue("zo") != AOldRange.GetValue("zno") ||
                    AOldRange.GetValue("da") != AOldRange.GetValue("dna") ||
                    AOldRange.GetValue("df") != AOldRange.GetValue("dnf"))
                {
                    var lExtNode = ANewRange.GetNodeExt("extension", true);
                    lExtNode.TransferValue(AOldRange, "zu", "@zu");
                    lExtNode.TransferValue(AOldRange, "zo", "@zo");
                    lExtNode.TransferValue(AOldRange, "df", "@df");
                    lExtNode.TransferValue(AOldRange, "da", "@da");
                }

                break;
        }
    }

    /// <summary>
    /// Slope is always considered, and crowning only when the old regression attribute reads as
    /// something other than linear. A modification whose value reads as NaN is skipped entirely, so
    /// no empty child appears.
    /// </summary>
    private static void UpdateModifications(this IXMLDOMNode ANewRange, IXMLDOMNode AOldRange)
    {
        var lMods = new List<string> { "slope" };
        if (AOldRange.GetAttributeValue("regression", "linear") != "linear")
            lMods.Add("crowning");
        foreach (var lMod in lMods)
        {
            var lValue = AOldRange.GetValue(lMod, double.NaN);
            if (double.IsNaN(lValue))
                continue;
            var lModNode = ANewRange.GetNodeExt(lMod, true);
            lModNode.SetAttributeValue("value", lValue, false);
            lModNode.TransferValue(AOldRange, $"{lMod}/@df", "@df");
            lModNode.TransferValue(AOldRange, $"{lMod}/@da", "@da");
            lModNode.TransferValue(AOldRange, $"{lMod}/@zu", "@zu");
            lModNode.TransferValue(AOldRange, $"{lMod}/@zo", "@zo");
            // The old sign goes through EvaluationUpdateHelper.UpdateSignOption and is written
            // only when the result is non-blank.
            var lSign = EvaluationUpdateHelper.UpdateSignOption(AOldRange.GetValue($"{lMod}/@sign", ""));
            if (!string.IsNullOrWhiteSpace(lSign))
                lModNode.SetAttributeValue("sign", lSign);
        }
    }
}
