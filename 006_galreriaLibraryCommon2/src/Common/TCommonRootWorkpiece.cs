using MSXML2;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    /// <summary>
    /// XML root definition for a gear inspection workpiece with a specific interface format and all necessary evaluation functions.
    /// Implements the <see cref="IWorkpieceNX"/> specification.
    /// </summary>
    public abstract class TCommonRootWorkpiece
        : TCommonRootStructure, IWorkpieceNX, IStructureNX
    {
        /// <summary>
        /// Access to the object manager, responsible for all objects. 
        /// </summary>
        protected IEnumerable<TCommonRootObject> Objects
        {
            // The manager itself is handed out as the enumerable.
            get { return _ObjectManager; }
        }

        /// <summary>
        /// Object manager, which contains all points and paths
        /// </summary>
        private readonly TObjectManager<TCommonRootObject> _ObjectManager;

        /// <summary>
        /// callback handler of the running evaluation.
        /// </summary>
        private Callbacker _Callbacker;

        /// <summary>
        /// access to the callback handler of the running evaluation, null if none is active.
        /// </summary>
        protected Callbacker Callbacker
        {
            // This holds a value only while Evaluate runs with a callback passed in. Every use is
            // therefore null-checked.
            get { return _Callbacker; }
        }

        /// <summary>
        /// access to the object manager.
        /// </summary>
        protected TObjectManager<TCommonRootObject> ObjectManager
        {
            get { return _ObjectManager; }
        }

        /// <summary>
        /// manager of the object IDs.
        /// </summary>
        public TIDManager IDManager = new TIDManager();

        /// <summary>
        /// constructor.
        /// </summary>
        /// <param name="AModulName">name of the module</param>
        protected TCommonRootWorkpiece(string AModulName)
            : base(AModulName)
        {
            _ObjectManager = new TObjectManager<TCommonRootObject>(this);
            _Callbacker = null;
        }

        /// <summary>
        /// @internal
        /// create a new object of the given kind.
        /// </summary>
        protected abstract TCommonRootObject DoGenerateObject(string AName);

        /// <summary>
        /// @internal
        /// evaluate the given object, or all objects if AObject is null.
        /// </summary>
        protected abstract WorkpieceResult DoEvaluate(IObjectNX AObject);

        /// <summary>
        /// create a new object combining the two given objects.
        /// </summary>
        /// <param name="AName">kind of the new object</param>
        /// <param name="AObjectA">first object</param>
        /// <param name="AObjectB">second object</param>
        public abstract IObjectNX AddPair(string AName, IObjectNX AObjectA, IObjectNX AObjectB);

        /// <summary>
        /// @internal
        /// Generic xml file generation. <p/>
        /// Any workpiece xml file must have this structure, at a minimum: 
        /// <code>
        /// &lt;gear_data_interface_format version="4"&gt;
        ///   &lt;results/&gt;
        /// &lt;/gear_data_interface_format&gt;
        /// </code> 
        /// Implementation requirements: Must return a valid Ixmldomdocument3.
        /// </summary>
        protected override IXMLDOMDocument3 DoMakeDatastore()
        {
            //create new datastore
            DOMDocument60 lInterfaceData = new DOMDocument60();

            IXMLDOMNode lTmpNode;

            // provide at least one root element: gear_data_interface_format
            DOMDatastore.EnsureRootStructure(lInterfaceData);

            // get root element: gear_data_interface_format
            lTmpNode = lInterfaceData.GetNode("gear_data_interface_format");

            // a default format version is set, which only has to be overwritten for different ones
            lTmpNode.SetAttributeValue("version", 4);

            return lInterfaceData;
        }

        /// <summary>
        /// @internal
        /// get a point object.
        /// </summary>
        [DebuggerStepThrough]
        protected TCommonRootObject DoGetPointObject(int AID)
        {
            return _ObjectManager.GetPointObject(AID);
        }

        /// <summary>
        /// @internal
        /// Preparation of the evaluation. May be overridden by each plugin, in order to
        /// prepare the datastore for the evaluation.
        /// </summary>
        protected virtual WorkpieceResult DoPrepareEvaluate(IObjectNX AObject)
        {
            return WorkpieceResult.NoError;
        }

        /// <summary>
        /// @internal
        /// generic implementation of the evaluation steps
        /// </summary>
        /// <param name="AObjects">list of objects</param>
        /// <param name="AEvaluationStage">evaluation stage to perform</param>
        /// <param name="ATitleCode">message for callback_interface::message</param>
        public WorkpieceResult DoEvaluateObjectList<T>(TObjectList<T> AObjects, EvaluationStage AEvaluationStage, string ATitleCode) where T : TCommonRootObject
        {
            for (int i = 0; i < AObjects.Count; i++)
            {
                // In the Full stage, objects flagged Additional are skipped completely and do not
                // count toward progress.
                if (AEvaluationStage == EvaluationStage.Full)
                {
                    if (AObjects[i].EvaluationStatus.HasFlag(EvaluationSteps.Additional))
                        continue;
                    if (Callbacker != null)
                        Callbacker.IncDones(1);
                }
                // Notify is called before each object is evaluated. A cancel stops the loop at
                // once with EvaluationCanceled.
                if ((Callbacker?.Title(ATitleCode).Object(AObjects[i]).Notify()).IsCancelled())
                    return DOMDatastore.SetErrorInfo<WorkpieceResult>(ResultsNode, Logger
                        , "canceled evaluation"
                        , "{708BC95A-5F56-4FB3-8013-CC81587AD60A}"
                        , WorkpieceResult.EvaluationCanceled);
                // A failing object does not stop the loop. The remaining objects are still
                // evaluated, and the method returns NoError unless cancelled.
                if (AObjects[i].DoEvaluation(AEvaluationStage, out EvaluationSteps _evaluation_step).IsNotOK())
                {
                    // on error reduce the callbacker count
                    if (AEvaluationStage == EvaluationStage.Full && AObjects[i].EvaluationStatus.HasFlag(EvaluationSteps.Additional) == false)
                    {
                        if (Callbacker != null)
                            Callbacker.IncDones(-1);
                    }
                    // A second notification after a failure gives the callback another chance to
                    // cancel.
                    if ((Callbacker?.Title(ATitleCode).Object(AObjects[i]).Notify()).IsCancelled())
                        return DOMDatastore.SetErrorInfo<WorkpieceResult>(ResultsNode, (Logger)
                            , "canceled evaluation"
                            , "{427BD159-93D0-4437-AB14-B756A479F03D}"
                            , WorkpieceResult.EvaluationCanceled);
                }
            }
            return WorkpieceResult.NoError;
        }

        /// <summary>
        /// support the IWorkpieceNX
        /// </summary>
        /// <param name="AMask">a selection mask</param>
        /// <returns>
        /// A set of evaluation objects. It is never NULL, but maybe the returned object is empty. 
        /// </returns>
        [DebuggerStepThrough]
        public TObjectList<TCommonRootObject> SelectObjects(string AMask)
        {
            // A new list is created on each call and returned even for an empty mask or after an
            // exception, so the result is never null.
            TObjectList<TCommonRootObject> lSelectedObjectList = new TObjectList<TCommonRootObject>();
            if (string.IsNullOrEmpty(AMask))
                return lSelectedObjectList;
            try
            {
                // The mask is evaluated against the results node below the root element. Without
                // that node the list stays empty.
                IXMLDOMNode lResultsNode = DataStore.GetNode("gear_data_interface_format/results");
                if (lResultsNode != null)
                {
                    foreach (IXMLDOMNode lNode in lResultsNode.GetNodes(AMask))
                    {
                        TCommonRootObject lPointObject;
                        int lID = lNode.GetAttributeValue("id", -1);
                        // Nodes without an id attribute (default -1) are skipped. A match on this
                        // workpiece's own results node is skipped without a warning.
                        if (lID < 0)
                        {
                            if (!object.ReferenceEquals(ResultsNode, lNode))
                                Logger?.Warn("selected objekt without valid ID (node name: '" + lNode.GetNodeName() + "') {2570D971-8C1C-4E09-9E7B-57847B3A8E8B}");
                            continue;
                        }
                        // A null result means no object is registered for this ID.
                        lPointObject = DoGetPointObject(lID);
                        if (lPointObject == null)
                        {
                            Logger?.Warn("selected objekt with ID: '" + lID.ToString() + "' not found {86E75A14-0E6E-469B-87FB-4FE4C49F14B0}");
                            continue;
                        }
                        // Duplicates are dropped, so an object matched by several nodes is added
                        // once, at its first position.
                        if (lSelectedObjectList.FirstOrDefault(item => item == lPointObject) == null)
                            lSelectedObjectList.AddObject(lPointObject);
                    }
                }
            }
            catch (Exception e)
            {
                // An invalid mask is logged, and objects collected before the exception are still
                // returned.
                LoggerStuff.LogException(Logger, e, "invalid path: '" + AMask + "'", "{D64E17B0-F37A-4415-9959-F24DF0E063AE}");
            }
            return lSelectedObjectList;
        }

        /// <summary>
        /// support the IWorkpieceNX
        /// </summary>
        IXMLDOMElement IWorkpieceNX.ResultsNode
        {
            get { return ResultsNode as IXMLDOMElement; }
        }

        /// <summary>
        /// support the IWorkpieceNX: create a new object of the given kind.
        /// </summary>
        /// <param name="AName">kind of the new object</param>
        public IObjectNX AddObject(string AName)
        {
            return DoGenerateObject(AName);
        }

        /// <summary>
        /// support the IWorkpieceNX: evaluate the given object, or all objects if AObject is null.
        /// </summary>
        /// <param name="ACallback">optional callback for progress and cancelling</param>
        /// <param name="AObject">object to evaluate or null</param>
        /// <returns>evaluation result</returns>
        public WorkpieceResult Evaluate(ICallbackNX ACallback, IObjectNX AObject)
        {
            try
            {
                // The field is reset first so that a callbacker from an earlier run is not reused.
                // A new one is created only when a callback is given.
                _Callbacker = null;
                if (ACallback != null)
                    _Callbacker = new Callbacker(ACallback, Logger);
                Callbacker?.PushPass();
                Logger?.Info("starting IWorkpieceNX.Evaluate" + (AObject != null ? " with pointobject ID: '" + AObject.ID.ToString() + "' type: '" + AObject.ResultsNode.nodeName + "'" : ""));
                // DoEvaluate runs only when preparation returns NoError. Otherwise the preparation
                // result is returned.
                WorkpieceResult lResult = DoPrepareEvaluate(AObject);
                if (lResult == WorkpieceResult.NoError)
                    lResult = DoEvaluate(AObject);
                Logger?.Info("completing IWorkpieceNX.Evaluate with: '" + lResult.ToString() + "'");
                _Callbacker = null;
                return lResult;
            }
            catch (Exception e)
            {
                LoggerStuff.LogException(Logger, e, "IWorkpieceNX.Evaluate failed", "{1C847B0F-061D-412F-AA29-FB217A58C941}", true);
                return WorkpieceResult.GeneralError;
            }
        }

        /// <summary>
        /// support the IWorkpieceNX: remove all objects and their result nodes.
        /// </summary>
        public WorkpieceResult RemoveAllObjects()
        {
            try
            {
                // Each object's results node is deleted from the datastore before the manager is
                // cleared.
                foreach (TCommonRootObject lObject in _ObjectManager)
                    lObject.ResultsNode.DeleteElement();
                _ObjectManager.Clear();
                return WorkpieceResult.NoError;
            }
            catch (Exception e)
            {
                LoggerStuff.LogException(Logger, e, "IWorkpieceNX.RemoveAllObjects failed ", "{28FC9E15-A633-429C-8CAF-1CE4AD292F81}", true);
                return WorkpieceResult.GeneralError;
            }
        }

        /// <summary>
        /// support the IWorkpieceNX: remove the given object and its result node.
        /// </summary>
        /// <param name="AObject">object to remove</param>
        public WorkpieceResult RemoveObject(IObjectNX AObject)
        {
            try
            {
                if (AObject == null)
                {
                    Logger?.Warn("RemoveObject failed, called with 'null'");
                    return WorkpieceResult.ObjectNotFound;
                }
                // The results node is deleted before the manager lookup, so it is removed even
                // when the ID is then not found.
                AObject.ResultsNode.DeleteElement();
                if (!_ObjectManager.Remove(AObject.ID))
                {
                    Logger?.Warn("RemoveObject failed, cannot find object.id: " + AObject.ID.ToString());
                    return WorkpieceResult.ObjectNotFound;
                }
                return WorkpieceResult.NoError;
            }
            catch (Exception e)
            {
                Logger?.Fatal("RemoveObject failed (" + LoggerStuff.FitMessage(e.Message) + ") {53598ED0-B974-4FC0-8A24-DACDAAC6E5CA}");
                return WorkpieceResult.GeneralError;
            }
        }

        /// <summary>
        /// support the IWorkpieceNX
        /// </summary>
        IObjectListNX IWorkpieceNX.SelectObjects(string AMask)
        {
            return SelectObjects(AMask);
        }

        /// <summary>
        /// try to match a list of objects to all objects of the given kind without any other property enabled
        /// </summary>
        /// <param name="APointobjectList">list of objects to check</param>
        /// <param name="ASpecific">value of the 'specific' attribute to look for</param>
        /// <returns>true if all or none of the objects have the given 'specific' value</returns>
        public static bool AreAllOrNoneSpecific(TObjectList<TCommonRootObject> APointobjectList, string ASpecific = "main")
        {
            // A missing attribute counts as general, because the default value is the empty
            // string. An empty list returns true. The loop returns false as soon as both kinds
            // have been seen. Example: "main", "main" gives true, while "main", "" gives false.
            bool _hasSpecific = false;
            bool _hasGeneral = false;

            foreach (TCommonRootObject obj in APointobjectList)
            {
                if (obj.ResultsNode.GetValue("@specific", "") == ASpecific)
                {
                    _hasSpecific = true;
                    if (_hasGeneral)
                        return false;
                }
                else
                {
                    _hasGeneral = true;
                    if (_hasSpecific)
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Create an empty <see cref="IObjectListNX"/> instance.
        /// </summary>
        public static IObjectListNX EmptyObjectsList => new TObjectList<TCommonRootObject>();
    }
}
