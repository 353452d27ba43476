/*
 * Holds the per-point results of a rotor measurement together with the rotor nominals, and moves
 * them through a build, reset and store cycle. DoCopyPoints fills the shared _Points array, either
 * from pre-evaluated results or from the measuring points under the given transformation.
 * DoResetEvaluation empties that array again when transformation info is reset, so the next copy
 * rebuilds it. DoStorePoints and GetCopyOfPointResults read the array, so they expect DoCopyPoints
 * to have run first.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Rotor;

using MSXML2;
using Zenlelio.DortaRa.InvoluteNX.Common;

public abstract class TRotorPointResultObject : TCommonRootPointResultsObject<TRotorPointResult>, IRotorPointResults
{
    public TRotorNominals Nominals { get; private set; }

    protected bool IsPreEvaluated => _PreEvaluatedPointResults != null;

    protected TRotorPointResultObject(TCommonRootWorkpiece AWorkpiece, TObjectManager<TCommonRootObject> AObjectManager, TRotorNominals ARotorNominals, string AName)
        : base(AWorkpiece, AObjectManager, AName)
    {
        Nominals = ARotorNominals;
    }

    protected TRotorPointResultObject(TRotorPointResultObject ASourceObject)
        : base(ASourceObject)
    {
        Nominals = ASourceObject.Nominals;
    }

    protected override WorkpieceResult DoCopyPoints(ITransformation ATransformation)
    {
        WorkpieceResult lResult;
        if ((lResult = base.DoCopyPoints(ATransformation)).IsNotOK())
        {
            return lResult;
        }

        // Pre-evaluated results are copied one by one as they are, and ATransformation is not
        // applied to them.
        if (_PreEvaluatedPointResults != null)
        {
            _Points = new TRotorPointResult[_PreEvaluatedPointResults.Count];
            for (var i = 0; i < _Points.Length; i++)
            {
                _Points[i] = new TRotorPointResult(_PreEvaluatedPointResults[i]);
            }

            return WorkpieceResult.NoError;
        }

        _Points = new TRotorPointResult[MeasuringPoints.Count];

        for (var i = 0; i < MeasuringPoints.Count; i++)
        {
            _Points[i] = new TRotorPointResult(MeasuringPoints[i]);
            // XYZ is replaced by its transformed value, and TransformedXYZ gets a new vector made
            // from that result, so it is a separate object from XYZ.
            _Points[i].XYZ = ATransformation.Transform(_Points[i].XYZ);
            _Points[i].TransformedXYZ = new TVector3D(_Points[i].XYZ);
        }

        return WorkpieceResult.NoError;
    }

    public override WorkpieceResult DoResetEvaluation(ResetEvaluation AResetEvaluation)
    {
        WorkpieceResult lResult;
        if ((lResult = base.DoResetEvaluation(AResetEvaluation)).IsNotOK())
        {
            return lResult;
        }

        // Dropping _Points and the transformation status together makes the next DoCopyPoints
        // rebuild and re-transform the points; other reset flags leave both in place.
        if (AResetEvaluation.HasFlag(ResetEvaluation.TransformationInfo))
        {
            _Points = null;
            PointTransformationStatus = PointTransformationSteps.None;
        }

        return WorkpieceResult.NoError;
    }

    protected override void DoStorePoints(bool AStoreAllPoints)
    {
        var lPoints = _Points.Length;
        var lMeasurePointNode =
            ResultsNode.GetNodeExt("measuring_points", true)
                .SetAttributeValue("pointscount", lPoints);

        if (AStoreAllPoints)
        {
            for (var i = 0; i < lPoints; i++)
            {
                var lNode = lMeasurePointNode.AddElement("point");
                lNode.SetAttributeValue("x", _Points[i].OriginalXYZ.X);
                lNode.SetAttributeValue("y", _Points[i].OriginalXYZ.Y);
                lNode.SetAttributeValue("z", _Points[i].OriginalXYZ.Z);
                lNode.SetAttributeValue("rT", _Points[i].TasterRadius);

                // d is the nominal diameter, twice the nominal radius; for example, a radius of
                // 42.5 stores d = 85.
                lNode.SetAttributeValue("d", _Points[i].NominalXYZ.Radius * 2, true);
                lNode.SetAttributeValue("h", _Points[i].NominalXYZ.Z, true);
                lNode.SetAttributeValue("f", _Points[i].F);
                lNode.SetAttributeValue("u", _Points[i].NominalUVW.X, true);
                lNode.SetAttributeValue("v", _Points[i].NominalUVW.Y, true);
                lNode.SetAttributeValue("w", _Points[i].NominalUVW.Z, true);

                // nom_index maps the point's shape index back to the original index of that
                // nominal shape point, and tooth_no turns the zero-based ToothIndex into a
                // one-based number.
                lNode.SetAttributeValue("nom_index", Nominals.Shape[_Points[i].ShapePointIndex].OriginalIndex);
                lNode.SetAttributeValue("tooth_no", _Points[i].ToothIndex + 1);
                lNode.SetAttributeValue("status", _Points[i].Status.ToString());
            }
        }
    }

    /// <summary>
    /// Returns false with null for an index outside 0 to Length-1; otherwise hands out a new
    /// TRotorPointResult built from the stored one, so the caller gets its own instance.
    /// </summary>
    public bool GetCopyOfPointResults(int AIndex, out TRotorPointResult APointResult)
    {
        if (AIndex < 0 || AIndex >= _Points.Length)
        {
            APointResult = null;
            return false;
        }

        APointResult = new TRotorPointResult(_Points[AIndex]);
        return true;
    }
}
