using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using MSXML2;
using Zenlelio.DortaRa.InvoluteNX.ChannelNominalGDI;
using Zenlelio.DortaRa.InvoluteNX.ChannelQuality;
using Zenlelio.DortaRa.InvoluteNX.ChannelTolerance;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.HelpProvider;
using Zenlelio.DortaRa.InvoluteNX.Common.Logger;
using Zenlelio.DortaRa.InvoluteNX.Kernel;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Bevel;

namespace InvoluteNX.Host
{
    /// <summary>
    /// The host's part, as the measuring program does it: creates the kernel's classes, hands them the user's files, calls them
    /// and writes what they return. The kernel's log goes to a file beside the output.
    /// </summary>
    public static class Program
    {
        private const string Usage = "usage:\n  generate gear|worm <datastore.xml> <out.xml>\n  evaluate gear|worm|bevel|rotor|linear_spline <datastore.xml> <points.txt> <out.xml> [<point_results.txt>]\n"
            + "  outline rotor <datastore.xml> <out.txt>\n  pair rotor <main.xml> <main_points.txt> <second.xml> <second_points.txt> <pairing.xml> <out.xml>\n"
            + "  master gear <points.txt> <operation.xml> <out.xml>\n  compare gear <datastore.xml> <points.txt> <out.xml>\n"
            + "  channel nominal_gdi|quality|tolerance \"<command>\" <out.xml> [<datastore.xml> [<points.txt>]]\n  channels <channel_list.xml>\n"
            + "  cancel gear|worm|bevel|rotor|linear_spline <datastore.xml> <points.txt> <out.xml>\n  pipe <name> <message>\n"
            + "  help <help folder> <language> <help id>\n  licence gear|worm|bevel|rotor|linear_spline <licence> <sanity>";

        // the modules and generators the host creates by name
        public static readonly Dictionary<string, Func<IWorkpieceNX>> Modules = new Dictionary<string, Func<IWorkpieceNX>>
        {
            ["gear"] = () => new CoGearNX(),
            ["worm"] = () => new CoWormNX(),
            ["bevel"] = () => new CoBevelNX(),
            ["rotor"] = () => new CoRotorNX(),
            ["linear_spline"] = () => new CoLinearSplineNX(),
        };

        public static readonly Dictionary<string, Func<IGenerator>> Generators = new Dictionary<string, Func<IGenerator>>
        {
            ["gear"] = () => new CoGearGeneratorNX(),
            ["worm"] = () => new CoWormGeneratorNX(),
        };

        public static int Main(string[] AArgs)
        {
            try
            {
                return Run(AArgs);
            }
            catch (FileNotFoundException e)
            {
                Console.Error.WriteLine($"file not found: {e.FileName}");
                return 1;
            }
        }

