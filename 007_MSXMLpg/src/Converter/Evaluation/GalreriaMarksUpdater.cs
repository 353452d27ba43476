/*
 * Copies each old d or z mark into a new mark element and always returns true.
 */
using Zenlelio.DortaRa.InvoluteNX.Common;
using MSXML2;

namespace Zenlelio.DortaRa.InvoluteNX.Converter.Evaluation
{
    internal static class GalreriaMarksUpdater
    {
        internal static bool AddMarks(this IXMLDOMNode ANewMarks, IXMLDOMNode AOldMarks)
        {
            foreach (IXMLDOMNode lMark in AOldMarks.GetNodes("d|z"))
            {
                var lNewMark = ANewMarks.AddElement("mark");
                // The attribute is named d or z after the source element and holds its value as a
                // number, NaN by default.
                lNewMark.SetAttributeValue(lMark.GetNodeName(), lMark.GetValue(".", double.NaN), false);
                lNewMark.TransferValue(lMark, "@title");
                lNewMark.TransferValue(lMark, "@enabled");
                lNewMark.TransferValue(lMark, "@type");
            }
            return true;
        }
    }
}
