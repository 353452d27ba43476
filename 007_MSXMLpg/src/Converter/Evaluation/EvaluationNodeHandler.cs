using System;
using System.Collections.Generic;
using System.Linq;
using MSXML2;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Converter.Names;

namespace Zenlelio.DortaRa.InvoluteNX.Converter.Evaluation
{
	internal static class EvaluationNodeHandler
	{
		/// <summary>
		/// Finds a matching, active node in the given parent node returned by the given path.
		/// </summary>
		/// <param name="ANode">**[E008]** the parent node</param>
		/// <param name="AXPath">**[E008]** path to returned node</param>
		/// <returns>node or null</returns>
		internal static IXMLDOMNode GetActiveNode(this IXMLDOMNode ANode, string AXPath)
		{
			return ANode.GetNode(AXPath).WhereIsEnabled();
		}

		/// <summary>
		/// Finds matching, active nodes in the given parent node returned by the given path.
		/// </summary>
		/// <param name="ANode">**[E008]** the parent node</param>
		/// <param name="AXPath">**[E008]** path to returned node</param>
		/// <returns>node or null</returns>
		internal static IEnumerable<IXMLDOMNode> GetActiveNodes(this IXMLDOMNode ANode, string AXPath)
		{
			return ANode.GetNodes(AXPath).WhereIsEnabled();
		}

		/// <summary>
		/// Returns the appropriated refange node for Calypso Characteristic nodes.
		/// </summary>
		/// <param name="AObjectTasksNode">**[E008]** the object node</param>
		/// <param name="AOldTask">**[E008]** the object node with range nodes</param>
		/// <param name="AName">**[E008]** the range name</param>
		/// <returns>**[H509]** range node or null</returns>
		/// <remarks>This domain-specific function needs to stay as a function to avoid a dependency cycle
		/// between different builder classes.</remarks>
		internal static IXMLDOMNode GetRangeNodeByName(this IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, string AName)
		{
			//<< Calypso 3.5 uses dedicated sets of ranges per object depending on direction and measurement type, but since
			//<< Calypso 3.6 only per object. So, if new and old direction and measurement type match, we can access them directly.
			var _Object = AOldTask.GetParentNode();
			// For a single task node the object sits one level higher than for the tasks node
			// itself.
			if (AOldTask.GetNodeName() != "tasks") _Object = _Object.GetParentNode();
			if (_Object == null) return null;
			// The node above AObjectTasksNode supplies the name matched as @specific, and also its
			// direction and link.
			var _AlignmentName = AObjectTasksNode.GetParentNode().GetNodeName();
			var _Direction = AObjectTasksNode.GetParentNode().GetAttributeValue("direction");
			var _Link = AObjectTasksNode.GetParentNode().GetAttributeValue("link");
			// Ranges are sought by the node's own direction, then by direction 'all', then among
			// ranges without a direction attribute; link and specific must match in each step.
			var _Ranges = GetMatchingObjectNodes(_Object, "ranges", _Direction, _Link, _AlignmentName);
			if (_Ranges.IsNullOrEmpty()) _Ranges = GetMatchingObjectNodes(_Object, "ranges", "all", _Link, _AlignmentName);
			if (_Ranges.IsNullOrEmpty()) _Ranges = GetMatchingObjectNodes(_Object, "ranges", "", _Link, _AlignmentName);
			// The first active range with the wanted name wins, in document order.
			foreach (var _Range in _Ranges)
			{
				var _RangeNode = _Range.GetActiveNode("range[@name='" + AName + "']");
				if (_RangeNode != null) return _RangeNode;
			}
			return null;
		}


