/*
 * Key-based content lookup contracts; IContentProvider2 adds an overload that passes a read-only
 * parameter dictionary alongside the key.
 */
using System.Collections.Generic;
using MSXML2;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
	public interface IContent
	{
		object Value { get; }
	}

	public interface IContentProvider
	{
		object Request(string AKey);
	}

	public interface IContentProvider2 : IContentProvider
	{
		object Request(string AKey, IReadOnlyDictionary<string, object> AParameters);
	}

}
