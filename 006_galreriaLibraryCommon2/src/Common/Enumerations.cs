using System.Runtime.InteropServices;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
	/// <summary>
	/// Exposed to COM with a fixed Guid. The numeric values cross the COM boundary, so existing
	/// codes must keep their numbers.
	/// </summary>
	[Guid("65DAB94B-3762-4800-8E23-7679B95A3416")]
	[ComVisible(true)]
	public enum ChannelResult : uint
	{
		NoError =										0x00000000,
		CommandFailed =                                 0x00000030,
		/// <summary>
		/// Invalid information document is one above CommandFailed, within the same 0x30 block.
		/// </summary>
		CommandFailed_InvalidInformationDoc =           0x00000031,
        /// <summary>
		/// Evaluation has been canceled
		/// </summary>
		CommandCanceled =                               0x00001000,
		/// <summary>
		/// Error like unkown command 
		/// </summary>
		UnknownCommand =                                0x0000F000,
		/// <summary>
		/// Wrong or missing parameter in command 
		/// </summary>
		InvalidParameter =                              0x0000F001,
		/// <summary>
		/// General error like exception etc.
		/// </summary>
		GeneralError =                                  0x0FFFFFFF
	};
}
