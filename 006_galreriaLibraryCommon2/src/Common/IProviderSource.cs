/*
 * Looks up, by key, a factory that builds an IContentProvider from two read-only string-keyed
 * dictionaries, and returns a bool to report whether the key was found.
 */
using System;
using System.Collections.Generic;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public interface IProviderSource
  {
    bool GetProviderCreator(
      string AKey, 
      out Func<IReadOnlyDictionary<string, object>, IReadOnlyDictionary<string, object>, IContentProvider> AProviderCreator
    );
  }
}
