/*
 * Pairs the right and left flank nominals passed to the constructor and returns one of them by
 * flank direction. Both references are readonly, so the pair cannot be swapped after construction.
 */
using Zenlelio.DortaRa.InvoluteNX.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Common
{
  public class TFlankNominalsContainer<BaseNominalsType, FlankNominalsType>
    where FlankNominalsType : TFlankNominals<BaseNominalsType>
  {
    public TFlankNominalsContainer(FlankNominalsType AFlankNominalsRight, FlankNominalsType AFlankNominalsLeft)
    {
      _Right = AFlankNominalsRight;
      _Left = AFlankNominalsLeft;
    }

    private readonly FlankNominalsType _Right;
    private readonly FlankNominalsType _Left;

    /// <summary>
    /// Any direction other than Right or Left returns null, so callers must check the result.
    /// </summary>
    public FlankNominalsType this[TFlankDirection AFlankDirection]
    {
      get
      {
        if (AFlankDirection == TFlankDirection.Right)
        {
          return _Right;
        }
        else if (AFlankDirection == TFlankDirection.Left)
        {
          return _Left;
        }
        else
          return null;
      }
    }
  }
}
