using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
	/// <summary>
	/// Tool set to help clean up a datastore.
	/// </summary>
	/// <remarks>
	/// The data will be restructured such that the
	/// amount of columns needed are reduced to a minimum.
	/// For the profile, lead and pitch the feature
	/// information is combined into one row. Doubles get
	/// removed. If the same information is available in
	/// multiple rows the highest scored information will
	/// be used to compress the data.
	/// </remarks>
	public static class DOMDatastoreCompress
	{
		/// <summary>
		/// Remove any circle beside the tip and root circle.
		/// </summary>
		/// <param name="ADatastore">Datastore to clean up.</param>
		/// <returns>A value indicating whether the datastore was modified.</returns>
		/// <remarks>
		/// All circle with tip or root attribute will
		/// be kept. Those with other direction values
		/// are removed.
		/// </remarks>
		static public bool CompressCircle(MSXML2.IXMLDOMDocument3 ADatastore)
		{
			// if not modified return false else return true
			// circle only the tip and root circels are left all other circels get deleted
			bool Result = false;

			// doc
			MSXML2.IXMLDOMNode lEvaluationNode = ADatastore.GetNode("gear_data_interface_format/evaluation");

			// backup tip and root
			MSXML2.IXMLDOMNode lTipCircle = lEvaluationNode.GetNode("circle[@direction='" + "tip" + "']");
			// Only these two nodes survive the loop. Any other circle is removed, including a
			// further circle with the same direction.
			MSXML2.IXMLDOMNode lRootCircle = lEvaluationNode.GetNode("circle[@direction='" + "root" + "']");
			foreach(MSXML2.IXMLDOMNode iRemoveNode in lEvaluationNode.GetNodes("circle"))
			{
			// delete all! (except for tip or root)
				if ((iRemoveNode != lTipCircle) && (iRemoveNode != lRootCircle))
				{
					try
					{
						lEvaluationNode.removeChild(iRemoveNode);
					}
					catch (Exception)
					{

					}
					Result |= true;
				}
			}
			// delete all nodes with no direction attribute
			Result |= lEvaluationNode.DeleteNodes("circle[not(@direction)]");

			// return the result
			return Result;
		}


		/// <summary>
		/// Merge and remove doubled information about features.
		/// </summary>
		/// <param name="ADatastore">Datastore to clean up.</param>
		/// <returns>A value indicating whether the datastore was modified.</returns>
		/// <remarks>
		/// 2) add a single element each for profile, lead and pitch
		/// 3) organizer the feature in a sequence
		/// 3.1) scan for the highest scored feature of this row
		/// 3.2) save the feature in the sequence below
		/// 3.3) increment the score counter of the parent nodes of this feature 
		/// 4) scan for the most used (highest scored) task node
		/// 5) save all other nodes of this task node to the sequence above
		/// 6) scan for the most used (highest scored) tasks node
		/// 7) save all other nodes of this tasks node to the sequence above
		/// 8) delete all unused merged nodes
		/// </remarks>
		static public bool CompressToSingle(MSXML2.IXMLDOMDocument3 ADatastore)
		{
			// Only elements named profile, lead, pitch or axial_pitch are merged. Other children
			// of evaluation are left alone.
			bool Result = false;
			MSXML2.IXMLDOMNode lEvaluationNode = ADatastore.GetNode("gear_data_interface_format/evaluation");

			// 2)
			foreach (string iElementName in (new[] { "profile", "lead", "pitch", "axial_pitch" }))
			{
				var lElementList = lEvaluationNode.GetNodes(iElementName);
				int lElementCount = lElementList.Count;

				// Nothing to merge, so Result stays as it was.
				if (lElementCount == 0)
				{
					// chew another chewing gum
					continue;
				}

				// A lone element stays in place and its feature order is kept. Only its direction
				// attribute is dropped, so it looks like a merged element.
				if (lElementCount == 1)
				{
					// special single case
					// remove the direction attribut if any 
					if (lElementList[0].HasAttribute("direction"))
					{
						lElementList[0].DeleteAttribute("direction");
						Result = true;
					}

					// do not change the sequence it is allright
					continue;

				}

				// make a list of features of all nodes
				List<FeatureItem> lFeatureList = new List<FeatureItem>();
				// Gathers the distinct task type, feature type and feature name triples over all
				// elements, in first-seen order. That order becomes the feature order in the
				// merged element. ScoreFeature writes compress_score onto each source feature.
				foreach (MSXML2.IXMLDOMNode iElementNode in lElementList)
				{
					// get all tasks
					foreach (MSXML2.IXMLDOMNode iTaskNode in iElementNode.GetNodes("tasks/task"))
					{
						// A task without a type attribute is grouped under the empty type.
						string lTaskType = iTaskNode.GetAttributeValue("type", "");

						// scan features
						foreach (MSXML2.IXMLDOMNode iFeatureNode in iTaskNode.GetNodes("feature"))
						{
							// the _compress_score_ attribute will be created 
							ScoreFeature(iFeatureNode);

							// get all id values
							string lFeatureType = iFeatureNode.GetAttributeValue("type", "");
							// A feature is identified by its triple, not by its node. Equal
							// features in several elements give one list entry.
							string lFeatureName = iFeatureNode.GetAttributeValue("name", "");

							// add it to the list
							if (lFeatureList.Contains((item) => ((item.TaskType == lTaskType) && (item.FeatureType == lFeatureType) && (item.FeatureName == lFeatureName))) == false)
							{
								lFeatureList.Add(
									new FeatureItem
									{
										TaskType = lTaskType,
										FeatureType = lFeatureType,
										FeatureName = lFeatureName
									});
							}
						}
					}
				}

				// 3)
				// create an element for collecting all the data with this name
				// profile, pitch, lead, axial_pitch, etc
				MSXML2.IXMLDOMNode lNewElementNode = lEvaluationNode.AddElement(iElementName);

				// 3.1)
				// create a task node in the new element for collecting data
				MSXML2.IXMLDOMNode lNewTaskListNode = lNewElementNode.AddElement("tasks");

				// step by step work over all features from the list prebuild above
				// if the highest scored a feature is the first go and add that to the new element
				foreach (FeatureItem iFeatureListItem in lFeatureList)
				{
					// For each triple, this picks the matching feature with the highest
					// compress_score over all elements. The comparison is strict, so on a tie the
					// earliest element in the list wins.
					MSXML2.IXMLDOMNode lCurrentScoredNode =
						lElementList.GetHighestScoredNode((item) =>
							item.GetNode("tasks/task[@type='" + iFeatureListItem.TaskType + "']/feature[@type='" + iFeatureListItem.FeatureType + "' and @name='" + iFeatureListItem.FeatureName + "']"));

					// Null when no element holds this triple. In that case the triple adds nothing
					// and no scores change.
					if (lCurrentScoredNode != null)
					{
						// move the result into the compressed document

						// fast forward to the correct task node and check for the desired item
						MSXML2.IXMLDOMNode lTaskNode = lNewTaskListNode.GetNode("task[@type='" + iFeatureListItem.TaskType + "']")
							// if not existing create this task node
							?? lNewTaskListNode.AddElement("task").SetAttributeValue("type", iFeatureListItem.TaskType);

						// transfer the data (with removing the internal needed info that will be created again)
						lTaskNode.appendChild(lCurrentScoredNode.cloneNode(true)
							.DeleteAttribute("compress_score"));

						// new feature was added to the task node --> 
						// --> score +1 means feature count
						// --> score +1 means the top node of this feature --> the element
						MSXML2.IXMLDOMNode lElementNode = lCurrentScoredNode.parentNode;
						// The feature's parent is the source task node, and that node's parent is
						// the source tasks node. Each gains one point per winning feature. Steps 5
						// and 6 use these points to choose which source supplies the remaining
						// data.
						lElementNode.SetAttributeValue("compress_score", lElementNode.GetAttributeValue("compress_score", 0) + 1);
						MSXML2.IXMLDOMNode lLocalDatastoreNode = lElementNode.parentNode;
						lLocalDatastoreNode.SetAttributeValue("compress_score", lLocalDatastoreNode.GetAttributeValue("compress_score", 0) + 1);
					}
				}

				// 4)
				// the most important part is filled in everything after this should just add some more convenience

				// copy the missing task types from the highest scored node to the new element
				// --> all remaining items in this lists are part of a higher score
				// loop every one
				foreach (MSXML2.IXMLDOMNode TaskNode in lNewElementNode.GetNodes("tasks/task"))
				{
					// Each task type of the merged element takes its non-feature children from the
					// source task of that type with the most winning features.
					string azType = TaskNode.GetAttributeValue("type", "");

					// 5)
					// search for the highest scored node that contains this task type to clone the remaining items
					MSXML2.IXMLDOMNode RestSourceNode =
						lElementList.GetHighestScoredNode(
						(elementNode) => elementNode.GetNode("tasks/task[@type='" + azType + "']"));

					// Task nodes that won no feature have no score, read as 0. That still beats
					// the start value of -1, so some source is found whenever the type exists.
					if (RestSourceNode != null)
					{
						// porperty iteration to linear iteration
						foreach (MSXML2.IXMLDOMNode RestNode in RestSourceNode.GetNodes("*"))
						{
							// filter out the feature
							if (RestNode.GetNodeName() != "feature")
							{
								// clone it to the new element
								TaskNode.AddCloneChild(RestNode);
							}
						}
					}
				}

				// 6)
				// most important thing was added remining things are additional data

				// create a short list of tasks node for futher iteration
				MSXML2.IXMLDOMNode lHighestTasksNode =
					lElementList.GetHighestScoredNode(
						(elementNode) => elementNode.GetNode("tasks"));

				// found anything --> iterate
				if (lHighestTasksNode != null)
				{
					// 7)
					// add ranges if existing
					MSXML2.IXMLDOMNode lRangeNode = lHighestTasksNode.parentNode.GetNode("ranges");
					// The ranges, options and marks are all copied from the one source element
					// whose tasks node won most features. They are never mixed across elements. If
					// no element has a tasks node, none of them are copied.
					if (lRangeNode != null)
					{
						lNewElementNode.AddCloneChild(lRangeNode);
					}

					// 8)
					// add works mode
					MSXML2.IXMLDOMNode lWorksModeNode = lHighestTasksNode.parentNode.GetNode("options");
					if (lWorksModeNode != null)
					{
						lNewElementNode.AddCloneChild(lWorksModeNode);
					}

					// 9)
					// add marks
					MSXML2.IXMLDOMNode lMarksNode = lHighestTasksNode.parentNode.GetNode("marks");
					if (lMarksNode != null)
					{
						lNewElementNode.AddCloneChild(lMarksNode);
					}

				}

				// 10)

				// cleanup the merged data
				foreach (MSXML2.IXMLDOMNode iElementNode in lElementList)
				{
					// Every source element is removed, including those that contributed nothing.
					// Only the new merged element remains for this name.
					lEvaluationNode.removeChild(iElementNode);
				}

				// table has been changed changed
				Result = true;
			}
			// bye
			return Result;
		}

		/// <summary>
		/// Value type compared field by field in the duplicate check above. The fields hold raw
		/// attribute text, with missing attributes stored as empty strings.
		/// </summary>
		private struct FeatureItem
		{
			public string TaskType;
			public string FeatureType;
			public string FeatureName;
		}

		/// <summary>
		/// Score a feature node.
		/// </summary>
		/// <param name="AFeatureNode">Feature node to score.</param>
		static private void ScoreFeature(MSXML2.IXMLDOMNode AFeatureNode)
		{
			/* 
			   FEATURES that are NOT VALID make no difference
			   those with data a higher RANK
			   the nominal node makes a slightly higher RANK

			   Quality
				   node does not exist = +0
				   enabled attribute exist BUT no value = +1
				     (weak signal: some one put the rank attribut to this node
					  because either data or at least enabled status is required
					  but the node is empty)				  
				   value exist = +1
			   Tolerance
				   node does not exist = +0
				   enabled attribute exist BUT no value = +1
				   plain value exist = +1
				   upper value exist = +1
				   lower value exist = +1
			   Nominal
				   node does not exist = +0
				   enabled attribute exist BUT no value = +1
				   value exist = +1
			 */

			int lScore = 0;

			// Quality
			MSXML2.IXMLDOMNode lQualityNode = AFeatureNode.GetNode("quality");
			// The score ranges from 0 to 8. Example: quality with enabled and value gives 2,
			// tolerance with enabled, upper and lower but no plain gives 3, and nominal with
			// neither attribute gives 0, for a total of 5. An enabled attribute counts whatever
			// its value.
			if (lQualityNode.HasAttribute("enabled"))
			{
				++lScore;
			}
			// An empty value counts the same as a missing one.
			if (!string.IsNullOrEmpty(lQualityNode.GetAttributeValue("value", "")))
			{
				++lScore;
			}

			// Toleranz
			MSXML2.IXMLDOMNode lToleranceNode = AFeatureNode.GetNode("tolerance");
			if (lToleranceNode.HasAttribute("enabled"))
			{
				++lScore;
			}
			if (!string.IsNullOrEmpty(lToleranceNode.GetAttributeValue("plain", "")))
			{
				++lScore;
			}
			if (!string.IsNullOrEmpty(lToleranceNode.GetAttributeValue("upper", "")))
			{
				++lScore;
			}
			if (!string.IsNullOrEmpty(lToleranceNode.GetAttributeValue("lower", "")))
			{
				++lScore;
			}

			// Nominal
			MSXML2.IXMLDOMNode lNominalNode = AFeatureNode.GetNode("nominal");
			if (lNominalNode.HasAttribute("enabled"))
			{
				++lScore;
			}
			if (!string.IsNullOrEmpty(lNominalNode.GetAttributeValue("value", "")))
			{
				++lScore;
			}

			// generic high level gate
			AFeatureNode.SetAttributeValue("compress_score", lScore);
		}


		/// <summary>
		/// Return the node with with the most minor changes.
		/// </summary>
		/// <param name="ARootList">List of root nodes.</param>
		/// <param name="AExtactFunc">Function extracting the node to score from a root node.</param>
		/// <returns>Highest scored extracted node or null.</returns>
		/// <remarks>
		/// Use a extract function to transform the root node
		/// into a node to test the changes on. Nodes may be
		/// null.
		/// </remarks>
		static private MSXML2.IXMLDOMNode GetHighestScoredNode(this IEnumerable<MSXML2.IXMLDOMNode> ARootList, Func<MSXML2.IXMLDOMNode, MSXML2.IXMLDOMNode> AExtactFunc)
		{
			// worst situation is and that is OK
			int lHightestScore = -1;

			// no content? no problem - be friendly, return null
			MSXML2.IXMLDOMNode lHighestNode = null;

			// let's search for the node with the least changes
			foreach (MSXML2.IXMLDOMNode iNodeLoop in ARootList)
			{
				// process the extract function (normal ececution deffered to here)
				MSXML2.IXMLDOMNode lCheckNode = AExtactFunc.Invoke(iNodeLoop);

				// test for existence, if it not exists remain silent --> that is normal because AExtactFunc evaluation was deffered
				if (lCheckNode != null)
				{
					// read the score value
					int lCheckValue = lCheckNode.GetAttributeValue("compress_score", 0);

					// is the test node with the most work?
					if (lHightestScore < lCheckValue)
					{
						// yes it has been done a good work! - remember!
						lHightestScore = lCheckValue;
						// The start value of -1 lets a node without compress_score, read as 0,
						// still be chosen. The strict comparison keeps the first of equal scores.
						// The result is null when the list is empty or every extract returns null.
						lHighestNode = lCheckNode;
					}
				}
			}
			// send it back to main method
			return lHighestNode;
		}


	}
}
