/*
 * Drives the host's channel entry point with a channel name, a command, an output file and,
 * optionally, a datastore and a points file, then reads the output file back as XML. Run targets
 * the nominal data channel, and Evaluated targets the quality or tolerance channel on the gear18
 * sample with its measured points. Each helper first asserts the returned ChannelResult and then
 * loads the output whatever that result is, so even a failing command must leave readable XML
 * behind. The last test bypasses the host and reuses one tolerance channel object on two
 * workpieces evaluated in process.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using InvoluteNX.Host;
using Xunit;
using Zenlelio.DortaRa.InvoluteNX.ChannelTolerance;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel;

namespace InvoluteNX.Tests
{
    /// <summary>
    /// The channels' commands through ExecuteCommand, as the host example calls them: the nominal data channel (it lower-cases
    /// file names, as Windows paths may be, so the files are handed over from the temporary folder), and the quality and
    /// tolerance channels on the evaluated demo gear.
    /// </summary>
    public class ChannelTests
    {
        /// <summary>
        /// Each call yields a fresh GUID path in the temporary folder and creates no file; this is
        /// why it also serves as a path that is certain not to exist.
        /// </summary>
        private static string Temporary() => Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");

        /// <summary>
        /// The load command reads a copy in the temporary folder rather than the sample file
        /// itself.
        /// </summary>
        private static string SampleCopy(string AName)
        {
            string file = Temporary();
            File.Copy(Path.Combine(GearModuleTests.Samples, AName), file);
            return file;
        }

        /// <summary>
        /// The result code is asserted before the output is parsed, so an unexpected code fails the
        /// test before any XML error can occur.
        /// </summary>
        private static XmlDocument Run(string ACommand, string ADatastoreFile = null, ChannelResult AExpected = ChannelResult.NoError)
        {
            string output = Temporary();
            Assert.Equal(AExpected, Program.Channel("nominal_gdi", ACommand, output, ADatastoreFile));
            var document = new XmlDocument();
            document.Load(output);
            return document;
        }

        [Fact]
        public void LoadFillsTheWorkpieceAndMissingFilesAreReported()
        {
            var workpiece = Run("load " + SampleCopy("gear18.xml"));
            // The number_of_teeth predicate checks the loaded content, not only that the node is
            // present.
            foreach (var path in new[] { "system", "nominals/basics/data[number_of_teeth='18']", "identification/drawing", "evaluation/profile", "measurement/profile" })
                Assert.NotNull(workpiece.SelectSingleNode("/gear_data_interface_format/" + path));
            // Temporary never writes its file, so load must answer with FileNotFound, and the
            // output is still expected to be loadable XML.
            Run("load " + Temporary(), null, ChannelResult.CommandFailed_FileNotFound);
        }

        [Fact]
        public void CopyAlsoTakesTheResults()
        {
            string evaluated = Temporary();
            // Produces an evaluated datastore with a results section; the evaluation's own return
            // value is not checked here.
            Program.Evaluate("gear", Path.Combine(GearModuleTests.Samples, "gear18.xml"), Path.Combine(GearModuleTests.Samples, "gear18_points.txt"), evaluated);
            // copy keeps the results of the source file, whereas load of the same file drops them.
            Assert.NotNull(Run("copy " + evaluated).SelectSingleNode("//results/profile/feature[@type='fHalpha']"));
            Assert.Null(Run("load " + evaluated).SelectSingleNode("//results/profile"));
        }

        [Fact]
        public void SavedDatastoreLoadsBackEqual()
        {
            string saved = Temporary();
            // The datastore argument supplies the workpiece that save writes, so saving and
            // loading again must give identical XML text.
            var before = Run("save " + saved, Path.Combine(GearModuleTests.Samples, "gear18.xml"));
            Assert.Equal(before.OuterXml, Run("load " + saved).OuterXml);
        }

        [Fact]
        public void OldFormatArrivesConverted()
        {
            // gear18_v1.xml is in the old format, and load converts it, including the evaluation
            // tasks, their tolerances and the range regressions.
            var workpiece = Run("load " + SampleCopy("gear18_v1.xml"));
            Assert.Equal("18", workpiece.SelectSingleNode("//nominals/basics/data/number_of_teeth").InnerText);
            Assert.Equal("clockwise", ((XmlElement)workpiece.SelectSingleNode("//nominals/basics/data/counting")).GetAttribute("direction"));
            var falpha = (XmlElement)workpiece.SelectSingleNode("//evaluation/profile[@direction='left']/tasks/task[@type='calculate Falpha']/feature/tolerance");
            Assert.Equal("0.011", falpha.GetAttribute("plain"));
            Assert.Equal("35.8", ((XmlElement)workpiece.SelectSingleNode("//evaluation/profile[@direction='left']/ranges/range[@name='main']/regression")).GetAttribute("df"));
        }

        private static XmlDocument Evaluated(string AChannel, string ACommand, ChannelResult AExpected = ChannelResult.NoError)
        {
            string output = Temporary();
            // Every call evaluates the gear18 sample with its points before the command runs.
            Assert.Equal(AExpected, Program.Channel(AChannel, ACommand, output, Path.Combine(GearModuleTests.Samples, "gear18.xml"), Path.Combine(GearModuleTests.Samples, "gear18_points.txt")));
            var document = new XmlDocument();
            document.Load(output);
            return document;
        }

        /// <summary>
        /// XmlElement.GetAttribute returns an empty string for an absent attribute, which the
        /// failure case below relies on.
        /// </summary>
        private static string Attribute(XmlDocument ADocument, string APath, string AName) => ((XmlElement)ADocument.SelectSingleNode(APath)).GetAttribute(AName);

        [Fact]
        public void QualityGradesByIso1328AndTheLargerErrorGetsTheWorseGrade()
        {
            // ISO 1328-1:2013, mn 2, d 37.27: fHalpha of 10 µm is class 8 (class 7 allows 9.7 µm), a form of 0 class 1;
            // class 6 is asked for, so fHalpha is out of quality
            var results = Evaluated("quality", "grade");
            Assert.Equal("8", Attribute(results, "//results/profile/feature[@type='fHalpha']", "quality"));
            Assert.Equal("yes", Attribute(results, "//results/profile/feature[@type='fHalpha']", "ooQ"));
            Assert.Equal("1", Attribute(results, "//results/profile/feature[@type='ffalpha']", "quality"));
            Assert.Equal("8", results.SelectSingleNode("//results/gear/quality/profile/quality[@type='fHalpha']").InnerText);
            // One feature out of quality is enough to mark the whole gear's global result.
            Assert.Equal("yes", Attribute(results, "//results/gear/global_result", "ooQ"));
            // a feature that names a group the standards lack is not graded by the group of the feature before it
            string datastore = Temporary(), output = Temporary();
            // Adds a standard whose id names no group in the standards and points the ffalpha
            // feature of task 4 to it, in place of the iso standard.
            File.WriteAllText(datastore, File.ReadAllText(Path.Combine(GearModuleTests.Samples, "gear18.xml"))
                .Replace("</quality_standards>", "<standard id=\"none\" name=\"no such group\"/></quality_standards>")
                .Replace("tid=\"4\"><feature type=\"ffalpha\" name=\"ffalpha\"><quality standard_id=\"iso\"", "tid=\"4\"><feature type=\"ffalpha\" name=\"ffalpha\"><quality standard_id=\"none\""));
            // The command fails, but its output is still written and is then inspected.
            Assert.Equal(ChannelResult.CommandFailed, Program.Channel("quality", "grade", output, datastore, Path.Combine(GearModuleTests.Samples, "gear18_points.txt")));
            results.Load(output);
            // An empty quality attribute shows that ffalpha was left ungraded rather than graded
            // by the iso group of the feature before it.
            Assert.Equal("", Attribute(results, "//results/profile[@direction='left']/feature[@type='ffalpha']", "quality"));
        }

        [Fact]
        public void QualityInfoListsTheClassesOfTheGroupItNames()
        {
            // The first tolerance group's quality_standard value becomes the argument of the info
            // classes command.
            string group = Attribute(Evaluated("quality", "info tolerancegroups gear"), "//tolerancegroup", "quality_standard");
            Assert.NotEmpty(Evaluated("quality", "info classes " + group).SelectNodes("//feature[@name='fHalpha']/class").Cast<XmlNode>());
        }

        [Fact]
        public void GetTitleAnswersWithTheChannelsTitle()
        {
            // where the channel loader reads it
            foreach (var (channel, name, title) in new[] { ("quality", "galreriaChannelQuality", "InvoluteNX quality"), ("tolerance", "galreriaChannelTolerance", "InvoluteNX tolerance") })
            {
                string output = Temporary();
                // get title needs neither a datastore nor points.
                Assert.Equal(ChannelResult.NoError, Program.Channel(channel, "get title", output));
                var info = new XmlDocument();
                info.Load(output);
                // The answer is keyed by the channel's long name, not by the short name used to
                // select the channel.
                Assert.Equal(title, info.SelectSingleNode($"channelinfo/channel[@name='{name}']/command[@name='get title']/title").InnerText);
            }
        }

        [Fact]
        public void ToleranceMarksFeaturesOutOfTheirTaskTolerance()
        {
            // Falpha 9.7 µm against the task's 8 µm
            var results = Evaluated("tolerance", "grade");
            Assert.Equal("yes", Attribute(results, "//results/profile/feature[@type='Falpha']", "ooT"));
            Assert.Equal("yes", Attribute(results, "//results/gear/global_result", "ooT"));
            // An unknown command returns UnknownCommand and still writes its output, since
            // Evaluated loads it.
            Evaluated("tolerance", "sort", ChannelResult.UnknownCommand);
            // one channel grades a workpiece out of tolerance, then one within: the second's global result is its own
            var channel = new CoChannelToleranceNX();
            foreach (var (falpha, ooT) in new[] { ("0.008", "yes"), ("0.1", "no") })
            {
                IWorkpieceNX gear = new CoGearNX();
                Program.CopyDatastore(Program.Load(Path.Combine(GearModuleTests.Samples, "gear18.xml")), gear.DataStore);
                // 0.008 mm lies below the measured 9.7 µm, and 0.1 mm lies above it; these are the
                // two expected outcomes.
                gear.DataStore.GetNode("//evaluation/profile[@direction='left']//feature[@type='Falpha']/tolerance").SetAttributeValue("plain", falpha);
                // Points are added after the datastore is copied in and before evaluation, since
                // evaluation works on both.
                Program.AddObjects(gear, File.ReadAllLines(Path.Combine(GearModuleTests.Samples, "gear18_points.txt")));
                gear.Evaluate(null, null);
                // The channel grades the workpiece that was passed in, and the trailing arguments
                // are left null.
                Assert.Equal(ChannelResult.NoError, channel.ExecuteCommand("grade", gear, null, null, null));
                Assert.Equal(ooT, gear.DataStore.GetNode("//results/gear/global_result").GetAttributeValue("ooT", ""));
            }
        }
    }
}