		internal static IList<IXMLDOMNode> GetMatchingObjectNodes(this IXMLDOMNode AEvaluation, string AType, string ADirection, string ALink, string ASpecific = "*")
		{
			var _Type = AType;
			// Per attribute, blank means the attribute must be absent, "*" adds no condition, and
			// any other value must match exactly. E.g. direction "left", link "" and the default
			// specific give only @direction='left' and not(@link).
			if (string.IsNullOrWhiteSpace(ADirection)) _Type = _Type.AddCondition("not(@direction)");
			else if (ADirection != "*") _Type = _Type.AddCondition("@direction='" + ADirection + "'");
			if (string.IsNullOrWhiteSpace(ALink)) _Type = _Type.AddCondition("not(@link)");
			else if (ALink != "*") _Type = _Type.AddCondition("@link='" + ALink + "'");
			if (string.IsNullOrWhiteSpace(ASpecific)) _Type = _Type.AddCondition("not(@specific)");
			else if (ASpecific != "*") _Type = _Type.AddCondition("@specific='" + ASpecific + "'");

			var _Nodes = AEvaluation.GetNodes(_Type);
			return _Nodes;
		}

		internal static IList<IXMLDOMNode> GetMatchingObjectNodesByRef(this IXMLDOMNode AEvaluation, string ARefPath, string AType = "")
		{
			var _Ref = ARefPath;
			List<IXMLDOMNode> _Result = new List<IXMLDOMNode>();
			var _Nodes = AEvaluation.GetNodes(_Ref);
			// A blank AType keeps every node found; otherwise only nodes whose name equals AType
			// are kept.
			if (string.IsNullOrWhiteSpace(AType)) _Result.AddRange(_Nodes);
			else _Result.AddRange(_Nodes?.Where(node => node.GetNodeName() == AType));

			return _Result;
		}

		/// <summary>
		/// Creates a new task node in the given tasks node.
		/// </summary>
		/// <param name="AOldTask">**[O254]** the old task node</param>
		/// <param name="ATasksNode">**[I302]** the new task node</param>
		/// <param name="ATaskType">**[B186]** the task type</param>
		/// <returns>node</returns>
		internal static IXMLDOMNode CreateTaskNode(this IXMLDOMNode ATasksNode, IXMLDOMNode AOldTask, string ATaskType)
		{
			// True where the tasks node already holds a task of this type not marked
			// converter='nonblocking'; a null tasks node counts as false.
			var _NonblockingExists = ATasksNode?.GetNode("task[@type='" + ATaskType + "' and not(@converter='nonblocking')]") != null;
			if (_NonblockingExists) //# nonblocking tasks are deprecated content from previous version updates
			{
				// With such a task present, no new task is made for a missing old task or for the
				// tasks node itself.
				if (AOldTask == null || AOldTask.GetNodeName() == "tasks") return null; // no support for delta tasks inside loaded config
			}
			// AOldTask is only read when such a task exists, and then the check above has already
			// ruled out null; an updateID above zero also suppresses the new task.
			if (_NonblockingExists && AOldTask.GetAttributeValue("updateID", -1) > 0) return null; // no support for delta tasks inside loaded config

			var _Node = ATasksNode.AddElement("task").SetAttributeValue("type", ATaskType);
			// Only @enabled is carried over from the old task.
			_Node.TransferValue(AOldTask, "@enabled");
			//# transferring values into existing configuration will be done in the engine itself
			return _Node;
		}

