/*
 * Exercises what the host offers besides evaluation: loading channels from an XML list, the
 * licence check, per-object point results written to a side file, a named-pipe round trip and
 * cancelling through a callback helper. Each test calls a static Program member directly and
 * checks its return value or the files it writes. Outputs go to temporary files named by fresh
 * GUIDs, so no test reads another's results.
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
    /// What the host uses besides the modules: the channel loader, the pipe server and the callback helper.
    /// </summary>
    public class HostServicesTests
    {
        [Fact]
        public void LoaderCreatesTheChannelsByTheirClsid()
        {
            // The sample list yields three channels in list order, and names, titles and commands
            // are compared position by position.
            var channels = Program.LoadChannels(Path.Combine(GearModuleTests.Samples, "channels.xml"));
            Assert.Equal(new[] { "galreriaChannelNominalGDI", "galreriaChannelQuality", "galreriaChannelTolerance" }, channels.Select(c => c.Name));
            Assert.Equal(new[] { "InvoluteNX - nominal data", "InvoluteNX quality", "InvoluteNX tolerance" }, channels.Select(c => c.Title));
            Assert.Equal(new[] { "load", "save", "copy" }, channels[0].SupportedCommands);
            // a renamed channel keeps what the channel answered under its own name
            string list = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            // Only the rename attribute changes the name: the title and commands asserted below
            // match the first sample channel's, so they come from the channel itself.
            File.WriteAllText(list, "<channels><channel clsid=\"{01969BE1-BC02-442A-ACC6-36FB2DDB1A8D}\" rename=\"mine\"/></channels>");
            var renamed = Program.LoadChannels(list).Single();
            Assert.Equal(("mine", "InvoluteNX - nominal data"), (renamed.Name, renamed.Title));
            Assert.Equal(new[] { "load", "save", "copy" }, renamed.SupportedCommands);
        }

        [Fact]
        public void EveryLicenceIsRefused()
        {
            var gear = new Zenlelio.DortaRa.InvoluteNX.Kernel.CoGearNX();
            // Any result other than NoError passes; the test does not pin which refusal code comes
            // back.
            Assert.NotEqual(LicenceResult.NoError, ((ILicenceNX)gear).SetLicence("<licence><module name=\"gear\"/></licence>", "<sanity key=\"AAAA\"/>"));
        }

        [Fact]
        public void PointResultsOfEachObjectAreWrittenForTheCharts()
        {
            string output = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml"), pointResults = Path.GetTempFileName();
            // Null passes no callback; the last argument names the file that receives each
            // object's point results.
            Program.Evaluate("gear", Path.Combine(GearModuleTests.Samples, "gear18.xml"), Path.Combine(GearModuleTests.Samples, "gear18_points.txt"), output, null, pointResults);
            var lines = File.ReadAllLines(pointResults);
            // Header lines start with a letter and point lines do not, so this picks the five
            // object headers in the order they were written.
            Assert.Equal(new[] { "profile 1 left", "lead 2 left", "pitch 3 right", "pitch 4 left", "circle 5 tip" }, lines.Where(l => char.IsLetter(l[0])));
            // the profile's points carry the 10 µm slope: their deviations span about 10 µm
            var profile = lines.Skip(1).TakeWhile(l => !char.IsLetter(l[0])).Select(l => double.Parse(l.Split(' ')[3], System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            Assert.InRange(profile.Max() - profile.Min(), 0.009, 0.011);
        }

        [Fact]
        public void MessageWrittenToThePipeArrivesAtTheServer()
        {
            // A fresh GUID in "N" form gives a pipe name that no other run uses, so parallel tests
            // cannot collide.
            Assert.Equal("hello pipe", Program.SendThroughPipe("involutenx_" + Guid.NewGuid().ToString("N"), "hello pipe"));
        }

        [Fact]
        public void CancellingThroughTheCallbackHelperStopsTheEvaluation()
        {
            string output = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            // The helper stops at the first progress report: the result is EvaluationCanceled, yet
            // an output file is still written and loaded below.
            Assert.Equal(WorkpieceResult.EvaluationCanceled, Program.Evaluate("gear", Path.Combine(GearModuleTests.Samples, "gear18.xml"),
                Path.Combine(GearModuleTests.Samples, "gear18_points.txt"), output, Program.CancelAtFirstReport()));
            var results = new XmlDocument();
            results.Load(output);
            Assert.Null(results.SelectSingleNode("//results/profile/feature"));
        }
    }
}
