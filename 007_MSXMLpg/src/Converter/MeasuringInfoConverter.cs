#region Using-Direktiven

using System;
using System.Resources;

using MSXML2;

using Zenlelio.DortaRa.InvoluteNX.Common;

#endregion

namespace Zenlelio.DortaRa.InvoluteNX.Converter
{
  /// <summary>
  /// Tranformationsklasse für den Bereich "Messung"
  /// </summary>
  public class MeasuringInfoConverter : BaseConverter
  {
    #region Construction
    public MeasuringInfoConverter(ILoggerNX ALogger)
      : base(ALogger)
    {
    }
    #endregion

    #region BaseConverter: Interface
    /// <summary>
    /// Maps the source 'measurement' node onto the target's 'measurement' node. It returns true
    /// when done or when the source has no 'measurement'; otherwise it returns the result of Report
    /// if the target node is missing.
    /// </summary>
    internal override bool DoConvert(IXMLDOMDocument AProDatastore, IXMLDOMDocument3 ANXDatastore)
    {
      var wRootNX = ANXDatastore?.GetNode("/*");
      var wMeasurement = AProDatastore?.GetNode("/*/measurement");
      var wMeasurementNX = wRootNX?.GetNodeExt("measurement", true, true);

      if (wMeasurement == null)
      {
        // Without a source measurement, the target's measurement node is dropped rather than left
        // empty.
        wMeasurementNX.Remove();
        return true;
      }
      if (wMeasurementNX == null)
        return Report("'measurement' - Knoten nicht gefunden!", LoggerPriority.Error);

      TransferAttributes(wMeasurement, wMeasurementNX);
      
      foreach (IXMLDOMNode wNode in wMeasurement.GetNodes("*"))
      {
        // Deep copy into the target document; it is not attached until one of the branches below
        // places it.
        var wChildNX = ANXDatastore.importNode(wNode, true);

        // je nach Knotenname umwandeln
        switch (wChildNX.GetNodeName())
        {
          case "lead":
            var strDirection = wChildNX.GetAttributeValue("direction");

            // Only leads with direction tip or root become helix; any other lead stays a lead.
            if (strDirection == "tip" || strDirection == "root")
            {
              // neuen Knoten helix an das Ende des Liste anhängen 
              IXMLDOMElement helixChildNX = wMeasurementNX.AddElement("helix");
              // Kopiere "alle" Elemente der Knoten lead in den  neuen Knoten helix 
              TransferAttributes(wChildNX, helixChildNX);
              // Only element children are carried over, since GetNodes("*") skips text and comment
              // nodes.
              TransferChildNodes(wChildNX, helixChildNX);
              // Lösche Knoten lead 
              wChildNX.Remove();
              // Tausche die Knoten lead mit helix 
              wChildNX = helixChildNX;
            }
            else
            {
              // Knoten an das Ende der Liste anhängen 
              wChildNX = wMeasurementNX.appendChild(wChildNX);
            }

            break;
          case "axialpitch":
            // neuen Knoten axial_pitch an das Ende des Liste anhängen 
            IXMLDOMElement axialPitchChildNX = wMeasurementNX.AddElement("axial_pitch");
            // Kopiere "alle" Elemente der Knoten axialpitch in den neuen Knoten axial_pitch 
            TransferAttributes(wChildNX, axialPitchChildNX);
            TransferChildNodes(wChildNX, axialPitchChildNX);
            // Lösche Knoten axialpitch
            wChildNX.Remove();
            // Tausche die Knoten axialpitch mit axial_pitch 
            wChildNX = axialPitchChildNX;
            break;
          default:
            // Knoten an das Ende der Liste anhängen 
            wChildNX = wMeasurementNX.appendChild(wChildNX);
            break;
        }

        // Runs after renaming, so helix and axial_pitch also get the da/df and zu/zo conversion.
        UpdateNode(wChildNX);
      }

      return true;
    }

    // Kopiere "alle" Eigenschaften der Attribute 
    private void TransferAttributes(IXMLDOMNode ASource, IXMLDOMNode ATarget)
    {
      foreach (IXMLDOMAttribute wAttr in ASource.attributes)
      {
        bool wResult;
        string wNewValue = Utilities.ConvertVariant<string>(wAttr.nodeTypedValue, "", out wResult);
        
        // A failed conversion is logged, but copying goes on and the attribute is still set.
        if (!wResult)
          Report("Attribute value conversion failed for attribute " + wAttr.nodeName, LoggerPriority.Error);

        ATarget.SetAttributeValue(wAttr.nodeName, wNewValue);
      }
    }

    // Kopiert Kindknoten vom Source Element zum Target Element
    private void TransferChildNodes(IXMLDOMNode ASource, IXMLDOMElement ATarget)
    {
      foreach (IXMLDOMNode child in ASource.GetNodes("*"))
      {
        // bereits existierende Knoten werden "verschoben"
        ATarget.appendChild(child);
      }
    }

    // Knoten anpassen
    private void UpdateNode(IXMLDOMNode ANode)
    {
      // Knoten da und df in Attribute umwandeln
      var wDA = ANode.GetNode("da");
      var wDF = ANode.GetNode("df");

      // Both must exist; a lone da or df stays a child element.
      if (wDA != null && wDF != null)
      {
        ANode
          .SetAttributeValue("da", wDA.GetValue2(""))
          .SetAttributeValue("df", wDF.GetValue2(""));

        wDA.Remove();
        wDF.Remove();
      };
      // Knoten zu und zo in Attribute umwandeln
      var wZU = ANode.GetNode("zu");
      var wZO = ANode.GetNode("zo");

      // Same pair rule as da/df: a lone zu or zo is left unchanged.
      if (wZU != null && wZO != null)
      {
        ANode
          .SetAttributeValue("zu", wZU.GetValue2(""))
          .SetAttributeValue("zo", wZO.GetValue2(""));
          
        wZU.Remove();
        wZO.Remove();
      };

      // alle Kindknoten updaten
      foreach (IXMLDOMNode child in ANode.GetNodes("*"))
        UpdateNode(child);
    }
    #endregion
  }
}
