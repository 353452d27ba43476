/*
 * Exposes a read-only list of TZenElement items to callers.
 */
using System.Collections.Generic;

namespace Zenlelio.DortaRa.InvoluteNX.Common.ZenDocument
{
	public interface IZenElements
	{
		IReadOnlyList<TZenElement> Elements { get; }
	}
}
