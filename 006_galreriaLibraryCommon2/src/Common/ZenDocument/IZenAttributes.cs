/*
 * Exposes a read-only list of TZenAttribute items to callers.
 */
using System.Collections.Generic;

namespace Zenlelio.DortaRa.InvoluteNX.Common.ZenDocument
{
	public interface IZenAttributes
	{
		IReadOnlyList<TZenAttribute> Attributes { get; }
	}
}
