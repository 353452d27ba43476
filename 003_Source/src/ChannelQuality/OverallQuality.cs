/*
 * Holds one quality result for a tolerance feature and writes it as a "quality" XML element under
 * the child node named by the point object type. The constructor stores every value and starts
 * with an empty error. Write emits only the optional attributes that carry values and puts the
 * quality class name in as the element text.
 */
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Tolerance;


namespace Zenlelio.DortaRa.InvoluteNX.ChannelQuality
{
  internal class OverallQuality
  {
    #region -|- Properties -|-

    internal GalreriaToleranceFeature Feature;
    internal string Direction;
    internal int TaskID;
    internal string QualityGroupName;
    internal GalreriaToleranceClass QualityClass;
    internal bool OoQ;
    internal string PointObjectTypeName;

    /// <summary>
    /// Starts empty; if set to non-blank text before Write, it is written in place of the ooQ flag.
    /// </summary>
    internal string Error;

    #endregion -|- Properties -|-

    #region -|- Constructors -|-

    public OverallQuality(GalreriaToleranceFeature AToleranceFeature, string ADirection, int ATaskID, string AQualityGroupName, GalreriaToleranceClass AQualityClass, bool AIsOutOfQuality, string APointObjectTypeName)
    {
      Feature = AToleranceFeature;
      Direction = ADirection;
      TaskID = ATaskID;
      QualityGroupName = AQualityGroupName;
      QualityClass = AQualityClass;
      OoQ = AIsOutOfQuality;
      PointObjectTypeName = APointObjectTypeName;

      Error = string.Empty;
    }

    #endregion -|- Constructors -|-

    #region -|- Operations -|-

    internal void Write(MSXML2.IXMLDOMNode AQualityNode)
    {
      // Each call appends a new quality element, so calling Write twice writes the result twice.
      MSXML2.IXMLDOMElement QualityElement = AQualityNode.GetNodeExt(PointObjectTypeName, true).AddElement("quality");

      QualityElement.SetAttributeValue("type", Feature.Name);

      if (!string.IsNullOrWhiteSpace(Direction))
      {
        QualityElement.SetAttributeValue("direction", Direction);
      }

      // int.MinValue marks a missing task id, so only that value omits tid; zero or negative ids
      // are still written.
      if (TaskID!=int.MinValue)
      {
        QualityElement.SetAttributeValue("tid", TaskID);
      }

      if (!string.IsNullOrWhiteSpace(QualityGroupName))
      {
        QualityElement.SetAttributeValue("quality_standard", QualityGroupName);
      }

      // An error takes precedence: while Error is set, ooQ is never written, even when OoQ is
      // true.
      if (!string.IsNullOrWhiteSpace(Error))
      {
        QualityElement.SetAttributeValue("error", Error);
      }
      else
      {
        // The flag is written only when true; false leaves the attribute out entirely.
        if (OoQ)
        {
          QualityElement.SetAttributeValue("ooQ", OoQ);
        }
      }

      QualityElement.SetValue(".", QualityClass.Name);
    }

    #endregion -|- Operations -|-
  }
}
