/*
 * Reads the enabled 'ranges/range' children of an evaluation XML node into typed range
 * definitions, with the subclass creating each one through MakeRange. Valid definitions go to
 * Ranges and invalid ones to InvalidRanges. Enumerating the collection yields only Ranges.
 */
using System.Collections;
using System.Collections.Generic;

using MSXML2;

namespace Zenlelio.DortaRa.InvoluteNX.Common.Kernel
    {
    public abstract class TRangeDefinitions<RangeDefinition> : IRangeDefinitions, IEnumerable<RangeDefinition> where RangeDefinition : TRangeSwatch
        {
        protected abstract RangeDefinition MakeRange (IXMLDOMNode ARangeNode);

        public IList<RangeDefinition> Ranges { get; }

        public IList<RangeDefinition> InvalidRanges { get; private set; }

        protected TRangeDefinitions ()
            {
            this.Ranges = new List<RangeDefinition> ();

            // Null means no invalid range has been seen; the list is created on the first invalid
            // one.
            this.InvalidRanges = null;
            }

        public bool ReadRanges (IXMLDOMNode AEvaluationNode)
            {
            this.Ranges.Clear ();

            var xmlNodeList = AEvaluationNode.GetNodes ("ranges/range").WhereIsEnabled ();

            foreach (IXMLDOMNode xmlNode in xmlNodeList)
                {
                var rangeDef = this.MakeRange (xmlNode);

                // An invalid range does not stop the remaining ranges from being read.
                if (rangeDef.IsValid ())
                    this.Ranges.Add (rangeDef);

                else
                    {
                    if (this.InvalidRanges == null)
                        this.InvalidRanges = new List<RangeDefinition> ();

                    this.InvalidRanges.Add (rangeDef);
                    }
                }

            // True only with at least one valid range and no invalid one. For example, two valid
            // ranges and one invalid range give false, though Ranges still holds the two.
            return this.Ranges.Count > 0 && this.InvalidRanges == null;
            }

        public IEnumerator<RangeDefinition> GetEnumerator ()
            {
            return this.Ranges.GetEnumerator ();
            }

        IEnumerator IEnumerable.GetEnumerator ()
            {
            return this.Ranges.GetEnumerator ();
            }
        }
    }
