/*
 * Defines the worm point result, which can be built from a measuring point or from a rotor,
 * generic or involute point result. It exposes the inherited T and V values as Alpha and Zeta,
 * which lets it satisfy IInvolutePointResult.
 */
using System;


using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;

using Zenlelio.DortaRa.InvoluteNX.Kernel.Gear;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Rotor;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Worm {
  #region TPointResult

  public class TWormPointResult : TRotorPointResult, IInvolutePointResult {
    #region constructors

    public TWormPointResult(TMeasuringPoint ASource) : base(ASource) { }

    public TWormPointResult(TRotorPointResult ASource) : base(ASource) { }

    public TWormPointResult(TPointResult ASource) : base(ASource) { }

    /// <summary>
    /// Alpha is copied into T and Zeta into V, matching the property mapping, so the values read
    /// back unchanged.
    /// </summary>
    public TWormPointResult(TInvolutePointResult ASource) : base(ASource) {
      T = ASource.Alpha;
      V = ASource.Zeta;
    }

    #endregion constructors

    #region IInvolutePointResult

    public Double Alpha { get => T; set => T = value; }

    public Double Zeta { get => V; set => V = value; }

    #endregion IInvolutePointResult
  }
  #endregion

}
