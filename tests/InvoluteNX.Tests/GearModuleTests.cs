using System;
using System.IO;
using System.Linq;
using System.Xml;
using InvoluteNX.Host;
using Xunit;
using Zenlelio.DortaRa.InvoluteNX.Common;

namespace InvoluteNX.Tests
{
    /// <summary>
    /// The gear jobs as the host example starts them, on the sample demo gear (18 teeth, mn 2, helix 15° right).
    /// The sample points carry known errors: a profile slope of 10 µm, a lead slope of 10 µm over 16 mm, tooth 5 of the right
    /// pitch 20 µm out of the flank, the tip circle 10 µm off the axis.
    /// </summary>
    public class GearModuleTests
    {
        internal static readonly string Samples = Path.Combine(FindRoot(), "host", "samples");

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
        public void ProfileAndLeadSlopesComeBack()
        {
            var results = Evaluate();
            Assert.Equal(0.010, Feature(results, "profile", "fHalpha"), 6);
            Assert.InRange(Feature(results, "profile", "ffalpha"), 0, 1e-6);
            // the lead slope turns the fitted base helix angle: tan(βb) grows by 10 µm / 16 mm
            double betab = double.Parse(results.SelectSingleNode("//results/lead/beta_base").InnerText, System.Globalization.CultureInfo.InvariantCulture);
            Assert.Equal(Math.Atan(Math.Tan(0.24567421093291) + 0.010 / 16), betab, 6);
        }

        [Fact]
        public void PitchErrorOfOneToothComesBackOnItsPitches()
        {
            var results = Evaluate();
            var values = results.SelectNodes("//results/pitch[@direction='right']/feature[@type='fp']/values/value[@index]").Cast<XmlElement>()
                .Select(v => double.Parse(v.InnerText, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            // 20 µm along the normal is 20 µm / cos βb on the base circle and R0 / rb more at the reference circle
            double expected = 0.020 / Math.Cos(0.24567421093291) * 18.635 / 17.4380701607815;
            Assert.Equal(expected, values[4], 4);
            Assert.Equal(-expected, values[5], 4);
            Assert.All(values.Where((v, i) => i != 4 && i != 5), v => Assert.InRange(v, -1e-6, 1e-6));
            Assert.Equal(expected, Feature(results, "pitch[@direction='right']", "Fp"), 4);
            Assert.InRange(Feature(results, "pitch_pair", "Fr"), 0.001, expected);
        }

        [Fact]
        public void CircleEccentricityComesBackAsRunout()
        {
            var results = Evaluate();
            Assert.Equal(0.020, Feature(results, "circle", "FrD"), 6);
            Assert.Equal(0.010, Feature(results, "circle", "fxD"), 6);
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
