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
            var channels = Program.LoadChannels(Path.Combine(GearModuleTests.Samples, "channels.xml"));
            Assert.Equal(new[] { "galreriaChannelNominalGDI", "galreriaChannelQuality", "galreriaChannelTolerance" }, channels.Select(c => c.Name));
            Assert.Equal("InvoluteNX - nominal data", channels[0].Title);
            Assert.Equal(new[] { "load", "save", "copy" }, channels[0].SupportedCommands);
        }

        [Fact]
        public void MessageWrittenToThePipeArrivesAtTheServer()
        {
            Assert.Equal("hello pipe", Program.SendThroughPipe("involutenx_" + Guid.NewGuid().ToString("N"), "hello pipe"));
        }

        [Fact]
        public void CancellingThroughTheCallbackHelperStopsTheEvaluation()
        {
            string output = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            Assert.Equal(WorkpieceResult.EvaluationCanceled, Program.Evaluate("gear", Path.Combine(GearModuleTests.Samples, "gear18.xml"),
                Path.Combine(GearModuleTests.Samples, "gear18_points.txt"), output, Program.CancelAtFirstReport()));
            var results = new XmlDocument();
            results.Load(output);
            Assert.Null(results.SelectSingleNode("//results/profile/feature"));
        }
    }
}