        private static int Run(string[] AArgs)
        {
            if (AArgs.Length == 4 && AArgs[0] == "generate" && Generators.ContainsKey(AArgs[1]))
                return Report(Generate(AArgs[1], AArgs[2], AArgs[3]), AArgs[3]);
            if ((AArgs.Length == 5 || AArgs.Length == 6) && AArgs[0] == "evaluate" && Modules.ContainsKey(AArgs[1]))
                return Report(Evaluate(AArgs[1], AArgs[2], AArgs[3], AArgs[4], null, AArgs.Length > 5 ? AArgs[5] : null), AArgs[4]);
            if (AArgs.Length == 4 && AArgs[0] == "outline" && AArgs[1] == "rotor")
                return Report(Outline(AArgs[2], AArgs[3]), AArgs[3]);
            if (AArgs.Length == 8 && AArgs[0] == "pair" && AArgs[1] == "rotor")
                return Report(PairRotors(AArgs[2], AArgs[3], AArgs[4], AArgs[5], AArgs[6], AArgs[7]), AArgs[7]);
            if (AArgs.Length == 5 && AArgs[0] == "master" && AArgs[1] == "gear")
                return Report(MasterGear(AArgs[2], AArgs[3], AArgs[4]), AArgs[4]);
            if (AArgs.Length >= 4 && AArgs.Length <= 6 && AArgs[0] == "channel" && Channels.ContainsKey(AArgs[1]))
            {
                var result = Channel(AArgs[1], AArgs[2], AArgs[3], AArgs.Length > 4 ? AArgs[4] : null, AArgs.Length > 5 ? AArgs[5] : null);
                FileLogger.Close();
                Console.WriteLine($"channel: {result}, written to {AArgs[3]}");
                return result.IsNotOK() ? 1 : 0;
            }
            if (AArgs.Length == 5 && AArgs[0] == "cancel" && Modules.ContainsKey(AArgs[1]))
                return Report(Evaluate(AArgs[1], AArgs[2], AArgs[3], AArgs[4], CancelAtFirstReport()), AArgs[4]);
            if (AArgs.Length == 3 && AArgs[0] == "pipe")
            {
                Console.WriteLine($"received: '{SendThroughPipe(AArgs[1], AArgs[2])}'");
                return 0;
            }
            if (AArgs.Length == 2 && AArgs[0] == "channels")
            {
                foreach (var item in LoadChannels(AArgs[1]))
                    Console.WriteLine($"{item.Name}: '{item.Title}', filter '{item.Filter}', commands: {string.Join(", ", item.SupportedCommands)}");
                FileLogger.Close();
                return 0;
            }
            if (AArgs.Length == 4 && AArgs[0] == "help")
                return Help(AArgs[1], AArgs[2], int.Parse(AArgs[3]));
            if (AArgs.Length == 4 && AArgs[0] == "licence" && Modules.ContainsKey(AArgs[1]))
            {
                Console.WriteLine($"licence: {((ILicenceNX)Modules[AArgs[1]]()).SetLicence(AArgs[2], AArgs[3])}");
                return 0;
            }
            if (AArgs.Length == 5 && AArgs[0] == "compare" && AArgs[1] == "gear")
                return Report(CompareGears(AArgs[2], AArgs[3], AArgs[4]), AArgs[4]);
            Console.Error.WriteLine(Usage);
            return 2;
        }

        private static int Report(WorkpieceResult AResult, string AOutFile)
        {
            string log = FileLogger.FileName;
            FileLogger.Close();
            Console.WriteLine($"evaluation: {AResult}, results written to {AOutFile}, log: {log}");
            return AResult.IsNotOK() ? 1 : 0;
        }

        private static int Report(OperationResult AResult, string AOutFile)
        {
            FileLogger.Close();
            Console.WriteLine($"operation: {AResult}, results written to {AOutFile}");
            return AResult.IsOK() ? 0 : 1;
        }

        /// <summary>
        /// The generator builds the workpiece with nominal points from the file's measuring info, the workpiece evaluates.
        /// </summary>
        public static WorkpieceResult Generate(string AModule, string ADatastoreFile, string AOutFile)
        {
            var datastore = Load(ADatastoreFile);
            var logger = MakeLogger(AOutFile);
            var generator = Generators[AModule]();
            generator.Logger = logger;
            var workpiece = generator.Generate(w => { w.Logger = logger; CopyDatastore(datastore, w.DataStore); }, datastore);
            var result = workpiece.Evaluate(null, null);
            File.WriteAllText(AOutFile, workpiece.DataStore.xml);
            return result;
        }

        /// <summary>
        /// The workpiece is filled from the file, gets one object for each block of the points file and evaluates. Where a point
        /// results file is given, each object that hands out its points (IPointResultsNX) writes there a header line "type id
        /// direction" and one line a point "x y z deviation status", as the host's charts read them.
        /// </summary>
        public static WorkpieceResult Evaluate(string AModule, string ADatastoreFile, string APointsFile, string AOutFile, ICallbackNX ACallback = null, string APointResultsFile = null)
        {
            IWorkpieceNX workpiece = Modules[AModule]();
            workpiece.Logger = MakeLogger(AOutFile);
            CopyDatastore(Load(ADatastoreFile), workpiece.DataStore);
            AddObjects(workpiece, File.ReadAllLines(APointsFile));
            var result = workpiece.Evaluate(ACallback, null);
            File.WriteAllText(AOutFile, workpiece.DataStore.xml);
            if (APointResultsFile != null)
            {
                var lines = new List<string>();
                var objects = workpiece.SelectObjects("*");
                for (int i = 0; i < objects.Length; i++)
                {
                    if (!(objects[i] is IPointResultsNX points))
                        continue;
                    var node = objects[i].ResultsNode;
                    lines.Add($"{node.nodeName} {node.GetAttributeValue("id", "")} {node.GetAttributeValue("direction", "")}");
                    for (int j = 0; j < points.Count; j++)
                    {
                        points.GetProjectedPoint(j, out double x, out double y, out double z, out double f, out StatusMask status);
                        lines.Add(string.Join(" ", new[] { x, y, z, f }.Select(v => v.ToString("0.0000000", CultureInfo.InvariantCulture))) + " " + status);
                    }
                }
                File.WriteAllLines(APointResultsFile, lines);
            }
            return result;
        }