		/// <summary>
		/// Creates a new feature node in the given task node.
		/// </summary>
		/// <param name="AOldTolerance">**[O254]** the old feature node</param>
		/// <param name="ATaskNode">**[I302]** the new task node</param>
		/// <param name="AFeatureType">**[B186]** the feature type</param>
		/// <param name="AFeatureName">**[B186]** the feature name</param>
		/// <param name="AOptions">**[O127]** the options list or null</param>
		/// <param name="AQualityUpdater">**[O151]** quality updater instance or null</param>
		/// <param name="AToleranceTypeOverride">**[O151]** null or 'plain', 'symmetric', 'unilateral'</param>
		/// <returns>node</returns>
		internal static IXMLDOMNode CreateFeatureNode(this IXMLDOMNode ATaskNode, IXMLDOMNode AOldTolerance, string AFeatureType, string AFeatureName, SortedList<string, object> AOptions = null, QualityUpdater AQualityUpdater = null, string AToleranceTypeOverride = null)
		{
			// Returns null, not the existing node, where a task of the same type under the same
			// parent already has this feature; callers must allow for null.
			if (FeatureExists(ATaskNode, AFeatureType, AFeatureName)) return null;

			var _Node = ATaskNode.AddElement("feature");
			_Node.SetAttributeValue("type", AFeatureType);
			_Node.SetAttributeValue("name", AFeatureName);
			// May be null where the old node lacks the feature; quality and tolerance nodes are
			// then not created.
			var _OldFeature = AOldTolerance.GetNode(AFeatureName.ConvertToOldFeatureName());

			// Child order in the output follows these calls: nominal, quality, tolerance,
			// warnings, then options.
			_Node.CreateNominalNode(_OldFeature);
			_Node.CreateQualityNode(_OldFeature, AQualityUpdater);
			_Node.CreateToleranceNode(_OldFeature, AToleranceTypeOverride);
			_Node.CreateWarningLimitNodes(_OldFeature);
			_Node.TransferValue(_OldFeature, "@feature_enabled", "@enabled");
			//# transferring values into existing configuration will be done in the engine itself
			if (!AOptions.IsNullOrEmpty())
			{
				foreach (var _Option in AOptions) _Node.CreateOptionNode(_Option, false, true);
			}
			return _Node;
		}

		private static bool FeatureExists(IXMLDOMNode ATaskNode, string AFeatureType, string AFeatureName)
		{
			// Any sibling task of the same type is searched, not only ATaskNode, so a feature
			// already under another such task also blocks.
			var _taskType = ATaskNode.GetAttributeValue("type");
			var _TasksNode = ATaskNode.GetParentNode();
			var _XPath = "task";
			_XPath = _XPath.AddCondition("@type='" + _taskType + "'");
			_XPath += "/feature";
			_XPath = _XPath.AddCondition("@type='" + AFeatureType + "'");
			_XPath = _XPath.AddCondition("@name='" + AFeatureName + "'");
			var _FeatureNode = _TasksNode.GetNode(_XPath);
			return _FeatureNode != null;
		}

		/// <summary>
		/// Creates a new feature node in the given task node.
		/// </summary>
		/// <param name="AOldTolerance">**[O254]** the old feature node</param>
		/// <param name="ATaskNode">**[I302]** the new task node</param>
		/// <param name="AFeatureType">**[B186]** the feature type</param>
		/// <param name="AFeatureName">**[B186]** the feature name</param>
		/// <param name="AMeanName">**[B186]** the feature name</param>
		/// <param name="AOptions">**[O127]** the options list or null</param>
		/// <param name="AQualityUpdater">**[O151]** quality updater instance or null</param>
		/// <param name="AMode">**[B252]** 'variation' or 'measured'.</param>
		/// <param name="AToleranceTypeOverride">**[O151]** null or 'plain', 'symmetric', 'unilateral'</param>
		/// <returns>node</returns>
		internal static IXMLDOMNode CreateMeanFeatureNode(this IXMLDOMNode ATaskNode, IXMLDOMNode AOldTolerance, string AFeatureType, string AFeatureName, string AMeanName, SortedList<string,object> AOptions, QualityUpdater AQualityUpdater, string AMode, string AToleranceTypeOverride = null)
		{
			// No duplicate check is made here, unlike CreateFeatureNode; the node is named
			// AMeanName, while AFeatureName only locates the old data.
			var _Node = ATaskNode.AddElement("feature");
			_Node.SetAttributeValue("type", AFeatureType);
			_Node.SetAttributeValue("name", AMeanName);
			string _OldFeaturePath;
			// For an old name x, "variation" reads variation_x; any other mode reads
			// x[@specific='mean'].
			if (AMode == "variation")
			{
				_OldFeaturePath = AMode + "_" + AFeatureName.ConvertToOldFeatureName();
			}
			else
			{
				_OldFeaturePath = AFeatureName.ConvertToOldFeatureName() + "[@specific='mean']";
			}

			var _OldFeature = AOldTolerance.GetNode(_OldFeaturePath);
			_Node.CreateNominalNode(_OldFeature);
			// Without an updater no quality node is made at all, whereas CreateFeatureNode adds
			// one whenever the old feature exists.
			if (AQualityUpdater != null) _Node.CreateQualityNode(_OldFeature, AQualityUpdater);
			_Node.CreateToleranceNode(_OldFeature, AToleranceTypeOverride);
			_Node.CreateWarningLimitNodes(_OldFeature);
			//# transferring values into existing configuration will be done in the engine itself
			if (!AOptions.IsNullOrEmpty())
			{
				foreach (var _Option in AOptions) _Node.CreateOptionNode(_Option, false, true);
			}
			return _Node;
		}

