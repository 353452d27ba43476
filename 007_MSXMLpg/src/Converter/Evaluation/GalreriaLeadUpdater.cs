/*
 * Translates old lead-evaluation task elements into new-format task nodes, with one static method
 * per task kind. Each method receives the target tasks node, the old task, a tolerance node and an
 * optional quality updater. Most methods ask CreateTaskNode for the new task and stop when it
 * returns null. They then add the result feature nodes and copy ranges, exclusions, projections or
 * references from the old task's ref, option and exclude children as option nodes.
 * UpdateTaskfHbeta writes its exclusions onto the main range two levels above the new task, and
 * UpdateLeadAOI writes an aoi option into the options node beside the tasks node rather than into
 * a task.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using MSXML2;
using Zenlelio.DortaRa.InvoluteNX.Common;
using static Zenlelio.DortaRa.InvoluteNX.Converter.Evaluation.EvaluationNodeHandler;
using static Zenlelio.DortaRa.InvoluteNX.Converter.Evaluation.EvaluationUpdateHelper;
using QUpdater = Zenlelio.DortaRa.InvoluteNX.Converter.QualityUpdater;

namespace Zenlelio.DortaRa.InvoluteNX.Converter.Evaluation
{
    internal class GalreriaLeadUpdater
    {
        internal static void UpdateTaskFbeta( IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode, QUpdater AQualityUpdater = null )
        {
            var lNewTask = EvaluationNodeHandler.CreateTaskNode( AObjectTasksNode, AOldTask, "calculate Fbeta" );
            if ( lNewTask == null ) return;

            var lFeatureName = "Fbeta";
            var lResultName = AOldTask.GetValue( "option/@rename", lFeatureName );
            EvaluationNodeHandler.CreateFeatureNode( lNewTask, AToleranceNode, lFeatureName, lResultName, null, AQualityUpdater );

            var lWithoutModification = EvaluationUpdateHelper.HasOption( AOldTask, "without modification" );
            var lWithoutSlopeModification = EvaluationUpdateHelper.HasOption( AOldTask, "without slope modification" );

            // A missing zu or zo attribute becomes NaN, so a half-specified exclude still yields
            // an interval, with a NaN bound.
            var excludes = new List <TInterval>( );
            foreach ( var lExclude in AOldTask.GetNodes( "exclude" ) )
                excludes.Add( new NamedInterval( "zu", lExclude.GetAttributeValue( "zu", double.NaN ), "zo", lExclude.GetAttributeValue( "zo", double.NaN ) ) );

            // ConvertRangesToMaterial gets an empty ref here, unlike ffbeta, which passes each
            // regression range in turn.
            var lRangeValues = EvaluationUpdateHelper.ConvertRangesToMaterial( lNewTask, AOldTask, "" );
            // The flags are added only when set, so a task without these options keeps just the
            // values ConvertRangesToMaterial returned.
            if ( lWithoutModification ) lRangeValues.Add( "ignore_crowning", lWithoutModification );
            if ( lWithoutSlopeModification ) lRangeValues.Add( "ignore_slope", lWithoutSlopeModification );
            DOMDatastore.CreateOptionNode( lNewTask, "range", lRangeValues );
            
            foreach ( var lExcludeRange in excludes ) DOMDatastore.CreateOptionNode( lNewTask, "exclude", lExcludeRange);
        }


        /// <summary>
        /// Maps an ffbeta task, or a relief task carrying the same measurement, and emits one range
        /// option per referenced range, each tagged with that range as its regression.
        /// </summary>
        internal static void UpdateTaskffbeta( IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode, QUpdater AQualityUpdater = null )
        {
            var lNewTask = EvaluationNodeHandler.CreateTaskNode( AObjectTasksNode, AOldTask, "calculate ffbeta" );
            if ( lNewTask == null ) return;

            var lFeatureName = "ffbeta";
            var lResultName = AOldTask.GetValue( "option/@rename", lFeatureName );
            var lTestRangeMigration = new List <string>();

            // A relief task keeps a single ref range and is flagged nonblocking; its result name
            // ignores option/@rename and is ffbeta plus option/@name, or plus Cu for the bottom
            // range and Co otherwise, e.g. ref range bottom with no name gives ffbetaCu.
            if ( AOldTask.GetAttributeValue( "type", "" ) == "calculate relief" )
            {
                lNewTask.SetAttributeValue("converter", "nonblocking");
                var lRef = AOldTask.GetValue( "ref[@range]/@range", "" );
                lTestRangeMigration.Add( lRef );
                lResultName = lFeatureName+AOldTask.GetValue( "option/@name", lRef == "bottom" ? "Cu" : "Co" );
            }
            else
                lTestRangeMigration.AddRange( AOldTask.GetStringValues( "ref[@range]/@range" ) );
            
            EvaluationNodeHandler.CreateFeatureNode( lNewTask, AToleranceNode, lFeatureName, lResultName, null, AQualityUpdater );

            var excludes = new List <TInterval>( );
            foreach ( var lExclude in AOldTask.GetNodes( "exclude" ) )
                excludes.Add( new NamedInterval( "zu", lExclude.GetAttributeValue( "zu", double.NaN ), "zo", lExclude.GetAttributeValue( "zo", double.NaN ) ) );

            // Each ref gives a separate range option, e.g. two refs give two range options whose
            // regression values are those two range names.
            foreach ( var lMainRef in lTestRangeMigration )
            {
                var lRangeValues = EvaluationUpdateHelper.ConvertRangesToMaterial( lNewTask, AOldTask, lMainRef );
                lRangeValues.Add( "regression", lMainRef);
                DOMDatastore.CreateOptionNode( lNewTask, "range", lRangeValues, false, false );
            }

            foreach ( var lExcludeRange in excludes )
                DOMDatastore.CreateOptionNode( lNewTask, "exclude", lExcludeRange, false, false);
        }


        /// <summary>
        /// Maps an fHbeta task, building reference, projection, crowning and slope flags, sign and
        /// format options from the old ref attributes and option names.
        /// </summary>
        internal static void UpdateTaskfHbeta( IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode, QUpdater AQualityUpdater = null )
        {
            var lNewTask = EvaluationNodeHandler.CreateTaskNode( AObjectTasksNode, AOldTask, "calculate fHbeta" );
            if ( lNewTask == null ) return;

            var lFeatureName = "fHbeta";
            var lResultName = AOldTask.GetValue( "option/@rename", lFeatureName );
            EvaluationNodeHandler.CreateFeatureNode( lNewTask, AToleranceNode, lFeatureName, lResultName, null, AQualityUpdater );

            var lWithoutModification = EvaluationUpdateHelper.HasOption( AOldTask, "without modification" );
            var lWithoutSlopeModification = EvaluationUpdateHelper.HasOption( AOldTask, "without slope modification" );
            var lFormat = AOldTask.GetValue("ref/@angle",string.Empty);
            var lAOI = AOldTask.GetValue("ref/@length",string.Empty);
            // The old length name facewidth is renamed to face_width; any other value passes
            // through unchanged.
            lAOI = (lAOI == "facewidth" ? "face_width" : lAOI);
            // Projection bounds come from ref zu/zo and reference bounds from ref zxu/zxo; absent
            // attributes become NaN.
            var lProjectionWidth = new NamedInterval( "zu", AOldTask.GetValue( "ref/@zu",double.NaN ), "zo", AOldTask.GetValue( "ref/@zo",double.NaN ));
            var lReferenceWidth  = new NamedInterval( "zu", AOldTask.GetValue( "ref/@zxu",double.NaN ), "zo", AOldTask.GetValue( "ref/@zxo",double.NaN ));

            var excludes = new List <NamedInterval>( );
            foreach ( var lExclude in AOldTask.GetNodes( "exclude" ) )
                excludes.Add( new NamedInterval( "zu", lExclude.GetAttributeValue( "zu", double.NaN ), "zo", lExclude.GetAttributeValue( "zo", double.NaN ) ) );

            // The sign is the first option name, other than the slope flag, that UpdateSignOption
            // turns into a non-blank value; later names are ignored, and if none qualifies the
            // fixed default below is written.
            var lSigns = "";
            foreach ( var lSign in AOldTask.GetStringValues( "option[not(@name='without slope modification')]/@name" ) )
            {
                var lConvSign = EvaluationUpdateHelper.UpdateSignOption( lSign );
                if ( string.IsNullOrWhiteSpace( lConvSign ) ) continue;
                lSigns = lConvSign;
                break;
            }

            if ( !lReferenceWidth.IsNaN )
                DOMDatastore.CreateOptionNode( lNewTask, "reference", lReferenceWidth );

            // A named length wins over the numeric projection bounds; the bounds are written only
            // when the length is blank and IsNaN is false.
            if ( !string.IsNullOrWhiteSpace( lAOI ) )
                DOMDatastore.CreateOptionNode( lNewTask, "projection", lAOI );
            else if ( !lProjectionWidth.IsNaN )
                DOMDatastore.CreateOptionNode( lNewTask, "projection", lProjectionWidth );

            if ( lWithoutModification ) DOMDatastore.CreateOptionNode( lNewTask, "ignore_crowning", lWithoutModification );
            if ( lWithoutSlopeModification ) DOMDatastore.CreateOptionNode( lNewTask, "ignore_slope", lWithoutSlopeModification );
            if ( !string.IsNullOrWhiteSpace( lSigns ) )
                DOMDatastore.CreateOptionNode( lNewTask, "sign", lSigns );
            else
                DOMDatastore.CreateOptionNode( lNewTask, "sign", "DIN 3960:1987-03" );
            
            if ( !string.IsNullOrWhiteSpace( lFormat ) )
                DOMDatastore.CreateOptionNode( lNewTask, "format", lFormat );
            
            // Exclusions are not stored on the task: each is appended as an exclude element with
            // zu and zo attributes to the range named main under the new task's grandparent.
            foreach ( var lExcludeRange in excludes )
                lNewTask.GetParentNode().GetParentNode().GetNode( "ranges/range[@name='main']" ).AddElement( "exclude" ).SetAttributeValue( lExcludeRange.StartName, lExcludeRange.Start, false ).SetAttributeValue( lExcludeRange.EndName, lExcludeRange.End, false );
        }


        /// <summary>
        /// Maps a Cbeta task only when CheckForCrowning passes, producing Cbeta, fCbeta and zC
        /// features plus a reference option.
        /// </summary>
        internal static void UpdateTaskCbeta( IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode, QUpdater AQualityUpdater = null )
        {
            if ( !EvaluationUpdateHelper.CheckForCrowning( AObjectTasksNode, AOldTask ) ) return;
            var lNewTask = EvaluationNodeHandler.CreateTaskNode( AObjectTasksNode, AOldTask, "calculate Cbeta" );
            if ( lNewTask == null ) return;

            var lFeatureName = "Cbeta";
            var lResultName = AOldTask.GetValue( "option/@rename", lFeatureName );
            EvaluationNodeHandler.CreateFeatureNode( lNewTask, AToleranceNode, lFeatureName, lResultName, null, AQualityUpdater );
            // The f-prefixed feature takes the same rename, e.g. a rename of X yields result names
            // X and fX.
            EvaluationNodeHandler.CreateFeatureNode( lNewTask, AToleranceNode, "f"+lFeatureName, "f"+lResultName, null, AQualityUpdater );

            var path = AOldTask.GetValue( "ref/@path", "" ).PathConvert();
            // The slope flag comes from the active sibling calculate zC task whose converted ref
            // path equals this task's; its option zC according to slope sets according_to_slope on
            // the zC feature.
            var lSlopeDependent = EvaluationUpdateHelper.HasOption(AOldTask.GetActiveNodes("../task[@type='calculate zC']").FirstOrDefault(n=>n.GetValue( "ref/@path", "" ).PathConvert() == path), "zC according to slope");
            EvaluationNodeHandler.CreateFeatureNode( lNewTask, AToleranceNode, "zC", "zC", new SortedList<string, object>{{ "according_to_slope", lSlopeDependent } }, AQualityUpdater );

            var lReferenceWidth  = new NamedInterval( "zu", AOldTask.GetValue( "ref/@zu",double.NaN ), "zo", AOldTask.GetValue( "ref/@zo",double.NaN ));
            // Unlike fHbeta and fpz, this writes the reference option even when zu and zo are
            // missing.
            DOMDatastore.CreateOptionNode( lNewTask, "reference", lReferenceWidth );
        }


        /// <summary>
        /// Moves the old start_height/end_height pair into an aoi option on the options node under
        /// the tasks node's parent; no task node is created.
        /// </summary>
        internal static void UpdateLeadAOI( IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode n, QUpdater _ = null )
        {
            var lNewOptions = AObjectTasksNode.GetParentNode().GetNodeExt( "options", true );
            var lAOI  = new NamedInterval( "zu", AOldTask.GetValue( "start_height",double.NaN ), "zo", AOldTask.GetValue( "end_height",double.NaN ));
            // A link attribute makes the new aoi replace any existing aoi option; without it the
            // option is added alongside what is already there.
            if ( AOldTask.HasAttribute( "link" ) )
                lNewOptions.DeleteNode( "option[@name='aoi']" );
            DOMDatastore.CreateOptionNode( lNewOptions, "aoi", lAOI );
        }


        internal static void UpdateTaskfpz( IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode, QUpdater AQualityUpdater = null )
        {
            var lNewTask = EvaluationNodeHandler.CreateTaskNode( AObjectTasksNode, AOldTask, "calculate fpz" );
            if ( lNewTask == null ) return;

            var lFeatureName = "fpz";
            var lResultName = AOldTask.GetValue( "option/@rename", lFeatureName );
            EvaluationNodeHandler.CreateFeatureNode( lNewTask, AToleranceNode, lFeatureName, lResultName, null, AQualityUpdater );

            var lNominalPitchOption = AOldTask.GetValue("option/@pz",string.Empty);
            if ( !string.IsNullOrWhiteSpace( lNominalPitchOption ) )
                EvaluationNodeHandler.CreateFeatureNode( lNewTask, AToleranceNode, "pz", lNominalPitchOption, null, AQualityUpdater );

            // The length is used as read, without the facewidth renaming done for fHbeta; the
            // zu/zo bounds are the fallback.
            var lAOI = AOldTask.GetValue( "ref/@length",string.Empty);
            if ( !string.IsNullOrWhiteSpace( lAOI ) )
                DOMDatastore.CreateOptionNode( lNewTask, "projection", lAOI );
            else
            {
                var lReferenceWidth  = new NamedInterval( "zu", AOldTask.GetValue( "ref/@zu",double.NaN ), "zo", AOldTask.GetValue( "ref/@zo",double.NaN ));
                if ( !lReferenceWidth.IsNaN )
                    DOMDatastore.CreateOptionNode( lNewTask, "projection", lReferenceWidth );
            }
            // Regression is written unconditionally, even when no projection option was added.
            DOMDatastore.CreateOptionNode( lNewTask, "regression", "main" );
        }


        /// <summary>
        /// Maps an FpzN task; the same length-or-bounds choice as fpz fills a reference option
        /// instead of a projection, and no regression option follows.
        /// </summary>
        internal static void UpdateTaskFpzN( IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode, QUpdater AQualityUpdater = null )
        {
            var lNewTask = EvaluationNodeHandler.CreateTaskNode( AObjectTasksNode, AOldTask, "calculate FpzN" );
            if ( lNewTask == null ) return;

            var lFeatureName = "FpzN";
            var lResultName = AOldTask.GetValue( "option/@rename", lFeatureName );
            EvaluationNodeHandler.CreateFeatureNode( lNewTask, AToleranceNode, lFeatureName, lResultName, null, AQualityUpdater );

            var lAOI = AOldTask.GetValue( "ref/@length", string.Empty );
            if ( !string.IsNullOrWhiteSpace( lAOI ))
            {
                DOMDatastore.CreateOptionNode( lNewTask, "reference", lAOI );
            }
            else
            {
                var lReferenceWidth = new NamedInterval( "zu", AOldTask.GetValue( "ref/@zu", double.NaN ), "zo", AOldTask.GetValue( "ref/@zo", double.NaN ) );
                if ( !lReferenceWidth.IsNaN )
                    DOMDatastore.CreateOptionNode( lNewTask, "reference", lReferenceWidth );
            }
        }
    }
}