        /// <summary>
        /// The help provider of the folder (language folders as en-US with js/helpids.json and index.html; en-US the default
        /// language) shows the page of the help id; the system opens it, which needs a desktop.
        /// </summary>
        public static int Help(string AHelpFolder, string ALanguage, int AHelpId)
        {
            var provider = new CoHelpSystemNX().CreateLocalProvider_HTML5(AHelpFolder, ALanguage, "en-US", MakeLogger(Path.Combine(Path.GetTempPath(), "help.xml")));
            Console.WriteLine($"help: {provider?.Status.ToString() ?? "not created"}");
            try
            {
                provider?.Show(AHelpId);
            }
            catch (Exception e) when (e is System.ComponentModel.Win32Exception || e is InvalidOperationException)
            {
                Console.WriteLine($"the page could not be opened: {e.Message}");
            }
            FileLogger.Close();
            return provider?.Status == HelpProviderStatus.IsRunning ? 0 : 1;
        }

        /// <summary>
        /// The callback helper of a host whose user cancels the evaluation at its first progress report.
        /// </summary>
        public static ICallbackNX CancelAtFirstReport()
        {
            var cancel = new System.Threading.CancellationTokenSource();
            return new WorkpieceNXCallbackHelper(cancel, (ASender, AArgs) => cancel.Cancel(), new EvaluationCallbackEventArgs());
        }

        /// <summary>
        /// A pipe server listens under the name; the message is written to the pipe and what the server received is returned.
        /// </summary>
        public static string SendThroughPipe(string AName, string AMessage)
        {
            var server = new GalreriaPipeServer(AName);
            var received = new System.Threading.ManualResetEvent(false);
            string message = null;
            server.OnMessageRecieved += AText => { message = AText; received.Set(); };
            server.StartListening();
            GalreriaPipeServer.WriteToPipe(AName, AMessage);
            received.WaitOne(20000);
            return message;
        }

        /// <summary>
        /// The rotor evaluates (its nominals are read before its licence check), then hands out its nominal outline; one line a
        /// point "x y z nx ny nz", the outline sampled at its nominal points' count along its parameter.
        /// </summary>
        public static WorkpieceResult Outline(string ADatastoreFile, string AOutFile)
        {
            IWorkpieceNX workpiece = new CoRotorNX();
            workpiece.Logger = MakeLogger(AOutFile);
            CopyDatastore(Load(ADatastoreFile), workpiece.DataStore);
            var result = workpiece.Evaluate(null, null);
            var outline = ((IOutlineWorkpieceNX)workpiece).GetShape();
            var lines = new System.Text.StringBuilder($"# {outline.Type} outline, {outline.Teeth} teeth, {outline.Count} points\n");
            for (int i = 0; i < outline.Count; i++)
            {
                double t = outline.Length * i / (outline.Count - 1);
                outline.GetPoint(t, 0.0, 1, out double x, out double y, out double z);
                outline.GetNormal(t, 0.0, 1, out double nx, out double ny, out double nz);
                lines.AppendLine(string.Join(" ", new[] { x, y, z, nx, ny, nz }.Select(v => v.ToString("0.0000000", CultureInfo.InvariantCulture))));
            }
            File.WriteAllText(AOutFile, lines.ToString());
            return result;
        }

