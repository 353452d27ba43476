/*
 * Holds one named value tagged with its source, and answers container queries for that single
 * entry: lookup matches its own identifier exactly, collection reports identifier suffixes, and
 * copying duplicates a nested container value.
 */
using Microsoft.CSharp;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    [DebuggerDisplay("{Identifier} : {Value}")]
    public class TVariable : IVariableContainer, System.Collections.Generic.IEnumerable<IVariableContainer>, System.Collections.IEnumerable
    {
        private Object _Value;

        public String Identifier { get; private set; }
        public dynamic Value
        {
            get
            {
                return _Value;
            }
            set
            {
                _Value = value;
            }
        }
        public VariableSource Source { get; private set; }

        public TVariable(String AIdentifier, Object AValue, VariableSource ASource = VariableSource.Page)
        {
            this.Identifier = AIdentifier;
            this.Value = AValue;
            this.Source = ASource;
        }

        /// <summary>
        /// Matches only by exact, case-sensitive equality with Identifier, so any other name gives
        /// null; each call increments the shared lookup counter.
        /// </summary>
        public TVariable GetVariable(String AName)
        {
            GalreriaMetric.GetVariableCounter++;

            if (this.Identifier == AName)
            {
                return this;
            }
            else
            {
                return null;
            }
        }

        public void CollectAllVariablesVarietiesOf(List<object> AResult, string AVariablenName)
        {
            if (this.Identifier.StartsWith(AVariablenName))
            {
                if (AResult == null)
                    return;
                // Strips the prefix and anything from the first '?' on; e.g. Identifier
                // "sizeLarge?x" with name "size" adds "Large", and a suffix already in the list is
                // skipped.
                String lBuf = this.Identifier.Remove(0, AVariablenName.Length);
                int lindex = lBuf.IndexOf('?');
                if (lindex >= 0)
                    lBuf = lBuf.Remove(lindex);

                if (!AResult.Contains(lBuf))
                    AResult.Add(lBuf);
            }
        }

        public IVariableContainer Copy()
        {

            // A value that is itself a container is copied through its own Copy, so the new
            // variable doesn't share it; other values are assigned to the copy as they are.
            if (this.Value is IVariableContainer)
            {
                String lIdent = this.Identifier;
                return new TVariable(lIdent, (Object)((dynamic)this.Value).Copy(), this.Source);
            }
            else
            {
                return new TVariable(this.Identifier, this.Value, this.Source);
            }
        }

        #region Implementation of IEnumerable

        public IEnumerator<IVariableContainer> GetEnumerator()
        {
            return null;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return null;
        }

        #endregion
    }
}
