/*
 * Accumulates one TInterval per reading of a single feature, identified by type and name, across
 * repeated Process calls on comparable feature elements, then writes the spans of those intervals
 * into a results document. Process feeds the scalar value, each indexed entry and the mean,
 * minimum and maximum entries into their intervals. Store finds the matching feature element and
 * writes them out. Once any processed feature lacks a values element, the indexed and
 * characteristic intervals are dropped for the rest of the object's life, and Store then writes
 * only the scalar value.
 */
using System;
using System.Collections.Generic;

using MSXML2;

using Zenlelio.DortaRa.InvoluteNX.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.ActualActualComparison {
	public class TFeatureComparison {
		private readonly string _Type;
		public string Type { get { return _Type; } }

		private readonly string _Name;
		public string Name { get { return _Name; } }


		private TInterval _ValueInterval;
		private TInterval[] _ValuesInterval;
		private TInterval _ValuesInterval_mean;
		private TInterval _ValuesInterval_minimum;
		private TInterval _ValuesInterval_maximum;

		/// <summary>
		/// AZZ fixes how many indexed value slots are tracked; Process ignores entries whose index
		/// falls outside 0..AZZ-1.
		/// </summary>
		public TFeatureComparison(string AType, string AName, Int32 AZZ) {
			_Type = AType;
			_Name = AName;
			_ValueInterval = new TInterval();
			_ValuesInterval = new TInterval[AZZ];
			for (Int32 I = 0; I < AZZ; I++) {
				_ValuesInterval[I] = new TInterval();
			}
			_ValuesInterval_mean = new TInterval();
			_ValuesInterval_minimum = new TInterval();
			_ValuesInterval_maximum = new TInterval();
		}

		public void Process(IXMLDOMNode AFeature) {
			// A missing value attribute feeds NaN into the interval.
			Double val = AFeature.GetAttributeValue("value", Double.NaN);
			_ValueInterval.Expand(val);
			IXMLDOMNode valuesNode = AFeature.GetNode("values");
			// Because _ValuesInterval must be non-null here, the reset below is permanent: after
			// one feature without values, every later call also takes the else branch.
			if (valuesNode != null && _ValuesInterval != null) {
				Int32 length = _ValuesInterval.Length;
				foreach (IXMLDOMNode valueNode in valuesNode.GetNodes("value")) {
					Int32 index = valueNode.GetAttributeValue("index", -1);
					if (0 <= index && index < length) {
						// An entry whose index attribute is missing (-1) or out of range is
						// skipped; an entry with no readable text feeds positive infinity.
						_ValuesInterval[index].Expand(valueNode.GetValue(".", Double.PositiveInfinity));
					}
				}
				_ValuesInterval_mean.Expand(valuesNode.GetValue("value[@characteristic='mean']", Double.NaN));
				_ValuesInterval_minimum.Expand(valuesNode.GetValue("value[@characteristic='minimum']", Double.NaN));
				_ValuesInterval_maximum.Expand(valuesNode.GetValue("value[@characteristic='maximum']", Double.NaN));
			} else {
				_ValuesInterval = null;
				_ValuesInterval_mean = null;
				_ValuesInterval_minimum = null;
				_ValuesInterval_maximum = null;
			}
		}

		public void Store(IXMLDOMNode AResultsNode) {
			// The results node must already hold a feature element with this type and name,
			// because this code does not create one.
			IXMLDOMNode featureNode = AResultsNode.
				GetNode("feature[@type='" + _Type + "' and @name='" + _Name + "']");
			featureNode.SetAttributeValue("value", Math.Abs(_ValueInterval.Span), false);
			if (_ValuesInterval != null) {
				IXMLDOMElement valuesNode = featureNode.AddElement("values");
				// Null slots map to NaN, which is also the missing-value marker given to
				// DoStoreVectorND; the vector is written only when MinMaxIndex reports success.
				IList<double> spans = _ValuesInterval.Extract(item => { return item != null ? item.Span : Double.NaN; });
				int minIdx, maxIdx;
				if (spans.MinMaxIndex(out minIdx, out maxIdx)) {
					DOMDatastore.DoStoreVectorND(valuesNode, spans, Double.NaN, minIdx, maxIdx);
				}
				if (_ValuesInterval_mean != null) {
					valuesNode.AddElement("value").
						SetAttributeValue("characteristic", "mean").
						SetValue(_ValuesInterval_mean.Span);
				}
				if (_ValuesInterval_minimum != null) {
					valuesNode.AddElement("value").
						SetAttributeValue("characteristic", "minimum").
						SetValue(_ValuesInterval_minimum.Span);
				}
				if (_ValuesInterval_maximum != null) {
					valuesNode.AddElement("value").
						SetAttributeValue("characteristic", "maximum").
						SetValue(_ValuesInterval_maximum.Span);
				}
			}
		}

	}
}
