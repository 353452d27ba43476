/*
 * Evaluates the measured points of a master gear workpiece to determine its gear nominals.
 * DoPrepareExecute checks that a master workpiece is set and loads Nominals from the data store.
 * DoExecute relies on that and works in stages. It derives the tooth count from pitch point angles
 * when unknown, averages tip and root circle points into radii, and builds one flank object per
 * flank with a valid direction. It then evaluates the flanks twice, each pass followed by
 * DoEstimateNominals, and hands the rounding options to KernelMath2.DoCalculateNominals before
 * storing the results under the master_gear results node. Nominals, FlankObjects and the two base
 * angle fields are the state shared between DoExecute and DoEstimateNominals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

using MSXML2;

using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel
{
	/// <summary>
	/// Exposed to COM with no generated class interface, so COM clients reach the operation through
	/// the interfaces it implements.
	/// </summary>
	[AutomationProxy(true)]
	[ComVisible(true)]
	[ClassInterface(ClassInterfaceType.None)]
	[Guid("708599E4-7704-4A3C-8F7D-20F6B05E7539")]
	public class CoOperationMasterGearNX : TCommenRootOperation, IOperationMasterNX
	{
		private IWorkpieceNX _Master;
		/// <summary>
		/// Keeps the inherited _Workpieces list in step with the master: a changed value removes
		/// the previous master from the list and adds the new one.
		/// </summary>
		public IWorkpieceNX Master
		{
			get { return _Master; }
			set
			{
				if ( _Master != value )
				{
					_Workpieces.Remove( _Master );
					_Workpieces.Add( value );
					_Master = value;
				}
			}
		}

		/// <summary>
		/// Each nominal carries a state (Unknown, Estimated, Final, Fixed), and the code below
		/// overwrites a value only when its state allows it.
		/// </summary>
		public TMasterGearNominals Nominals { get; private set; }

		/// <summary>
		/// One entry per flank with a valid direction, numbered by its position in the flank
		/// selection plus one, so a skipped flank leaves a gap in the numbering.
		/// </summary>
		protected List<TMasterGearFlank> FlankObjects;

		// base angles of the right and left flanks of the first tooth, estimated from the flank objects
		protected double RightPhiB0, LeftPhiB0;

		#region constructor/destructor

		public CoOperationMasterGearNX( ) : base( "master_gear" )
		{
			Master = null;
			Nominals = new TMasterGearNominals( );
			FlankObjects = new List<TMasterGearFlank>( );
		}

		#endregion

		#region public override members of TCommenRootOperation

		/// <summary>
		/// operation preparation, all master gear precautions are done 
		/// </summary>
		public override OperationResult DoPrepareExecute( )
		{
			// Each step returns on its first failure, so Nominals are loaded only after the base
			// preparation passed and a master workpiece is set.
			OperationResult result;

			// base behaviour 
			result = base.DoPrepareExecute( );
			if ( result.IsNotOK( ) )
			{
				return result;
			}

			// there must be at least one workpiece
			if ( Master == null )
			{
				return OperationResult.UndefinedError;
			}

			//general workpiece preparation
			result = Nominals.Load( DataStore, Logger );
			if ( result.IsNotOK( ) )
			{
				return result;
			}
			return OperationResult.NoError;
		}

		/// <summary>
		/// Call this method ( and the possible return values) for workpiece specific result documentataion
		/// </summary>
		public override OperationResult DoExecute( )
		{
			OperationResult result;
			if ( (result = base.DoExecute( )).IsNotOK( ) )
			{
				return result;
			}

			// Stays NoError unless a flank evaluation fails; it is checked after each flank loop.
			WorkpieceResult result2 = WorkpieceResult.NoError;

			// Receives error info on failure and, at the end, the calculated nominals and
			// additionals.
			MSXML2.IXMLDOMNode dataNode = DataStore.GetNodeExt( "operation_interface_format/results/master_gear" );
			if ( Nominals.Zz_State == NominalState.Unknown )
			{
				// Each pitch object adds the angular steps between its consecutive points, and
				// ZZBerechnung turns them into a tooth count; a count of zero or less cancels the
				// evaluation.
				IObjectListNX pitches = Master.SelectObjects( "pitch" );
				List<double> angles = new List<double>( );
				for ( int i = 0; i < pitches.Length; i++ )
				{
					CollectPitchAngles( pitches[i] as TCommonRootPointsObject, angles );
				}
				int zz = KernelMath2.ZZBerechnung( angles );
				if ( zz > 0 )
				{
					Nominals.Zz = zz;
					Nominals.Zz_State = NominalState.Final;
				}
				else
				{
					return DOMDatastore.SetErrorInfo( dataNode, Logger,
						"initial teeth number evaluation failed, evaluation canceled",
						"{9C2A2969-4CE8-4869-860A-C41060425A27}",
						OperationResult.UndefinedError );
				}
			}
			if ( Nominals.Zz_State == NominalState.Unknown )
			{
				return DOMDatastore.SetErrorInfo( dataNode, Logger,
					"gear teeth number unknown, evaluation canceled",
					"{17E47BE1-E2FB-4728-B3E1-92A44FDF0F09}",
					OperationResult.UndefinedError );
			}

			if ( Nominals.Da_State == NominalState.Unknown )
			{//Evaluation circle points tip
				IObjectListNX circle = Master.SelectObjects( "circle[@direction='tip']" );
				if ( circle.Length > 0 )
				{
					// Only the first tip circle object is used, and points flagged Invalid or
					// Status_PointFromIPS are dropped. If no point remains, Da stays Unknown and
					// DoEstimateNominals later takes the tip radius from the flank radius range.
					IEnumerable<TMeasuringPoint> measuringPoints = ( (IEnumerable<TMeasuringPoint>)( circle[0] as IGetMeasuringPoints ).MeasuringPoints ).Where( pt => !pt.Status.TestOneFlag( StatusMask.Invalid | MeasuringPathObject.Status_PointFromIPS ) );
					if ( measuringPoints != null && measuringPoints.Count( ) > 0 )
					{
						// Mean probe-corrected radius: with a factor of 1, a point at radius 50.0
						// probed with a 1.5 ball contributes 48.5.
						double radius = measuringPoints.Sum( pt => pt.XYZ.Radius - Nominals.InternalExternal.AsDouble( ) * pt.TasterRadius ) / measuringPoints.Count( );
						Nominals.TipRadius = radius;
						Nominals.Da_State = NominalState.Final;
					}
				}
			}

			if ( Nominals.Df_State == NominalState.Unknown )
			{//Evaluation circle points root
				IObjectListNX circle = Master.SelectObjects( "circle[@direction='root']" );
				if ( circle.Length > 0 )
				{
					// Same averaging as for the tip circle, applied to the first root circle
					// object.
					IEnumerable<TMeasuringPoint> measuringPoints = ( (IEnumerable<TMeasuringPoint>)( circle[0] as IGetMeasuringPoints ).MeasuringPoints ).Where( pt => !pt.Status.TestOneFlag( StatusMask.Invalid | MeasuringPathObject.Status_PointFromIPS ) );
					if ( measuringPoints != null && measuringPoints.Count( ) > 0 )
					{
						double radius = measuringPoints.Sum( pt => pt.XYZ.Radius - Nominals.InternalExternal.AsDouble( ) * pt.TasterRadius ) / measuringPoints.Count( );
						Nominals.RootRadius = radius;
						Nominals.Df_State = NominalState.Final;
					}
				}
			}

			IObjectListNX flanks = Master.SelectObjects( "flank" );
			for ( int i = 0; i < flanks.Length; i++ )
			{
				bool isReady = true;
				// The direction comes from the flank's results node; an unreadable value logs a
				// warning and clears isReady, so that flank gets no flank object.
				TFlankDirection direction = FlankDirectionExtension.TryConvertToFlankDirection(
					flanks[i].ResultsNode.GetAttributeValue( "direction", "" ),
					TFlankDirection.Right,
					( string str_direction ) =>
					{
						Logger?.Warn( "ignoring flank object - invalid direction: '" + str_direction + "' {DE1A6463-61B1-4634-8F62-638BD91A5F4E}" );
						isReady = false;
					} );
				if ( isReady )
				{// create new flank object => store and evaluate
					FlankObjects.Add( new TMasterGearFlank( i + 1, Nominals, direction ) );
					IGetMeasuringPoints mps = flanks[i] as IGetMeasuringPoints;
					FlankObjects[ FlankObjects.Count - 1 ].AddPoints( mps );
				}
			}

			// With module, helix and pressure angle all fixed, the nominals follow directly. For
			// example, mn 2, z 20 and helix 0 give R0 20; a pressure angle of 20 degrees then
			// gives Rb of about 18.79.
			if ( Nominals.Mn_State == NominalState.Fixed && Nominals.Beta0_State == NominalState.Fixed && Nominals.Alpha0_State == NominalState.Fixed )
			{
				Nominals.R0 = 0.5 * Nominals.Mn * Nominals.Zz / Math.Cos( Nominals.Beta0n );
				Nominals.Alpha0t = Math.Atan( ( Math.Tan( Nominals.Alpha0n ) ) / Math.Cos( Nominals.Beta0n ) );
				Nominals.Rb = Nominals.R0 * Math.Cos( Nominals.Alpha0t );
				Nominals.Betabn = Math.Atan( Nominals.Rb / Nominals.R0 * Math.Tan( Nominals.Beta0n ) );
				Nominals.Flanks[ TFlankDirection.Left ].Copy( Nominals, TFlankDirection.Left );
				Nominals.Flanks[ TFlankDirection.Right ].Copy( Nominals, TFlankDirection.Right );
			}
			else
			{
				// Otherwise a first pass evaluates the flanks with the loaded nominals so that
				// DoEstimateNominals can supply base radius, base helix angle and module before
				// the second pass.
				foreach ( TMasterGearFlank flank in FlankObjects )
				{
					if ( ( result2 = flank.DoEvaluation( DataStore, Nominals, Logger ) ) != WorkpieceResult.NoError )
					{
						break;
					}
				}
				if ( result2.IsNotOK( ) )
				{
					return OperationResult.UndefinedError;
				}
				if ( DoEstimateNominals( ).IsNotOK( ) )
				{
					return OperationResult.UndefinedError;
				}
				Nominals.Flanks[ TFlankDirection.Left ].Copy( Nominals, TFlankDirection.Left );
				Nominals.Flanks[ TFlankDirection.Right ].Copy( Nominals, TFlankDirection.Right );
			}

			// The second pass always runs with complete nominals. DoEstimateNominals(true) then
			// also averages the flank base angles and estimates profile shift and face width.
			foreach ( TMasterGearFlank flank in FlankObjects )
			{
				if ( ( result2 = flank.DoEvaluation( DataStore, Nominals, Logger ) ) != WorkpieceResult.NoError )
				{
					break;
				}
			}
			if ( result2.IsNotOK( ) )
			{
				return OperationResult.UndefinedError;
			}
			if ( DoEstimateNominals( true ).IsNotOK( ) )
			{
				return OperationResult.UndefinedError;
			}
			//masteR082
			int rounding = 3;
			int rounding_nm = 3;
			int rounding_ap = 3;
			MSXML2.IXMLDOMNode node2 = DataStore.GetNode( "operation_interface_format/evaluation/master_gear/options" );
			if ( node2 != null )
			{//masteR082
				rounding = DOMDatastore.GetOption( node2, "rounding", rounding );//'{EAEFC5A8-8577-4CC0-A2D7-C3CEBE26129B}
			}
			// Module rounding is needed only when the module is not fixed. An empty modus reuses
			// the general rounding, a modus containing "DIN 780" passes the code -111, and any
			// other text is parsed as an integer with 3 as fallback.
			if ( Nominals.Mn_State != NominalState.Fixed )
			{
				IXMLDOMNode feature = DataStore.GetNode( "operation_interface_format/evaluation/master_gear/tasks/task[@type='determine gear_nominals']/feature[@type='normal_module']" );
				string mode = ( feature == null ) ? null : DOMDatastore.GetOption( feature, "modus", string.Empty );//masteR052 '{BD3C5317-6F7A-4964-9614-F01292AD26A1}

				if ( string.IsNullOrEmpty( mode ) )
				{
					rounding_nm = rounding;//note: # of decimal places specified for parameter REQUEST 
				}
				else if ( mode.Contains( "DIN 780" ) )
				{
					rounding_nm = -111;
				}
				else
				{ //masteR069 '{D0EEAEF3-85A4-47CB-AF4E-FFF4FA66ED70} 13.07.2006
					rounding_nm = Utilities.TryParseInt( mode, 3 );
				}
			}
			if ( Nominals.Alpha0_State != NominalState.Fixed )
			{
				IXMLDOMNode feature = DataStore.GetNode( "operation_interface_format/evaluation/master_gear/tasks/task[@type='determine gear_nominals']/feature[@type='pressure_angle']" );
				string mode = ( feature == null ) ? null : DOMDatastore.GetOption( feature, "modus", string.Empty );

				if ( string.IsNullOrEmpty( mode ) )
				{
					rounding_ap = -5;//set to 2.5°
				}
				else
				{
					// The listed strings map to the codes -5 and -4; any other text is parsed as
					// an integer with 3 as fallback.
					switch ( mode )
					{
						default:
							rounding_ap = Utilities.TryParseInt( mode, 3 );
							break;
						case "2.5°":
							rounding_ap = -5;
							break;
						case "1.25°":
							rounding_ap = -4;
							break;
					}
				}
			}

			// Uses the base angles of both flanks from the second DoEstimateNominals call together
			// with the three roundings.
			TErrorInfo errorInfo = KernelMath2.DoCalculateNominals( Nominals, RightPhiB0, LeftPhiB0, rounding, rounding_nm, rounding_ap );
			if ( errorInfo.IsNotOK( ) )
			{
				return DOMDatastore.SetErrorInfo( dataNode, Logger, errorInfo.Message, errorInfo.GUID, OperationResult.UndefinedError );
			}
			Nominals.StoreCalculatedNominals( dataNode ); // masteR077 '{11360A41-B92F-40F1-9D75-B0328D217506}
			//masteR042 '{F664DD95-4E30-418F-8669-20A1E8AB1EF9} '{711D5BEB-20AE-45F7-8F0F-ADAA8C9E57A8}
			Nominals.Flanks[ TFlankDirection.Left ].Copy( Nominals, TFlankDirection.Left );
			Nominals.Flanks[ TFlankDirection.Right ].Copy( Nominals, TFlankDirection.Right );

			Nominals.StoreAdditionals( dataNode.GetNodeExt( "additionals/data", true ) );
			return OperationResult.NoError;
		}

		/// <summary>
		/// Averages the non-NaN base radii and base helix angles of all flanks and fills in tip and
		/// root radius, module, R0, pressure angles and helix. Returns EvaluationError when the
		/// helix stays Unknown or Betabn or Rb is NaN. With APhiMod it also averages the flank base
		/// angles and estimates profile shift and face width.
		/// </summary>
		protected WorkpieceResult DoEstimateNominals( bool APhiMod = false )
		{
			WorkpieceResult result = WorkpieceResult.NoError;
			List<double> base_radii = new List<double>( );
			List<double> base_angles = new List<double>( );
			// Reset on every call, so the fields stay NaN unless APhiMod finds angles for that
			// side.
			RightPhiB0 = double.NaN;
			LeftPhiB0 = double.NaN;
			List<double> angles_right = new List<double>( );
			List<double> angles_left = new List<double>( );
			TInterval ir = new TInterval( );
			TInterval iz = new TInterval( );
			foreach ( TMasterGearFlank flank in FlankObjects )
			{
				double br = flank.RadiusBase;
				if ( !CommonMath.IsNaN( br ) )
				{
					base_radii.Add( br );
				}
				double ba = flank.BetaBase;
				if ( !CommonMath.IsNaN( ba ) )
				{
					base_angles.Add( ba );
				}
				if ( !flank.RadiusRange.IsNaN )
				{
					ir.Expand( flank.RadiusRange );
				}
				if ( !flank.ZRange.IsNaN )
				{
					iz.Expand( flank.ZRange );
				}
				if ( APhiMod )
				{
					double angle = flank.PhiBase;
					if ( !CommonMath.IsNaN( angle ) )
					{
						if ( flank.FlankDirection == TFlankDirection.Left )
						{
							angles_right.Add( angle );
						}
						if ( flank.FlankDirection == TFlankDirection.Right )
						{
							angles_left.Add( angle );
						}
					}
				}
			}
			//masteR090
			if ( Nominals.Da_State != NominalState.Fixed && Nominals.Da_State != NominalState.Final )
			{
				// Only replaces radii not already Fixed or Final. An external gear takes its tip
				// from the outer end of the flank radius range and its root from the inner end; an
				// internal gear is the other way round.
				Nominals.TipRadius = Nominals.InternalExternal == TInternalExternal.External ? ir.End : ir.Start;
				Nominals.Da_State = NominalState.Estimated;
			}
			if ( Nominals.Df_State != NominalState.Fixed && Nominals.Df_State != NominalState.Final )
			{
				Nominals.RootRadius = Nominals.InternalExternal == TInternalExternal.Internal ? ir.End : ir.Start;
				Nominals.Df_State = NominalState.Estimated;
			}

			//masteR090

			if ( base_radii.Count( ) > 0 )
			{
				Nominals.Rb = base_radii.Sum( ) / base_radii.Count( );
			}
			if ( base_angles.Count( ) > 0 )
			{
				Nominals.Betabn = base_angles.Sum( ) / base_angles.Count;
			}

			// base tangent alpha and base angle beta
			double R0_ = 0.5 * ( Nominals.TipRadius + Nominals.RootRadius );
			//masteR082
			if ( base_radii.Count( ) > 0 && Nominals.Mn_State != NominalState.Fixed && Nominals.Beta0_State != NominalState.Unknown )
			{
				// From mn = 2·R0·cos(beta)/z: R0_ 20, helix 0 and z 20 give mn 2.
				Nominals.Mn = 2 * R0_ * Math.Cos( Nominals.Beta0n ) / Nominals.Zz;
				Nominals.Mn_State = NominalState.Estimated;
			}
			if ( Nominals.Mn_State == NominalState.Fixed && Nominals.Beta0_State == NominalState.Fixed )
			{
				Nominals.R0 = 0.5 * Nominals.Mn * Nominals.Zz / Math.Cos( Nominals.Beta0n );
			}
			else if ( CommonMath.IsNaN( Nominals.R0 ) )
			{
				Nominals.R0 = R0_;//masteR046 '{F312325C-43E1-4B30-87BD-DF56C6ADA052}
			}

			if ( Nominals.Alpha0_State != NominalState.Fixed )
			{
				// Math.Acos returns NaN if Rb exceeds R0, which then spreads into the pressure
				// angles.
				Nominals.Alpha0t = Math.Acos( Nominals.Rb / Nominals.R0 );
				Nominals.Alpha0n = Math.Atan( Math.Tan( Nominals.Alpha0t ) * Math.Cos( Nominals.Betabn ) );
				Nominals.Alpha0_State = NominalState.Estimated;
			}
			else
			{
				Nominals.Alpha0t = Math.Acos( Nominals.Rb / Nominals.R0 );
			}
			//masteR049: incorrect calc. of 2D gears
			if ( base_angles.Count( ) > 0 && Nominals.Beta0_State != NominalState.Fixed )
			{
				// Helix angle on R0 from the base helix angle: tan(beta0) = tan(betab)·R0/Rb. The
				// sign of Betabn, with a tolerance of 1e-7, sets the helix direction, and an
				// unfixed module is recomputed with the new helix angle.
				Nominals.Beta0n = Math.Atan( Math.Tan( Nominals.Betabn ) * Nominals.R0 / Nominals.Rb );
				Nominals.Beta0_State = NominalState.Estimated;
				if ( CommonMath.IsEqual( Nominals.Betabn, 0.0f, 0.0000001 ) )
				{
					Nominals.HelixDirection = THelixDirection.Straight;
				}
				else
					if ( Nominals.Betabn < 0.0f )
				{
					Nominals.HelixDirection = THelixDirection.Left;
				}
				else
				{
					Nominals.HelixDirection = THelixDirection.Right;
				}
				Nominals.HelixDir_State = NominalState.Estimated;
				if ( Nominals.Mn_State != NominalState.Fixed )
				{
					Nominals.Mn = 2 * Nominals.R0 * Math.Cos( Nominals.Beta0n ) / Nominals.Zz;
				}
			}
			else if ( Nominals.Beta0_State == NominalState.Unknown )
			{
				result = WorkpieceResult.EvaluationError;
			}
			//masteR090
			if ( base_angles.Count( ) == 0 && Nominals.Beta0_State == NominalState.Fixed )
			{
				// With a fixed helix but no flank base helix angle, Betabn comes from the inverse
				// relation.
				Nominals.Betabn = Math.Atan( Math.Tan( Nominals.Beta0n ) / Nominals.R0 * Nominals.Rb );
			}
			//masteR090

			if ( CommonMath.IsNaN( Nominals.Betabn ) || CommonMath.IsNaN( Nominals.Rb ) )
			{
				result = WorkpieceResult.EvaluationError;
			}

			//masteR090
			if ( !result.IsNotOK( ) && APhiMod )
			{
				if ( angles_right.Count > 1 )
				{
					// Each later angle is passed through Normalize2FirstValue with the pitch and
					// the first angle before the average is taken.
					for ( int i = 1; i < angles_right.Count; i++ )
					{
						angles_right[ i ] = CommonMath.Normalize2FirstValue( angles_right[ i ], Nominals.Pitch, angles_right[ 0 ] );
					}
				}
				if ( angles_right.Count > 0 )
				{
					RightPhiB0 = angles_right.Sum( ) / angles_right.Count;
				}

				if ( angles_left.Count > 1 )
				{
					for ( int i = 1; i < angles_left.Count; i++ )
					{
						angles_left[ i ] = CommonMath.Normalize2FirstValue( angles_left[ i ], Nominals.Pitch, angles_left[ 0 ] );
					}
				}

				if ( angles_left.Count > 0 )
				{
					LeftPhiB0 = angles_left.Sum( ) / angles_left.Count;
				}

				if ( !CommonMath.IsNaN( RightPhiB0 ) && !CommonMath.IsNaN( LeftPhiB0 ) )
				{
					double inva = InvoluteMath.Evolvence( Nominals.Alpha0t );
					// Shifts LeftPhiB0 by whole pitches until the gap minus 2·inv(alpha) lies
					// between 0 and one pitch. With pitch 0.3 and a starting value of -0.1, one
					// addition gives 0.2.
					while ( ( LeftPhiB0 - RightPhiB0 - 2.0f * inva ) > Nominals.Pitch )
					{
						LeftPhiB0 -= Nominals.Pitch;
					}
					while ( ( LeftPhiB0 - RightPhiB0 - 2.0f * inva ) < 0.0f )
					{
						LeftPhiB0 += Nominals.Pitch;
					}
					if ( Nominals.Mod_State != NominalState.Fixed )
					{
						// Profile shift is zero when the corrected gap equals half a pitch; the
						// rest scales it by R0/(2·mn·tan(alpha)).
						Nominals.Xn = Nominals.InternalExternal.AsDouble( ) * ( LeftPhiB0 - RightPhiB0 - 2.0d * inva - 0.5f * Nominals.Pitch ) * Nominals.R0 / 2 / Nominals.Mn / Math.Tan( Nominals.Alpha0t );
						Nominals.Mod_State = NominalState.Estimated;
					}
				}

				if ( Nominals.Fw_State != NominalState.Fixed )
				{
					// Face width is the total z span covered by all flanks.
					Nominals.FaceWidth = iz.Length;
				}
			}
			return result;
		}

		private void CollectPitchAngles( TCommonRootPointsObject pitch, List<double> AAngles )
		{//masteR090
			// Compares each point with its predecessor, so fewer than two points add nothing. A
			// step counts only if both points lie within 0.05 in height and radius and were probed
			// with the same probe radius.
			for ( int i = 1; i < pitch.MeasuringPoints.Count; i++ )
			{
				double dangle = Math.Abs( CommonMath.NormalizeAngle( pitch.MeasuringPoints[ i ].XYZ.PolarAngle - pitch.MeasuringPoints[ i - 1 ].XYZ.PolarAngle, true ) );
				//masteR090
				if ( Math.Abs( pitch.MeasuringPoints[ i ].XYZ.Z - pitch.MeasuringPoints[ i - 1 ].XYZ.Z ) < 0.05f )
				{
					if ( Math.Abs( pitch.MeasuringPoints[ i ].XYZ.Radius - pitch.MeasuringPoints[ i - 1 ].XYZ.Radius ) < 0.05f && pitch.MeasuringPoints[ i ].TasterRadius == pitch.MeasuringPoints[ i - 1 ].TasterRadius )
					{
						AAngles.Add( dangle );
					}
				}
			}
		}

		#endregion
	}
}
