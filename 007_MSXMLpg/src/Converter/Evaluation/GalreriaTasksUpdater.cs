/*
 * Migrates evaluation tasks from an old evaluation document into a new MSXML evaluation. An old
 * task's "type" attribute, together with the node name of a target object, selects an entry in the
 * EvaluationTasks table, and that entry's updater delegate writes into the object's "tasks" node.
 * AddUpdatedTasks converts one old task. AddMeanTasks converts a list of old tasks and then adds
 * whichever of the average, mean and variation tasks none of them carried. AddImplicitTasks runs
 * selected table entries on every object of their type without any single old task. For each
 * target, GetMatchingToleranceNodes chooses old tolerance nodes, and the updater runs once per
 * tolerance, or once with a null tolerance when none match.
 */
using MSXML2;
using System.Linq;
using System.Collections.Generic;
using Zenlelio.DortaRa.InvoluteNX.Common;


namespace Zenlelio.DortaRa.InvoluteNX.Converter.Evaluation
{
    /// <summary>
    /// Being static and non-nested is what allows the methods below to be declared as extension
    /// methods on IXMLDOMNode; the task table is the only state and is only read here.
    /// </summary>
    static class GalreriaTasksUpdater
    {
        /// <summary>
        /// Each entry pairs a task type (compared with an old task's "type" attribute) with the
        /// node name of the object it applies to, an updater delegate and a boolean flag. One task
        /// type can appear for several object types with different updaters: "calculate deviations"
        /// has five entries, where transverse_section and transverse_segment use
        /// GalreriaTransverseSectionUpdater.UpdateCalculateDeviations and profile, lead and
        /// section_composite_flank use the shared one. Lookups that take the first match depend on
        /// entry order when a type and object type pair occurs more than once.
        /// </summary>
        internal static readonly TaskDefinition[] EvaluationTasks = new[]
        {
            new TaskDefinition("calculate extreme deviation","profile", GalreriaSharedUpdater.UpdateTaskDummy, false), //dummy Task
            new TaskDefinition("calculate extreme deviation","lead", GalreriaSharedUpdater.UpdateTaskDummy, false), //dummy Task
            new TaskDefinition("calculate measuring_points", "gear", GalreriaSharedUpdater.UpdateTaskDummy, false), //dummy Task
            new TaskDefinition("calculate nominal_point_deviations", "transverse_section",  GalreriaSharedUpdater.UpdateTaskDummy, false), //dummy Task
            new TaskDefinition("calculate k-chart-overrun","transverse_section", GalreriaTransverseSectionUpdater.UpdateTaskToleranceOverrun, false),
            new TaskDefinition("calculate tolerance-overrun","transverse_section", GalreriaTransverseSectionUpdater.UpdateTaskToleranceOverrun, false),
            new TaskDefinition("calculate deviations", "transverse_section", GalreriaTransverseSectionUpdater.UpdateCalculateDeviations, false),
            new TaskDefinition("define filter","transverse_section", GalreriaSharedUpdater.UpdateDefineFilter, false),
            new TaskDefinition("sort measuring points","transverse_section", GalreriaSharedUpdater.UpdateSortMeasuringPoints, false),
            new TaskDefinition("eliminate outliers","transverse_section", GalreriaSharedUpdater.UpdateEliminateOutliers, false),
            new TaskDefinition("calculate form_deviations", "transverse_section", GalreriaTransverseSectionUpdater.UpdateTaskFormDeviations, true),
            new TaskDefinition("calculate offset", "transverse_section", GalreriaTransverseSectionUpdater.UpdateTaskOffset, false),
            new TaskDefinition("transform measuring_points", "transverse_section", GalreriaSharedUpdater.UpdateTransformMeasuringPoints, false),
            new TaskDefinition("calculate bestfit", "transverse_section", new UpdateTask(GalreriaSharedUpdater.UpdateTaskCalculateRotorBestfit), false),
            new TaskDefinition("calculate axis_point", "transverse_section", GalreriaSharedUpdater.UpdateTaskCalculateRotorAxis, false),
            new TaskDefinition("calculate cuttervalley_deviations","transverse_section", GalreriaTransverseSectionUpdater.UpdateTaskCalculateCuttervalleyDeviations, false),
            new TaskDefinition("calculate deviations", "transverse_segment", GalreriaTransverseSectionUpdater.UpdateCalculateDeviations, false),
            new TaskDefinition("define filter","transverse_segment", GalreriaSharedUpdater.UpdateDefineFilter, false),
            new TaskDefinition("sort measuring points","transverse_segment", GalreriaSharedUpdater.UpdateSortMeasuringPoints, false),
            new TaskDefinition("eliminate outliers","transverse_segment", GalreriaSharedUpdater.UpdateEliminateOutliers, false),
            new TaskDefinition("calculate form_deviations", "transverse_segment", GalreriaTransverseSectionUpdater.UpdateTaskFormDeviations, true),
            new TaskDefinition("calculate offset", "transverse_segment", GalreriaTransverseSectionUpdater.UpdateTaskOffset, false),
            new TaskDefinition("transform measuring_points", "transverse_segment", GalreriaSharedUpdater.UpdateTransformMeasuringPoints, false),
            new TaskDefinition("calculate single_section_info","transverse_segment",GalreriaTransverseSegmentUpdater.UpdateSingleSectionInfo,false),
            new TaskDefinition("calculate bestfit", "transverse_segment", new UpdateTask(GalreriaSharedUpdater.UpdateTaskCalculateRotorBestfit), false),
            new TaskDefinition("calculate k-chart-overrun", "transverse_segment", GalreriaTransverseSectionUpdater.UpdateTaskToleranceOverrun, true),
            new TaskDefinition("calculate deviations", "profile", GalreriaSharedUpdater.UpdateCalculateDeviations, false),
            new TaskDefinition("define fit_compatibility","profile", GalreriaSharedUpdater.UpdateDefineFitCompatibility, false),
            new TaskDefinition("define filter","profile", GalreriaSharedUpdater.UpdateDefineFilter, false),
            new TaskDefinition("sort measuring points","profile", GalreriaSharedUpdater.UpdateSortMeasuringPoints, false),
            new TaskDefinition("eliminate outliers","profile", GalreriaSharedUpdater.UpdateEliminateOutliers, false),
            new TaskDefinition("profile aoi", "profile", GalreriaProfileUpdater.UpdateProfileAOI, false),
            new TaskDefinition("calculate Falpha", "profile", GalreriaProfileUpdater.UpdateTaskFalpha, false),
            new TaskDefinition("calculate signedFalpha", "profile", GalreriaProfileUpdater.UpdateTaskSignedFalpha, false),
            new TaskDefinition("calculate ffalpha", "profile", GalreriaProfileUpdater.UpdateTaskffalpha, true),
            new TaskDefinition("calculate fHalpha", "profile", GalreriaProfileUpdater.UpdateTaskfHalpha, true),
            new TaskDefinition("calculate Calpha", "profile", GalreriaProfileUpdater.UpdateTaskCalpha, true),
            new TaskDefinition("calculate relief", "profile", GalreriaSharedUpdater.UpdateTaskRelief, true),
            new TaskDefinition("calculate fullness", "profile", GalreriaSharedUpdater.UpdateTaskFullness, false),
            new TaskDefinition("calculate hollow", "profile", GalreriaSharedUpdater.UpdateTaskHollow, false),
            new TaskDefinition("calculate profile_hump", "profile", GalreriaProfileUpdater.UpdateTaskProfileHump, false),
            new TaskDefinition("calculate H1alpha", "profile", GalreriaProfileUpdater.UpdateTaskH1alpha, false),
            new TaskDefinition("calculate kchart_overrun", "profile", GalreriaSharedUpdater.UpdateTaskKChart, true),
            new TaskDefinition("transform measuring_points", "profile", GalreriaSharedUpdater.UpdateTransformMeasuringPoints, false),
            new TaskDefinition("calculate bestfit", "profile", new UpdateTask(GalreriaSharedUpdater.UpdateTaskCalculateRotorBestfit), false),
            new TaskDefinition("calculate offset", "profile", GalreriaTransverseSectionUpdater.UpdateTaskOffset, false),
            new TaskDefinition("calculate waviness", "profile", GalreriaSingleFlankCompositeUpdater.UpdateWavinessTask, false),
            new TaskDefinition("calculate dynamic_zone_deviation", "profile", GalreriaProfileUpdater.UpdateDynamicZoneEvaluation, false),
            new TaskDefinition("calculate deviations", "lead", GalreriaSharedUpdater.UpdateCalculateDeviations, false),
            new TaskDefinition("define fit_compatibility", "lead", GalreriaSharedUpdater.UpdateDefineFitCompatibility, false),
            new TaskDefinition("define filter", "lead", GalreriaSharedUpdater.UpdateDefineFilter, false),
            new TaskDefinition("sort measuring points", "lead", GalreriaSharedUpdater.UpdateSortMeasuringPoints, false),
            new TaskDefinition("eliminate outliers", "lead", GalreriaSharedUpdater.UpdateEliminateOutliers, false),
            new TaskDefinition("lead aoi", "lead", GalreriaLeadUpdater.UpdateLeadAOI, false),
            new TaskDefinition("calculate Fbeta", "lead", GalreriaLeadUpdater.UpdateTaskFbeta, false),
            new TaskDefinition("calculate ffbeta", "lead", GalreriaLeadUpdater.UpdateTaskffbeta, true),
            new TaskDefinition("calculate fHbeta", "lead", GalreriaLeadUpdater.UpdateTaskfHbeta, false),
            new TaskDefinition("calculate Cbeta", "lead", GalreriaLeadUpdater.UpdateTaskCbeta, true),
            new TaskDefinition("calculate relief", "lead", GalreriaSharedUpdater.UpdateTaskRelief, true),
            new TaskDefinition("calculate fullness", "lead", GalreriaSharedUpdater.UpdateTaskFullness, false),
            new TaskDefinition("calculate hollow", "lead", GalreriaSharedUpdater.UpdateTaskHollow, false),
            new TaskDefinition("calculate kchart_overrun", "lead", GalreriaSharedUpdater.UpdateTaskKChart, true),
            new TaskDefinition("transform measuring_points", "lead", GalreriaSharedUpdater.UpdateTransformMeasuringPoints, false),
            new TaskDefinition("calculate fpz", "lead", GalreriaLeadUpdater.UpdateTaskfpz, false),
            new TaskDefinition("calculate FpzN", "lead", GalreriaLeadUpdater.UpdateTaskFpzN, false),
            new TaskDefinition("calculate waviness", "lead", GalreriaSingleFlankCompositeUpdater.UpdateWavinessTask, false),
            new TaskDefinition("evaluate pitch", "pitch", GalreriaPitchUpdater.UpdateTaskPitch, true),
            new TaskDefinition("calculate base_pitch_variation", "pitch", GalreriaPitchUpdater.UpdateTaskBasePitchVariation, false),
            new TaskDefinition("transform measuring_points", "pitch", GalreriaSharedUpdater.UpdateTransformMeasuringPoints, false),
            new TaskDefinition("evaluate pitch", "axial_pitch", GalreriaPitchUpdater.UpdateTaskAxialPitch, true),
            new TaskDefinition("transform measuring_points", "axial_pitch", GalreriaSharedUpdater.UpdateTransformMeasuringPoints, false),
            new TaskDefinition("calculate tooth_thickness", "pitch_pair", GalreriaPitchPairUpdater.UpdateTaskToothThickness,false),
            new TaskDefinition("calculate gap_thickness", "pitch_pair", GalreriaPitchPairUpdater.UpdateTaskGapThickness, false),
            new TaskDefinition("calculate runout", "pitch_pair", GalreriaPitchPairUpdater.UpdateTaskRunout, true),
            new TaskDefinition("calculate measurement_over_ball_single", "pitch_pair", GalreriaPitchPairUpdater.UpdateTaskSingleBall, false),
            new TaskDefinition("calculate measurement_over_ball_double", "pitch_pair", GalreriaPitchPairUpdater.UpdateTaskDoubleBall, false),
            new TaskDefinition("calculate measurement_over_pins_double", "pitch_pair", GalreriaPitchPairUpdater.UpdateTaskDoublePin, false),
            new TaskDefinition("calculate base_tangent_length", "pitch_pair", GalreriaPitchPairUpdater.UpdateTaskBaseTangentLength, false),
            new TaskDefinition("transform measuring_points", "pitch_pair", GalreriaSharedUpdater.UpdateTransformMeasuringPoints,false),
            new TaskDefinition("calculate tooth_thickness", "axial_pitch_pair", GalreriaPitchPairUpdater.UpdateTaskToothThickness,false),
            new TaskDefinition("calculate tooth_thickness", "axial_pitch_pair", GalreriaPitchPairUpdater.UpdateTaskToothThickness,false),
            new TaskDefinition("calculate gap_thickness", "axial_pitch_pair", GalreriaPitchPairUpdater.UpdateTaskGapThickness, false),
            new TaskDefinition("calculate measurement_over_ball_single", "axial_pitch_pair", GalreriaPitchPairUpdater.UpdateTaskSingleBall, false),
            new TaskDefinition("calculate base_tangent_length", "axial_pitch_pair",GalreriaPitchPairUpdater.UpdateTaskBaseTangentLength,false),
            new TaskDefinition("calculate three_wire_measurement", "axial_pitch_pair", GalreriaGearUpdater.UpdateTaskThreeWireMeasurement,false),
            new TaskDefinition("transform measuring_points", "axial_pitch_pair", GalreriaSharedUpdater.UpdateTransformMeasuringPoints,false),
            new TaskDefinition("calculate circle", "circle", GalreriaCircleUpdater.UpdateTaskDiameter, true),
            new TaskDefinition("transform measuring_points", "circle", GalreriaSharedUpdater.UpdateTransformMeasuringPoints,false),
            new TaskDefinition("transform measuring_points", "cylinder", GalreriaSharedUpdater.UpdateTransformMeasuringPoints,false),
            new TaskDefinition("define pitch pairs", "gear", GalreriaGearUpdater.UpdateDefinePitchPairs, true),
            new TaskDefinition("define circle pairs", "gear", GalreriaGearUpdater.UpdateDefineCirclePairs, true),
            new TaskDefinition("calculate average_values", "gear", GalreriaMeanUpdater.UpdateTaskAverages, false),
            new TaskDefinition("calculate mean_values", "gear", GalreriaMeanUpdater.UpdateTaskMidranges, false),
            new TaskDefinition("calculate variation_values", "gear", GalreriaMeanUpdater.UpdateTaskVariations, false),
            new TaskDefinition("calculate runout_axis", "gear", GalreriaPitchPairUpdater.UpdateCalculateRunoutAxis, false),
            new TaskDefinition("calculate cuttervalley_parameter","gear", GalreriaGearUpdater.UpdateCalculateCuttervalley, false),
            new TaskDefinition("calculate variation_allowance", "gear", GalreriaGearUpdater.UpdateTaskVariationAllowance, false),
            new TaskDefinition("calculate conicity", "gear", GalreriaGearUpdater.UpdateTaskConicity, true),
            new TaskDefinition("calculate conicity_slope", "gear", GalreriaGearUpdater.UpdateTaskConicitySlope, true),
            new TaskDefinition("calculate meanCaPlusmeanCalpha", "gear", GalreriaGearUpdater.UpdateTaskMeanCaPlusMeanCalpha, false),
            new TaskDefinition("calculate gauge", "gear", GalreriaGearUpdater.UpdateCollectGauge, false),
            new TaskDefinition("calculate side_fit", "gear", GalreriaGearUpdater.UpdateCollectGauge, false),
            new TaskDefinition("collect axialpitch", "gear", GalreriaGearUpdater.UpdateCollectAxialPitch, false),
            new TaskDefinition("collect circle", "gear", GalreriaGearUpdater.UpdateCollectCircle, false),
            new TaskDefinition("collect flanks", "gear", GalreriaGearUpdater.UpdateCollectFlanks, false),
            new TaskDefinition("collect pitch", "gear", GalreriaGearUpdater.UpdateCollectPitch, false),
            new TaskDefinition("collect transverse_section", "gear", GalreriaGearUpdater.UpdateCollectTransverseSection, false),
            new TaskDefinition("collect average_object", "gear", GalreriaGearUpdater.UpdateCollectAverageObject, false),
            new TaskDefinition("calculate range_of_setting", "gear", GalreriaGearUpdater.UpdateCalculateRangeOfSetting, true),
            new TaskDefinition("calculate lead_twist", "gear", GalreriaGearUpdater.UpdateCalculateLeadTwist, false),
            new TaskDefinition("calculate profile_twist", "gear", GalreriaGearUpdater.UpdateCalculateProfileTwist, false),
            new TaskDefinition("calculate axial runout", "gear", GalreriaGearUpdater.UpdateGenerateAxialRunoutHelix, false),
            new TaskDefinition("calculate measurement_parameter", "gear", GalreriaGearUpdater.UpdateMeasurementParameter, false),
            new TaskDefinition("post_collect single_flank_composites", "gear", GalreriaSingleFlankCompositeUpdater.UpdateCollectSFCObject, false),
            new TaskDefinition("collect section_composite_flanks", "gear", GalreriaFlankUpdater.UpdateCollectSectionFlankObject, false),
            new TaskDefinition("calculate single_flank_composite_test", "single_flank_composite", GalreriaSingleFlankCompositeUpdater.UpdateSFCTask, false),
            new TaskDefinition("calculate waviness", "single_flank_composite", GalreriaSingleFlankCompositeUpdater.UpdateWavinessTask, false),
            new TaskDefinition("define pitch pairs", "rotor", GalreriaGearUpdater.UpdateDefinePitchPairs, true),
            new TaskDefinition("define circle pairs", "rotor", GalreriaGearUpdater.UpdateDefineCirclePairs, false),
            new TaskDefinition("calculate average_values", "rotor", GalreriaMeanUpdater.UpdateTaskAverages, false),
            new TaskDefinition("calculate mean_values", "rotor", GalreriaMeanUpdater.UpdateTaskMidranges, false),
            new TaskDefinition("calculate variation_values", "rotor", GalreriaMeanUpdater.UpdateTaskVariations, false),
            new TaskDefinition("calculate runout_axis", "rotor", GalreriaPitchPairUpdater.UpdateCalculateRunoutAxis, false),
            new TaskDefinition("calculate conicity", "rotor", GalreriaGearUpdater.UpdateTaskConicity, true),
            new TaskDefinition("calculate conicity_slope", "rotor", GalreriaGearUpdater.UpdateTaskConicitySlope, true),
            new TaskDefinition("calculate meanCaPlusmeanCalpha", "rotor", GalreriaGearUpdater.UpdateTaskMeanCaPlusMeanCalpha, false),
            new TaskDefinition("collect axialpitch", "rotor", GalreriaGearUpdater.UpdateCollectAxialPitch, false),
            new TaskDefinition("collect circle", "rotor", GalreriaGearUpdater.UpdateCollectCircle, false),
            new TaskDefinition("collect pitch", "rotor", GalreriaGearUpdater.UpdateCollectPitch, false),
            new TaskDefinition("collect transverse_section", "rotor", GalreriaGearUpdater.UpdateCollectTransverseSection, false),
            new TaskDefinition("collect single gap", "rotor", GalreriaGearUpdater.UpdateCollectSingleGap, false),
            new TaskDefinition("calculate range_of_setting", "rotor", GalreriaGearUpdater.UpdateCalculateRangeOfSetting, true),
            new TaskDefinition("calculate single_section_info", "rotor",GalreriaGearUpdater.UpdateCollectTransverseSegment, false),
            new TaskDefinition("calculate axial runout", "rotor", GalreriaGearUpdater.UpdateGenerateAxialRunoutHelix, false),
            new TaskDefinition("calculate measurement_parameter", "rotor", GalreriaGearUpdater.UpdateMeasurementParameter, false),
            new TaskDefinition("define pitch pairs", "worm", GalreriaGearUpdater.UpdateDefinePitchPairs, true),
            new TaskDefinition("define circle pairs", "worm", GalreriaGearUpdater.UpdateDefineCirclePairs, true),
            new TaskDefinition("calculate average_values", "worm", GalreriaMeanUpdater.UpdateTaskAverages, false),
            new TaskDefinition("calculate mean_values", "worm", GalreriaMeanUpdater.UpdateTaskMidranges, false),
            new TaskDefinition("calculate variation_values", "worm", GalreriaMeanUpdater.UpdateTaskVariations, false),
            new TaskDefinition("calculate runout_axis", "worm", GalreriaPitchPairUpdater.UpdateCalculateRunoutAxis, false),
            new TaskDefinition("calculate conicity", "worm", GalreriaGearUpdater.UpdateTaskConicity, true),
            new TaskDefinition("calculate conicity_slope", "worm", GalreriaGearUpdater.UpdateTaskConicitySlope, true),
            new TaskDefinition("calculate meanCaPlusmeanCalpha", "worm", GalreriaGearUpdater.UpdateTaskMeanCaPlusMeanCalpha, false),
            new TaskDefinition("collect axialpitch", "worm", GalreriaGearUpdater.UpdateCollectAxialPitch, false),
            new TaskDefinition("collect circle", "worm", GalreriaGearUpdater.UpdateCollectCircle, false),
            new TaskDefinition("collect pitch", "worm", GalreriaGearUpdater.UpdateCollectPitch, false),
            new TaskDefinition("collect transverse_section", "worm", GalreriaGearUpdater.UpdateCollectTransverseSection, false),
            new TaskDefinition("calculate range_of_setting", "worm", GalreriaGearUpdater.UpdateCalculateRangeOfSetting, false),
            new TaskDefinition("calculate axial runout", "worm", GalreriaGearUpdater.UpdateGenerateAxialRunoutHelix, false),
            new TaskDefinition("define pitch pairs", "linear_spline", GalreriaGearUpdater.UpdateDefinePitchPairs, true),
            new TaskDefinition("define circle pairs", "linear_spline", GalreriaGearUpdater.UpdateDefineCirclePairs, true),
            new TaskDefinition("calculate runout_axis", "linear_spline", GalreriaPitchPairUpdater.UpdateCalculateRunoutAxis, false),
            new TaskDefinition("calculate average_values", "linear_spline", GalreriaMeanUpdater.UpdateTaskAverages, false),
            new TaskDefinition("calculate mean_values", "linear_spline", GalreriaMeanUpdater.UpdateTaskMidranges, false),
            new TaskDefinition("calculate variation_values", "linear_spline", GalreriaMeanUpdater.UpdateTaskVariations, false),
            new TaskDefinition("calculate conicity", "linear_spline", GalreriaGearUpdater.UpdateTaskConicity, true),
            new TaskDefinition("calculate conicity_slope", "linear_spline", GalreriaGearUpdater.UpdateTaskConicitySlope, true),
            new TaskDefinition("calculate meanCaPlusmeanCalpha", "linear_spline", GalreriaGearUpdater.UpdateTaskMeanCaPlusMeanCalpha, false),
            new TaskDefinition("calculate range_of_setting", "linear_spline", GalreriaGearUpdater.UpdateCalculateRangeOfSetting, true),
            new TaskDefinition("calculate deviations", "section_composite_flank", GalreriaSharedUpdater.UpdateCalculateDeviations, false),
            new TaskDefinition("calculate intersections", "section_composite_flank", GalreriaFlankUpdater.UpdateIntersections, true),
            new TaskDefinition("calculate waviness", "section_composite_flank", GalreriaFlankUpdater.UpdateWaviness, true),
            new TaskDefinition("calculate Fsigma", "section_composite_flank", GalreriaFlankUpdater.UpdateCalculateFsigma, true),
            new TaskDefinition("calculate ffsigma", "section_composite_flank", GalreriaFlankUpdater.UpdateCalculateFlankFormDeviations, true),
            new TaskDefinition("define filter", "section_composite_flank", GalreriaSharedUpdater.UpdateDefineFilter, false),
            new TaskDefinition("sort measuring points", "section_composite_flank", GalreriaSharedUpdater.UpdateSortMeasuringPoints, false),
            new TaskDefinition("eliminate outliers", "section_composite_flank", GalreriaSharedUpdater.UpdateEliminateOutliers, false),
            new TaskDefinition("profile aoi", "section_composite_flank", GalreriaFlankUpdater.UpdateProfileAOI, false),
            new TaskDefinition("lead aoi", "section_composite_flank", GalreriaFlankUpdater.UpdateLeadAOI, false),
            new TaskDefinition("section_composite_flank aoi", "section_composite_flank", GalreriaFlankUpdater.UpdateSectionAOI, false),
            new TaskDefinition("calculate gauge", "gauge", GalreriaGaugeUpdater.UpdateGaugeComplete,false),
            new TaskDefinition("calculate side_fit", "gauge", GalreriaGaugeUpdater.UpdateGaugeOptions,false),
            new TaskDefinition("determine gear nominals", "master_gear", GalreriaOperationsUpdater.UpdateMasterGear,false),
            new TaskDefinition("calculate axial runout", "helix", GalreriaHelixUpdater.UpdateTaskAxialRunout, false),
            new TaskDefinition("transform measuring_points", "helix", GalreriaSharedUpdater.UpdateTransformMeasuringPoints, false),
            new TaskDefinition("define filter", "helix", GalreriaSharedUpdater.UpdateDefineFilter, false),
            new TaskDefinition("sort measuring points", "helix", GalreriaSharedUpdater.UpdateSortMeasuringPoints, false),
            new TaskDefinition("eliminate outliers", "helix", GalreriaSharedUpdater.UpdateEliminateOutliers, false),
            new TaskDefinition("helix aoi","helix", GalreriaLeadUpdater.UpdateLeadAOI, false),
            new TaskDefinition("calculate Fhelix", "helix", GalreriaHelixUpdater.UpdateTaskFhelix, false),
            new TaskDefinition("calculate ffhelix", "helix", GalreriaHelixUpdater.UpdateTaskffhelix, true),
            new TaskDefinition("calculate Chelix","helix", GalreriaHelixUpdater.UpdateTaskChelix, true),
            new TaskDefinition("calculate fHhelix","helix", GalreriaHelixUpdater.UpdateTaskfHhelix, false),
            new TaskDefinition("calculate diameter", "helix", GalreriaHelixUpdater.UpdateTaskDiameter, true),
            new TaskDefinition("calculate pairing", "main", GalreriaOperationsUpdater.UpdateTaskCalculatePairing, false),
            new TaskDefinition("calculate pairing","transverse_section_pair",GalreriaOperationsUpdater.UpdateTransverseSectionPairing,false)
        };
        /// <summary>
        /// Resolves the definition from the old task itself. AddUpdatedTasks calls this once per
        /// target object and tolerance.
        /// </summary>
        private static void AddTask(this MSXML2.IXMLDOMNode AObjectNode, MSXML2.IXMLDOMNode AOldTask, MSXML2.IXMLDOMNode AToleranceNode, QualityUpdater AQualityUpdater)
        { // single step for use in foreach
            
            // The object's node name is the object type key, so the same old task type on a lead
            // node and on a profile node selects different entries and updaters.
            string object_type = AObjectNode.GetNodeName();
            // FirstOrDefault keeps only the first entry matching both the old task's type and this
            // object type, so a later entry with the same pair is never run from here.
            TaskDefinition ntask = GetEvaluationTasks(AOldTask, object_type).FirstOrDefault();
            // An entry with no updater delegate produces nothing for this object.
            if (ntask.TaskUpdater == null)
                return;

            // The updater receives the object's "tasks" child from GetNodeExt, the single old task
            // node, the tolerance (null when none matched) and the quality updater. The other
            // overload passes the old tasks container in the second position instead.
            ntask.TaskUpdater(AObjectNode.GetNodeExt("tasks", true), AOldTask, AToleranceNode, AQualityUpdater);
        }
        /// <summary>
        /// Same call as the overload above, but the caller already holds the definition, so no
        /// lookup by node name is done. The second updater argument is the whole old tasks node
        /// rather than one old task. AddImplicitTasks and AddMeanTasks use this overload because no
        /// single old task drives their calls.
        /// </summary>
        private static void AddTask(this MSXML2.IXMLDOMNode AObjectNode, TaskDefinition ATask, MSXML2.IXMLDOMNode AOldTasksNode, MSXML2.IXMLDOMNode AToleranceNode, QualityUpdater AQualityUpdater)
        { // single step for use in foreach
            // As above, an entry without an updater delegate is skipped silently.
            if (ATask.TaskUpdater == null)
                return;

            ATask.TaskUpdater(AObjectNode.GetNodeExt("tasks", true), AOldTasksNode, AToleranceNode, AQualityUpdater);
        }

