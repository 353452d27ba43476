/*
 * Builds a nominal worm workpiece and fills it with measuring points generated from an XML
 * measuring-info document. DoGenerate creates the workpiece and loads its nominals. It then walks
 * every enabled child of the measurement node, dispatching on the element name to profile, lead,
 * helix, pitch, axial_pitch or circle generation. Each block computes nominal points and normals
 * and hands them to CoGearGeneratorNX.StorePoints under a new workpiece object. ZI worms use
 * involute formulas; every other model goes through the rotor shape and
 * RotorMath.AxialSurfacepoint, via GenerateWormProfile, GenerateWormLead and GenerateAxialProfile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Worm;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Rotor;
using Zenlelio.Micro.Calypso.Math.Linear;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel
{
    /// <summary>
    /// Class for generating a worm.
    /// </summary>
    public class CoWormGeneratorNX : TRootGenerator<TWormNominals, CoWormNX>
    {
        #region TRootGenerator

        /// <summary>
        /// Creates a new workpiece instance.
        /// </summary>
        /// <returns>New <see cref="CoWormNX"/> instance.</returns>
        protected override CoWormNX Create()
        {
            // DoGenerate obtains its workpiece only through this factory, so a derived generator
            // can substitute its own CoWormNX.
            return new CoWormNX();
        }

        /// <summary>
        /// Implements the actual generation of a <see cref="CoWormNX"/> instance.
        /// </summary>
        /// <returns>
        /// <see cref="CoWormNX"/> instance with all nominals, pitch and profile measuring info included.
        /// </returns>
        protected override IWorkpieceNX DoGenerate(Action<IWorkpieceNX> ALoadNominals, MSXML2.DOMDocument60 AMeasuringInfoDataDoc)
        {
            // ALoadNominals may be null; Nominals.Load runs after it, so Load sees whatever the
            // callback set on the workpiece. Every later step reads workpiece.Nominals, so this
            // order must hold.
            CoWormNX workpiece = Create();

            if (ALoadNominals != null)
                ALoadNominals(workpiece);

            workpiece.Nominals.Load(workpiece);

            // Lists winding numbers (multiples of Lead) that cover zrange with one extra winding
            // on each side. The bounds are floor(Start/Lead)-1 and ceil(End/Lead)+1. zdir -1 walks
            // them from the top, and any other value starts at the bottom and steps by zdir.
            // Example: Lead 10, range [5,25] gives bounds -1 and 4, so zdir -1 yields 4,3,2,1,0,-1
            // and zdir +1 yields -1..4.
            List<int> CalculateWindings(TInterval zrange, int zdir)
            {
                List<int> windings = new List<int>();
                for (int n = zdir == -1 ? (int)Math.Ceiling(zrange.End / workpiece.Nominals.Lead) + 1 : (int)Math.Floor(zrange.Start / workpiece.Nominals.Lead) - 1;
                     n <= (int)Math.Ceiling(zrange.End / workpiece.Nominals.Lead) + 1 && n >= (int)Math.Floor(zrange.Start / workpiece.Nominals.Lead) - 1;
                     n += zdir)
                {
                    windings.Add(n);
                }

                return windings;
            }

            // featnr counts every enabled feature, including elements whose names match none of
            // the blocks below. It is passed to StorePoints and used in error messages.
            int featnr = 0;
            MSXML2.IXMLDOMNode measurement = AMeasuringInfoDataDoc.GetNode("gear_data_interface_format/measurement");
            // shiftRange is read once for the whole document and applies to every profile and
            // axial_pitch feature.
            bool shiftRange = measurement.GetAttributeValue("shiftRange", false);

            foreach (MSXML2.IXMLDOMNode feature in measurement.GetNodes("*").WhereIsEnabled())
            {
                // Tooth numbers are parsed with an upper bound of Zz rounded up. A null result
                // skips the feature before featnr is incremented.
                IEnumerable<int> teeth = feature.GetValue("teeth/@number", "").GetAllMarkedNumbers(workpiece.Nominals.Zz.RoundUp());
                if (teeth == null) continue;
                string flankdir = feature.GetAttributeValue("direction", "");

                List<TFlankDirection> dirs2Generate = new List<TFlankDirection>();

                // The callback passed here blanks flankdir, so when the conversion invokes it the
                // feature falls into the no-direction branch and both flanks are generated.
                TFlankDirection dir = flankdir.TryConvertToFlankDirection(TFlankDirection.Left, name => { flankdir = ""; });
                // With no direction, both flanks are generated. Their order decides which flank's
                // object is created first in the pitch and axial_pitch blocks, and that first
                // object receives the "second" link.
                if (flankdir.IsNullOrEmpty())
                {
                    dirs2Generate.Add(TFlankDirection.Right);
                    // Equality binds tighter than ^, so Left goes after Right exactly when
                    // (AngularDirection·InternalExternal == 1) differs from (counting by gaps).
                    // Otherwise Left is put in front.
                    if (workpiece.Nominals.AngularDirection * workpiece.Nominals.InternalExternal.AsInteger() == 1 ^ workpiece.Nominals.TeethCountingGaps == TCountingType.Gaps)
                    {
                        dirs2Generate.Add(TFlankDirection.Left);
                    }
                    else
                    {
                        dirs2Generate.Insert(0, TFlankDirection.Left);
                    }
                }
                else
                {
                    dirs2Generate.Add(dir);
                }

                // thetaShift is nonzero only when counting by gaps. It equals Pitch·Lead/(4π),
                // with its sign from the helix and angular directions. For example, Pitch π/2 and
                // Lead 8 give magnitude 1. It is passed as the first value of every
                // TRotorFitResult used for non-ZI models.
                double thetaShift = 0;
                if (workpiece.Nominals.TeethCountingGaps == TCountingType.Gaps)
                {
                    thetaShift += -workpiece.Nominals.HelixDirection.AsDouble() * workpiece.Nominals.AngularDirection * workpiece.Nominals.Pitch * 0.25 / Math.PI * workpiece.Nominals.Lead;
                }

                featnr++;

                if (feature.nodeName == "profile")
                {
                    MSXML2.IXMLDOMNode range = feature.GetNode("range");
                    // Angles are parsed with an upper bound of 359 and converted to radians. Each
                    // angle produces its own set of profile objects, numbered by angularCount.
                    IEnumerable<double> degs = range.GetAttributeValue("angle", "", null).GetAllMarkedNumbers(359).Select(item => item.DegToRad());
                    TInterval heightRange = range.Get_HeightInterval();
                    // The copy taken after Normalize lets each angle shift from the unshifted
                    // range; without it, shifts would accumulate across angles.
                    heightRange.Normalize();
                    TInterval baseHeightRange = new TInterval(heightRange.Start, heightRange.End);
                    TInterval diameterRange = range.Get_DiameterInterval();
                    int numpoints = feature.GetValue("points", 0);
                    // A profile feature without a point count is skipped entirely, after its
                    // featnr has been consumed.
                    if (numpoints == 0) continue;

                    int angularCount = 0;
                    // dirHeight is the walking direction handed to CalculateWindings. In the
                    // non-ZI branch it also scales the winding into the surface index.
                    int dirHeight = -workpiece.Nominals.HelixDirection.AsInteger() * workpiece.Nominals.AngularDirection;
                    foreach (double deg in degs)
                    {
                        angularCount++;
                        //Falls shiftRange gesetzt, Höhe entlang der Schraublinie verschieben
                        if (shiftRange)
                        {
                            double locDeg = deg;
                            if (workpiece.Nominals.HelixDirection == THelixDirection.Left)
                            {
                                locDeg.NormalizeValue(-2 * Math.PI, 0, 0);
                            }
                            // The range moves by HelixDirection·angle·Lead/(2π); e.g. an angle of
                            // π/2 with Lead 8 shifts it by 2 along the helix direction.
                            heightRange = baseHeightRange.Shift(workpiece.Nominals.HelixDirection.AsDouble() * locDeg * workpiece.Nominals.Lead * 0.5 / Math.PI);
                        }

                        foreach (int w in CalculateWindings(heightRange, dirHeight))
                        {
                            foreach (int sectorOffset in teeth)
                            {
                                foreach (TFlankDirection fd in dirs2Generate)
                                {
                                    IReadOnlyList<TMeasuringPoint> profilePointsAxial = null;
                                    if (workpiece.Nominals.Model == TWormModel.ZI)
                                    {
                                        double phiB0 = CoGearGeneratorNX.CalculateBaseAngle(workpiece.Nominals.GearBaseNominals, sectorOffset, fd);
                                        // ZI profiles take the winding number directly.
                                        // GenerateAxialProfile turns it into an axial offset of
                                        // Lead·w.
                                        profilePointsAxial = GenerateAxialProfile(workpiece.Nominals, fd, phiB0, deg, heightRange, diameterRange, w, numpoints);
                                    }
                                    else
                                    {
                                        // Non-ZI profiles receive a flattened surface index
                                        // Zz·dirHeight·w + (sectorOffset-1). Example: Zz 2, w 3,
                                        // tooth 1, dirHeight -1 gives -6.
                                        profilePointsAxial = GenerateWormProfile(workpiece.Nominals, fd, thetaShift, deg, heightRange, diameterRange, (int)workpiece.Nominals.Zz * dirHeight * w + (sectorOffset - 1), numpoints);
                                    }
                                    // The stored tooth id is Zz·w + sectorOffset - 1 without
                                    // dirHeight, so with the numbers above it is 6. Each flank,
                                    // tooth, winding and angle gets its own "profile" object.
                                    CoGearGeneratorNX.StorePoints(workpiece.AddObject("profile"), profilePointsAxial, Logger, featnr, fd.ConvertToString(), angularCount, "", (int)workpiece.Nominals.Zz * w + sectorOffset - 1);
                                }
                            }
                        }
                    }
                }

                if (feature.nodeName == "lead")
                {
                    MSXML2.IXMLDOMNode range = feature.GetNode("range");
                    // The measuring diameter defaults to 0 when the d attribute is missing. For
                    // non-ZI models GenerateWormLead then throws if that lies outside the flank's
                    // radius range.
                    double diameter = range.GetAttributeValue("d", 0.0);
                    TInterval leadRange = range.Get_HeightInterval();
                    int numpoints = feature.GetValue("points", 0);
                    if (numpoints == 0) continue;

                    foreach (int sectorOffset in teeth)
                    {
                        foreach (TFlankDirection fd in dirs2Generate)
                        {
                            IReadOnlyList<TMeasuringPoint> leadpoint = null;
                            if (workpiece.Nominals.Model == TWormModel.ZI)
                            {
                                double phiB0 = CoGearGeneratorNX.CalculateBaseAngle(workpiece.Nominals.GearBaseNominals, sectorOffset, fd);
                                leadpoint = CoGearGeneratorNX.GenerateLead(workpiece.Nominals.GearBaseNominals, fd, phiB0, diameter, leadRange, numpoints);
                            }
                            else
                            {
                                // For non-ZI worms the lead runs on tooth index sectorOffset-1.
                                // The height range is mapped to rotation angles inside
                                // GenerateWormLead.
                                leadpoint = GenerateWormLead(workpiece.Nominals, fd, thetaShift, leadRange, diameter, sectorOffset - 1, numpoints);
                            }
                            CoGearGeneratorNX.StorePoints(workpiece.AddObject("lead"), leadpoint, Logger, featnr, fd.ConvertToString(), 0, "", sectorOffset - 1);
                        }
                    }
                }

                if (feature.nodeName == "helix")
                {
                    TCircleLocation position = feature.GetAttributeValue("direction", "").TryConvertToCircleLocation(TCircleLocation.None);
                    MSXML2.IXMLDOMNode range = feature.GetNode("range");
                    // Without a d attribute, the diameter is twice the root radius for Root and
                    // twice the tip radius otherwise, including when direction is missing (None).
                    double D = range.GetAttributeValue("d", position == TCircleLocation.Root ? 2.0 * workpiece.Nominals.RootRadius : 2.0 * workpiece.Nominals.TipRadius);
                    bool shifty = false;
                    if (workpiece.Nominals.InternalExternal == TInternalExternal.Internal)
                    {
                        // Only internal workpieces can shift. shifty is true when the diameter
                        // lies outside the reference radius for Tip, or inside it for Root.
                        shifty = ((0.5 * D > workpiece.Nominals.ReferenceRadius) ^ (position == TCircleLocation.Root));
                    }

                    TInterval heightRange = range.Get_HeightInterval();
                    int numpoints = feature.GetValue("points", 0);
                    if (numpoints == 0) continue;

                    foreach (int sectorOffset in teeth)
                    {
                        // Points are spaced evenly over the height range; e.g. span 10 with 6
                        // points gives dz 2, so z runs Start, Start+2, … Start+10.
                        double dz = (heightRange.Span / (numpoints - 1));
                        List<TMeasuringPoint> helixpoints = new List<TMeasuringPoint>();
                        for (int n = 0; n < numpoints; n++)
                        {
                            double z = heightRange.Start + n * dz;
                            // theta follows the helix: one full Lead of height turns the point by
                            // 2π, signed by the helix direction.
                            double theta = workpiece.Nominals.HelixDirection.AsDouble() * z / workpiece.Nominals.Lead * 2.0 * Math.PI;
                            if (position == TCircleLocation.Root)
                            {
                                // Root helices sit half a pitch away from the tip line. That is
                                // -½·Pitch when counting gaps and +½·Pitch when counting teeth,
                                // scaled by the angular direction.
                                theta += (workpiece.Nominals.TeethCountingGaps == TCountingType.Gaps ? -1 : 1) * workpiece.Nominals.AngularDirection * workpiece.Nominals.Pitch * 0.5;
                            }

                            theta += workpiece.Nominals.AngularDirection * workpiece.Nominals.Pitch * (sectorOffset - 1);
                            if ((workpiece.Nominals.InternalExternal == TInternalExternal.Internal) && shifty)
                            {
                                // For shifted internal workpieces the extra half pitch is
                                // subtracted for Root and added for Tip.
                                if (position == TCircleLocation.Root)
                                {
                                    theta -= workpiece.Nominals.AngularDirection * workpiece.Nominals.Pitch * 0.5;
                                }
                                else
                                {
                                    theta += workpiece.Nominals.AngularDirection * workpiece.Nominals.Pitch * 0.5;
                                }
                            }
                            // The point starts on the +X axis at radius D/2 and height z and is
                            // rotated about Z by -theta. Its normal is rotated the same way and
                            // stays radial.
                            TMatrix3x3 rot = TMatrix3x3.RotMatZ(-theta);
                            TVector3D point = new TVector3D(0.5 * D, 0.0, z);
                            TVector3D normal = new TVector3D(1, 0, 0);
                            // Internal workpieces get a normal pointing toward the axis instead of
                            // away from it.
                            if (workpiece.Nominals.InternalExternal == TInternalExternal.Internal)
                                normal *= -1;
                            helixpoints.Add(new TMeasuringPoint(rot * point, rot * normal, double.NaN, 0));
                        }
                        // One "helix" object is stored per tooth, labelled with the circle
                        // location rather than a flank.
                        CoGearGeneratorNX.StorePoints(workpiece.AddObject("helix"), helixpoints, Logger, featnr, position.ConvertToString(), 0, "", sectorOffset - 1);
                    }
                }

                if (feature.nodeName == "pitch")
                {
                    // wormflanks holds the first pitch object of this feature. When both flanks
                    // are generated, that first object gets the second object's ID in its "second"
                    // results attribute.
                    IObjectNX wormflanks = null;

                    MSXML2.IXMLDOMNode pos = feature.GetNode("position");
                    double D = pos.GetAttributeValue("d", Double.NaN);
                    double z = pos.GetAttributeValue("z", Double.NaN);
                    // Pitch needs both d and z from the position node; a missing one is logged and
                    // the whole feature is skipped.
                    if (z.IsNaN() || D.IsNaN())
                    {
                        Logger.Error("Pitch [" + featnr + "] not generated Diameter/height not defined! ");
                        continue;
                    }

                    foreach (var flank in dirs2Generate)
                    {
                        IObjectNX pitch = workpiece.AddObject("pitch");
                        if (wormflanks != null)
                        {
                            wormflanks.ResultsNode.SetAttributeValue("second", pitch.ID);
                        }
                        else
                        {
                            wormflanks = pitch;
                        }

                        List<TMeasuringPoint> pitchpoints = new List<TMeasuringPoint>();

                        double alpha = 0;
                        TRotorPointResult res = null;
                        if (workpiece.Nominals.Model == TWormModel.ZI)
                        {
                            // For ZI, alpha comes from the radius and the flank's base radius Rb.
                            // For other models it is the shape parameter at that radius. A NaN
                            // from either is reported below instead of generating points.
                            alpha = InvoluteMath.RadiusToAlpha(D * 0.5, workpiece.Nominals.Flanks[flank].GearFlankNominals.Rb);
                        }
                        else
                        {
                            alpha = workpiece.Nominals.Flanks[flank].Shape.FindParameterAtRadius(0.5 * D, flank.ToRotorFlankDirection());
                        }

                        if (alpha.IsNaN())
                        {
                            Logger.Error("Pitch [" + featnr + "] not generated: Diameter outside nominal definition! ");
                        }
                        else
                        {
                            // pitchids collects the zero-based tooth numbers joined by ';', e.g.
                            // teeth 1, 2, 3 give "0;1;2". StorePoints receives -1 as its tooth
                            // index because the object spans several teeth.
                            string pitchids = "";
                            foreach (int sector in teeth)
                            {
                                if (workpiece.Nominals.Model == TWormModel.ZI)
                                {
                                    res = new TRotorPointResult();
                                    // The base angle for tooth n is the flank's PhiB0 advanced by
                                    // (n-1) pitches in the angular direction.
                                    double phiB0 = workpiece.Nominals.AngularDirection * workpiece.Nominals.Pitch * (sector - 1) + workpiece.Nominals.Flanks[flank].GearFlankNominals.PhiB0;
                                    res.NominalXYZ = InvoluteMath.InvolutePoint(z, alpha, phiB0, workpiece.Nominals.Flanks[flank].GearFlankNominals.Rb, workpiece.Nominals.Flanks[flank].GearFlankNominals.Betabn, flank, workpiece.Nominals.NominalOrientation, out TVector3D normal);
                                    // The normal is scaled by InternalExternal as a double, and
                                    // the involute point is evaluated directly at the requested
                                    // height z.
                                    res.NominalUVW = workpiece.Nominals.InternalExternal.AsDouble() * normal;
                                }
                                else
                                {
                                    // Non-ZI pitch needs two steps. The first call at rotation 0
                                    // finds the height z0 the flank reaches at this radius. The
                                    // rotation (z - z0)/Lead·2π then moves the second call to
                                    // height z; e.g. Lead 8, z0 1, z 3 gives π/2.
                                    res = RotorMath.AxialSurfacepoint(workpiece.Nominals, workpiece.Nominals.Flanks[flank], alpha, 0, sector - 1, new TRotorFitResult(thetaShift, 0.0));
                                    double zhelix = (z - res.NominalXYZ.Z) / workpiece.Nominals.Lead * 2.0 * Math.PI;
                                    res = RotorMath.AxialSurfacepoint(workpiece.Nominals, workpiece.Nominals.Flanks[flank], alpha, zhelix, sector - 1, new TRotorFitResult(thetaShift, 0.0));
                                }
                                pitchpoints.Add(new TMeasuringPoint(res.NominalXYZ, res.NominalUVW, double.NaN, 0));
                                if (pitchids.Length > 0) pitchids += ";";
                                pitchids += (sector - 1).ToString();
                            }
                            CoGearGeneratorNX.StorePoints(pitch, pitchpoints, Logger, featnr, flank.ConvertToString(), 0, pitchids, -1);
                        }
                    }
                }

                // Axial pitch samples one flank point per winding and tooth at a fixed angle and
                // diameter. Only points whose height falls in the range are kept.
                if (feature.nodeName == "axial_pitch")
                {
                    IObjectNX wormflanks = null;

                    MSXML2.IXMLDOMNode range = feature.GetNode("range");
                    IEnumerable<double> degs = range.GetAttributeValue("angle", "", null).GetAllMarkedNumbers(359).Select(item => item.DegToRad());
                    TInterval heightRange = range.Get_HeightInterval();
                    heightRange.Normalize();
                    // D defaults to NaN; unlike pitch and circle, this block has no explicit check
                    // for it before alpha is computed.
                    double D = range.GetAttributeValue("d", Double.NaN);
                    TInterval baseHeightRange = new TInterval(heightRange.Start, heightRange.End);

                    int angularCount = 0;
                    int dirHeight = -workpiece.Nominals.HelixDirection.AsInteger() * workpiece.Nominals.AngularDirection;

                    foreach (double deg in degs)
                    {
                        angularCount++;
                        // The pairing resets per angle, so the "second" link joins the two flank
                        // objects of the same angle only.
                        wormflanks = null;

                        //Falls shiftRange gesetzt, Höhe entlang der Schraublinie verschieben
                        if (shiftRange)
                        {
                            double locDeg = deg;
                            if (workpiece.Nominals.HelixDirection == THelixDirection.Left)
                            {
                                locDeg.NormalizeValue(-2 * Math.PI, 0, 0);
                            }
                            heightRange = baseHeightRange.Shift(workpiece.Nominals.HelixDirection.AsDouble() * locDeg * workpiece.Nominals.Lead * 0.5 / Math.PI);
                        }

                        // Windings are computed once per angle from the possibly shifted range,
                        // then reused for both flanks.
                        var indices = CalculateWindings(heightRange, dirHeight);

                        foreach (var flank in dirs2Generate)
                        {
                            IObjectNX axialpitch = workpiece.AddObject("axial_pitch");
                            if (wormflanks != null)
                            {
                                wormflanks.ResultsNode.SetAttributeValue("second", axialpitch.ID);
                            }
                            else
                            {
                                wormflanks = axialpitch;
                            }

                            List<TMeasuringPoint> axialpitchpoints = new List<TMeasuringPoint>();

                            double alpha = 0;
                            if (workpiece.Nominals.Model == TWormModel.ZI)
                            {
                                alpha = InvoluteMath.RadiusToAlpha(D * 0.5, workpiece.Nominals.Flanks[flank].GearFlankNominals.Rb);
                            }
                            else
                            {
                                alpha = workpiece.Nominals.Flanks[flank].Shape.FindParameterAtRadius(0.5 * D, flank.ToRotorFlankDirection());
                            }

                            if (alpha.IsNaN())
                            {
                                Logger.Error("Axial pitch [" + featnr + "] not generated: Diameter outside nominal definition! ");
                            }
                            else
                            {
                                string pitchids = "";
                                foreach (int sector in indices)
                                {
                                    foreach (int sectorOffset in teeth)
                                    {
                                        TRotorPointResult res;
                                        if (workpiece.Nominals.Model == TWormModel.ZI)
                                        {
                                            res = new TRotorPointResult();
                                            double phiB0 = workpiece.Nominals.AngularDirection * workpiece.Nominals.Pitch * (sectorOffset - 1) + workpiece.Nominals.Flanks[flank].GearFlankNominals.PhiB0;
                                            // For ZI, phi is the angle from the tooth's base
                                            // angle, widened by the involute function of alpha
                                            // when alpha is positive, with its sign from the
                                            // flank. The height follows as
                                            // HelixDirection·Lead/(2π)·phi plus Lead per winding.
                                            double phi = deg - phiB0;
                                            if (alpha > 0)
                                                phi += flank.AsDouble() * InvoluteMath.Evolvence(alpha);
                                            double z = workpiece.Nominals.HelixDirection.AsDouble() * workpiece.Nominals.Lead / (2 * Math.PI) * phi + workpiece.Nominals.Lead * sector;
                                            res.NominalXYZ = InvoluteMath.InvolutePoint(z, alpha, phiB0, workpiece.Nominals.Flanks[flank].GearFlankNominals.Rb, workpiece.Nominals.Flanks[flank].GearFlankNominals.Betabn, flank, workpiece.Nominals.NominalOrientation, out TVector3D normal);
                                            res.NominalUVW = workpiece.Nominals.InternalExternal.AsDouble() * normal;
                                        }
                                        else
                                        {
                                            // For non-ZI models the rotation is the signed
                                            // measuring angle plus one full turn per winding, on
                                            // tooth index sectorOffset-1.
                                            res = RotorMath.AxialSurfacepoint(workpiece.Nominals, workpiece.Nominals.Flanks[flank], alpha, workpiece.Nominals.HelixDirection.AsDouble() * deg + 2 * Math.PI * sector, sectorOffset - 1, new TRotorFitResult(thetaShift, 0.0));
                                        }
                                        // Candidates from the extra windings that
                                        // CalculateWindings adds usually fall outside the range
                                        // and are dropped here. An object can therefore end up
                                        // with no points.
                                        if (res.NominalXYZ.Z.IsInInterval(heightRange))
                                        {
                                            axialpitchpoints.Add(new TMeasuringPoint(res.NominalXYZ, res.NominalUVW, double.NaN, 0));
                                            if (pitchids.Length > 0) pitchids += ";";
                                            // Ids are flattened as Zz·winding + tooth - 1; e.g. Zz
                                            // 3, winding 2, tooth 2 gives 7.
                                            pitchids += ((int)workpiece.Nominals.Zz * sector + sectorOffset - 1).ToString();
                                        }
                                    }
                                }
                                CoGearGeneratorNX.StorePoints(axialpitch, axialpitchpoints, Logger, featnr, flank.ConvertToString(), angularCount, pitchids, -1);
                            }
                        }
                    }
                }

                if (feature.nodeName == "circle")
                {
                    MSXML2.IXMLDOMNode position = feature.GetNode("position");
                    TCircleLocation circleDir = feature.GetAttributeValue("direction", "").TryConvertToCircleLocation(TCircleLocation.None);
                    // A circle must name Tip or Root; any other value is logged and the feature is
                    // skipped before d or z is read.
                    if (circleDir == TCircleLocation.None)
                    {
                        Logger.Error("Circle [" + featnr + "] not generated Direction (Tip/Root) not defined! ");
                        continue;
                    }
                    // The default diameter is twice the tip radius for Tip and twice the root
                    // radius for Root, used when no d attribute is given.
                    double D = position.GetAttributeValue("d", circleDir == TCircleLocation.Tip ? workpiece.Nominals.TipRadius * 2.0 : workpiece.Nominals.RootRadius * 2.0);
                    bool shifty = false;
                    if (workpiece.Nominals.InternalExternal == TInternalExternal.Internal)
                    {
                        shifty = ((0.5 * D > workpiece.Nominals.ReferenceRadius) ^ (circleDir == TCircleLocation.Root));
                    }

                    // The height has no default; a missing z is logged and the feature is skipped,
                    // and no circle object is created.
                    double z = position.GetAttributeValue("z", Double.NaN);
                    if (z.IsNaN() || D.IsNaN())
                    {
                        Logger.Error("Circle [" + featnr + "] not generated Diameter/height not defined! ");
                        continue;
                    }

                    // All teeth share a single "circle" object holding one point per tooth, with
                    // their zero-based numbers joined by ';' in circleids.
                    IObjectNX circle = workpiece.AddObject("circle");
                    List<TMeasuringPoint> circlepoints = new List<TMeasuringPoint>();
                    string circleids = "";
                    foreach (int sectorOffset in teeth)
                    {
                        // theta uses the same helix, root-offset and internal-shift rules as the
                        // helix block, evaluated at the single height z.
                        double theta = workpiece.Nominals.HelixDirection.AsDouble() * z / workpiece.Nominals.Lead * 2.0 * Math.PI;
                        if (circleDir == TCircleLocation.Root)
                        {
                            theta += (workpiece.Nominals.TeethCountingGaps == TCountingType.Gaps ? -1 : 1) * workpiece.Nominals.AngularDirection * workpiece.Nominals.Pitch * 0.5;
                        }
                        if ((workpiece.Nominals.InternalExternal == TInternalExternal.Internal) && shifty)
                        {
                            if (circleDir == TCircleLocation.Root)
                            {
                                theta -= workpiece.Nominals.AngularDirection * workpiece.Nominals.Pitch * 0.5;
                            }
                            else
                            {
                                theta += workpiece.Nominals.AngularDirection * workpiece.Nominals.Pitch * 0.5;
                            }
                        }
                        theta += workpiece.Nominals.AngularDirection * workpiece.Nominals.Pitch * (sectorOffset - 1);
                        TMatrix3x3 rot = TMatrix3x3.RotMatZ(-theta);
                        TVector3D point = new TVector3D(0.5 * D, 0.0, z);
                        TVector3D normal = new TVector3D(1, 0, 0);
                        if (workpiece.Nominals.InternalExternal == TInternalExternal.Internal)
                            normal *= -1;
                        circlepoints.Add(new TMeasuringPoint(rot * point, rot * normal, double.NaN, 0));
                        if (circleids.Length > 0) circleids += ";";
                        circleids += (sectorOffset - 1).ToString();
                    }
                    CoGearGeneratorNX.StorePoints(circle, circlepoints, Logger, featnr, circleDir.ConvertToString(), 0, circleids, -1);
                }
            }
            return workpiece;
        }

        /// <summary>
        /// Produces lead points along one non-ZI flank at a fixed diameter. It throws when
        /// ADiameter lies outside twice the shape's RMin..RMax. The shape parameter is found once
        /// for that radius. A reference point at rotation 0 gives the height z0, and the axial
        /// range maps to rotations (z - z0)/Lead·2π; e.g. Lead 8, z0 0, range [0,4] gives [0,π].
        /// APointsCount points are then spread evenly over those rotations, e.g. 5 points step π/4.
        /// All of them are returned without height filtering.
        /// </summary>
        protected IReadOnlyList<TMeasuringPoint> GenerateWormLead(TWormNominals ANominals, TFlankDirection AFlankdir, double AOffset, TInterval ARange, double ADiameter, int AIndex, int APointsCount)
        {
            List<TMeasuringPoint> res = new List<TMeasuringPoint>();
            if ((ADiameter < (2.0 * ANominals.Flanks[AFlankdir].Shape.RMin)) ||
                (ADiameter > (2.0 * ANominals.Flanks[AFlankdir].Shape.RMax)))
            {
                throw new Exception("Durchmesser Lead außerhalb Flankendefinition");
            }
            double alpha = ANominals.Flanks[AFlankdir].Shape.FindParameterAtRadius(0.5 * ADiameter, AFlankdir.ToRotorFlankDirection());
            TRotorFitResult fitres = new TRotorFitResult(AOffset, 0.0);
            TRotorPointResult refres = RotorMath.AxialSurfacepoint(ANominals, ANominals.Flanks[AFlankdir], alpha, 0, AIndex, fitres);
            TInterval rot_phi = new TInterval((ARange.Start - refres.NominalXYZ.Z) / ANominals.Lead * 2.0 * Math.PI,
                                              (ARange.End - refres.NominalXYZ.Z) / ANominals.Lead * 2.0 * Math.PI);
            double deltaPhi = rot_phi.Span / (APointsCount - 1);
            for (int n = 0; (n < APointsCount); n++)
            {
                TRotorPointResult pntres = RotorMath.AxialSurfacepoint(ANominals, ANominals.Flanks[AFlankdir], alpha, rot_phi.Start + n * deltaPhi, AIndex, fitres);
                res.Add(new TMeasuringPoint(pntres.NominalXYZ, pntres.NominalUVW, double.NaN, 0));
            }
            return res;
        }

        /// <summary>
        /// Produces profile points on one non-ZI flank at a fixed measuring angle. It throws when
        /// ARange.IsIncluding reports either 2·RMin or 2·RMax of the shape. Diameters step evenly
        /// over ARange; each one gives a shape parameter at half that diameter and a surface point
        /// at rotation HelixDirection·AAngle on index AIndex. Only points whose height lies in
        /// AHeightRange are returned, so the list can be shorter than APointsCount or empty.
        /// </summary>
        protected IReadOnlyList<TMeasuringPoint> GenerateWormProfile(TWormNominals ANominals, TFlankDirection AFlankdir, double AOffset, double AAngle, TInterval AHeightRange, TInterval ARange, int AIndex, int APointsCount)
        {
            List<TMeasuringPoint> res = new List<TMeasuringPoint>();
            if (ARange.IsIncluding(2.0 * ANominals.Flanks[AFlankdir].Shape.RMin, false) ||
                ARange.IsIncluding(2.0 * ANominals.Flanks[AFlankdir].Shape.RMax, false))
            {
                throw new Exception("Profilbereich außerhalb Flankendefinition");
            }
            double deltaheight = ARange.Span / (APointsCount - 1);
            TRotorFitResult fitres = new TRotorFitResult(AOffset, 0.0);
            for (int n = 0; (n < APointsCount); n++)
            {
                double alpha = ANominals.Flanks[AFlankdir].Shape.FindParameterAtRadius(0.5 * (ARange.Start + n * deltaheight), AFlankdir.ToRotorFlankDirection());
                TRotorPointResult pntres = RotorMath.AxialSurfacepoint(ANominals, ANominals.Flanks[AFlankdir], alpha, ANominals.HelixDirection.AsDouble() * AAngle, AIndex, fitres);
                if (pntres.NominalXYZ.Z.IsInInterval(AHeightRange))
                {
                    res.Add(new TMeasuringPoint(pntres.NominalXYZ, pntres.NominalUVW, double.NaN, 0));
                }
            }
            return res;
        }

        /// <summary>
        /// Produces involute profile points for ZI worms at a fixed angle and winding. Diameters
        /// step evenly over ARange. Each diameter gives alpha from its radius and Rb. phi = AAngle
        /// - APhiB, plus the involute function of alpha signed by the flank when alpha is positive.
        /// The height is HelixDirection·Lead/(2π)·phi + Lead·AWinding; e.g. Lead 8, phi π/2 and
        /// winding 1 give 10 for a helix direction of +1. Normals are flipped for internal
        /// workpieces, and points outside AHeightRange are dropped.
        /// </summary>
        protected IReadOnlyList<TMeasuringPoint> GenerateAxialProfile(TWormNominals ANominals, TFlankDirection AFlankdir, double APhiB, double AAngle, TInterval AHeightRange, TInterval ARange, int AWinding, int APointsCount)
        {
            List<TMeasuringPoint> res = new List<TMeasuringPoint>();

            double deltaDiameter = ARange.Span / (APointsCount - 1);
            for (int n = 0; (n < APointsCount); n++)
            {
                double alpha = InvoluteMath.RadiusToAlpha((ARange.Start + n * deltaDiameter) * 0.5, ANominals.Flanks[AFlankdir].GearFlankNominals.Rb);
                double phi = AAngle - APhiB;
                if (alpha > 0)
                    phi += AFlankdir.AsDouble() * InvoluteMath.Evolvence(alpha);
                TVector3D point, normal;
                point = InvoluteMath.InvolutePoint(ANominals.HelixDirection.AsDouble() * ANominals.Lead / (2 * Math.PI) * phi + ANominals.Lead * AWinding, alpha, APhiB, ANominals.Flanks[AFlankdir].GearFlankNominals.Rb, ANominals.Flanks[AFlankdir].GearFlankNominals.Betabn, AFlankdir, ANominals.NominalOrientation, out normal);
                if (ANominals.InternalExternal == TInternalExternal.Internal)
                    normal *= -1;
                if (point.Z.IsInInterval(AHeightRange))
                {
                    res.Add(new TMeasuringPoint(point, normal, double.NaN, 0));
                }
            }
            return res;
        }
        #endregion TRootGenerator

    }
}