        /// <summary>
        /// Two rotors get their files and objects and are evaluated, the pairing operation gets its nominals and evaluation from
        /// its file, the rotors as main and second, and is executed. A rotor whose evaluation does not end NoError (a refused
        /// licence among others) stops the host before the pairing; its datastore is written.
        /// </summary>
        public static OperationResult PairRotors(string AMainFile, string AMainPoints, string ASecondFile, string ASecondPoints, string APairingFile, string AOutFile)
        {
            var logger = MakeLogger(AOutFile);
            var rotors = new List<IWorkpieceNX>();
            foreach (var (file, points) in new[] { (AMainFile, AMainPoints), (ASecondFile, ASecondPoints) })
            {
                IWorkpieceNX rotor = new CoRotorNX { Logger = logger };
                CopyDatastore(Load(file), rotor.DataStore);
                AddObjects(rotor, File.ReadAllLines(points));
                var result = rotor.Evaluate(null, null);
                if (result != WorkpieceResult.NoError)
                {
                    Console.Error.WriteLine($"rotor {file}: evaluation {result}, the pairing is not run");
                    File.WriteAllText(AOutFile, rotor.DataStore.xml);
                    return result == WorkpieceResult.NoLicence ? OperationResult.NoLicence : OperationResult.UndefinedError;
                }
                rotors.Add(rotor);
            }
            return Execute(new CoOperationRotorPairingNX { Logger = logger, MainRotor = rotors[0], SecondRotor = rotors[1] }, APairingFile, AOutFile);
        }

        /// <summary>
        /// A gear workpiece gets the points of a measured master gear; the master gear operation, its nominals and evaluation from
        /// its file, determines the gear's nominals from them.
        /// </summary>
        public static OperationResult MasterGear(string APointsFile, string AOperationFile, string AOutFile)
        {
            var logger = MakeLogger(AOutFile);
            IWorkpieceNX master = new CoGearNX { Logger = logger };
            AddObjects(master, File.ReadAllLines(APointsFile));
            return Execute(new CoOperationMasterGearNX { Logger = logger, Master = master }, AOperationFile, AOutFile);
        }

        /// <summary>
        /// The gear generated from the file's measuring info and the gear measured with the points are evaluated and handed to
        /// the actual-actual comparison, which writes how far their features lie apart.
        /// </summary>
        public static OperationResult CompareGears(string ADatastoreFile, string APointsFile, string AOutFile)
        {
            var logger = MakeLogger(AOutFile);
            var datastore = Load(ADatastoreFile);
            var generator = new CoGearGeneratorNX { Logger = logger };
            IWorkpieceNX generated = generator.Generate(w => { w.Logger = logger; CopyDatastore(datastore, w.DataStore); }, datastore);
            IWorkpieceNX measured = new CoGearNX { Logger = logger };
            CopyDatastore(datastore, measured.DataStore);
            AddObjects(measured, File.ReadAllLines(APointsFile));
            var operation = new CoOperationActualActualComparisonNX { Logger = logger };
            foreach (var workpiece in new[] { generated, measured })
            {
                workpiece.Evaluate(null, null);
                operation.AddWorkpiece(workpiece);
            }
            return Execute(operation, null, AOutFile);
        }

        public static readonly Dictionary<string, Func<TCommonRootChannel>> Channels = new Dictionary<string, Func<TCommonRootChannel>>
        {
            ["nominal_gdi"] = () => new CoChannelNominalGDINX(),
            ["quality"] = () => new CoChannelQualityNX(),
            ["tolerance"] = () => new CoChannelToleranceNX(),
        };

        /// <summary>
        /// The channel executes the command on a gear workpiece, filled from the datastore file where one is given and evaluated
        /// with the points where they are given; the workpiece's datastore is written, for "get" and "info" commands the info
        /// document (its root "channelinformation" for "info", "channelinfo" else).
        /// </summary>
        public static ChannelResult Channel(string AChannel, string ACommand, string AOutFile, string ADatastoreFile = null, string APointsFile = null)
        {
            var logger = MakeLogger(AOutFile);
            IWorkpieceNX gear = new CoGearNX { Logger = logger };
            if (ADatastoreFile != null)
                CopyDatastore(Load(ADatastoreFile), gear.DataStore);
            if (APointsFile != null)
            {
                AddObjects(gear, File.ReadAllLines(APointsFile));
                gear.Evaluate(null, null);
            }
            string command = ACommand.TrimStart();
            var info = new DOMDocument60();
            info.AddElement(command.StartsWith("info") ? "channelinformation" : "channelinfo", null);
            var channel = Channels[AChannel]();
            channel.Logger = logger;
            var result = channel.ExecuteCommand(ACommand, gear, null, info, null);
            File.WriteAllText(AOutFile, command.StartsWith("get") || command.StartsWith("info") ? info.xml : gear.DataStore.xml);
            return result;
        }

