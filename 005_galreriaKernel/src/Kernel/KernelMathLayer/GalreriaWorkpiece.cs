/*
 * Computes workpiece-level gear evaluation results from the result nodes of measured objects in an
 * XML DOM, and builds pitch and axial pitch objects from measured flank points. The calculation
 * methods start by creating a result feature node under the workpiece results node from the task's
 * feature definition. They then gather feature values from objects or nodes selected by a path,
 * and either write a value attribute or record error info through DOMDatastore. The collection
 * tasks first parse direction, index, height, diameter and angle options from the task's "source"
 * option node. For each requested flank direction, they create an object through a caller-supplied
 * factory, add it to the caller's list and then fill it with points. The only state these methods
 * share is the DOM and the objects passed in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MSXML2;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer {
	public static class GalreriaWorkpiece {

    /// <summary>
    /// Resolves an object's flank direction and its matching evaluation node, and gives both nodes
    /// a shared "rid". A direction that cannot be converted logs an error, records error info on
    /// the object's results node and returns EvaluationError. The evaluation node is looked up
    /// under "gear_data_interface_format/evaluation" by the results node's name, the direction
    /// string and the object's Link. If none is found, a warning is logged and NoError is returned
    /// with AEvaluationNode null, so callers must check it.
    /// </summary>
    public static WorkpieceResult GetObjectEvalInfo(TCommonRootObject AParentObject, out TFlankDirection AFlankDirection, out IXMLDOMNode AEvaluationNode) {
      WorkpieceResult result = default(WorkpieceResult);
      AFlankDirection = TFlankDirection.Right;
      AEvaluationNode = null;
      // The delegate runs only when the direction string cannot be converted; it changes the local
      // result so the check below can see the failure after the call returns.
      AFlankDirection = AParentObject.ResultsNode.GetAttributeValue("direction", "").TryConvertToFlankDirection(TFlankDirection.Right, delegate (string str_direction) {
        result = WorkpieceResult.EvaluationError;
        AParentObject.Workpiece.Logger?.Error("invalid direction: '" + str_direction + "' for object id: '" + AParentObject.ID.ToString() + "' {814F677C-2544-4F13-9C95-D470C776CB7B}");
      });
      // result keeps its default value unless the conversion callback above set it to
      // EvaluationError.
      if (result.IsNotOK()) {
        return DOMDatastore.SetErrorInfo<WorkpieceResult>(AParentObject.ResultsNode, AParentObject.Workpiece?.Logger, "invalid direction", "{2741222E-F4BC-4B48-8340-75D9F6DF2C69}", WorkpieceResult.EvaluationError);
      }
      AEvaluationNode = DOMDatastore.GetEvaluationNode(AParentObject.Workpiece.DataStore.GetNode("gear_data_interface_format/evaluation"), AParentObject.ResultsNode.GetNodeName(), AFlankDirection.ConvertToString(), AParentObject.Link);
      if (AEvaluationNode == null) {
        AParentObject.Workpiece.Logger?.Warn("objekt (type: '" + AParentObject.ResultsNode.GetNodeName() + "'; id: '" + AParentObject.ID.ToString() + "') has no evaluation node");
        return WorkpieceResult.NoError;
      }
      // A "rid" of -1 means the evaluation node has none yet. A new ResID is then generated and
      // stored on it, so later objects that resolve to the same evaluation node reuse that ID.
      int RID = AEvaluationNode.GetAttributeValue("rid", -1);
      if (RID == -1) {
        AEvaluationNode.SetAttributeValue("rid", RID = AParentObject.Workpiece.IDManager.GenerateID(GenerateNumberID.ResID));
      }
      // Copies the rid onto the object so its results can be matched to the evaluation settings
      // that produced them.
      AParentObject.ResultsNode.SetAttributeValue("rid", RID);
      return WorkpieceResult.NoError;
    }

    /// <summary>
    /// Reads the named feature's "value" from every object selected by APath and averages them with
    /// MeanIgnoreNaN. A missing "value" attribute contributes NaN.
    /// </summary>
    private static double GetAverageValue(TCommonRootWorkpiece AWorkpiece, string APath, string AFeatureName) {
			var list = new List<double>();
			var objects = AWorkpiece.SelectObjects(APath);
			for (int i = 0; i < objects.Count; i++) {
				var value = objects[i].ResultsNode.GetNode($"feature[@name='{AFeatureName}']").GetAttributeValue("value", double.NaN);
				list.Add(value);
			}
			return list.MeanIgnoreNaN();
		}

		/// <summary>
		/// Collects the named feature node from each selected object and returns one average per
		/// distinct result type. Two nodes share a type when IsResultTypeEqual finds them equal on
		/// the attributes in ACheckList. AReferenceNodeList is passed by ref and only grows, so
		/// types found in earlier calls stay in it. The returned list therefore has one entry for
		/// every reference accumulated so far, not only for those found in this call. Objects that
		/// lack the feature node are skipped.
		/// </summary>
		private static List<double> GetAverageValues(TCommonRootWorkpiece AWorkpiece, string APath, string AFeatureName, IEnumerable<string> ACheckList, ref List<IXMLDOMNode> AReferenceNodeList) {
			var objects = AWorkpiece.SelectObjects(APath);
			var featureNodes = new List<IXMLDOMNode>();
			for (int i = 0; i < objects.Count; i++) {
				IXMLDOMNode nodeFeature = objects[i].ResultsNode.GetNode($"feature[@name='{AFeatureName}']");
				if (nodeFeature != null) {
					featureNodes.Add(nodeFeature);
					bool addReference = true;
					// A feature node becomes a new reference only if no existing reference has an
					// equal result type.
					foreach (var referenceNode in AReferenceNodeList) {
						if (DOMDatastore.IsResultTypeEqual(referenceNode, nodeFeature, ACheckList)) {
							addReference = false;
							break;
						}
					}
					if (addReference) {
						AReferenceNodeList.Add(nodeFeature);
					}
				}
			}
			var averageValues = new List<double>();
			// Averages are produced in reference order, so the first entry belongs to the first
			// result type ever added to the list.
			foreach (var referenceNode in AReferenceNodeList) {
				var values = new List<double>();
				foreach (var node in featureNodes.Where(node => DOMDatastore.IsResultTypeEqual(node, referenceNode, ACheckList))) {
					values.Add(node.GetAttributeValue("value", double.NaN));
				}
				averageValues.Add(values.MeanIgnoreNaN());
			}
      return averageValues;
		}

		/// <summary>
		/// Computes the "Kona" value, which is the difference between the left and right lead
		/// fHbeta averages, and "meanH+V", which is their mean. Work is skipped only when neither
		/// result node is created. Example: with valueLeft = 3 and valueRight = 5, a left helix
		/// gives Kona 5 - 3 = 2, any other helix gives -2, and meanH+V is 4.
		/// </summary>
		public static WorkpieceResult DoCalculate_Kona(TCommonRootWorkpiece AWorkpiece, THelixDirection AHelixDirection, IXMLDOMNode ATaskNode) {
      var nodeResult = DOMDatastore.CreateResultFeatureNode(ATaskNode, AWorkpiece.ResultsNode, ATaskNode.GetFeatureNode("Kona"));
			var nodeMeanHV = DOMDatastore.CreateResultFeatureNode(ATaskNode, AWorkpiece.ResultsNode, ATaskNode.GetFeatureNode("meanH+V"));
			if (nodeResult == null && nodeMeanHV == null) {
				return WorkpieceResult.NoError;
			}
			// With "ignore_settings" set, the check list is emptied, so fewer attributes are
			// compared when fHbeta nodes are grouped by result type.
			var ignoreSettings = DOMDatastore.GetOption(ATaskNode, "ignore_settings", false);
			var evaluationOptions = new List<string>() { "@name", "@sign", "projection", "@angle" };
			if (ignoreSettings) {
				evaluationOptions.Clear();
			}
			// One reference list is shared by both calls, so it also collects result types that
			// differ between the left and right flanks.
			var references = new List<IXMLDOMNode>();
			// FirstOrDefaultIfEmpty yields NaN when no fHbeta node was found; the NaN check below
			// catches that case.
			var valueLeft = GetAverageValues(AWorkpiece, "lead[@direction='left']", "fHbeta", evaluationOptions, ref references).FirstOrDefaultIfEmpty(double.NaN);
			var valueRight = GetAverageValues(AWorkpiece, "lead[@direction='right']", "fHbeta", evaluationOptions, ref references).FirstOrDefaultIfEmpty(double.NaN);
			// More than one reference means the fHbeta values were evaluated with different
			// settings and cannot be combined into one value.
			if (references.Count > 1) {
				return DOMDatastore.SetErrorInfo(new IXMLDOMNode[] { nodeResult, nodeMeanHV }, AWorkpiece, "inconsistent evaluation options for fHbeta values", "{D73FF598-4EF6-4EF2-AF9B-4C32ED102C78}", ATaskNode, WorkpieceResult.InvalidEvaluationInformation);
			}
			if (double.IsNaN(valueLeft) || double.IsNaN(valueRight)) {
				return DOMDatastore.SetErrorInfo(new IXMLDOMNode[] { nodeResult, nodeMeanHV }, AWorkpiece, "failed calculation", "{F88089D8-0E83-4051-9CD3-119EDD0F8A63}", ATaskNode, WorkpieceResult.InvalidEvaluationInformation);
			}
			var value = AHelixDirection == THelixDirection.Left ? valueRight - valueLeft : valueLeft - valueRight;
			nodeResult.SetAttributeValue("value", value);
			nodeMeanHV.SetAttributeValue("value", (valueLeft + valueRight) / 2.0);
			return WorkpieceResult.NoError;
    }

    /// <summary>
    /// Builds a per-tooth conicity vector. For each index, the feature value from the right flank
    /// (H) is added to the value from the left flank (V), and the vector is stored with its mean
    /// and its min/max indices. The options "path" and "feature_name" are both required. Every
    /// selected object must have the same result type as the first one; a single mismatch aborts
    /// with InvalidEvaluationInformation.
    /// </summary>
    public static WorkpieceResult DoCalculate_ConicitySlope(TCommonRootWorkpiece AWorkpiece, int AIndexCount, IXMLDOMNode ATaskNode) {
      var nodeResult = DOMDatastore.CreateResultFeatureNode(ATaskNode, AWorkpiece.ResultsNode, ATaskNode.GetFeatureNode("conicity_slope"));
      if (nodeResult == null) {
        return WorkpieceResult.NoError;
      }
      var ignoreSettings = DOMDatastore.GetOption(ATaskNode, "ignore_settings", false);
      var evaluationOptions = new List<string>() { "@name", "@sign", "projection", "@angle" };
      if (ignoreSettings) {
        evaluationOptions.Clear();
      }
      var path = DOMDatastore.GetOption(ATaskNode, "path", String.Empty);
      if (path.IsNullOrEmpty()) {
        return DOMDatastore.SetErrorInfo(nodeResult, AWorkpiece, "missing task_option", "{849DC95F-57DC-4ED2-9689-371A1CED3FF9}", ATaskNode, WorkpieceResult.EvaluationError);
      }
      var feature = DOMDatastore.GetOption(ATaskNode, "feature_name", String.Empty);
      if (feature.IsNullOrEmpty()) {
        return DOMDatastore.SetErrorInfo(nodeResult, AWorkpiece, "missing task_option", "{80ADB18D-C54E-4175-904D-42A3507A7FB3}", ATaskNode, WorkpieceResult.EvaluationError);
      }
      // There is one slot per tooth index, and all slots start as NaN; NaN marks a slot as not yet
      // filled.
      double[] values_H = new double[AIndexCount].FillUpArray(double.NaN);
      double[] values_V = new double[AIndexCount].FillUpArray(double.NaN);
      var objects = AWorkpiece.SelectObjects(path);
      IXMLDOMNode reference = null;
      for (int i = 0; i < objects.Count; i++) {
        var obj = objects[i];
        if (reference == null) {
          reference = obj.ResultsNode;
        }
        if (!DOMDatastore.IsResultTypeEqual(reference, obj.ResultsNode, evaluationOptions)) {
          return DOMDatastore.SetErrorInfo(nodeResult, AWorkpiece, "inconsistent evaluation options for fHbeta values", "{507B457A-510C-463B-8732-3BF9EAAEC0C2}", ATaskNode, WorkpieceResult.InvalidEvaluationInformation);
        }
        bool isValid = true;
        // Objects whose direction cannot be converted are logged and skipped instead of failing
        // the whole task.
        var flankDirection = obj.ResultsNode.GetAttributeValue("direction", "").TryConvertToFlankDirection(TFlankDirection.Left, delegate (string str_direction) {
          isValid = false;
          AWorkpiece?.Logger?.Warn("ignoring value - invalid direction: '" + str_direction + "'" + DOMDatastore.OnObjectMessage(obj) + DOMDatastore.OnTaskMessage(ATaskNode) + " {4E62EE29-EF0D-4343-BAA4-3A8FE8C4BE4A}");
        });
        if (isValid == false) {
          continue;
        }
        double[] values = null;
        switch (flankDirection) {
          case TFlankDirection.Right: values = values_H;
            break;
          case TFlankDirection.Left: values = values_V;
            break;
        }
        // counting_no is 1-based and must lie within 1..AIndexCount. When it is missing, it reads
        // as Int32.MinValue and is rejected. Example: with AIndexCount = 20, counting_no 20 is
        // accepted and goes to slot 19, while 21 is ignored.
        var countingNo = obj.ResultsNode.GetValue("counting_no", Int32.MinValue);
        if (countingNo <= 0 || countingNo > AIndexCount) {
          AWorkpiece?.Logger?.Warn("ignoring value - invalid counting_no " + DOMDatastore.OnObjectMessage(obj) + DOMDatastore.OnTaskMessage(ATaskNode) + " {6A061FC6-4370-49B9-AD10-1771BFEEBFF1}");
          continue;
        }
        --countingNo;
        // The first value stored at an index wins, and later objects with the same index and flank
        // are logged and dropped. A slot whose stored value was itself NaN still counts as empty
        // and can be filled later.
        if ((double.IsNaN(values[countingNo]) == false)) {
          AWorkpiece?.Logger?.Warn("ignoring value - multiple values at index: '" + countingNo + "'" + DOMDatastore.OnObjectMessage(obj) + DOMDatastore.OnTaskMessage(ATaskNode) + " {862CB599-C0C9-46E5-9686-CFB200848FFD}");
          continue;
        }
        values[countingNo] = obj.ResultsNode.GetNode($"feature[@name='{feature}']").GetAttributeValue("value", double.NaN);
      }
      var values_KS = new double[AIndexCount].FillUpArray(double.NaN);
      // An index gets a sum only when both flanks hold finite values; otherwise it stays NaN.
      // Example: H = 1.5 and V = -0.5 give 1.0.
      for (var AIndex = 0; AIndex < AIndexCount; AIndex++) {
        if (CommonMath.IsInfinityOrNaN(values_H[AIndex]) || CommonMath.IsInfinityOrNaN(values_V[AIndex])) {
          continue;
        }
        values_KS[AIndex] = values_H[AIndex] + values_V[AIndex];
      }
      int index_min, index_max;
      // When MinMaxIndex reports false, nothing is stored and the result node receives error info.
      if (CommonMath.MinMaxIndex(values_KS, out index_min, out index_max)) {
        DOMDatastore.DoStoreVectorND(nodeResult.GetNodeExt("values", true, true), values_KS, values_KS.MeanIgnoreNaN(), index_min, index_max);
      } else {
        return DOMDatastore.SetErrorInfo(new IXMLDOMNode[] { nodeResult }, AWorkpiece, "failed calculation", "{373E4DC0-2D22-4BF5-94A1-0F537648CCF1}", ATaskNode, WorkpieceResult.InvalidEvaluationInformation);
      }
      return WorkpieceResult.NoError;
    }

    /// <summary>
    /// Adds the averages of two features over the objects selected by "path". The feature names
    /// come from the options "feature_name_1" and "feature_name_2", with defaults "Ca" and
    /// "Calpha". Example: averages of 1.2 and 0.8 give 2.0. A NaN in either average is reported as
    /// a failed calculation.
    /// </summary>
    public static WorkpieceResult DoCalculate_MeanPlusMean(TCommonRootWorkpiece AWorkpiece, IXMLDOMNode ATaskNode) {
      var nodeResult = DOMDatastore.CreateResultFeatureNode(ATaskNode, AWorkpiece.ResultsNode, ATaskNode.GetFeatureNode("mean_plus_mean"));
      if (nodeResult == null) {
        return WorkpieceResult.NoError;
      }
      var path = DOMDatastore.GetOption(ATaskNode, "path", "");
      if (path.IsNullOrEmpty()) {
        return DOMDatastore.SetErrorInfo(nodeResult, AWorkpiece, "missing task_option", "{09A16FBB-B8AC-4246-9ABE-E863C627EDE7}", ATaskNode, WorkpieceResult.EvaluationError);
      }
      var feature_1 = DOMDatastore.GetOption(ATaskNode, "feature_name_1", "Ca");
      var feature_2 = DOMDatastore.GetOption(ATaskNode, "feature_name_2", "Calpha");
      var average_1 = GetAverageValue(AWorkpiece, path, feature_1);
      var average_2 = GetAverageValue(AWorkpiece, path, feature_2);
      if (double.IsNaN(average_1) || double.IsNaN(average_2)) {
        return DOMDatastore.SetErrorInfo(nodeResult, AWorkpiece, "failed calculation", "{F57B0E45-AE65-47CA-B5D5-A43B6B5022C0}", ATaskNode, WorkpieceResult.InvalidEvaluationInformation);
      }
      nodeResult.SetAttributeValue("value", average_1 + average_2);
      return WorkpieceResult.NoError;
    }

    public static WorkpieceResult DoCalculateAverageValues(TCommonRootWorkpiece AWorkpiece, IXMLDOMNode ATaskNode) {
      var name = ATaskNode.GetValue("feature/@type", "");
      var path = DOMDatastore.GetOption(ATaskNode, "path", "");
      var evaluation = DOMDatastore.GetOption(ATaskNode, "mode", "arithmetic mean");
      var sources = AWorkpiece.DataStore.GetNode("gear_data_interface_format/results").GetNodes(path);
      var resultFeatureNode = DOMDatastore.CreateResultFeatureNode(ATaskNode, AWorkpiece.ResultsNode, ATaskNode.GetFeatureNode(name));
      if (string.IsNullOrWhiteSpace(path)) {
        return DOMDatastore.SetErrorInfo(resultFeatureNode, AWorkpiece, "missing task_option", "{47FFD6FB-5615-477B-A1BE-D5968079B546}", ATaskNode, WorkpieceResult.EvaluationError);
      }
      var sourcesNode = resultFeatureNode.AddElement("sources");
      IList<double> values = new List<double>();
      // Two node kinds are accepted. A "feature" node takes its rid from its parent and its tid
      // from itself. A "value" node takes its tid from two levels up and its rid from three levels
      // up. Any other node kind is logged and skipped.
      foreach (IXMLDOMNode node in sources) {
        string RID;
        string TID;
        double value;
        switch (node.GetNodeName()) {
          case "feature":
            RID = node.GetParentNode().GetAttributeValue("rid", "-1");
            TID = node.GetAttributeValue("tid", "-1");
            value = node.GetAttributeValue("value", double.NaN);
            break;
          case "value":
            RID = node.GetParentNode().GetParentNode().GetParentNode().GetAttributeValue("rid", "-1");
            TID = node.GetParentNode().GetParentNode().GetAttributeValue("tid", "-1");
            value = node.GetValue2(double.NaN);
            break;
          default:
            AWorkpiece.Logger?.Warn("Task 'calculate common_value' does not support node type '" + node.GetNodeName() + "'");
            continue;
        }
        // NaN values are left out of the statistics, but their rid/tid pair is still listed as a
        // source below.
        if (double.IsNaN(value) == false) {
          values.Add(value);
        }
        // Each tid/rid pair is listed once, even if several selected nodes come from it.
        if (sourcesNode.GetNode($"item[@tid='{TID}' and @rid='{RID}']") == null) {
          var sourceNode = sourcesNode.AddElement("item");
          sourceNode.SetAttributeValue("rid", RID);
          sourceNode.SetAttributeValue("tid", TID);
        }
      }
      var result = double.NaN;
      // Example with values 2, 5 and 3: the arithmetic mean is 3.33, the midrange is 0.5 * (2 + 5)
      // = 3.5, the maximum is 5, the minimum is 2 and the range is 3. An empty list leaves the
      // result at NaN in every mode. An unknown mode returns EvaluationError before any value is
      // written.
      switch (evaluation) {
        case "arithmetic mean":
          if (values.Count > 0) {
            result = values.Average();
          }
          break;
        case "midrange": {
            if (CommonMath.MinMaxIndex(values, out int minIndex, out int maxIndex)) {
              result = 0.5 * (values[minIndex] + values[maxIndex]);
            }
            break;
          }
        case "maximum": {
            if (values.Count > 0) {
              result = values.MaxIgnoreNaN();
            }
            break;
          }
        case "minimum": {
            if (values.Count > 0) {
              result = values.MinIgnoreNaN();
            }
            break;
          }
        case "range": {
            if (values.Count > 0) {
              result = values.MaxIgnoreNaN() - values.MinIgnoreNaN();
            }
            break;
          }
        default:
          return DOMDatastore.SetErrorInfo(resultFeatureNode, AWorkpiece, "invalid evaluation_option", "{92AD5A10-7A20-4D84-BA2A-A53A41388F44}", ATaskNode, WorkpieceResult.EvaluationError);
      }
      if (double.IsNaN(result) == false) {
        resultFeatureNode.SetAttributeValue("value", result);
      }
      resultFeatureNode.SetAttributeValue("specific", evaluation);
      // The decision is read back from the node's "value" attribute, not from the local result.
      var isValueNull = string.IsNullOrWhiteSpace(resultFeatureNode.GetValue("@value", ""));
      if (isValueNull) {
        resultFeatureNode.DeleteElement();
      }
      if (isValueNull || sourcesNode.hasChildNodes() == false) {
        sourcesNode.DeleteElement();
      }
      return WorkpieceResult.NoError;
    }

    /// <summary>
    /// Stores AValues under AValuesNode together with their mean and min/max indices, and returns
    /// what DoStoreVectorND returns; a null node returns null without touching AValues.
    /// </summary>
    public static IXMLDOMNode DoStoreResults(IXMLDOMNode AValuesNode, IList<double> AValues) {
      if (AValuesNode == null) {
        return null;
      }
      AValues.MinMaxIndex(out int indexMinimum, out int indexMaximum);
      var mean = AValues.MeanIgnoreNaN();
      return DOMDatastore.DoStoreVectorND(AValuesNode, AValues, mean, indexMinimum, indexMaximum);
    }

    /// <summary>
    /// Parses the "source" options once, then creates one "pitch" object per requested flank
    /// direction. Each object is appended to AGeneratedObjects before its points are collected.
    /// Invalid direction or index strings are logged and return EvaluationError before any object
    /// is generated. The indexes are limited by the tooth count Zz rounded up.
    /// </summary>
    public static WorkpieceResult DoTaskCollectPitches(TCommonRootWorkpiece ACommonRootWorkpiece,
    IXMLDOMNode ATask,
    IEnumerable<TCommonRootObject> ASourceObjects,
    List<TCommonRootObject> AGeneratedObjects,
    TCylindricNominals ANominals,
    Func<string, TCommonRootObject> AFuncGenerateObject,
    Func<string, TFlankDirection, double> AFuncGetReferenceDiameter) {

      var sourceNode = ATask.GetOptionNode("source");

      var stringDirections = sourceNode.GetParameter("direction", (string)null);
      var directions = stringDirections.TryGetFlankDirections();
      if (directions == null) {
        ACommonRootWorkpiece.Logger?.Error("invalid direction: '" + stringDirections + "' for direction '" + ATask.OnTaskMessage() + "' {518A7ABE-5BBB-4131-8D79-174D9B780197}");
        return WorkpieceResult.EvaluationError;
      }

      var stringIndexes = sourceNode.GetParameter("indexes", (string)null);
      var indexList = stringIndexes.GetAllMarkedNumbers(ANominals.Zz.RoundUp());
      if (indexList == null) {
        ACommonRootWorkpiece.Logger?.Error("invalid indexes: '" + stringIndexes + "' for indexes '" + ATask.OnTaskMessage() + "' {C04DCB64-4A8D-4273-86E5-7B93EFF041E6}");
        return WorkpieceResult.EvaluationError;
      }

      // An explicit height "z" takes priority. Without one, the midpoint of a defined height scope
      // becomes the target height; the scope defaults to TInterval.Infinity.
      var height = sourceNode.GetParameterNode("height").GetParameter("z", double.NaN);
			var heightScope = sourceNode.GetParameterNode("height").GetParameterNode("scope").GetNode("interval").Get_HeightInterval(TInterval.Infinity);
      if (height.IsNaN() && heightScope.IsNaN == false) {
        height = heightScope.Mean;
      }

      foreach (var flankDirection in directions) {
        // The reference diameter is resolved per direction by the caller's callback, because the
        // same "d" option can give a different diameter on each flank.
        var diameter = AFuncGetReferenceDiameter(sourceNode.GetParameterNode("diameter").GetParameter("d", ""), flankDirection);
        // The default diameter scope runs from the root diameter to the tip diameter, for example
        // 80 to 100 for radii 40 and 50. An "interval" node inside the diameter scope can replace
        // it.
        var diameterScope = new TInterval(ANominals.RootRadius * 2, ANominals.TipRadius * 2);
        diameterScope = sourceNode.GetParameterNode("diameter").GetParameterNode("scope").GetNode("interval").Get_DiameterInterval(diameterScope);
        var generatedObject = AFuncGenerateObject("pitch");
        generatedObject.ResultsNode.SetAttributeValue("direction", flankDirection.ConvertToString());
        AGeneratedObjects.Add(generatedObject);
        DoCollectPitchPoints(generatedObject, ASourceObjects, diameter, diameterScope, height, heightScope, flankDirection, ANominals.Zz, indexList);
      }

      return WorkpieceResult.NoError;
    }

    /// <summary>
    /// For each selected tooth, keeps the source points nearest to the target diameter and height
    /// on the given flank and adds them to APitchObject. Tooth indices in indexList are 1-based,
    /// while toothRows is 0-based. A point is used only if both its original and its
    /// probe-corrected reads succeed. The scope tests and the distance use the corrected point, but
    /// the point that is stored is the original one.
    /// </summary>
    private static void DoCollectPitchPoints(TCommonRootObject APitchObject,
                                             IEnumerable<TCommonRootObject> ASourceObjects,
                                             double ADiameter,
                                             TInterval ADiameterScopeInterval,
                                             double AHeight,
                                             TInterval AHeightScopeInterval,
                                             TFlankDirection AFlankDirection,
                                             double AToothCount,
                                             IEnumerable<int> indexList) {

      // Each row holds the current nearest points and their distance. Rows start at +infinity, so
      // the first point in scope always becomes the nearest.
      var toothRows = new Tuple<List<TMeasuringPoint>, double>[AToothCount.RoundUp()];
      for (int toothIndex = 0; toothIndex < AToothCount.RoundUp(); toothIndex++) {
        toothRows[toothIndex] = new Tuple<List<TMeasuringPoint>, double>(new List<TMeasuringPoint>(), double.PositiveInfinity);
      }

      foreach (var sourceObject in ASourceObjects) {
        if (sourceObject is IGetFlankPoints sourcePoints) {
          var sourceId = sourceObject.ResultsNode.GetAttributeValue("datasource", sourceObject.ID);
          for (int toothIndex = 0; toothIndex < AToothCount.RoundUp(); toothIndex++) {
            if (indexList.Contains(toothIndex + 1)) {
              sourcePoints.GetFlankPoints(toothIndex + 1, AFlankDirection, out IPointResultsNX sourceFlankPoints, ADiameterScopeInterval, AHeightScopeInterval);
              if (sourceFlankPoints != null) {
                for (int pointIndex = 0; pointIndex < sourceFlankPoints.Count; pointIndex++) {
                  if (((CommonResultExtensions.IsNotOK(sourceFlankPoints.GetOriginalPoint(pointIndex, out var originalX, out var originalY, out var originalZ, out var originalRadius, out var originalStatus)) == false)
                    && (CommonResultExtensions.IsNotOK(sourceFlankPoints.GetProbecorrectedPoint(pointIndex, out var newX, out var newY, out var newZ, out var newStatus)) == false))) {
                    var resultPoint = new TMeasuringPoint(originalX, originalY, originalZ, originalRadius, originalStatus);
                    var newPoint = new TMeasuringPoint(newX, newY, newZ, 0, newStatus);
                    if (ADiameterScopeInterval.IsIncluding(newPoint.XYZ.Radius * 2, true)) {
                      if (AHeightScopeInterval.IsIncluding(newPoint.XYZ.Z, true)) {
                        var distance = MeasuringPointExtension.Distance(newPoint, ADiameter, AHeight, 2);
                        // A point within 1e-7 of the current best distance is appended as a tie. A
                        // strictly smaller distance then replaces the row with that point alone. A
                        // point that is both within tolerance and slightly smaller is therefore
                        // first appended and then becomes the only entry.
                        if (toothRows[toothIndex].Item2.IsEqual(distance, 1e-7)) {
                          toothRows[toothIndex].Item1.Add(resultPoint);
                        }
                        if (toothRows[toothIndex].Item2 > distance) {
                          toothRows[toothIndex] = new Tuple<List<TMeasuringPoint>, double>(new List<TMeasuringPoint>() { resultPoint }, distance);
                        }
                        // This runs after the row update, so it records the source for every point
                        // that tied or became the new nearest.
                        if ((toothRows[toothIndex].Item2.IsEqual(distance, 1e-7) || (toothRows[toothIndex].Item2 > distance))) {
                          PointObjectCollector.AddSourceID(APitchObject, sourceId, true);
                        }
                      }
                    }
                  }
                }
              }
            }
          }
        }
      }
      // Points are added in indexList order, so the output follows the requested tooth order, not
      // the order of the source objects.
      if (APitchObject is IMeasuringPointsNX pitchPoints) {
        foreach (var toothIndex in indexList) {
          foreach (var point in toothRows[toothIndex - 1].Item1) {
            pitchPoints.AddPoint(point.XYZ.X, point.XYZ.Y, point.XYZ.Z, point.TasterRadius, ((TPointStatus)point).Status);
          }
        }
      }
    }

    /// <summary>
    /// Builds one "axial_pitch" object per requested flank direction from source objects whose
    /// "direction" attribute matches that flank. The points are selected around an angular position
    /// by PointObjectCollector.DoCollectAxialPitchPoints. Parsing and error handling for directions
    /// and indexes match DoTaskCollectPitches, but here only a height scope is read and no target
    /// height.
    /// </summary>
    public static WorkpieceResult DoTaskCollectAxialPitches(TCommonRootWorkpiece ACommonRootWorkpiece,
                                                            IXMLDOMNode ATask,
                                                            IEnumerable<TCommonRootObject> ASourceObjects,
                                                            List<TCommonRootObject> AGeneratedObjects,
                                                            TCylindricNominals ANominals,
                                                            Func<string, TCommonRootObject> AFuncGenerateObject,
                                                            Func<string, TFlankDirection, double> AFuncGetReferenceDiameter) {

      var sourceNode = ATask.GetOptionNode("source");

      var stringDirections = sourceNode.GetParameter("direction", (string)null);
      var directions = stringDirections.TryGetFlankDirections();
      if (directions == null) {
        ACommonRootWorkpiece.Logger?.Error("invalid direction: '" + stringDirections + "' for direction '" + ATask.OnTaskMessage() + "' {A23530DA-D6C1-4D18-B4B9-ECF50413F1C1}");
        return WorkpieceResult.EvaluationError;
      }

      var stringIndexes = sourceNode.GetParameter("indexes", (string)null);
      var indexList = stringIndexes.GetAllMarkedNumbers(ANominals.Zz.RoundUp());
      if (indexList == null) {
        ACommonRootWorkpiece.Logger?.Error("invalid indexes: '" + stringIndexes + "' for indexes '" + ATask.OnTaskMessage() + "' {E4E9D6A5-62C3-4F4A-856F-066F55AA3733}");
        return WorkpieceResult.EvaluationError;
      }

			var heightScope = sourceNode.GetParameterNode("height").GetParameterNode("scope").GetNode("interval").Get_HeightInterval(TInterval.Infinity);

			var angleNode = sourceNode.GetParameterNode("angle");
			// The angle option "a" is given in degrees and converted to radians.
			var angle = angleNode.GetParameter("a", double.NaN).DegToRad();
			// Without an explicit angle, the XY vectors of all readable original points are
			// summed, and the direction of that sum is used. Example: points at (1, 0) and (0, 1)
			// sum to (1, 1), which gives 45 degrees. Points farther from the axis weigh more in
			// this sum.
			if (double.IsNaN(angle)) {
        var n = default(TVector2D);
        foreach (var obj in ASourceObjects) {
          if (obj is IPointResultsNX galreria) {
            for (int i = 0; i < galreria.Count; i++) {
              CommonResult e1 = galreria.GetOriginalPoint(i, out double x, out double y, out double z, out double r, out StatusMask status);
              if (e1 == default(CommonResult)) {
                n += new TVector2D(x, y);
              }
            }
          }
        }
        angle = Math.Atan2(n.Y, n.X);
      }
      angle = angle.NormalizeAngle(false);
      // The default scope is the angle plus or minus 9 degrees, so 30 degrees gives 21 to 39
      // degrees, in radians. "start" and "end" in a "scope" node replace the two bounds as read,
      // without any conversion from degrees.
      TInterval angleScope = new TInterval(angle - CommonMath.DegToRad(9), angle + CommonMath.DegToRad(9));
      var nodeAngleScope = angleNode.GetParameterNode("scope");
      if (nodeAngleScope != null) {
        angleScope.Start = nodeAngleScope.GetParameter("start", angleScope.Start);
        angleScope.End = nodeAngleScope.GetParameter("end", angleScope.End);
      }
      if (angleScope.IsNaN) {
        ACommonRootWorkpiece.Logger?.Error("invalid angle for axial pitch collection '" + ATask.OnTaskMessage() + "' {4DA0E4D4-88A6-423E-8B77-C08BAF7F7E5C}");
        return WorkpieceResult.EvaluationError;
      }

      foreach (var flankDirection in directions) {
        var diameter = AFuncGetReferenceDiameter(sourceNode.GetParameterNode("diameter").GetParameter("d", ""), flankDirection);
        var diameterScope = new TInterval(ANominals.RootRadius * 2, ANominals.TipRadius * 2);
        diameterScope = sourceNode.GetParameterNode("diameter").GetParameterNode("scope").GetNode("interval").Get_DiameterInterval(diameterScope);
        var generatedObject = AFuncGenerateObject("axial_pitch");
        generatedObject.ResultsNode.SetAttributeValue("direction", flankDirection.ConvertToString());
        AGeneratedObjects.Add(generatedObject);
        // Where is evaluated lazily, so the direction filter is applied only when
        // DoCollectAxialPitchPoints enumerates the source objects.
        var directObjects = ASourceObjects.Where(po => po.ResultsNode.GetAttributeValue("direction", "") == flankDirection.ConvertToString());
        PointObjectCollector.DoCollectAxialPitchPoints(ANominals.Axialpitch, generatedObject as IMeasuringPointsNX, directObjects, diameter, diameterScope, heightScope, angle, angleScope);
      }

      return WorkpieceResult.NoError;
    }

	} // class GalreriaWorkpiece

} // namespace Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer
