/*
 * Part of an abstract generator that is generic over its nominals and workpiece types; Generate
 * forwards the nominals-loading callback and the measuring-info document to DoGenerate and returns
 * its workpiece.
 */
using System;
using Zenlelio.DortaRa.InvoluteNX.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel
{
    public abstract partial class TRootGenerator<NominalsType, WorkpieceType> : IGenerator
        where NominalsType : Common.TNominals
        where WorkpieceType : Zenlelio.DortaRa.InvoluteNX.Common.IWorkpieceNX
    {
        /// <summary>
        /// Assigning null stores a TNullLoggerNX instead, so after any assignment the getter never
        /// returns null.
        /// </summary>
        public ILoggerNX Logger { get => _Logger; set => _Logger = value ?? new TNullLoggerNX(); }

        public IWorkpieceNX Generate(Action<IWorkpieceNX> ALoadNominals, MSXML2.DOMDocument60 AMeasuringInfoDataDoc)
        {
            return DoGenerate(ALoadNominals, AMeasuringInfoDataDoc);
        }
    }
}
