/*
 * Checks that two rotor workpieces can run as a meshing pair, then builds transverse-section pairs
 * from the operation's XML tasks and evaluates each one. DoPrepareExecute runs the checks in a
 * fixed order. It loads each rotor's nominals, then reads the pairing nominals (axis distance,
 * roll radii, teeth, face width, orientation), then sets up the evaluation and results nodes, then
 * checks geometry, and finally builds SectionPairs. DoExecute writes system info and evaluates
 * every pair in SectionPairs, stopping on the first failure or a cancel. The properties filled
 * during preparation are shared state that later steps read.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Rotor;
using Zenlelio.DortaRa.InvoluteNX.Kernel.RotorPairing;

using MSXML2;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel
{
    /// <summary>
    /// COM-visible class with no generated class interface, so COM clients reach it only through
    /// the interfaces it implements, such as IOperationRotorPairingNX.
    /// </summary>
    [Guid("99FD4D34-4823-4CCD-842C-D8AAC6913378"), ComVisible(true), ClassInterface(ClassInterfaceType.None), AutomationProxy(true)]
    //
    // {0C173253-29F5-4856-816F-0FDB4E00051D}
    //
    public class CoOperationRotorPairingNX : TCommenRootOperation, IOperationRotorPairingNX
    {
        /// <summary>
        /// Backing field for MainRotor. Assign it through the property setter so that _Workpieces
        /// stays in step with it.
        /// </summary>
        private IWorkpieceNX _MainRotor;
        private IWorkpieceNX _SecondRotor;

        /// <summary>
        /// Filled in DoPrepareExecute from MainRotor before ReadOperationNominalsOptions runs,
        /// which reads its ReferenceRadius, Zz, FaceWidth and NominalOrientation.
        /// </summary>
        public TRotorNominals MainNominals { get; private set; }
        public TRotorNominals SecondNominals { get; private set; }
        /// <summary>
        /// The "operation_interface_format/evaluation/main" node, set by ModifyNodesForSomeReason.
        /// DoTaskMakeSectionPairs reads its transverse-section tasks.
        /// </summary>
        public IXMLDOMNode EvaluationNode { get; private set; }
        public IList<TTransverseSectionPair> SectionPairs { get; private set; }
        /// <summary>
        /// Read from the pairing nominals. CheckPairing compares it against the roll radii and the
        /// tip and root radii.
        /// </summary>
        public double AxisDistance { get; private set; }
        /// <summary>
        /// Half of male_roll_diameter. If that value is missing, it is derived as AxisDistance
        /// minus SecondRollRadius.
        /// </summary>
        public double MainRollRadius { get; private set; }
        public double SecondRollRadius { get; private set; }
        /// <summary>
        /// MainNominals.Zz rounded to the nearest integer. It must be positive, which keeps the
        /// divisions in CheckPairing and TeethPositionsLimit away from zero.
        /// </summary>
        public int MainTeeth { get; private set; }
        public int SecondTeeth { get; private set; }
        public double FaceWidth { get; private set; }
        /// <summary>
        /// both rotors straight
        /// </summary>
        public bool Straight { get; private set; }
        /// <summary>
        /// Must equal both rotors' NominalOrientation, or ReadOperationNominalsOptions fails.
        /// </summary>
        public TNominalOrientation NominalOrientation { get; private set; }
        /// <summary>
        /// number of tooth positions until the pairing repeats (least common multiple of the teeth)
        /// </summary>
        public int TeethPositionsLimit { get; private set; }

        /// <summary>
        /// Setting a different rotor removes the old one from _Workpieces and appends the new one.
        /// The last rotor assigned therefore sits at the end of that list. Assigning the same
        /// instance again does nothing.
        /// </summary>
        public IWorkpieceNX MainRotor
        {
            get
            {
                return _MainRotor;
            }
            set
            {
                if (_MainRotor != value)
                {
                    // _MainRotor in _Workpieces sortieren (ganz nach hinten) !!!
                    _Workpieces.Remove(_MainRotor); //{9D59514A-2F0F-4fd0-876B-709D8AF134D5}
                    _Workpieces.Add(value);  //{9D59514A-2F0F-4fd0-876B-709D8AF134D5}
                    _MainRotor = value;
                }
            }
        }               //OK

        /// <summary>
        /// Same list handling as MainRotor, applied to the second rotor's entry in _Workpieces.
        /// </summary>
        public IWorkpieceNX SecondRotor
        {
            get
            {
                return _SecondRotor;
            }
            set
            {
                if (_SecondRotor != value)
                {
                    // _SecondRotor in _Workpieces sortieren (ganz nach hinten) !!!
                    _Workpieces.Remove(_SecondRotor); //{9D59514A-2F0F-4fd0-876B-709D8AF134D5}
                    _Workpieces.Add(value);   //{9D59514A-2F0F-4fd0-876B-709D8AF134D5}
                    _SecondRotor = value;
                }
            }
        }           //OK

        /// <summary>
        /// Creates the operation with the "rotor_pairing" type name and adds an empty "nominals"
        /// element under the data store's root.
        /// </summary>
        public CoOperationRotorPairingNX() : base("rotor_pairing")
        {
            ((IXMLDOMNode)DataStore.documentElement).AddElement("nominals"); //{c1ce6917-fc44-44b6-9e04-7e5e39af0e2b}
        }                   //OK

        //
        //--- IOperationNX Members --------------------------------------------------------
        //

        public override OperationResult DoPrepareExecute()
        {
            // Both rotors are checked before any base preparation or data access, because every
            // later step dereferences them.
            if (MainRotor == null)
            {
                Logger?.Error("Execute of OperationRotorPairing failed - MainRotor is 'null' - {FB61F2C1-FE7A-4C88-86B3-933BF9A24AA0}");
                return OperationResult.UndefinedOptionValue;
            }
            if (SecondRotor == null)
            {
                Logger?.Error("Execute of OperationRotorPairing failed - SecondRotor is 'null' - {822ABF28-F3AB-4569-9600-27826A2FDD2E}");
                return OperationResult.UndefinedOptionValue;
            }

            OperationResult res;
            // Base preparation must succeed first. Its non-OK result is returned unchanged.
            if ((res = base.DoPrepareExecute()).IsNotOK()) return res;

            //{6cceda07-b298-4d06-8cd7-7af99057b4c5}
            IXMLDOMNode rootNode = DataStore.GetNode("operation_interface_format/evaluation");
            {
                // Assigns or checks "rid" IDs on every child of the evaluation node, and then
                // "tid" IDs on their tasks. The task IDs are later read as taskID in
                // DoTaskMakeSectionPairs.
                var idRes = IDManager.CheckAndSetIDs(rootNode.GetNodes("*"), "rid", GenerateNumberID.ResID);
                if (idRes != null) return DOMDatastore.SetErrorInfo(this.ResultsNode.GetParentNode(), Logger, idRes.Message, idRes.GUID, OperationResult.UndefinedOptionValue);
            }
            {
                var idRes2 = IDManager.CheckAndSetIDs(rootNode.GetNodes("*/tasks/task"), "tid", GenerateNumberID.TaskID);
                if (idRes2 != null) return DOMDatastore.SetErrorInfo(this.ResultsNode.GetParentNode(), Logger, idRes2.Message, "{E6CC31FA-695E-4798-A65C-3BD717BD6F57}", OperationResult.UndefinedOptionValue);
            }

            // load infos

            this.MainNominals = new TRotorNominals();
            // Nominals must be loaded here, before ReadOperationNominalsOptions, because that
            // method compares the rotor reference radii and reads teeth counts from them.
            MainNominals.Load(MainRotor);

            this.SecondNominals = new TRotorNominals();
            SecondNominals.Load(SecondRotor);

            TOperationErrorInfo info;
            // Sets AxisDistance, roll radii, teeth counts and orientation. CheckPairing depends on
            // all of these, so the order of these three calls matters.
            if ((info = this.ReadOperationNominalsOptions()) != null)
            {
                Logger.Error(info.Message + " GUID: " + info.GUID);
                return DOMDatastore.SetErrorInfo(this.ResultsNode.GetParentNode(), Logger, info.Message, info.GUID, info.OperationResult);
            }

            // Sets EvaluationNode and clears ResultsNode. DoTaskMakeSectionPairs needs
            // EvaluationNode, and the error calls below write under ResultsNode's parent.
            if ((info = this.ModifyNodesForSomeReason()) != null)
            {
                Logger.Error(info.Message + " GUID: " + info.GUID);
                return DOMDatastore.SetErrorInfo(this.ResultsNode.GetParentNode(), Logger, info.Message, info.GUID, info.OperationResult);
            }

            if ((info = CheckPairing()) != null)
            {
                Logger.Error("Pairing Check failed! " + info.Message + " GUID: " + info.GUID);
                return DOMDatastore.SetErrorInfo(this.ResultsNode.GetParentNode(), Logger, info.Message, info.GUID, info.OperationResult);
            }


            // Pairs are built only after every check has passed. Each pair counts as one progress
            // step in DoExecute.
            SectionPairs = this.DoTaskMakeSectionPairs();

            StandardProgress.IncTodos(SectionPairs.Count);
            return OperationResult.NoError;
        }                 //OK

        public override OperationResult DoExecute()
        {
            // Stamps the module's version and name into the system section before evaluation
            // starts.
            DataStore.GetNodeExt("operation_interface_format/system/evaluation_module", true, false).SetAttributeValue("version", this.ModuleVersion).SetAttributeValue("name", this.ModuleName);

            // Joins the two rotors' measuring-data names as "main / second". A rotor without a
            // name contributes an empty string.
            string measName = MainRotor.DataStore.GetNode("gear_data_interface_format/system/measuring_data").GetAttributeValue("name", "") + " / "
                            + SecondRotor.DataStore.GetNode("gear_data_interface_format/system/measuring_data").GetAttributeValue("name", "");

            DataStore.GetNodeExt("operation_interface_format/system/measuring_data", true, true).SetAttributeValue("name", measName);

            // Makes sure a results child named after the module exists before base.DoExecute and
            // the pair evaluations write into it.
            DataStore.GetNodeExt("operation_interface_format/results", true).GetNodeExt(this.ModuleName, true); //{c05d1a79-0ac5-46af-bdaa-0b1682edc004}


            OperationResult res0;
            if ((res0 = base.DoExecute()).IsNotOK()) return res0;

            // The cancel flag is checked once before the loop and again at every pair, so a cancel
            // stops work between pairs.
            if (StandardProgress.SetTitleCode("evaluation.starts").IsCancelled) return OperationResult.ExecutionCanceled;

            foreach (TTransverseSectionPair pair in SectionPairs)
            {
                // progress
                if (StandardProgress.IncDones("evaluation.clearance_pairs", 1).IsCancelled) return OperationResult.ExecutionCanceled;

                WorkpieceResult result;
                // {2AD63175-768F-46D1-B50B-329259166134}
                if ((result = pair.DoEvaluation(EvaluationStage.Full, out EvaluationSteps step)) != 0)
                {
                    Logger.Error("Evaluation of section pair failed!  GUID: {F6FE9869-D162-4630-90B3-033047380AFA}");
                    return DOMDatastore.SetErrorInfo(this.ResultsNode.GetParentNode(), Logger, "Evaluation of section pair failed!", "{F6FE9869-D162-4630-90B3-033047380AFA}", OperationResult.UndefinedError);
                }

            }

            // progress (Nun Übergabe und Ausgabe)
            if (StandardProgress.IncDones("evaluation.ends", 1).IsCancelled) return OperationResult.ExecutionCanceled;

            // The end-of-evaluation progress step above is the final cancel point. Reaching this
            // line means every pair evaluated without error.
            Logger.Info("Operation execution successful! ");

            return OperationResult.NoError;
        }
        //
        //--- local ---------------------------------------------------------------
        //

        TOperationErrorInfo CheckPairing()
        {
            // Each rotor must carry a "rotor" nominals basics/data node. It supplies the helix
            // direction, axial module, tip diameter and root diameter read below.
            IXMLDOMNode rotorNode1 = this.MainRotor.DataStore.GetNode("gear_data_interface_format/nominals[@type='rotor']/basics/data");

            if (rotorNode1 == null) return new TOperationErrorInfo("Workpiece main no rotor", "{B34A8EAC-6253-488B-94E7-E67C48D96195}", OperationResult.UndefinedError);

            IXMLDOMNode rotorNode2 = this.SecondRotor.DataStore.GetNode("gear_data_interface_format/nominals[@type='rotor']/basics/data");

            if (rotorNode2 == null) return new TOperationErrorInfo("Workpiece second no rotor", "{569B759A-024A-4DC7-97F8-C0042341B1A8}", OperationResult.UndefinedError);

            //
            // First Check Helix Direction and Limit Teeth
            //
            THelixDirection helixDirMain = rotorNode1.GetValue("helix_angle/@direction", "").TryConvertToHelixDirection(THelixDirection.Straight);
            // A missing or unreadable direction falls back to Straight.
            THelixDirection helixDirSecond = rotorNode2.GetValue("helix_angle/@direction", "").TryConvertToHelixDirection(THelixDirection.Straight);

            // If one rotor is straight, the other must be straight too. A straight rotor paired
            // with a helical one is rejected.
            if (helixDirMain == THelixDirection.Straight || helixDirSecond == THelixDirection.Straight)
            {
                if (helixDirMain != helixDirSecond)
                    return new TOperationErrorInfo("Straight rotors do only pair with another straight rotor", "{5C255DD2-FEED-45F7-859F-F04DCEB4541A}", OperationResult.UndefinedOptionValue);
            }

            // For helical rotors, the product of the two AsDouble values must be exactly -1. A
            // pair with the same hand of helix fails this test.
            if (helixDirMain != THelixDirection.Straight && (helixDirMain.AsDouble() * helixDirSecond.AsDouble()) != -1)
                return new TOperationErrorInfo("Rotor pairs must not have equal helix directions", "{51AD2D01-86E3-4538-9F68-24536EEB1A43}", OperationResult.UndefinedOptionValue);

            // After the checks above, one rotor being straight means both are straight.
            Straight = (helixDirMain == THelixDirection.Straight || helixDirSecond == THelixDirection.Straight);

            // Helical pairs must share an axial module within 1e-7. Straight pairs are checked
            // instead by the roll-radius-per-tooth ratio.
            if (!Straight)
            {
                //
                // Second Check Axial Module
                //
                double modMain = rotorNode1.GetValue("axial_module", Double.NaN);
                if (CommonMath.IsNaN(modMain))
                    return new TOperationErrorInfo("Axial module of main not defined", "{DD41EA03-A189-4F75-B00C-0308F15D4778}", OperationResult.UndefinedOptionValue);
                double modSecond = rotorNode2.GetValue("axial_module", Double.NaN);
                if (CommonMath.IsNaN(modSecond))
                    return new TOperationErrorInfo("Axial module of second rotor not defined", "{E5FB910B-13D7-459C-A88A-E81A2786FF7E}", OperationResult.UndefinedOptionValue);
                if (!CommonMath.IsEqual(modMain, modSecond, 1.0E-7))
                    return new TOperationErrorInfo("Axial module main/second different", "{6C175B62-DE68-4E25-B018-8C513F9DA808}", OperationResult.UndefinedOptionValue);
            }
            else
            {
                // Both rotors must have the same roll radius per tooth. Example: a main roll
                // radius of 40 with 4 teeth gives 10, and a second roll radius of 60 with 6 teeth
                // also gives 10, so the check passes.
                if (!CommonMath.IsEqual((MainRollRadius / MainTeeth) - (SecondRollRadius / SecondTeeth), 0, 1.0E-7))
                    return new TOperationErrorInfo("Roll diameter main/second do not fit tooth ratio", "{5960FF6C-2AFD-4235-B627-0268EDFF4BD5}", OperationResult.UndefinedOptionValue);   //{3C54F9F6-E3D4-4B10-BCFA-577C82DC6C85}
            }

            //
            // Third Check Diameters
            //
            double r1outMain = 0.5 * rotorNode1.GetValue("tip_diameter", Double.NaN);
            // Tip and root diameters are halved to radii. A missing value stays NaN after halving.
            double r1inMain = 0.5 * rotorNode1.GetValue("root_diameter", Double.NaN);
            double r1outSecond = 0.5 * rotorNode2.GetValue("tip_diameter", Double.NaN);
            double r1inSecond = 0.5 * rotorNode2.GetValue("root_diameter", Double.NaN);

            // {4C3332DC-91D3-469D-B1F2-008EE2015D07}
            if (!CommonMath.IsEqual(AxisDistance - r1inSecond - r1outMain, 0, 0.9))
                return new TOperationErrorInfo("Diameter main/second  do not fit axis distance", "{7EBCB61C-70E3-4408-BAA1-0E02303FD859}", OperationResult.UndefinedOptionValue);


            // {4C3332DC-91D3-469D-B1F2-008EE2015D07}
            if (!CommonMath.IsEqual(AxisDistance - r1inMain - r1outSecond, 0, 0.9))
                return new TOperationErrorInfo("Diameter main/second  do not fit axis distance", "{3FCB27ED-F49B-4860-9295-7D922480513D}", OperationResult.UndefinedOptionValue);

            //
            // Pairing ok
            //
            return null;
        }

        /// <summary>
        /// Reads the pairing nominals into the shared properties and checks that they agree with
        /// each rotor's own nominals. It returns the first error found, or null when every value
        /// fits.
        /// </summary>
        TOperationErrorInfo ReadOperationNominalsOptions()
        {
            IXMLDOMNode nominalNode = DataStore.GetNode("operation_interface_format/nominals[@type='rotor_pairing']/basics/data");

            if (nominalNode == null) return new TOperationErrorInfo("nominals type='rotor_pairing' not found", "{EB751474-B923-4353-A870-49D905860DC9}", OperationResult.UndefinedOptionValue);

            // Nominals for Operation

            AxisDistance = nominalNode.GetValue("axis_distance", Double.NaN);
            // The axis distance is required, since a missing roll radius is derived from it.
            if (CommonMath.IsNaN(AxisDistance)) return new TOperationErrorInfo("axis_distance value not found", "{05415495-20B2-4D91-BE15-BDB13FA6F936}", OperationResult.UndefinedOptionValue);

            MainRollRadius = 0.5 * nominalNode.GetValue("male_roll_diameter", Double.NaN);
            SecondRollRadius = 0.5 * nominalNode.GetValue("female_roll_diameter", Double.NaN);

            // An error is returned only when both roll diameters are missing. If just one is
            // missing, it is derived below.
            if (CommonMath.IsNaN(MainRollRadius) && CommonMath.IsNaN(SecondRollRadius))
                return new TOperationErrorInfo("male/female reference diameter values not found", "{05415495-20B2-4D91-BE15-BDB13FA6F936}", OperationResult.UndefinedOptionValue);

            if (CommonMath.IsNaN(MainRollRadius))
            {
                Logger.Warn("male_roll_diameter value not found - calculated from axis_distance");
                // Example: with axis 100 and a second roll diameter of 120 (radius 60), the main
                // roll radius becomes 40.
                MainRollRadius = AxisDistance - SecondRollRadius;
            }

            if (CommonMath.IsNaN(SecondRollRadius))
            {
                Logger.Warn("female_roll_diameter value not found - calculated from axis_distance");
                SecondRollRadius = AxisDistance - MainRollRadius;
            }

            // Whether the radii were given or derived, they must add up to the axis distance
            // within 1e-7.
            if (!CommonMath.IsEqual(AxisDistance - MainRollRadius - SecondRollRadius, 0, 1.0E-7))
                return new TOperationErrorInfo("male/female reference diameter values do not match axis distance", "{11A9801A-A0EC-4345-B9A7-38DFC9F9BD57}", OperationResult.UndefinedOptionValue);


            // Each rotor's own reference radius must match its roll radius within 1e-3.
            if (!CommonMath.IsEqual(MainNominals.ReferenceRadius, MainRollRadius, 1.0E-3))
                return new TOperationErrorInfo("main reference diameter values does not match roll diameter", "{B151151D-C819-491A-8322-83E2AB33286D}", OperationResult.UndefinedOptionValue);

            if (!CommonMath.IsEqual(SecondNominals.ReferenceRadius, SecondRollRadius, 1.0E-3))
                return new TOperationErrorInfo("second reference diameter values does not match roll diameter", "{54AA8941-2B32-4CC0-8881-8D271579C6E0}", OperationResult.UndefinedOptionValue);



            // Zz is rounded, so 3.6 gives 4 teeth. A result of 0 or less is an error.
            MainTeeth = (int)Math.Round(MainNominals.Zz);
            if (MainTeeth <= 0) return new TOperationErrorInfo("nominal checking failed - teeth count of main rotor is less or equal zero", "{3932181A-6D7F-46E5-AC1F-8C4B36ECAA0E}", OperationResult.UndefinedOptionValue);

            SecondTeeth = (int)Math.Round(SecondNominals.Zz);
            if (SecondTeeth <= 0) return new TOperationErrorInfo("nominal checking failed - teeth count of second rotor is less or equal zero", "{9FFD607B-7902-4476-BCCE-CF2A6AE96DB1}", OperationResult.UndefinedOptionValue);


            // Face width is taken from the pairing nominals first, then from the main rotor, then
            // from the second rotor. If none has it, only a warning is logged and FaceWidth stays
            // NaN.
            FaceWidth = nominalNode.GetValue("face_width", Double.NaN);
            if (CommonMath.IsNaN(FaceWidth))
            {
                if (!CommonMath.IsNaN(MainNominals.FaceWidth))
                    FaceWidth = MainNominals.FaceWidth;
                else if (!CommonMath.IsNaN(SecondNominals.FaceWidth))
                    FaceWidth = SecondNominals.FaceWidth;
                else Logger.Warn("Face width value not found ");
            }

            // An orientation that is missing or not recognised is treated as Traditional.
            NominalOrientation = nominalNode.GetValue("orientation", "traditional").TryConvertToNominalOrientation(TNominalOrientation.Traditional);
            TNominalOrientation rNominalOrientation = MainNominals.NominalOrientation;
            TNominalOrientation aNominalOrientation = SecondNominals.NominalOrientation;
            // All three orientations must agree. The main rotor's orientation is the value the
            // other two are compared against.
            if (NominalOrientation != rNominalOrientation || aNominalOrientation != rNominalOrientation) return new TOperationErrorInfo("Mismatch in Orientation definitions", "{957ED27C-D8C4-4468-82F0-3D5B93C209D2}", OperationResult.UndefinedOptionValue);

            // The least common multiple of the teeth counts. Example: 4 and 6 give 4*6/GCD 2 = 12
            // tooth positions before the mesh repeats.
            TeethPositionsLimit = MainTeeth * SecondTeeth / CommonMath.GCD(MainTeeth, SecondTeeth);

            return null;
        }

        TOperationErrorInfo ModifyNodesForSomeReason()
        {
            // An evaluation main node is required, because its tasks define the section pairs.
            EvaluationNode = DataStore.GetNode("operation_interface_format/evaluation/main");

            if (EvaluationNode == null) return new TOperationErrorInfo("No evaluation node defined!!", "{DF9A276D-FB01-4419-94F8-61F84FF5A99E}", OperationResult.UndefinedOptionValue);

            IXMLDOMNode Operation = DataStore.GetNode("operation_interface_format");
            // Reuses the existing results node or creates one. It is then cleared, so results from
            // a previous run do not remain when the module's child is added.
            IXMLDOMNode gobaResultsNode = Operation.GetNode("results");
            if (gobaResultsNode == null) gobaResultsNode = Operation.AddElement("results");

            this.ResultsNode = gobaResultsNode.Clear();
            ResultsNode.AddElement(ModuleName);

            if (this.ResultsNode == null) return new TOperationErrorInfo("No results node defined!!", "{E013C54F-6C2F-49FD-8FA2-18FDBBE5A43C}", OperationResult.UndefinedOptionValue);

            return null;
        }

        protected override bool DoIsThisDemoData()
        { 
            return true;  //Nur demodaten zum prüfen 
        }

        /// <summary>
        /// provide section pair data 
        /// - section clearnce tasks
        /// - other tasks that make use of transverse section pairs {b511b9f8-530b-4ecb-8928-b040adae8bc8}
        /// </summary>
        /// <returns></returns>
        IList<TTransverseSectionPair> DoTaskMakeSectionPairs()
        {
            //task<-pair<-handles<-taskowner!!!
            IList<TTransverseSectionPair> pairs = new List<TTransverseSectionPair>();

            // Each task of type "define transverse_section_pairs" adds its own pairs. The results
            // of all tasks are joined in task order.
            foreach (IXMLDOMNode tsNode in EvaluationNode.GetNodes("tasks/task[@type='define transverse_section_pairs']"))
            {
                if (tsNode == null) continue;

                // A task without a "tid" is passed on as -1.
                int taskID = tsNode.GetAttributeValue("tid", -1);

                List<TPairStore<TRotorTransverseSection, TRotorPointResult>> cpsList = new List<TPairStore<TRotorTransverseSection, TRotorPointResult>>();

                // The mode defaults to "automatic". An unknown mode is logged, and that task then
                // adds no pairs because cpsList stays empty.
                switch (DOMDatastore.GetOption(tsNode, "mode", "automatic"))
                {
                    case "static":
                        cpsList = this.MakePairListStatic(tsNode);
                        break;

                    case "automatic":
                        cpsList = this.MakePairListAutomatic(tsNode);
                        break;

                    default:
                        this.Logger?.Error("invalid value for 'mode' in tasks/task[@type='define transverse_section_pairs'] (id='" + taskID.ToString() + "') {8A95DED4-C4C3-4067-8197-1B6542505EDB}");
                        break;
                }

                // Pairs are sorted according to the task node before they are turned into section
                // pairs, so the order of SectionPairs follows that sort.
                TCommonRootPair.SortPairList(tsNode, cpsList);
                // Achtung Done: macht Skewness schon im Constructor, sofern alle Profile schon verfügbar sind!
                pairs.AddRange(SavePairs(taskID, this.DoCreateSectionPair, cpsList));
            }

            return pairs;
        }

        /// <summary>
        /// creates a list of section pairs due to the "pair" notes in the "section_pair" node of the task.
        /// </summary>
        /// <param name="ATaskNode"></param>
        /// <returns>the pair list</returns>
        List<TPairStore<TRotorTransverseSection, TRotorPointResult>> MakePairListStatic(IXMLDOMNode ATaskNode)
        {
            // Builds one pair store per "pair" child. Each child names a male and a female
            // transverse section by ID, and the sections are looked up on MainRotor and
            // SecondRotor respectively.
            List<TPairStore<TRotorTransverseSection, TRotorPointResult>> res = new List<TPairStore<TRotorTransverseSection, TRotorPointResult>>();

            foreach (IXMLDOMNode pairNode in ATaskNode.GetNodes("pair"))
            {
                // A missing male or female attribute becomes -1. It then matches no section unless
                // a section has the id -1.
                int malePoId = pairNode.GetAttributeValue("male", -1);

                int femalePoId = pairNode.GetAttributeValue("female", -1);

                IObjectListNX mp = MainRotor.SelectObjects($"transverse_section[@id='{malePoId.ToString()}']");
                IObjectListNX fp = SecondRotor.SelectObjects($"transverse_section[@id='{femalePoId.ToString()}']");

                // A pair is skipped if either section is not found or is not a
                // TRotorTransverseSection.
                if (mp.Length < 1 || fp.Length < 1) continue;

                TRotorTransverseSection mpo = mp[0] as TRotorTransverseSection; //Achtung : get as member of module? or Copy?
                if (mpo == null) continue;
                TRotorTransverseSection fpo = fp[0] as TRotorTransverseSection; //Achtung : get as member of module? or Copy?
                if (fpo == null) continue;

                var cps = new TPairStore<TRotorTransverseSection, TRotorPointResult>(mpo, fpo);

                // copy copying attrs to supper, but not pair parent !!!
                List<string> copyAttrList = new List<string>();
                // The "link" and "comment" attributes are copied from the pair node. A missing
                // attribute is copied as an empty string.
                copyAttrList.Add("link");
                copyAttrList.Add("comment");

                foreach (var tac in copyAttrList)
                {
                    cps.DeterminedAttributes.Add(tac, pairNode.GetAttributeValue(tac, ""));
                }
                var name = mpo.ResultsNode.GetAttributeValue("name", string.Empty);
                // A shared "name" is added only when both sections have the same non-blank name.
                if (!string.IsNullOrWhiteSpace(name) && name == fpo.ResultsNode.GetAttributeValue("name", string.Empty))
                {
                    cps.DeterminedAttributes.Add("name", name);
                }

                res.Add(cps);

            }

            return res;
        }
        /// <summary>
        /// creates a list of section pairs due to the indexing - "source/@indize = true"
        /// </summary>
        /// <param name="ATaskNode"></param>
        /// <returns>the pair list</returns>    
        List<TPairStore<TRotorTransverseSection, TRotorPointResult>> MakePairListAutomatic(IXMLDOMNode ATaskNode)
        {
            // The selection path comes from the task's "source" option and defaults to
            // "transverse_section". Both rotors must be CoRotorNX instances for the casts to work.
            string path = DOMDatastore.GetParameter(DOMDatastore.GetOptionNode(ATaskNode, "source"), "path", "transverse_section");
            return TCommonRootPair.DeterminePairListAutomatic<TRotorTransverseSection, TRotorPointResult>(ATaskNode, ((CoRotorNX)MainRotor).SelectObjects(path), ((CoRotorNX)SecondRotor).SelectObjects(path));
        }


        /// <summary>
        /// Turns each pair store into a section pair using the supplied factory and tags it with
        /// ATaskID. It then writes the store's collected attributes onto the new pair's
        /// ResultsNode. A store for which the factory returns null is left out.
        /// </summary>
        internal static IList<TTransverseSectionPair> SavePairs(int ATaskID, CreatePairAction<TTransverseSectionPair, TRotorTransverseSection, TRotorPointResult> ACreatePairAction, List<TPairStore<TRotorTransverseSection, TRotorPointResult>> cpsList)
        {
            IList<TTransverseSectionPair> res = new List<TTransverseSectionPair>();

            foreach (var cps in cpsList)
            {
                TTransverseSectionPair tcb = ACreatePairAction(cps.Po1, cps.Po2, ATaskID);
                if (tcb != null)
                {
                    foreach (KeyValuePair<string, string> attr in cps.DeterminedAttributes)
                    {
                        tcb.ResultsNode.SetAttributeValue(attr.Key, attr.Value);
                    }
                    res.Add(tcb);
                }
            }

            return res;

        }

        /// <summary>
        /// Returns null only when both sections are null. A pair with one side missing is still
        /// created and handed to TTransverseSectionPair with this operation as its owner.
        /// </summary>
        private TTransverseSectionPair DoCreateSectionPair(TRotorTransverseSection AMaleObject, TRotorTransverseSection AFemaleObject, int AGeneratedbyTaskID)
        {
            if (AMaleObject == null && AFemaleObject == null) return null;

            return new TTransverseSectionPair(this, AGeneratedbyTaskID, AMaleObject, AFemaleObject);
        }
    }
}
