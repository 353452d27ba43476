/*
 * Builds a gear workpiece filled with nominal measuring points from an XML measuring-info
 * document. DoGenerate creates the gear, lets an optional delegate load nominals, then walks every
 * enabled child of gear_data_interface_format/measurement and branches on its node name: profile,
 * lead, pitch or circle. Each branch resolves the tooth list and flank order, gets each tooth's
 * base angle from CalculateBaseAngle, computes points with GenerateProfile, GenerateLead or inline
 * involute and rotation math, and passes them to StorePoints. StorePoints attaches the points to a
 * result object and writes the item number, direction and tooth bookkeeping onto its results node.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Kernel
{
    using System;
    using System.Collections.Generic;
    using MSXML2;
    using Zenlelio.DortaRa.InvoluteNX.Common;
    using Zenlelio.DortaRa.InvoluteNX.Kernel.Gear;
    /// <summary>
    /// Root generator that builds CoGearNX workpieces from TGearNominals and the measurement list
    /// of a measuring-info document.
    /// </summary>
    public class CoGearGeneratorNX : TRootGenerator<TGearNominals, CoGearNX>
    {
        protected override CoGearNX Create()
        {
            return new CoGearNX();
        }

        /// <summary>
        /// Returns the filled gear; items that lack required data are logged or skipped, and the
        /// rest of the document is still processed.
        /// </summary>
        protected override IWorkpieceNX DoGenerate(Action<IWorkpieceNX> ALoadNominals, DOMDocument60 AMeasuringInfoDataDoc)
        {
            CoGearNX workpiecegear = (CoGearNX)Create();
            if (ALoadNominals != null)
            {
                ALoadNominals(workpiecegear);
            }

            // Runs after the optional delegate and before any nominal below is read, so the
            // computations use whatever the delegate supplied.
            workpiecegear.Nominals.Load(workpiecegear);
            // Item counter shown in log messages and written as generator_item; it is advanced
            // only once an item's tooth list has parsed, so items skipped later for a missing
            // range still use up a number.
            var AProfileNumber = 0;

            foreach (IXMLDOMNode item in AMeasuringInfoDataDoc.GetNodes("gear_data_interface_format/measurement/*").WhereIsEnabled())
            {
                // Tooth numbers are 1-based, as every later use subtracts one; a null list skips
                // the item with no log entry and without advancing the counter.
                var teethlist = item.GetValue("teeth/@number", "").GetAllMarkedNumbers(workpiecegear.Nominals.Zz.RoundUp());
                if (teethlist == null) continue;
                var flankdir = item.GetAttributeValue("direction", "");
                var flankdirlist = new List<TFlankDirection>();
                // The failure callback clears flankdir, so an unrecognised direction is treated
                // like a missing one and both flanks are generated.
                TFlankDirection flankdirvalue = flankdir.TryConvertToFlankDirection(TFlankDirection.Right, x => { flankdir = ""; });
                if (flankdir.IsNullOrEmpty())
                {
                    flankdirlist.Add(TFlankDirection.Left);

                    // Orders the two flanks by the sign of AngularDirection times
                    // InternalExternal: a product of 1 gives Left then Right, anything else gives
                    // Right then Left, e.g. AngularDirection 1 with InternalExternal -1 gives -1,
                    // so Right comes first.
                    if ((workpiecegear.Nominals.AngularDirection * workpiecegear.Nominals.InternalExternal.AsInteger()) == 1)
                    {
                        flankdirlist.Add(TFlankDirection.Right);
                    }
                    else
                    {
                        flankdirlist.Insert(0, TFlankDirection.Right);
                    }
                }
                else flankdirlist.Add(flankdirvalue);
                AProfileNumber++;

                // A profile runs across a diameter range at the fixed height z; a NaN or zero-span
                // range, or a missing z, logs an error and skips the item.
                if (item.nodeName == "profile")
                {
                    IXMLDOMNode range = item.GetNode("range");
                    var heightprofile = range.GetAttributeValue("z", Double.NaN);
                    TInterval angleinterval = range.Get_DiameterInterval();
                    if (angleinterval.IsNaN || angleinterval.Span == 0 || CommonMath.IsNaN(heightprofile))
                    {
                        Logger.Error("Profile [" + AProfileNumber + "] not generated. Diameter range or height not defined! ");
                        continue;
                    }

                    int points = item.GetValue("points", 0);
                    // A missing or zero point count skips the item without a log entry.
                    if (points == 0) continue;
                    // The scale sets the space in which profile points are evenly spaced; it
                    // defaults to working length.
                    var scale = item.GetNode("points").GetAttributeValue("scale", "working_length").TryConvertToProfileBase(TProfileBase.WorkingLength);

                    // Creates one profile object per tooth and flank, passing the zero-based tooth
                    // index as counting_no.
                    foreach (var teeth in teethlist)
                    {
                        foreach (var flankmode in flankdirlist)
                        {
                            var phib = CalculateBaseAngle(workpiecegear.Nominals, teeth, flankmode);
                            var datapoints = GenerateProfile(workpiecegear.Nominals, flankmode, phib, heightprofile, angleinterval, points, scale);
                            StorePoints(workpiecegear.AddObject("profile"), datapoints, Logger, AProfileNumber, flankmode.ConvertToString(), 0, "", teeth - 1);
                        }
                    }
                }

                // A lead runs along a height range at the fixed diameter d, using the same skip
                // rules as the profile branch.
                if (item.nodeName == "lead")
                {
                    IXMLDOMNode range = item.GetNode("range");
                    var diaprofile = range.GetAttributeValue("d", Double.NaN);
                    TInterval heightinterval = range.Get_HeightInterval();
                    if (heightinterval.IsNaN || heightinterval.Span == 0 || CommonMath.IsNaN(diaprofile))
                    {
                        Logger.Error("Lead [" + AProfileNumber + "] not generated. Diameter or height range not defined! ");
                        continue;
                    }

                    int points = item.GetValue("points", 0);
                    if (points == 0) continue;

                    foreach (var teeth in teethlist)
                    {
                        foreach (var flankmode in flankdirlist)
                        {
                            var phib = CalculateBaseAngle(workpiecegear.Nominals, teeth, flankmode);
                            var datapoints = GenerateLead(workpiecegear.Nominals, flankmode, phib, diaprofile, heightinterval, points);
                            StorePoints(workpiecegear.AddObject("lead"), datapoints, Logger, AProfileNumber, flankmode.ConvertToString(), 0, "", teeth - 1);
                        }
                    }
                }

                // A pitch item makes one object per flank holding one point per tooth, all at the
                // same diameter and height.
                if (item.nodeName == "pitch")
                {
                    IObjectNX pointobjectfirststart = null;
                    IXMLDOMNode position = item.GetNode("position");
                    var diapitch = position.GetAttributeValue("d", Double.NaN);
                    var heightpitch = position.GetAttributeValue("z", Double.NaN);
                    if (CommonMath.IsNaN(heightpitch) || CommonMath.IsNaN(diapitch))
                    {
                        Logger.Error("Pitch [" + AProfileNumber + "] not generated Diameter/height not defined! ");
                        continue;
                    }

                    foreach (var flankmode in flankdirlist)
                    {
                        IObjectNX _pointobject = workpiecegear.AddObject("pitch");
                        // The first flank's object stores the ID of each later flank object in its
                        // "second" attribute, linking the pair of pitch measurements.
                        if (pointobjectfirststart != null)
                        {
                            pointobjectfirststart.ResultsNode.SetAttributeValue("second", _pointobject.ID);
                        }
                        else
                        {
                            pointobjectfirststart = _pointobject;
                        }

                        var result = new List<TMeasuringPoint>();
                        var teethlist2 = "";
                        // The roll angle at the pitch diameter depends only on the flank, so it is
                        // computed once, outside the tooth loop.
                        var phic = InvoluteMath.RadiusToAlpha(diapitch * 0.5, workpiecegear.Nominals.Flanks[flankmode].Rb);
                        foreach (var teeth in teethlist)
                        {
                            var phiB = CalculateBaseAngle(workpiecegear.Nominals, teeth, flankmode);
                            TVector3D normalPoint, normalVec;
                            normalPoint = InvoluteMath.InvolutePoint(heightpitch, phic, phiB, workpiecegear.Nominals.Flanks[flankmode].Rb, workpiecegear.Nominals.Flanks[flankmode].Betabn, flankmode, workpiecegear.Nominals.NominalOrientation, out normalVec);
                            // The normal is multiplied by the double value of InternalExternal, so
                            // its sign follows the internal/external setting.
                            result.Add(new TMeasuringPoint(normalPoint, workpiecegear.Nominals.InternalExternal.AsDouble() * normalVec, Double.NaN, StatusMask.None));
                            if (teethlist2.Length > 0)
                            {
                                teethlist2 = teethlist2 + ";";
                            }
                            // Builds a semicolon-separated list of zero-based tooth indices, e.g.
                            // teeth 1 and 3 give "0;2".
                            teethlist2 = teethlist2 + (teeth - 1);
                        }

                        // No counting_no is passed, so it stays -1; the object instead carries the
                        // whole tooth list in teeth/@number.
                        StorePoints(_pointobject, result, Logger, AProfileNumber, flankmode.ConvertToString(), 0, teethlist2);
                    }
                }

                // A circle item puts one point per tooth on a circle at tip or root; its direction
                // attribute must name Tip or Root, otherwise it is logged and skipped.
                if (item.nodeName == "circle")
                {
                    IXMLDOMNode position = item.GetNode("position");
                    TCircleLocation offsetmode = item.GetAttributeValue("direction", "", null).TryConvertToCircleLocation(TCircleLocation.None);
                    if (offsetmode == TCircleLocation.None)
                    {
                        Logger.Error("Circle [" + AProfileNumber + "] not generated Direction (Tip/Root) not defined! ");
                        continue;
                    }

                    // When d is absent the diameter falls back to twice the tip or root radius,
                    // chosen by the direction.
                    var circlediameter = position.GetAttributeValue("d", (offsetmode == TCircleLocation.Tip) ? (workpiecegear.Nominals.TipRadius * 2) : (workpiecegear.Nominals.RootRadius * 2));

                    // For internal gears, ispositiveoffset is true when the circle radius lies
                    // above the mean of tip and root radius XOR the mode is Root, e.g. Tip above
                    // the mean gives true and Root above the mean gives false; for external gears
                    // it stays false.
                    var middle = (workpiecegear.Nominals.TipRadius + workpiecegear.Nominals.RootRadius) / 2.0;
                    var ispositiveoffset = false;
                    if ((int)(workpiecegear.Nominals.InternalExternal) == -1)
                    {
                        ispositiveoffset = (0.5 * circlediameter > middle ^ (offsetmode == TCircleLocation.Root));
                    }
                    var heightcircle = position.GetAttributeValue("z", Double.NaN);
                    if (CommonMath.IsNaN(heightcircle) || CommonMath.IsNaN(circlediameter))
                    {
                        Logger.Error("Circle [" + AProfileNumber + "] not generated Diameter/height not defined! ");
                        continue;
                    }

                    IObjectNX _pointobject = workpiecegear.AddObject("circle");
                    var datapoints = new List<TMeasuringPoint>();
                    var datastring2 = "";
                    foreach (var teeth in teethlist)
                    {
                        // Starts with the helix twist at this height: z divided by Rb times
                        // tan(Betabn); it does not depend on the tooth.
                        var angleoffeset = heightcircle / workpiecegear.Nominals.Rb * Math.Tan(workpiecegear.Nominals.Betabn);
                        if (offsetmode == TCircleLocation.Root)
                        {
                            // Root points are moved half a pitch, scaled by TeethCountingGaps and
                            // AngularDirection, so they fall in the gap rather than on the tooth.
                            angleoffeset = angleoffeset + workpiecegear.Nominals.TeethCountingGaps.AsDouble() * workpiecegear.Nominals.AngularDirection * workpiecegear.Nominals.Pitch * 0.5;
                        }

                        // For internal gears flagged above, root points shift back and tip points
                        // shift forward by another half pitch.
                        if ((int)(workpiecegear.Nominals.InternalExternal) == -1 & ispositiveoffset)
                        {
                            if (offsetmode == TCircleLocation.Root)
                            {
                                angleoffeset = angleoffeset - workpiecegear.Nominals.AngularDirection * workpiecegear.Nominals.Pitch * 0.5;
                            }
                            else
                            {
                                angleoffeset = angleoffeset + workpiecegear.Nominals.AngularDirection * workpiecegear.Nominals.Pitch * 0.5;
                            }
                        }

                        // Adds one pitch per tooth step; rotating by the negative angle about Z
                        // turns the point (r, 0, z) and its radial normal, whose sign is
                        // InternalExternal, to that tooth.
                        angleoffeset = angleoffeset + workpiecegear.Nominals.AngularDirection * workpiecegear.Nominals.Pitch * (teeth - 1);
                        TMatrix3x3 matrixangle = TMatrix3x3.RotMatZ(-angleoffeset);
                        var normalpoint = new TVector3D(0.5 * circlediameter, 0, heightcircle);
                        var normalvec = new TVector3D(workpiecegear.Nominals.InternalExternal.AsDouble(), 0, 0);
                        datapoints.Add(new TMeasuringPoint(matrixangle * normalpoint, matrixangle * normalvec, Double.NaN, StatusMask.None));
                        if (datastring2.Length > 0)
                        {
                            datastring2 = datastring2 + ";";
                        }
                        datastring2 = datastring2 + (teeth - 1);
                    }

                    StorePoints(_pointobject, datapoints, Logger, AProfileNumber, offsetmode.ConvertToString(), 0, datastring2);
                }
            }

            return workpiecegear;
        }

        /// <summary>
        /// Adds points only if the object implements IMeasuringPoints, logs info for a non-empty
        /// list or a warning for an empty one, then always writes generator_item, direction and
        /// generator_index; the teeth list and counting_no are written only when given.
        /// </summary>
        internal static void StorePoints(IObjectNX APointobject, IReadOnlyList<TMeasuringPoint> APoints, ILoggerNX ALogger, int Aitemnumber, String AFlankdir, int AGeneratorIndex, String ATeethlist = "", int ACounting_no = -1)
        {
            if (APoints.Count > 0)
            {
                var ireslist = APointobject as IMeasuringPoints;
                if (ireslist != null)
                {
                    ireslist.AddPoints(APoints);
                }
                // A counting_no of 0 or more is a zero-based tooth index and is logged as a
                // one-based tooth number.
                if (ACounting_no >= 0)
                {
                    ALogger.Info("generated " + AFlankdir + " " + APointobject.ResultsNode.nodeName + " of tooth #" + (ACounting_no + 1).ToString() + " with " + APoints.Count.ToString() + " points");
                }
                else
                {
                    ALogger.Info("generated " + AFlankdir + " " + APointobject.ResultsNode.nodeName + " with " + APoints.Count.ToString() + " points");
                }
            }
            else
            {
                ALogger.Warn("No points generated for " + AFlankdir + " " + APointobject.ResultsNode.nodeName + " from item definition: " + Aitemnumber.ToString());
            }
            APointobject.ResultsNode.SetAttributeValue("generator_item", Aitemnumber);
            APointobject.ResultsNode.SetAttributeValue("direction", AFlankdir);
            APointobject.ResultsNode.SetAttributeValue("generator_index", AGeneratorIndex);
            if (!ATeethlist.IsNullOrEmpty())
            {
                APointobject.ResultsNode.GetNodeExt("teeth").SetAttributeValue("number", ATeethlist);
            }
            if (ACounting_no >= 0)
            {
                APointobject.ResultsNode.SetValue("counting_no", ACounting_no);
            }
        }

        /// <summary>
        /// Samples APointsCount points along a lead at a fixed diameter between the start and end
        /// heights of ARange.
        /// </summary>
        internal static IReadOnlyList<TMeasuringPoint> GenerateLead(TGearNominals ANominals, TFlankDirection AFlankdir, double APhiB, double ADiameter, TInterval ARange, int APointsCount)
        {
            var ALeadpath = new List<TMeasuringPoint>();
            var working_interval = new TInterval(ARange);
            // Diameters below the nominal base diameter 2·Rb have no involute point, so this
            // throws.
            if (ADiameter < 2 * ANominals.Rb)
            {
                throw new Exception("Flankenliniendurchmesser unterhalb Grundkreis");
            }
            // Dividing by count minus one puts the first and last points on the interval ends,
            // e.g. heights 0 to 20 with 5 points give 0, 5, 10, 15, 20; a single point lands on
            // Start.
            var height_step = (APointsCount > 1) ? working_interval.Span / (APointsCount - 1) : 0.0;
            // The roll angle stays fixed along the lead; only the height passed to InvolutePoint
            // changes.
            var zeta = InvoluteMath.RadiusToAlpha(ADiameter * 0.5, ANominals.Flanks[AFlankdir].Rb);
            for (int iPnt = 0; iPnt < APointsCount; iPnt++)
            {
                TVector3D point, normalPoint;
                point = InvoluteMath.InvolutePoint(working_interval.Start + iPnt * height_step, zeta, APhiB, ANominals.Flanks[AFlankdir].Rb, ANominals.Flanks[AFlankdir].Betabn, AFlankdir, ANominals.NominalOrientation, out normalPoint);
                // Internal gears get the normal reversed.
                if ((int)(ANominals.InternalExternal) == -1)
                {
                    normalPoint = (-1) * normalPoint;
                }
                ALeadpath.Add(new TMeasuringPoint(point, normalPoint, Double.NaN, StatusMask.None));
            }

            return ALeadpath;
        }

        /// <summary>
        /// Each tooth past the first adds one pitch signed by AngularDirection to the flank's
        /// PhiB0, e.g. tooth 3 adds 2·Pitch·AngularDirection.
        /// </summary>
        internal static double CalculateBaseAngle(TGearNominals ANominals, int ATooth, TFlankDirection AFlankdir)
        {
            return ANominals.AngularDirection * ANominals.Pitch * (ATooth - 1) + ANominals.Flanks[AFlankdir].PhiB0;
        }

        /// <summary>
        /// Samples APointsCount points along the involute of one flank at the fixed height AZeta,
        /// spaced evenly in the chosen profile scale.
        /// </summary>
        internal static IReadOnlyList<TMeasuringPoint> GenerateProfile(TGearNominals ANominals, TFlankDirection AFlankdir, double APhiB, double AZeta, TInterval ARange, int APointsCount, TProfileBase AScale)
        {
            var AProfilepath = new List<TMeasuringPoint>();
            var working_interval = new TInterval(ARange);
            // For any scale except angular position, the diameter range is converted into scale
            // units based on the flank's base diameter; the radius scale throws if the range
            // contains that base diameter.
            if (AScale != TProfileBase.AngularPosition)
            {
                if ((AScale == TProfileBase.Radius) && (working_interval.IsIncluding(2 * ANominals.Flanks[AFlankdir].Rb)))
                {
                    throw new Exception("Profilbereich unterhalb Grundkreis");
                }
                working_interval.Start = working_interval.Start.ConvertDiameterToProfileScale(2 * ANominals.Flanks[AFlankdir].Rb, AScale);
                working_interval.End = working_interval.End.ConvertDiameterToProfileScale(2 * ANominals.Flanks[AFlankdir].Rb, AScale);
            }
            // The step is even in scale units, so points are spaced evenly in that scale, not in
            // diameter; each value is converted back to a diameter and halved.
            var height_step = (APointsCount > 1) ? working_interval.Span / (APointsCount - 1) : 0.0;
            for (int iPnt = 0; iPnt < APointsCount; iPnt++)
            {
                var Alpha_Radius = (working_interval.Start + iPnt * height_step).ConvertProfileScaleToDiameter(2 * ANominals.Flanks[AFlankdir].Rb, AScale) * 0.5;
                var Alpha_Profil = InvoluteMath.RadiusToAlpha(Alpha_Radius, ANominals.Flanks[AFlankdir].Rb);
                TVector3D normalPoint; TVector3D normalPointtwisted;
                // The height stays AZeta while the roll angle changes, the reverse of
                // GenerateLead; internal gears again get the normal reversed.
                normalPoint = InvoluteMath.InvolutePoint(AZeta, Alpha_Profil, APhiB, ANominals.Flanks[AFlankdir].Rb, ANominals.Flanks[AFlankdir].Betabn, AFlankdir, ANominals.NominalOrientation, out normalPointtwisted);
                if ((int)(ANominals.InternalExternal) == -1)
                {
                    normalPointtwisted = (-1) * normalPointtwisted;
                }
                AProfilepath.Add(new TMeasuringPoint(normalPoint, normalPointtwisted, Double.NaN, StatusMask.None));
            }

            return AProfilepath;
        }
    }
}