        /// <summary>
        /// Runs table entries flagged IsImplicit against every object of their object type in the
        /// new evaluation, passing the old tasks node and any matching old tolerances. Two calls
        /// with the same ASpecialTypes and opposite AIncludeOnly values together cover each
        /// implicit entry exactly once, because the two selections are disjoint.
        /// </summary>
        internal static void AddImplicitTasks(this MSXML2.IXMLDOMNode ANewEvaluation, MSXML2.IXMLDOMNode AOldTasksNode, MSXML2.IXMLDOMNode AOldTolerances, QualityUpdater AQualityUpdater, IEnumerable<string> ASpecialTypes, bool AIncludeOnly = false)
        {
            // The XOR switches on AIncludeOnly. With false, !false is true and true ^
            // Contains(type) keeps implicit entries whose type is not in ASpecialTypes; with true,
            // false ^ Contains(type) keeps only those whose type is in it. Example: ASpecialTypes
            // = {"calculate runout"} with the default false runs every implicit entry except the
            // pitch_pair runout one, and true runs only that one. ASpecialTypes is only consulted
            // for implicit entries because && short-circuits.
            foreach (var task in EvaluationTasks.Where(t => t.IsImplicit && (!AIncludeOnly ^ ASpecialTypes.Contains(t.TaskType))))
            { // add to all evaluation objects of correct type
                // GetObjects with a TaskDefinition searches the whole evaluation with the "*" ref
                // path, so every node named like the entry's object type becomes a target.
                foreach (var targetobject in ANewEvaluation.GetObjects(task))
                { // find matching tolerances for object
                    // No old task is passed here, so the link comes from the object's own
                    // attribute. The task types whose tolerance search reads the link from an old
                    // task have no implicit entries in the table.
                    var matchingtolerances = AOldTolerances.GetMatchingToleranceNodes(task, targetobject);

                    // With no matching tolerance the updater still runs once, with a null
                    // tolerance node, so objects without tolerances are not left out.
                    if (matchingtolerances.IsNullOrEmpty())
                    {
                        targetobject.AddTask(task, AOldTasksNode, null, AQualityUpdater);
                        continue;
                    }

                    // One updater call per tolerance: an object that matches three tolerance nodes
                    // has the updater run three times, each time with a different tolerance.
                    foreach (var tolerance in matchingtolerances)
                    {
                        targetobject.AddTask(task, AOldTasksNode, tolerance, AQualityUpdater);
                    }
                }
            }
        }

