/*
 * Abstract range definition that adds regression and extension intervals, excluded intervals, and
 * crowning and slope modifications to the XML-backed TRangeSwatch. The subclass fixes the slope
 * modification's type through the type parameter.
 */
using System.Collections.Generic;

using MSXML2;

namespace Zenlelio.DortaRa.InvoluteNX.Common.Kernel
    {
    public abstract class TRangeDefinition<SlopeModificationType> : TRangeSwatch where SlopeModificationType : TRangeModification
        {
        protected TInterval _RegressionInterval;

        protected TInterval _ExtensionInterval;

        protected TRangeModification _CrowningModification;

        protected SlopeModificationType _SlopeModification;

        public List<TInterval> Excludes { get; protected set; }

        public TRangeModification CrowningModification { get { return _CrowningModification; } protected set { _CrowningModification = value; } }

        public SlopeModificationType SlopeModification { get { return _SlopeModification; } protected set { _SlopeModification = value; } }

        protected TRangeDefinition (IXMLDOMNode ARangeNode) : base (ARangeNode)
            {
            this._RegressionInterval = new TInterval ();

            // Unlike the regression interval, the extension interval starts as null rather than as
            // a new TInterval.
            this._ExtensionInterval = null;

            this.Excludes = new List<TInterval> ();
            }

        /// <summary>
        /// Validity rests only on _RegressionInterval; excludes, the extension interval and the
        /// modifications are not checked.
        /// </summary>
        public override bool IsValid ()
            { 
            if (this._RegressionInterval.IsNaN)
                return false;

            return true;
            }
        }
    }
