/*
 * Holds the gear data for one flank direction, which can override the gear's shared nominal
 * values. Load reads the module, pressure angle and helix angle for one direction from the
 * workpiece XML store, falls back to the TGearNominals values for any that are missing, and
 * derives the pitch, operating, and base radii and the angles from them. StoreAdditionals writes
 * those derived values back as result data, but only when they differ from the gear's shared
 * values. Copy fills the flank straight from the gear's values without reading the store.
 */
using System;
using System.Runtime.CompilerServices;
using MSXML2;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Gear
{
    public class TGearFlankNominals : TFlankNominals<TGearNominals>
    {
        public bool experimental;

        // =============================================================================
        // PROPERTIES

        public double Mn { get; set; }

        public double Alpha0n { get; set; }

        public double Beta0n { get; set; }

        public double R0 { get; set; }

        public double Rv { get; set; }

        public double Alpha0t { get; set; }

        public double Betabn { get; set; }

        public double Rb { get; set; }

        public double PhiB0 { get; protected set; }

        // =============================================================================
        // LIFECYCLE

        public TGearFlankNominals(TGearNominals ABaseNominals)
          : base(ABaseNominals)
        {
            Mn = double.NaN;
            Beta0n = double.NaN;
            Alpha0n = double.NaN;
            R0 = double.NaN;
            Rv = double.NaN;
            Alpha0t = double.NaN;
            Betabn = double.NaN;
            Rb = double.NaN;
        }

        // =============================================================================
        // METHODS

        public WorkpieceResult Load(
          IWorkpieceNX ARootWorkpiece,
          TGearNominals ABaseNominals,
          TFlankDirection ADirection)
        {
            this.BaseNominals = ABaseNominals;
            this.Direction = ADirection;
            // The data node is chosen by the direction attribute, so each flank reads its own
            // entry.
            IXMLDOMNode dataNode = ((IXMLDOMNode)ARootWorkpiece.DataStore).GetNode("gear_data_interface_format/nominals/basics/data[@direction='" + ADirection.ConvertToString() + "']");
            // A missing diametral_pitch gives NaN here, and NaN is then used as the default for
            // normal_module.
            double moduleFromPitch = 1.0 / dataNode.GetValue("diametral_pitch", double.NaN);
            double module = dataNode.GetValue("normal_module", moduleFromPitch);
            // If both sources are present and disagree beyond 1e-07, only an error is logged. The
            // normal_module value still wins.
            if (!CommonMath.IsNaN(moduleFromPitch) && !CommonMath.IsNaN(module) && !CommonMath.IsEqual(module, moduleFromPitch, 1e-07))
                ARootWorkpiece.Logger?.Error("normal_module != diametral_pitch {D2042C42-7AF5-432C-9D59-A6565848CEDC}");
            this.Mn = module;
            if (CommonMath.IsNaN(this.Mn))
                this.Mn = ABaseNominals.Mn;
            this.Alpha0n = CommonMath.DegToRad(dataNode.GetValue("pressure_angle", double.NaN));
            if (double.IsNaN(this.Alpha0n))
                this.Alpha0n = ABaseNominals.Alpha0n;
            this.HelixDirection = dataNode.GetValue("helix_angle/@direction", string.Empty).TryConvertToHelixDirection(ABaseNominals.HelixDirection);
            // The helix direction is resolved first because AdjustBetaSign uses it to sign the
            // angle.
            this.Beta0n = CommonMath.DegToRad(dataNode.GetValue("helix_angle", double.NaN)).AdjustBetaSign(this.HelixDirection);
            if (double.IsNaN(this.Beta0n))
                this.Beta0n = ABaseNominals.Beta0n;
            // For example, with Zz = 20, Mn = 2 and Beta0n = 0, R0 = 0.5 * 20 * 2 / 1 = 20.
            this.R0 = 0.5 * ABaseNominals.Zz * this.Mn / Math.Cos(this.Beta0n);
            // Xn * Mn is the profile shift. The InternalExternal factor sets whether it is added
            // to or subtracted from R0.
            this.Rv = this.R0 + ABaseNominals.Xn * this.Mn * ABaseNominals.InternalExternal.AsDouble();
            // With Beta0n = 0, cos is 1, so Alpha0t equals Alpha0n. A larger helix angle raises
            // the transverse angle.
            this.Alpha0t = Math.Atan(Math.Tan(this.Alpha0n) / Math.Cos(this.Beta0n));
            this.Betabn = Math.Asin(Math.Sin(this.Beta0n) * Math.Cos(this.Alpha0n));
            this.Rb = this.R0 * Math.Cos(this.Alpha0t);
            // The base-circle angle combines half the gear's transverse tooth thickness at its own
            // R0 with the involute of this flank's Alpha0t, signed by the gear kind and the flank
            // direction.
            this.PhiB0 = ABaseNominals.InternalExternal.AsInteger() * this.Direction.AsInteger() * (0.5 * ABaseNominals.TransverseToothThicknessR0 / ABaseNominals.R0 + ABaseNominals.InternalExternal.AsInteger() * InvoluteMath.Evolvence(this.Alpha0t));
            // Validation runs after all derived values are set, so the fields keep these results
            // even when an error is returned.
            if (double.IsNaN(this.Mn))
                return WorkpieceResult.InvalidNominalParameter;
            // Alpha0n must be a number between 0 and the given radian bound, inclusive.
            return double.IsNaN(this.Alpha0n) || this.Alpha0n < 0.0 || this.Alpha0n > 1.2566370614359172 ? WorkpieceResult.InvalidNominalParameter : WorkpieceResult.NoError;
        }

        public virtual WorkpieceResult StoreAdditionals(IWorkpieceNX ARootWorkpiece)
        {
            IXMLDOMNode node = ((IXMLDOMNode)ARootWorkpiece.DataStore).GetNodeExt(string.Format("gear_data_interface_format/results/{0}/additionals", ARootWorkpiece.ModuleName), true);
            // The existing entry for this direction is removed first, so repeated calls leave at
            // most one entry per direction.
            node.DeleteNodes("basics/data[@direction = '" + this.Direction.ConvertToString() + "']");
            // This is an exact comparison. Any difference in a derived value means the flank's own
            // values are written; otherwise nothing is added.
            if (this.BaseNominals.Rb != this.Rb || this.BaseNominals.R0 != this.R0 || this.BaseNominals.Rv != this.Rv || this.BaseNominals.Alpha0t != this.Alpha0t || this.BaseNominals.Betabn != this.Betabn)
            {
                IXMLDOMNode parentNode = node.GetNodeExt("basics", true);
                IXMLDOMNode newDataNode;
                if (parentNode == null)
                {
                    newDataNode = null;
                }
                else
                {
                    IXMLDOMElement dataElement = parentNode.AddElement("data");
                    newDataNode = dataElement == null ? null : ((IXMLDOMNode)dataElement).SetAttributeValue("direction", this.Direction.ConvertToString());
                }
                IXMLDOMNode dataNode = newDataNode;
                // A node that could not be created ends the call with EvaluationError before any
                // value is written.
                if (dataNode == null)
                    return WorkpieceResult.EvaluationError;
                // Radii are stored as diameters, and angles are converted from radians to degrees.
                dataNode.SetValue("base_diameter", this.Rb * 2.0);
                dataNode.SetValue("pitch_diameter", this.R0 * 2.0);
                dataNode.SetValue("operating_pitch_diameter", this.Rv * 2.0);
                dataNode.SetValue("transverse_pressure_angle", CommonMath.RadToDeg(this.Alpha0t));
                dataNode.SetValue("base_helix_angle", CommonMath.RadToDeg(this.Betabn));
            }
            return WorkpieceResult.NoError;
        }

        internal void Copy(TGearNominals AGearNominals, TFlankDirection ADirection)
        {
            // Every value is taken from the gear unchanged, so the flank matches the shared
            // nominals.
            this.BaseNominals = AGearNominals;
            this.Direction = ADirection;
            this.Mn = AGearNominals.Mn;
            this.Beta0n = AGearNominals.Beta0n;
            this.Alpha0n = AGearNominals.Alpha0n;
            this.R0 = AGearNominals.R0;
            this.Rv = AGearNominals.Rv;
            this.Alpha0t = AGearNominals.Alpha0t;
            this.Betabn = AGearNominals.Betabn;
            this.Rb = AGearNominals.Rb;
        }

        /// <summary>
        /// Returns the value of the diameter named ADiameterName
        /// </summary>
        public override double GetDiameterFromString(string ADiameterName)
        {
            // An empty name is treated as the pitch diameter.
            switch (ADiameterName)
            {
                case "":
                case "pitch_diameter":
                    return this.R0 * 2.0;
                case "operating_pitch_diameter":
                    return this.Rv * 2.0;
                default:
                    // Other names go to the base class. A result that is not finite becomes NaN.
                    double diameterFromString = base.GetDiameterFromString(ADiameterName);
                    if (CommonMath.IsDoubleFinite(diameterFromString))
                        return diameterFromString;
                    break;
            }
            return double.NaN;
        }
    }
}