        /// <summary>
        /// Converts a single old task. Every object the old task refers to in the new evaluation
        /// receives the task through the definition for that object's node name. The updater runs
        /// once per matching old tolerance, or once with none.
        /// </summary>
        internal static IList<MSXML2.IXMLDOMNode> AddUpdatedTasks(this MSXML2.IXMLDOMNode ANewEvaluation, MSXML2.IXMLDOMNode AOldTask, MSXML2.IXMLDOMNode AOldTolerances, QualityUpdater AQualityUpdater)
        {
            var addedNodes = new List<MSXML2.IXMLDOMNode>();

            // Targets come from the old task's ref paths, widened or replaced per task type inside
            // GetObjects. They are gathered across every object type that the task type is defined
            // for.
            foreach (var targetobject in ANewEvaluation.GetObjects(AOldTask))
            { // find all objects in evaluation that are relevant for tasks
                // The definition is looked up again for each object because one old task can reach
                // objects of different types. For example, an old "calculate conicity" task has
                // gear, rotor, worm and linear_spline entries.
                TaskDefinition ntask = GetEvaluationTasks(AOldTask, targetobject.GetNodeName()).FirstOrDefault();

                // find matching tolerances for object
                var matchingtolerances = AOldTolerances.GetMatchingToleranceNodes(ntask, targetobject, AOldTask);

                // As in AddImplicitTasks, an object without tolerances still gets one updater call
                // with a null tolerance.
                if (matchingtolerances.IsNullOrEmpty())
                {
                    // This AddTask overload repeats the lookup from the old task and the object's
                    // node name. The ntask found above therefore only steers the tolerance search.
                    AddTask(targetobject, AOldTask, null, AQualityUpdater);
                    continue;
                }

                // Each matching tolerance produces its own updater call for the same object and
                // old task.
                foreach (var tolerance in matchingtolerances)
                {
                    AddTask(targetobject, AOldTask, tolerance, AQualityUpdater);
                }
            }
            // After all targets are handled, the old task's updateID attribute is set to 1. This
            // happens whether or not any target object was found.
            AOldTask.SetAttributeValue("updateID", 1);
            return addedNodes;
        }

