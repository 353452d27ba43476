/*
 * Copies the identification block of an old document into the new one: DoConvert finds the
 * identification node in both, then rebuilds the description and environment item lists under the
 * new node. Empty items are dropped, titles fall back to the type attribute, and environment
 * values carrying a marker string are flagged as user-defined.
 */
using Zenlelio.DortaRa.InvoluteNX.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Converter
{
    public class IdentificationConverter : BaseConverter
    {
        public IdentificationConverter(ILoggerNX ALogger) : base(ALogger) { }

        internal override bool DoConvert(
            MSXML2.IXMLDOMDocument AProDatastore,
            MSXML2.IXMLDOMDocument3 ANXDatastore
        )
        {
            var pOldIdentification = AProDatastore?.GetNode("/*/identification");
            var pNewIdentification = ANXDatastore?.GetNode("/*/identification");
            // A missing node on either side, including a null document, is logged as an error and
            // returns false.
            if (pOldIdentification == null || pNewIdentification == null)
            {
                return Report("'identification'-Knoten nicht gefunden!", LoggerPriority.Error);
            }

            // The non-short-circuit & runs the environment step even when the description step
            // returns false.
            return UpdateDescription(pOldIdentification, pNewIdentification)
                & UpdateEnvironment(pOldIdentification, pNewIdentification);
        }

        private bool UpdateDescription(
            MSXML2.IXMLDOMNode AOldIdentification,
            MSXML2.IXMLDOMNode ANewIdentification
        )
        {
            var pItemList = AOldIdentification.GetNodes("description/item");
            // Without old items no description element is added to the new node.
            if (pItemList == null || pItemList.Count == 0)
                // Nichts zu tun.
                return true;

            var pNewDescription = ANewIdentification.AddElement("description");
            foreach (var iOldItem in pItemList)
            {
                var vTitle = iOldItem.GetAttributeValue("title", "");
                if (string.IsNullOrWhiteSpace(vTitle))
                {
                    // An item without a title uses its type attribute as title instead.
                    vTitle = iOldItem.GetAttributeValue("type", "");
                }

                var vValue = iOldItem.GetValue(".", "");
                // Items with neither title nor text are skipped; an item with only one of them
                // gets only that one written.
                if (string.IsNullOrWhiteSpace(vTitle) && string.IsNullOrWhiteSpace(vValue))
                    continue;

                var pNewItem = pNewDescription.AddElement("item");
                pNewItem.TransferValue(iOldItem, "@index");
                if (!string.IsNullOrWhiteSpace(vTitle))
                    pNewItem.SetAttributeValue("title", vTitle);
                if (!string.IsNullOrWhiteSpace(vValue))
                    pNewItem.SetValue(".", vValue);
            }

            return true;
        }

        private bool UpdateEnvironment(
            MSXML2.IXMLDOMNode AOldIdentification,
            MSXML2.IXMLDOMNode ANewIdentification
        )
        {
            var pItemList = AOldIdentification.GetNodes("environment/item");
            if (pItemList == null || pItemList.Count == 0)
                // Nichts zu tun.
                return true;

            var pNewEnvironment = ANewIdentification.AddElement("environment");
            foreach (var iOldItem in pItemList)
            {
                var vSpecific = iOldItem.GetAttributeValue("specific", "");
                var vInfo = iOldItem.GetAttributeValue("info", "");
                var vValue = iOldItem.GetValue(".", "");
                // An info attribute alone does not keep an item.
                if (string.IsNullOrWhiteSpace(vSpecific) && string.IsNullOrWhiteSpace(vValue))
                    continue;

                var vIsUserDefined = false;
                if (vValue.Contains("@@@6006@@@"))
                {
                    vIsUserDefined = true;
                    // The dashed form is removed first so no dash is left behind: "Foo -
                    // @@@6006@@@" becomes "Foo", then any bare marker is removed and the rest
                    // trimmed.
                    vValue = vValue.Replace("- @@@6006@@@", "");
                    vValue = vValue.Replace("@@@6006@@@", "");
                    vValue = vValue.Trim();
                }

                // specific is written even when empty, unlike info, which is set only when
                // non-empty.
                var pNewItem = pNewEnvironment.AddElement("item").SetAttributeValue("specific", vSpecific);
                if (!vInfo.IsNullOrEmpty())
                    pNewItem.SetAttributeValue("info", vInfo);
                pNewItem.TransferValue(iOldItem, "@link");
                pNewItem.SetValue(".", vValue);
                // Every kept item gets isUserDefined, false unless the marker was found.
                pNewItem.SetAttributeValue("isUserDefined", vIsUserDefined);
            }

            return true;
        }
    }
}
