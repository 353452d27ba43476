/*
 * Runs the linear spline job through Program.Evaluate on a copy of the spline8 sample datastore,
 * optionally with one text substitution, and reads the results from the XML it writes. The tests
 * check that key 1's profiles show no deviation and that the left pitch shows the displaced third
 * key, also when only pitch points are given. They also check the refusal codes and error messages
 * for an undefined model and for non-demo data.
 */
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
        /// <summary>
        /// Copies spline8.xml to a temp file, replacing every occurrence of AReplace by ABy when
        /// AReplace is not null. It then asserts the expected result code and loads the output,
        /// which is written even on refusal. A null APoints falls back to the sample points file.
        /// </summary>
        private static XmlDocument Evaluate(string AReplace, string ABy, WorkpieceResult AExpected, string APoints = null)
        {
            string datastore = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            string text = File.ReadAllText(Path.Combine(GearModuleTests.Samples, "spline8.xml"));
            File.WriteAllText(datastore, AReplace == null ? text : text.Replace(AReplace, ABy));
            string output = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            Assert.Equal(AExpected, Program.Evaluate("linear_spline", datastore, APoints ?? Path.Combine(GearModuleTests.Samples, "spline8_points.txt"), output));
            var document = new XmlDocument();
            document.Load(output);
            return document;
        }

        /// <summary>
        /// A missing attribute gives an empty string, so the parse throws rather than returning a
        /// default.
        /// </summary>
        private static double Value(XmlNode ANode, string AAttribute) =>
            double.Parse(((XmlElement)ANode).GetAttribute(AAttribute), System.Globalization.CultureInfo.InvariantCulture);

        [Fact]
        public void ProfilesOnTheNominalAndTheDisplacedKeyComeBack()
        {
            var results = Evaluate(null, null, WorkpieceResult.NoError);
            // The f attribute of every measuring point: 40 points over both profiles of key 1.
            var deviations = results.SelectNodes("//results/profile/measuring_points/point").Cast<XmlNode>().Select(p => Value(p, "f")).ToArray();
            Assert.Equal(40, deviations.Length);
            Assert.All(deviations, f => Assert.InRange(f, -1e-6, 1e-6));
            // The 20 µm displacement along the normal gives a left Fp between 19 and 22 µm; the
            // right pitch stays at zero.
            Assert.InRange(Value(results.SelectSingleNode("//results/pitch[@direction='left']/feature[@type='Fp']"), "value"), 0.019, 0.022);
            Assert.InRange(Value(results.SelectSingleNode("//results/pitch[@direction='right']/feature[@type='Fp']"), "value"), 0, 1e-6);
            // the third key, counted from key 1 of the profiles, and so when the pitches are measured alone
            double ThirdKey(XmlDocument AResults) => double.Parse(AResults.SelectSingleNode("//results/pitch[@direction='left']/feature[@type='Fp']/values/value[@index='2']").InnerText, System.Globalization.CultureInfo.InvariantCulture);
            // Index 2 is the third key, counted from zero; its single deviation comes out
            // negative.
            Assert.InRange(ThirdKey(results), -0.022, -0.019);
            Assert.All(results.SelectNodes("//results/profile/counting_no").Cast<XmlNode>(), n => Assert.Equal("1", n.InnerText));
            string pitchesOnly = Path.GetTempFileName();
            // SkipWhile drops every line before the first one starting with "pitch", so only pitch
            // objects remain, and the third key must still land at index 2.
            File.WriteAllLines(pitchesOnly, File.ReadAllLines(Path.Combine(GearModuleTests.Samples, "spline8_points.txt")).SkipWhile(l => !l.StartsWith("pitch")));
            Assert.InRange(ThirdKey(Evaluate(null, null, WorkpieceResult.NoError, pitchesOnly)), -0.022, -0.019);
        }

        [Fact]
        public void SplineWithoutModelOrNotDemoDataIsRefused()
        {
            // Turning linear_model into spur leaves no spline model: the result is
            // InvalidNominalParameter, with the message on the results element.
            var results = Evaluate("<linear_model>parallel_key</linear_model>", "<linear_model>spur</linear_model>", WorkpieceResult.InvalidNominalParameter);
            Assert.Equal("Spline model not defined", ((XmlElement)results.SelectSingleNode("//results")).GetAttribute("error"));
            // The trailing "<" makes the match hit only a tooth count of exactly 8; 9 keys is no
            // longer demo data and is refused with NoLicence.
            results = Evaluate("<number_of_teeth>8<", "<number_of_teeth>9<", WorkpieceResult.NoLicence);
            Assert.Equal("licence missing", ((XmlElement)results.SelectSingleNode("//results")).GetAttribute("error"));
        }
    }
}
