using System;
using System.IO;
using System.Xml;
using InvoluteNX.Host;
using Xunit;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel;

namespace InvoluteNX.Tests
{
    /// <summary>
    /// The worm jobs on the sample ZI worm (2 threads, mn 2, lead angle 6° right). The worm module has no demo data, so without a
    /// licence it refuses; the tests begin behind that check, with the evaluation steps that follow it.
    /// </summary>
    public class WormModuleTests
    {
        private static readonly string Samples = GearModuleTests.Samples;

        private class WormPastLicence : CoWormNX
        {
            // the steps of the workpiece's evaluation that follow its licence check
            public XmlDocument EvaluatePastLicence(WorkpieceResult AExpected)
            {
                DoPrepareEvaluate(null);
                EvaluationNode = DataStore.GetNode("gear_data_interface_format/evaluation/" + ModuleName);
                Assert.Equal(WorkpieceResult.NoError, DoSetAndCheckNominalParameters());
                DoCalculateMeasurementParameter();
                Assert.Equal(AExpected, DoEvaluateAllPointObjects());
                var document = new XmlDocument();
                document.LoadXml(DataStore.xml);
                return document;
            }
        }

        /// <summary>
        /// Create is overridden so that the generated worm is a WormPastLicence
        /// </summary>
        private class GeneratorPastLicence : CoWormGeneratorNX
        {
            protected override CoWormNX Create() => new WormPastLicence();
        }

        private static WormPastLicence Load(string ADatastore)
        {
            var worm = new WormPastLicence();
            Program.CopyDatastore(Program.Load(ADatastore), worm.DataStore);
            return worm;
        }

        private static double Feature(XmlDocument ADocument, string AObject, string AType) =>
            double.Parse(((XmlElement)ADocument.SelectSingleNode($"//results/{AObject}/feature[@type='{AType}']")).GetAttribute("value"), System.Globalization.CultureInfo.InvariantCulture);

        [Fact]
        public void GeneratedWormEvaluatesToNoPitchDeviation()
        {
            string datastore = Path.Combine(Samples, "worm.xml");
            // the cast holds only because of the overridden Create
            var worm = (WormPastLicence)new GeneratorPastLicence().Generate(w => Program.CopyDatastore(Program.Load(datastore), w.DataStore), Program.Load(datastore));
            var results = worm.EvaluatePastLicence(WorkpieceResult.NoError);
            foreach (var flank in new[] { "left", "right" })
            {
                Assert.InRange(Feature(results, $"axial_pitch[@direction='{flank}']", "Fp"), 0, 1e-6);
                Assert.InRange(Feature(results, $"pitch[@direction='{flank}']", "Fp"), 0, 1e-6);
            }
            // exactly two profile objects carry a phi_baseN element
            Assert.Equal(2, results.SelectNodes("//results/profile[phi_baseN]").Count);
        }

        [Fact]
        public void AxialPitchDeviationAndToothThicknessComeBack()
        {
            var worm = Load(Path.Combine(Samples, "worm.xml"));
            Program.AddObjects(worm, File.ReadAllLines(Path.Combine(Samples, "worm_points.txt")));
            var results = worm.EvaluatePastLicence(WorkpieceResult.NoError);
            // 20 µm along the flank normal is 20 µm / sin(βb) axially (sin βb = sin 84° cos 20°), on its own winding
            double expected = 0.020 / (Math.Sin(84.0 * Math.PI / 180.0) * Math.Cos(20.0 * Math.PI / 180.0));
            Assert.Equal(expected, Feature(results, "axial_pitch[@direction='left']", "Fp"), 4);
            Assert.InRange(Feature(results, "axial_pitch[@direction='right']", "Fp"), 0, 1e-6);
            // the pitch pair: the sample's pitches lie on the nominal flanks, each tooth π mx / 2 thick axially
            var thickness = results.SelectNodes("//results/pitch_pair/feature[@type='Ss']/values/value[@index]");
            // exactly two indexed values
            Assert.Equal(2, thickness.Count);
            foreach (XmlNode value in thickness)
                Assert.Equal(Math.PI * 2.01102 / 2, double.Parse(value.InnerText, System.Globalization.CultureInfo.InvariantCulture), 4);
        }

        [Fact]
        public void AxialPitchOfAOneThreadWormComparesItsWindings()
        {
            // worm1: 1 thread, mn 3, lead angle 4° left; the third of four windings of the left flank 20 µm out along the normal
            var worm = Load(Path.Combine(GearModuleTests.Data, "worm1.xml"));
            Program.AddObjects(worm, File.ReadAllLines(Path.Combine(GearModuleTests.Data, "worm1_axial_points.txt")));
            var results = worm.EvaluatePastLicence(WorkpieceResult.NoError);
            // lead angle 4°: sin 86° cos 20° ≈ 0.93740, so 0.020 / 0.93740 ≈ 0.02134 mm
            Assert.Equal(0.02134, Feature(results, "axial_pitch[@direction='left']", "Fp"), 5);
            Assert.InRange(Feature(results, "axial_pitch[@direction='right']", "Fp"), 0, 1e-6);
        }

        [Fact]
        public void WormNominalsWithoutModelOrHelixAreRejected()
        {
            string sample = File.ReadAllText(Path.Combine(Samples, "worm.xml"));
            foreach (var (broken, error) in new[]
            {
                (sample.Replace("<worm_model>ZI</worm_model>", ""), "Worm model not defined"),
                (sample.Replace("direction=\"right\">84<", "direction=\"straight\">84<"), "invalid nominal_data (helix_direction)"),
            })
            {
                string datastore = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
                // each broken copy gets its own temp file, so the sample stays untouched
                File.WriteAllText(datastore, broken);
                var worm = Load(datastore);
                // loading the nominals alone refuses the data and writes the error onto the
                // results node
                Assert.Equal(WorkpieceResult.InvalidNominalParameter, worm.Nominals.Load(worm));
                Assert.Equal(error, worm.DataStore.GetNode("gear_data_interface_format/results").GetAttributeValue("error", ""));
            }
        }
    }
}
