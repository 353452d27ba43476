/*
 * Holds the regressions computed for a set of range definitions over one point array.
 * CalculateRegressions computes the base range first and then each other range through
 * DoMakeRegression, which calls the subclass's double and decimal fits. The results are appended
 * to a list that enumeration and Store read. Fits may look up earlier results through this
 * collection, so the order of computation matters.
 */
using System.Collections;
using System.Collections.Generic;

namespace Zenlelio.DortaRa.InvoluteNX.Common.Kernel
    {
    public abstract class TRangeRegressions<RangeDefinition> : IEnumerable<TRangeRegression<RangeDefinition>> where RangeDefinition : TRangeSwatch
        {
        private List<TRangeRegression<RangeDefinition>> _Regressions;

        public TRangeDefinitions<RangeDefinition> RangeDefinitions { get; protected set; }

        public TVector2D[] Points { get; protected set; }

        protected TRangeRegressions (TRangeDefinitions<RangeDefinition> ARangeDefinitions)
            {
            this.RangeDefinitions = ARangeDefinitions;

            this._Regressions = new List<TRangeRegression<RangeDefinition>> (3);
            }

        public TErrorInfo CalculateRegressions (TVector2D[] APoints, bool AWeight)
            {
            this.Points = APoints;

            // A missing base range returns a TErrorInfo without computing anything; null reports
            // success.
            var rangeBase = this.RangeDefinitions.Find (item => item.Type == RangeSpecific.Base);

            if (rangeBase == null)
                return new TErrorInfo ("missing evaluation_main_range", "{27331E17-6687-4ECF-B235-5E7C05E85496}", WorkpieceResult.InvalidEvaluationInformation);

            this._Regressions.Add (this.DoMakeRegression (rangeBase, APoints, AWeight));

            // Every Base-type range is skipped here, so only the one found above is computed, and
            // it precedes the others computed in this call.
            foreach (RangeDefinition ranges in this.RangeDefinitions)
                if (ranges.Type != RangeSpecific.Base)
                    this._Regressions.Add (this.DoMakeRegression (ranges, APoints, AWeight));

            return null;
            }

        protected virtual TRangeRegression<RangeDefinition> DoMakeRegression (RangeDefinition ARangeDefinition, TVector2D[] APoints, bool AWeight)
            {
            var regressionPoint = this.CalculateRegression (ARangeDefinition, APoints, AWeight);

            // Both results are computed from the same inputs, independently of each other.
            var regressionDecimal = this.CalculateDecimalRegression (ARangeDefinition, APoints, AWeight);

            return new TRangeRegression<RangeDefinition> (this, ARangeDefinition, regressionPoint, regressionDecimal);
            }

        public void Store (MSXML2.IXMLDOMElement ARootNode)
            {
            // Writes one 'regression' element per computed result, named by its range, in
            // computation order. Only the double vector is stored, not the decimal coefficients.
            var regressionNode = ARootNode.AddElement ("regressions");

            foreach (var range in this)
                {
                var item = regressionNode.AddElement ("regression").SetAttributeValue ("range", range.Definition.Name);

                range.Regression.Store (item);
                }
            }

        public IEnumerator<TRangeRegression<RangeDefinition>> GetEnumerator ()
            {
            return this._Regressions.GetEnumerator ();
            }

        IEnumerator IEnumerable.GetEnumerator ()
            {
            return this._Regressions.GetEnumerator ();
            }

        protected abstract TVector3D CalculateRegression (RangeDefinition ARangeDefinition, TVector2D[] APoints, bool AWeight);

        protected abstract TRegression3D CalculateDecimalRegression (RangeDefinition ARangeDefinition, TVector2D[] APoints, bool AWeight);
        }
    }