        /// <summary>
        /// Converts a list of old tasks one by one through AddUpdatedTasks. Then, for each of
        /// "calculate average_values", "calculate mean_values" and "calculate variation_values"
        /// that none of the old tasks carried, it runs that type's table entries on every matching
        /// object.
        /// </summary>
        internal static IList<MSXML2.IXMLDOMNode> AddMeanTasks(this MSXML2.IXMLDOMNode ANewEvaluation, IList<MSXML2.IXMLDOMNode> AOldTasks, MSXML2.IXMLDOMNode AOldTasksNode, MSXML2.IXMLDOMNode AOldTolerances, QualityUpdater AQualityUpdater)
        {
            var addedNodes = new List<MSXML2.IXMLDOMNode>();

            // Starts with the three mean task types. Each one seen among the old tasks is removed,
            // so whatever remains after the loop is the set still to be created.
            var allowedtasks = new List<string> { "calculate average_values", "calculate mean_values", "calculate variation_values" };
            foreach (var task in AOldTasks)
            {
                var tasktype = task.GetAttributeValue("type", "");

                // A second old task of an already removed type fails Contains, so repeated types
                // among the old tasks do no harm.
                if (allowedtasks.Contains(tasktype))
                {
                    allowedtasks.Remove(tasktype);
                }

                // Every old task is converted here, not only the three mean types; the check above
                // only records which of those were present.
                addedNodes.AddRange(ANewEvaluation.AddUpdatedTasks(task, AOldTolerances, AQualityUpdater));
            }

            // Example: old tasks typed "calculate mean_values" and "calculate runout" leave
            // average_values and variation_values in the list. Each of those then runs its gear,
            // rotor, worm and linear_spline entries.
            foreach (var type in allowedtasks)
            {
                foreach (var task in EvaluationTasks.Where(t => t.TaskType == type))
                {
                    // Each entry reaches every object of its object type anywhere in the new
                    // evaluation, with no ref path filtering.
                    foreach (var targetobject in ANewEvaluation.GetObjects(task))
                    {
                        var matchingtolerances = AOldTolerances.GetMatchingToleranceNodes(task, targetobject);

                        // The tolerance passed on is the node that GetNode finds for "gear" under
                        // the old tolerances, whatever the target's object type. The updater is
                        // called exactly once per object here, not once per tolerance.
                        var task_node = AOldTolerances.GetNode("gear");

                        // The second overload is used, passing the old tasks container, since no
                        // old task of this type exists to pass.
                        targetobject.AddTask(task, AOldTasksNode, task_node, AQualityUpdater);
                    }
                }
            }

            return addedNodes;
        }

