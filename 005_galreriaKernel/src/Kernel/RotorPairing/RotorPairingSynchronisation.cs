/*
 * Ways to synchronise a rotor pairing, with explicit values zero to three, where Direct is the
 * default.
 */
using Zenlelio.DortaRa.InvoluteNX.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.RotorPairing
{
    public enum RotorPairingSynchronisation
    {
        Direct = 0,
        ContourPoint = 1,
        Symmetric = 2,
        FreeSymmetric = 3
    }
}
