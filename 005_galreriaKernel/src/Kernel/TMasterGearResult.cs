/*
 * Evaluates one flank of a master gear from its measured points and writes the outcome into an XML
 * results store. AddPoints wraps the measuring points first. DoEvaluation then runs a first fit
 * through KernelMath2.EvolventenFlaeche2002, checks that the points span enough radius and height,
 * and runs a second fit. The fitted base radius, base angle and phi, the radius and height
 * intervals of the valid points, and the point counts are kept in the properties and written below
 * the flank node. A fit error is logged, recorded as an error node and returned as its
 * WorkpieceResult.
 */
using System;
using System.Linq;

using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;

using Zenlelio.DortaRa.InvoluteNX.Kernel.Gear;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel
{
  public class TMasterGearFlank
  {
  #region public properties

  public EvalMode FlankEvalMode { get; private set; }

  public TMasterGearNominals Nominals { get; private set; }

  public TGearFlankNominals FlankNominals { get; private set; }

  public TInvolutePointResult[] Points { get; private set; }

  public TFlankDirection FlankDirection { get; private set; }

  public Int32 ValidPoints { get; private set; }

  public Int32 ID { get; private set; }



  public Double RadiusBase { get; private set; }

  public Double BetaBase { get; private set; }

  public Double PhiBase { get; private set; }

  public TInterval RadiusRange { get; private set; }

  public TInterval ZRange { get; private set; }


  #endregion
  public TMasterGearFlank(int AID, TMasterGearNominals AMasterGearNominals, TFlankDirection flankdir)
  {
    ID = AID;
    Nominals = AMasterGearNominals;
    FlankDirection = flankdir;
    FlankNominals = AMasterGearNominals.Flanks[FlankDirection];
  }

  /// <summary>
  /// Builds one result per measuring point in list order and replaces any earlier array;
  /// DoEvaluation reads Points, so this call has to come first.
  /// </summary>
  public WorkpieceResult AddPoints(IGetMeasuringPoints AList)
  {
    Points = new TInvolutePointResult[AList.MeasuringPoints.Count];
    for (Int32 i = 0; i < AList.MeasuringPoints.Count; ++i) {
      Points[i] = new TInvolutePointResult(AList.MeasuringPoints[i]);
    }
    return WorkpieceResult.NoError;
  }

  public WorkpieceResult DoEvaluation(MSXML2.IXMLDOMNode ADatastore, TMasterGearNominals ANominals, ILoggerNX ALogger)
  {
    var fl_node = ADatastore.GetNodeExt($"operation_interface_format/results/flank[@id='{ID.ToString()}']", true);

    fl_node.SetAttributeValue("direction", FlankDirection.ConvertToString());


    var rb = FlankNominals.Rb;
    var beta = FlankNominals.Betabn;
    var phi = Double.NaN;
    var flankevalmode_ = EvalMode.UnknownRange;


    Points.ResetStatus();
    TInterval rangeradius_ = TInterval.Infinity;
    TInterval rangez_ = TInterval.Infinity;

    TErrorInfo errorinfo = null;


    // A straight helix whose direction is not fixed is fitted as a profile with beta held at 0;
    // otherwise the whole flank surface is fitted. The rb and beta from this first fit are
    // overwritten below, and only phi carries into the second fit.
    if (Nominals.HelixDirection == THelixDirection.Straight && Nominals.HelixDir_State != NominalState.Fixed) {
      beta = 0;
      errorinfo = KernelMath2.EvolventenFlaeche2002(Points, rangeradius_, rangez_, EvalMode.FitProfile, FlankDirection, Nominals.InternalExternal, Nominals.NominalOrientation, ref rb, ref beta, ref phi);
    } else {
      errorinfo = KernelMath2.EvolventenFlaeche2002(Points, rangeradius_, rangez_, EvalMode.FitFlank, FlankDirection, Nominals.InternalExternal, Nominals.NominalOrientation, ref rb, ref beta, ref phi);
    }

    if (errorinfo != null) {
      ALogger.Error($"Mastergear flank evaluation: {errorinfo.Message}  {errorinfo.GUID}");
      fl_node.SetValue("error").SetAttributeValue("message", errorinfo.Message).SetAttributeValue("GUID", errorinfo.GUID);
      return errorinfo.WorkpieceResult;
    } else { 

      TInterval intv_r = new TInterval(Points.Min(pt => pt.NominalXYZ.Radius), Points.Max(pt => pt.NominalXYZ.Radius));
      TInterval intv_z = new TInterval(Points.Min(pt => pt.NominalXYZ.Z), Points.Max(pt => pt.NominalXYZ.Z));
      string str_error = string.Empty;

      // The radial span must reach 1% of the mean radius divided by Nominals.Zz. For example,
      // radii 48 to 52 give a mean of 50, so with Zz 20 the limit is 0.025 and the span of 4
      // passes.
      if (intv_r.Length < 0.01 * intv_r.Mean / Nominals.Zz) {
        str_error = "radius range of flank measuring data too small! {BFF07A05-CB8D-4E3A-9B97-206B060D4F03}";
      }

      // This check runs only when the helix direction is fixed, and the height span must be at
      // least a tenth of the radial span, so a radial span of 4 needs 0.4. If both checks fail,
      // this message replaces the radius one.
      if (intv_z.Length < 0.1 * intv_r.Length && Nominals.HelixDir_State == NominalState.Fixed) {
        str_error = "height range of flank measuring data too small! {E323653A-632F-4482-BD30-E8B0D13ACE07}";
      }


      if (!string.IsNullOrEmpty(str_error)) {
        ALogger.Error(str_error);
        return WorkpieceResult.NotEnoughPoints;
      }


      // The second fit restarts from the nominal base radius and base angle, keeps phi from the
      // first fit, and runs with EvalMode.UnknownRange.
      rb = FlankNominals.Rb;
      beta = FlankNominals.Betabn;

      errorinfo = KernelMath2.EvolventenFlaeche2002(Points, rangeradius_, rangez_, flankevalmode_, FlankDirection, Nominals.InternalExternal, Nominals.NominalOrientation, ref rb, ref beta, ref phi);
      if (errorinfo != null) {
        ALogger.Error($"Mastergear flank evaluation: {errorinfo.Message}  {errorinfo.GUID}");
        fl_node.SetValue("error").SetAttributeValue("message", errorinfo.Message).SetAttributeValue("GUID", errorinfo.GUID);
        return errorinfo.WorkpieceResult;
      }

      // Base radius and base angle are written only where the nominal was NaN. Phi goes to
      // phi_base when the nominal base radius was NaN, and to phi_baseN otherwise.
      if (FlankNominals.Rb.IsNaN()) { fl_node.SetValue("radius_base", rb).SetAttributeValue("immutable", true); }
      if (FlankNominals.Betabn.IsNaN()) { fl_node.SetValue("beta_base", beta).SetAttributeValue("immutable", true); }
      if (FlankNominals.Rb.IsNaN()) {
        fl_node.SetValue("phi_base", phi.NormalizeAngle());
      } else {
        fl_node.SetValue("phi_baseN", phi.NormalizeAngle());
      }

      RadiusBase = rb;
      BetaBase = beta;
      PhiBase = phi;

      // The intervals use the points not flagged Invalid. ValidPoints below also excludes points
      // with the PointFromIPS status, so it can be smaller than this set.
      var validPts = Points.Where(item => !item.Status.TestOneFlag(StatusMask.Invalid)).ToArray();
      RadiusRange = new TInterval(validPts.Min(pt => pt.NominalXYZ.Radius), validPts.Max(pt => pt.NominalXYZ.Radius));
      ZRange = new TInterval(validPts.Min(pt => pt.NominalXYZ.Z), validPts.Max(pt => pt.NominalXYZ.Z));

      // Radii are turned into diameters: the largest valid radius gives da and the smallest gives
      // df.
      fl_node.GetNodeExt("diameter_interval", true).SetAttributeValue("da", 2 * RadiusRange.End, false).
        SetAttributeValue("df", 2 * RadiusRange.Start, false);

      fl_node.GetNodeExt("height_interval", true).SetAttributeValue("zo", ZRange.End, false).
        SetAttributeValue("zu", ZRange.Start, false);

      ValidPoints = Points.Where(item => !item.Status.TestOneFlag(StatusMask.Invalid | MeasuringPathObject.Status_PointFromIPS)).Count();
      fl_node.GetNodeExt("measuring_points", true).SetAttributeValue("pointscount", Points.Count()).SetAttributeValue("validPoints", ValidPoints);
    }

    return WorkpieceResult.NoError;
  }

  }
}
