/*
 * Adds point transformation to evaluated workpiece objects: before each Full or Basic stage,
 * DoPrepareEvaluation makes sure DoCopyPoints has produced the points that stage needs.
 * PointTransformationStatus records whether the current points are untransformed, transformed or
 * both. ExtTransformation holds the transformation taken from another workpiece object named in
 * the evaluation options.
 */
using System;
using System.Linq;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    public abstract class TCommonRootTransformationObject : TCommonRootObject
    {
        /// <summary>
        /// Holds the TransformedPoints and NonTransformedPoints flags; both set means the
        /// untransformed points also serve as the transformed ones.
        /// </summary>
        protected PointTransformationSteps PointTransformationStatus { get; set; }
        public virtual ITransformation ExtTransformation { get; private set; }
        protected TCommonRootTransformationObject(TCommonRootWorkpiece AWorkpiece, TObjectManager<TCommonRootObject> AObjectManager, String AName)
            : base(AWorkpiece, AObjectManager, AName) 
            => this.ExtTransformation = null;
        protected TCommonRootTransformationObject(TCommonRootObject ASourceObject)
            : base(ASourceObject) 
            => this.ExtTransformation = null;

        /// <summary>
        /// Shared identity transformation, used when points are copied without a transformation
        /// source.
        /// </summary>
        private static readonly ITransformation TransformationIdentity = new TTransformationIdentity(0);

        /// <summary>
        /// The base copy step only clears the transformation status and the point results; clearing
        /// Basic and Additional makes DoEvaluation run the basic stage again on the new points.
        /// </summary>
        protected virtual WorkpieceResult DoCopyPoints(ITransformation ATransformation)
        {
            this.PointTransformationStatus = PointTransformationSteps.None;
            DoResetEvaluation(ResetEvaluation.PointResults);
            return WorkpieceResult.NoError;
        }
        protected override WorkpieceResult DoPrepareEvaluation(EvaluationStage AEvaluationStage)
        {
            WorkpieceResult lReturn;
            if ((lReturn = base.DoPrepareEvaluation(AEvaluationStage)).IsNotOK())
                return lReturn;
            switch (AEvaluationStage)
            {
                case EvaluationStage.Init:
                    break;
                case EvaluationStage.Full:
                    #region get transformed points
                    IObjectNX lSourceObject = null;
                    IGetTransformationInfo lTransformationSource = null;
                    // The transformation option is a selection expression for
                    // Workpiece.SelectObjects, and an empty value means no transformation.
                    String lAttrTransformation = this.EvaluationNode.GetNode("options").GetOption("transformation", "").Trim();
                    if (!String.IsNullOrEmpty(lAttrTransformation))
                    {
                        TObjectList<TCommonRootObject> lObjectSelection = this.Workpiece.SelectObjects(lAttrTransformation);
                        #region select point source for transformation
                        #region select transformation
                        // More than one match produces a warning and the first match is used; a
                        // match that is not an IGetTransformationInfo counts as no source.
                        switch (lObjectSelection.Count)
                        {
                            case 0:
                                break;
                            case 1:
                                lTransformationSource = lObjectSelection[0] as IGetTransformationInfo;
                                break;
                            default:
                                this.Workpiece.Logger?.Warn("transformation source is not defined clearly: '" + lAttrTransformation + this.OnObjectMessage() + "' {9D510C72-71CB-4413-BAA9-D3C967D5D4F7}");
                                lTransformationSource = lObjectSelection[0] as IGetTransformationInfo;
                                break;
                        }
                        if (lTransformationSource == null)
                        {
                            this.Workpiece.Logger?.Warn((lObjectSelection.Count == 0 ? "can not find" : "no valid") + " transformation source: '" + lAttrTransformation + this.OnObjectMessage() + "' {F4CFDBBE-1FFE-40B4-B38A-4F86C44612D4}");
                        }
                        else if (!lTransformationSource.Transformation?.IsValid ?? true)
                        {
                            // A source whose Transformation is null or not valid is dropped, so
                            // the untransformed path below is taken.
                            lTransformationSource = null;
                            this.Workpiece.Logger?.Warn("no valid information at transformation source found: '" + lAttrTransformation + this.OnObjectMessage() + "' {F53E4AA9-2CF4-49A2-A090-318CB6C76360}");
                        }
                        else
                            lSourceObject = lObjectSelection[0];
                        #endregion
                        #endregion
                    }
                    // With a source, the points are copied through its transformation on every
                    // Full preparation and only TransformedPoints is set, so a later Basic stage
                    // copies untransformed points again.
                    if (lTransformationSource != null)
                    {
                        this.ExtTransformation = lTransformationSource.Transformation;
                        if ((lReturn = DoCopyPoints(this.ExtTransformation)).IsNotOK())
                            return lReturn;
                        this.PointTransformationStatus = PointTransformationSteps.TransformedPoints;
                        this.ResultsNode.AddElement("transformation_source")
                            .SetAttributeValue("id", lSourceObject.ID);
                        break;
                    }
                    // Without a source, untransformed points are copied only if no points are in
                    // place yet, and both flags are then set. A Basic stage first copies with the
                    // identity and sets NonTransformedPoints, so a following Full stage with no
                    // source finds that flag and copies nothing.
                    if(!this.PointTransformationStatus.TestOneFlag(PointTransformationSteps.NonTransformedPoints | PointTransformationSteps.TransformedPoints))
                    {
                        if ((lReturn = DoCopyPoints(TransformationIdentity)).IsNotOK())
                            return lReturn;
                    }
                    this.PointTransformationStatus = PointTransformationSteps.NonTransformedPoints | PointTransformationSteps.TransformedPoints;
                    #endregion
                    break;
                case EvaluationStage.Basic:
                    #region if necessary get non transformed points
                    if (!this.PointTransformationStatus.HasFlag(PointTransformationSteps.NonTransformedPoints))
                    {
                        if ((lReturn = DoCopyPoints(TransformationIdentity)).IsNotOK())
                            return lReturn;
                        this.PointTransformationStatus |= PointTransformationSteps.NonTransformedPoints;
                    }
                    #endregion
                    break;
                default:
                    // Any other stage value fails the preparation.
                    return WorkpieceResult.GeneralError;
            }
            return WorkpieceResult.NoError;
        }
    }
}
