/*
 * Initializes a rotor point result bound to one flank: after the parent initialization, it fetches
 * this object's flank direction and evaluation node from the workpiece, stores the direction, then
 * calls a reading hook that subclasses may override. The first non-OK result stops the chain and
 * is returned.
 */
using System;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Rotor
{
    public abstract class TRotorFlankPointResultObject : TRotorPointResultObject
    {
        protected bool _IgnoreUserSectionFlags = false;
        public TFlankDirection FlankDirection { get; protected set; }

        protected TRotorFlankPointResultObject(TCommonRootWorkpiece AWorkpiece, TObjectManager<TCommonRootObject> AObjectManager,
                                               TRotorNominals ARotorNominals, String AName) :
            base(AWorkpiece, AObjectManager, ARotorNominals, AName)
        {
        }

        protected TRotorFlankPointResultObject(TRotorFlankPointResultObject ASourceObject)
            : base(ASourceObject)
        {
        }

        protected override WorkpieceResult DoInitEvaluation()
        {
            WorkpieceResult RFResult;

            if ((RFResult = base.DoInitEvaluation()).IsNotOK()) return RFResult;

            TFlankDirection LFlankDirection;
            RFResult = GalreriaWorkpiece.GetObjectEvalInfo(this, out LFlankDirection, out _EvaluationNode);

            if (RFResult.IsNotOK()) return RFResult;

            // Set only after the lookup succeeds, so a failed lookup keeps the previous direction.
            FlankDirection = LFlankDirection;

            if ((RFResult = DoInit_ReadEvaluationInfo()).IsNotOK()) return RFResult;
            return WorkpieceResult.NoError;
        }

        /// <summary>
        /// The default reads nothing and succeeds.
        /// </summary>
        protected override WorkpieceResult DoInit_ReadEvaluationInfo()
        {
            return WorkpieceResult.NoError;
        }
    }

}
