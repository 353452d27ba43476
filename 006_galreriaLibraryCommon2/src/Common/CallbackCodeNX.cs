/*
 * Declares a delegate that loads a configuration document by file name, plus COM-visible
 * abort/continue codes.
 */
using MSXML2;
using System.Runtime.InteropServices;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
	public delegate IXMLDOMDocument3 GetConfigDocFunc(string AFileName);

	[Guid("D9787DA0-19E7-42E8-BC31-5DA3789923E8")]
	[ComVisible(true)]
	public enum CallbackCodeNX : int
	{
		Abort = -1,
		Continue = 0,
	}
}
