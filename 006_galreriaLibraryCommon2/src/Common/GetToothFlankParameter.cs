/*
 * Exposes measuring points as a read-only, indexable list.
 */
using Zenlelio.DortaRa.InvoluteNX.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Common

{
	public interface IGetMeasuringPoints
	{
	    System.Collections.Generic.IReadOnlyList <TMeasuringPoint> MeasuringPoints { get; }
	}
}
