using System;
using System.IO;
using System.Xml;
using InvoluteNX.Host;
using Xunit;
using Zenlelio.DortaRa.InvoluteNX.Common;

namespace InvoluteNX.Tests
{
    /// <summary>
    /// The nominal data channel's commands through ExecuteCommand, as the host example calls it. The channel lower-cases file
    /// names (as Windows paths may be), so the files are handed over from the temporary folder.
    /// </summary>
    public class ChannelTests
    {
        private static string Temporary() => Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");

        private static string SampleCopy(string AName)
        {
            string file = Temporary();
            File.Copy(Path.Combine(GearModuleTests.Samples, AName), file);
            return file;
        }

        private static XmlDocument Run(string ACommand, string ADatastoreFile = null, ChannelResult AExpected = ChannelResult.NoError)
        {
            string output = Temporary();
            Assert.Equal(AExpected, Program.NominalDataChannel(ACommand, output, ADatastoreFile));
            var document = new XmlDocument();
            document.Load(output);
            return document;
        }

        [Fact]
        public void LoadFillsTheWorkpieceAndMissingFilesAreReported()
        {
            var workpiece = Run("load " + SampleCopy("gear18.xml"));
            foreach (var path in new[] { "system", "nominals/basics/data[number_of_teeth='18']", "identification/drawing", "evaluation/profile", "measurement/profile" })
                Assert.NotNull(workpiece.SelectSingleNode("/gear_data_interface_format/" + path));
            Run("load " + Temporary(), null, ChannelResult.CommandFailed_FileNotFound);
        }

        [Fact]
        public void CopyAlsoTakesTheResults()
        {
            string evaluated = Temporary();
            Program.Evaluate("gear", Path.Combine(GearModuleTests.Samples, "gear18.xml"), Path.Combine(GearModuleTests.Samples, "gear18_points.txt"), evaluated);
            Assert.NotNull(Run("copy " + evaluated).SelectSingleNode("//results/profile/feature[@type='fHalpha']"));
            Assert.Null(Run("load " + evaluated).SelectSingleNode("//results/profile"));
        }

        [Fact]
        public void SavedDatastoreLoadsBackEqual()
        {
            string saved = Temporary();
            var before = Run("save " + saved, Path.Combine(GearModuleTests.Samples, "gear18.xml"));
            Assert.Equal(before.OuterXml, Run("load " + saved).OuterXml);
        }

        [Fact]
        public void OldFormatArrivesConverted()
        {
            var workpiece = Run("load " + SampleCopy("gear18_v1.xml"));
            Assert.Equal("18", workpiece.SelectSingleNode("//nominals/basics/data/number_of_teeth").InnerText);
            Assert.Equal("clockwise", ((XmlElement)workpiece.SelectSingleNode("//nominals/basics/data/counting")).GetAttribute("direction"));
            var falpha = (XmlElement)workpiece.SelectSingleNode("//evaluation/profile[@direction='left']/tasks/task[@type='calculate Falpha']/feature/tolerance");
            Assert.Equal("0.011", falpha.GetAttribute("plain"));
            Assert.Equal("35.8", ((XmlElement)workpiece.SelectSingleNode("//evaluation/profile[@direction='left']/ranges/range[@name='main']/regression")).GetAttribute("df"));
        }

        [Fact]
        public void GetCommandsListsLoadSaveAndCopy()
        {
            var info = Run("get commands");
            Assert.Equal(3, info.SelectNodes("//command[@name='get commands']/command[.='load' or .='save' or .='copy']").Count);
        }
    }
}
