/*
 * Converts old-style transverse-section tasks into new-style tasks and object options. The
 * form-deviation and tolerance-overrun converters create a main feature plus helper max/min
 * features; form deviations also gets a mean feature. A helper that lacks a tolerance upper bound
 * or a nominal value takes them from the main feature. UpdateTaskOffset creates no task and only
 * writes options on the object's options node. UpdateCalculateDeviations runs the shared
 * deviations conversion first and adds a nominal point deviations task only when the old task has
 * that option.
 */
using System;
using System.Collections.Generic;
using MSXML2;
using Zenlelio.DortaRa.InvoluteNX.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Converter.Evaluation
{
    /// <summary>
    /// iox xml converter 2022 // helper class // quality node updater // transverse segment
    /// </summary>
    internal class GalreriaTransverseSectionUpdater
    {
        #region form_deviations
        /// <summary>
        /// Updates the task form deviations.
        /// </summary>
        internal static void UpdateTaskFormDeviations(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode, QualityUpdater AQualityUpdater = null)
        {
            // No further nodes are created when CreateTaskNode returns null.
            IXMLDOMNode vNewTaskNode = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, "calculate form_deviations");

            if (vNewTaskNode == null)
            {
                return;
            }

            string vNewName = "Rff";
            // The rename applies only to the Rff feature; ff always keeps its own name.
            string vOldName = AOldTask.GetValue("option/@rename", vNewName);

            // lNode receives the ff feature, which supplies default nominal and tolerance values
            // to the helper features.
            IXMLDOMNode lNode;

            // ff
            lNode = EvaluationNodeHandler.CreateFeatureNode(vNewTaskNode, AToleranceNode, "ff", "ff", AQualityUpdater: AQualityUpdater);

            // Rff
            EvaluationNodeHandler.CreateFeatureNode(vNewTaskNode, AToleranceNode, vNewName, vOldName, AQualityUpdater: AQualityUpdater);

            // helper feature nodes
            List<IXMLDOMNode> lHelperNodes = new List<IXMLDOMNode>();

            // The max and min helpers are looked up under their own names and may find no
            // tolerance of their own.
            lHelperNodes.Add(EvaluationNodeHandler.CreateFeatureNode(vNewTaskNode, AToleranceNode, "ff_max", "ff_max", AQualityUpdater: AQualityUpdater));
            lHelperNodes.Add(EvaluationNodeHandler.CreateFeatureNode(vNewTaskNode, AToleranceNode, "ff_min", "ff_min", AQualityUpdater: AQualityUpdater));

            // The mean helper averages the ff feature under the name ff_mean, and is created
            // without options or quality updater.
            lHelperNodes.Add(EvaluationNodeHandler.CreateMeanFeatureNode(vNewTaskNode, AToleranceNode,
                       AFeatureType: "ff_mean", AFeatureName: "ff"
                       , AMeanName: "ff_mean", AOptions: null, AQualityUpdater: null, AMode: "average"));

            foreach (IXMLDOMNode lHelperNode in lHelperNodes)
            {
                // When a helper has no tolerance upper bound, its nominal element and its
                // tolerance enabled, upper and lower values are copied from ff.
                if (
                    !lHelperNode.GetNode("tolerance").HasAttribute("upper"))
                {
                    lHelperNode.TransferValue(lNode, "nominal");
                    lHelperNode.TransferValue(lNode, "tolerance/@enabled");
                    lHelperNode.TransferValue(lNode, "tolerance/@upper");
                    lHelperNode.TransferValue(lNode, "tolerance/@lower");
                }

                // This check runs after the block above, so a helper that kept its own tolerance
                // can still take just the nominal value from ff.
                if (!lHelperNode.GetNode("nominal").HasAttribute("value"))
                {
                    lHelperNode.TransferValue(lNode, "nominal/@value");
                }
            }
        }
        #endregion

        #region tolerance_overrun
        /// <summary>
        /// Updates the task tolerance overrun.
        /// </summary>
        internal static void UpdateTaskToleranceOverrun(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode, QualityUpdater AQualityUpdater = null)
        {
            IXMLDOMNode vNewTaskNode = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, "calculate tolerance-overrun");

            if (vNewTaskNode == null) { return; }

            // The rename applies to k itself, so helpers copy from the feature looked up under the
            // old name.
            string vNewName = "k";
            string vOldName = AOldTask.GetValue("option/@rename", vNewName);

            IXMLDOMNode lNode;
            // k
            lNode = EvaluationNodeHandler.CreateFeatureNode(vNewTaskNode, AToleranceNode, vNewName, vOldName, AQualityUpdater: AQualityUpdater);

            // helper feature nodes
            List<IXMLDOMNode> lHelperNodes = new List<IXMLDOMNode>();

            // Only max and min helpers are made here; there is no mean helper, unlike in form
            // deviations.
            lHelperNodes.Add(EvaluationNodeHandler.CreateFeatureNode(vNewTaskNode, AToleranceNode, "k_max", "k_max", AQualityUpdater: AQualityUpdater));
            lHelperNodes.Add(EvaluationNodeHandler.CreateFeatureNode(vNewTaskNode, AToleranceNode, "k_min", "k_min", AQualityUpdater: AQualityUpdater));

            // Same fallback as in form deviations: tolerance and nominal first, then the nominal
            // value alone if it is still missing.
            foreach (IXMLDOMNode lHelperNode in lHelperNodes)
            {
                if (!lHelperNode.GetNode("tolerance").HasAttribute("upper"))
                {
                    lHelperNode.TransferValue(lNode, "nominal");
                    lHelperNode.TransferValue(lNode, "tolerance/@enabled");
                    lHelperNode.TransferValue(lNode, "tolerance/@upper");
                    lHelperNode.TransferValue(lNode, "tolerance/@lower");
                }

                if (!lHelperNode.GetNode("nominal").HasAttribute("value"))
                {
                    lHelperNode.TransferValue(lNode, "nominal/@value");
                }
            }
        }
        #endregion

        #region offset
        /// <summary>
        /// Updates the task offset.
        /// </summary>
        internal static void UpdateTaskOffset(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode, QualityUpdater AQualityUpdater = null)
        {
            // No task node is created for an offset task; both results are object-level options.
            var options = AObjectTasksNode.GetParentNode().GetNodeExt("options", true);

            string basePath = AOldTask.GetValue("ref/@base_path", "");
            // A blank or missing ref/@base_path writes no bestfit option.
            if (!string.IsNullOrWhiteSpace(basePath))
                options.CreateOptionNode("bestfit", basePath);

            // A "numberwise" option maps to tooth_pairing "group"; without it, no pairing option
            // is written.
            if(AOldTask.GetNode("option[@name='numberwise']") != null)
                options.CreateOptionNode("tooth_pairing", "group");
        }
        #endregion

        #region nominal_point_deviations
        /// <summary>
        /// Converts <b>calculate deviations</b> to
        /// <b>calculate deviations</b> and
        /// <b>nominal_point_deviations</b>.
        /// </summary>
        /// <param name="AObjectTasksNode">The object tasks node.</param>
        /// <param name="AOldTask">The old task to be updated.</param>
        /// <param name="AToleranceNode">The tolerance node to be used.</param>
        /// <param name="AQualityUpdater">The tolerance updater.</param>
        internal static void UpdateCalculateDeviations(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode, QualityUpdater AQualityUpdater = null)
        {
            // The shared deviations conversion always runs, even when the nominal task below is
            // skipped.
            GalreriaSharedUpdater.UpdateCalculateDeviations(AObjectTasksNode, AOldTask, AToleranceNode, AQualityUpdater);

            // Only old tasks carrying the "nominal deviations" option get the extra task.
            if (!EvaluationUpdateHelper.HasOption(AOldTask, "nominal deviations"))
            {
                return;
            }

            IXMLDOMNode vNewTaskNode = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, "calculate nominal_point_deviations");
            if (vNewTaskNode == null)
            {
                return;
            }

            EvaluationNodeHandler.CreateFeatureNode(vNewTaskNode, AToleranceNode, "nominal_deviation", "nominal_deviation", AQualityUpdater: AQualityUpdater);
        }
        #endregion

        #region calculate_radial_offsets
        /// <summary>
        /// Updates the task calculate radial offsets.
        /// </summary>
        internal static void UpdateTaskCalculateCuttervalleyDeviations(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode, QualityUpdater AQualityUpdater = null)
        {
            // The old task becomes a "calculate segment_radial_offsets" task.
            IXMLDOMNode vNewTaskNode = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, "calculate segment_radial_offsets");
            if (vNewTaskNode == null)
            {
                return;
            }

            // The boundary diameter is read with a NaN default, so the option is written only when
            // the attribute is present and numeric.
            double lBoundaryDiameter = AOldTask.GetValue("ref/@boundary_diameter", double.NaN);
            if (!double.IsNaN(lBoundaryDiameter))
            {
                vNewTaskNode.CreateOptionNode("boundary_diameter", lBoundaryDiameter);
            }


            // Features are added only for the calculate options present; with neither option, the
            // task has no features.
            if (AOldTask.GetNode("option[@calculate='fx']") != null)
            {
                EvaluationNodeHandler.CreateFeatureNode(vNewTaskNode, AToleranceNode, "fx", "fx", AQualityUpdater: AQualityUpdater);
            }
            if (AOldTask.GetNode("option[@calculate='rho']") != null)
            {
                EvaluationNodeHandler.CreateFeatureNode(vNewTaskNode, AToleranceNode, "rho", "rho", AQualityUpdater: AQualityUpdater);
            }
        }
        #endregion
    }
}