        /// <summary>
        /// One channel item a node of the list file (`channels/channel/@clsid`): the loader creates each channel by its CLSID and
        /// asks it for its filter name, title and commands.
        /// </summary>
        public static List<TChannelItem> LoadChannels(string AChannelListFile)
        {
            var logger = MakeLogger(Path.Combine(Path.GetTempPath(), "channels.xml"));
            var list = new System.Xml.XmlDocument();
            list.Load(AChannelListFile);
            return list.SelectNodes("channels/channel").Cast<System.Xml.XmlNode>()
                .Select(node => new TChannelItem(node, TChannelType.NominalData, null, logger, new TLanguageContext(CultureInfo.InvariantCulture, logger))).ToList();
        }

        // the operation gets the nominals and evaluation of its file (where there is one), is executed and its datastore written
        public static OperationResult Execute(TCommenRootOperation AOperation, string AOperationFile, string AOutFile)
        {
            IXMLDOMNode root = AOperation.DataStore.GetNode("operation_interface_format");
            IXMLDOMNode source = AOperationFile == null ? null : Load(AOperationFile).GetNode("operation_interface_format");
            foreach (var name in source == null ? new string[0] : new[] { "nominals", "evaluation" })
                root.replaceChild(AOperation.DataStore.importNode(source.GetNodeExt(name, true), true), root.GetNodeExt(name, true));
            var result = AOperation.Execute(null);
            File.WriteAllText(AOutFile, AOperation.DataStore.xml);
            return result;
        }

        /// <summary>
        /// Blocks separated by blank lines: a header "type key=value ..." (the object type, attributes of its results node), then one
        /// point a line "x y z [probe radius]". Lines starting with '#' are comments. A block of a type the module does not know is skipped.
        /// </summary>
        public static void AddObjects(IWorkpieceNX AWorkpiece, string[] ALines)
        {
            IMeasuringPointsNX points = null;
            bool skip = false;
            foreach (var raw in ALines)
            {
                var line = raw.Trim();
                if (line.StartsWith("#"))
                    continue;
                if (line.Length == 0)
                {
                    points = null;
                    skip = false;
                    continue;
                }
                if (skip)
                    continue;
                var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (points == null)
                {
                    var obj = AWorkpiece.AddObject(parts[0]);
                    if (obj == null)
                    {
                        Console.Error.WriteLine($"unknown object type '{parts[0]}': its points are skipped");
                        skip = true;
                        continue;
                    }
                    foreach (var pair in parts.Skip(1).Select(p => p.Split('=')))
                        obj.ResultsNode.SetAttributeValue(pair[0], pair[1]);
                    points = (IMeasuringPointsNX)obj;
                    continue;
                }
                var values = parts.Select(p => double.Parse(p, CultureInfo.InvariantCulture)).ToArray();
                points.AddPoint(values[0], values[1], values[2], values.Length > 3 ? values[3] : 0.0, StatusMask.None);
            }
        }

        public static DOMDocument60 Load(string AFile)
        {
            var document = new DOMDocument60();
            if (!document.load(AFile))
                throw new FileNotFoundException("cannot read datastore", AFile);
            return document;
        }

        // as the nominal data channel's DatastoreReader.CopyDatastore does it
        public static void CopyDatastore(IXMLDOMDocument3 ASource, IXMLDOMDocument3 ADestination)
        {
            IXMLDOMNode sourceRoot = ASource.GetNode("gear_data_interface_format");
            IXMLDOMNode destinationRoot = ADestination.GetNodeExt("gear_data_interface_format", true);
            foreach (var name in new[] { "system", "nominals", "identification", "evaluation", "measurement" })
                destinationRoot.replaceChild(ADestination.importNode(sourceRoot.GetNodeExt(name, true), true), destinationRoot.GetNodeExt(name, true));
        }

        private static readonly CoFileLoggerNX FileLogger = new CoFileLoggerNX();

        private static ILoggerNX MakeLogger(string AOutFile)
        {
            string directory = Path.GetDirectoryName(Path.GetFullPath(AOutFile));
            return FileLogger.Create(directory, Path.GetFileNameWithoutExtension(AOutFile), LoggerPriority.Info);
        }
    }
}
