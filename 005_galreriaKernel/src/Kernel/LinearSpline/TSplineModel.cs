/*
 * Linear spline models: parallel key, serrated or true involute, valued zero to two.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Kernel.LinearSpline
{
    public enum TSplineModel
    {
        Parallel_key = 0,
        Serrated_spline = 1,
        TrueInvolute = 2
    }
}
