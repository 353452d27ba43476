/*
 * Loads a cylindrical gear's nominal data from an XML basic-data node and derives from it the
 * reference and operating pitch radii, transverse pressure angle, base helix angle, base radius
 * and transverse tooth thickness at the reference radius, then loads one nominal object per flank.
 * The other methods build on these values: they compute counting angles and tooth indices, sphere
 * positions and steps, nominal tooth thickness at any radius, and tooth and gap thickness
 * deviations. Phi0 and PhiSymm are shared counting state; Phi0 accepts a new value only after
 * ResetPhi0 has cleared it. Harmonics are computed from measured surface objects and cached per
 * transformation ID until ResetHarmonics.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MSXML2;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Gear
{
    /// <summary>
    /// Helix angle and diameters must be adjusted on this level, after adjusting axial module, normal module and reference diameter
    /// </summary>
    public class TGearNominals : TCylindricNominals
    {
		/// <summary>
		/// Harmonic cache keyed by transformation ID; a null transformation uses key 0, so it
		/// shares an entry with any transformation whose ID is 0.
		/// </summary>
		private readonly Dictionary<int, THarmonicPair> _HarmonicList = new();

		#region Designer properties


		public TGearNominals()
		{
			// Both flank objects hold a reference to this instance; the Flanks indexer selects
			// them by TFlankDirection.Left or Right.
			this.Flanks = new TFlankNominalsContainer<TGearNominals, TGearFlankNominals>(new TGearFlankNominals(this), new TGearFlankNominals(this));
		}

		/// <summary>
		/// Read from "addendum_modification" with a default of 0; set to NaN when the pressure
		/// angle is zero, which makes Rv equal R0 and requires an explicit tooth thickness.
		/// </summary>
		public double Xn { get; internal set; }

		/// <summary>
		/// real teeth count for partial gears
		/// </summary>
		public double Zs { get; protected set; }

		/// <summary>
		/// Normal module; when "normal_module" is absent it defaults to the reciprocal of
		/// "diametral_pitch".
		/// </summary>
		public double Mn { get; internal set; }
		/// <summary>
		/// Normal pressure angle in radians; loading accepts only 0 to 2π/5 (72°).
		/// </summary>
		public double Alpha0n { get; internal set; }
		/// <summary>
		/// Helix angle in radians, with its sign set by HelixDirection.
		/// </summary>
		public double Beta0n { get; internal set; }


		/// <summary>
		/// Half the pitch diameter; used as the reference radius for the stored tooth thickness.
		/// </summary>
		public double R0 { get; internal set; }
		/// <summary>
		/// Operating pitch radius; equals R0 when Xn is NaN.
		/// </summary>
		public double Rv { get; internal set; }
		/// <summary>
		/// Transverse pressure angle, atan(tan Alpha0n / cos Beta0n).
		/// </summary>
		public double Alpha0t { get; internal set; }
		/// <summary>
		/// Base helix angle, asin(sin Beta0n · cos Alpha0n).
		/// </summary>
		public double Betabn { get; internal set; }
		/// <summary>
		/// Base radius, R0 · cos Alpha0t.
		/// </summary>
		public double Rb { get; internal set; }

		/// <summary>
		/// Taken from "tooththickness_reference", or else from the "reference_height" attribute of
		/// the "tooththickness" node; NaN when neither is present.
		/// </summary>
		public double ToothThicknessReferenceHeight { get; internal set; }
		/// <summary>
		/// Arc length of the tooth on the circle of radius R0, measured in the transverse plane.
		/// </summary>
		public double TransverseToothThicknessR0 { get; internal set; }

		/// <summary>
		/// Read as given, NaN if absent; this class does not use it in any computation.
		/// </summary>
		public double VolumetricCorrection { get; internal set; }

		#endregion designer properties

		#region inovlute internal properties (read only)

		public override double HelixAngle => Beta0n;

		public override double ReferenceRadius { get => R0; protected set => R0 = value; }

		/// <summary>
		/// The setter is first-write-wins: a value is stored only while _Phi0 is NaN, so later
		/// writes are ignored until ResetPhi0 runs.
		/// </summary>
		public override double Phi0
		{
			get => _Phi0;

			set
			{
				if (double.IsNaN(_Phi0))
				{
					_Phi0 = value;
				}

				// Seeds PhiSymm from _Phi0 when PhiSymm is NaN, so the first Phi0 also becomes the
				// normalization centre in CalculateCountingIndex.
				if (double.IsNaN(PhiSymm))
				{
					PhiSymm = _Phi0;
				}
			}
		}

		/// <summary>
		/// Centre of the angle window used by CalculateCountingIndex; DoCalculateTeethCountingAngle
		/// sets it to the sector gap angle plus π.
		/// </summary>
		public double PhiSymm { get; protected set; }

		public TFlankNominalsContainer<TGearNominals, TGearFlankNominals> Flanks { get; protected set; }

		#endregion inovlute internal properties (read only)

		#region methods

		// load
		protected override WorkpieceResult DoLoadNominals(IWorkpieceNX ARootWorkpiece, IXMLDOMNode ABasicdataNode)
		{
			IXMLDOMNode BasicdataNode = ABasicdataNode;
			IWorkpieceNX RootWorkpiece = ARootWorkpiece;
			double RefCircle,
				   AxialModule;

			WorkpieceResult result;

			// The base load runs first; Zz is compared and divided by below but is not assigned in
			// this method.
			if ((result = base.DoLoadNominals(RootWorkpiece, BasicdataNode)).IsNotOK())
			{
				return result;
			}


			// A sector count equal to Zz means a full gear and is stored as 0; for example Zz = 40
			// with teeth_in_sector = 40 gives Zs = 0, while 12 keeps 12.
			this.Zs = BasicdataNode.GetValue("teeth_in_sector", 0);
			if (this.Zz == this.Zs)
			{
				this.Zs = 0;
			}
			if (this.Zs > this.Zz) 
			{
				return RootWorkpiece.ResultsNode.parentNode.SetErrorInfo(RootWorkpiece?.Logger, "invalid nominal_data(teeth_in_sector)", "{40960679-B6F5-4B41-9ADB-09FF6A70604E}", WorkpieceResult.InvalidNominalParameter);
			}
			this.Xn = BasicdataNode.GetValue("addendum_modification", 0.0);

			this.Mx = BasicdataNode.GetValue("axial_module", double.NaN);
			RefCircle = BasicdataNode.GetValue("reference_diameter", double.NaN);
			// When "diametral_pitch" is absent, 1/NaN is NaN, so Mn then falls back to NaN.
			double DiametralPitch = 1.0 / BasicdataNode.GetValue("diametral_pitch", double.NaN);
			this.Mn = BasicdataNode.GetValue("normal_module", DiametralPitch);
			// A disagreement beyond 1e-7 is only logged; loading continues with the
			// "normal_module" value.
			if (!CommonMath.IsEqual(this.Mn, DiametralPitch, 1e-7) && !CommonMath.IsNaN(DiametralPitch) && !CommonMath.IsNaN(this.Mn))
			{
				RootWorkpiece.Logger?.Error("normal_module != diametral_pitch {5AEEBC98-F723-4C7C-B8EB-52A3E8E57897}");
			}
			// At least one of normal or axial module is needed, since CalculateInvoluteParameter
			// can derive Mn from the axial module.
			if (CommonMath.IsNaN(this.Mn) && CommonMath.IsNaN(this.Mx))
			{
				return RootWorkpiece.ResultsNode.parentNode.SetErrorInfo(RootWorkpiece?.Logger, "invalid nominal_data(normal_module)", "{4AE1BE1E-A4DD-4CB1-8BB0-E25FBC316E83}", WorkpieceResult.InvalidNominalParameter);
			}
			this.Alpha0n = BasicdataNode.GetValue("pressure_angle", double.NaN).DegToRad();
			if (double.IsNaN(this.Alpha0n) || this.Alpha0n < 0.0 || this.Alpha0n > Math.PI * 2 / 5)
			{
				return RootWorkpiece.ResultsNode.parentNode.SetErrorInfo(RootWorkpiece?.Logger, "invalid nominal_data(pressure_angle)", "{E1431829-0C23-403F-83E4-35E98F8A7AF9}", WorkpieceResult.InvalidNominalParameter);
			}
			// With zero pressure angle the addendum modification cannot be used, so Xn becomes
			// NaN; that forces Rv = R0 and the explicit thickness check further down.
			if (this.Alpha0n == 0)
			{
				this.Xn = double.NaN;
			}
			// Direction defaults to straight; an unparsable string invokes the callback, which
			// overwrites result with GeneralError, and that is tested next.
			this.HelixDirection = BasicdataNode.GetValue("helix_angle/@direction", "straight").TryConvertToHelixDirection(THelixDirection.Straight, (str_direction) => { result = WorkpieceResult.GeneralError; });
			if (result.IsNotOK())
			{
				return RootWorkpiece.ResultsNode.parentNode.SetErrorInfo(RootWorkpiece?.Logger, "invalid nominal_data(helix_direction)", "{2CC03E7A-90CD-4368-A67E-31A4EBD39E9C}", WorkpieceResult.InvalidNominalParameter);
			}
			this.Beta0n = BasicdataNode.GetValue("helix_angle", double.NaN).DegToRad().AdjustBetaSign(this.HelixDirection);
			// Either the helix angle or the reference diameter must be given, because one of them
			// is needed to derive the other.
			if (CommonMath.IsNaN(this.Beta0n) && CommonMath.IsNaN(RefCircle))
			{
				return RootWorkpiece.ResultsNode.parentNode.SetErrorInfo(RootWorkpiece?.Logger, "invalid nominal_data(helix_angle)", "{A3B5CF1A-48AB-4049-9BA1-9F3E1ABBDF0D}", WorkpieceResult.InvalidNominalParameter);
			}
			// Missing helix angle or normal module are derived from the reference diameter and the
			// axial module; failure reports the same helix-angle error.
			if (CommonMath.IsNaN(this.Beta0n) || CommonMath.IsNaN(this.Mn))
			{
				if (this.CalculateInvoluteParameter(RefCircle, AxialModule = BasicdataNode.GetValue("axial_module", double.NaN)) != WorkpieceResult.NoError)
				{
					return RootWorkpiece.ResultsNode.parentNode.SetErrorInfo(RootWorkpiece?.Logger, "invalid nominal_data(helix_angle)", "{A3B5CF1A-48AB-4049-9BA1-9F3E1ABBDF0D}", WorkpieceResult.InvalidNominalParameter);
				}
			}
			// Pitch radius is half the computed pitch diameter; NaN here means the module, tooth
			// count or helix data were inconsistent.
			this.R0 = InvoluteMath.Calculate_PitchDiameter(this.Mn, this.Zz, this.Beta0n, this.InternalExternal) / 2;
			if (double.IsNaN(this.R0))
			{
				return RootWorkpiece.ResultsNode.parentNode.SetErrorInfo(RootWorkpiece?.Logger, "invalid nominal_data(pitch_diameter)", "{6F0AAD41-CD86-4430-AB8E-B5926BA63962}", WorkpieceResult.InvalidNominalParameter);
			}
			if (CommonMath.IsNaN(this.Xn))
			{
				this.Rv = this.R0;
			}
			else
			{
				this.Rv = InvoluteMath.Calculate_OperationPitchDiameter(this.Mn, this.Zz, this.Beta0n, this.Xn, this.InternalExternal) / 2;
			}
			if (double.IsNaN(this.Rv))
			{
				return RootWorkpiece.ResultsNode.parentNode.SetErrorInfo(RootWorkpiece?.Logger, "invalid nominal_data(operating_pitch_diameter)", "{43142B4E-1E6B-40C2-8C3F-B6D6EA290BD5}", WorkpieceResult.InvalidNominalParameter);
			}
			// Derived axial module; when R0 = Zz·Mn/(2 cos β) this equals Mn / sin|β|, for example
			// Mn = 2 and β = 30° give 4.
			if (CommonMath.IsNaN(this.Mx))
			{
				this.Mx = 2 * this.R0 / this.Zz / Math.Tan(Math.Abs(this.Beta0n));
			}
			// Example: αn = 20° and β = 30° give atan(0.3640 / 0.8660) = 22.80°; with β = 0, αt
			// equals αn.
			this.Alpha0t = Math.Atan(Math.Tan(this.Alpha0n) / Math.Cos(this.Beta0n));
			// Example: sin 30° · cos 20° = 0.4698, giving a base helix angle of 28.02°.
			this.Betabn = Math.Asin(Math.Sin(this.Beta0n) * Math.Cos(this.Alpha0n));

			this.Rb = this.R0 * Math.Cos(this.Alpha0t);
			if (double.IsNaN(this.Rb))
			{
				return RootWorkpiece.ResultsNode.parentNode.SetErrorInfo(RootWorkpiece?.Logger, "invalid nominal_data(base_diameter)", "{98E0F51B-2DD6-437F-A31A-C10071A3BF5A}", WorkpieceResult.InvalidNominalParameter);
			}
			// The reference height is needed only for the thickness shift applied after the flanks
			// are loaded.
			this.ToothThicknessReferenceHeight = BasicdataNode.GetValue("tooththickness_reference", double.NaN);
			if (CommonMath.IsNaN(this.ToothThicknessReferenceHeight))
			{
				this.ToothThicknessReferenceHeight = BasicdataNode.GetNode("tooththickness").GetAttributeValue("reference_height", double.NaN);
			}
			this.TransverseToothThicknessR0 = double.NaN; ;
			// An explicit "tooththickness" is read only when no addendum modification is in the
			// XML or Xn is NaN, and is converted to transverse through GetConversionFactor
			// according to its direction attribute.
			if (CommonMath.IsNaN(BasicdataNode.GetValue("addendum_modification", double.NaN)) || (CommonMath.IsNaN(this.Xn)))
			{
				this.TransverseToothThicknessR0 = ABasicdataNode.GetValue("tooththickness", double.NaN);
				var direction = BasicdataNode.GetValue("tooththickness/@direction", "").TryConvertToDeviationDirection(TDeviationDirection.Transverse);
				this.TransverseToothThicknessR0 = this.TransverseToothThicknessR0 * GetConversionFactor(this.R0, direction, TDeviationDirection.Transverse);
			}
			// A zero pressure angle gives no way to derive a thickness from Xn, so an explicit
			// value is required.
			if (this.Alpha0n.Equals(0.0) && CommonMath.IsNaN(this.TransverseToothThicknessR0))
			{
				return RootWorkpiece.ResultsNode.parentNode.SetErrorInfo(RootWorkpiece?.Logger, "invalid nominal_data(tooth_thickness) - pressure angle 0 requires explicit nominal tooth thickness", "{4BD0825A-E2C6-4033-A3E5-E15F2DD5B1DF}", WorkpieceResult.InvalidNominalParameter);
			}
			if (CommonMath.IsNaN(this.TransverseToothThicknessR0) && !CommonMath.IsNaN(this.Xn))
			{
				// Thickness from the addendum modification: for example R0 = 20, Zz = 20 and Xn =
				// 0 give 20·π/20 = 3.1416, half of the circular pitch 6.2832.
				this.TransverseToothThicknessR0 = this.R0 * ((Math.PI + 4 * this.Xn * Math.Tan(this.Alpha0n)) / this.Zz);
			}
			if (double.IsNaN(this.TransverseToothThicknessR0))
			{
				return RootWorkpiece.ResultsNode.parentNode.SetErrorInfo(RootWorkpiece?.Logger, "invalid nominal_data(tooth_thickness)", "{8B62D9B2-AC09-4CD7-BB5A-17957C964D16}", WorkpieceResult.InvalidNominalParameter);
			}

			// Left is loaded before Right, and the || short-circuits, so the right flank is not
			// loaded if the left one fails.
			if (
			((result = this.Flanks[TFlankDirection.Left].Load(RootWorkpiece, this, TFlankDirection.Left)).IsNotOK())||
			((result = this.Flanks[TFlankDirection.Right].Load(RootWorkpiece, this, TFlankDirection.Right)).IsNotOK()))
			{
				return result;
			}
			// When the flanks have different base helix angles, the thickness is moved from R0 to
			// the reference height. As elsewhere in this class, the value named Right is built
			// from the left flank and the one named Left from the right flank.
			if (this.Flanks[TFlankDirection.Left].Betabn != this.Flanks[TFlankDirection.Right].Betabn && !double.IsNaN(this.ToothThicknessReferenceHeight))
			{
				double XRight = Math.Tan(this.Flanks[TFlankDirection.Left].Betabn) * this.R0 / this.Flanks[TFlankDirection.Left].Rb;
				double XLeft = Math.Tan(this.Flanks[TFlankDirection.Right].Betabn) * this.R0 / this.Flanks[TFlankDirection.Right].Rb;
				this.TransverseToothThicknessR0 += (this.ToothThicknessReferenceHeight * (XRight - XLeft) * this.InternalExternal.AsDouble());
			}

			this.VolumetricCorrection = BasicdataNode.GetValue("volumetric_correction", double.NaN);

			// Returns the result of the right flank load, which is OK at this point.
			return result;
		}

		/// <summary>
		/// Fills Beta0n and Mn (and possibly Mx) from whatever subset of reference diameter, axial
		/// module, normal module and helix angle is known, in three successive stages; each stage
		/// can feed the next.
		/// </summary>
		private WorkpieceResult CalculateInvoluteParameter(double ARefCircle, double AAxialModule)
		{
			// Stage 1: a missing diameter is rebuilt as Zz·Mn/cos β.
			if (CommonMath.IsNaN(ARefCircle) && !CommonMath.IsNaN(this.Mn) && !CommonMath.IsNaN(this.Beta0n))
			{
				ARefCircle = this.Zz * this.Mn / Math.Cos(this.Beta0n);
				if (CommonMath.IsNaN(AAxialModule))
					AAxialModule = this.Mn / Math.Tan(Math.Abs(this.Beta0n));
			}

			// Stage 2: the helix angle comes from diameter and axial module; for example d = 100,
			// Zz = 20 and Mx = 5 give atan(1) = 45° and Mn = 5·0.7071 = 3.536.
			if (!CommonMath.IsNaN(ARefCircle) && !CommonMath.IsNaN(AAxialModule))
			{
				this.Beta0n = Math.Atan(ARefCircle / this.Zz / AAxialModule) * this.HelixDirection.AsDouble();
				if (CommonMath.IsNaN(this.Mn))
					this.Mn = AAxialModule * Math.Sin(Math.Abs(this.Beta0n));
			}

			// Stage 3: a missing Mn comes from diameter and helix angle; for example d = 100, Zz =
			// 20 and β = 30° give Mn = 4.330 and Mx = 8.660.
			if (!CommonMath.IsNaN(ARefCircle) && CommonMath.IsNaN(this.Mn) && !CommonMath.IsNaN(this.Beta0n))
			{
				this.Mn = ARefCircle / this.Zz * Math.Cos(this.Beta0n);
				if (CommonMath.IsNaN(AAxialModule))
					this.Mx = this.Mn / Math.Sin(Math.Abs(this.Beta0n));
			}

			// Success requires both Mn and Beta0n to be numbers after all stages.
			return CommonMath.IsNaN(this.Mn) || CommonMath.IsNaN(this.Beta0n) ? WorkpieceResult.GeneralError : WorkpieceResult.NoError;
		}

		/// <summary>
		/// Writes the derived values with radii doubled to diameters and angles converted to
		/// degrees, then lets each flank write its own additionals, stopping at the first failure.
		/// </summary>
		protected override WorkpieceResult DoStoreAdditionals(IWorkpieceNX ARootWorkpiece, IXMLDOMNode AAdditionaldataNode)
		{
			IXMLDOMNode AdditionaldataNode = AAdditionaldataNode;
			AdditionaldataNode.SetValue("base_diameter", this.Rb * 2);
			AdditionaldataNode.SetValue("pitch_diameter", this.R0 * 2);
			AdditionaldataNode.SetValue("operating_pitch_diameter", this.Rv * 2);
			AdditionaldataNode.SetValue("tooth_thickness_R0_transverse", this.TransverseToothThicknessR0);
			AdditionaldataNode.SetValue("transverse_pressure_angle", this.Alpha0t.RadToDeg());
			AdditionaldataNode.SetValue("base_helix_angle", this.Betabn.RadToDeg());

			WorkpieceResult res;
			if ((res = this.Flanks[TFlankDirection.Left].StoreAdditionals(ARootWorkpiece)).IsNotOK())
				return res;
			if ((res = this.Flanks[TFlankDirection.Right].StoreAdditionals(ARootWorkpiece)).IsNotOK())
				return res;

			return WorkpieceResult.NoError;
		}

		/// <summary>
		/// Results are cached even when they hold NaN parts; ResetHarmonics must be called when the
		/// measured objects change, or the stale pair is returned.
		/// </summary>
		public THarmonicPair GetHarmonics(TCommonRootWorkpiece AWorkpiece, ITransformation ATransformation)
		{
            // Get cached
            if (_HarmonicList.TryGetValue(ATransformation?.ID ?? 0, out var h))
				return h;

			// Calculate
			var result = this.CalculateHarmonics(AWorkpiece, ATransformation);

			// Cache it
			this._HarmonicList.Add(ATransformation?.ID ?? 0, result);
			return result;
		}

		/// <summary>
		/// Builds radial harmonics from profile and flank objects (base-radius values) and axial
		/// harmonics from lead and flank objects (base-helix values), separately for the right and
		/// left sides. A pair is computed only when both sides collected valid data.
		/// </summary>
		private THarmonicPair CalculateHarmonics(TCommonRootWorkpiece AWorkpiece, ITransformation ATransformation)
		{
			List<TVector2D> hr = [];
			List<TVector2D> hl = [];
			THarmonicResult hr_radial = THarmonicResult.NaN;
			THarmonicResult hl_radial = THarmonicResult.NaN;
			THarmonicResult hr_axial = THarmonicResult.NaN;
			THarmonicResult hl_axial = THarmonicResult.NaN;

			// Each selection is checked for whether all or none of its objects are marked specific
			// "main", and kh then uses that flag to filter the objects.
			var spl_r = AWorkpiece.SelectObjects("profile[@direction='right']|flank[@direction='right']");
			var as_r = TCommonRootWorkpiece.AreAllOrNoneSpecific(spl_r, "main");
			var rp_r_flag = TGearNominals.kh(ref hr, ATransformation, "radius_base", spl_r, as_r);

			var spl_l = AWorkpiece.SelectObjects("profile[@direction='left']|flank[@direction='left']");
			var as_l = TCommonRootWorkpiece.AreAllOrNoneSpecific(spl_l, "main");
			var rp_l_flag = TGearNominals.kh(ref hl, ATransformation, "radius_base", spl_l, as_l);

			//Calculate the angular range    
			double gamma = CommonMath.TWO_PI;

			// For a partial gear the harmonic period covers only the sector; for example Zz = 40
			// and Zs = 10 give gamma = 2π·10/40 = π/2.
			if ((this.Zs > 0) && (this.Zs < this.Zz))
			{
				gamma *= this.Zs / this.Zz;
			}

			// Both sides must succeed in kh; an empty list yields no harmonic for that side but
			// does not block the other side.
			if (rp_r_flag && rp_l_flag)
			{
				TErrorInfo? error_r = null, error_l = null;

				if (hl.Count > 0)
				{
					error_l = KernelMath2.DoCalculateHarmonics(hl, out hl_radial, gamma);
				}
				if (hr.Count > 0)
				{

					error_r = KernelMath2.DoCalculateHarmonics(hr, out hr_radial, gamma);
				}
				// An error on either side discards both sides, so radial results are always
				// paired.
				if (error_l != null || error_r != null)
				{
					hl_radial = THarmonicResult.NaN;
					hr_radial = THarmonicResult.NaN;
				}
			}

			// The same lists hr and hl are reused; kh clears them before it collects the beta_base
			// values.
			spl_r = AWorkpiece.SelectObjects("lead[@direction='right']|flank[@direction='right']");
			as_r = TCommonRootWorkpiece.AreAllOrNoneSpecific(spl_r, "main");
			var rb_r_flag = TGearNominals.kh(ref hr, ATransformation, "beta_base", spl_r, as_r);

			spl_l = AWorkpiece.SelectObjects("lead[@direction='left']|flank[@direction='left']");
			as_l = TCommonRootWorkpiece.AreAllOrNoneSpecific(spl_l, "main");
			var rb_l_flag = TGearNominals.kh(ref hl, ATransformation, "beta_base", spl_l, as_l);

			if (rb_r_flag && rb_l_flag)
			{
				TErrorInfo? error_r = null, error_l = null;

				if (hl.Count > 0)
				{
					error_l = KernelMath2.DoCalculateHarmonics(hl, out hl_axial, gamma);
				}
				if (hr.Count > 0)
				{
					error_r = KernelMath2.DoCalculateHarmonics(hr, out hr_axial, gamma);
				}
				if (error_l != null || error_r != null)
				{
					hl_axial = THarmonicResult.NaN;
					hr_axial = THarmonicResult.NaN;
				}
			}

			// The first cache holds the right side and the second the left, each with radial then
			// axial results.
			return new THarmonicPair(new TGearHarmonicCache(hr_radial, hr_axial), new TGearHarmonicCache(hl_radial, hl_axial));
		}

		/// <summary>
		/// Drops every cached harmonic pair so the next GetHarmonics call recomputes it.
		/// </summary>
		internal void ResetHarmonics()
        {
			this._HarmonicList.Clear();
        }

		/// <summary>
		/// Calculates the Phi0 Value for a counting set by counting count, counting type and nominal rotation angle. Starting at phibase(there is a gap at the right side).
		/// </summary>
		public double DoCalculateTeethCountingAngle(TFlankDirection AFlankDirection, double APhiBase, int APresetToothNo, double ASectorGapAngle = double.NaN)
		{
			// Involute function of the flank's transverse pressure angle; subtracting it moves the
			// angle from the flank at the reference circle to the start of the involute at the
			// base circle.
			double evol = InvoluteMath.Evolvence(this.Flanks[AFlankDirection].Alpha0t);
			double dir = AFlankDirection.AsDouble() * this.NominalOrientation.AsDouble();
			double intext = this.InternalExternal.AsDouble();
			// Half the tooth thickness as an angle at R0; for example a thickness of 3.1416 at R0
			// = 20 gives 0.0785 rad.
			double angleFactorOffset = 0.5 * this.TransverseToothThicknessR0 / this.R0;
			double APhi;
			// Gap counting adds half a pitch minus the half-thickness, so the angle refers to the
			// gap centre; tooth counting only subtracts the half-thickness.
			if (this.TeethCountingGaps == TCountingType.Gaps)
			{
				APhi = APhiBase + dir * intext * ((this.Pitch * 0.5) - angleFactorOffset) - dir * evol;
			}
			else
			{
				APhi = APhiBase - dir * intext * angleFactorOffset - dir * evol;
			}

			// Phi0 is written only while it is NaN, so a prior counting angle stays in place until
			// ResetPhi0.
			if (!CommonMath.IsNaN(APhi))
				this.Phi0 = this.BaseAngleFromPresetTooth(APhi, APresetToothNo);

			if (!CommonMath.IsNaN(ASectorGapAngle))
				this.PhiSymm = (ASectorGapAngle + Math.PI).NormalizeAngle(false);

			// Returns the computed flank angle, not the Phi0 derived from the preset tooth.
			return APhi;
		}

		/// <summary>
		/// Maps a measured angle to a tooth index from 0 to Zz−1 (Zz rounded up), relative to Phi0
		/// in steps of Pitch.
		/// </summary>
		public override int CalculateCountingIndex(double ACountingAngle, double AHeight = 0.0)
		{
			// Angular shift of the tooth caused by the helix at height AHeight, 2·h/(Mx·Zz),
			// signed by helix direction.
			double APhiHeight = this.HelixDirection.AsDouble() * 2 * AHeight / this.Mx / this.Zz; //Abweichung des Zahns in Abhängigkeit zur Höhe

			int ZZcounting = CommonMath.RoundUp(this.Zz);
			double XAlpha1aktuell;
			// Without a PhiSymm the angle is wrapped around the default centre; otherwise around
			// PhiSymm, which keeps the same window for all teeth.
			if (CommonMath.IsNaN(this.PhiSymm))
			{
				XAlpha1aktuell = ACountingAngle - APhiHeight;
				XAlpha1aktuell = CommonMath.NormalizeAngle(XAlpha1aktuell, Math.PI); //Betrag des Drehwinkels in (-Pi;+Pi), da Aufmittig zum Zahn
			}
			else
			{
				XAlpha1aktuell = CommonMath.NormalizeAngle(ACountingAngle - APhiHeight, PhiSymm);
			}
			// Only sets Phi0 if it is NaN; in that case the difference below is 0 and the returned
			// index is 0.
			this.Phi0 = XAlpha1aktuell;
			// Adding the tooth count keeps the modulo non-negative; for example Zz = 20, Pitch =
			// 0.314 and a difference of −0.95 give round(−3.02) = −3, so (−3 + 20) % 20 = 17.
			return ((int)(Math.Round(this.AngularDirection * (XAlpha1aktuell - this.Phi0) / this.Pitch) + ZZcounting)) % ZZcounting;
		}

		/// <summary>
		/// Returns false when there is nothing to clear; otherwise it clears both angles so that
		/// the next Phi0 write is accepted, and then returns true.
		/// </summary>
		public override bool ResetPhi0()
		{
			if (double.IsNaN(this.Phi0) && double.IsNaN(this.PhiSymm))
			{
				return false;
			}
			_Phi0 = double.NaN;
			this.PhiSymm = double.NaN;
			return double.IsNaN(this.Phi0) && double.IsNaN(this.PhiSymm);
		}

		/// <summary>
		/// Fits an involute surface to the points, starting from the flank's base radius and base
		/// helix angle, and turns the fitted zero-deviation angle into a counting angle. That
		/// conversion also sets Phi0 if it is still unset.
		/// </summary>
		public override double CalculateFeedin(IEnumerable<TPointResult> APoints, TFlankDirection AFlankDirection, int APresetCountingNo)
		{
			double xRadius = this.Flanks[AFlankDirection].Rb;
			double xBeta = this.Flanks[AFlankDirection].Betabn;

			// Each point is cast to TMeasuringPoint, so another point type throws
			// InvalidCastException when the sequence is enumerated.
			var points = APoints.Select(item => new TInvolutePointResult((TMeasuringPoint)item));

			var zerodev = double.NaN;
			KernelMath2.EvolventenFlaeche2002(points.ToArray(), TInterval.Infinity, TInterval.Infinity, EvalMode.Deviations, AFlankDirection, this.InternalExternal, this.NominalOrientation, ref xRadius, ref xBeta, ref zerodev);

			if (double.IsNaN(zerodev)) return double.NaN;

			// In CZ index mode, with tooth counting on the right flank, the angle is shifted one
			// pitch (signed by internal/external) to the neighbouring tooth.
			if (this.TeethCountingIndexMode == TCountingIndexMode.CZ
			&& AFlankDirection == TFlankDirection.Right
			&& this.TeethCountingGaps == TCountingType.Teeth)
			{
				zerodev += this.InternalExternal.AsDouble() * this.Pitch;
			}

			return this.DoCalculateTeethCountingAngle(AFlankDirection, zerodev, APresetCountingNo);
		}

		/// <summary>
		/// Each step is the axial offset of a flank contact, half the sphere diameter times sin βb;
		/// for example d = 4 and βb = 28.02° give 0.9396. The right step uses the left flank and
		/// the left step the right flank.
		/// </summary>
		public override double DoCalculateNominalSphereSteps(double AZ00, double ASphereDiameter, out double ALeftStep, out double ARightStep)
		{
			double s = this.DoCalculateNominalSphereDistance(AZ00, ASphereDiameter);

			ARightStep = -(this.InternalExternal.AsDouble() * TFlankDirection.Left.AsDouble() * Math.Sin(this.Flanks[TFlankDirection.Left].Betabn) * 0.5 * ASphereDiameter);
			ALeftStep = -(this.InternalExternal.AsDouble() * TFlankDirection.Right.AsDouble() * Math.Sin(this.Flanks[TFlankDirection.Right].Betabn) * 0.5 * ASphereDiameter);
			return s;
		}

		/// <summary>
		/// Fits named Right take the left flank's base data, matching the pairing in
		/// DoCalculateNominalSphereDistance; Kugelposition returns null on success.
		/// </summary>
		public override TVector3D DoCalculateNominalSpherePosition(double AOffsetRight, double AOffsetLeft,
																          double AZ00, double ASphereDiameter)
		{
			TGearPitchFitResult FitRight = new TGearPitchFitResult();
			FitRight.BetaBase = this.Flanks[TFlankDirection.Left].Betabn;
			FitRight.RadiusBase = this.Flanks[TFlankDirection.Left].Rb;
			FitRight.PhiBase = AOffsetRight;

			TGearPitchFitResult FitLeft = new TGearPitchFitResult();
			FitLeft.BetaBase = this.Flanks[TFlankDirection.Right].Betabn;
			FitLeft.RadiusBase = this.Flanks[TFlankDirection.Right].Rb;
			FitLeft.PhiBase = AOffsetLeft;

			TVector3D Sphereposition; // Coordinate system is the gears coordinate system whose z-axis always coincides with the tangent pointing from the left into the right flank.  THIS IS THE AXIS OF ROTATION!
			if (KernelMath2.Kugelposition(FitRight, FitLeft, AZ00, this.InternalExternal, this.NominalOrientation, this.Alpha0t, ASphereDiameter / 2, out Sphereposition) == null)
				return Sphereposition;

			return TVector3D.NaN;
		}

		/// <summary>
		/// Computes the radius at which a sphere of the given radius, with its centre on
		/// ASphereCenterRadius, touches the involute, and checks it against the measuring range. A
		/// centre radius below Rb makes acos NaN.
		/// </summary>
		public bool TestSphereContactOnFlank(double ASphereCenterRadius, double ASphereRadius)
		{
			double Xpsi1 = ASphereRadius / this.Rb / Math.Cos(this.Betabn);
			double Xacs = Math.Tan(Math.Acos(this.Rb / ASphereCenterRadius)) - this.InternalExternal.AsDouble() * (Xpsi1 - ASphereRadius * Math.Tan(Math.Abs(this.Betabn)) / this.Rb);
			// Rb / cos(atan x) equals Rb·√(1 + x²), the radius whose involute roll parameter is x.
			double XeRadius = this.Rb / Math.Cos(Math.Atan(Xacs));

			// Prueft, ob eine Profilposition im Messbereich liegt.
			return this.IsInFlankRange(XeRadius);
		}

		/// <summary>
		/// Same involute fit as in CalculateFeedin, but it returns the raw fitted offset, and any
		/// error object from the fit turns it into NaN.
		/// </summary>
		public override double CalculateFlankBestfitOffset(IEnumerable<TPointResult> APoints, TFlankDirection AFlankDirection)
		{
			double XRadius = this.Flanks[AFlankDirection].Rb;
			double XPsi = this.Flanks[AFlankDirection].Betabn;

			TInvolutePointResult[] EvolventenPosition = APoints.Select(item => new TInvolutePointResult((TMeasuringPoint)item)).ToArray();

			double er = double.NaN;
			if (KernelMath2.EvolventenFlaeche2002(EvolventenPosition, TInterval.Infinity, TInterval.Infinity, EvalMode.Deviations, AFlankDirection, this.InternalExternal, this.NominalOrientation, ref XRadius, ref XPsi, ref er) != null)
				er = double.NaN;

			return er;
		}

		/// <summary>
		/// At R0 the stored thickness is used directly; at other radii it is scaled by ARadius/R0
		/// and corrected by the involute-function change of each flank between R0 and ARadius.
		/// </summary>
		public override double DoCalculateNominalToothThickness(double AZ00, double ARadius)
		{
			double xthick = this.TransverseToothThicknessR0;

            // Exact comparison only; for a radius that differs from R0 by rounding, the general
            // branch still gives the same value, because the involute terms cancel there.
            if (ARadius != this.R0)
            {
                double XalphaKopf_O = Math.Acos(this.Flanks[TFlankDirection.Left].Rb / this.R0);
                double XalphaKopf_U = Math.Acos(this.Flanks[TFlankDirection.Right].Rb / this.R0);
                double XalphaKopfCyl_O = Math.Acos(this.Flanks[TFlankDirection.Left].Rb / ARadius);
                double XalphaKopfCyl_U = Math.Acos(this.Flanks[TFlankDirection.Right].Rb / ARadius);

				// A radius below either flank's base radius makes acos, and so the result, NaN.
				xthick = ARadius / this.R0 * xthick + ARadius * (InvoluteMath.Evolvence(XalphaKopf_O) - InvoluteMath.Evolvence(XalphaKopfCyl_O) + InvoluteMath.Evolvence(XalphaKopf_U) - InvoluteMath.Evolvence(XalphaKopfCyl_U)) * this.InternalExternal.AsDouble();
            }

			double Xpsi1 = xthick;
			// The per-flank helix tangents at ARadius produce an axial drift of the thickness when
			// the flanks differ; a NaN AZ00 skips this correction.
			double XTanPsiLeft = Math.Tan(this.Flanks[TFlankDirection.Left].Betabn) * ARadius / this.Flanks[TFlankDirection.Left].Rb;
			double XTanPsiRight = Math.Tan(this.Flanks[TFlankDirection.Right].Betabn) * ARadius / this.Flanks[TFlankDirection.Right].Rb;

			if (!CommonMath.IsNaN(AZ00))
				Xpsi1 -= AZ00 * (XTanPsiLeft - XTanPsiRight) * this.InternalExternal.AsDouble();

			return Xpsi1;
		}

		/// <summary>
		/// Places a sphere of the given diameter in the nominal gap at axial position AZ00 and
		/// returns the radius of its centre, or NaN when Kugelposition reports an error.
		/// </summary>
		public override double DoCalculateNominalSphereDistance(double AZ00, double ASphereDiameter)
		{
			// to get a realistic sphere distance, half of the nominal tooth thickness must be incorporated.
			double ARadius = this.R0;
			double xdeltanominal = this.DoCalculateNominalToothThickness(AZ00, ARadius);

			TGearPitchFitResult FitRight = new TGearPitchFitResult();
			FitRight.BetaBase = this.Flanks[TFlankDirection.Left].Betabn;
			FitRight.RadiusBase = this.Flanks[TFlankDirection.Left].Rb;
			// The right-side flank sits one pitch away, less half the nominal thickness angle, and
			// the left-side flank sits half the thickness angle away; each is moved by its
			// involute function to the base-circle start.
			FitRight.PhiBase = this.NominalOrientation.AsDouble() * (this.InternalExternal.AsDouble() * (this.Pitch - 0.5 * xdeltanominal / ARadius) - InvoluteMath.Evolvence(this.Flanks[TFlankDirection.Left].Alpha0t));

			TGearPitchFitResult FitLeft = new TGearPitchFitResult();
			FitLeft.BetaBase = this.Flanks[TFlankDirection.Right].Betabn;
			FitLeft.RadiusBase = this.Flanks[TFlankDirection.Right].Rb;
			FitLeft.PhiBase = this.NominalOrientation.AsDouble() * (this.InternalExternal.AsDouble() * 0.5 * xdeltanominal / ARadius + InvoluteMath.Evolvence(this.Flanks[TFlankDirection.Right].Alpha0t));

			// to calculate the distance:
			// Coordinate system is the gears coordinate system whose z-axis always coincides with the tangent pointing from the left into the right flank.  THIS IS THE AXIS OF ROTATION!
			TVector3D Sphereposition;
			if (KernelMath2.Kugelposition(FitRight, FitLeft, AZ00, this.InternalExternal, this.NominalOrientation, this.Alpha0t, ASphereDiameter / 2, out Sphereposition) != null)
				return double.NaN;

			return Sphereposition.Radius;
		}

		#endregion methods

		/// <summary>
		/// Empty string and "pitch_diameter" both give 2·R0; other names go to the base class, and
		/// non-finite answers become NaN.
		/// </summary>
		public override double GetDiameterFromString(String ADiameterName)
		{
			switch (ADiameterName)
			{
				case "":
				case "pitch_diameter":
					return this.R0 * 2;
				case "operating_pitch_diameter":
					return this.Rv * 2;
				default:
					double res = base.GetDiameterFromString(ADiameterName);
					if (res.IsDoubleFinite())
						return res;
					break;
			}
			return double.NaN;
		}
		#region radial/axial deviations



		/// <summary>
		/// circular thickness (flank to flank) of the corresponding nominal tooth gap   at  AHeight  mit   AHeight in  in nomogram coordinate system
		/// </summary>
		/// <param name="APhiLeft">angle of the concave tooth flank in radial resp. angle of the base position minimal deviation plane in circumferential direction  [rad] </param>
		/// <param name="APhiRight">angle of the convex tooth flank  in radial resp. angle of the actual position minimal deviation plane in circumferential direction  [rad] </param>
		/// <param name="AHeight">axial coordinate relative to pitch point</param>
		/// <param name="ARadius">actual radius of the radial plane</param>
		internal override double DoCalculateRadialToothThicknessDeviation(double APhiLeft, double APhiRight, double AHeight, double ARadius)
		{
			// Angular distance between the flanks, with APhiRight first brought into the 2π window
			// starting at APhiLeft and then signed by orientation and internal/external.
			double actualArcLength_at_ARadius = (APhiLeft - APhiRight.Normalize2FirstValue(CommonMath.TWO_PI, APhiLeft)) * this.NominalOrientation.AsDouble() * this.InternalExternal.AsDouble();

			double nominalToothThickness = this.DoCalculateNominalToothThickness(AHeight, ARadius);
			// For a non-negative nominal thickness, an angle outside 0 to Pitch belongs to no
			// single tooth and gives NaN; a negative nominal thickness instead shifts the angle
			// into the range −2π to 0.
			if (nominalToothThickness >= 0)
			{
				if (actualArcLength_at_ARadius < 0 || actualArcLength_at_ARadius > this.Pitch)
				{
					return double.NaN;
				}
				else
				{
					actualArcLength_at_ARadius = actualArcLength_at_ARadius.NormalizeAngle(false);
				}
			}
			else
			{
				if (actualArcLength_at_ARadius < -CommonMath.TWO_PI)
				{
					actualArcLength_at_ARadius += CommonMath.TWO_PI;
				}
				if (actualArcLength_at_ARadius > 0)
				{
					actualArcLength_at_ARadius -= CommonMath.TWO_PI;
				}
			}


			// Deviation is actual arc length minus nominal; for example 0.16 rad at radius 20
			// minus 3.1416 gives 0.0584.
			return actualArcLength_at_ARadius * ARadius - nominalToothThickness;
		}


		/// <summary>
		/// Same as the tooth case, with flank order reversed and the nominal gap taken as
		/// Pitch·ARadius minus the nominal tooth thickness.
		/// </summary>
		internal override double DoCalculateRadialGapThicknessDeviation(double APhiLeft, double APhiRight, double AHeight, double ARadius)
		{
			double actualArcLength_at_ARadius = (APhiRight.Normalize2FirstValue(CommonMath.TWO_PI, APhiLeft) - APhiLeft) * this.NominalOrientation.AsDouble() * this.InternalExternal.AsDouble();


			double nominalGapThickness = this.Pitch * ARadius - this.DoCalculateNominalToothThickness(AHeight, ARadius);

			if (actualArcLength_at_ARadius < 0 || actualArcLength_at_ARadius > this.Pitch)
			{
				return double.NaN;
			}

			actualArcLength_at_ARadius = actualArcLength_at_ARadius.NormalizeAngle(false);

			return actualArcLength_at_ARadius * ARadius - nominalGapThickness;
		}


		/// <summary>
		/// axial distance  with AHeight in nomogram coordinate system
		/// </summary>
		/// <param name="APhiLeft">angle of the concave tooth flank in radial resp. angle of the base position minmal deviation plane in circumferential direction  [rad] </param>
		/// <param name="APhiRight">angle of the convex tooth flank  in radial resp. angle of the actual position minmal deviation plane in circumferential direction  [rad] </param>
		/// <param name="AHeight">axial coordinate relative to pitch point</param>
		/// <param name="ARadius">actual radius of the radial plane</param>
		internal override double DoCalculateAxialToothThicknessDeviation(double APhiLeft, double APhiRight, double AHeight, double ARadius)
		{

			// Unlike the radial variant, the difference is only normalized, without a range check,
			// so no NaN arises from the angle here.
			double actualArcLength_at_ARadius = ((APhiLeft - APhiRight) * this.NominalOrientation.AsDouble() * this.InternalExternal.AsDouble()).NormalizeAngle(false);
			double nominalToothThickness = this.DoCalculateNominalToothThickness(AHeight, ARadius);

			return actualArcLength_at_ARadius * ARadius - nominalToothThickness;
		}

		/// <summary>
		/// Axial counterpart of the gap deviation: normalized angle difference times radius minus
		/// the nominal gap.
		/// </summary>
		internal override double DoCalculateAxialGapThicknessDeviation(double APhiLeft, double APhiRight, double AHeight, double ARadius)
		{

			double actualArcLength_at_ARadius = ((APhiRight - APhiLeft) * this.NominalOrientation.AsDouble() * this.InternalExternal.AsDouble()).NormalizeAngle(false);
			double nominalGapThickness = this.Pitch * ARadius - this.DoCalculateNominalToothThickness(AHeight, ARadius);
			return actualArcLength_at_ARadius * ARadius - nominalGapThickness;
		}
		#endregion radial/axial deviations

		/// <summary>
		/// One angular pitch, signed by the nominal orientation.
		/// </summary>
		internal override double NeighboringToothOffset()
		{
			return this.NominalOrientation.AsDouble() * this.Pitch;
		}


		#region Private methods
		/// <summary>
		/// Collects (phi0, feature) pairs from the measured gear surface objects into AHarray, with
		/// the feature chosen as base radius or base helix angle. It returns false, with the list
		/// emptied, as soon as one used object yields NaN.
		/// </summary>
		internal static bool kh(
			// Ausgangswerte
			ref List<TVector2D> AHarray,
			ITransformation AExtTransformation,
			String AFeature,
			TObjectList<TCommonRootObject> APoList, bool AAllSpecificMain)
		{

			// Zeitweiliges Array dimensionieren
			AHarray.Clear();

			// No objects is treated as success with an empty list, so the caller simply skips that
			// side.
			if (APoList.Count == 0)
			{
				#region Keine Messpkte daher nicht definiert aber dennDoch OK
				return true;
				#endregion Keine Messpkte daher nicht definiert aber dennDoch OK
			}

			foreach (var po in APoList)
			{
				IXMLDOMNode node = po.ResultsNode;
				// Prüft, ob die Bewertung erfolgreich war.
				if (!node.IsEvaluationOK())
				{
					// Objects whose evaluation failed, that fail the specific-main filter, or that
					// have no counting number (−1 by default) are skipped without failing.
					continue;
				}
				// Prüft, ob das entsprechende Spezifisch-Flag überhaupt gesetzt ist.
				if (!node.IsSpecificMain(AAllSpecificMain))
				{
					continue;
				}
				// Prüft, ob das Messobjekt überhaupt Zugeordnet ist.
				if (node.GetValue("counting_no", -1) < 0)
				{
					continue;
				}

				// Objects that are not TGearSurfacePointobject are ignored.
				var gpo = po as TGearSurfacePointobject;
				if (gpo != null)
				{
					double xphi0, xradiusBase, xbetaBase;
					gpo.CalculateFlankParameters(AExtTransformation, out xphi0, out xradiusBase, out xbetaBase);

					double valid = xphi0;
					double value = AFeature == "radius_base" ? xradiusBase : xbetaBase;

					if (double.IsNaN(valid) || double.IsNaN(value))
					{
						AHarray.Clear();
						return false;
					}

					// The pair's first component is the flank angle phi0, which serves as the
					// abscissa for the harmonic fit.
					AHarray.Add(new TVector2D(valid, value));
				}
			}

			return true;
		}
		#endregion Private methods
	}
}
