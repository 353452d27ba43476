using System;
using System.IO;
using System.Linq;
using System.Xml;
using InvoluteNX.Host;
using Xunit;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel;

namespace InvoluteNX.Tests
{
    /// <summary>
    /// The gear jobs as the host example starts them, on the sample demo gear (18 teeth, mn 2, helix 15° right).
    /// The sample points carry known errors: a profile slope of 10 µm, a lead slope of 10 µm over 16 mm, tooth 5 of the right
    /// pitch 20 µm out of the flank, the tip circle 10 µm off the axis. Other demo gears' data lie in tests/InvoluteNX.Tests/data.
    /// </summary>
    public class GearModuleTests
    {
        internal static readonly string Samples = Path.Combine(FindRoot(), "host", "samples");
        internal static readonly string Data = Path.Combine(FindRoot(), "tests", "InvoluteNX.Tests", "data");

        private static string FindRoot()
        {
            var directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(directory.FullName, "InvoluteNX.sln")))
                directory = directory.Parent;
            return directory.FullName;
        }

        private static XmlDocument Run(Func<string, WorkpieceResult> AJob, WorkpieceResult AExpected)
        {
            string output = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            Assert.Equal(AExpected, AJob(output));
            var document = new XmlDocument();
            document.Load(output);
            return document;
        }

        private static XmlDocument Evaluate() => Run(o => Program.Evaluate("gear", Path.Combine(Samples, "gear18.xml"), Path.Combine(Samples, "gear18_points.txt"), o), WorkpieceResult.NoError);

        private static double Feature(XmlDocument ADocument, string AObject, string AType)
        {
            var node = (XmlElement)ADocument.SelectSingleNode($"//results/{AObject}/feature[@type='{AType}']");
            return double.Parse(node.GetAttribute("value"), System.Globalization.CultureInfo.InvariantCulture);
        }

        // the values of a feature, one an index
        private static double[] Values(XmlDocument ADocument, string AObject, string AType) =>
            ADocument.SelectNodes($"//results/{AObject}/feature[@type='{AType}']/values/value[@index]").Cast<XmlElement>()
                .Select(v => double.Parse(v.InnerText, System.Globalization.CultureInfo.InvariantCulture)).ToArray();

        [Fact]
        public void GeneratedNominalPointsEvaluateToNoDeviation()
        {
            var results = Run(o => Program.Generate("gear", Path.Combine(Samples, "gear18.xml"), o), WorkpieceResult.NoError);
            foreach (var type in new[] { "Falpha", "fHalpha", "ffalpha" })
                Assert.InRange(Feature(results, "profile[@direction='left']", type), -1e-9, 1e-9);
            Assert.InRange(Feature(results, "pitch[@direction='right']", "Fp"), 0, 1e-9);
            Assert.InRange(Feature(results, "pitch_pair", "Fr"), 0, 1e-9);
        }

        [Fact]
        public void MeasuredErrorsComeBack()
        {
            var results = Evaluate();
            Assert.Equal(0.010, Feature(results, "profile", "fHalpha"), 6);
            Assert.InRange(Feature(results, "profile", "ffalpha"), 0, 1e-6);
            // the lead slope: fHbeta, and the fitted base helix angle turned by 10 µm / 16 mm
            Assert.Equal(0.010, Feature(results, "lead", "fHbeta"), 6);
            Assert.InRange(Feature(results, "lead", "ffbeta"), 0, 1e-6);
            double betab = double.Parse(results.SelectSingleNode("//results/lead/beta_base").InnerText, System.Globalization.CultureInfo.InvariantCulture);
            Assert.Equal(Math.Atan(Math.Tan(0.24567421093291) + 0.010 / 16), betab, 6);

            var values = Values(results, "pitch[@direction='right']", "fp");
            // 20 µm along the normal is 20 µm / cos βb on the base circle and R0 / rb more at the reference circle
            double expected = 0.020 / Math.Cos(0.24567421093291) * 18.635 / 17.4380701607815;
            Assert.Equal(expected, values[4], 4);
            Assert.Equal(-expected, values[5], 4);
            Assert.All(values.Where((v, i) => i != 4 && i != 5), v => Assert.InRange(v, -1e-6, 1e-6));
            Assert.Equal(expected, Feature(results, "pitch[@direction='right']", "Fp"), 4);
            // the balls in the gaps of tooth 5 move with both its flanks
            Assert.InRange(Feature(results, "pitch_pair", "Fr"), 0.0235, 0.0240);

            Assert.Equal(0.020, Feature(results, "circle", "FrD"), 6);
            Assert.Equal(0.010, Feature(results, "circle", "fxD"), 6);
        }

        /// <summary>
        /// gear24 (24 teeth, mn 2.5, αn 25°, β 20° left, x 0.2): leads with a slope and a crowning, pitches with an eccentricity of
        /// 12 µm and one tooth 15 µm out; the lead and ball values expected were computed apart from the kernel (balls of 4.5 mm in the gaps).
        /// </summary>
        [Fact]
        public void LeadFeaturesAndPitchPairOfGear24()
        {
            var results = Run(o => Program.Evaluate("gear", Path.Combine(Data, "gear24.xml"), Path.Combine(Data, "gear24_points.txt"), o), WorkpieceResult.NoError);
            Assert.Equal(0.00976, Feature(results, "lead[@direction='left']", "Fbeta"), 4);
            Assert.Equal(0.00900, Feature(results, "lead[@direction='left']", "fHbeta"), 4);
            Assert.Equal(0.00400, Feature(results, "lead[@direction='left']", "ffbeta"), 4);
            Assert.Equal(0.00500, Feature(results, "lead[@direction='right']", "Fbeta"), 4);
            Assert.Equal(-0.00500, Feature(results, "lead[@direction='right']", "fHbeta"), 4);
            Assert.Equal(0.0, Feature(results, "lead[@direction='right']", "ffbeta"), 4);

            // dimension over two balls by DIN 3960
            var mdk = results.SelectSingleNode("//results/pitch_pair/feature[@type='MdK']/values/value[@characteristic='minimum']");
            Assert.Equal(71.3229, double.Parse(mdk.InnerText, System.Globalization.CultureInfo.InvariantCulture), 3);
            // tooth and gap of each pitch at the pitch position (d 63.8507): transverse arcs that make up the pitch, each within the pitch errors
            double Reference(string AType) => double.Parse(((XmlElement)results.SelectSingleNode($"//results/pitch_pair/feature[@type='{AType}']/values")).GetAttribute("reference_value"), System.Globalization.CultureInfo.InvariantCulture);
            Assert.Equal(Math.PI * 63.8507 / 24, Reference("Ss") + Reference("Es"), 4);
            Assert.All(results.SelectNodes("//results/pitch_pair/feature[@type='As']/values/value[@index]").Cast<XmlElement>(),
                v => Assert.InRange(double.Parse(v.InnerText, System.Globalization.CultureInfo.InvariantCulture), -0.015, 0.015));
        }

        /// <summary>A scan along the tip of tooth 1 of gear22, conical: 20 µm over the tip radius at its middle, ±5 µm at its ends.</summary>
        [Fact]
        public void HelixObjectRunsItsTasks()
        {
            var results = Run(o => Program.Evaluate("gear", Path.Combine(Data, "gear22.xml"), Path.Combine(Data, "helix.txt"), o), WorkpieceResult.NoError);
            var diameters = results.SelectNodes("//results/helix/feature[@type='D']/values/value").Cast<XmlElement>()
                .Select(v => double.Parse(v.InnerText, System.Globalization.CultureInfo.InvariantCulture)).OrderBy(v => v).ToArray();
            Assert.Equal(new[] { 76.2657, 76.2857 }, diameters.Select(v => Math.Round(v, 4)));
            Assert.Equal(76.2757, Feature(results, "helix", "D_mean"), 4);
            Assert.Equal(0.020, Feature(results, "helix", "RD"), 5);
            Assert.Equal(0.010, Feature(results, "helix", "Frx"), 5);
        }

        // gear22 (22 teeth, mn 3, β 20° left, da 76.2357, df 62.7357) with the points of the file, the datastore's text replaced where asked
        private static XmlDocument Evaluate22(string APoints, string ADatastore = "gear22.xml", params (string, string)[] AReplace)
        {
            string datastore = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            File.WriteAllText(datastore, AReplace.Aggregate(File.ReadAllText(Path.Combine(Data, ADatastore)), (text, pair) => text.Replace(pair.Item1, pair.Item2)));
            return Run(o => Program.Evaluate("gear", datastore, Path.Combine(Data, APoints), o), WorkpieceResult.NoError);
        }

        [Fact]
        public void CirclesOfSomeTeethAndOfProbeCentres()
        {
            // the tip circle measured on teeth 1-6 only, 13 µm off the axis
            var partial = Evaluate22("circle_partial.txt");
            Assert.Equal(76.287147, Feature(partial, "circle", "D_mean"), 5);
            Assert.Equal(0.006907, Feature(partial, "circle", "FrD"), 5);
            Assert.Equal(0.013815, Feature(partial, "circle", "RD"), 4);
            Assert.Equal(0.013, Feature(partial, "circle", "fxD"), 5);
            // probe centres with a probe radius of 1 on the diameter 76.2657: the surface lies 1 mm further in, also for the fitted circle
            var probe = Evaluate22("circle_probe.txt", "gear22.xml", ("<circle direction=\"tip\">", "<circle direction=\"tip\"><options><option name=\"fitmode\" value=\"condition_gauss\"/></options>"),
                ("<feature type=\"D_mean\"/>", "<feature type=\"D_mean\"/><feature type=\"D_x\"/>"));
            Assert.Equal(74.2657, Feature(probe, "circle[@direction='tip']", "D_mean"), 4);
            Assert.Equal(74.2657, Feature(probe, "circle[@direction='tip']", "D_x"), 4);
        }

        [Fact]
        public void CylinderFitModesTakeTheFormAboutTheFittedAxis()
        {
            // a cylinder of diameter 60.01 with a 3-lobe form of ±4 µm, its axis 22.4 µm off the machine's: condition_gauss takes the
            // diameters about the fitted axis (the form alone), distance_to_axis about the workpiece axis (form and offset)
            var results = Evaluate22("cylinder_lobed.txt", "gear22_gauss.xml");
            var expected = new[] { ("D_mean", 60.010000), ("FrD", 0.008000), ("RD", 0.016000), ("D_x", 60.010000), ("fxD", 0.022361), ("fcD", 0.044721) };
            foreach (var (type, value) in expected)
                Assert.Equal(value, Feature(results, "cylinder", type), 5);
            Assert.Equal(0.040, Feature(Evaluate22("cylinder_lobed.txt"), "cylinder", "FrD"), 5);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void TransverseSectionLabelsTheFlanksOfTheCollectedProfiles(bool AFeedIn)
        {
            // the nominal transverse section of gear22 with a feed-in on the left flank of tooth 1: profiles collected from it are the nominal's;
            // without the feed-in, phi0 (tooth 1 centred at 0) comes from the tip and root points of the section
            string points = Path.Combine(Data, "transverse_feedin.txt");
            if (!AFeedIn)
                File.WriteAllLines(points = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt"), File.ReadLines(Path.Combine(Data, "transverse_feedin.txt")).TakeWhile(line => !line.StartsWith("feed_in")));
            var results = Evaluate22(points, "gear22_ts.xml");
            Assert.Equal(0, double.Parse(results.SelectSingleNode("//results/transverse_section/phi0").InnerText, System.Globalization.CultureInfo.InvariantCulture), 6);
            Assert.Equal(0.0892, double.Parse(results.SelectSingleNode("//results/transverse_section/tooth_angle").InnerText, System.Globalization.CultureInfo.InvariantCulture), 4);
            foreach (var flank in new[] { "left", "right" })
                Assert.InRange(Feature(results, $"profile[@direction='{flank}']", "Falpha"), 0, 1e-6);
            Assert.Equal(76.2357, Feature(results, "circle[@direction='tip']", "D_mean"), 4);
        }

        [Fact]
        public void AxialPitchPairToothThicknessIsAnArcLength()
        {
            // an axial line on the reference circle over one lead, the right flank of one tooth 10 µm along the axis: 3.64 µm thinner across
            var results = Evaluate22("axial_line.txt");
            Assert.Equal(5.01482, double.Parse(((XmlElement)results.SelectSingleNode("//results/axial_pitch_pair/feature[@type='Ss']/values")).GetAttribute("reference_value"), System.Globalization.CultureInfo.InvariantCulture), 5);
            Assert.Equal(0.010 * Math.Tan(20 * Math.PI / 180), Feature(results, "axial_pitch_pair", "Rs"), 6);
            // each right crossing is paired with the left crossing of its own tooth: the thinner tooth alone deviates
            var deviations = Values(results, "axial_pitch_pair", "As");
            Assert.InRange(deviations[8], -0.0037, -0.0035);
            Assert.All(deviations.Where((v, i) => i != 8), v => Assert.InRange(v, -1e-4, 1e-4));
            // each tooth probed once at another angle and height (left flank of tooth 5 20 µm, right flank of tooth 9 -15 µm along the
            // axis, both thicker): the teeth are paired by the heights where their flanks cross the plane of the scan
            deviations = Values(Evaluate22("axial_pitch.txt"), "axial_pitch_pair", "As");
            Assert.Equal(0.020 * Math.Tan(20 * Math.PI / 180), deviations[4], 5);
            Assert.Equal(0.015 * Math.Tan(20 * Math.PI / 180), deviations[8], 5);
            Assert.Equal(22, deviations.Length);
        }

        [Fact]
        public void AxialPitchOfSomeTeethGivesTheMeasuredTeeth()
        {
            // the scan of axial_pitch.txt on teeth 1-10 only: the pair pairs the measured teeth, the others have no value
            var results = Evaluate22("axial_pitch_partial.txt");
            Assert.Equal(-0.020, Values(results, "axial_pitch[@direction='left']", "Fp")[4], 5);
            var deviations = Values(results, "axial_pitch_pair", "As");
            Assert.Equal(10, deviations.Length);
            Assert.Equal(0.020 * Math.Tan(20 * Math.PI / 180), deviations[4], 5);
        }

        [Fact]
        public void KinkFilterMarksTheEdgeOfATipRelief()
        {
            // the left profile filtered with consider_outside_sharp_bend: the kink before the tip relief is marked as an edge point
            string datastore = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            File.WriteAllText(datastore, File.ReadAllText(Path.Combine(Samples, "gear18.xml")).Replace("<profile direction=\"left\">",
                "<profile direction=\"left\"><options><option name=\"sort_and_filter\"><parameter name=\"filter\"><parameter name=\"wtl\" value=\"0.8\"/>" +
                "<parameter name=\"consider_outside_sharp_bend\" value=\"yes\"/></parameter></option></options>"));
            string points = Path.Combine(Data, "profile_tip_relief.txt");
            var results = Run(o => Program.Evaluate("gear", datastore, points, o), WorkpieceResult.NoError);
            Assert.InRange(double.Parse(results.SelectSingleNode("//results/profile/filter/edge_index").InnerText), 120, 145);
            // four points are too few for the filter's spline: the profile says so and is evaluated unfiltered
            string four = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
            File.WriteAllLines(four, File.ReadLines(points).Skip(1).Take(1).Concat(File.ReadLines(points).Skip(2).Where((line, i) => i % 45 == 0)));
            results = Run(o => Program.Evaluate("gear", datastore, four, o), WorkpieceResult.NoError);
            Assert.Equal("Not enough points for a spline", ((XmlElement)results.SelectSingleNode("//results/profile")).GetAttribute("error"));
        }

        [Fact]
        public void MkaFileWithoutProfileRangesIsRead()
        {
            // the gear names an MKA file (description item 21) that has the lead ranges but not the profile ranges (keys 41-44)
            string mka = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
            File.WriteAllLines(mka, new[] { "HEADER KS.MK.FILE", "! SEPARATOR :", "! UNITS mm", "! PROFILE diameter", "! UNDEFINED -2147483.648",
                "! FILTER LEAD : I80%", "! FILTER PROFILE : I80%", " 21:mn: 2", " 22:z: 18", " 23:beta: 15", " 24:alpha: 20", " 46:d: 37.27 37.27",
                " 47:d: 37.27", " 61:z: -8 -8", " 62:z: -7 -7", " 63:z: 7 7", " 64:z: 8 8", " 65:z: 0 0" });
            string datastore = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            File.WriteAllText(datastore, File.ReadAllText(Path.Combine(Samples, "gear18.xml")).Replace("</drawing>",
                $"</drawing><description><item index=\"21\" title=\"MKA file\">{mka}</item></description>"));
            Run(o => Program.Evaluate("gear", datastore, Path.Combine(Samples, "gear18_points.txt"), o), WorkpieceResult.NoError);
        }

        [Fact]
        public void PointsFileMistakesEndWithAMessage()
        {
            IWorkpieceNX gear = new CoGearNX();
            Program.AddObjects(gear, new[] { "involute_plane", "1 2 3", "", "helix direction=tip", "37.8 4.7 -12" });
            Assert.Contains("<helix", gear.DataStore.xml);
            Assert.Equal(1, Program.Main(new[] { "evaluate", "gear", Path.Combine(Data, "missing.xml"), Path.Combine(Data, "helix.txt"), Path.GetTempFileName() }));
        }

        [Fact]
        public void GearThatIsNoDemoDataIsRefusedWithoutLicence()
        {
            string datastore = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            File.WriteAllText(datastore, File.ReadAllText(Path.Combine(Samples, "gear18.xml")).Replace("<number_of_teeth>18<", "<number_of_teeth>19<"));
            var results = Run(o => Program.Generate("gear", datastore, o), WorkpieceResult.NoLicence);
            Assert.Equal("licence missing", ((XmlElement)results.SelectSingleNode("//results")).GetAttribute("error"));
            Assert.Null(results.SelectSingleNode("//results//feature"));
        }
    }
}
