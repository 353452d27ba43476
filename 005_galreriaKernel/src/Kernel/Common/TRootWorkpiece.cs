using System;
using System.Collections.Generic;
using System.Linq;
using MSXML2;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;
using static Zenlelio.DortaRa.InvoluteNX.Common.DOMDocumentExtension;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Common
{
  /// <summary>
  /// The nominal data type is a parameter so that subclasses get a typed Nominals property, while
  /// the shared evaluation chain stays in this base.
  /// </summary>
  public abstract class TRootWorkpiece<NominalsType> : TCommonRootWorkpiece
    where NominalsType : TNominals
  {
    protected TRootWorkpiece(string AModulName)
      : base(AModulName)
    {
      // EvaluationNode stays null until DoEvaluate looks it up, so every task-driven method below
      // depends on DoEvaluate having run first.
      this.EvaluationNode = null;
    }

    /// <summary>
    /// nominal data of the workpiece, created by the module
    /// </summary>
    public NominalsType Nominals { get; protected set; }

    /// <summary>
    /// the module's node below gear_data_interface_format/evaluation
    /// </summary>
    public IXMLDOMNode EvaluationNode { get; protected set; }

    /// <summary>
    /// evaluates the objects of the workpiece after the index evaluation; modules order the evaluation by object types
    /// </summary>
    protected virtual WorkpieceResult EvaluateObjects()
    {
      // The default selects every object with "*" and evaluates all of them at the full stage
      // under a single progress title.
      return this.DoEvaluateObjectList<TCommonRootObject>(this.SelectObjects("*"), EvaluationStage.Full, "evaluation.objects");
    }

    /// <summary>
    /// pitch pairs the module defines by its tasks ('define pitch_pairs'); none by default
    /// </summary>
    protected virtual IList<TCommonRootPair> DoTaskMakePitchPairs()
    {
      return null;
    }

    /// <summary>
    /// axial pitch pairs the module defines by its tasks ('define axial_pitch_pairs'); none by default
    /// </summary>
    protected virtual IList<TCommonRootPair> DoTaskMakeAxialPitchPairs()
    {
      return null;
    }

    /// <summary>
    /// generates the objects a collect or extract task asks for from its source objects; a module without such tasks generates none
    /// </summary>
    protected virtual bool DoCollectGeneratedObjects(
      IXMLDOMNode ATask,
      IEnumerable<TCommonRootObject> ASourceObjects,
      bool AIsPostEvaluation,
      out List<TCommonRootObject> AGeneratedObjects)
    {
      // The output list is assigned even on failure so callers can add ranges from it; returning
      // false makes CollectAndExtractObjects skip finalizing and evaluating for this task.
      AGeneratedObjects = new List<TCommonRootObject>();
      this.Logger?.Warn("module: '" + this.ModuleName + "' collects no objects" + ATask.OnTaskMessage());
      return false;
    }

    /// <summary>
    /// Validates identifiers in three passes and returns at the first failure: every child of the
    /// evaluation node must get a rid, every task a tid, and each object's ID must equal the id
    /// attribute of its results node. The first two failures are written onto the parent of
    /// ResultsNode with the message and GUID that IDManager reports.
    /// </summary>
    protected WorkpieceResult DoCheckIDIntegrity()
    {
      IXMLDOMNode nodeExt = this.DataStore.GetNode("gear_data_interface_format/evaluation");
      ResultMessage resultMessage;
      if ((resultMessage = IDManager.CheckAndSetIDs(nodeExt.GetNodes("*"), "rid", GenerateNumberID.ResID)) != null)
        return this.ResultsNode.GetParentNode().SetErrorInfo(this.Logger, resultMessage.Message, resultMessage.GUID, WorkpieceResult.InvalidEvaluationInformation);
      if ((resultMessage = IDManager.CheckAndSetIDs(nodeExt.GetNodes("*/tasks/task"), "tid", GenerateNumberID.TaskID)) != null)
        return this.ResultsNode.GetParentNode().SetErrorInfo(this.Logger, resultMessage.Message, resultMessage.GUID, WorkpieceResult.InvalidEvaluationInformation);
      foreach (TCommonRootObject commonRootObject in this.Objects)
      {
        // A missing id attribute reads as -1, so any object with a nonnegative ID whose results
        // node has no id fails this check.
        if (commonRootObject.ID != commonRootObject.ResultsNode.GetAttributeValue("id", -1))
        {
          int id = commonRootObject.ID;
          int idAttributeValue = commonRootObject.ResultsNode.GetAttributeValue("id", -1);
          return this.ResultsNode.parentNode.SetErrorInfo(this.Logger, "id setting: '" + id.ToString() + "/" + idAttributeValue.ToString() + "' invalid", "{EAFF1A0B-999B-49A3-B623-F770A167295F}", WorkpieceResult.InvalidEvaluationInformation);
        }
      }
      return WorkpieceResult.NoError;
    }

    /// <summary>
    /// Returns the transformation_source id shared by all given points. An empty list gives -2, one
    /// common nonnegative id gives that id, and anything else gives -1. For example, ids 3,3,3 give
    /// 3; ids 3,5 give -1 at the second point; a first point without the element reads -1, and the
    /// later checks are skipped because num is not nonnegative.
    /// </summary>
    protected int GetTransformationID(TObjectList<TCommonRootObject> APointobjectList)
    {
      // -2 marks "no point seen yet" and is kept apart from -1, which the reads return for a
      // missing id.
      int num = -2;
      foreach (TCommonRootObject point in APointobjectList)
      {
        if (num == -2)
          num = point.ResultsNode.GetValue("transformation_source/@id", -1);
        if (num >= 0)
        {
          int valueAttributeValue = point.ResultsNode.GetValue("transformation_source/@id", -1);
          if (valueAttributeValue == -1 || valueAttributeValue != num)
          {
            num = -1;
            break;
          }
        }
      }
      return num;
    }

    protected virtual WorkpieceResult DoSetAndCheckNominalParameters()
    {
      WorkpieceResult AResult;
      // Both branches return the result of Nominals.Load; a non-OK result stops DoEvaluate before
      // the licence check.
      if ((AResult = this.Nominals.Load(this)).IsNotOK())
        return AResult;
      return AResult;
    }

    protected virtual WorkpieceResult DoCalculateMeasurementParameter()
    {
      // The default reports success. DoEvaluate only logs a failure from this step and carries on,
      // so overriding modules cannot stop the evaluation here.
      return WorkpieceResult.NoError;
    }

    protected override WorkpieceResult DoPrepareEvaluate(IObjectNX AObject)
    {
      if (AObject == null)
      {
        // The filtered sequence goes through Copy before RemoveObject changes Objects, so the
        // objects to remove are fixed before the first removal.
        foreach (TCommonRootObject commonRootObject in this.Objects.Where<TCommonRootObject>((Func<TCommonRootObject, bool>) (po => po.ResultsNode.GetAttributeValue("tid", -1) > 0)).Copy<TCommonRootObject>())
          this.RemoveObject((IObjectNX) commonRootObject);
        foreach (TCommonRootObject commonRootObject in this.Objects)
          commonRootObject.DoResetEvaluation(ResetEvaluation.PointResults);
        this.DoResetEvaluation();
      }
      Callbacker callbacker = this.Callbacker;
      if (callbacker != null)
        callbacker.IncTodos(2);
      Callbacker callbacker1 = this.Callbacker;
      if (callbacker1 != null)
        callbacker1.IncTodos(this.Objects.Count<TCommonRootObject>());
      Callbacker callbacker2 = this.Callbacker;
      if (callbacker2 != null)
        callbacker2.IncTodos(4);
      return WorkpieceResult.NoError;
    }

    protected override WorkpieceResult DoEvaluate(IObjectNX AObject)
    {
      // Error attributes left from a previous run are removed from the results root;
      // DeleteAttribute returns the node, so both calls chain.
      this.DataStore.GetNode("gear_data_interface_format/results").DeleteAttribute("error_guid").DeleteAttribute("error");
      // The evaluation node is the child of gear_data_interface_format/evaluation named after the
      // module.
      this.EvaluationNode = this.DataStore.GetNode("gear_data_interface_format/evaluation/" + this.ModuleName);
      if (this.EvaluationNode == null)
      {
        ILoggerNX logger = this.Logger;
        if (logger != null)
          logger.Info("root evaluation: '" + this.ModuleName + "' without evaluation node");
      }
      WorkpieceResult AResult;
      // If the evaluation node has no rid, a new result ID is generated and written back to it, so
      // the evaluation node and ResultsNode carry the same rid.
      int rid = this.EvaluationNode.GetAttributeValue("rid", -1);
      if (rid == -1)
      {
        this.EvaluationNode.SetAttributeValue("rid", rid = IDManager.GenerateID(GenerateNumberID.ResID));
      }
      this.ResultsNode.SetAttributeValue("rid", rid);
      // Records the running module's name and version under the system section of the data store.
      this.DataStore.GetNodeExt("gear_data_interface_format/system/evaluation_module", true, false).SetAttributeValue("version", this.ModuleVersion, (XMLDOMNamespace) null).SetAttributeValue("name", this.ModuleName, (XMLDOMNamespace) null);
      if ((AResult = this.DoCheckIDIntegrity()).IsNotOK())
        return AResult;
      // Each Notify is checked for cancellation. Cancelling at the nominals step returns
      // EvaluationCanceled, cancelling at the licence step returns GeneralError, and a failed
      // licence check returns NoLicence.
      if (CallbackerExtensions.IsCancelled(this.Callbacker?.Title("prepare.check_nominals").IncDones(1).Notify()))
        return WorkpieceResult.EvaluationCanceled;
      if ((AResult = this.DoSetAndCheckNominalParameters()).IsNotOK())
        return AResult;
      if (CallbackerExtensions.IsCancelled(this.Callbacker?.Title("prepare.check_licence").IncDones(1).Notify()))
        return WorkpieceResult.GeneralError;
      if (!this.DoCheckLicenceInformation())
        return WorkpieceResult.NoLicence;
      // A failure here is only logged. AResult is overwritten below by the evaluation result, so
      // it does not reach the caller.
      if ((AResult = this.DoCalculateMeasurementParameter()).IsNotOK())
      {
        ILoggerNX logger = this.Logger;
        if (logger != null)
          logger.Info("calculate measurement_parameter failed");
      }
      if (CallbackerExtensions.IsCancelled(this.Callbacker?.Title("evaluation.starts").Notify()))
        return WorkpieceResult.EvaluationCanceled;
      // A null object means evaluate everything. Otherwise the matching object is found, its point
      // results are reset, and only that object is evaluated.
      if (AObject == null)
        AResult = this.DoEvaluateAllPointObjects();
      else
      {
        // The match compares references through object casts, so no equality override on the
        // object types takes part.
        TCommonRootObject commonRootObject = this.Objects.Find<TCommonRootObject>((Func<TCommonRootObject, bool>) (obj => (object) obj == (object) AObject));
        if (commonRootObject != null)
          commonRootObject.DoResetEvaluation(ResetEvaluation.PointResults);
        AResult = this.DoEvaluatePointObject(AObject);
      }
      // A cancel reported after the evaluation replaces whatever result the evaluation produced.
      if (CallbackerExtensions.IsCancelled(this.Callbacker?.Title("evaluation.ends").Notify()))
        return WorkpieceResult.EvaluationCanceled;
      return AResult;
    }

    protected virtual WorkpieceResult DoResetEvaluation()
    {
      // Removes every result child that carries a tid attribute, which WriteCollectAttributes and
      // DoTaskMakeRunoutAxis set on task output.
      this.ResultsNode.DeleteNodes("*[@tid]");
      return WorkpieceResult.NoError;
    }

    /// <summary>
    /// The index objects are evaluated twice. The first pass runs at Basic before collection,
    /// pairing, helix and axis tasks. After the transformation objects have been evaluated, those
    /// index objects are reset and evaluated again at Full. Each step's non-OK result ends the
    /// chain at once.
    /// </summary>
    protected virtual WorkpieceResult DoEvaluateAllPointObjects()
    {
      WorkpieceResult AResult;
      TObjectList<TCommonRootObject> AObjectList = this.GetPointObjectsForIndexEvaluation();
      if ((AResult = this.InitialIndexEvaluation(AObjectList)).IsNotOK())
        return AResult;
      if ((AResult = this.CollectAndExtractObjects((IEnumerable<string>) TRootWorkpiece<NominalsType>.PreCollectings, EvaluationStage.Basic)).IsNotOK())
        return AResult;
      this.MakePairingObjects();
      foreach (IXMLDOMNode aTask in this.EvaluationNode.GetNodes("tasks/task[@type='generate helix']").WhereIsEnabled())
      {
        if (this.DoGenerateHelix(aTask, (TNominals) this.Nominals) == WorkpieceResult.NoError)
        {
          Callbacker callbacker = this.Callbacker;
          if (callbacker != null)
            callbacker.IncTodos(1);
        }
      }
      if ((AResult = this.CreateTransformationObjects()).IsNotOK())
        return AResult;
      this.ResetIndexEvaluation(AObjectList);
      // The second index pass prefers the first feed_in object and otherwise reuses the list
      // chosen for the first pass.
      TObjectList<TCommonRootObject> AObjectList1 = this.SelectObjects("feed_in[1]");
      if ((AResult = this.PrimaryIndexEvaluation(AObjectList1.Count > 0 ? AObjectList1 : AObjectList)).IsNotOK())
        return AResult;
      if ((AResult = this.EvaluateObjects()).IsNotOK())
        return AResult;
      if ((AResult = this.EvaluateSpecialFeatures()).IsNotOK())
        return AResult;
      if ((AResult = this.CollectAndExtractObjects((IEnumerable<string>) TRootWorkpiece<NominalsType>.PostCollectings, EvaluationStage.Full)).IsNotOK())
        return AResult;
      // The finalizing result is returned only when it fails; otherwise NoError is returned.
      return (AResult = this.FinalizeEvaluation()).IsNotOK() ? AResult : WorkpieceResult.NoError;
    }

    protected virtual WorkpieceResult DoEvaluatePointObject(IObjectNX AObject)
    {
      // The object is looked up again by ID through DoGetPointObject, and the evaluation steps
      // output is discarded. A missing object is logged and reported as ObjectNotFound.
      TCommonRootObject commonRootObject = this.DoGetPointObject(AObject.ID);
      EvaluationSteps AEvaluationSteps = new EvaluationSteps();
      if (commonRootObject != null)
        return commonRootObject.DoEvaluation(EvaluationStage.Full, out AEvaluationSteps);
      ILoggerNX logger = this.Logger;
      if (logger != null)
        logger.Error("pointobject with ID: '" + AObject.ID.ToString() + "' not found");
      return WorkpieceResult.ObjectNotFound;
    }

    protected virtual TObjectList<TCommonRootObject> GetPointObjectsForIndexEvaluation()
    {
      // Falls back in this order: feed_in, then profile, lead or flank, then pitch, then circle.
      // Each call takes the first of its kind, and the result is empty when none exist.
      TObjectList<TCommonRootObject> APointObjectsIndexEvaluation = this.SelectObjects("feed_in[1]");
      if (APointObjectsIndexEvaluation.Count == 0)
        APointObjectsIndexEvaluation = this.SelectObjects("(profile|lead|flank)[1]");
      if (APointObjectsIndexEvaluation.Count == 0)
        APointObjectsIndexEvaluation = this.SelectObjects("pitch[1]");
      if (APointObjectsIndexEvaluation.Count == 0)
        APointObjectsIndexEvaluation = this.SelectObjects("circle[1]");
      return APointObjectsIndexEvaluation;
    }

    protected virtual WorkpieceResult InitialIndexEvaluation(
      TObjectList<TCommonRootObject> APointObjectsIndexEvaluation)
    {
      // Phi0 is reset before the basic pass so a value from a previous run is not carried into it.
      this.Nominals.ResetPhi0();
      WorkpieceResult AResult = this.DoEvaluateObjectList<TCommonRootObject>(APointObjectsIndexEvaluation, EvaluationStage.Basic, "evaluation.feed_in");
      // Failure or cancellation is only logged here; the result itself is returned unchanged for
      // the caller to act on.
      if (AResult.IsNotOK() || AResult.IsCanceled())
      {
        ILoggerNX logger = this.Logger;
        if (logger != null)
          logger.Error("initial index evaluation failed, evaluation canceled");
      }
      return AResult;
    }

    protected virtual void MakePairingObjects()
    {
      IList<TCommonRootPair> tasks1 = this.DoTaskMakePitchPairs();
      if (tasks1 != null)
      {
        Callbacker callbacker = this.Callbacker;
        if (callbacker != null)
          callbacker.IncTodos(((IEnumerable<TCommonRootPair>) tasks1).Count<TCommonRootPair>());
      }
      IList<TCommonRootPair> tasks2 = this.DoTaskMakeAxialPitchPairs();
      if (tasks2 != null)
      {
        Callbacker callbacker = this.Callbacker;
        if (callbacker != null)
          callbacker.IncTodos(((IEnumerable<TCommonRootPair>) tasks2).Count<TCommonRootPair>());
      }
      IList<TCommonRootPair> tasks3 = this.DoTaskMakeCirclePairs();
      if (tasks3 == null)
        return;
      Callbacker callbacker1 = this.Callbacker;
      if (callbacker1 == null)
        return;
      callbacker1.IncTodos(((IEnumerable<TCommonRootPair>) tasks3).Count<TCommonRootPair>());
    }

    protected virtual WorkpieceResult CreateTransformationObjects()
    {
      // This IncDones is one of the four reserved in DoPrepareEvaluate.
      if (CallbackerExtensions.IsCancelled(this.Callbacker?.IncDones(1).Title("evaluation.axis_information").Notify()))
        return WorkpieceResult.EvaluationCanceled;
      foreach (IXMLDOMNode aTask in this.EvaluationNode.GetNodes("tasks/task[(@type='make axis')]"))
      {
        if (this.DoTaskMakeRunoutAxis(aTask, (TNominals) this.Nominals) == WorkpieceResult.NoError)
        {
          Callbacker callbacker2 = this.Callbacker;
          if (callbacker2 != null)
            callbacker2.IncTodos(1);
        }
      }
      // Evaluates all axis, gauge and cylinder objects at Basic, including the axes just built by
      // the loop above.
      WorkpieceResult AResult = this.DoEvaluateObjectList<TCommonRootObject>(this.SelectObjects("axis|gauge|cylinder"), EvaluationStage.Basic, "evaluation.???");
      if (AResult.IsNotOK())
        return AResult;
      return WorkpieceResult.NoError;
    }

    protected virtual void ResetIndexEvaluation(TObjectList<TCommonRootObject> APointObjectsIndexEvaluation)
    {
      // Phi0 and the point results of the index objects are cleared so that the following full
      // pass starts from the same state as the first one.
      this.Nominals.ResetPhi0();
      foreach (TCommonRootObject commonRootObject in APointObjectsIndexEvaluation)
        commonRootObject.DoResetEvaluation(ResetEvaluation.PointResults);
    }

    protected virtual WorkpieceResult PrimaryIndexEvaluation(
      TObjectList<TCommonRootObject> APointObjectsIndexEvaluation)
    {
      // A failure is logged, but phi0 is still written below before the result is returned.
      WorkpieceResult AResult = this.DoEvaluateObjectList<TCommonRootObject>(APointObjectsIndexEvaluation, EvaluationStage.Full, "evaluation.feed_in");
      if (AResult.IsNotOK())
      {
        ILoggerNX logger = this.Logger;
        if (logger != null)
          logger.Error("final index evaluation failed, evaluation canceled");
      }
      // The current Phi0 of the nominals is stored under results/<module>/additionals/feedin.
      this.DataStore.GetNodeExt("gear_data_interface_format/results/" + this.ModuleName + "/additionals/feedin", true, false).SetValue("phi0", this.Nominals.Phi0);
      return AResult;
    }

    protected virtual WorkpieceResult EvaluateSpecialFeatures()
    {
      // Feature tasks run in a fixed order by type: Kona, mean_plus_mean, common_value,
      // profile_twist, lead_twist. The results of the called methods are ignored, so only a cancel
      // makes this step fail.
      if (CallbackerExtensions.IsCancelled(this.Callbacker?.IncDones(1).Title("evaluation.additionals").Notify()))
        return WorkpieceResult.EvaluationCanceled;
      foreach (IXMLDOMNode aTask in this.EvaluationNode.GetNodes("tasks/task[@type='calculate Kona']").WhereIsEnabled())
        GalreriaWorkpiece.DoCalculate_Kona(this, this.Nominals.HelixDirection, aTask);
      foreach (IXMLDOMNode aTask in this.EvaluationNode.GetNodes("tasks/task[@type='calculate mean_plus_mean']").WhereIsEnabled())
        GalreriaWorkpiece.DoCalculate_MeanPlusMean(this, aTask);
      foreach (IXMLDOMNode aTask in this.EvaluationNode.GetNodes("tasks/task[@type='calculate common_value']").WhereIsEnabled())
        GalreriaWorkpiece.DoCalculateAverageValues(this, aTask);
      foreach (IXMLDOMNode aTask in this.EvaluationNode.GetNodes("tasks/task[@type='calculate profile_twist']").WhereIsEnabled())
        GalreriaIntersection.DoCalculate_ProfileTwist<NominalsType>(this, aTask);
      foreach (IXMLDOMNode aTask in this.EvaluationNode.GetNodes("tasks/task[@type='calculate lead_twist']").WhereIsEnabled())
        GalreriaIntersection.DoCalculate_LeadTwist<NominalsType>(this, aTask);
      return WorkpieceResult.NoError;
    }

    protected virtual WorkpieceResult FinalizeEvaluation()
    {
      // Finalizing consists only of renumbering the counting numbers.
      return this.ReNumberCounting();
    }

    /// <summary>
    /// For each "define &lt;APairString&gt;" task, this builds a list of pair stores. Static mode
    /// uses explicit pair nodes; automatic mode, the default, matches objects by direction. The
    /// list is then sorted by the task's settings and saved through ACreatePairAction with the
    /// task's tid. With an invalid mode, the error is logged and the empty list still passes
    /// through sort and save.
    /// </summary>
    protected IList<TCommonRootPair> DoTaskMakePairs<PairType, PointObjectType, PointResultType>(
      string APairString,
      string APOString,
      string ADirectionA,
      string ADirectionB,
      CreatePairAction<PairType, PointObjectType, PointResultType> ACreatePairAction)
      where PairType : TCommonRootPair
      where PointObjectType : TCommonRootPointResultsObject<PointResultType>, IDistancedObject
      where PointResultType : IFitPoint
    {
      IList<TCommonRootPair> AResult = (IList<TCommonRootPair>) new List<TCommonRootPair>();
      foreach (IXMLDOMNode ATaskNode in this.EvaluationNode.GetNodes("tasks/task[@type='define " + APairString + "']"))
      {
        if (ATaskNode != null)
        {
          int attributeValue = ATaskNode.GetAttributeValue("tid", -1);
          List<TPairStore<PointObjectType, PointResultType>> source = new List<TPairStore<PointObjectType, PointResultType>>();
          // A task without a mode option is treated as automatic.
          switch (ATaskNode.GetOption("mode", "automatic"))
          {
            case "static":
              source = this.MakePairListStatic<PointObjectType, PointResultType>(ATaskNode, ADirectionA, ADirectionB);
              break;
            case "automatic":
              source = this.MakePairListAutomatic<PointObjectType, PointResultType>(ATaskNode, ADirectionA, ADirectionB, APOString);
              break;
            default:
              ILoggerNX logger = this.Logger;
              if (logger == null)
                break;
              logger.Error("invalid value for 'mode' in tasks/task[@type='define " + APairString + "'] (id='" + attributeValue.ToString() + "') {054AAAF2-DC62-4492-8319-BA6422469342}");
              break;
          }
          TCommonRootPair.SortPairList<PointObjectType, PointResultType>(ATaskNode, source);
          AResult.AddRange<TCommonRootPair>((IEnumerable<TCommonRootPair>) TCommonRootPair.SavePairs<PairType, PointObjectType, PointResultType>(attributeValue, ACreatePairAction, source));
        }
      }
      return AResult;
    }

    /// <summary>
    /// Each pair node names object IDs in attributes named after the two directions, for example
    /// root="3" tip="4" for circle pairs. An ID that is not found, or an object of another type,
    /// becomes a null side through the as cast. The link and comment attributes are copied, empty
    /// when absent, and a positive id attribute is stored as pitch_pair_id.
    /// </summary>
    private List<TPairStore<PointObjectType, PointResultType>> MakePairListStatic<PointObjectType, PointResultType>(
      IXMLDOMNode ATaskNode,
      string ADirectionA,
      string ADirectionB)
      where PointObjectType : TCommonRootPointResultsObject<PointResultType>, IDistancedObject
      where PointResultType : IFitPoint
    {
      List<TPairStore<PointObjectType, PointResultType>> objectPairStoreList = new List<TPairStore<PointObjectType, PointResultType>>();
      foreach (IXMLDOMNode node in ATaskNode.GetNodes("pair"))
      {
        int attributeValue1 = node.GetAttributeValue(ADirectionA, -1);
        int attributeValue2 = node.GetAttributeValue(ADirectionB, -1);
        TPairStore<PointObjectType, PointResultType> pairStore = new TPairStore<PointObjectType, PointResultType>(this.DoGetPointObject(attributeValue1) as PointObjectType, this.DoGetPointObject(attributeValue2) as PointObjectType);
        List<string> stringList = new List<string>();
        stringList.Add("link");
        stringList.Add("comment");
        foreach (string key in stringList)
          pairStore.DeterminedAttributes.Add(key, node.GetAttributeValue(key, "", (XMLDOMNamespace) null));
        if (node.GetAttributeValue("id", -1) > 0)
          pairStore.DeterminedAttributes.Add("pitch_pair_id", node.GetAttributeValue("id", "", (XMLDOMNamespace) null));
        objectPairStoreList.Add(pairStore);
      }
      return objectPairStoreList;
    }

    private List<TPairStore<PointObjectType, PointResultType>> MakePairListAutomatic<PointObjectType, PointResultType>(
      IXMLDOMNode ATaskNode,
      string ADirectionA,
      string ADirectionB,
      string APOString)
      where PointObjectType : TCommonRootPointResultsObject<PointResultType>, IDistancedObject
      where PointResultType : IFitPoint
    {
      // The source path defaults to APOString. The selected objects are split by their direction
      // attribute into an A list and a B list, which DeterminePairListAutomatic then matches;
      // objects with any other direction take no part.
      string parameter = ATaskNode.GetOptionNode("source").GetParameter("path", APOString);
      TObjectList<TCommonRootObject> selectedObjects = this.SelectObjects(parameter);
      return TCommonRootPair.DeterminePairListAutomatic<PointObjectType, PointResultType>(ATaskNode, new TObjectList<TCommonRootObject>(selectedObjects.Where<TCommonRootObject>((Func<TCommonRootObject, bool>) (o => o.ResultsNode.GetAttributeValue("direction", "", (XMLDOMNamespace) null) == ADirectionA))), new TObjectList<TCommonRootObject>(selectedObjects.Where<TCommonRootObject>((Func<TCommonRootObject, bool>) (o => o.ResultsNode.GetAttributeValue("direction", "", (XMLDOMNamespace) null) == ADirectionB))));
    }

    protected IList<TCommonRootPair> DoTaskMakeCirclePairs()
    {
      // Circle pairs are built from circle objects whose direction is root on one side and tip on
      // the other.
      return this.DoTaskMakePairs<TCommonCirclePair, TCommonCircle, TPointResult>("circle_pairs", "circle", "root", "tip", new CreatePairAction<TCommonCirclePair, TCommonCircle, TPointResult>(this.DoCreateCirclePair));
    }

    protected TCommonCirclePair DoCreateCirclePair(
      TCommonCircle ACircleObjectRoot,
      TCommonCircle ACircleObjectTip,
      int AGeneratedbyTaskID)
    {
      // A pair is dropped only when both circles are missing; a pair with one side present is
      // still created.
      if (ACircleObjectRoot == null && ACircleObjectTip == null)
        return (TCommonCirclePair) null;
      return new TCommonCirclePair(this, this.ObjectManager, AGeneratedbyTaskID, ACircleObjectRoot, ACircleObjectTip);
    }

    /// <summary>
    /// Selects source objects by the task's source path (default "*"). Objects made by tasks (tid
    /// above zero) trigger a warning, and those with a tid or a non-empty error attribute are
    /// excluded. The method returns false when no sources remain. Each remaining source is
    /// evaluated at the given stage, and a failure is logged without removing the source.
    /// </summary>
    private bool GetAndPrepareCollectSources(
      IXMLDOMNode ATask,
      EvaluationStage AEvaluationStage,
      out IEnumerable<TCommonRootObject> ASourceList)
    {
      string parameter = ATask.GetOptionNode("source").GetParameter("path", "*");
      TObjectList<TCommonRootObject> objectList = this.SelectObjects(parameter);
      if (objectList.Where<TCommonRootObject>((Func<TCommonRootObject, bool>) (po => po.ResultsNode.GetAttributeValue("tid", -1) > 0)).Count<TCommonRootObject>() > 0)
      {
        ILoggerNX logger = this.Logger;
        if (logger != null)
          logger.Warn("objects generated by tasks can not be source of object generating" + ATask.OnTaskMessage() + " {C772AE31-8E81-4B52-9953-C703A449256D}");
      }
      // Where is deferred, so the tid and error checks run again on every enumeration, including
      // the counts, the loop below and the later use by the collectors.
      ASourceList = objectList.Where<TCommonRootObject>((Func<TCommonRootObject, bool>) (po =>
      {
        // Only a tid of -1, meaning no attribute, passes. An object with tid 0 is therefore
        // dropped without the warning above, which counts only tid above zero.
        if (po.ResultsNode.GetAttributeValue("tid", -1) == -1)
          return po.ResultsNode.GetAttributeValue("error", "", (XMLDOMNamespace) null) == "";
        return false;
      }));
      if (ASourceList.Count<TCommonRootObject>() == 0)
      {
        ILoggerNX logger = this.Logger;
        if (logger != null)
          logger.Warn("no source objects for object generating found" + ATask.OnTaskMessage() + " {E956E9B3-D8A6-4331-9903-C9D31FF5A67C}");
        return false;
      }
      Callbacker callbacker = this.Callbacker;
      if (callbacker != null)
        callbacker.IncTodos(ASourceList.Count<TCommonRootObject>());
      EvaluationSteps AEvaluationSteps = new EvaluationSteps();
      foreach (TCommonRootObject sourcePoint in ASourceList)
      {
        Callbacker callbacker1 = this.Callbacker;
        if (callbacker1 != null)
          callbacker1.Title("evaluation.collect_objects").Object((object) sourcePoint).IncDones(1).Notify();
        if (sourcePoint.DoEvaluation(AEvaluationStage, out AEvaluationSteps).IsNotOK())
        {
          ILoggerNX logger = this.Logger;
          if (logger != null)
            logger.Warn("primary evaluation failed " + ATask.OnTaskMessage() + ((IObjectNX) sourcePoint).OnObjectMessage() + " {48F15EEE-D5EC-490C-A781-C2D78B3183BB}");
        }
      }
      return true;
    }

    /// <summary>
    /// Splits the task type into a collection type and a generate type. Collect types pass all
    /// sources to one DoCollectGeneratedObjects call. Extract types call it once per source and
    /// then copy transfer attributes from that source to what it produced. The post_ variants set
    /// AIsPostEvaluation. Any other type logs an error and returns false with an empty list.
    /// </summary>
    private bool CollectAndExtractGeneratedObjects(
      IXMLDOMNode ATask,
      IEnumerable<TCommonRootObject> ASourceList,
      out List<TCommonRootObject> AGeneratedObjects)
    {
      string ACollectionType;
      string AGenerateType;
      if (PointObjectCollector.SplitTaskType(ATask, out ACollectionType, out AGenerateType))
      {
        bool AIsPostEvaluation = ACollectionType == "post_collect" || ACollectionType == "post_extract";
        switch (ACollectionType)
        {
          case "collect":
          case "post_collect":
            return this.DoCollectGeneratedObjects(ATask, ASourceList, AIsPostEvaluation, out AGeneratedObjects);
          case "extract":
          case "post_extract":
            // The flags of all calls are ORed, so extract succeeds if any single source generated
            // objects. For example, with three sources where only the second yields two objects,
            // the list holds those two and the result is true.
            bool flag2 = false;
            AGeneratedObjects = new List<TCommonRootObject>();
            foreach (TCommonRootObject commonRootObject in ASourceList)
            {
              List<TCommonRootObject> objectList;
              flag2 = flag2 | this.DoCollectGeneratedObjects(ATask, (IEnumerable<TCommonRootObject>) new TCommonRootObject[1]
              {
                commonRootObject
              }, AIsPostEvaluation, out objectList);
              this.DoTransferAttributesForGeneratedObjects(ATask, commonRootObject, AIsPostEvaluation, objectList);
              AGeneratedObjects.AddRange((IEnumerable<TCommonRootObject>) objectList);
            }
            return flag2;
        }
      }
      this.Logger.Error("unexpected task type " + ATask.OnTaskMessage() + " {14DA0F62-C78C-4308-94BE-05504E3DEDBF}");
      AGeneratedObjects = new List<TCommonRootObject>();
      return false;
    }

    private bool DoFinalizeGeneratedObjects(IXMLDOMNode ATask, List<TCommonRootObject> AGeneratedObjects)
    {
      // Generated objects that read measuring points but have none are removed from the workpiece
      // and from the list. An object without IReadMeasuringPointsNX counts as int.MaxValue and
      // stays. The loop runs backwards so RemoveAt does not shift entries that are still to be
      // visited.
      for (int index = AGeneratedObjects.Count - 1; index >= 0; --index)
      {
        TCommonRootObject aGeneratedObject = AGeneratedObjects[index];
        if (((aGeneratedObject as IReadMeasuringPointsNX)?.Count ?? int.MaxValue) == 0)
        {
          this.RemoveObject((IObjectNX) aGeneratedObject);
          AGeneratedObjects.RemoveAt(index);
        }
      }
      if (AGeneratedObjects.Count == 0)
      {
        ILoggerNX logger = this.Logger;
        if (logger != null)
          logger.Warn("no objects generated " + ATask.OnTaskMessage() + "' {41798D3F-5A6B-443C-9B90-E189E5CDF5B3}");
        return false;
      }
      return true;
    }

    /// <summary>
    /// Marks the object as task output with the task's tid, which DoPrepareEvaluate and
    /// GetAndPrepareCollectSources rely on. It then copies every attribution parameter as a
    /// name/value attribute. Blank names are skipped, and a parameter named like an existing
    /// attribute, tid included, overwrites it.
    /// </summary>
    private static void WriteCollectAttributes(IXMLDOMNode ATask, TCommonRootObject ADestinationObject)
    {
      if (ADestinationObject == null)
        return;
      ADestinationObject.ResultsNode.SetAttributeValue("tid", ATask.GetAttributeValue("tid", -1));
      foreach (IXMLDOMNode node in ATask.GetOptionNode("attribution").GetNodes("parameter"))
      {
        string attributeValue1 = node.GetAttributeValue("name", "", (XMLDOMNamespace) null);
        string value = node.GetAttributeValue("value", "", (XMLDOMNamespace) null);
        if (!string.IsNullOrWhiteSpace(attributeValue1))
          ADestinationObject.ResultsNode.SetAttributeValue(attributeValue1, value, (XMLDOMNamespace) null);
      }
    }

    private static void WriteCollectAttributes(IXMLDOMNode ATask, List<TCommonRootObject> AGeneratedObjects)
    {
      foreach (TCommonRootObject aGeneratedObject in AGeneratedObjects)
        TRootWorkpiece<NominalsType>.WriteCollectAttributes(ATask, aGeneratedObject);
    }

    /// <summary>
    /// Copies attributes from the source object to each generated object according to the transfer
    /// option. For each parameter, the name is an attribute of the source. The value "always"
    /// always copies it, "fallback" copies it only when the generated object lacks it, and any
    /// other value copies nothing. A name repeated in the option makes Dictionary.Add throw.
    /// </summary>
    protected virtual void DoTransferAttributesForGeneratedObjects(
      IXMLDOMNode ATask,
      TCommonRootObject ASource,
      bool AIsPostEvaluation,
      List<TCommonRootObject> AGeneratedObjects)
    {
      IXMLDOMNode optionNode = ATask.GetOptionNode("transfer");
      if (optionNode == null)
        return;
      Dictionary<string, string> dictionary = new Dictionary<string, string>();
      foreach (IXMLDOMNode node in optionNode.GetNodes("parameter"))
      {
        string attributeValue1 = node.GetAttributeValue("name", "", (XMLDOMNamespace) null);
        string attributeValue2 = node.GetAttributeValue("value", "", (XMLDOMNamespace) null);
        if (!string.IsNullOrWhiteSpace(attributeValue1))
          dictionary.Add(attributeValue1, attributeValue2);
      }
      foreach (TCommonRootObject aGeneratedObject in AGeneratedObjects)
      {
        foreach (KeyValuePair<string, string> keyValuePair in dictionary)
        {
          string Key = keyValuePair.Key;
          string str = keyValuePair.Value;
          // For example, name="counting_no" value="fallback" gives a generated object the source's
          // counting_no attribute only when it has none of its own.
          if (str == "always" || str == "fallback" && !aGeneratedObject.ResultsNode.HasAttribute(keyValuePair.Key))
            aGeneratedObject.ResultsNode.TransferValue(ASource.ResultsNode, "@" + Key, (string) null, (string) null);
        }
      }
    }

    /// <summary>
    /// Runs every enabled task whose type starts with one of the given prefixes. For each task it
    /// gets and evaluates the sources, generates objects, drops empty ones, writes the task
    /// attributes and evaluates the rest at the given stage. Failures are logged and skipped, so
    /// only a cancel at the start ends this method with a non-OK result.
    /// </summary>
    protected virtual WorkpieceResult CollectAndExtractObjects(
      IEnumerable<string> ACollectionType,
      EvaluationStage AEvaluationStage)
    {
      if (CallbackerExtensions.IsCancelled(this.Callbacker?.IncDones(1).Title("evaluation.collect_objects").Notify()))
        return WorkpieceResult.EvaluationCanceled;
      EvaluationSteps AEvaluationSteps = new EvaluationSteps();
      foreach (IXMLDOMNode aTask in this.EvaluationNode.GetNodes("tasks/task").WhereIsEnabled().Where<IXMLDOMNode>((Func<IXMLDOMNode, bool>) (taskNode =>
      {
        string type = taskNode.GetAttributeValue("type", "", (XMLDOMNamespace) null);
        // FirstOrDefault returns null when no prefix matches, and IsNullOrEmpty treats null as
        // empty, so such tasks are left out.
        return !((IEnumerable<char>) ACollectionType.FirstOrDefault<string>((Func<string, bool>) (collect_type => type.StartsWith(collect_type)))).IsNullOrEmpty<char>();
      })))
      {
        IEnumerable<TCommonRootObject> ASourceList;
        List<TCommonRootObject> AGeneratedObjects;
        if (this.GetAndPrepareCollectSources(aTask, AEvaluationStage, out ASourceList) && this.CollectAndExtractGeneratedObjects(aTask, ASourceList, out AGeneratedObjects))
        {
          Callbacker callbacker2 = this.Callbacker;
          if (callbacker2 != null)
            callbacker2.IncTodos(AGeneratedObjects.Count * 2);
          if (this.DoFinalizeGeneratedObjects(aTask, AGeneratedObjects))
          {
            TRootWorkpiece<NominalsType>.WriteCollectAttributes(aTask, AGeneratedObjects);
            foreach (TCommonRootObject aGeneratedObject in AGeneratedObjects)
            {
              string Title = "evaluation.collect_objects";
              // Composite test objects are reported under their own progress title; all other
              // objects use the collect title.
              if (aGeneratedObject is TGearSingleFlankComposite)
                Title = "evaluation.composite_tests";
              Callbacker callbacker3 = this.Callbacker;
              if (callbacker3 != null)
                callbacker3.Title(Title).Object((object) aGeneratedObject).IncDones(1).Notify();
              if (aGeneratedObject.DoEvaluation(AEvaluationStage, out AEvaluationSteps).IsNotOK())
              {
                ILoggerNX logger = this.Logger;
                if (logger != null)
                  logger.Warn("primary evaluation failed " + aTask.OnTaskMessage() + ((IObjectNX) aGeneratedObject).OnObjectMessage() + " {61618E4E-8AB3-4544-A7FF-6027C4EDC82B}");
              }
            }
          }
        }
      }
      return WorkpieceResult.NoError;
    }

    /// <summary>
    /// Builds a "helix" object of pin centres between a right and a left lead of one gap. The
    /// source path defaults to "lead", helix_points_count to 100, and diameter_of_pin must be
    /// positive. counting_no is 1-based, and its default of 0 gives gapIndex -1, meaning no gap was
    /// requested. The source leads are evaluated at Basic before any selection.
    /// </summary>
    public WorkpieceResult DoGenerateHelix(IXMLDOMNode ATask, TNominals ANominals)
    {
      double rightStep;
      double leftStep;
      if (ANominals == null)
        return WorkpieceResult.GeneralError;
      string parameter = ATask.GetOptionNode("source").GetParameter("path", "lead");
      int gapIndex = ATask.GetOption("counting_no", 0) - 1;
      int option = ATask.GetOption("helix_points_count", 100);
      double dMMP = ATask.GetOption("diameter_of_pin", 0.0);
      if (dMMP <= 0.0)
        return WorkpieceResult.InvalidEvaluationInformation;
      TCommonRootObject aLeftLead = (TCommonRootObject) null;
      TCommonRootObject aRightLead = (TCommonRootObject) null;
      if (this.DoEvaluateObjectList<TCommonRootObject>(this.SelectObjects(parameter), EvaluationStage.Basic, "evaluation.???") != WorkpieceResult.NoError)
        return WorkpieceResult.GeneralError;
      // The tooth count is the ceiling of Zz, so the loop visits tooth indices 0 to teethCount-1.
      int teethCount = (int) Math.Ceiling(ANominals.Zz);
      for (int rightIndex = 0; rightIndex < teethCount; ++rightIndex)
      {
        int leftIndex = rightIndex;
        // When counting is not by teeth, the left lead index is shifted by the product of the
        // counting direction and the internal/external sign. For example, with 20 teeth and a
        // product of 1, right index 0 pairs with left index 19; with a product of -1, it pairs
        // with left index 1.
        if (ANominals.TeethCountingGaps != TCountingType.Teeth)
          leftIndex = (rightIndex + teethCount - ANominals.TeethCountingDirection.AsInteger() * ANominals.InternalExternal.AsInteger()) % teethCount;
        // Right leads are matched by 1-based counting_no. When several match, the one with
        // specific='main' is preferred, otherwise the first is taken.
        TObjectList<TCommonRootObject> objectList1 = this.SelectObjects(parameter + "[(@direction='right') and (counting_no='" + (rightIndex + 1).ToString() + "')]");
        if (objectList1.Count > 0)
        {
          if (objectList1.Count > 1)
          {
            TObjectList<TCommonRootObject> objectList2 = this.SelectObjects(parameter + "[(@direction='right') and (@specific='main') and (counting_no='" + (rightIndex + 1).ToString() + "')]");
            if (objectList2.Count > 0)
              aRightLead = objectList2[0];
          }
          if (aRightLead == null)
            aRightLead = objectList1[0];
        }
        else
        {
          // A tooth without a right lead, or without a left lead below, clears both leads and
          // moves on to the next tooth.
          aLeftLead = (TCommonRootObject) null;
          aRightLead = (TCommonRootObject) null;
          continue;
        }
        TObjectList<TCommonRootObject> objectList3 = this.SelectObjects(parameter + "[(@direction='left') and (counting_no='" + (leftIndex + 1).ToString() + "')]");
        if (objectList3.Count > 0)
        {
          if (objectList3.Count > 1)
          {
            TObjectList<TCommonRootObject> objectList4 = this.SelectObjects(parameter + "[(@direction='left') and (@specific='main') and (counting_no='" + (leftIndex + 1).ToString() + "')]");
            if (objectList4.Count > 0)
              aLeftLead = objectList4[0];
          }
          if (aLeftLead == null)
            aLeftLead = objectList3[0];
        }
        else
        {
          aLeftLead = (TCommonRootObject) null;
          aRightLead = (TCommonRootObject) null;
          continue;
        }
        int shiftIndex = leftIndex;
        // shiftIndex is the right index when counting is by teeth, or when the counting direction
        // of -1 and the external flag agree. Otherwise it is the left index. DoShiftIndex then
        // maps it to the gap index that is compared with the requested gap.
        if (ANominals.TeethCountingGaps == TCountingType.Teeth || !((int) ANominals.TeethCountingDirection == -1 ^ ANominals.InternalExternal == TInternalExternal.External))
          shiftIndex = rightIndex;
        int AIndex = ANominals.DoShiftIndex(shiftIndex, true, false);
        // A requested gap that does not match clears the leads. Otherwise the found gap is taken,
        // and the loop stops as soon as it is nonnegative. Without a request, the first tooth with
        // both leads and a nonnegative gap index wins.
        if (gapIndex >= 0 && AIndex != gapIndex)
        {
          aLeftLead = (TCommonRootObject) null;
          aRightLead = (TCommonRootObject) null;
        }
        else
        {
          gapIndex = AIndex;
          if (gapIndex >= 0)
            break;
        }
      }
      if (aRightLead == null || aLeftLead == null)
      {
        this.Logger.Warn("no lead objects found for helix generation {024DCB7E-B0C3-4D17-A188-E3AE4AD1189B}");
        return WorkpieceResult.InvalidEvaluationInformation;
      }
      if (!(aRightLead is IPointResultsNX aRightResultsNx) || !(aLeftLead is IPointResultsNX aLeftResultsNx))
      {
        this.Logger.Error("No valid results found for helix generation {0C521D3D-FAD0-429F-8926-A4762A00406E}");
        return WorkpieceResult.InvalidEvaluationInformation;
      }
      List<TPointResult> ALeftPoints;
      TInterval ALeftPointsRange;
      // As written, ALeftPoints and its range receive the points of aRightLead, and ARightPoints
      // those of aLeftLead; the code below uses these names consistently.
      TRootWorkpiece<NominalsType>.CreatePointsResultsandRange(aRightResultsNx, out ALeftPoints, out ALeftPointsRange);
      List<TPointResult> ARightPoints;
      TInterval ARightPointsRange;
      TRootWorkpiece<NominalsType>.CreatePointsResultsandRange(aLeftResultsNx, out ARightPoints, out ARightPointsRange);
      // The nominal sphere step is computed at the average of both z-range means for this pin
      // diameter. It returns the nominal distance and the z offsets applied to each flank's
      // window.
      double nominalSphereSteps = this.Nominals.DoCalculateNominalSphereSteps(0.5 * (ARightPointsRange.Mean + ALeftPointsRange.Mean), dMMP, out leftStep, out rightStep);
      TInterval tinterval = new TInterval();
      // The z interval of the helix depends on the helix direction. Straight takes the overlap of
      // both shifted ranges, while Right and Left span from one range's start to the other's end.
      // Any other direction leaves tinterval as constructed.
      switch (ANominals.HelixDirection)
      {
        case THelixDirection.Right:
          tinterval.Start = ALeftPointsRange.Start + rightStep;
          tinterval.End = ARightPointsRange.End + leftStep;
          break;
        case THelixDirection.Straight:
          tinterval.Start = Math.Max(ALeftPointsRange.Start + rightStep, ARightPointsRange.Start + leftStep);
          tinterval.End = Math.Min(ALeftPointsRange.End + rightStep, ARightPointsRange.End + leftStep);
          break;
        case THelixDirection.Left:
          tinterval.Start = ARightPointsRange.Start + leftStep;
          tinterval.End = ALeftPointsRange.End + rightStep;
          break;
      }
      // A NaN interval, for example when a lead had no valid points and its range became
      // TInterval.NaN, is written as an error on ResultsNode.
      if (tinterval.IsNaN)
        return this.ResultsNode.SetErrorInfo(this.Logger, "Fehlende Messdaten für 'generate helix'", "{5B322508-6DDA-497F-B4A9-AE94FCDD330A}", WorkpieceResult.InvalidEvaluationInformation);
      TCommonRootObject objectHelix = this.DoGenerateObject("helix");
      if (objectHelix == null)
        return this.ResultsNode.SetErrorInfo(this.Logger, "Punktobjekt helix kann nicht erzeugt werden", "{7A83FC52-05E2-4030-92E6-336869D11DF6}", WorkpieceResult.InvalidEvaluationInformation);
      objectHelix.ResultsNode.SetAttributeValue("direction", "gap", (XMLDOMNamespace) null);
      IMeasuringPointsNX measuringPointsNx = objectHelix as IMeasuringPointsNX;
      // The z step divides the span by the point count minus two. For a span of 20 and 100 points,
      // the step is 20/98 ≈ 0.204, and index 99 starts at Start + 99/98 of the span.
      double main_step = tinterval.Span / (double) (option - 2);
      for (int index = 0; index < option; ++index)
      {
        double positionZ = tinterval.Start + (double) index * main_step;
        // For each step, each flank takes the points whose nominal z lies in the step window
        // shifted by that flank's offset. It fits a best-fit offset per flank and places a sphere
        // of radius half the pin diameter at the window's mid z. A NaN centre is stored with the
        // Invalid status.
        IEnumerable<TPointResult> source1 = ALeftPoints.Where<TPointResult>((Func<TPointResult, bool>) (item => item.NominalXYZ.Z.IsInInterval(new TInterval(positionZ - rightStep, positionZ + main_step - rightStep))));
        IEnumerable<TPointResult> source2 = ARightPoints.Where<TPointResult>((Func<TPointResult, bool>) (item => item.NominalXYZ.Z.IsInInterval(new TInterval(positionZ - leftStep, positionZ + main_step - leftStep))));
        double flankBestfitOffset1 = this.Nominals.CalculateFlankBestfitOffset(source1, TFlankDirection.Left);
        double flankBestfitOffset2 = this.Nominals.CalculateFlankBestfitOffset(source2, TFlankDirection.Right);
        TVector3D ballCenter = this.Nominals.DoCalculateNominalSpherePosition(flankBestfitOffset1, flankBestfitOffset2, positionZ + 0.5 * main_step, dMMP);
        measuringPointsNx.AddPoint(ballCenter.X, ballCenter.Y, ballCenter.Z, 0.5 * dMMP, ballCenter.IsNaN ? StatusMask.Invalid : StatusMask.None);
      }
      List<TCommonRootObject> AGeneratedObjects = new List<TCommonRootObject>()
      {
        objectHelix
      };
      // The helix gets the task's tid and attribution, then immutable elements for the pin
      // diameter, the nominal distance and the 1-based gap number.
      TRootWorkpiece<NominalsType>.WriteCollectAttributes(ATask, AGeneratedObjects);
      objectHelix.ResultsNode.AddElement("diameter_of_pin", (XMLDOMNamespace) null).SetValue(dMMP).SetAttributeValue("immutable", true);
      objectHelix.ResultsNode.AddElement("nominal_distance", (XMLDOMNamespace) null).SetValue(nominalSphereSteps).SetAttributeValue("immutable", true);
      objectHelix.ResultsNode.AddElement("gap_no", (XMLDOMNamespace) null).SetValue((double) (gapIndex + 1)).SetAttributeValue("immutable", true);
      return WorkpieceResult.NoError;
    }

    /// <summary>
    /// Keeps only points whose probe-corrected and original statuses are not Invalid. Each kept
    /// point stores the original coordinates as its measuring point and the probe-corrected
    /// coordinates as NominalXYZ. The points are sorted by that z, and the range runs from the
    /// first to the last z. With no points, the range is NaN.
    /// </summary>
    private static void CreatePointsResultsandRange(
      IPointResultsNX ALeadPointResults,
      out List<TPointResult> APoints,
      out TInterval APointsRange)
    {
      APoints = new List<TPointResult>();
      for (int APointIndex = 0; APointIndex < ALeadPointResults.Count; ++APointIndex)
      {
        double nominalX, nominalY, nominalZ;
        StatusMask probecorrectedStatus;
        ALeadPointResults.GetProbecorrectedPoint(APointIndex, out nominalX, out nominalY, out nominalZ, out probecorrectedStatus);
        if (!probecorrectedStatus.TestOneFlag(StatusMask.Invalid | StatusMask.Invalid | StatusMask.Invalid))
        {
          double originalX, originalY, originalZ, originalD;
          StatusMask originalStatus;
          ALeadPointResults.GetOriginalPoint(APointIndex, out originalX, out originalY, out originalZ, out originalD, out originalStatus);
          if (!originalStatus.TestOneFlag(StatusMask.Invalid | StatusMask.Invalid | StatusMask.Invalid))
          {
            TPointResult tpointResult = new TPointResult(new TMeasuringPoint(originalX, originalY, originalZ, originalD, StatusMask.None))
            {
              NominalXYZ = new TVector3D(nominalX, nominalY, nominalZ)
            };
            APoints.Add(tpointResult);
          }
        }
      }
      if (APoints.Count == 0)
      {
        APointsRange = TInterval.NaN;
      }
      else
      {
        APoints.SortAscending<TPointResult, double>((Func<TPointResult, double>) (item => item.NominalXYZ.Z), false);
        APointsRange = new TInterval(APoints.First<TPointResult>().NominalXYZ.Z, APoints.Last<TPointResult>().NominalXYZ.Z);
        APointsRange.Normalize();
      }
    }

    /// <summary>
    /// Gathers axis points from the children of the task's axis_points option: explicit points,
    /// circle centres, or centres derived from pitch pair ball positions. These are ordered by z
    /// and passed to Calculate3DAxisTransformation. The result becomes a new axis object marked
    /// with the task's tid. Unknown child names are ignored.
    /// </summary>
    protected WorkpieceResult DoTaskMakeRunoutAxis(
      IXMLDOMNode ATask,
      TNominals ABaseNominals)
    {
      EvaluationSteps AProbeEvaluationSteps = new EvaluationSteps();
      EvaluationSteps APinEvaluationSteps = new EvaluationSteps();
      List<TVector3D> AAxisVectors = new List<TVector3D>();
      foreach (IXMLDOMNode aXmldomNode in ATask.GetOptionNode("axis_points").GetNodes("*"))
      {
        switch (aXmldomNode.GetNodeName())
        {
          case "point":
            // A point whose vector reports NaN, such as one with a missing coordinate attribute,
            // is logged and skipped.
            TVector3D tvector3D = new TVector3D(aXmldomNode.GetAttributeValue("x", double.NaN), aXmldomNode.GetAttributeValue("y", double.NaN), aXmldomNode.GetAttributeValue("z", double.NaN));
            if (!tvector3D.IsNaN)
            {
              AAxisVectors.Add(new TVector3D(tvector3D));
              continue;
            }
            ILoggerNX logger1 = this.Logger;
            if (logger1 == null)
              continue;
            logger1.Error("invalid point definition (" + aXmldomNode.GetAttributeValue("x", "", (XMLDOMNamespace) null) + "/" + aXmldomNode.GetAttributeValue("y", "", (XMLDOMNamespace) null) + "/" + aXmldomNode.GetAttributeValue("z", "", (XMLDOMNamespace) null) + ")" + ATask.OnTaskMessage() + "{882B043A-4865-4F01-BF68-AF7FCEFF78F8}");
            continue;
          case "circle_center_points":
            string parameter1 = aXmldomNode.GetParameter("path", "circle");
            TObjectList<TCommonCircle> objectList1 = new TObjectList<TCommonCircle>(this.SelectObjects(parameter1).WhereCast<TCommonRootObject, TCommonCircle>());
            if (objectList1.Count > 0)
            {
              // Only a cancel stops the task here. Other evaluation failures go on, and only
              // circles with a non-NaN fit centre contribute.
              if (this.DoEvaluateObjectList<TCommonCircle>(objectList1, EvaluationStage.Basic, "evaluation.circles").IsCanceled())
                return WorkpieceResult.EvaluationCanceled;
              foreach (TCommonCircle commonCircle in objectList1)
              {
                TVector3D fitCenter = commonCircle.FitCenter;
                if (!fitCenter.IsNaN)
                  AAxisVectors.Add(new TVector3D(commonCircle.FitCenter));
              }
              // The circles' point results are reset after their centres are taken, so later
              // evaluation passes start from a fresh state.
              foreach (TCommonRootObject commonRootObject in objectList1)
                commonRootObject.DoResetEvaluation(ResetEvaluation.PointResults);
              continue;
            }
            ILoggerNX logger2 = this.Logger;
            if (logger2 == null)
              continue;
            logger2.Warn("no objects selected for source path: '" + parameter1 + "'" + ATask.OnTaskMessage() + " {93BCE71F-11BE-483D-9D46-CD3F318B2E91}");
            continue;
          case "runout_center_points":
            double diameterOfPin = aXmldomNode.GetParameter("diameter_of_pin", double.NaN);
            double height = aXmldomNode.GetParameter("height", double.NaN);
            string parameter2 = aXmldomNode.GetParameter("path", "pitch_pair");
            TObjectList<TCommonRootObject> objectList2 = new TObjectList<TCommonRootObject>(this.SelectObjects(parameter2).WhereCast<TCommonRootObject, TCommonRootObject>());
            if (objectList2.Count > 0)
            {
              // All profile, lead and flank objects get Basic results before any pair ball
              // positions are computed.
              if (this.DoEvaluateObjectList<TCommonRootObject>(this.SelectObjects("profile|lead|flank"), EvaluationStage.Basic, "evaluation.flank_points").IsCanceled())
                return WorkpieceResult.EvaluationCanceled;
              foreach (TCommonRootObject commonRootObject1 in objectList2)
              {
                double backlash_ball_position = double.NaN;
                double backlash_distance = double.NaN;
                if (commonRootObject1 is ITransversePitchPair_BallPosition pairBallPosition)
                {
                  IList<TVector3D> ballPositions = (IList<TVector3D>) null;
                  // With neither diameter nor height set, ball positions come from the probe. With
                  // a diameter, they come from the pin, with height passed by ref even when it is
                  // NaN. A height without a diameter is logged and that pair is skipped.
                  if (CommonMath.IsNaN(diameterOfPin) && CommonMath.IsNaN(height))
                  {
                    commonRootObject1.DoEvaluation(EvaluationStage.Basic, out AProbeEvaluationSteps);
                    pairBallPosition.DoCalculateBallPositionByProbe(out ballPositions, out backlash_ball_position, out backlash_distance, out double _);
                    commonRootObject1.DoResetEvaluation(ResetEvaluation.PointResults);
                  }
                  else
                  {
                    if (CommonMath.IsNaN(diameterOfPin))
                    {
                      this.Logger.Error("Axis calcultaion from single point pitch pair without diameter of pin! {7CF0E57D-CEB8-4DEB-A9F6-18E7F2414049}");
                      continue;
                    }
                    commonRootObject1.DoEvaluation(EvaluationStage.Basic, out APinEvaluationSteps);
                    pairBallPosition.DoCalculateBallPosition(out ballPositions, diameterOfPin, ref height);
                    commonRootObject1.DoResetEvaluation(ResetEvaluation.PointResults);
                  }
                  List<TPointResult> tpointResultList = new List<TPointResult>();
                  foreach (TVector3D ballPosition in ballPositions)
                    tpointResultList.Add(new TPointResult(new TMeasuringPoint(ballPosition, 0.0, StatusMask.None)));
                  bool fitFlag = false;
                  // A best-fit cylinder through the ball positions of one pair yields one axis
                  // point; a NaN result is logged and adds nothing.
                  KernelMath2.CalculateBestFitCylinder(tpointResultList, 1.0, ref fitFlag, out double _, out TVector3D axisPoint, out TMatrix3x3 _);
                  if (axisPoint.IsNaN)
                  {
                    this.Logger.Error("Axis calculation from runout failed! {23B1889D-CEBC-4A6F-A830-2737E3782285}");
                  }
                  else
                    AAxisVectors.Add(new TVector3D(axisPoint));
                }
              }
              // Resets all pitch and flank objects that were evaluated for the ball positions.
              foreach (TCommonRootObject commonRootObject in this.SelectObjects("pitch|profile|lead|flank"))
                commonRootObject.DoResetEvaluation(ResetEvaluation.PointResults);
              continue;
            }
            ILoggerNX logger3 = this.Logger;
            if (logger3 == null)
              continue;
            logger3.Warn("no objects selected for source path: '" + parameter2 + "'" + ATask.OnTaskMessage() + " {93BCE71F-11BE-483D-9D46-CD3F318B2E91}");
            continue;
          default:
            continue;
        }
      }
      // The points are ordered by z (component 2). At least one point is needed; otherwise a
      // warning is logged and GeneralError is returned.
      IEnumerable<TVector3D> source = AAxisVectors.OrderBy<TVector3D, double>((Func<TVector3D, double>) (axisPoint => axisPoint[2]));
      if (source.Count<TVector3D>() == 0)
      {
        ILoggerNX logger = this.Logger;
        if (logger != null)
          logger.Warn("no axis points available - no axis generated" + ATask.OnTaskMessage() + "  {9C433542-D97F-4E30-9045-3BA471D51167}");
        return WorkpieceResult.GeneralError;
      }
      TVector3D tvector3D1 = source.First<TVector3D>();
      TVector3D tvector3D2 = source.Last<TVector3D>();
      // The span from the lowest to the highest point is turned to nonnegative z. The flag passed
      // to the axis calculation is true only when that z extent reaches a fifth of the face width.
      // For example, with a face width of 30, a spread of 5 (below 6) keeps the flag false, while
      // a spread of 10 sets it true.
      TVector3D tvector3D3 = tvector3D1 - tvector3D2;
      if (tvector3D3[2] < 0.0)
        tvector3D3 *= -1.0;
      bool flag = false;
      if (tvector3D3[2] < 0.2 * ABaseNominals.FaceWidth)
      {
        tvector3D3 = new TVector3D(0.0, 0.0, 1.0);
      }
      else
      {
        tvector3D3 *= 1.0 / tvector3D3[2];
        flag = true;
      }
      TVector3D AVector;
      TMatrix3x3 AMatrix;
      // A non-null math result signals a failed axis calculation and is logged with its message
      // and GUID.
      TMathLayerResult layerResult = KernelMath2.Calculate3DAxisTransformation(source.ToArray<TVector3D>(), ref flag, out AVector, out AMatrix);
      if (layerResult != null)
      {
        ILoggerNX logger = this.Logger;
        if (logger != null)
          logger.Error("axis evaluation failed (" + layerResult.Message + " / " + layerResult.GUID + ") {C4B85215-766E-4C3D-9752-8A420D31B07F}");
        return WorkpieceResult.GeneralError;
      }
      // The new axis gets the task's tid, then the attribution through WriteCollectAttributes, and
      // then writes its transformation information into its results node when it carries
      // TTransformationInfo.
      TCommonAxis objectAxis = new TCommonAxis((TCommonRootWorkpiece) this, this.ObjectManager, "axis", AVector, AMatrix);
      objectAxis.ResultsNode.SetAttributeValue("tid", ATask.GetAttributeValue("tid", -1));
      TRootWorkpiece<NominalsType>.WriteCollectAttributes(ATask, (TCommonRootObject) objectAxis);
      (objectAxis.Transformation as TTransformationInfo)?.Write(objectAxis.ResultsNode);
      return WorkpieceResult.NoError;
    }

    /// <summary>
    /// For each flank direction in the source option, this creates one AType object and fills it
    /// with the points of every source of that type, direction and marked counting number. Each
    /// source is rotated about z onto the phi_baseN of the first matching source. The new object's
    /// counting_no is set from the task option, defaulting to "X-AVG".
    /// </summary>
    protected WorkpieceResult DoTaskCollectAverageObject(
      IXMLDOMNode ATask,
      string AType,
      IEnumerable<TCommonRootObject> ASourceObjects,
      List<TCommonRootObject> AGeneratedObjects)
    {
      IXMLDOMNode optionNode = ATask.GetOptionNode("source");
      string ADirection = optionNode.GetParameter("direction", (string) null);
      IEnumerable<TFlankDirection> taskMakeAverageObject = ADirection.TryGetFlankDirections();
      if (taskMakeAverageObject == null)
      {
        ILoggerNX logger = this.Logger;
        if (logger != null)
          logger.Error("invalid direction: '" + ADirection + "' for direction '" + ATask.OnTaskMessage() + "' {29C7C471-984E-4F17-9ADA-252F38420CAE}");
        return WorkpieceResult.InvalidEvaluationInformation;
      }
      string parameter = optionNode.GetParameter("indexes", "");
      // The indexes string is resolved against the tooth count rounded up; null means the string
      // could not be read.
      IEnumerable<int> allMarkedNumbers = FluentInterface.GetAllMarkedNumbers(parameter, CommonMath.RoundUp(this.Nominals.Zz));
      if (allMarkedNumbers == null)
      {
        ILoggerNX logger = this.Logger;
        if (logger != null)
          logger.Error("invalid indexes: '" + parameter + "' for indexes '" + ATask.OnTaskMessage() + "' {7CE98ABB-1543-43D5-95F9-362B4AA7F696}");
        return WorkpieceResult.InvalidEvaluationInformation;
      }
      string option = ATask.GetOption("counting_no", "X-AVG");
      foreach (TFlankDirection AFlankDirection in taskMakeAverageObject)
      {
        TCommonRootObject ASourceObject = this.DoGenerateObject(AType);
        ASourceObject.ResultsNode.SetAttributeValue("direction", AFlankDirection.ConvertToString(), (XMLDOMNamespace) null);
        AGeneratedObjects.Add(ASourceObject);
        IMeasuringPointsNX measuringPoints = ASourceObject as IMeasuringPointsNX;
        if (measuringPoints != null)
        {
          measuringPoints.Charakteristic = PointAcquisitionCharakteristic.Manuell;
          double aFlankAngle = double.NaN;
          foreach (TCommonRootObject ASourceObject1 in ASourceObjects)
          {
            // A source direction that cannot be parsed falls back to Right, so such sources join
            // the right flank average.
            if (!(ASourceObject1.ResultsNode.GetNodeName() != AType) && ASourceObject1.ResultsNode.GetAttributeValue("direction", "", (XMLDOMNamespace) null).TryConvertToFlankDirection(TFlankDirection.Right, (Action<string>) null) == AFlankDirection && allMarkedNumbers.Contains<int>(ASourceObject1.ResultsNode.GetValue("counting_no", -1)))
            {
              ICopyGaugePointsNX sourcePoints = ASourceObject1 as ICopyGaugePointsNX;
              if (sourcePoints != null)
              {
                IPointResultsNX sourcePointResults = (IPointResultsNX) sourcePoints;
                double AValue = ASourceObject1.ResultsNode.GetValue("phi_baseN", double.NaN);
                if (CommonMath.IsNaN(AValue))
                {
                  ILoggerNX logger = this.Logger;
                  if (logger != null)
                    logger.Error("No involute Workpiece for '" + ATask.OnTaskMessage() + "' {CAD1D1CC-FE70-4A2B-A700-02A8A70BC7CB}");
                  return WorkpieceResult.GeneralError;
                }
                if (CommonMath.IsNaN(aFlankAngle))
                  aFlankAngle = AValue;
                // Rotating by minus the angle difference overlays each tooth on the first one. For
                // example, with a difference of 0.5 rad, the point (cos 0.5, sin 0.5) maps to (1,
                // 0).
                double cosAngle = Math.Cos(AValue - aFlankAngle);
                double sinAngle = Math.Sin(AValue - aFlankAngle);
                for (int APointIndex = 0; APointIndex < sourcePointResults.Count; ++APointIndex)
                {
                  CommonResult pointResult;
                  double AX;
                  double AY;
                  double AZ;
                  double AD;
                  StatusMask AStatus;
                  // A failing read stops copying from that source only; the points already added
                  // stay.
                  if ((pointResult = sourcePointResults.GetOriginalPoint(APointIndex, out AX, out AY, out AZ, out AD, out AStatus)).IsNotOK())
                  {
                    ILoggerNX logger = this.Logger;
                    if (logger == null)
                      break;
                    logger.Warn("failing call 'GetOriginalPoint' (" + pointResult.ToString() + ")  " + ((IObjectNX) ASourceObject1).OnObjectMessage() + " {B843057F-D3C8-477D-BAD6-09C09508AAC0}");
                    break;
                  }
                  double AX1 = AX * cosAngle + AY * sinAngle;
                  double AY1 = AX * -sinAngle + AY * cosAngle;
                  measuringPoints.AddPoint(AX1, AY1, AZ, AD, AStatus);
                }
              }
            }
          }
          ASourceObject.ResultsNode.SetAttributeValue("counting_no", option, (XMLDOMNamespace) null);
        }
        else
        {
          ILoggerNX logger1 = this.Logger;
          if (logger1 != null)
            logger1.Fatal("interface IMeasuringPointsNX not found on object: '" + ASourceObject.GetType().Name + "'" + ATask.OnTaskMessage() + "' {7CB259B7-5D42-4411-B4C4-ACF718E53A2E}");
          return WorkpieceResult.GeneralError;
        }
      }
      return WorkpieceResult.NoError;
    }

    /// <summary>
    /// For each circle location in the source option, this creates one circle and adds the points
    /// of every IGetCirclePoints source for each marked tooth. A pointindex of zero or more needs
    /// IGetCirclePointsByIndex, and sources without it are skipped. A failing point read aborts the
    /// whole task with GeneralError.
    /// </summary>
    protected WorkpieceResult DoTaskCollectCircles(
      IXMLDOMNode ATask,
      IEnumerable<TCommonRootObject> ASourceObjects,
      List<TCommonRootObject> AGeneratedObjects)
    {
      IXMLDOMNode optionNode = ATask.GetOptionNode("source");
      string ADirection = optionNode.GetParameter("direction", (string) null);
      IEnumerable<TCircleLocation> sourceLocations = ADirection.TryGetCircleLocations();
      if (sourceLocations == null)
      {
        ILoggerNX logger = this.Logger;
        if (logger != null)
          logger.Error("invalid direction: '" + ADirection + "' for direction '" + ATask.OnTaskMessage() + "' {5A630E94-85D2-404D-BCAF-3ABEF7C31493}");
        return WorkpieceResult.InvalidEvaluationInformation;
      }
      int parameter = optionNode.GetParameter("pointindex", -1);
      string parameter1 = optionNode.GetParameter("indexes", (string) null);
      IEnumerable<int> allMarkedNumbers = FluentInterface.GetAllMarkedNumbers(parameter1, CommonMath.RoundUp(this.Nominals.Zz));
      if (allMarkedNumbers == null)
      {
        ILoggerNX logger = this.Logger;
        if (logger != null)
          logger.Error("invalid indexes: '" + parameter1 + "' for indexes '" + ATask.OnTaskMessage() + "' {4F5B0247-BF79-4F62-B07D-86E42174A981}");
        return WorkpieceResult.InvalidEvaluationInformation;
      }
      foreach (TCircleLocation aCircleLocation in sourceLocations)
      {
        TCommonRootObject tcommonRootObject = this.DoGenerateObject("circle");
        tcommonRootObject.ResultsNode.SetAttributeValue("direction", aCircleLocation.ConvertToString(), (XMLDOMNamespace) null);
        AGeneratedObjects.Add(tcommonRootObject);
        foreach (TCommonRootObject ASourceObject in ASourceObjects)
        {
          IGetCirclePoints source = ASourceObject as IGetCirclePoints;
          if (source != null)
          {
            IGetCirclePointsByIndex getCirclePointsByIndex = ASourceObject as IGetCirclePointsByIndex;
            if (!(parameter >= 0 && getCirclePointsByIndex == null))
            {
              PointObjectCollector.AddSourceID(tcommonRootObject, ASourceObject.ID, false);
              // The tooth index given to GetPoints is 0-based, while the marked numbers are
              // 1-based, hence the index + 1 test.
              for (int index = 0; index < CommonMath.RoundUp(this.Nominals.Zz); ++index)
              {
                if (allMarkedNumbers.Contains<int>(index + 1))
                {
                  IReadMeasuringPointsNX APoints;
                  if (parameter >= 0)
                    getCirclePointsByIndex.GetPoints(index, aCircleLocation, parameter, out APoints);
                  else
                    source.GetPoints(index, aCircleLocation, out APoints);
                  if (APoints != null)
                  {
                    for (int APointIndex = 0; APointIndex < APoints.Count; ++APointIndex)
                    {
                      CommonResult pointResult;
                      double AX;
                      double AY;
                      double AZ;
                      double AD;
                      StatusMask AStatus;
                      if ((pointResult = APoints.GetPoint(APointIndex, out AX, out AY, out AZ, out AD, out AStatus)).IsNotOK())
                      {
                        ILoggerNX logger = this.Logger;
                        if (logger != null)
                          logger.Error("failing call 'IReadMeasuringPointsNX.GetPoint'" + ((IObjectNX) ASourceObject).OnObjectMessage() + " " + pointResult.ToString() + "{C56A596F-0168-46B1-9455-28D98E29EF69}");
                        return WorkpieceResult.GeneralError;
                      }
                      (tcommonRootObject as IMeasuringPointsNX)?.AddPoint(AX, AY, AZ, AD, AStatus);
                    }
                  }
                }
              }
            }
          }
        }
      }
      return WorkpieceResult.NoError;
    }

    /// <summary>
    /// Merges the points of all circle sources into one cylinder whose direction follows the
    /// internal/external setting of the nominals. Non-circle sources are warned about and ignored,
    /// and points whose read fails are skipped one by one.
    /// </summary>
    protected WorkpieceResult DoTaskCollectCylinder(
      IXMLDOMNode ATask,
      IEnumerable<TCommonRootObject> ASourceObjects,
      List<TCommonRootObject> AGeneratedObjects)
    {
      TCommonRootObject tcommonRootObject = this.DoGenerateObject("cylinder");
      AGeneratedObjects.Add(tcommonRootObject);
      tcommonRootObject.ResultsNode.SetAttributeValue("direction", this.Nominals.InternalExternal.ConvertToString(), (XMLDOMNamespace) null);
      IMeasuringPointsNX measuringPoints = tcommonRootObject as IMeasuringPointsNX;
      foreach (TCommonRootObject objectsParameter in ASourceObjects)
      {
        if (objectsParameter.ResultsNode.GetNodeName() != "circle")
        {
          ILoggerNX logger = this.Logger;
          if (logger != null)
            logger.Warn("invalid source type: '" + (objectsParameter.ResultsNode.GetNodeName() ?? "null") + "' is ignored" + ATask.OnTaskMessage() + "{E2509DB2-158F-458F-B40A-A21A0A60085F}");
        }
        else if (objectsParameter is IReadMeasuringPointsNX readMeasuringPointsNx)
        {
          for (int i = 0; i < readMeasuringPointsNx.Count; ++i)
          {
            double x;
            double y;
            double z;
            double diameter;
            StatusMask mask;
            if (!readMeasuringPointsNx.GetPoint(i, out x, out y, out z, out diameter, out mask).IsNotOK())
              measuringPoints.AddPoint(x, y, z, diameter, mask);
          }
        }
      }
      return WorkpieceResult.NoError;
    }

    /// <summary>
    /// Creates one profile per marked tooth and per flank direction. Each profile holds the flank
    /// points of every IGetFlankPoints source, limited to the diameter and height intervals from
    /// the source option; these default to infinite and are normalized first. Here the tooth number
    /// is passed 1-based, and a failing read stops copying from that source.
    /// </summary>
    protected WorkpieceResult DoTaskCollectProfiles(
      IXMLDOMNode ATask,
      IEnumerable<TCommonRootObject> ASourceObjects,
      List<TCommonRootObject> AGeneratedObjects)
    {
      IXMLDOMNode optionNode = ATask.GetOptionNode("source");
      string ADirection = optionNode.GetParameter("direction", (string) null);
      IEnumerable<TFlankDirection> sourceDirections = ADirection.TryGetFlankDirections();
      if (sourceDirections == null)
      {
        ILoggerNX logger = this.Logger;
        if (logger != null)
          logger.Error("invalid direction: '" + ADirection + "' for direction '" + ATask.OnTaskMessage() + "' {68685528-1D4C-41EC-9B56-831B6AFBB8CE}");
        return WorkpieceResult.InvalidEvaluationInformation;
      }
      string parameter = optionNode.GetParameter("indexes", (string) null);
      IEnumerable<int> allMarkedNumbers = FluentInterface.GetAllMarkedNumbers(parameter, CommonMath.RoundUp(this.Nominals.Zz));
      if (allMarkedNumbers == null)
      {
        ILoggerNX logger = this.Logger;
        if (logger != null)
          logger.Error("invalid indexes: '" + parameter + "' for indexes '" + ATask.OnTaskMessage() + "' {96225D44-6829-4502-9120-F2EBC3DB3D63}");
        return WorkpieceResult.InvalidEvaluationInformation;
      }
      TInterval Alimit1 = DOMDatastore.Get_DiameterInterval(optionNode.GetParameterNode("diameter").GetNode("interval"), TInterval.Infinity);
      Alimit1.Normalize();
      TInterval Alimit2 = DOMDatastore.Get_HeightInterval(optionNode.GetParameterNode("height").GetNode("interval"), TInterval.Infinity);
      Alimit2.Normalize();
      for (int index = 0; index < CommonMath.RoundUp(this.Nominals.Zz); ++index)
      {
        if (allMarkedNumbers.Contains<int>(index + 1))
        {
          foreach (TFlankDirection AFlankDirection in sourceDirections)
          {
            TCommonRootObject tcommonRootObject = this.DoGenerateObject("profile");
            tcommonRootObject.ResultsNode.SetAttributeValue("direction", AFlankDirection.ConvertToString(), (XMLDOMNamespace) null);
            AGeneratedObjects.Add(tcommonRootObject);
            IMeasuringPointsNX measuringPoints = tcommonRootObject as IMeasuringPointsNX;
            foreach (TCommonRootObject sourceRootObject in ASourceObjects)
            {
              IGetFlankPoints sourceObject = sourceRootObject as IGetFlankPoints;
              if (sourceObject != null)
              {
                IPointResultsNX APointResults;
                sourceObject.GetFlankPoints(index + 1, AFlankDirection, out APointResults, Alimit1, Alimit2);
                if (APointResults != null)
                {
                  for (int APointIndex = 0; APointIndex < APointResults.Count; ++APointIndex)
                  {
                    double AX;
                    double AY;
                    double AZ;
                    double AD;
                    StatusMask AStatus;
                    if (APointResults.GetOriginalPoint(APointIndex, out AX, out AY, out AZ, out AD, out AStatus).IsNotOK())
                    {
                      ILoggerNX logger = this.Logger;
                      if (logger != null)
                      {
                        logger.Warn("failing call 'IReadMeasuringPointsNX.GetPoint'" + ((IObjectNX) sourceRootObject).OnObjectMessage() + " {28554DC0-4E68-4974-BD0E-D2F00624060A}");
                        break;
                      }
                      break;
                    }
                    measuringPoints.AddPoint(AX, AY, AZ, AD, AStatus);
                  }
                }
              }
            }
          }
        }
      }
      return WorkpieceResult.NoError;
    }

    /// <summary>
    /// Runs only when the nominals ignore missing indices. It gathers the distinct counting numbers
    /// from counting_no nodes and from non-virtual feature values. If they do not cover Zz teeth,
    /// they are compacted so that the k-th smallest becomes k. For example, teeth 1, 2 and 5 of 5
    /// become 1, 2 and 3, and a feature index of 4 becomes 2.
    /// </summary>
    protected WorkpieceResult ReNumberCounting()
    {
      if (!this.Nominals.IgnoreMissingIndices)
        return WorkpieceResult.NoError;
      IList<IXMLDOMNode> nodes1 = this.DataStore.GetNodes("//results/*/counting_no");
      IList<IXMLDOMNode> nodes2 = this.DataStore.GetNodes("//results/*/feature/values/*[@index]");
      List<int> numberList = nodes1.Select<IXMLDOMNode, int>((Func<IXMLDOMNode, int>) (node => node.GetValue2(-1))).Distinct<int>().ToList<int>();
      foreach (IXMLDOMNode node in (IEnumerable<IXMLDOMNode>) nodes2)
      {
        if (!node.GetAttributeValue("virtual", false))
        {
          // Feature value indices are 0-based and counting numbers 1-based, hence the +1 here and
          // the -1 in the renumbering below.
          int countingNumber = node.GetAttributeValue("index", -1) + 1;
          if (!numberList.Contains(countingNumber))
            numberList.Add(countingNumber);
        }
      }
      // Missing or unreadable values read as -1; they are warned about and then dropped from the
      // list.
      if (numberList.Contains(-1))
      {
        ILoggerNX logger = this.Logger;
        if (logger != null)
          logger.Warn("Invalid counting numbers found - ignoring entries");
        numberList.Remove(-1);
      }
      if (numberList.Count == this.Nominals.Zz)
        return WorkpieceResult.NoError;
      numberList.Sort();
      // Virtual values whose tooth is not among the found numbers lose their index and get a
      // comment instead, so the renumbering below leaves them out.
      foreach (IXMLDOMNode virtualNode in nodes2.Where<IXMLDOMNode>((Func<IXMLDOMNode, bool>) (node => node.GetAttributeValue("virtual", false))))
      {
        int countingNumber = virtualNode.GetAttributeValue("index", -1) + 1;
        if (!numberList.Contains(countingNumber))
        {
          virtualNode.DeleteAttribute("index");
          virtualNode.SetAttributeValue("comment", "ignored by counting option", (XMLDOMNamespace) null);
        }
      }
      int index = 0;
      while (index < numberList.Count)
      {
        // Numbers are processed in ascending order, and each new number index+1 is not larger than
        // the old one for positive numbers. A node that has been renumbered therefore never
        // matches a later, larger old number.
        foreach (IXMLDOMNode node1 in nodes1.Where<IXMLDOMNode>((Func<IXMLDOMNode, bool>) (node => node.GetValue2(-1) == numberList[index])))
          node1.SetValue((double) (index + 1));
        foreach (IXMLDOMNode node2 in nodes2.Where<IXMLDOMNode>((Func<IXMLDOMNode, bool>) (node => node.GetAttributeValue("index", -1) == numberList[index] - 1)))
          node2.SetAttributeValue("index", index);
        ++index;
      }
      return WorkpieceResult.NoError;
    }

    /// <summary>
    /// Prefixes for the pass before object evaluation. With StartsWith, they match no post_ types,
    /// so the two passes pick disjoint tasks.
    /// </summary>
    private static string[] PreCollectings { get; } = new string[2]
    {
      "collect",
      "extract"
    };

    /// <summary>
    /// Prefixes for the pass after the special features, run at the full stage.
    /// </summary>
    private static string[] PostCollectings { get; } = new string[2]
    {
      "post_collect",
      "post_extract"
    };
  }
}
