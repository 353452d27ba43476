/*
 * Converts one old diameter task into a new "calculate diameter" task under the object's tasks
 * node. UpdateTaskDiameter first builds the D, D_mean and D_x features and the Fr, R, fx and fc
 * variants. It then moves nominal and tolerance values down one slot when needed. Finally it
 * writes fitmode, nominal_diameter and correction options onto the options node beside the tasks
 * node. The old task's option names decide which of D_mean and D_x are kept. The nominal diameter
 * comes from D unless a positive, finite basic_data diameter is found, and a diameter from a
 * referenced collect-circle task wins over one from the tolerance node.
 */
using System.Collections.Generic;
using MSXML2;
using Zenlelio.DortaRa.InvoluteNX.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Converter.Evaluation
{
    class GalreriaCircleUpdater
    {
        /// <summary>
        /// Option names become fitmode values by replacing each space with an underscore, so
        /// "inscribed circle" becomes "inscribed_circle"; other characters stay, so "ISO-1101" is
        /// unchanged.
        /// </summary>
        static string UpdateFitmode(string AOldValue)
        {
            return AOldValue.Replace(' ', '_');
        }

        internal static void UpdateTaskDiameter(
            IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode,
            QualityUpdater AQualityUpdater = null)
        {
            //  <task type="calculate diameter">
            IXMLDOMNode taskNode = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, "calculate diameter");
            // When CreateTaskNode gives back null, nothing is written for this task, not even the
            // options.
            if (taskNode == null)
                return;

            //  <feature name="D">
            string oldName = "D";
            // An option/@rename attribute changes the names of the written features, while the
            // unrenamed "D" names are still passed alongside them.
            string newName = AOldTask.GetValue("option/@rename", oldName);
            IXMLDOMNode featureNode = EvaluationNodeHandler.CreateFeatureNode(taskNode, AToleranceNode, oldName, newName, null, AQualityUpdater);

            //  <feature name="D_mean">
            IXMLDOMNode meanFeatureNode = EvaluationNodeHandler.CreateMeanFeatureNode(taskNode, AToleranceNode, oldName + "_mean", newName, newName + "_mean", null, null, "average");

            //  <feature name="D_x">
            IXMLDOMNode prherFeatureNode = EvaluationNodeHandler.CreateMeanFeatureNode(taskNode, AToleranceNode, oldName + "_x", newName, newName + "_x", null, AQualityUpdater, "average");

            // The prefixed features follow the same rename: with rename "Dk", "FrD" is passed
            // together with "FrDk".
            EvaluationNodeHandler.CreateFeatureNode(taskNode, AToleranceNode, "Fr" + oldName, "Fr" + newName, null, AQualityUpdater);
            EvaluationNodeHandler.CreateFeatureNode(taskNode, AToleranceNode, "R" + oldName, "R" + newName, null, AQualityUpdater);
            EvaluationNodeHandler.CreateFeatureNode(taskNode, AToleranceNode, "fx" + oldName, "fx" + newName, null, AQualityUpdater);
            EvaluationNodeHandler.CreateFeatureNode(taskNode, AToleranceNode, "fc" + oldName, "fc" + newName, null, AQualityUpdater);

            //  <options>
            var fitmodeNames = AOldTask.GetStringValues("option[not(@name='correction_according_to_shape')]/@name");

            //  all <correction_according_to_shape>
            IXMLDOMNode correctionNode = AOldTask.GetOptionNode("correction_according_to_shape");

            // The fitmode, nominal_diameter and correction options all go onto the options node of
            // the tasks node's parent, not into the task itself.
            IXMLDOMNode optionsNode = AObjectTasksNode.GetParentNode().GetNodeExt("options");

            // If D_mean's tolerance has no upper attribute, values move down one slot: D_mean's go
            // to D, then D_x's go to D_mean. Swapping the two blocks would copy D_x's values on to
            // D as well.
            if (!meanFeatureNode.GetNode("tolerance").HasAttribute("upper"))
            {
                //  copy the values of the mean feature node to the generic diameter feature
                meanFeatureNode.TransferValue(featureNode, "nominal");
                meanFeatureNode.TransferValue(featureNode, "tolerance/@enabled");
                meanFeatureNode.TransferValue(featureNode, "tolerance/@upper");
                meanFeatureNode.TransferValue(featureNode, "tolerance/@lower");

                //  copy the values of the x feature node to the mean feature node
                prherFeatureNode.TransferValue(meanFeatureNode, "nominal");
                prherFeatureNode.TransferValue(meanFeatureNode, "tolerance/@enabled");
                prherFeatureNode.TransferValue(meanFeatureNode, "tolerance/@upper");
                prherFeatureNode.TransferValue(meanFeatureNode, "tolerance/@lower");
            }
            // The same shift is done for the nominal value alone when D_mean has no nominal value
            // attribute, again copying out of D_mean before overwriting it.
            if (!meanFeatureNode.GetNode("nominal").HasAttribute("value"))
            {
                meanFeatureNode.TransferValue(featureNode, "nominal/@value");
                prherFeatureNode.TransferValue(meanFeatureNode, "nominal/@value");
            }

            //  accept all option names different from correction_according_to_shape
            for (int i = 0; i < fitmodeNames.Count; i++)
            {
                string newValue = UpdateFitmode(fitmodeNames[i]);
                optionsNode.CreateOptionNode("fitmode", newValue);
                // Each fitmode removes the features it makes pointless. The parentNode checks stop
                // a second matching fitmode from removing a node that is already gone.
                switch (newValue)
                {
                    case "inscribed_circle":
                    case "circumscribed_circle":
                        if (meanFeatureNode.parentNode != null)
                            taskNode.removeChild(meanFeatureNode);
                        break;
                    case "distance_to_axis":
                        if (prherFeatureNode.parentNode != null)
                            taskNode.removeChild(prherFeatureNode);
                        break;
                    // Both standard-based fitmodes drop D_mean and D_x and mark D to grade only
                    // characteristic values.
                    case "ASME_Y14.5M":
                    case "ISO-1101":
                        if (meanFeatureNode.parentNode != null)
                            taskNode.removeChild(meanFeatureNode);
                        if (prherFeatureNode.parentNode != null)
                            taskNode.removeChild(prherFeatureNode);
                        featureNode.CreateOptionNode("grade_only_characteristic_values", true);
                        break;
                }
            }

            // The nominal starts as D's nominal value; each valid lookup below overwrites it, so
            // the last one that succeeds is used.
            string nominalValue = featureNode.GetValue("nominal/@value", "");
            string diameterRef = AToleranceNode.GetAttributeValue("reference_to", "");
            string ownerDocument = AOldTask.ownerDocument.GetValue($"//nominals/basic_data/diameter[@name='{diameterRef}']", "");
            double value;
            // A basic_data value is only taken if it parses as a finite number above zero, so "0",
            // "-3" or "abc" keep the earlier nominal.
            if (!string.IsNullOrWhiteSpace(ownerDocument) && double.TryParse(ownerDocument, out value) && value.IsDoubleFinite() && value > 0)
            {
                nominalValue = ownerDocument;
            }

            string referencedPath = AOldTask.GetValue("ref/@path", "");
            if (!string.IsNullOrWhiteSpace(referencedPath))
            {
                // The old path becomes an XPath over collect-circle tasks. "circle[@name='A']"
                // first turns into "circle[ref/@name='A']", then into "task[@type='collect
                // circle'][ref/@name='A']". If the replacements ran the other way round, the
                // inserted @type would also be rewritten.
                referencedPath = referencedPath.Replace("@", "ref/@");
                referencedPath = referencedPath.Replace("circle[", "task[@type='collect circle'][");
                IXMLDOMNode referencedTask = AOldTask.parentNode.GetNode(referencedPath);
                string reference_to = referencedTask.GetValue("ref/@reference_to", "");
                string value1 = AOldTask.ownerDocument.GetValue($"//nominals/basic_data/diameter[@name='{reference_to}']", "");
                double value2;
                if (!string.IsNullOrWhiteSpace(value1) && double.TryParse(value1, out value2) && value2.IsDoubleFinite() && value2 > 0)
                {
                    nominalValue = value1;
                }
            }

            // A blank nominal writes no nominal_diameter option and leaves the diameter out of the
            // correction below.
            if (!string.IsNullOrWhiteSpace(nominalValue))
            {
                optionsNode.CreateOptionNode("nominal_diameter", nominalValue);
            }
            if (correctionNode != null)
            {
                string option_correction_according_to_shape =
                    correctionNode.GetAttributeValue("pointindex", string.Empty);
                string option_correction_according_to_shape1 =
                    correctionNode.GetAttributeValue("mark", string.Empty);

                // The correction option always has mode; pointindex, mark and diameter are only
                // added when they are not blank.
                SortedList<string, object> corrections = new SortedList<string, object>
                {
                    { "mode", "according_to_shape" }
                };
                if (!string.IsNullOrWhiteSpace(option_correction_according_to_shape))
                {
                    corrections.Add("pointindex", option_correction_according_to_shape);
                }
                if (!string.IsNullOrWhiteSpace(option_correction_according_to_shape1))
                {
                    corrections.Add("mark", option_correction_according_to_shape1);
                }
                if (!string.IsNullOrWhiteSpace(nominalValue))
                {
                    corrections.Add("diameter", nominalValue);
                }
                optionsNode.CreateOptionNode("correction", corrections);
            }
        }
    };
}
