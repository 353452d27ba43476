/*
 * String keys that name the steps of an evaluation run, grouped by step number from preparation to
 * the end of evaluation. The part before the dot gives the phase: prepare keys belong to step 1,
 * and evaluation keys to steps 2 through 6. Callers must match these strings exactly. Because they
 * are const, their values are compiled into the calling assemblies, so changing one means
 * rebuilding those callers.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common
{
	/// <summary>
	/// Access to cashed evaluation option settings from application assembly.
	/// $NX_IntegrationsKit\IZ.1\V.1\Sources\Module_NXApp_Common_EvaluationSettingsHolder.xmi
	/// </summary>
	public static class EvaluationCodingTitle
	{
		#region Steps and step cycle after loading device

		//Step 1
		public const string CheckNominals = "prepare.check_nominals";
		/// <summary>
		/// Second key of step 1, sharing the prepare prefix with CheckNominals.
		/// </summary>
		public const string CheckLicence = "prepare.check_licence";

		//Step 2
		public const string EvaluationStarts = "evaluation.starts";

		//Step 3
		public const string EvaluationFeedIn = "evaluation.feed_in";
		public const string EvaluationCollectObjects = "evaluation.collect_objects";

		//Step 4
		public const string EvaluationAxisInformation = "evaluation.axis_information";
		/// <summary>
		/// Step 4 holds one key per point kind: flank, pitch and circle, and helix.
		/// </summary>
		public const string EvaluationFlankPoints = "evaluation.flank_points";
		public const string EvaluationPitchAndCirclePoints = "evaluation.pitch_and_circle_points";
		public const string EvaluationPitchAndCirclePairs = "evaluation.pitch_and_circle_pairs";
		public const string EvaluationHelixPoints = "evaluation.helix_points";

		//Step 5
		public const string EvaluationAdditionals = "evaluation.additionals";
		public const string EvaluationAverageObjects = "evaluation.average_object";
		public const string EvaluationClearancePairs = "evaluation.clearance_pairs";
		public const string EvaluationCompositeTests = "evaluation.composite_tests";

		//Step 6
		public const string EvaluationEnds = "evaluation.ends";
		
		#endregion
	}
}