		/// <summary>
		/// Creates a new quality node in the given feature node.
		/// </summary>
		/// <param name="AFeatureNode">**[I302]** the new feature node</param>
		/// <param name="AOldTolerance">**[B186]** the old feature node or null</param>
		/// <param name="AQualityUpdater">**[B186]** the quality updater instance</param>
		/// <returns>node or null</returns>
		internal static IXMLDOMNode CreateQualityNode(this IXMLDOMNode AFeatureNode, IXMLDOMNode AOldTolerance, QualityUpdater AQualityUpdater)
		{
			if (AOldTolerance == null) return null;
			var _Node = AFeatureNode.AddElement("quality");
			_Node.TransferValue(AOldTolerance, "@enabled");
			//# transferring values into existing configuration will be done in the engine itself

			if (AQualityUpdater == null || !AQualityUpdater.GetQualityId(AOldTolerance, out var _StandardId)) return _Node;
			var _Class = AQualityUpdater.GetToleranceAttribute(AOldTolerance, "quality", "", out var _ClassId);
			AQualityUpdater.GetToleranceAttribute(AOldTolerance, "quality_standard", "", out var _ClassStandardId);
			// Class and standard_id are written only when the standard's class id is not below the
			// tolerance's class id.
			if (_ClassStandardId < _ClassId) return _Node;

			_Node.SetAttributeValue("class", _Class);
			_Node.SetAttributeValue("standard_id", _StandardId);
			return _Node;
		}

