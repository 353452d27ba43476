/*
 * Builds a per-order tolerance lookup for spectrum results from an XML tolerance description and
 * rates each spectrum value against it. GetSpectrumOrderToleranceInfo reads the steps under
 * order_tolerance into an ordered list of rules: fixed values, formulas over the order, and
 * formulas over harmonics of the tooth mesh order. Each formula gets its own interpreter and
 * variable list. Looking up an order asks the rules in insertion order and takes the first that
 * applies. SetSpectrumOrderToleranceRating then compares each indexed value node with the
 * tolerance of its index and marks violations with ooT attributes on the value and on the feature.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    #region Using Directives

    using MSXML2;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml;

    #endregion

    public static class CommonTolerance
    {
        #region Definition des Schnittstellen für die Toleranzinformation

        #region Kompliziertere Tolaranz
        /// <summary>
        /// Ordered rule list behind ISpectrumOrderTolerance. Rules are only ever appended, and the
        /// order of the AddToleranzInfo calls decides which rule wins for an order.
        /// </summary>
        private class TSpectrumOrderTolerance : ISpectrumOrderTolerance
        {
            #region _Fields
            private int _ToothMeshOrder;

            private List<TToleranzInfo> _Toleranzinfos;
            #endregion

            #region _Properties
            public int ToothMeshOrder { get { return this._ToothMeshOrder; } }

            /// <summary>
            /// Returns the result of the first rule that claims the order index, even if that
            /// result is NaN. Returns NaN when no rule claims the index, which the rating treats as
            /// not rated.
            /// </summary>
            public double this[int AOrderIndex]
            {
                get
                {
                    for (var i = 0; i < this._Toleranzinfos.Count; i++)
                    {
                        if (this._Toleranzinfos[i].GetToleranceOfOrder(AOrderIndex, out var Res))
                        {
                            return Res;
                        }
                    }
                    return double.NaN;
                }
            }
            #endregion

            #region Construction
            public TSpectrumOrderTolerance(int AToothMeshOrder)
            {
                this._ToothMeshOrder = AToothMeshOrder;
                this._Toleranzinfos = new List<TToleranzInfo>();
            }
            #endregion

            #region public Methods
            public void AddToleranzInfo(TToleranzInfo AToleranzInfo)
            {
                this._Toleranzinfos.Add(AToleranzInfo);
            }
            #endregion
        }

        /// <summary>
        /// Wraps one interpreter and one expression. Variables added here are pushed into that
        /// interpreter's variable cache under the given name.
        /// </summary>
        private class TFormulaToleranz
        {
            #region _Fields
            private TInterpreter _Interpreter;
            private string expression;
            #endregion

            #region Construction
            public TFormulaToleranz(TInterpreter AInterpreter, string AExpression)
            {
                _Interpreter = AInterpreter;
                this.expression = AExpression;
            }
            #endregion

            #region Public Methods
            public TVariable AddVariable(string AVariableName)
            {
                // New variables start as NaN; the owning rule sets their value before each Run.
                var Variable = new TVariable(AVariableName, double.NaN, VariableSource.Page);
                _Interpreter.VariableCache.Push(Variable);
                return Variable;
            }

            public TVariable GetVariable(string AVariableName)
            {
                return _Interpreter.VariableCache.GetVariable(AVariableName);
            }

            public double Run()
            {
                // A failed evaluation yields NaN. The calling rule still claims the order, so
                // later rules are not asked and the value goes unrated.
                if (_Interpreter.EvalExpression<double>(this.expression, out double Res, double.NaN, true))
                {
                    return Res;
                }
                return double.NaN;
            }
            #endregion
        }

        /// <summary>
        /// One tolerance rule: returns true and the tolerance when it applies to the order index,
        /// otherwise false and NaN.
        /// </summary>
        private abstract class TToleranzInfo
        {
            #region internal methods
            internal abstract bool GetToleranceOfOrder(int aOrderIndex, out double result);
            #endregion
        }

        /// <summary>
        /// zusätzliche Toleranz, die unabhängig aller anderen Toleranz-Informationen ist und die als ANweisung formuliert wird.
        /// </summary>
        private class TFormulaToleranzInfo : TToleranzInfo
        {
            #region _Fields
            /// <summary>
            /// Orders this rule applies to. Null means every order, which is what a step with an
            /// empty order attribute produces.
            /// </summary>
            private IEnumerable<int> _ValidForOrders;
            private TFormulaToleranz _FormulaToleranz;
            private TVariable _VariableOrder;
            #endregion

            #region Construction
            public TFormulaToleranzInfo(IEnumerable<int> AValidForOrders, TFormulaToleranz AFormulaToleranz)
            {
                this._ValidForOrders = AValidForOrders;
                this._FormulaToleranz = AFormulaToleranz;
                // The expression sees the queried order index as the variable Order.
                _VariableOrder = _FormulaToleranz.AddVariable("Order");
            }
            #endregion

            #region internal Methods
            internal override bool GetToleranceOfOrder(int AOrderIndex, out double AToleranceValue)
            {
                // A null order list matches any index. For example, orders {2,3} with index 4
                // return false, so the next rule is asked.
                if (this._ValidForOrders?.Contains(AOrderIndex) ?? true)
                {
                    _VariableOrder.Value = AOrderIndex;
                    AToleranceValue = _FormulaToleranz.Run();
                    return true;
                }
                AToleranceValue = double.NaN;
                return false;
            }
            #endregion

        }

        /// <summary>
        /// zusätzliche Toleranz, die von der Toleranz des Zahneingriffs IN Relation zu dessen Oberwelle ableitbar ist.
        /// Dabei darf die Oberwelle ein Vielfaches der Frequenz sein oder auch zu der Toleranz einer tieferen Ordnung derselben Den Fertigungsverfahren gehören.
        /// </summary>
        private class THarmonicOfToothMeshOrderToleranzInfo : TToleranzInfo
        {
            #region _Fields
            private int _ToothMeshOrder;
            /// <summary>
            /// Offsets subtracted from the queried index before it is tested against the tooth mesh
            /// order, parsed from the neighbour element.
            /// </summary>
            private IEnumerable<int> _NeighbourIndices;
            private TFormulaToleranz _FormulaToleranz;
            private TVariable _VariableHarmonicOrder;
            #endregion

            #region Construction
            public THarmonicOfToothMeshOrderToleranzInfo(
                int AToothMeshOrder,
                IEnumerable<int> ANneighbourIndices,
                TFormulaToleranz AFormulaToleranz
                )
            {
                this._ToothMeshOrder = AToothMeshOrder;
                this._NeighbourIndices = ANneighbourIndices;
                this._FormulaToleranz = AFormulaToleranz;
                // The expression sees the shifted index divided by the tooth mesh order as
                // Harmonic_Order.
                this._VariableHarmonicOrder = this._FormulaToleranz.AddVariable("Harmonic_Order");
            }
            #endregion

            #region internal Methods
            internal override bool GetToleranceOfOrder(int AOrderIndex, out double AToleranceValue)
            {
                // Neighbours are tried in their parsed order and the first match wins. Example
                // with tooth mesh order 30 and neighbours {0,1}: index 31 gives 31-0=31, no match,
                // then 31-1=30. That is the mesh order itself, so it returns the variable az from
                // the formula's variable list, or NaN if absent. Index 61 gives 61-1=60, a
                // multiple of 30, so Harmonic_Order becomes 2 and the formula runs. Index 45
                // matches nothing and returns false.
                foreach (int neighbor in this._NeighbourIndices)
                {
                    // The exact mesh order is handled before the multiple test, so the formula
                    // only runs for harmonics of 2 and above.
                    if (AOrderIndex - neighbor == this._ToothMeshOrder)
                    {
                        AToleranceValue = this._FormulaToleranz.GetVariable("az")?.Value ?? double.NaN;
                        return true;
                    }
                    if (AOrderIndex - neighbor >= this._ToothMeshOrder)
                    {
                        var HarmonOrder = AOrderIndex - neighbor;
                        if ((AOrderIndex - neighbor) % this._ToothMeshOrder == 0)
                        {
                            var NewoOrder = HarmonOrder / this._ToothMeshOrder;
                            _VariableHarmonicOrder.Value = NewoOrder;
                            AToleranceValue = _FormulaToleranz.Run();
                            return true;
                        }
                    }
                }
                AToleranceValue = double.NaN;
                return false;
            }
            #endregion
        }

        /// <summary>
        /// statische Toleranz-Information, z.B. als harte Grenze für alle Arten von Oberwellen
        /// </summary>
        private class TAbsoluteToleranzInfo : TToleranzInfo
        {
            #region _Fields
            /// <summary>
            /// Null means the fixed value applies to every order, acting as one limit for all
            /// orders.
            /// </summary>
            private IEnumerable<int> _ValidForOrders;
            private double _ToleranceValue;
            #endregion

            #region Construction
            public TAbsoluteToleranzInfo(IEnumerable<int> AValidForOrders, double AToleranceValue)
            {
                this._ValidForOrders = AValidForOrders;
                this._ToleranceValue = AToleranceValue;
            }
            #endregion

            #region internal Methods
            internal override bool GetToleranceOfOrder(int AOrderIndex, out double AToleranceValue)
            {
                if (this._ValidForOrders?.Contains(AOrderIndex) ?? true)
                {
                    AToleranceValue = _ToleranceValue;
                    return true;
                }
                AToleranceValue = double.NaN;
                return false;
            }
            #endregion
        }
        #endregion

        #endregion

        #region public methods


        public static void SetToleranceRating(IXMLDOMNode AResultFeatureNode, IXMLDOMNode AToleranceNode)
        {
        }

        /// <summary>
        /// im dOMNode-AResultFeatureNode
        /// Die Bewertung korrekt für jeden Spektralwert anpasst
        /// </summary>
        /// <param name="AResultFeatureNode"></param>
        /// <param name="AToleranceNode"></param>
        public static void SetSpectrumOrderToleranceRating(IXMLDOMNode AResultFeatureNode, IXMLDOMNode AToleranceNode, int AToothMeshOrder, bool AShowTolValue = false)
        {
            // Without a tolerance node the feature is left untouched.
            if (null == AToleranceNode)
            {
                return;
            }

            // die Toleranz-node ist wesentlich einfacher und ist von ISpectrumOrderTolerance abgeleitet
            // ISpectrumOrderTolerance wird aus diesem Knoten bereitgestellt
            // z.B. Iteration als Funktion, kann um andere Funktionen weider wachsen
            var Tolerance = GetSpectrumOrderToleranceInfo(AToleranceNode, AToothMeshOrder);

            // Attributes are only ever set to true here; an ooT left from an earlier rating is not
            // cleared.
            var IsOot = false;
            // iterate Values
            foreach (IXMLDOMNode valueNode in AResultFeatureNode.GetNodes("values/value"))
            {
                double dValue = valueNode.GetValue2(double.NaN);
                // Wert-Index holen
                var valueIndex = valueNode.GetAttributeValue("index", -1);
                // A missing index attribute reads as -1. Indices of 0 and below are never rated.
                if (valueIndex <= 0)
                    continue;

                double dTolerance = Tolerance[valueIndex];
                // Orders that no rule claims, or whose rule produced NaN, are skipped and get no
                // tolerance attribute.
                if (CommonMath.IsNaN(dTolerance))
                    continue;
                // Only strictly greater values are out of tolerance. With tolerance 2.5, value 3.1
                // is marked ooT and value 2.5 is not. A NaN value never compares greater, so it is
                // never marked.
                if (dTolerance < dValue)
                {
                    valueNode.SetAttributeValue("ooT", true);
                    IsOot = true;
                }

                if (AShowTolValue)
                {
                    valueNode.SetAttributeValue("tolerance", dTolerance);
                }
            }
            if (IsOot)
            {
                // The feature is marked once if any of its values was out of tolerance.
                AResultFeatureNode.SetAttributeValue("ooT", true);
            }
        }

        /// <summary>
        /// nimmt das node mit der Bezeichnung 'ToleranceNode' und erzeugt "ISpectrumOrderTolerance"
        /// Dazu zählen z.B. normale Funktion, anser 1. Index, T11 und non F0 and F0.5!!
        /// </summary>
        /// <param name="AToleranceNode"></param>
        public static ISpectrumOrderTolerance GetSpectrumOrderToleranceInfo(IXMLDOMNode AToleranceNode, int AToothMeshOrder)
        {
            // Converts the COM node to an XmlNode and builds the lookup from that.
            return GetSpectrumOrderToleranceInfo(AToleranceNode.ConvertToXmlNode(), AToothMeshOrder);
        }

        /// <summary>
        /// die Toleranz.node enthält alle möglichen (kompliziereten) Informationen für die Toleranz im Funktioj
        /// für die Formel werden auch die innescheide ' "variable" XmlNode erkannt
        /// </summary>
        /// <param name="AToleranceNode"></param>
        public static ISpectrumOrderTolerance GetSpectrumOrderToleranceInfo(XmlNode AToleranceNode, int AToothMeshOrder)
        {
            // Builds the input for one formula rule. Each variable child becomes a named variable
            // with its numeric value, or NaN when the value is missing. The formula's value
            // attribute is the expression, and a fresh interpreter keeps steps from sharing
            // variables.
            TFormulaToleranz CreateFormula(XmlNode AFormulaNode)
            {
                TVariableList variableList = new TVariableList();

                foreach (XmlNode varnode in AFormulaNode.GetNodes("variable"))
                {
                    variableList.Push(new TVariable(varnode.GetAttributeValue("name", string.Empty), varnode.GetAttributeValue("value", double.NaN), VariableSource.Page));
                }

                return new TFormulaToleranz(new TInterpreter(variableList, null, null), AFormulaNode.GetAttributeValue("value", string.Empty));
            }

            // Get Tolerance-XmlNode
            XmlNode toleranceNode = AToleranceNode.GetNode("order_tolerance");

            // The tooth mesh order passed here is the one every harmonic rule tests against.
            TSpectrumOrderTolerance Res = new TSpectrumOrderTolerance(AToothMeshOrder);

            // iterate over all step's with value
            foreach (XmlNode step in toleranceNode.GetNodes("step[@value]"))
            {
                // get order 
                string orderString = step.GetAttributeValue("order", string.Empty);
                IEnumerable<int> orders = null;
                if (!string.IsNullOrWhiteSpace(orderString))
                    orders = FluentInterface.GetAllMarkedNumbers2(orderString);
                // get value
                var Value = step.GetAttributeValue("value", double.NaN);
                // Steps with a value attribute are added first, so they take precedence over every
                // formula step for the orders they cover.
                Res.AddToleranzInfo(new TAbsoluteToleranzInfo(orders, Value));
            }

            // iterate over all step's without value
            foreach (XmlNode step in toleranceNode.GetNodes("step[not(@value)]"))
            {
                string orderString = step.GetAttributeValue("order", string.Empty);
                if (orderString == "harmonic_of_tooth_mesh_order")
                {
                    var neighbourStrings = step.GetNode("neighbour");
                    string neighbourString = neighbourStrings.GetAttributeValue("value", string.Empty);
                    IEnumerable<int> neighbourIndicies = FluentInterface.GetAllMarkedNumbers2(neighbourString);
                    XmlNode formula = step.GetNode("formula");
                    if (formula != null)
                    {
                        Res.AddToleranzInfo(new THarmonicOfToothMeshOrderToleranzInfo(Res.ToothMeshOrder, neighbourIndicies, CreateFormula(formula)));
                    }
                }
                else
                {
                    // Any other step without a value becomes a formula over the order. An empty
                    // order attribute makes it apply to every order, and a missing formula skips
                    // the step.
                    IEnumerable<int> orders = null;
                    if (!string.IsNullOrWhiteSpace(orderString))
                        orders = FluentInterface.GetAllMarkedNumbers2(orderString);
                    XmlNode formula = step.GetNode("formula");
                    if (formula != null)
                    {
                        Res.AddToleranzInfo(new TFormulaToleranzInfo(orders, CreateFormula(formula)));
                    }
                }
            }

            return Res;
        }
        #endregion

    }
}
