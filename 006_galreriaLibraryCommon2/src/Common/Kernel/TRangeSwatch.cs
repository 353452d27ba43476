/*
 * Common base of range definitions. It reads the name from @name and the type from @specific (an
 * empty string if absent, then converted by ConvertToRangeType), and keeps the XML node for later
 * parameter lookups.
 */
using System;

using MSXML2;

namespace Zenlelio.DortaRa.InvoluteNX.Common.Kernel
    {
    public abstract class TRangeSwatch
        {
        public string Name { get; protected set; }

        public RangeSpecific Type { get; protected set; }
        
        public IXMLDOMNode RangeNode { get; private set; }

        protected TRangeSwatch (IXMLDOMNode ARangeNode)
            {
            this.RangeNode = ARangeNode;

            this.Name = ARangeNode.GetValue ("@name", "");
            
            this.Type = ARangeNode.GetValue ("@specific", "").ConvertToRangeType ();
            }
        
        public abstract bool IsValid ();
        }
    }