        /// <summary>
        /// Finds old tolerance nodes for a new object. It starts from the object's node name and
        /// its direction and link attributes, lets some task types redirect the search to another
        /// object type or to wildcard values, and then queries the old tolerances. When the first
        /// query finds nothing, it retries with direction "all". AOldTask is optional and is read
        /// only by two of the cases below.
        /// </summary>
        private static IList<MSXML2.IXMLDOMNode> GetMatchingToleranceNodes(this MSXML2.IXMLDOMNode AOldTolerances, TaskDefinition ATask, MSXML2.IXMLDOMNode ANewObjectNode, MSXML2.IXMLDOMNode AOldTask = null)
        {
            var nobjecttype = ANewObjectNode.GetNodeName();
            // Missing direction or link attributes become empty strings. This matters below,
            // because an empty direction suppresses the "all" retry.
            var direction = ANewObjectNode.GetAttributeValue("direction", "");
            var link = ANewObjectNode.GetAttributeValue("link", "");

            // Listed task types search tolerances under a different object type or with wildcards;
            // types not listed keep the object's own values. For example, conicity runs on gear,
            // rotor, worm or linear_spline objects but takes lead tolerances with direction "all"
            // and any link.
            switch (ATask.TaskType)
            {
                case "calculate conicity":
                case "calculate conicity_slope":
                    nobjecttype = "lead";
                    direction = "all";
                    link = "*";
                    break;
                // meanCaPlusmeanCalpha takes profile tolerances of any direction and link,
                // whichever object it runs on.
                case "calculate meanCaPlusmeanCalpha":
                    nobjecttype = "profile";
                    direction = "*";
                    link = "*";
                    break;
                // Only the link is widened; the object type and direction stay those of the target
                // object.
                case "calculate variation_allowance":
                    link = "*";
                    break;
                // This object type value has the form of an XPath step with a predicate, meaning
                // any element that has an RHalpha or RHbeta child. It is handed as given to
                // ConvertToOldPOType and GetMatchingObjectNodes. The two twist cases below follow
                // the same form with their own child names.
                case "calculate range_of_setting":
                    nobjecttype = "*[RHalpha or RHbeta]";
                    direction = "*";
                    link = "*";
                    break;
                case "calculate profile_twist":
                    nobjecttype = "*[RHalpha_top or RHalpha_bottom]";
                    direction = "*";
                    link = "*";
                    break;
                case "calculate lead_twist":
                    nobjecttype = "*[RHbeta_tip or RHbeta_root]";
                    direction = "*";
                    link = "*";
                    break;
                // For three-wire measurement and axial runout, the link is taken from the old
                // task, with "*" given to GetLinkFromTask as the fallback. The empty direction
                // means the "all" retry never happens. AOldTask is only supplied by
                // AddUpdatedTasks.
                case "calculate three_wire_measurement":
                    nobjecttype = "gear";
                    link = AOldTask.GetLinkFromTask("*");
                    direction = "";
                    break;
                case "calculate axial runout":
                    nobjecttype = "gear";
                    link = AOldTask.GetLinkFromTask("*");
                    direction = "";
                    break;
                // Pairing tasks, which run on main or transverse_section_pair objects, search
                // transverse_section tolerances with an empty link and the object's own direction.
                case "calculate pairing":
                    nobjecttype = "transverse_section";
                    link = "";
                    break;
            }

            // The query below uses this converted name, so the overridden values and wildcard
            // patterns above also pass through ConvertToOldPOType.
            var oldobjecttype = EvaluationUpdateHelper.ConvertToOldPOType(nobjecttype);

            // Transverse section tolerances are matched with any direction, overriding whatever
            // direction was set above. This test uses the converted name, while the
            // transverse_segment test below uses the unconverted one.
            if (oldobjecttype == "transverse_section")
            {
                direction = "*";
            }
            // Transverse segment objects match tolerances with any link.
            if (nobjecttype == "transverse_segment")
            {
                link = "*";
            }

            // The object name is always a wildcard, so node names never narrow the match.
            var object_name = "*";

            var matchingtolerances = EvaluationNodeHandler.GetMatchingObjectNodes(AOldTolerances, oldobjecttype, direction, link, object_name);

            // Fallback example: a lead object with direction "left" and only lead tolerances of
            // direction "all" finds nothing on the first query and the "all" tolerances on the
            // second. An empty or whitespace direction skips the retry. When the first query
            // already used "all", the retry repeats it unchanged.
            if (matchingtolerances.Count <= 0 && !string.IsNullOrWhiteSpace(direction))
            {
                matchingtolerances = EvaluationNodeHandler.GetMatchingObjectNodes(AOldTolerances, oldobjecttype, "all", link, object_name);
            }

            // An empty result makes AddImplicitTasks and AddUpdatedTasks call the updater once
            // with a null tolerance.
            return matchingtolerances;
        }

