/*
 * Base class for workpiece objects that keep their results in the workpiece's XML data store and
 * are evaluated in stages. The constructor takes an ID from the workpiece, registers the object
 * with its manager and creates the object's own element under the results node. DoEvaluation
 * drives the stages Init, Basic and Additional through virtual hooks and records each finished
 * stage in EvaluationStatus, so it runs once until DoResetEvaluation clears the flags.
 * DoInit_DetermineEvaluationInfo is a helper for subclasses that finds the object's evaluation
 * node and gives the object and the node a shared rid.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using MSXML2;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    public abstract class TCommonRootObject : IRootObject, IObjectNX
    {
        #region regular variables
        /// <summary>
        /// Manager the object registered itself with; the copy constructor passes it on, so copies
        /// join the same manager.
        /// </summary>
        private readonly TObjectManager<TCommonRootObject> _ObjectManager;
        protected MSXML2.IXMLDOMNode _EvaluationNode;
        #endregion
        public TCommonRootWorkpiece Workpiece { get; private set; }
        public EvaluationSteps EvaluationStatus { get; private set; }
        public string Link { get; protected set; }
        public MSXML2.IXMLDOMNode EvaluationNode
        {
            get { return _EvaluationNode; }
            protected set { _EvaluationNode = value; }
        }
        public int ID { get; private set; }
        public IWorkpieceNX Parent => this.Workpiece;
        public MSXML2.IXMLDOMElement ResultsNode { get; protected set; }
        public TCommonRootObject CommonRootObject => this;
        protected TCommonRootObject(TCommonRootWorkpiece AWorkpiece, TObjectManager<TCommonRootObject> AObjectManager, String AName)
        {
            // The ID comes from the workpiece's generator, and the lower-cased name becomes the
            // element name under gear_data_interface_format/results; for example, name "Profile"
            // gives a "profile" element carrying attribute id.
            this.ID = AWorkpiece.IDManager.GenerateID(GenerateNumberID.ObjectID);
            this.Workpiece = AWorkpiece;
            this._ObjectManager = AObjectManager;
            AObjectManager.InsertObject(this);
            MSXML2.IXMLDOMNode lRootResults = this.Workpiece.DataStore.GetNodeExt("gear_data_interface_format/results");
            ResultsNode = lRootResults.AddElement(AName.ToLower());
            ResultsNode.SetAttributeValue("id", this.ID);
            AWorkpiece?.Logger?.Debug("adding - object '" + AName + "' with id: '" + this.ID.ToString() + "' to workpiece");
        }
        /// <summary>
        /// Takes only the workpiece, the manager and the element name from the source; the new
        /// object gets its own ID and results element and starts with no evaluation status.
        /// </summary>
        protected TCommonRootObject(TCommonRootObject ASourceObject)
            : this(ASourceObject.Workpiece, ASourceObject._ObjectManager, ASourceObject.ResultsNode.GetNodeName())
        {
        }
        /// <summary>
        /// Removes the error attributes and every child of the results element not marked
        /// immutable='yes'. PointResults clears Basic and Additional but keeps Init, so the next
        /// DoEvaluation skips DoInitEvaluation. Full also drops Init and the evaluation node, and
        /// other values only remove the result data.
        /// </summary>
        public virtual WorkpieceResult DoResetEvaluation(ResetEvaluation AResetEvaluation)
        {
            this.ResultsNode.DeleteAttribute("error").DeleteAttribute("error_guid");
            foreach (MSXML2.IXMLDOMNode lResultNode in ResultsNode.GetNodes("*[not(@immutable='yes')]"))
                ResultsNode.removeChild(lResultNode);
            switch (AResetEvaluation)
            {
                case ResetEvaluation.PointResults:
                    this.EvaluationStatus &= ~(EvaluationSteps.Basic | EvaluationSteps.Additional);
                    break;
                case ResetEvaluation.Full:
                    this.EvaluationStatus = EvaluationSteps.None;
                    this.EvaluationNode = null;
                    break;
            }
            return WorkpieceResult.NoError;
        }
        /// <summary>
        /// Without a pitch_pair_id the evaluation node is looked up by element name, direction and
        /// Link; with one, the pitch pair id joins the criteria. Link must already be set, which
        /// DoInitEvaluation does.
        /// </summary>
        protected WorkpieceResult DoInit_DetermineEvaluationInfo(String ADirection = null)
        {
            String lPitchPair = this.ResultsNode.GetAttributeValue("pitch_pair_id");
            if (String.IsNullOrEmpty(lPitchPair))
                this.EvaluationNode = this.Workpiece.DataStore.GetNode("gear_data_interface_format/evaluation")
                    .GetEvaluationNode(this.ResultsNode.GetNodeName(), ADirection, this.Link);
            else this.EvaluationNode = this.Workpiece.DataStore.GetNode("gear_data_interface_format/evaluation")
                    .GetEvaluationNode(this.ResultsNode.GetNodeName(), new Dictionary<string, string>
                        {
                            { "direction", ADirection },
                            { "link", this.Link },
                            { "pitch_pair_id", lPitchPair }
                        });
            // A missing evaluation node only produces a warning and counts as success;
            // DoInit_ReadEvaluationInfo is then not called.
            if (EvaluationNode == null)
            {
                this.Workpiece.Logger?.Warn("objekt (type: '" + this.ResultsNode.GetNodeName() + "'; id: '" + this.ID.ToString() + "') has no evaluation node");
                return WorkpieceResult.NoError;
            }
            // A node without a rid gets a new one written back to it. The first object on a node
            // receives a fresh rid, and a second object finding the same node reads that same
            // value.
            Int32 lRId = this.EvaluationNode.GetAttributeValue("rid", -1);
            if(lRId == -1)
            {
                lRId = this.Workpiece.IDManager.GenerateID(GenerateNumberID.ResID);
                this.EvaluationNode.SetAttributeValue("rid", lRId);
            }
            this.ResultsNode.SetAttributeValue("rid", lRId);
            return DoInit_ReadEvaluationInfo();
        }
        protected virtual WorkpieceResult DoInit_ReadEvaluationInfo()
        {
            return WorkpieceResult.NoError;
        }
        protected virtual WorkpieceResult DoInitEvaluation()
        {
            // The base init step reads the link attribute from the results element, or an empty
            // string when the attribute is absent.
            this.Link = ResultsNode.GetValue("@link", "");
            return WorkpieceResult.NoError;
        }
        protected virtual WorkpieceResult DoPrepareEvaluation(EvaluationStage AEvaluationStage)
        {
            return WorkpieceResult.NoError;
        }
        /// <summary>
        /// Führt ggf. finale Aktionen für die Basisauswertung aus.
        /// Garantiert für kurzfristig ungültige Arrays aus Messpunkten nach der Durchführung von AddPoint
        /// gültige Werte
        /// </summary>
        /// <param name="APreviousBasicEvaluationResult">Ergebnis von DoBasicEvaluation</param>
        /// <returns>Ungleich Workpieceresult.NoError erlaubt kein Sichern der Auswertung</returns>
        protected virtual WorkpieceResult DoBasicEvaluationFinalize(WorkpieceResult APreviousBasicEvaluationResult)
        {
            return APreviousBasicEvaluationResult;
        }
        protected virtual WorkpieceResult DoAdditionalEvaluations()
        {
            return WorkpieceResult.NoError;
        }
        /// <summary>
        /// Führt Schritt je nach Bedarf aus erneuert Messwerte und Ergebnis -> vor ReadMeasurements
        /// </summary>
        public virtual WorkpieceResult DoEvaluation(EvaluationStage AEvaluationStage, out EvaluationSteps AStepsDone)
        {
            AStepsDone = EvaluationSteps.None;
            // Once Additional is done, a Full request has nothing left and returns at once, while
            // a Basic request counts as a downgrade and throws; an Init request falls through and
            // returns after the init check.
            if (this.EvaluationStatus.HasFlag(EvaluationSteps.Additional))
            {
                if (AEvaluationStage == EvaluationStage.Full)
                    return WorkpieceResult.NoError;
                else if (AEvaluationStage == EvaluationStage.Basic)
                    throw new Exception("processing error: downgrading of evaluation status (object: '" + ResultsNode.GetNodeName() + "' id: '" + this.ID.ToString() + "') {A417A0C2-F60D-4ADC-B487-EFACB37C3802}");
            }

            WorkpieceResult lReturn;
            // Each stage's flag is set only after its hook succeeds, so a failed stage is tried
            // again on the next call; AStepsDone reports only the stages run during this call.
            if (!this.EvaluationStatus.HasFlag(EvaluationSteps.Init))
            {
                if ((lReturn = DoInitEvaluation()).IsNotOK())
                    return lReturn;
                AStepsDone |= EvaluationSteps.Init;
                this.EvaluationStatus |= EvaluationSteps.Init;
            }

            if (AEvaluationStage == EvaluationStage.Init)
                return WorkpieceResult.NoError;

            // Runs on every call that goes past Init, even when Basic is already done; a reset
            // inside it that clears Basic makes the basic step below run again.
            if ((lReturn = DoPrepareEvaluation(AEvaluationStage)).IsNotOK())
                return lReturn;
            
            if (!this.EvaluationStatus.HasFlag(EvaluationSteps.Basic))
            {
                // The finalize hook receives the basic result and decides the final outcome. With
                // status None and stage Basic, the call runs Init and Basic and returns AStepsDone
                // Init|Basic; a later Full call skips both and runs only DoAdditionalEvaluations.
                if ((lReturn = DoBasicEvaluationFinalize(DoBasicEvaluation(AEvaluationStage))).IsNotOK())
                    return lReturn;
                AStepsDone |= EvaluationSteps.Basic;
                this.EvaluationStatus |= EvaluationSteps.Basic;
            }

            if (AEvaluationStage == EvaluationStage.Basic)
                return WorkpieceResult.NoError;

            if (!this.EvaluationStatus.HasFlag(EvaluationSteps.Additional))
            {
                if ((lReturn = DoAdditionalEvaluations()).IsNotOK())
                    return lReturn;
                AStepsDone |= EvaluationSteps.Additional;
                this.EvaluationStatus |= EvaluationSteps.Additional;
            }
            return WorkpieceResult.NoError;
        }
        /// <summary>
        /// Core of the basic stage, which every subclass must supply.
        /// </summary>
        protected abstract WorkpieceResult DoBasicEvaluation(EvaluationStage AEvaluationStage);
    }
}
