/*
 * COM-visible status codes returned by calls; only NoError has the value zero.
 */
using System.Runtime.InteropServices;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
	[Guid("C173BC4F-8463-48FB-A85C-F125470AAD0B")]
	[ComVisible(true)]
	public enum CommonResult : uint
	{
		NoError = 0x00000000,
		InvalidIndex = 0x00000001,
		GeneralError = 0x0FFFFFFF
	}
}