		/// <summary>
		/// Creates a new tolerance node in the given feature node.
		/// </summary>
		/// <param name="AFeatureNode">**[I302]** the new feature node</param>
		/// <param name="AOldTolerance">**[B186]** the old feature node or null</param>
		/// <param name="AToleranceTypeOverride">**[B186]** null or 'plain', 'symmetric', 'unilateral'</param>
		/// <returns>node</returns>
		internal static IXMLDOMNode CreateToleranceNode(this IXMLDOMNode AFeatureNode, IXMLDOMNode AOldTolerance, string AToleranceTypeOverride = null)
		{
			if (AOldTolerance == null) return null;
			var _Node = AFeatureNode.AddElement("tolerance");
			_Node.TransferValue(AOldTolerance, "@enabled");
			//# transferring values into existing configuration will be done in the engine itself
			_Node.TransferValue(AOldTolerance, "@conversed");
			//# transferring values into existing configuration will be done in the engine itself
			// fix swapped tolerances
			var _Upper = AOldTolerance.GetValue("upper_tolerance", double.NaN);
			var _Lower = AOldTolerance.GetValue("lower_tolerance", double.NaN);
			if (_Lower > _Upper)
			{
				CommonMath.Swap(ref _Lower, ref _Upper);
			}

			var _ToleranceType =
					AToleranceTypeOverride ?? EvaluationUpdateHelper.GetFeatureToleranceType(AFeatureNode.GetAttributeValue("name"));

			// fix plain tolerances and tolerances with only one value
			if (double.IsNaN(_Upper) || double.IsNaN(_Lower))
			{
				// With either limit missing, both are discarded and the node's own text is the
				// single value; symmetric 0.02 gives upper 0.02 and lower -0.02, any other type
				// gives plain 0.02.
				_Upper = AOldTolerance.GetValue(".", double.NaN);
				// Without a text value the tolerance node keeps only its transferred attributes.
				if (double.IsNaN(_Upper)) return _Node;
				switch (_ToleranceType)
				{
					case "symmetric":
						_Node.SetAttributeValue("upper", _Upper, false);
						_Node.SetAttributeValue("lower", -_Upper, false);
						break;
					case "plain":
					default:
						_Node.SetAttributeValue("plain", _Upper, false);
						break;
				}
			}
			// plain tolerance given as two values with a zero lower one
			else if (_ToleranceType == "plain" && _Lower == 0)
			{
				// E.g. plain with upper 0.05 and lower 0 is written as plain 0.05; the zero lower
				// limit is dropped.
				_Node.SetAttributeValue("plain", _Upper, false);
			}
			else
			{
				// After the swap above, lower is never above upper here.
				_Node.SetAttributeValue("upper", _Upper, false);
				_Node.SetAttributeValue("lower", _Lower, false);
			}

			return _Node;
		}

		/// <summary>
		/// Creates multiple new warning limit nodes in the given feature node.
		/// </summary>
		/// <param name="AFeatureNode">**[I302]** the new feature node</param>
		/// <param name="AOldTolerance">**[B186]** the old feature node or null</param>
		/// <returns>nodes collection or null</returns>
		internal static IList<IXMLDOMNode> CreateWarningLimitNodes(this IXMLDOMNode AFeatureNode, IXMLDOMNode AOldTolerance)
		{
			// One warning node is made per level, in old order; repeated levels each copy the
			// first old node with that level.
			var _Levels = AOldTolerance.GetStringValues("warning_limit/@level");
			var _WarningLimitNodes = new List<IXMLDOMNode>();
			foreach (var _Level in _Levels)
			{
				var _OldTolerance = AOldTolerance.GetNode("warning_limit[@level='" + _Level + "']");
				var _Node = AFeatureNode.AddElement("warning");
				_Node.SetAttributeValue("level", _Level);
				_Node.TransferValue(_OldTolerance, "@enabled");
				//# transferring values into existing configuration will be done in the engine itself
				_Node.TransferValue(_OldTolerance, "@conversed");
				//# transferring values into existing configuration will be done in the engine itself
				_Node.TransferValue(_OldTolerance, "@upper");
				//# transferring values into existing configuration will be done in the engine itself
				_Node.TransferValue(_OldTolerance, "@lower");
				//# transferring values into existing configuration will be done in the engine itself
				_WarningLimitNodes.Add(_Node);
			}
			return _WarningLimitNodes;
		}

		/// <summary>
		/// Creates new nominal node in the given feature node.
		/// </summary>
		/// <param name="AFeatureNode">**[I302]** the new feature node</param>
		/// <param name="AOldTolerance">**[B186]** the old feature node</param>
		/// <returns>node or null</returns>
		internal static IXMLDOMNode CreateNominalNode(this IXMLDOMNode AFeatureNode, IXMLDOMNode AOldTolerance)
		{
			var _Nominal = AOldTolerance.GetValue("value", 0.0);
			// A nominal of zero and a missing nominal both produce no node, so zero is never
			// written.
			if ((_Nominal == 0.0)) return null;
			var _Node = AFeatureNode.AddElement("nominal");
			_Node.SetAttributeValue("value", _Nominal, false);
			return _Node;
		}
	}
}
