/*
 * Builds the evaluation section of a new datastore from the evaluation and tolerances of an
 * old-format datastore. Object nodes are created first and then filled with the old ranges that
 * match them, because ranges are looked up by each new object's direction, link and node name.
 * After that, every active old task is added in updated form, and then the implicit tasks are
 * added. All task steps share the same old tolerances node and the QualityUpdater that was passed
 * in.
 */
using MSXML2;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Converter.Evaluation;

namespace Zenlelio.DortaRa.InvoluteNX.Converter
{
    /// <summary>
    /// Converts the old evaluation: its objects (from tasks, ranges and tolerances), each object's ranges, and the tasks by
    /// their updaters with the matching tolerances, the implicit tasks included.
    /// </summary>
    public class EvaluationConverter : BaseConverter
    {
        private readonly QualityUpdater _Quality;

        public EvaluationConverter(QualityUpdater AQualityUpdater, ILoggerNX ALogger) : base(ALogger)
        {
            _Quality = AQualityUpdater;
        }

        internal override bool DoConvert(IXMLDOMDocument AProDatastore, IXMLDOMDocument3 ANXDatastore)
        {
            // Both lookups use null-conditional calls, so a null document leads to the reported
            // error instead of an exception.
            var oldEvaluation = AProDatastore?.GetNode("/*/evaluation");
            var newEvaluation = ANXDatastore?.GetNode("/*/evaluation");
            if (oldEvaluation == null || newEvaluation == null)
                return Report("'evaluation'-Knoten nicht gefunden!", LoggerPriority.Error);
            // Read once and handed to object collection, task updating and implicit tasks alike.
            var oldTolerances = AProDatastore.GetNode("/*/tolerances");

            foreach (var objectNode in newEvaluation.CollectObjectNodes(oldEvaluation, oldTolerances))
            {
                // A missing direction or link attribute is matched as an empty string.
                var oldRanges = oldEvaluation.GetMatchingObjectNodes("ranges", objectNode.GetAttributeValue("direction", ""), objectNode.GetAttributeValue("link", ""), objectNode.GetNodeName());
                foreach (var ranges in oldRanges)
                    objectNode.GetNodeExt("ranges", true).AddRanges(ranges);
            }
            foreach (var oldTask in oldEvaluation.GetActiveNodes("tasks/task"))
                newEvaluation.AddUpdatedTasks(oldTask, oldTolerances, _Quality);
            // Implicit tasks come after the explicit ones and are derived from the old tasks node
            // as a whole.
            newEvaluation.AddImplicitTasks(oldEvaluation.GetNode("tasks"), oldTolerances, _Quality, new string[0]);
            return true;
        }
    }
}
