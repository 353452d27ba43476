/*
 * Keeps one value per side in public Left and Right fields. Callers can read or write them through
 * either of two direction enums, flank or rotor flank, and both map onto the same two fields.
 */
using System;

using Zenlelio.DortaRa.InvoluteNX.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Common
{
  public class TSideStore<T>
  {
    /// <summary>
    /// Right maps to Right and Left to Left. Any other enum value throws ArgumentException,
    /// carrying a fixed tag plus the value's name, on both get and set.
    /// </summary>
    public T this[TFlankDirection AFlankDirection]
    {
      get
      {
        if (AFlankDirection == TFlankDirection.Right)
        {
          return (T)(this.Right);
        }
        else if (AFlankDirection == TFlankDirection.Left)
        {
          return (T)(this.Left);
        }
        else throw new ArgumentException("{ACDF9FC1-3FC9-4DD0-8C84-B09E75AB4EEF} " + AFlankDirection.ToString());
      }
      set
      {
        if (AFlankDirection == TFlankDirection.Right)
        {
          this.Right = value;
        }
        else if (AFlankDirection == TFlankDirection.Left)
        {
          this.Left = value;
        }
        else throw new ArgumentException("{52C4ED6F-A502-4D3D-AA34-7B8C81E6DD67} " + AFlankDirection.ToString());
      }
    }

    /// <summary>
    /// Shares storage with the flank indexer, so a value written through TRotorFlankDirection.Left
    /// is read back by TFlankDirection.Left. Its exception tags match the other indexer's.
    /// </summary>
    public T this[TRotorFlankDirection AFlankDirection]
    {
      get
      {
        if (AFlankDirection == TRotorFlankDirection.Right)
        {
          return (T)(this.Right);
        }
        else if (AFlankDirection == TRotorFlankDirection.Left)
        {
          return (T)(this.Left);
        }
        else throw new ArgumentException("{ACDF9FC1-3FC9-4DD0-8C84-B09E75AB4EEF} " + AFlankDirection.ToString());
      }
      set
      {
        if (AFlankDirection == TRotorFlankDirection.Right)
        {
          this.Right = value;
        }
        else if (AFlankDirection == TRotorFlankDirection.Left)
        {
          this.Left = value;
        }
        else throw new ArgumentException("{52C4ED6F-A502-4D3D-AA34-7B8C81E6DD67} " + AFlankDirection.ToString());
      }
    }

    /// <summary>
    /// These are public fields, so direct writes skip the indexers and their direction checks.
    /// </summary>
    public T Left;
    public T Right;
  }
}
