/*
 * Extension methods that read an enabled option node and diameter or height intervals from XmlNode
 * children. The interval readers fall back to a given default when the interval node is
 * incomplete.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common
{

    #region Using Directives

    using MSXML2;
    using System.Xml;

    #endregion
    public static class XMLDatastore
    {
        //----------------------------------------------------------------------
        public static XmlNode GetOptionNode(this XmlNode AOptionsNode, string AOptionName)
        {
            XmlNode node = AOptionsNode?.GetNode("option[@name='" + AOptionName + "']");
            // An option counts as enabled unless its enabled attribute is false.
            if (!node.GetAttributeValue<bool>("enabled", true))
                return null;
            return node;
        }

        //----------------------------------------------------------------------
        public static TInterval Get_DiameterInterval(this XmlNode ARootNode, string AIntervalName, TInterval ADefault)
        {
            // Only a child carrying both df and da counts. For example, a tip child with df 40 and
            // da 52 gives the interval 40 to 52, while one without da returns ADefault.
            XmlNode intervalNode = ARootNode.GetNode(AIntervalName + "[@df and @da]");
            if (intervalNode != null)
            {
                return new TInterval(
                    intervalNode.GetAttributeValue<double>("df", double.NaN),
                    intervalNode.GetAttributeValue<double>("da", double.NaN));
            }
            return ADefault;
        }
        //----------------------------------------------------------------------
        public static TInterval Get_HeightInterval(this XmlNode ARootNode, string AIntervalName, TInterval ADefault)
        {
            // Same rule, with zu as the lower and zo as the upper height.
            XmlNode intervalNode = ARootNode.GetNode(AIntervalName + "[@zu and @zo]");
            if (intervalNode != null)
            {
                return new TInterval(
                    intervalNode.GetAttributeValue<double>("zu", double.NaN),
                    intervalNode.GetAttributeValue<double>("zo", double.NaN));
            }
            return ADefault;
        }
    }
}
