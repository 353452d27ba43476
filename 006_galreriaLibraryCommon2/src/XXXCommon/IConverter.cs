/*
 * Converts objects both ways between integer-coded source and destination types, with an Update
 * event.
 */
using System;

namespace Zenlelio.DortaRa.InvoluteNX.XXXCommon
{
	public interface IConverter
	{
		event EventHandler Update;

		int SourceType { get; }
		int DestinationType { get; }

		object Convert(object AValue);
		object ConvertBack(object AValue);

		bool IsLinearConversion { get; }
	}
}
