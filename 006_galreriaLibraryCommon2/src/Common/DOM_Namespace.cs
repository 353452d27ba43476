/*
 * Keeps a flat list of prefix-to-URI pairs and answers lookups in both directions by linear
 * search, returning the first match in insertion order or null when there is none. AddNamespace
 * calls LookupNamespace to refuse a prefix that already resolves to a URI, so one prefix maps to
 * one URI while one URI may carry several prefixes.
 */
using System;
using System.Collections.Generic;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public class XMLDOMNamespace
  {
    public string Prefix { get; private set;}
    public string Uri { get; private set; }

    public XMLDOMNamespace(string APrefix, string AUri)
    {
      Prefix = APrefix;
      Uri = AUri;
    }
  }

  public class XMLDOMNamespaceManager
  {
    private readonly List<XMLDOMNamespace> _Namespaces;

    public XMLDOMNamespaceManager()
    {
      _Namespaces = new List<XMLDOMNamespace>();
    }

    public void AddNamespace(string APrefix, string AUri)
    {
      if (LookupNamespace(APrefix) != null)
        throw new ArgumentException("adding namespace is invalid {0CF13715-B31F-4FF5-82F5-80AAF180F125}");

      var newNamespace = new XMLDOMNamespace(APrefix, AUri);
      _Namespaces.Add(newNamespace);
    }

    public string LookupPrefix(string AUri)
    {
      // If several prefixes share the URI, the one added first is returned.
      return _Namespaces.Find(item => item.Uri == AUri)?.Prefix;
    }

    public string LookupNamespace(string APrefix)
    {
      return _Namespaces.Find(item => item.Prefix == APrefix)?.Uri;
    }
  }
}
