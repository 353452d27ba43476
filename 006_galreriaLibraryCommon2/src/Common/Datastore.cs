/*
 * Gathers the element and attribute names of the gear datastore as string constants, so code that
 * reads or writes it shares one spelling per name. Because they are const, each value is copied
 * into the assemblies that use it at compile time, so changing one means rebuilding those
 * assemblies.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  /// <summary>
  /// Names of the nodes and attributes of the datastore (gear_data_interface_format).
  /// </summary>
  public static class Datastore
  {
    public const string characteristicNode = "characteristic";
    public const string conversedNode = "conversed";
    public const string directionNode = "direction";
    public const string enabledNode = "enabled";
    /// <summary>
    /// error and error_guid have no Node or Att suffix, so unlike most names here, their names do
    /// not say whether they are nodes or attributes.
    /// </summary>
    public const string error = "error";
    public const string error_guid = "error_guid";
    public const string evaluationNode = "evaluation";
    public const string featureNode = "feature";
    public const string gearDataInterfaceFormatRoot = "gear_data_interface_format";
    public const string identificationNode = "identification";
    public const string indexNode = "index";
    public const string levelNode = "level";
    public const string linkNode = "link";
    public const string maximumNode = "maximum";
    public const string meanNode = "mean";
    public const string minimumNode = "minimum";
    /// <summary>
    /// nameAtt and nameNode hold the same text; only the constant chosen shows whether the string
    /// is meant as an attribute or as a node.
    /// </summary>
    public const string nameAtt = "name";
    public const string nameNode = "name";
    public const string nominalNode = "nominal";
    public const string nominalsNode = "nominals";
    public const string optionNode = "option";
    public const string parameterNode = "parameter";
    public const string plainNode = "plain";
    public const string qualityNode = "quality";
    public const string resultsNode = "results";
    public const string ridNode = "rid";
    public const string specific = "specific";
    public const string specificMain = "main";
    public const string standard_idNode = "standard_id";
    public const string systemNode = "system";
    public const string taskNode = "task";
    public const string tasksNode = "tasks";
    public const string tidNode = "tid";
    public const string toleranceNode = "tolerance";
    public const string typeNode = "type";
    public const string valueNode = "value";
    public const string versionNode = "version";
    public const string warningNode = "warning";
  }
}
