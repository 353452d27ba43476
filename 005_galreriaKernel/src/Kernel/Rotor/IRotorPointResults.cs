/*
 * Indexed rotor point results: a count and a copy-out getter that reports success.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Rotor
{
    public interface IRotorPointResults
    {
        int Count { get; }
        bool GetCopyOfPointResults(int AIndex, out TRotorPointResult APointResult);
    }
}
