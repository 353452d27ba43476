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
    /// The linear spline job as the host example starts it, on the sample demo parallel key spline (8 keys, width 7, d 36/40):
    /// both profiles of key 1 on the nominal flanks, the left pitch with the third key 20 µm out along the normal.
    /// </summary>
    public class LinearSplineModuleTests
    {
        private static XmlDocument Evaluate(string AReplace, string ABy, WorkpieceResult AExpected)
        {
            string datastore = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            string text = File.ReadAllText(Path.Combine(GearModuleTests.Samples, "spline8.xml"));
            File.WriteAllText(datastore, AReplace == null ? text : text.Replace(AReplace, ABy));
            string output = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            Assert.Equal(AExpected, Program.Evaluate("linear_spline", datastore, Path.Combine(GearModuleTests.Samples, "spline8_points.txt"), output));
            var document = new XmlDocument();
            document.Load(output);
            return document;
        }

        private static double Value(XmlNode ANode, string AAttribute) =>
            double.Parse(((XmlElement)ANode).GetAttribute(AAttribute), System.Globalization.CultureInfo.InvariantCulture);

        [Fact]
        public void ProfilesOnTheNominalAndTheDisplacedKeyComeBack()
        {
            var results = Evaluate(null, null, WorkpieceResult.NoError);
            var deviations = results.SelectNodes("//results/profile/measuring_points/point").Cast<XmlNode>().Select(p => Value(p, "f")).ToArray();
            Assert.Equal(40, deviations.Length);
            Assert.All(deviations, f => Assert.InRange(f, -1e-6, 1e-6));
            Assert.InRange(Value(results.SelectSingleNode("//results/pitch[@direction='left']/feature[@type='Fp']"), "value"), 0.019, 0.022);
            Assert.InRange(Value(results.SelectSingleNode("//results/pitch[@direction='right']/feature[@type='Fp']"), "value"), 0, 1e-6);
            // the third key, counted from key 1 of the profiles
            Assert.InRange(double.Parse(results.SelectSingleNode("//results/pitch[@direction='left']/feature[@type='Fp']/values/value[@index='2']").InnerText, System.Globalization.CultureInfo.InvariantCulture), -0.022, -0.019);
            Assert.All(results.SelectNodes("//results/profile/counting_no").Cast<XmlNode>(), n => Assert.Equal("1", n.InnerText));
        }

        /// <summary>
        /// spline20 (20 keys, 42/46, width 4.5): profiles of keys 1 (both flanks) and 6 (left), both pitches with key 4 turned by
        /// −0.5 mrad (11 µm at d 44) and an eccentricity; the pitches are evaluated with the profiles and alone.
        /// </summary>
        [Fact]
        public void KeysKeepTheirIndicesOnBothPitchesWithAndWithoutProfiles()
        {
            var lines = File.ReadAllLines(Path.Combine(GearModuleTests.Data, "spline20_points.txt"));
            var pitchesOnly = lines.SkipWhile(l => !l.StartsWith("pitch")).ToArray();
            foreach (var points in new[] { lines, pitchesOnly })
            {
                string pointsFile = Path.GetTempFileName(), output = Path.GetTempFileName();
                File.WriteAllLines(pointsFile, points);
                Assert.Equal(WorkpieceResult.NoError, Program.Evaluate("linear_spline", Path.Combine(GearModuleTests.Data, "spline20.xml"), pointsFile, output));
                var results = new XmlDocument();
                results.Load(output);
                foreach (var flank in new[] { "left", "right" })
                {
                    double Fp(int AIndex) => double.Parse(results.SelectSingleNode($"//results/pitch[@direction='{flank}']/feature[@type='fp']/values/value[@index='{AIndex}']").InnerText, System.Globalization.CultureInfo.InvariantCulture);
                    Assert.Equal(0.011, Fp(3), 5);
                    Assert.Equal(-0.011, Fp(4), 5);
                }
                Assert.Equal(0.02105, Value(results.SelectSingleNode("//results/pitch[@direction='left']/feature[@type='Fp']"), "value"), 5);
                if (points == lines)
                    Assert.Equal(new[] { "1", "1", "6" }, results.SelectNodes("//results/profile/counting_no").Cast<XmlNode>().Select(n => n.InnerText));
            }
        }

        [Fact]
        public void SplineWithoutModelOrNotDemoDataIsRefused()
        {
            var results = Evaluate("<linear_model>parallel_key</linear_model>", "<linear_model>spur</linear_model>", WorkpieceResult.InvalidNominalParameter);
            Assert.Equal("Spline model not defined", ((XmlElement)results.SelectSingleNode("//results")).GetAttribute("error"));
            results = Evaluate("<number_of_teeth>8<", "<number_of_teeth>9<", WorkpieceResult.NoLicence);
            Assert.Equal("licence missing", ((XmlElement)results.SelectSingleNode("//results")).GetAttribute("error"));
        }
    }
}
