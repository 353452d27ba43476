/*
 * Reads, writes and cross-links an XML gear-evaluation datastore held in MSXML DOM nodes, mostly
 * through extension methods. Reader helpers pull parameters, options, intervals and tolerances
 * from enabled nodes, and fall back to caller defaults when a node or attribute is missing. Writer
 * helpers build option/parameter trees and result feature and value elements, and stamp error
 * attributes. Result elements are tied back to their task through the tid attribute and to their
 * evaluation through the parent's rid attribute. Lookup helpers then use these links to resolve
 * task, feature, evaluation and quality-standard nodes, and to compare result subtrees.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using MSXML2;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  /// <summary>
  /// Stateless: every member works only on the DOM nodes passed in and on the element and attribute
  /// names held in Datastore, so callers may use any of them in any order.
  /// </summary>
  public static class DOMDatastore
  {
    /// <summary>
    /// Version resolution reads two places. The legacy system/datastore/version element comes first
    /// and defaults to 1. A version attribute on the root element, if present, then overrides it.
    /// Example: element 2 and root attribute 3 give 3; element 2 and no attribute give 2; neither
    /// gives 1.
    /// </summary>
    public static int
      GetDatastoreVersion(this IXMLDOMDocument3 ADatastore)
    {
      int v = ADatastore.GetValue(
        "/*/" + Datastore.systemNode + "/datastore/version",
        1
        );

      // The legacy value is passed in as the default, so it survives only when the root attribute
      // is absent.
      v = /// use the new GDIF FW >= 3.2.23398
        ADatastore.GetValue(
          "/*/@" + Datastore.versionNode,
          v
        );

      return v;
    }

    #region manipulate common Parameter/Option data

    /// <summary>
    /// Finds the first parameter child whose name attribute equals AParameterName, then hides it
    /// (returns null) when its enabled attribute is false. A missing enabled attribute counts as
    /// enabled.
    /// </summary>
    public static IXMLDOMNode
      GetParameterNode(
        this IXMLDOMNode ARootNode,
        string AParameterName)
    {
      // The name is inserted into the XPath predicate as is, so a name containing a single quote
      // changes the expression.
      IXMLDOMNode parameterNode = ARootNode?.GetNode(
        $"{Datastore.parameterNode}[@{Datastore.nameAtt}='{AParameterName}']"
        );

      if (!parameterNode.GetAttributeValue(Datastore.enabledNode, true))
      {
        return null;
      }

      return parameterNode;
    }

    /// <summary>
    /// Each typed GetParameter overload works the same way: resolve the enabled parameter node,
    /// then read its value attribute as the type of ADefault. ADefault is returned both when the
    /// node is missing or disabled and when the value attribute is absent.
    /// </summary>
    public static string
      GetParameter(
        this IXMLDOMNode ARootNode,
        string AParameterName,
        string ADefault)
    {
      IXMLDOMNode parameterNode = ARootNode.GetParameterNode(
        AParameterName);

      if (parameterNode == null)
      {
        return ADefault;
      }

      return parameterNode.GetAttributeValue(
        Datastore.valueNode,
        ADefault);
    }

    public static int
      GetParameter(
        this IXMLDOMNode ARootNode,
        string AParameterName,
        int ADefault)
    {
      IXMLDOMNode parameterNode = ARootNode.GetParameterNode(
        AParameterName);

      if (parameterNode == null)
      {
        return ADefault;
      }

      return parameterNode.GetAttributeValue(
        Datastore.valueNode,
        ADefault);
    }

    public static double
      GetParameter(
        this IXMLDOMNode ARootNode,
        string AParameterName,
        double ADefault)
    {
      IXMLDOMNode parameterNode = ARootNode.GetParameterNode(
        AParameterName);

      if (parameterNode == null)
      {
        return ADefault;
      }

      return parameterNode.GetAttributeValue(
        Datastore.valueNode,
        ADefault);
    }

    public static bool
      GetParameter(
        this IXMLDOMNode ARootNode,
        string AParameterName,
        bool ADefault)
    {
      IXMLDOMNode parameterNode = ARootNode.GetParameterNode(
        AParameterName);

      if (parameterNode == null)
      {
        return ADefault;
      }

      return parameterNode.GetAttributeValue(
        Datastore.valueNode,
        ADefault);
    }

    /// <summary>
    /// Same lookup as GetParameterNode, but for option children. A disabled option is reported as
    /// null, so callers cannot tell it apart from a missing one.
    /// </summary>
    public static IXMLDOMNode
      GetOptionNode(
        this IXMLDOMNode AOptionsNode,
        string AOptionName)
    {
      IXMLDOMNode optionNode = AOptionsNode?.GetNode(
        $"{Datastore.optionNode}[@{Datastore.nameAtt}='{AOptionName}']"
        );

      if (!optionNode.GetAttributeValue(Datastore.enabledNode, true))
      {
        return null;
      }

      return optionNode;
    }

    /// <summary>
    /// The typed GetOption overloads read an enabled option's value attribute. They return ADefault
    /// for a missing option, a disabled option, or a missing value.
    /// </summary>
    public static bool
      GetOption(
        this IXMLDOMNode AOptionsNode,
        string AOptionName,
        bool ADefault)
    {
      IXMLDOMNode optionNode = AOptionsNode.GetOptionNode(
        AOptionName);

      if (optionNode == null)
      {
        return ADefault;
      }

      return optionNode.GetAttributeValue(
        Datastore.valueNode,
        ADefault);
    }

    public static int
      GetOption(
        this IXMLDOMNode AOptionsNode,
        string AOptionName,
        int ADefault)
    {
      IXMLDOMNode optionNode = AOptionsNode.GetOptionNode(
        AOptionName);

      if (optionNode == null)
      {
        return ADefault;
      }

      return optionNode.GetAttributeValue(
        Datastore.valueNode,
        ADefault);
    }

    public static double
      GetOption(
        this IXMLDOMNode AOptionsNode,
        string AOptionName,
        double ADefault)
    {
      IXMLDOMNode optionNode = AOptionsNode.GetOptionNode(
        AOptionName);

      if (optionNode == null)
      {
        return ADefault;
      }

      return optionNode.GetAttributeValue(
        Datastore.valueNode,
        ADefault);
    }

    /// <summary>
    /// The string overload defaults to null, so a caller passing no default gets null for a missing
    /// or disabled option.
    /// </summary>
    public static string
      GetOption(
        this IXMLDOMNode AOptionsNode,
        string AOptionName,
        string ADefault = null)
    {
      IXMLDOMNode optionNode = AOptionsNode.GetOptionNode(
        AOptionName);

      if (optionNode == null)
      {
        return ADefault;
      }

      if (optionNode.GetAttributeValue(
        Datastore.enabledNode,
        true))
      {
        return optionNode.GetAttributeValue(
          Datastore.valueNode,
          ADefault);
      }

      return ADefault;
    }

    /// <summary>
    /// Writes one key/value as an option element, or as a parameter element when AIsParameter is
    /// set, under AParentNode. Scalars go into the value attribute. A KeyValuePair or a sequence of
    /// KeyValuePairs is written as nested parameter children, so composite options become trees.
    /// Example: key "limits" with value {("a",1),("b",2.5)} gives an option named limits holding
    /// two parameter children with values 1 and 2.5. A null value writes nothing and returns null.
    /// </summary>
    public static IXMLDOMNode
      CreateOptionNode(
        this IXMLDOMNode AParentNode,
        KeyValuePair<string, object> AOption,
        bool AIsParameter = false,
        bool AOnlySingleOption = true)
    {
      if (AOption.Value == null)
      {
        /// nothing to write there
        return null;
      }

      IXMLDOMNode optionNode;

      // For parameters, the parent's own value attribute is removed first, so a parent holds
      // either a scalar value or child parameters, not both.
      if (AIsParameter)
      {
        AParentNode.DeleteAttribute(Datastore.valueNode);

        // With AOnlySingleOption, an existing enabled node with the same name is returned
        // unchanged. Its value is not updated, and the new value is dropped.
        if (AOnlySingleOption)
        {
          optionNode = AParentNode.GetParameterNode(AOption.Key);

          if (optionNode != null)
          {
            /// only a single or accumulative option node allowed
            return optionNode;
          }
        }

        optionNode = AParentNode.AddElement(Datastore.parameterNode);
      }
      else
      {
        if (AOnlySingleOption)
        {
          optionNode = AParentNode.GetOptionNode(AOption.Key);

          if (optionNode != null)
          {
            /// only a single or accumulative option node allowed
            return optionNode;
          }
        }

        optionNode = AParentNode.AddElement(Datastore.optionNode);
      }

      // The name is set before the value so that nested children created below land in an already
      // named element.
      optionNode.SetAttributeValue(
          Datastore.nameAtt,
          AOption.Key);

      // C# evaluates the default label last whatever its position, so the NamedInterval case below
      // is still matched for NamedInterval values. A string is caught by its own case before the
      // sequence test in default.
      switch (AOption.Value)
        {
          case int AIntValue:

            optionNode.SetAttributeValue(
              Datastore.valueNode,
              AIntValue
              );

            break;
          case double ADoubleValue:

            optionNode.SetAttributeValue(
              Datastore.valueNode,
              ADoubleValue
              );

            break;
          case bool ABooleanValue:

            optionNode.SetAttributeValue(
              Datastore.valueNode,
              ABooleanValue
              );

            break;
          case string AStringValue:

            optionNode.SetAttributeValue(
              Datastore.valueNode,
              AStringValue
              );

            break;
          // A single nested pair recurses with AIsParameter true, passing AOnlySingleOption down.
          // The child therefore also strips this node's value attribute.
          case KeyValuePair<string, object> ASingleCompositeValue:

            optionNode.CreateOptionNode(
              ASingleCompositeValue,
              true,
              AOnlySingleOption
              );

            break;
          default:

            // Any other value that is not a sequence of KeyValuePairs (for example a float or a
            // DateTime) falls through without writing a value. The empty-node check below then
            // removes the element.
            if (AOption.Value is IEnumerable<KeyValuePair<string, object>> AOptionNodes)
            {
              foreach (KeyValuePair<string, object> childOption in AOptionNodes)
              {
                optionNode.CreateOptionNode(
                  childOption,
                  true,
                  AOnlySingleOption
                  );
              }
              break;
            }

            break;
          // An interval writes an "interval" child whose two attribute names come from the
          // interval itself (StartName/EndName). When IsNaN is set, no child is written and the
          // option is pruned below.
          case NamedInterval AInterval:
            /// expect to have two lower and upper values

            if (!AInterval.IsNaN)
            {
              optionNode.AddElement("interval")
                .SetAttributeValue(
                  AInterval.StartName,
                  AInterval.Start
                  )
                .SetAttributeValue(
                  AInterval.EndName,
                  AInterval.End
                  );
            }

            break;
        }

      // Prunes an option or parameter that ended up with neither a value attribute nor children.
      // The reference is still returned to the caller after DeleteNode.
      if (
        optionNode != null
        && !optionNode.HasAttribute(Datastore.valueNode)
        && !optionNode.hasChildNodes()
        )
      {
        /// no naked and empty option or parameter nodes, thanks!
        optionNode.DeleteNode(".");
      }

      return optionNode;
    }

    /// <summary>
    /// Convenience overload that wraps key and value into a KeyValuePair. It keeps the same
    /// defaults: option element, single-instance.
    /// </summary>
    public static IXMLDOMNode
      CreateOptionNode(
        this IXMLDOMNode AParentNode,
        string AKey,
        object AValue,
        bool AIsParameter = false,
        bool AOnlySingleOption = true
      )
    {
      return AParentNode.CreateOptionNode(
        new KeyValuePair<string, object>(
          AKey,
          AValue
        ),
        AIsParameter: AIsParameter,
        AOnlySingleOption: AOnlySingleOption
      );
    }

    /// <summary>
    /// Always writes a parameter element. Note that CreateOptionNode then also removes
    /// AParentNode's own value attribute.
    /// </summary>
    public static IXMLDOMNode
      CreateParameterNode(
        this IXMLDOMNode AParentNode,
        string AKey,
        object AValue,
        bool AOnlySingleOption = true
      )
    {
      return AParentNode.CreateOptionNode(
        new KeyValuePair<string, object>(
          AKey,
          AValue
        ),
        true, ///always a parameter
        AOnlySingleOption
        );
    }

    #endregion

    #region Common Data Readers

    /// <summary>
    /// Converts both ends of a diameter interval with InvoluteMath.DiameterToRho against the same
    /// base diameter. A null interval passes through as null.
    /// </summary>
    public static TInterval
      DiameterToRho(
        this TInterval ADiameterInterval,
        double ABaseDiameter
      )
    {
      if (ADiameterInterval == null)
      {
        return null;
      }

      return new TInterval(
        InvoluteMath.DiameterToRho(
          ADiameterInterval.Start,
          ABaseDiameter),
        InvoluteMath.DiameterToRho(
          ADiameterInterval.End,
          ABaseDiameter));
    }

    /// <summary>
    /// Builds a diameter interval only when both df and da attributes exist. If either is missing,
    /// or the node is null, the result is built from ADefault instead.
    /// </summary>
    public static TInterval
      Get_DiameterInterval(
        this IXMLDOMNode AIntervalNode,
        TInterval ADefault = null
      )
    {
      if (
        AIntervalNode != null
        && AIntervalNode.HasAttribute("df")
        && AIntervalNode.HasAttribute("da")
        )
      {
        return new TInterval(
          AIntervalNode.GetAttributeValue("df", double.NaN),
          AIntervalNode.GetAttributeValue("da", double.NaN))
          ;
      }

      return new TInterval(ADefault);
    }

    /// <summary>
    /// Height counterpart of Get_DiameterInterval. Both zu and zo must be present, otherwise the
    /// result comes from ADefault.
    /// </summary>
    public static TInterval
      Get_HeightInterval(
        this IXMLDOMNode AIntervalNode,
        TInterval ADefault = null
        )
    {
      if (
        AIntervalNode != null
        && AIntervalNode.HasAttribute("zu")
        && AIntervalNode.HasAttribute("zo")
        )
      {
        return new TInterval(
          AIntervalNode.GetAttributeValue("zu", double.NaN),
          AIntervalNode.GetAttributeValue("zo", double.NaN))
          ;
      }

      return new TInterval(ADefault);
    }

    /// <summary>
    /// Missing attributes give start 0 and end -1. Unlike the other interval readers, there is no
    /// null check on AIntervalNode.
    /// </summary>
    public static TIndexInterval
      Get_IndexInterval(
        this IXMLDOMNode AIntervalNode
        )
    {
      return new TIndexInterval(
        AIntervalNode.GetAttributeValue("start", 0),
        AIntervalNode.GetAttributeValue("end", -1));
    }

    #endregion Common Data Readers

    #region Datastore manipulations in Output-Stage 

    /// <summary>
    /// Selects the first feature child of the task with the given type attribute and passes it
    /// through WhereIsEnabled.
    /// </summary>
    public static IXMLDOMNode
      GetFeatureNode(
        this IXMLDOMNode ATaskNode,
        string AFeatureType)
    {
      return ATaskNode
        .GetNode($"{Datastore.featureNode}[@type='{AFeatureType}']")
        .WhereIsEnabled();
    }

    /// <summary>
    /// Appends a result feature element copying the source feature's type, its name (the type when
    /// the name is absent) and the task's tid (-1 when absent). Returns null for a null or disabled
    /// feature, or one with a blank type.
    /// </summary>
    public static IXMLDOMElement
      CreateResultFeatureNode(this IXMLDOMNode ATaskNode, IXMLDOMNode AResultNode, IXMLDOMNode AFeatureNode)
    {
      if (
        AFeatureNode == null
        || !AFeatureNode.GetAttributeValue("enabled", true))
      {
        return null;
      }

      string
        featureType = AFeatureNode.GetAttributeValue(
          Datastore.typeNode, string.Empty);

      if (string.IsNullOrWhiteSpace(featureType))
      {
        return null;
      }

      string
        featureName = AFeatureNode.GetAttributeValue(
          Datastore.nameNode, featureType);

      int tid = ATaskNode.GetAttributeValue(
          Datastore.tidNode,
          -1);

      // A result may hold only one feature per (type, name, tid) triple. A second attempt throws
      // instead of creating a duplicate element.
      if (
        AResultNode.GetNode(
          $"feature[(@type='{featureType}') and (@name='{featureName}') and (@tid='{tid}')]") != null)
      {
        throw new Exception($"processing error: feature (type: '{featureType}'| name: '{featureName}' | tid: '{tid}') not unique: {{66366186-16A1-4B5E-8112-0A4CFF3435A7}}");
      }

      IXMLDOMElement
        resultFeatureNode = AResultNode.AddElement(Datastore.featureNode);

      resultFeatureNode.SetAttributeValue(Datastore.typeNode, featureType);
      resultFeatureNode.SetAttributeValue(Datastore.nameNode, featureName);
      resultFeatureNode.SetAttributeValue(Datastore.tidNode, tid);

      return resultFeatureNode;
    }

    /// <summary>
    /// Out-parameter variant of CreateResultFeatureNode. It also hands back the feature's tolerance
    /// child, and returns false rather than null when nothing was created. Both outs are set to
    /// null first so every early return leaves them defined.
    /// </summary>
    public static bool
      CreateResultFeatureNode(
        this IXMLDOMNode ATaskNode,
        IXMLDOMNode AResultNode,
        IXMLDOMNode AFeatureNode,
        out IXMLDOMNode AResultFeature,
        out IXMLDOMNode AFeatureTolerance
        )
    {
      AResultFeature = null;
      AFeatureTolerance = null;

      if (
        AFeatureNode == null
        || !AFeatureNode.GetAttributeValue(Datastore.enabledNode, true))
      {
        return false;
      }

      string
        featureType = AFeatureNode.GetAttributeValue(
          Datastore.typeNode, string.Empty);

      if (string.IsNullOrWhiteSpace(featureType))
      {
        return false;
      }

      string
        featureName = AFeatureNode.GetAttributeValue(
          Datastore.nameNode, featureType);

      int tid = ATaskNode.GetAttributeValue(
          Datastore.tidNode,
          -1);

      // Same uniqueness rule as the other overload. The check runs before anything is appended, so
      // a throw leaves AResultNode unchanged.
      if (
        AResultNode.GetNode(
          $"feature[(@type='{featureType}') and (@name='{featureName}') and (@tid='{tid}')]") != null)
      {
        throw new Exception($"processing error: feature (type: '{featureType}'| name: '{featureName}' | tid: '{tid}') not unique: {{66366186-16A1-4B5E-8112-0A4CFF3435A7}}");
      }

      // A tolerance child whose enabled attribute is false is reported as null, as if it were
      // absent.
      AFeatureTolerance = AFeatureNode.GetNode(Datastore.toleranceNode);
      AFeatureTolerance = AFeatureTolerance.GetAttributeValue(Datastore.enabledNode, true) ? AFeatureTolerance : null;

      AResultFeature = AResultNode.AddElement(Datastore.featureNode)
        .SetAttributeValue(Datastore.typeNode, featureType)
        .SetAttributeValue(Datastore.nameNode, featureName)
        .SetAttributeValue(Datastore.tidNode, tid);
      return true;
    }

    /// <summary>
    /// An errorcode attribute greater than zero marks the evaluation as failed. A missing
    /// attribute, zero or a negative code counts as OK.
    /// </summary>
    public static bool IsEvaluationOK(
      this IXMLDOMNode ANode
      )
    {
      IXMLDOMNode errorCode = ANode.GetNode("@errorcode");
      if (errorCode != null && errorCode.GetValue(".", 0) > 0)
      {
        return false;
      }
      else
      {
        return true;
      }
    }

    /// <summary>
    /// Uses a non-short-circuit |, so the attribute is read even when AAllSpecificMain is true. The
    /// result is true when the flag is set or when the specific attribute equals the main marker. A
    /// missing attribute compares as "".
    /// </summary>
    public static bool
      IsSpecificMain(
        this IXMLDOMNode ANode,
        bool AAllSpecificMain
        )
    {
      return (ANode.GetValue("@" + Datastore.specific, "") == Datastore.specificMain) | AAllSpecificMain;
    }

    /// <summary>
    /// Appends one value element per non-NaN entry, carrying its index, and tags the entries at
    /// AMin and AMax with a characteristic. NaN entries are skipped, but the indices of the others
    /// keep their original positions. Null node or values returns the node untouched.
    /// </summary>
    public static IXMLDOMNode
      DoStoreVectorND(
          this IXMLDOMNode AValuesNode,
          IList<double> AValues,
          double AMean,
          int AMin,
          int AMax
        )
    {
      if (AValuesNode == null || AValues == null)
      {
        return AValuesNode;
      }
      for (int i = 0; i < AValues.Count; i++)
      {
        double value = AValues[i];
        if (!double.IsNaN(value))
        {
          var node = AValuesNode.AddElement(Datastore.valueNode)
            .SetAttributeValue(Datastore.indexNode, i)
            .SetValue(".", value);

          // When AMin and AMax are the same index, the maximum tag is written after the minimum
          // tag.
          if (i == AMin)
          {
            node.SetAttributeValue(Datastore.characteristicNode, Datastore.minimumNode);
          }
          if (i == AMax)
          {
            node.SetAttributeValue(Datastore.characteristicNode, Datastore.maximumNode);
          }
        }
      }

      // Single-value case. With one value and AMin = AMax = 0, the loop writes index 0 tagged as
      // maximum, and this step adds a separate, index-less minimum element with the same value.
      if (AMin == 0
        && AMax == 0
        && AValues.Count == 1
        && !double.IsNaN(AValues[0]))
      {
        /// only if exactly one single value present
        AValuesNode.AddElement(Datastore.valueNode)
            .SetAttributeValue(Datastore.characteristicNode, Datastore.minimumNode)
            .SetValue(".", AValues[0]);
      }

      double mean = AMean;

      // A missing mean is derived as the midpoint of the min and max entries, only when both
      // indices are in 1..Count-1. Index 0 is excluded by the > 0 tests. Example: values [5,1,9],
      // AMin 1, AMax 2 give mean (1+9)/2 = 5.
      if (
        double.IsNaN(mean)
        && AMin > 0 && AMin < AValues.Count()
        && AMax > 0 && AMax < AValues.Count()
        )
      {
        /// not set!
        mean = (AValues[AMin] + AValues[AMax]) / 2; /// simple mean of mini and maxi...
      }

      // No mean element is written when neither a mean was given nor one could be derived.
      if (!double.IsNaN(mean))
      {
        AValuesNode.AddElement(Datastore.valueNode)
          .SetAttributeValue(Datastore.characteristicNode, Datastore.meanNode)
          .SetValue(".", mean);
      }

      return AValuesNode;
    }

    /// <summary>
    /// Set-based variant: any number of indices may be tagged as minimum or maximum. An index in
    /// both sets is tagged only as maximum. The mean is written only when passed in; it is never
    /// derived here.
    /// </summary>
    public static IXMLDOMElement
      DoStoreVectorND(
          this IXMLDOMElement AValuesNode,
          IEnumerable<double> AValues,
          double AMean,
          IEnumerable<int> AMinIndices,
          IEnumerable<int> AMaxIndices
        )
    {
      if (AValuesNode == null || AValues == null)
      {
        return AValuesNode;
      }

      bool hasMin = false;
      int index = -1;
      foreach (double value in AValues)
      {
        index++;
        if (!double.IsNaN(value))
        {
          var newNode = AValuesNode.AddElement(Datastore.valueNode)
            .SetAttributeValue(Datastore.indexNode, index)
            .SetValue(value);

          // Contains is evaluated for every stored value, so cost grows with values times indices.
          bool isMin = AMinIndices != null && AMinIndices.Contains(index);
          bool isMax = AMaxIndices != null && AMaxIndices.Contains(index);

          if (isMin && !isMax)
          {
            newNode.SetAttributeValue(Datastore.characteristicNode, Datastore.minimumNode);

            // Inside this branch the value is already known to be non-NaN, so hasMin becomes true
            // as soon as any index is tagged as minimum.
            hasMin |= !double.IsNaN(value);
          }

          if (isMax)
          {
            newNode.SetAttributeValue(Datastore.characteristicNode, Datastore.maximumNode);
          }
        }
      }

      // When no element received a minimum tag (every min index was NaN, out of the stored set, or
      // also a max), an extra index-less minimum element is added. Its value is the entry at the
      // first min index. Example: values [3,7], min {1}, max {1} gives index 1 tagged maximum plus
      // an extra minimum element holding 7.
      if (!hasMin && AMinIndices != null && AMinIndices.Count() > 0)
      {
        AValuesNode.AddElement(Datastore.valueNode)
            .SetAttributeValue(Datastore.characteristicNode, Datastore.minimumNode)
            .SetValue(".", AValues.ElementAt(AMinIndices.First()));
      }

      if (!double.IsNaN(AMean))
      {
        AValuesNode.AddElement(Datastore.valueNode)
          .SetAttributeValue(Datastore.characteristicNode, Datastore.meanNode)
          .SetValue(AMean);
      }

      return AValuesNode;
    }


    /// <summary>
    /// Writes a single value element with its type, name, optional characteristic and tid, and only
    /// when AIsValid is set. This is a plain static method, not an extension. ACharacteristic must
    /// not be null because its Length is read; pass "" to omit the attribute.
    /// </summary>
    public static void
      DoStoreResultsSingleValue(
        IXMLDOMNode ADatastoreNode,
        bool AIsValid,
        string AType,
        string AName,
        string ACharacteristic,
        int ATid,
        double AValue
        )
    {
      if (AIsValid)
      {
        IXMLDOMNode resultValueNode = ADatastoreNode.AddElement(Datastore.valueNode);
        resultValueNode.SetValue(".", AValue);
        resultValueNode.SetValue("@" + Datastore.typeNode, AType);
        resultValueNode.SetValue("@" + Datastore.nameNode, AName);
        if (ACharacteristic.Length > 0)
        {
          resultValueNode.SetValue("@" + Datastore.characteristicNode, ACharacteristic);
        }
        resultValueNode.SetValue("@" + Datastore.tidNode, ATid);
      }
    }

    #endregion Datastore manipulations in Output-Stage

    #region general XML and XXP stuff

    /// <summary>
    /// Makes sure the destination root holds the system, nominals, identification, evaluation and,
    /// when AResults is set, results sections. Returns false only when there is no destination or
    /// no root could be obtained.
    /// </summary>
    public static bool
      EnsureRootStructure(
        IXMLDOMDocument3 ADestination,
        IXMLDOMDocument3 ASource = null,
        bool AResults = true
        )
    {
      if (ADestination == null)
      {
        return false;
      }

      IXMLDOMNode
        nodeS = ASource.GetNode("/*"),
        nodeD = ADestination.GetNode("/*");

      // With a source root, each section is deep-imported (importNode with true) from the source
      // and replaces the destination's section in place. Without one, only GetNodeExt is called on
      // the destination root.
      void copyOrMakeNode(string ANodeName)
      {
        if (nodeS == null)
        {
          nodeD.GetNodeExt(ANodeName);
        }
        else
        {
          nodeD.replaceChild(
            ADestination.importNode(nodeS.GetNodeExt(ANodeName), true),
            nodeD.GetNodeExt(ANodeName));
        }
      }

      // An empty destination first receives a new root element named by
      // Datastore.gearDataInterfaceFormatRoot.
      if (nodeD == null)
      {
        nodeD = ADestination.AddElement(Datastore.gearDataInterfaceFormatRoot);
      }

      if (nodeD == null)
      {
        return false;
      }

      copyOrMakeNode(Datastore.systemNode);
      copyOrMakeNode(Datastore.nominalsNode);
      copyOrMakeNode(Datastore.identificationNode);
      copyOrMakeNode(Datastore.evaluationNode);

      if (AResults)
      {
        copyOrMakeNode(Datastore.resultsNode);
      }

      return true;
    }

    /// <summary>
    /// Resolves the task that produced a result element. tid comes from the result itself and rid
    /// from its parent; either one missing gives null. Example: rid 2 and tid 5 select the task
    /// with tid 5 inside the evaluation child whose rid is 2.
    /// </summary>
    public static IXMLDOMNode
      GetTaskNodeByResultNode(this IXMLDOMNode AResultNode)
    {
      if (AResultNode == null)
      {
        return null;
      }

      int taskID = AResultNode.GetAttributeValue(Datastore.tidNode, -1);

      if (taskID == -1)
      {
        return null;
      }

      int resultID = AResultNode.parentNode.GetAttributeValue(Datastore.ridNode, -1);

      if (resultID == -1)
      {
        return null;
      }

      return AResultNode.ownerDocument.GetNode(
        $"/*/{Datastore.evaluationNode}/*[@{Datastore.ridNode}='{resultID}']" +
        $"/{Datastore.tasksNode}/{Datastore.taskNode}[@{Datastore.tidNode}='{taskID}']");
    }

    /// <summary>
    /// Searches the tasks of every evaluation child and returns the first task with this tid. ANode
    /// is used only to reach its owner document, so tids repeated across evaluations resolve to the
    /// first one.
    /// </summary>
    public static IXMLDOMNode
      GetTaskNodeByID(
        this IXMLDOMNode ANode, int ATaskID)
    {
      if (ANode == null)
      {
        return null;
      }

      return ANode.ownerDocument.GetNode(
        $"/*/{Datastore.evaluationNode}/*/{Datastore.tasksNode}/{Datastore.taskNode}[@{Datastore.tidNode}='{ATaskID}']");
    }



    /// <summary>
    /// Returns "" instead of null both for a null node and for a missing type attribute.
    /// </summary>
    public static string
      GetResultType(
        IXMLDOMNode AResultNode
        )
    {
      if (AResultNode == null)
      {
        return string.Empty;
      }

      return AResultNode.GetAttributeValue(
        Datastore.typeNode,
        string.Empty);
    }

    /// <summary>
    /// The model type is the nominals section's type attribute and defaults to "gear".
    /// GetAdditionalDataNode uses it as a path segment.
    /// </summary>
    public static string
      GetModelType(
        IXMLDOMNode ADatastore)
    {
      return ADatastore.GetValue(
        "/*/" + Datastore.nominalsNode + "/@" + Datastore.typeNode,
        "gear");
    }

    /// <summary>
    /// Reads the export name from the system section and falls back to "unnamed".
    /// </summary>
    public static string
      GetExportName(
        IXMLDOMNode ADatastore)
    {
      return ADatastore.GetValue(
        $"/*/{Datastore.systemNode}/piweb_export/@{Datastore.nameNode}",
        "unnamed");
    }

    #region analyze data elements

    /// <summary>
    /// Finds the evaluation element of a type by relaxing the match step by step. It tries
    /// direction plus link, then link with no direction, then direction with no link, then a node
    /// with neither. The first two steps run only when ALink is not blank. Example: direction
    /// "left", link "L1" accepts a node linked to L1 without direction before an unlinked "left"
    /// node.
    /// </summary>
    public static IXMLDOMNode
      GetEvaluationNode(
        this IXMLDOMNode AEvaluationsNode,
        string AElementType,
        string ADirection,
        string ALink
        )
    {
      IXMLDOMNode node;

      if (!string.IsNullOrWhiteSpace(ALink))
      {
        node = AEvaluationsNode.GetNode(
          AElementType +
          $"[@{Datastore.directionNode}='{ADirection}' and @{Datastore.linkNode}='{ALink}']");

        if (node != null)
        {
          return node;
        }

        /// accept mitigated node without direction

        node = AEvaluationsNode.GetNode(
          AElementType +
          $"[not(@{Datastore.directionNode}) and @{Datastore.linkNode}='{ALink}']");

        if (node != null)
        {
          return node;
        }
      }

      /// casual full direced and not linked node

      node = AEvaluationsNode.GetNode(
          AElementType +
          $"[@{Datastore.directionNode}='{ADirection}' and not(@{Datastore.linkNode})]");

      if (node != null)
      {
        return node;
      }

      /// naked checker node

      node = AEvaluationsNode.GetNode(
          AElementType +
          $"[not(@{Datastore.directionNode}) and not(@{Datastore.linkNode})]");

      if (node != null)
      {
        return node;
      }

      /// done and none matches
      return null;
    }

    /// <summary>
    /// Marked obsolete. It runs the same four-step search as the overload above, but every
    /// dictionary entry other than direction and link becomes an extra attribute condition. If all
    /// four steps fail, the search is repeated without those extra conditions.
    /// </summary>
    [Obsolete("Diese Funktion ist ein Hack zur Verlinkung von Konverter und Auswertung, insbesondere Dreidrahtmaß betreffend.")]
    public static IXMLDOMNode
      GetEvaluationNode(
        this IXMLDOMNode AEvaluationsNode,
        string AElementType,
        Dictionary<string, string> AAttributes
        )
    {
      IXMLDOMNode node;

      // A dictionary without direction or link leaves them "", so the first pass requires an empty
      // direction attribute and the link passes are skipped.
      string direction = "";
      string link = "";
      string type = AElementType;

      foreach (KeyValuePair<string, string> attribute in AAttributes)
      {
        if (attribute.Key == Datastore.directionNode)
        {
          direction = attribute.Value;
        }
        else if (attribute.Key == Datastore.linkNode)
        {
          link = attribute.Value;
        }
        else
        {
          type = type.AddCondition($"@{attribute.Key}='{attribute.Value}'", "and");
        }
      }

      if (!string.IsNullOrWhiteSpace(link))
      {
        node = AEvaluationsNode.GetNode(
          type.AddCondition(
            $"@{Datastore.directionNode}='{direction}' and @{Datastore.linkNode}='{link}'",
            "and"));

        if (node != null)
        {
          return node;
        }

        /// accept mitigated node without direction

        node = AEvaluationsNode.GetNode(
          type.AddCondition(
            $"not(@{Datastore.directionNode}) and @{Datastore.linkNode}='{link}'",
            "and"));

        if (node != null)
        {
          return node;
        }
      }

      /// casual full direced and not linked node

      node = AEvaluationsNode.GetNode(
          type.AddCondition(
            $"@{Datastore.directionNode}='{direction}' and not(@{Datastore.linkNode})",
            "and"));

      if (node != null)
      {
        return node;
      }

      /// naked checker node

      node = AEvaluationsNode.GetNode(
          type.AddCondition(
            $"not(@{Datastore.directionNode}) and not(@{Datastore.linkNode})",
            "and"));

      if (node != null)
      {
        return node;
      }

      return GetEvaluationNode(
      AEvaluationsNode,
        AElementType,
        direction,
        link);
    }

    /// <summary>
    /// Resolves the evaluation element for a result element. It uses the result's element name as
    /// the type and its direction and link attributes, and searches under the document's evaluation
    /// section.
    /// </summary>
    public static IXMLDOMNode
      GetEvaluationNode(
        this IXMLDOMNode AResultNode
        )
    {
      IXMLDOMNode evaluationsNode = AResultNode
        .GetOwnerDocument()
        .GetNode("/*/" + Datastore.evaluationNode);

      string elementType =
        AResultNode.GetNodeName();

      string direction = AResultNode.GetAttributeValue(
        Datastore.directionNode,
        string.Empty);

      string link = AResultNode.GetAttributeValue(
        Datastore.linkNode,
        string.Empty);

      return GetEvaluationNode(
        evaluationsNode,
        elementType,
        direction,
        link);
    }
    /// <summary>
    /// Walks result to task through the tid/rid links, then picks the task's feature with the
    /// result's name attribute. The feature type is not checked, and a result without a name gives
    /// null.
    /// </summary>
    public static IXMLDOMNode
      GetFeatureNodeByResultNode(
        this IXMLDOMNode AResultNode
      )
    {
      if (AResultNode == null)
      {
        return null;
      }

      IXMLDOMNode nodeTask = GetTaskNodeByResultNode(AResultNode);

      if (nodeTask == null)
      {
        return null;
      }

      string featureName = AResultNode.GetAttributeValue(
        Datastore.nameNode,
        string.Empty);

      if (string.IsNullOrEmpty(featureName))
      {
        return null;
      }

      return nodeTask.GetNode($"feature[@name='{featureName}']");
    }

    /// <summary>
    /// Fixed path to nominals/basics/data. The node argument only supplies the owner document.
    /// </summary>
    public static IXMLDOMNode
      GetBasicDataNode(
        IXMLDOMNode ANode
      )
    {
      if (ANode == null)
      {
        return null;
      }

      return ANode.GetOwnerDocument()
        .GetNode($"/*/{Datastore.nominalsNode}/basics/data");
    }

    /// <summary>
    /// The path depends on the model type, so a "gear" model reads
    /// results/gear/additionals/basics/data.
    /// </summary>
    public static IXMLDOMNode
      GetAdditionalDataNode(
        this IXMLDOMNode ANode
      )
    {
      if (ANode == null)
      {
        return null;
      }

      var ownerDocument = ANode.GetOwnerDocument();
      string modelType = GetModelType(ownerDocument);

      return
        ownerDocument
          .GetNode($"/*/{Datastore.resultsNode}/{modelType}/additionals/basics/data");
    }

    /// <summary>
    /// Reads standard_id from the feature's quality child and looks up the nominals quality
    /// standard with that id. A missing id gives null.
    /// </summary>
    public static IXMLDOMNode
      GetQualityStandardNode(
        this IXMLDOMNode AFeatureNode
      )
    {
      if (AFeatureNode == null)
      {
        return null;
      }

      string standardID =
        AFeatureNode
          .GetNode(Datastore.qualityNode)
          .GetAttributeValue(
            Datastore.standard_idNode,
            null);

      if (standardID == null)
      {
        return null;
      }
      else
      {
        return AFeatureNode.ownerDocument.GetNode(
          $"/*/{Datastore.nominalsNode}/quality_standards/standard[@id='{standardID}']");
      }
    }

    /// <summary>
    /// Reads a feature's tolerance band into ATolerance, starting from NaN bounds. ALevel &gt; 0
    /// switches from the normal tolerance to the enabled warning element of that level. AConversed
    /// reports the tolerance's conversed flag. Returns false when no enabled tolerance node exists;
    /// otherwise the result depends on TInterval.IsNaN over the bounds read.
    /// </summary>
    public static bool
      GetTolerances(
        IXMLDOMNode AFeatureNode,
        out TInterval ATolerance,
        out bool AConversed,
        bool AAbsolute = false,
        int ALevel = 0
        )
    {
      ATolerance = new TInterval(double.NaN, double.NaN);
      AConversed = false;

      IXMLDOMNode tolerNode =
        AFeatureNode.GetNode(Datastore.toleranceNode)
        .WhereIsEnabled();

      if (ALevel > 0)
      {
        /// warning level tolerance!
        tolerNode =
          AFeatureNode.GetNode($"{Datastore.warningNode}[@{Datastore.levelNode}='{ALevel}']")
          .WhereIsEnabled();
      }

      if (tolerNode == null)
      {
        return false;
      }

      AConversed = tolerNode.GetAttributeValue(Datastore.conversedNode, false);

      double offset = 0;

      // In absolute mode the nominal value (0 when absent) is added to the bounds read, turning
      // deviations into absolute limits.
      if (AAbsolute)
      {
        offset = AFeatureNode
          .GetNode(Datastore.nominalNode)
          .GetAttributeValue(Datastore.valueNode, 0.0);
      }

      double plain = tolerNode.GetAttributeValue(
        Datastore.plainNode,
        double.NaN
        );

      // A plain tolerance yields a one-sided band from 0. Only the end gets the offset. Example:
      // plain 0.02 with absolute nominal 10 gives Start 0 and End 10.02.
      if (!plain.IsNaN())
      {
        ATolerance.End = plain + offset;
        ATolerance.Start = 0;
      }
      else
      {
        ATolerance.End = tolerNode.GetAttributeValue(
          "upper",
          double.NaN
          ) + offset;

        ATolerance.Start = tolerNode.GetAttributeValue(
          "lower",
          double.NaN
          ) + offset;
      }

      return !ATolerance.IsNaN;
    }

    /// <summary>
    /// ooT takes precedence: true gives OutOfTolerance and false gives InTolerance. Only when ooT
    /// is absent does the mere presence of a warning attribute, whatever its value, give Warning.
    /// Neither gives Unknown.
    /// </summary>
    public static ToleranceStatus
      GetToleranceStatus(
        this IXMLDOMNode AFeatureNode)
    {
      ToleranceStatus status = ToleranceStatus.Unknown;
      
      if (AFeatureNode.HasAttribute("ooT"))
      {
        status = AFeatureNode.GetAttributeValue("ooT", false)
          ?
            ToleranceStatus.OutOfTolerance
          :
            ToleranceStatus.InTolerance;
      }
      else if (AFeatureNode.HasAttribute("warning"))
      {
        status = ToleranceStatus.Warning;
      }

      return status;
    }

    /// <summary>
    /// Die Methode vergleicht zwei Result-Knoten un prüft ob alle
    /// definierten Ergebnisgrößen übereinstimmen.
    /// Anmerkung: Übereinstimmung bedeutet erst einmal nur, dass in beiden die
    /// Ergbnisgröße nicht definiert ist oder beide den gleichen Wert haben.
    /// </summary>
    /// <param name="AResultFeatureNodeA"> enthält das erste Result</param>
    /// <param name="AResultFeatureNodeB"> enthält das zweite Result</param>
    /// <param name="ACompareXPaths"> ist eine Menge von XPath-Ausdrücken der Result-Values </param>
    /// <returns> false, falls die Results nicht typgleich sind </returns>
    public static bool IsResultTypeEqual(
      this IXMLDOMNode AResultFeatureNodeA,
      IXMLDOMNode AResultFeatureNodeB,
      IEnumerable<string> ACompareXPaths
      )
    {
      if (AResultFeatureNodeA == null ||
        AResultFeatureNodeB == null)
      {
        return false;
      }

      // For each XPath the values are compared as numbers first, then as ordinal strings. Only
      // when both strings are blank are the selected subtrees compared structurally. An empty
      // XPath list returns true.
      foreach (string xPath in ACompareXPaths)
      {
        double valueA = AResultFeatureNodeA.GetValue(xPath, double.NaN);
        double valueB = AResultFeatureNodeB.GetValue(xPath, double.NaN);
        if (valueA.IsEqual(valueB) == false)
        {
          /// sometimes attributes are stored instead of values..., but not expected too often
          string sA = AResultFeatureNodeA.GetValue(xPath, "");
          string sB = AResultFeatureNodeB.GetValue(xPath, "");

          if (!string.Equals(sA, sB, StringComparison.Ordinal))
          {
            /// same (empty) string means same features (probably), otherwise features are different
            return false;
          }

          if (string.IsNullOrWhiteSpace(sA))
          {
            /// this is a structef data (no values or attributes):
            /// check tolerance node compairement
            IXMLDOMNode vA = AResultFeatureNodeA.GetNode(xPath);
            IXMLDOMNode vB = AResultFeatureNodeB.GetNode(xPath);

            if (!vA.IsSubtreeEqual(vB))
            {
              /// eigentlich Fehler beim Parsen der XPath-Expression ODER gleiche Ergebnisgrößen (xPath-Expr)
              /// werden unterschiedlich definiert!
              return false;
            }
          }
        }
      }

      return true;
    }

    /// <summary>
    /// Structural equality. Both nodes must have the same attribute and child counts. Every
    /// attribute of A must equal B's attribute of that name, either as numbers or as ordinal
    /// strings. Finally the node values must match the same way.
    /// </summary>
    internal static bool IsSubtreeEqual(this IXMLDOMNode ANodeA, IXMLDOMNode ANodeB)
    {
      if (ANodeA == null && ANodeB == null)
      {
        return true;
      }

      if (ANodeA == null || ANodeB == null || ANodeA.attributes?.length != ANodeB.attributes?.length || ANodeA.childNodes?.length != ANodeB.childNodes?.length)
      {
        return false;
      }

      foreach (IXMLDOMAttribute attribute in (System.Collections.IEnumerable)ANodeA.attributes ?? new IXMLDOMAttribute[0])
      {
        if (!ANodeA.GetAttributeValue(attribute.name, double.NaN).IsEqual(ANodeB.GetAttributeValue(attribute.name, double.NaN))
          && !string.Equals(ANodeA.GetAttributeValue(attribute.name, ""), ANodeB.GetAttributeValue(attribute.name, ""), StringComparison.Ordinal)
          )
        {
          return false;
        }
      }

      // Children are matched by trying all pairs, and each child on either side must match at
      // least one child on the other. The match is not one-to-one: A = [x,x,y] and B = [x,y,y]
      // count as equal.
      Dictionary<IXMLDOMNode, bool> subnodesMatchedMapA = new Dictionary<IXMLDOMNode, bool>(); // is subnode in B matched with node of A
      foreach (IXMLDOMNode node in ANodeA.childNodes)
      {
        subnodesMatchedMapA.Add(node, false);
      }

      Dictionary<IXMLDOMNode, bool> subnodesMatchedMapB = new Dictionary<IXMLDOMNode, bool>(); // is subnode in A matched with node of B
      foreach (IXMLDOMNode node in ANodeB.childNodes)
      {
        subnodesMatchedMapB.Add(node, false);
      }
      for (int i = 0; i < subnodesMatchedMapA.Count; i++)
      {
        IXMLDOMNode subnode1 = subnodesMatchedMapA.ElementAt(i).Key;
        for (int j = 0; j < subnodesMatchedMapB.Count; j++)
        {
          IXMLDOMNode subnode2 = subnodesMatchedMapB.ElementAt(j).Key;
          // Matching is recursive, so comparison time grows with the product of child counts at
          // every level.
          if (subnode1.IsSubtreeEqual(subnode2))
          {
            subnodesMatchedMapA[subnode1] = true;
            subnodesMatchedMapB[subnode2] = true;
          }
        }
      }

      if (subnodesMatchedMapA.Where(a => !a.Value).Count() + subnodesMatchedMapB.Where(b => !b.Value).Count() != 0)
      {
        return false;
      }

      if (ANodeA.GetValue2(double.NaN).IsEqual(ANodeB.GetValue2(double.NaN)))
      {
        return true;
      }
      return string.Equals(ANodeA.GetValue2(""), ANodeB.GetValue2(""), StringComparison.Ordinal);
    }


    #endregion analyze data elements

    #endregion general XML and XXP stuff

    #region evaluation tools

    #region general helpers

    /// <summary>
    /// Builds a log suffix with the task's type and tid, showing "---" for a missing attribute or a
    /// null result.
    /// </summary>
    public static string OnTaskMessage(
      this IXMLDOMNode ATaskNode
    )
    {
      return
        $" on task: '{ATaskNode.GetAttributeValue(Datastore.typeNode, null) ?? "---" }'" +
        $" with tid: '{ATaskNode.GetAttributeValue(Datastore.tidNode, null) ?? "---"}'";
    }
    /// <summary>
    /// Builds a log suffix from the object's results element name and its ID.
    /// </summary>
    public static string OnObjectMessage(
      this IObjectNX AObject
    )
    {
      return
        $" for object: '{AObject.ResultsNode.GetNodeName()}'" +
        $" with id: '{AObject.ID }'";
    }

    #endregion general helpers

    #region scoop

    /// <summary>
    /// Generic error stamp. It writes the message and GUID as error attributes when the node is not
    /// null, logs at Error level, and returns the given code unchanged so callers can return it
    /// directly.
    /// </summary>
    public static T
      SetErrorInfo<T>(
        this IXMLDOMNode AResultsNode,
        ILoggerNX ALogger,
        string AMessage,
        string AGUID,
        T AReturnWorkpieceCode
      ) where T : Enum
    {
      AResultsNode?.SetAttributeValue(
        Datastore.error,
        AMessage);

      AResultsNode?.SetAttributeValue(
        Datastore.error_guid,
        AGUID);

      ALogger?.Error($"evaluation error: {AMessage} / {AGUID}");

      return AReturnWorkpieceCode;
    }

    /// <summary>
    /// AObject must not be null because AObject.Parent is read unconditionally. The message and
    /// GUID are stored on the node, and the Warn log also carries task and object details.
    /// </summary>
    public static WorkpieceResult
      SetErrorInfo(
        this IXMLDOMNode ResultFeatureNode,
        TCommonRootObject AObject,
        string AMessage,
        string AGUID,
        IXMLDOMNode ATaskNode = null,
        WorkpieceResult AReturnWorkpieceCode = WorkpieceResult.EvaluationError
      )
    {
      ResultFeatureNode?.SetAttributeValue(
        Datastore.error,
        AMessage);

      ResultFeatureNode?.SetAttributeValue(
        Datastore.error_guid,
        AGUID);

      AObject.Parent.Logger?.Warn(
        $"evaluation error: {AMessage}" +
        $"{ATaskNode?.OnTaskMessage()}" +
        $"{AObject?.OnObjectMessage()}" +
        $" / {AGUID}");

      return AReturnWorkpieceCode;
    }

    /// <summary>
    /// Stamps every non-null node in the array with the same message and GUID, then logs once. The
    /// array itself must not be null because it is enumerated.
    /// </summary>
    public static WorkpieceResult
    SetErrorInfo(
      this IXMLDOMNode[] ResultFeatureNodes,
      TCommonRootObject AObject,
      string AMessage,
      string AGUID,
      IXMLDOMNode ATaskNode = null,
      WorkpieceResult AReturnWorkpieceCode = WorkpieceResult.EvaluationError
      )
    {
      foreach (var item in ResultFeatureNodes)
      {
        item?.SetAttributeValue(
          Datastore.error,
          AMessage);

        item?.SetAttributeValue(
          Datastore.error_guid,
          AGUID);
      }

      AObject.Parent.Logger?.Warn(
        $"evaluation error: {AMessage}" +
        $"{ATaskNode?.OnTaskMessage()}" +
        $"{AObject?.OnObjectMessage()}" +
        $" / {AGUID}");

      return AReturnWorkpieceCode;
    }

    /// <summary>
    /// The task suffix is appended after the attributes are written, so the stored error attribute
    /// holds only the bare message while the log line includes task details.
    /// </summary>
    public static WorkpieceResult
      SetErrorInfo(
        this IXMLDOMNode ResultFeatureNode,
        TCommonRootWorkpiece AWorkpiece,
        string AMessage,
        string AGUID,
        IXMLDOMNode ATaskNode,
        WorkpieceResult AReturnWorkpieceCode
      )
    {
      ResultFeatureNode?.SetAttributeValue(
        Datastore.error,
        AMessage);

      ResultFeatureNode?.SetAttributeValue(
        Datastore.error_guid,
        AGUID);

      if (ATaskNode != null)
      {
        AMessage += ATaskNode.OnTaskMessage();
      }

      AWorkpiece.Logger?.Warn(
        $"evaluation error: {AMessage}" +
        $" / {AGUID}");

      return AReturnWorkpieceCode;
    }


    /// <summary>
    /// Array form of the workpiece overload. This is a plain static method, not an extension. Null
    /// entries are skipped, and the task suffix again reaches only the log.
    /// </summary>
    public static WorkpieceResult
    SetErrorInfo(
      IXMLDOMNode[] ResultFeatureNodes,
      TCommonRootWorkpiece AWorkpiece,
      string AMessage,
      string AGUID,
      IXMLDOMNode ATaskNode,
      WorkpieceResult AReturnWorkpieceCode
      )
    {
      foreach (var item in ResultFeatureNodes)
      {
        item?.SetAttributeValue(
          Datastore.error,
          AMessage);

        item?.SetAttributeValue(
          Datastore.error_guid,
          AGUID);
      }

      if (ATaskNode != null)
      {
        AMessage += ATaskNode.OnTaskMessage();
      }

      AWorkpiece.Logger?.Warn(
        $"evaluation error: {AMessage}" +
        $" / {AGUID}");

      return AReturnWorkpieceCode;
    }

    #endregion scoop

    #endregion evaluation tools
  }
}
