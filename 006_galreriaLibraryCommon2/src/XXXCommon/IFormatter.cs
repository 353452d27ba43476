/*
 * Formats an object as a string, optionally in edit mode, with an Update event.
 */
using System;

namespace Zenlelio.DortaRa.InvoluteNX.XXXCommon
{
	public interface IFormatter
	{
		event EventHandler Update;

		String Format(Object AParam);

		String Format(Object AParam, Boolean AEditMode);
	}
}
