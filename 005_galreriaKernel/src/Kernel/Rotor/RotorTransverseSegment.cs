/*
 * Evaluates a transverse section of a rotor for one chosen tooth, the counting number. The number
 * is either given at construction or, when left negative, picked during DoBasicEvaluation as the
 * tooth with the most valid points, after which the base evaluation runs again for that tooth.
 * DoSetBogen uses the selected number to place curve lengths in a window of one revolution.
 * DoAdditionalEvaluations runs the enabled tasks from the evaluation node, among them the radial
 * offset fit implemented here.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Rotor;

using System.Linq;
using MSXML2;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;

public class TRotorTransverseSegment : TRotorTransverseSection, IMeasuringPointsObjectNX
{
    public int Counting_no { get; protected set; }

    public TRotorTransverseSegment(TCommonRootWorkpiece AWorkpiece, TObjectManager<TCommonRootObject> AObjectManager,
               TRotorNominals ARotorNominals,
               string AName, int ASelectNumber = -1)
        : base(AWorkpiece, AObjectManager, ARotorNominals,
            AName)
    {
        Counting_no = ASelectNumber;
        // A number outside 0 to Zz-1, including the default -1, leaves the tooth to be chosen from
        // the points later.
        if (Counting_no >= 0 && Counting_no < ARotorNominals.Zz)
        {
            SelectedCountingNumber = Counting_no;
        }
    }

    public TRotorTransverseSegment(TRotorTransverseSegment ASourceObject)
        : base(ASourceObject)
    {
        Counting_no = ASourceObject.Counting_no;
        SelectedCountingNumber = Counting_no;
    }

    protected override WorkpieceResult DoBasicEvaluation(EvaluationStage AEvaluationStage)
    {
        var result = base.DoBasicEvaluation(AEvaluationStage);
        if (result != WorkpieceResult.NoError)
        {
            return result;
        }

        // Runs only while no tooth is chosen; once Counting_no is set here, later evaluations keep
        // it.
        if (Counting_no < 0)
        {
            // Es wurde keine zahnzahlgenaue offset-Eingangsgröße übergeben -> bestimme am besten passenden counting
            var counting = new int[(int)Nominals.Zz];
            // Counts, per tooth, the points not flagged Skip, Estimated or Outside; ToothIndex
            // must lie in 0 to Zz-1 to index the array.
            foreach (var rslt in Points)
            {
                if (!rslt.Status.TestFlags(
                        StatusMask.Skip | StatusMask.Estimated | StatusMask.Outside))
                {
                    counting[rslt.ToothIndex]++;
                }
            }

            // The first tooth with the highest count wins, so ties go to the lowest index; for
            // example, counts 3, 5, 5, 1 pick index 1. With no valid points the number stays -1.
            if (counting.Max() > 0)
            {
                for (var i = 0; i < counting.Length; i++)
                {
                    if (counting[i] == counting.Max())
                    {
                        Counting_no = i;
                        break;
                    }
                }

                SelectedCountingNumber = Counting_no;

                // The base evaluation is repeated so its results belong to the newly selected
                // tooth.
                result = base.DoBasicEvaluation(AEvaluationStage);
            }
        }

        // Stored one-based, so index 1 is written as 2 and an unresolved -1 as 0.
        ResultsNode.SetValue("counting_no", Counting_no + 1);
        return result;
    }

    protected override void DoSetBogen()
    {
        _Points.SetBogen(FilterMode.fmFilterProjectedShape, Nominals, Nominals);
        // Curve lengths are wrapped once into a window of Zz pitches that starts half a pitch
        // before the selected tooth. For example, with Zz 3, pitch 10 and tooth 1 the window is 5
        // to 35, so 2 becomes 32 and 40 becomes 10. Values more than one revolution outside the
        // window stay outside.
        var bogenOffset = (SelectedCountingNumber - 0.5) * Nominals.Shape.SplineParameterEnd;
        for (var i = 0; i < _Points.Count(); i++)
        {
            if (_Points[i].CurveLengthPos < bogenOffset)
            {
                _Points[i].CurveLengthPos += Nominals.Zz * Nominals.Shape.SplineParameterEnd;
            }

            if (_Points[i].CurveLengthPos > bogenOffset + Nominals.Zz * Nominals.Shape.SplineParameterEnd)
            {
                _Points[i].CurveLengthPos -= Nominals.Zz * Nominals.Shape.SplineParameterEnd;
            }
        }
    }

    protected override WorkpieceResult DoAdditionalEvaluations()
    {
        // Task types run in this fixed order; the results of the individual calls are not checked,
        // so the method returns NoError whatever they report.
        foreach (var ltask in EvaluationNode.GetNodes("tasks/task[@type='calculate form_deviations']").WhereIsEnabled())
        {
            this.DoCalculateRotorFormdeviation(ltask);
        }

        foreach (var ltask in EvaluationNode.GetNodes("tasks/task[@type='calculate nominal_point_deviations']")
                     .WhereIsEnabled())
        {
            this.DoCalculateNominalDeviationsTask(ltask);
        }

        foreach (var ltask in EvaluationNode.GetNodes("tasks/task[@type='calculate tolerance-overrun']")
                     .WhereIsEnabled())
        {
            this.DoCalculateRotorToleranceOverrun(ltask);
        }

        foreach (var ltask in EvaluationNode.GetNodes("tasks/task[@type='calculate radial_offset']").WhereIsEnabled())
        {
            DoCalculateRadialOffset(this, ltask);
        }

        return WorkpieceResult.NoError;
    }

    private WorkpieceResult DoCalculateRadialOffset(TRotorSection APointObject, IXMLDOMNode ATaskNode)
    {
        var fxNode = ATaskNode.CreateResultFeatureNode(APointObject.ResultsNode, ATaskNode.GetFeatureNode("fx"));
        var rhoNode = ATaskNode.CreateResultFeatureNode(APointObject.ResultsNode, ATaskNode.GetFeatureNode("rho"));

        if (fxNode == null && rhoNode == null)
        {
            return WorkpieceResult.NoError;
        }

        var lDiameter = ATaskNode.GetOption("boundary_diameter", double.NaN);
        // The interval runs from half the boundary_diameter option to 0, and for internal rotors
        // its end becomes twice RootRadius; a missing option leaves it NaN.
        var boundaryInterval = new TInterval(lDiameter / 2, 0);

        if (Nominals.InternalExternal == TInternalExternal.Internal)
        {
            boundaryInterval.End = 2 * Nominals.RootRadius;
        }

        boundaryInterval.Normalize();

        if (fxNode != null)
        {
            fxNode.SetAttributeValue("boundary_diameter", lDiameter);
        }

        if (rhoNode != null)
        {
            rhoNode.SetAttributeValue("boundary_diameter", lDiameter);
        }

        // Without a usable boundary, the root-to-tip range is widened by doubling End and halving
        // Start; for example, 40 to 50 becomes 20 to 100.
        if (boundaryInterval.IsNaN)
        {
            boundaryInterval = new TInterval(APointObject.Nominals.RootRadius, APointObject.Nominals.TipRadius);
            boundaryInterval.Normalize();
            boundaryInterval.End *= 2;
            boundaryInterval.Start /= 2;
        }

        var lRotorPointResult = new TRotorPointResult[base.Points.Count];

        for (var i = 0; i < base.Points.Count; i++)
        {
            lRotorPointResult[i] = new TRotorPointResult(Points[i]);
        }

        var lFitResults = new TRotorFitResult(ResultsNode.GetValue("offset", Nominals.Offset), 0);
        var mask = RotorEvaluationMask.False;

        var errorInfo = RotorMath
            .Rotorflaeche2013(Nominals, Nominals, mask, lRotorPointResult, lFitResults,
                TRotorFlankDirection.Default, boundaryInterval, TInterval.NaN, SelectedCountingNumber);

        if (errorInfo != null)
        {
            return ResultsNode.SetErrorInfo(Workpiece?.Logger, errorInfo.Message, errorInfo.GUID, errorInfo.WorkpieceResult);
        }

        if (fxNode != null)
        {
            // If the fit did not set the RadialOffset status bit, an error is recorded and the
            // method returns before rho is handled.
            if ((lFitResults.Status & RotorEvaluationMask.RadialOffset) == 0)
            {
                return fxNode.SetErrorInfo(APointObject, "Radial allowance for transverse segment can not be calculated",
                    "{344AC116-6EDF-47BF-96F5-0A3C20821B69}", ATaskNode);
            }

            fxNode.SetAttributeValue("value", lFitResults.DR);
        }

        if (rhoNode != null)
        {
            double lMeasurementOffset = double.NaN;
            // The ';' default makes a missing source id look like a list, so the lookup is
            // skipped; only a single source id that is not negative is resolved to that
            // transverse_section's offset.
            if (!(ResultsNode.GetValue("source/@id", ";")).Contains(";"))
            {
                
                var lSourceID = ResultsNode.GetValue("source/@id", -1);
                var searchStr = @"transverse_section[@id='" + lSourceID + "']";
                if (lSourceID >= 0)
                {
                    lMeasurementOffset = Workpiece.SelectObjects(searchStr)[0].ResultsNode.GetValue("offset", double.NaN);
                }
            }
            if (CommonMath.IsNaN(lMeasurementOffset))
            {
                lMeasurementOffset = ResultsNode.GetValue("offset", Nominals.Offset);
            }
            // rho is the fitted offset minus the measurement offset, in degrees; for example, a
            // difference of 0.01 rad gives about 0.573.
            var lOffsetAngle = CommonMath.RadToDeg(lFitResults.Offset - lMeasurementOffset);
            if (CommonMath.IsInfinityOrNaN(lOffsetAngle))
            {
                return rhoNode.SetErrorInfo(APointObject, "failed calculation", "{12A6DA76-DADE-43DF-84CD-3E5E11B0E9F2}", ATaskNode);
            }
            
            rhoNode.SetAttributeValue("value", lOffsetAngle);
        }

        return WorkpieceResult.NoError;
    }

    public IObjectNX CopyObject()
    {
        return new TRotorTransverseSegment(this);
    }
}
