namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    /// <summary>
    /// Tooling for the evaluation stage enumeration.
    /// </summary>
    static public class EvaluationStageExtension
    {
        /// <summary>
        /// Test, if target flag is included in initial flags
        /// </summary>
        /// <param name="Origin">Initial flags</param>
        /// <param name="AObjective">Target flag</param>
        /// <returns>Result of test</returns>
        static public bool IsFitting(this EvaluationStage Origin, EvaluationStage AObjective)
        {
            // True only when every bit of AObjective is also set in Origin. An objective of zero
            // always fits.
            return (Origin & AObjective) == AObjective;
        }

        /// <summary>
        /// Numeric value increment test
        /// </summary>
        /// <param name="AObjective">Target flags</param>
        /// <param name="AOrigin">Inital flags</param>
        /// <returns>Result of test</returns>
        static public bool IsUpgradeTo(this EvaluationStage AObjective, EvaluationStage AOrigin)
        {
            // Compares the underlying numbers, not the bits. For example, value 3 with two bits
            // set is no upgrade to value 4.
            return AObjective > AOrigin;
        }

    }
}
