using MSXML2;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
	/// <summary>
	/// Explicit numeric values; renumbering changes the integers that callers store or exchange.
	/// </summary>
	public enum AngleFormats : int
	{
		/// <summary>
		/// Degree (°)
		/// </summary>
		Deg = 801,
		/// <summary>
		/// Radiant (rad)
		/// </summary>
		Rad = 802,
	};
}
