using System;
using Zenlelio.DortaRa.InvoluteNX.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel
{
    public abstract partial class TRootGenerator<NominalsType, WorkpieceType>
    {
        /// <summary>
        /// Initialised to a null logger so Logger is never null, even before the setter is used.
        /// </summary>
        private ILoggerNX _Logger = new TNullLoggerNX();

        /// <summary>
        /// creates the empty workpiece of the module
        /// </summary>
        protected abstract WorkpieceType Create();

        /// <summary>
        /// creates the workpiece, loads its nominals and adds the objects with nominal points that the measuring info describes
        /// </summary>
        protected abstract IWorkpieceNX DoGenerate(Action<IWorkpieceNX> ALoadNominals, MSXML2.DOMDocument60 AMeasuringInfoDataDoc);
    }
}