        /// <summary>
        /// Collects the new evaluation's objects that an old task applies to. For each table entry
        /// of the task's type, nodes of that entry's object type are looked up under each of the
        /// old task's ref paths, with some task types replacing or adding paths first.
        /// </summary>
        private static IEnumerable<MSXML2.IXMLDOMNode> GetObjects(this MSXML2.IXMLDOMNode ANewEvaluation, MSXML2.IXMLDOMNode AOldTask)
        {
            var newtaskobjects = new List<MSXML2.IXMLDOMNode>();

            foreach (var ntask in GetEvaluationTasks(AOldTask))
            {
                // An entry without an object type has no node name to search for, so it
                // contributes nothing.
                if (ntask.ObjectType == null)
                    continue;

                // The ref paths are fetched again for every entry before the switch below may
                // Clear or Add to them, so one entry's changes are not carried into the next.
                var refpath = AOldTask.GetRefPaths();

                switch (ntask.TaskType)
                {
                    // These task types ignore the old task's refs and search the whole evaluation
                    // with "*".
                    case "collect average_object":
                    case "calculate axial runout":
                    case "collect axialpitch":
                    case "collect single gap":
                    case "collect circle":
                    case "collect pitch":
                    case "calculate cuttervalley_deviations":
                    case "calculate single_section_info":
                    case "calculate runout_axis":
                    case "calculate pairing":
                        refpath.Clear();
                        refpath.Add("*");
                        break;
                    // Range of setting and the twist tasks keep the old refs and also search under
                    // "gear|worm|rotor", unless the refs already contain "*". Example:
                    // range_of_setting has four entries, so refs {r} become {r,
                    // "gear|worm|rotor"}, and both paths are queried for gear, then rotor, worm
                    // and linear_spline nodes.
                    case "calculate range_of_setting":
                    case "calculate lead_twist":
                    case "calculate profile_twist":
                        if (refpath.Contains("*"))
                            break;
                        refpath.Add("gear|worm|rotor");
                        break;
                    // Three-wire measurement adds an axial_pitch_pair path; its only entry targets
                    // axial_pitch_pair objects, while its tolerance search uses gear.
                    case "calculate three_wire_measurement":
                        refpath.Add("axial_pitch_pair");
                        break;
                }

                // Each path is queried separately for the entry's object type, and the results are
                // appended in order.
                foreach (var path in refpath)
                {
                    newtaskobjects.AddRange(EvaluationNodeHandler.GetMatchingObjectNodesByRef(ANewEvaluation, path, ntask.ObjectType));
                }
            }

            // A task type with several entries or several paths can collect the same node more
            // than once. Distinct drops entries that compare equal under default equality and is
            // evaluated lazily when the caller enumerates the result.
            return newtaskobjects.Distinct();
        }

