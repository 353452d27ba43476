using System;
using MSXML2;
using Zenlelio.DortaRa.InvoluteNX.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Converter.Evaluation
{
    /// <summary>
    /// iox xml converter 2022 // helper class // quality node updater // transverse segment
    /// </summary>
    internal class GalreriaTransverseSegmentUpdater
    {
        #region calculate_radial_offsets
        /// <summary>
        /// Updates the task calculate radial offsets.
        /// </summary>
        internal static void UpdateTaskCalculateCuttervalleyDeviations(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode, QualityUpdater AQualityUpdater = null)
        {
            IXMLDOMNode vNewTaskNode = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, "calculate radial_offset");
            if (vNewTaskNode == null)
            {
                return;
            }

            // A feature is added only when an old option requests it through its calculate
            // attribute. If neither is present, the new task gets no features.
            if (AOldTask.GetNode("option[@calculate='fx']") != null)
            {
                EvaluationNodeHandler.CreateFeatureNode(vNewTaskNode, AToleranceNode, "fx", "fx", AQualityUpdater: AQualityUpdater);
            }
            if (AOldTask.GetNode("option[@calculate='rho']") != null)
            {
                EvaluationNodeHandler.CreateFeatureNode(vNewTaskNode, AToleranceNode, "rho", "rho", AQualityUpdater: AQualityUpdater);
            }

            // NaN is the fallback, so the boundary_diameter option is written only when the ref
            // attribute yields a number.
            double lBoundaryDiameter = AOldTask.GetValue("ref/@boundary_diameter", double.NaN);
            if (!double.IsNaN(lBoundaryDiameter))
            {
                vNewTaskNode.CreateOptionNode("boundary_diameter", lBoundaryDiameter);
            }

            UpdateSingleSectionInfo(AObjectTasksNode, AOldTask, AToleranceNode, AQualityUpdater);
        }
        #endregion

        #region calculate single transverse section
        /// <summary>
        /// Single transverse section info; no longer converts anything.
        /// </summary>
        /// <param name="AObjectTasksNode">The calculation node.</param>
        /// <param name="AOldTask">The old task to be converted.</param>
        /// <param name="AToleranceNode">The tolerance node to use.</param>
        internal static void UpdateSingleSectionInfo(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode, QualityUpdater AQualityUpdater = null)
        {
        }
        #endregion

    }
}
