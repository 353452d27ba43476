using System;
using System.Diagnostics.Eventing.Reader;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Gear;
using Zenlelio.DortaRa.InvoluteNX.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel
{
  /// <summary>
  /// Master gear nominals. Each nominal has a state: Fixed means it was taken from the input;
  /// Unknown means it is to be determined. Only values whose state ends up Final are written back
  /// as results.
  /// </summary>
  public class TMasterGearNominals : TGearNominals
  {
    protected MSXML2.IXMLDOMNode Task_pitch_node;
    protected MSXML2.IXMLDOMNode Task_basics_node;
    protected MSXML2.IXMLDOMNode Task_nominals_node;
    public NominalState Zz_State { get; internal set; }
    public NominalState Da_State { get; internal set; }
    public NominalState Df_State { get; internal set; }
    public NominalState Mn_State { get; internal set; }
    public NominalState Beta0_State { get; internal set; }
    public NominalState Alpha0_State { get; internal set; }
    public NominalState Mod_State { get; internal set; }
    public NominalState HelixDir_State { get; internal set; }
    public NominalState Fw_State { get; internal set; }


    /// <summary>
    /// Derived and angular values start as NaN so that "not given" can be told apart from a real
    /// value. The helix angle check in Load relies on Beta0n staying NaN when it is not read.
    /// </summary>
    public TMasterGearNominals()
    {
      Mn = double.NaN;
      Beta0n = double.NaN;
      Alpha0n = double.NaN;

      R0 = double.NaN;
      Rv = double.NaN;
      Alpha0t = double.NaN;
      Betabn = double.NaN;
      Rb = double.NaN;

      Task_pitch_node = null;
      Task_basics_node = null;
      Task_nominals_node = null;

    }



    // ---------------------------------------------------------------------

    internal OperationResult Load(MSXML2.IXMLDOMNode ADatastore, ILoggerNX ALogger)
    {
      // Every nominal starts as Fixed. It becomes Unknown if a task requests it as a feature, or
      // if its input value is missing or out of range.
      Zz_State = NominalState.Fixed;
      Da_State = NominalState.Fixed;
      Df_State = NominalState.Fixed;
      Mn_State = NominalState.Fixed;
      Beta0_State = NominalState.Fixed;
      Alpha0_State = NominalState.Fixed;
      Mod_State = NominalState.Fixed;
      Fw_State = NominalState.Fixed;
      HelixDir_State = NominalState.Fixed;


      MSXML2.IXMLDOMNode results_node = ADatastore.GetNodeExt("operation_interface_format/results/master_gear", true, true);
      // Only the basics data element without a direction attribute holds the nominals read here.
      MSXML2.IXMLDOMNode nominal_data = ADatastore.GetNode("operation_interface_format/nominals[@type='master_gear']/basics/data[not(@direction)]");
      if (nominal_data == null)
      {
        results_node.parentNode.SetErrorInfo<WorkpieceResult>(ALogger, "invalid nominal_data", "{4CE25E93-F996-459A-A8AB-56D6569EAD91}", WorkpieceResult.InvalidNominalParameter);
        return OperationResult.UndefinedOptionValue;
      }

      Task_pitch_node = ADatastore.GetNode("operation_interface_format/evaluation/master_gear/tasks/task[@type='determine gear_pitches']");
      Task_basics_node = ADatastore.GetNode("operation_interface_format/evaluation/master_gear/tasks/task[@type='determine gear_basics']");
      Task_nominals_node = ADatastore.GetNode("operation_interface_format/evaluation/master_gear/tasks/task[@type='determine gear_nominals' and not(@direction)]");

      if (Task_pitch_node.GetNode("feature[@type='number_of_teeth']") != null)
        Zz_State = NominalState.Unknown;
      if (Task_basics_node.GetNode("feature[@type='tip_diameter']") != null)
        Da_State = NominalState.Unknown;
      if (Task_basics_node.GetNode("feature[@type='root_diameter']") != null)
        Df_State = NominalState.Unknown;
      if (Task_nominals_node.GetNode("feature[@type='normal_module']") != null)
        Mn_State = NominalState.Unknown;
      if (Task_nominals_node.GetNode("feature[@type='helix_angle']") != null)
        Beta0_State = NominalState.Unknown;
      if (Task_nominals_node.GetNode("feature[@type='pressure_angle']") != null)
        Alpha0_State = NominalState.Unknown;
      if (Task_pitch_node.GetNode("feature[@type='addendum_modification']") != null)
        Mod_State = NominalState.Unknown;
      if (Task_basics_node.GetNode("feature[@type='face_width']") != null)
        Fw_State = NominalState.Unknown;
      // The helix direction has no feature of its own. Requesting helix_angle marks the direction
      // as unknown too.
      if (Task_nominals_node.GetNode("feature[@type='helix_angle']") != null)
        HelixDir_State = NominalState.Unknown;


      Zz = nominal_data.GetValue("number_of_teeth", double.NaN);
      // A zero or negative tooth count is treated as undetermined, the same as a missing one.
      if (double.IsNaN(Zz) || Zz <= 0)
      {
        if (Zz_State == NominalState.Fixed) 
        { 
          ALogger.Warn("number_of_teeth undetermined and feature type='number_of_teeth' not set!!! {A23A7C62-1718-4535-8C8E-3E0EF53ADFB2}");
          Zz_State = NominalState.Unknown;
        }
      }

      // The diameter is halved into a radius, and NaN stays NaN. Example: tip_diameter 50 gives
      // TipRadius 25. Unlike the tooth count, a radius of 0 is accepted.
      TipRadius = (nominal_data.GetValue("tip_diameter", double.NaN)) / 2.0;
      if (double.IsNaN(TipRadius) || TipRadius < 0)
      {
        if (Da_State == NominalState.Fixed) 
        { 
          ALogger.Warn("tip_diameter undetermined and feature type='tip_diameter' not set!!! {E27ABF38-51FF-4791-A05A-0EF8F481B14F}");
          Da_State = NominalState.Unknown;
        }
      }
      RootRadius = (nominal_data.GetValue("root_diameter", double.NaN)) / 2.0;
      if (double.IsNaN(RootRadius) || RootRadius < 0)
      {
        if (Df_State == NominalState.Fixed) 
        {
          ALogger.Warn("root_diameter undetermined and feature type='root_diameter' not set!!! {E27ABF38-51FF-4791-A05A-0EF8F481B14F}");
          Df_State = NominalState.Unknown;
        }
      }



      // Face width has no state. NaN only keeps it out of the stored results.
      FaceWidth = nominal_data.GetValue("face_width", double.NaN); 


      WorkpieceResult result = WorkpieceResult.NoError;
      // design_type defaults to "external". An unconvertible value sets result through the
      // callback, and Load aborts below.
      InternalExternal = nominal_data.GetValue("design_type", "external").TryConvertToIntExt(TInternalExternal.External, (string str_direction) => { result = WorkpieceResult.InvalidNominalParameter; });

      if (result.IsNotOK())
        return results_node.parentNode.SetErrorInfo<OperationResult>(ALogger, "invalid nominal_data(type)", "{D6F9C4B6-D689-4CBB-8E83-B8E3CCBE2833}", OperationResult.UndefinedOptionValue);



      // An unconvertible direction falls back to Straight and marks the direction Unknown. Load
      // does not fail at this point.
      HelixDirection = nominal_data.GetValue("helix_angle/@direction", "").TryConvertToHelixDirection(THelixDirection.Straight, (string str_direction) => { HelixDirection = THelixDirection.Straight; HelixDir_State = NominalState.Unknown; result = WorkpieceResult.NoError; });

      // A fixed helix angle needs a known direction for its sign. Without one, Load fails instead
      // of guessing.
      if (Beta0_State == NominalState.Fixed && HelixDir_State==NominalState.Unknown)
        return results_node.parentNode.SetErrorInfo<OperationResult>(ALogger, "invalid nominal_data", "{BD1D09BE-06B6-43F3-981E-23000FEA9751}", OperationResult.UndefinedOptionValue);


      // The direction is folded into the sign of Beta0n. If the direction is not fixed, Beta0n
      // stays NaN from the constructor.
      if (HelixDir_State == NominalState.Fixed)
      {
        Beta0n = (nominal_data.GetValue("helix_angle", double.NaN)).DegToRad().AdjustBetaSign(HelixDirection);
      }

      // Because of the check above, NaN here with a Fixed state can only mean the helix_angle
      // value is missing.
      if (CommonMath.IsNaN(Beta0n) && Beta0_State == NominalState.Fixed)
      {
        ALogger.Warn("helix_angle undetermined and feature type='helix_angle' not set!!! {08C3C9C7-4E1B-4E93-9AB0-1D01B51BE3C1}");
        Beta0_State = NominalState.Unknown;
      }




      MSXML2.IXMLDOMNode node_counting = nominal_data.GetNode("counting");
      // Missing counting attributes default to clockwise direction and tooth counting.
      TeethCountingDirection = node_counting.GetAttributeValue("direction", "clockwise", null).TryConvertToRotationDirection(RotationDirection.Clockwise) ;
      TeethCountingGaps = node_counting.GetAttributeValue("type", "teeth", null).TryConvertToTeethCountingType(TCountingType.Teeth);
      NominalOrientation = TNominalOrientation.Traditional;
      TeethCountingIndexMode = node_counting.GetAttributeValue("indexing", "", null).ConvertToIndexMode(TCountingIndexMode.Angle);
      // Only the literal value "ignore" turns this on.
      IgnoreMissingIndices = (node_counting.GetAttributeValue("missing_indices", "", null) == "ignore");












      Xn = nominal_data.GetValue("addendum_modification", double.NaN);

      if (Xn.IsNaN() && Mod_State == NominalState.Fixed)
      {
        ALogger.Warn("addendum_modification undetermined and feature type='addendum_modification' not set!!! {08C3C9C7-4E1B-4E93-9AB0-1D01B51BE3C1}");
        Mod_State = NominalState.Unknown;
      }





      // Missing diametral_pitch makes dp NaN, because 1/NaN is NaN. Example: diametral_pitch 0.5
      // gives dp 2.0, which Mn uses when normal_module is absent.
      double dp = 1.0 / nominal_data.GetValue("diametral_pitch", double.NaN);
      Mn = nominal_data.GetValue("normal_module", dp);
      // If both values are given and differ by more than 1e-7, the error is logged but
      // normal_module still wins.
      if ((!CommonMath.IsEqual(Mn, dp, 1e-7)) && (!CommonMath.IsNaN(dp)) && (!CommonMath.IsNaN(Mn)))
      {
        if (ALogger != null)
          ALogger.Error("normal_module != diametral_pitch {533118A7-528A-4C8A-AF6F-C3A728F6CB6E}");
      }
      if (CommonMath.IsNaN(Mn) && Mn_State == NominalState.Fixed)
      {
        ALogger.Warn("normal_module undetermined and feature type='normal_module' not set!!! {FA4E89B1-0DC5-4AFB-8EBF-00D69AD5B328}");
        Mn_State = NominalState.Unknown;
      }



      Alpha0n = (nominal_data.GetValue("pressure_angle", double.NaN)).DegToRad();


      // The accepted pressure angle range is 0 to 0.873 rad, roughly 0° to 50°. Outside it, or
      // NaN, the angle counts as undetermined.
      if (CommonMath.IsNaN(Alpha0n) || Alpha0n < 0 || Alpha0n > 0.873)
      {
        if (Alpha0_State == NominalState.Fixed)
        {
          ALogger.Warn("pressure_angle undetermined and feature type='pressure_angle' not set!!! {47D06FC9-3318-4463-9CD8-CC334907D8B8}");
          Alpha0_State = NominalState.Unknown;
        }
      }
      if (Alpha0_State == NominalState.Fixed)
      {
        // A zero pressure angle passes the range check, but it forces Xn to 0 and fixes it.
        // Addendum modification is then not determined even if a task requests it.
        if (Alpha0n == 0)
        {
          Xn = 0;
          Mod_State=NominalState.Fixed;
          ALogger.Warn("pressure_angle is Zero, addendum_modification will not be determined {48F938E0-8400-4F0D-8E93-A426FFF3EEF1}");
        }
      }




      // This is kept last so both flanks get the final nominal values.
      Flanks[TFlankDirection.Left].Copy(this, TFlankDirection.Left);
      Flanks[TFlankDirection.Right].Copy(this, TFlankDirection.Right);



      return OperationResult.NoError;
    }

    /// <summary>
    /// A result feature node is created for every task feature. A value goes in only once its state
    /// is Final. Addendum modification is the exception, and face width only needs to be known.
    /// </summary>
    public void StoreCalculatedNominals(MSXML2.IXMLDOMNode AResultsNode)
    {
      MSXML2.IXMLDOMNode newNode = DOMDatastore.CreateResultFeatureNode(Task_pitch_node, AResultsNode, DOMDatastore.GetFeatureNode(Task_pitch_node, "number_of_teeth"));
      if (Zz_State == NominalState.Final && newNode != null)
        newNode.SetAttributeValue("value", Zz, false);

      newNode = DOMDatastore.CreateResultFeatureNode(Task_pitch_node, AResultsNode, DOMDatastore.GetFeatureNode(Task_pitch_node, "addendum_modification"));
      // The value is also written when Fixed, so a forced 0 from a zero pressure angle is
      // reported.
      if (Mod_State != NominalState.Unknown && newNode != null)
        newNode.SetAttributeValue("value", Xn, false);


      newNode = DOMDatastore.CreateResultFeatureNode(Task_basics_node, AResultsNode, DOMDatastore.GetFeatureNode(Task_basics_node, "tip_diameter"));
      if (Da_State == NominalState.Final && newNode != null)
        newNode.SetAttributeValue("value", 2.0 * TipRadius, false);


      newNode = DOMDatastore.CreateResultFeatureNode(Task_basics_node, AResultsNode, DOMDatastore.GetFeatureNode(Task_basics_node, "root_diameter"));
      if (Df_State == NominalState.Final && newNode != null)
        newNode.SetAttributeValue("value", 2.0 * RootRadius, false);

      newNode = DOMDatastore.CreateResultFeatureNode(Task_basics_node, AResultsNode, DOMDatastore.GetFeatureNode(Task_basics_node, "face_width"));
      if ((!CommonMath.IsNaN(FaceWidth)) && newNode != null)
        newNode.SetAttributeValue("value", FaceWidth, false);

      newNode = DOMDatastore.CreateResultFeatureNode(Task_nominals_node, AResultsNode, DOMDatastore.GetFeatureNode(Task_nominals_node, "helix_angle"));
      if (HelixDir_State == NominalState.Final && newNode != null)
        newNode.SetAttributeValue("direction", HelixDirection.ConvertToString());
      // The sign of Beta0n carries the direction, which is written separately. The angle is
      // therefore stored as an absolute value.
      if (Beta0_State == NominalState.Final && newNode != null)
        newNode.SetAttributeValue("value", Math.Abs(Beta0n).RadToDeg(), false);


      newNode = DOMDatastore.CreateResultFeatureNode(Task_nominals_node, AResultsNode, DOMDatastore.GetFeatureNode(Task_nominals_node, "normal_module"));
      if (Mn_State == NominalState.Final && newNode != null)
        newNode.SetAttributeValue("value", Mn, false);


      newNode = DOMDatastore.CreateResultFeatureNode(Task_nominals_node, AResultsNode, DOMDatastore.GetFeatureNode(Task_nominals_node, "pressure_angle"));
      if (Alpha0_State == NominalState.Final && newNode != null)
        newNode.SetAttributeValue("value", Alpha0n.RadToDeg(), false);

    }

    override protected WorkpieceResult DoStoreAdditionals(IWorkpieceNX ARootWorkpiece, MSXML2.IXMLDOMNode AAdditionaldataNode)
    {
      return StoreAdditionals(AAdditionaldataNode);
    }

    /// <summary>
    /// Radii are doubled into diameters and angles converted to degrees. Values never computed are
    /// passed on as NaN from the constructor.
    /// </summary>
    public WorkpieceResult StoreAdditionals(MSXML2.IXMLDOMNode AAdditionalNode)
    {
      AAdditionalNode.SetValue("base_diameter", Rb * 2.0);
      AAdditionalNode.SetValue("pitch_diameter", R0 * 2.0);
      AAdditionalNode.SetValue("operating_pitch_diameter", Rv * 2.0);
      AAdditionalNode.SetValue("tooth_thickness_R0_transverse", TransverseToothThicknessR0);
      AAdditionalNode.SetValue("transverse_pressure_angle", Alpha0t.RadToDeg());
      AAdditionalNode.SetValue("base_helix_angle", Betabn.RadToDeg());

      return WorkpieceResult.NoError;
    }

  }
}
