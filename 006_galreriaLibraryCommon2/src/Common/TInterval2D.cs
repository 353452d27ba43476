namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    /// <summary>
    /// Window on a flank: a diameter interval and a height interval.
    /// </summary>
    public class TInterval2D
    {
        /// <summary>
        /// Diameter interval of the window; null until assigned.
        /// </summary>
        public TInterval D { get; set; }

        public TInterval Z { get; set; }
    }
}
