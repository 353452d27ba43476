/*
 * Delegate type that builds a TKChart from an XML DOM node.
 */
using Zenlelio.DortaRa.InvoluteNX.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer
{
    public delegate TKChart FuncMakeKChart(MSXML2.IXMLDOMNode AKChartNode);
}
