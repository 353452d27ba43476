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
    /// The bevel job as the host example starts it, on the sample demo spiral bevel gear (20 teeth, module 3, pitch cone 45°):
    /// nominal grids of both flanks; measured left flank with a profile slope of 10 µm along the normal from root to tip, the right
    /// flank on its grid; tooth 5 of the left pitch 20 µm out along the normal.
    /// </summary>
    public class BevelModuleTests
    {
        /// <summary>
        /// Copies bevel20.xml to a fresh temp file. With AReplace set, every occurrence is replaced
        /// to build a variant.
        /// </summary>
        private static string Sample(string AReplace = null, string ABy = null)
        {
            string text = File.ReadAllText(Path.Combine(GearModuleTests.Samples, "bevel20.xml"));
            string datastore = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            File.WriteAllText(datastore, AReplace == null ? text : text.Replace(AReplace, ABy));
            return datastore;
        }

        private static XmlDocument Evaluate(string ADatastore, WorkpieceResult AExpected)
        {
            string output = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            // The result code is checked first; the output file is read for error results too.
            Assert.Equal(AExpected, Program.Evaluate("bevel", ADatastore, Path.Combine(GearModuleTests.Samples, "bevel20_points.txt"), output));
            var document = new XmlDocument();
            document.Load(output);
            return document;
        }

        /// <summary>
        /// Parsed with InvariantCulture so the machine's culture does not matter.
        /// </summary>
        private static double Value(XmlDocument ADocument, string APath) =>
            double.Parse(ADocument.SelectSingleNode(APath).InnerText, System.Globalization.CultureInfo.InvariantCulture);

        [Fact]
        public void FlankTopographyAndPitchShowTheKnownErrors()
        {
            var results = Evaluate(Sample(), WorkpieceResult.NoError);
            string ff = "//results/flank[@direction='{0}']/feature[@type='ff']/values/value[@characteristic='{1}']";
            // Values are in mm. The untouched right flank must be flat within 1 nm, and the left
            // flank's 10 µm slope gives a range of 9.5 to 11 µm.
            Assert.InRange(Value(results, string.Format(ff, "right", "maximum")) - Value(results, string.Format(ff, "right", "minimum")), 0, 1e-6);
            Assert.InRange(Value(results, string.Format(ff, "left", "maximum")) - Value(results, string.Format(ff, "left", "minimum")), 0.0095, 0.011);
            var fp = results.SelectNodes("//results/pitch[@direction='left']/feature[@type='Fp']/values/value[@index]").Cast<XmlNode>()
                .Select(v => double.Parse(v.InnerText, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            Assert.Equal(20, fp.Length);
            // Index 4 is tooth 5, the one moved by 20 µm; every other pitch value stays within 1
            // nm.
            Assert.InRange(Math.Abs(fp[4]), 0.020, 0.030);
            Assert.All(fp.Where((v, i) => i != 4), v => Assert.InRange(v, -1e-6, 1e-6));
        }

        /// <summary>bevel16 (16 teeth, left hand 30°, pitch cone 30°): both pitches of the whole gear shifted by 10 µm.</summary>
        [Theory]
        [InlineData("teeth")]
        [InlineData("gaps")]
        public void RunoutOfAShiftedGearIsTheBallsRadialDisplacement(string ACounting)
        {
            string datastore = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            // Replaces every type="teeth" so the same data also run with gaps counted.
            File.WriteAllText(datastore, File.ReadAllText(Path.Combine(GearModuleTests.Data, "bevel16.xml")).Replace("type=\"teeth\"", $"type=\"{ACounting}\""));
            string output = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            Assert.Equal(WorkpieceResult.NoError, Program.Evaluate("bevel", datastore, Path.Combine(GearModuleTests.Data, "bevel16_ecc_points.txt"), output));
            var results = new XmlDocument();
            results.Load(output);
            double Feature(string AType) => double.Parse(((XmlElement)results.SelectSingleNode($"//results/pitch_pair/feature[@type='{AType}']")).GetAttribute("value"), System.Globalization.CultureInfo.InvariantCulture);
            // the ball sits in the gaps whatever is counted: it moves radially by twice the shift, 20 µm, taken at the reference radius de/2
            // (21.3 µm; a ball over a tooth gives 18.0 µm, flanks two pitches apart 138 µm)
            Assert.InRange(Feature("Fr"), 0.0210, 0.0216);
            // fe must be half of Fr to three decimals, about 10.7 µm.
            Assert.Equal(Feature("Fr") / 2, Feature("fe"), 3);
        }

        [Fact]
        public void BevelWithoutGridOrNotDemoDataIsRefused()
        {
            // An unknown grid direction gives an evaluation error and no feature at all.
            var results = Evaluate(Sample("<grid direction=\"left\"", "<grid direction=\"none\""), WorkpieceResult.EvaluationError);
            Assert.Null(results.SelectSingleNode("//results//feature"));
            // With 19 teeth it is no longer the demo gear, so without a licence it is refused and
            // the error attribute is set.
            results = Evaluate(Sample("<number_of_teeth>20<", "<number_of_teeth>19<"), WorkpieceResult.NoLicence);
            Assert.Equal("licence missing", ((XmlElement)results.SelectSingleNode("//results")).GetAttribute("error"));
        }
    }
}
