/*
 * Fits a rotor's offset to the points measured in an axial section and stores the fitted offset
 * under "offset" in the results node, or records the fit routine's error there instead.
 */
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Rotor
{
    public class TRotorAxialSection : TRotorSection
    {
        public TRotorAxialSection(TCommonRootWorkpiece AWorkpiece, TObjectManager<TCommonRootObject> AObjectManager,
            TRotorNominals ARotorNominals, string AName) : base(AWorkpiece, AObjectManager, ARotorNominals, AName)
        {
        }

        /// <summary>
        /// Fits the rotor offset to the points of the axial section and stores it.
        /// </summary>
        protected override WorkpieceResult DoBasicEvaluation(EvaluationStage AEvaluationStage)
        {
            // The fit starts from the nominal offset.
            Fit_params = new TRotorFitResult(Nominals.Offset);
            // The mask limits the fit to the offset parameter. The NaN intervals apply no range
            // restriction from this call.
            var lError = RotorMath.Rotorflaeche2013(Nominals, Nominals, RotorEvaluationMask.Offset, _Points, Fit_params, TRotorFlankDirection.Default, TInterval.NaN, TInterval.NaN);
            // On failure the error's message, GUID and result category are logged and recorded. No
            // offset value is written in that case.
            if (lError != null)
                return ResultsNode.SetErrorInfo(Workpiece?.Logger, lError.Message, lError.GUID, lError.WorkpieceResult);
            ResultsNode.SetValue("offset", Fit_params.Offset);
            return WorkpieceResult.NoError;
        }
    }
}
