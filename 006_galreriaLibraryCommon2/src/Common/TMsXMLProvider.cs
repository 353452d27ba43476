using Microsoft.CSharp.RuntimeBinder;
using MSXML2;
using System;
using System.Windows;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    /// <summary>
    /// Microsoft XML IXMLDOMNode Content provider base class.
    /// </summary>
    public class TMsXMLProvider : IContentProvider, IContent
    {
        private MSXML2.IXMLDOMNode _Source;

        /// <summary>
        /// IXMLDOMNode base.
        /// </summary>
        public MSXML2.IXMLDOMNode Source
        {
            get
            {
                return _Source;
            }
        }

        /// <summary>
        /// Microsoft XML IXMLDOMNode Content provider base class.
        /// </summary>
        public TMsXMLProvider(MSXML2.IXMLDOMNode ASource)
        {
            // Only the reference is stored, so later changes to the node show up in Value.
            _Source = ASource;
        }

        /// <summary>
        /// Gets the value.
        /// </summary>
        public System.Object Value
        {
            get
            {
                // The path "." addresses the source node itself.
                return _Source.GetValue(".", "");
            }
        }

        public System.Object Request(String AKey)
        {
            // Returns null for every key.
            return null;
        }
    }
}
