/*
 * Converts an old gauge task into up to four new tasks: effective tooth thickness Sv, effective
 * gap thickness Ev, gauge axis fe/ft, and bearing curve. It also writes the shared fit options and
 * a main regression range. UpdateGaugeComplete is the entry point: it goes on only when the old
 * task's option/@link equals the link attribute of the tasks node's parent. It then runs the four
 * task updaters and UpdateGaugeOptions in a fixed order. Each task updater stops by itself when
 * CreateTaskNode gives back null. Options and ranges are written next to the tasks node rather
 * than into any task.
 */
using MSXML2;
using Zenlelio.DortaRa.InvoluteNX.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Converter.Evaluation
{
    class GalreriaGaugeUpdater
    {
        internal static void UpdateGaugeComplete(
            IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode,
            QualityUpdater AQualityUpdater = null)
        {
            string oldValue = AOldTask.GetValue("option/@link", "");
            string newValue = AObjectTasksNode.GetParentNode().GetAttributeValue("link", "");
            // Both values default to "", so an old task without a link option matches a parent
            // without a link attribute.
            if (oldValue != newValue)
                return;

            // These four updaters do not check the link themselves; calling one directly converts
            // the task whatever the link says.
            UpdateTaskToothThicknessEffective(AObjectTasksNode, AOldTask, AToleranceNode, AQualityUpdater);
            UpdateTaskGapThicknessEffective(AObjectTasksNode, AOldTask, AToleranceNode, AQualityUpdater);
            UpdateTaskGaugeAxis(AObjectTasksNode, AOldTask, AToleranceNode, AQualityUpdater);
            UpdateTaskBearingCurve(AObjectTasksNode, AOldTask, AToleranceNode, AQualityUpdater);
            UpdateGaugeOptions(AObjectTasksNode, AOldTask, AToleranceNode, AQualityUpdater);
        }

        internal static void UpdateTaskToothThicknessEffective(
            IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode,
            QualityUpdater AQualityUpdater = null)
        {
            //  <task type="calculate tooth_thickness_effective">
            IXMLDOMNode taskNode = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, "calculate tooth_thickness_effective");
            if (taskNode == null)
                return;

            //  <feature name="Sv">
            EvaluationNodeHandler.CreateFeatureNode(taskNode, AToleranceNode, "Sv", "Sv", null, AQualityUpdater);

            string deviation_direction = EvaluationUpdateHelper.ConvertDeviationDirection(AOldTask, TDeviationDirection.Transverse);
            // The XPath takes the first ref that has a diameter attribute. deviation_direction is
            // always written, but diameter only when that value is not blank.
            string dia = AOldTask.GetValue("ref[@diameter]/@diameter", "");
            taskNode.CreateOptionNode("deviation_direction", deviation_direction);
            if (!string.IsNullOrWhiteSpace(dia))
            {
                taskNode.CreateOptionNode("diameter", dia);
            }
        }

        internal static void UpdateTaskGapThicknessEffective(
            IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode,
            QualityUpdater AQualityUpdater = null)
        {
            //  <task type="calculate gap_thickness_effective">
            IXMLDOMNode taskNode = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, "calculate gap_thickness_effective");
            if (taskNode == null)
                return;

            //  <feature name="Ev">
            EvaluationNodeHandler.CreateFeatureNode(taskNode, AToleranceNode, "Ev", "Ev", null, AQualityUpdater);

            string deviation_direction = EvaluationUpdateHelper.ConvertDeviationDirection(AOldTask, TDeviationDirection.Transverse);
            taskNode.CreateOptionNode("deviation_direction", deviation_direction);
            // Works like the tooth-thickness case: first ref carrying a diameter, and a blank
            // value writes no diameter option.
            string dia = AOldTask.GetValue("ref[@diameter]/@diameter", "");
            if (!string.IsNullOrWhiteSpace(dia))
            {
                taskNode.CreateOptionNode("diameter", dia);
            }
        }

        internal static void UpdateTaskGaugeAxis(
            IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode,
            QualityUpdater AQualityUpdater = null)
        {
            // "no position" drops the gauge axis task entirely, while "axis position" keeps it
            // with fe only. These match the fitting values no_position_axis and no_axis written in
            // UpdateGaugeOptions.
            if (EvaluationUpdateHelper.HasOption(AOldTask, "no position"))
                return;

            //  <task type="calculate gauge_axis">
            IXMLDOMNode taskNode = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, "calculate gauge_axis");
            if (taskNode == null)
                return;

            //  <feature name="fe">, <feature name="ft">
            EvaluationNodeHandler.CreateFeatureNode(taskNode, AToleranceNode, "fe", "fe", null, AQualityUpdater);
            if (!EvaluationUpdateHelper.HasOption(AOldTask, "axis position"))
            {
                EvaluationNodeHandler.CreateFeatureNode(taskNode, AToleranceNode, "ft", "ft", null, AQualityUpdater);
            }
        }

        internal static void UpdateTaskBearingCurve(
            IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode _, QualityUpdater AQualityUpdater = null)
        {
            //  <task type="calculate bearing_curve">
            IXMLDOMNode taskNode = EvaluationNodeHandler.CreateTaskNode(AObjectTasksNode, AOldTask, "calculate bearing_curve");
            if (taskNode == null)
                return;

            string deviation_direction = EvaluationUpdateHelper.ConvertDeviationDirection(AOldTask, TDeviationDirection.Transverse);
            taskNode.CreateOptionNode("deviation_direction", deviation_direction);
        }

        internal static void UpdateGaugeOptions(
            IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode _, QualityUpdater AQualityUpdater = null)
        {
            // The link check is repeated so this method is also guarded when it is called on its
            // own.
            string oldValue = AOldTask.GetValue("option/@link", "");
            string newValue = AObjectTasksNode.GetParentNode().GetAttributeValue("link", "");
            if (oldValue != newValue)
                return;

            // Later checks overwrite earlier ones, so the priority from highest to lowest is L1,
            // gauss, minimum, contact, then a type containing "gauge". For example, options
            // "condition contact" plus "condition minimum" give "minimum_zone", and no match with
            // a plain type gives "gauss".
            string condition = "gauss";
            if (AOldTask.GetAttributeValue("type", "").Contains("gauge"))
                condition = "circumscribe";
            if (EvaluationUpdateHelper.HasOption(AOldTask, "condition contact"))
                condition = "circumscribe";
            if (EvaluationUpdateHelper.HasOption(AOldTask, "condition minimum"))
                condition = "minimum_zone";
            if (EvaluationUpdateHelper.HasOption(AOldTask, "condition gauss"))
                condition = "gauss";
            if (EvaluationUpdateHelper.HasOption(AOldTask, "condition L1"))
                condition = "L1";

            //  <ranges activation>
            NamedInterval svRange = new NamedInterval(
                "da", AOldTask.GetValue("ref/@da", double.NaN),
                "df", AOldTask.GetValue("ref/@df", double.NaN));
            NamedInterval evRange = new NamedInterval(
                "zu", AOldTask.GetValue("ref/@zu", double.NaN),
                "zo", AOldTask.GetValue("ref/@zo", double.NaN));

            //  <options>
            string fitting = "entire";
            if (EvaluationUpdateHelper.HasOption(AOldTask, "axis position"))
                fitting = "no_axis";
            // "no position" is checked last, so it wins over "axis position" when both are
            // present.
            if (EvaluationUpdateHelper.HasOption(AOldTask, "no position"))
                fitting = "no_position_axis";

            IXMLDOMNode optionsNode = AObjectTasksNode.GetParentNode().GetNodeExt("options");
            optionsNode.CreateOptionNode("condition", condition);
            optionsNode.CreateOptionNode("fitting", fitting);

            //  <range name="main" specific="base">
            IXMLDOMElement rangeNode = optionsNode.GetParentNode().GetNodeExt("ranges").AddElement("range");
            rangeNode.SetAttributeValue("name", "main");
            rangeNode.SetAttributeValue("specific", "base");
            {
                //  <regression da=… df=… />
                IXMLDOMElement regressionNode = rangeNode.AddElement("regression");
                // Defaults used when the interval reports NaN: da 0 to df 20000, and zu -20000 to
                // zo 20000.
                if (svRange.IsNaN)
                {
                    svRange.Start = 0.0;
                    svRange.End = 20000.0;
                }
                regressionNode.SetAttributeValue(svRange.StartName, svRange.Start);
                regressionNode.SetAttributeValue(svRange.EndName, svRange.End);
                if (evRange.IsNaN)
                {
                    evRange.Start = -20000.0;
                    evRange.End = 20000.0;
                }
                regressionNode.SetAttributeValue(evRange.StartName, evRange.Start);
                regressionNode.SetAttributeValue(evRange.EndName, evRange.End);
            }
        }
    }
}