        /// <summary>
        /// Used when no old task is involved: returns every node of the entry's object type in the
        /// whole evaluation, or an empty list when the entry has no object type.
        /// </summary>
        private static IList<MSXML2.IXMLDOMNode> GetObjects(this MSXML2.IXMLDOMNode ANewEvaluation, TaskDefinition ATask)
        {
            if (ATask.ObjectType == null)
                return new List<MSXML2.IXMLDOMNode>();

            return EvaluationNodeHandler.GetMatchingObjectNodesByRef(ANewEvaluation, "*", ATask.ObjectType);
        }

        /// <summary>
        /// Returns the table entries whose task type equals the old task's "type" attribute (an
        /// empty string if missing), narrowed to one object type when AObjectType is not blank.
        /// Example: "calculate deviations" yields five entries without an object type and only the
        /// lead one with "lead". The returned list is always newly created and may be empty, but it
        /// is never null.
        /// </summary>
        private static List<TaskDefinition> GetEvaluationTasks(this MSXML2.IXMLDOMNode AOldTask, string AObjectType = "")
        {
            var returndefs = new List<TaskDefinition>();

            var task_type = AOldTask.GetAttributeValue("type", "");

            var definitions = EvaluationTasks.Where(t => t.TaskType == task_type);
            // A blank AObjectType, which is the default, keeps entries of every object type;
            // GetObjects relies on this to reach all of them.
            if (!string.IsNullOrWhiteSpace(AObjectType))
            {
                definitions = definitions?.Where(t => t.ObjectType == AObjectType);
            }

            // Nothing is added when no entry matched, leaving the fresh list empty for callers
            // that take FirstOrDefault or iterate it.
            if (!definitions.IsNullOrEmpty())
            {
                returndefs.AddRange(definitions);
            }

            return returndefs;
        }
    }
}
