using System;
using MSXML2;
using Zenlelio.DortaRa.InvoluteNX.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Converter.Evaluation
{
    /// <summary>
    /// xml converter 2022 // helper class // quality node updater // single_flank_composites
    /// </summary>
    internal class GalreriaSingleFlankCompositeUpdater
    {
        #region collect single_flank_composites
        /// <summary>
        /// Updates the task collect single flank composites in XML task format. Used to convert old task style to new task syle datablocks.
        /// </summary>
        /// <param name="AObjectTasksNode">The calculation node.</param>
        /// <param name="AOldTask">The old task to be converted.</param>
        /// <param name="AToleranceNode">The tolerance node to use.</param>
        internal static void UpdateCollectSFCObject(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode, QualityUpdater AQualityUpdater = null)
        {
            IXMLDOMNode vNewTaskNode = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, "collect single_flank_composites");
            // A null node means no new task was created, and this old task is skipped without
            // converting anything.
            if (vNewTaskNode == null)
            {
                return;
            }

            // "*" matches every element child of the old task, so each one is cloned unchanged
            // into the new task in document order.
            foreach (IXMLDOMNode oldNode in AOldTask.selectNodes("*"))
            {
                vNewTaskNode.AddCloneChild(oldNode);
            }

        }
        #endregion

        #region single_flank_composite_test
        /// <summary>
        /// Updates the task composite test in XML task format. Used to convert old task style to new task syle datablocks.
        /// </summary>
        /// <param name="AObjectTasksNode">The calculation node.</param>
        /// <param name="AOldTask">The old task to be converted.</param>
        /// <param name="AToleranceNode">The tolerance node to use.</param>
        internal static void UpdateSFCTask(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode, QualityUpdater AQualityUpdater)
        {
            IXMLDOMNode vNewTaskNode = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, "calculate single_flank_composite_test");
            if (vNewTaskNode == null)
            {
                return;
            }


            string name;

            // Fi
            name = "Fi";
            // The five features are created in a fixed order: Fi, fi, fl, fk, fis. The same name
            // is passed for both name arguments.
            EvaluationNodeHandler.CreateFeatureNode(vNewTaskNode, AToleranceNode, name, name, AQualityUpdater: AQualityUpdater);

            // fi
            name = "fi";
            EvaluationNodeHandler.CreateFeatureNode(vNewTaskNode, AToleranceNode, name, name, AQualityUpdater: AQualityUpdater);

            // fl
            name = "fl";
            EvaluationNodeHandler.CreateFeatureNode(vNewTaskNode, AToleranceNode, name, name, AQualityUpdater: AQualityUpdater);

            // fk
            name = "fk";
            EvaluationNodeHandler.CreateFeatureNode(vNewTaskNode, AToleranceNode, name, name, AQualityUpdater: AQualityUpdater);

            // fis
            name = "fis";
            EvaluationNodeHandler.CreateFeatureNode(vNewTaskNode, AToleranceNode, name, name, AQualityUpdater: AQualityUpdater);

            // The options node is looked up on the parent of the tasks node, one level above the
            // new task, so diameter options end up outside the task.
            var options = AObjectTasksNode.GetParentNode().GetNodeExt("options", true);

            foreach (IXMLDOMNode vOrgOption in AOldTask.selectNodes("option"))
            {
                // The match is exact and case-sensitive. An option without a name attribute
                // compares as "" and stays with the task.
                if (vOrgOption.GetAttributeValue("name", "") == "diameter") // diameter
                    options.AddCloneChild(vOrgOption);
                else
                    vNewTaskNode.AddCloneChild(vOrgOption);
            }
        }
        #endregion

        #region waviness
        /// <summary>
        /// Updates the task waviness in XML task format. Used to convert old task style to new task syle datablocks.
        /// </summary>
        /// <param name="AObjectTasksNode">The calculation node.</param>
        /// <param name="AOldTask">The old task to be converted.</param>
        /// <param name="AToleranceNode">The tolerance node to use.</param>
        internal static void UpdateWavinessTask(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode, QualityUpdater AQualityUpdater)
        {
            IXMLDOMNode vNewTaskNode = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, "calculate waviness");
            if (vNewTaskNode == null)
            {
                return;
            }

            // Only option and feature children are copied, in document order. Any other child
            // element of the old task is dropped.
            foreach(IXMLDOMNode oldNode in AOldTask.selectNodes("option|feature"))
            {
                vNewTaskNode.AddCloneChild(oldNode);
            }
        }
        #endregion

    }
}
