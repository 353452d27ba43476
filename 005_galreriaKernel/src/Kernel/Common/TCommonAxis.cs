using Zenlelio.DortaRa.InvoluteNX.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Common
{
    /// <summary>
    /// Abstract base class for all axis objects. Axis objects serve for fitting features or points in a defined coordinate system.<br></br>
    /// Bear in mind that the classical involute nx x-axis goes in direction 0° degrees (in reference to the coordinate system) which is
    /// not the AA-axis! Hence, there is a difference between the common axis transformation and any AA-Axis that are typically calculated
    /// for root or tip regions.
    /// </summary>
    public class TCommonAxis : TCommonRootObject, IGetTransformationInfo
    {

        /// <summary>
        /// Initializes a new unfinished axis object as placeholder for e.g. geometric or curved-grinding axes
        /// </summary>
        /// <param name="AWorkpiece"></param>
        /// <param name="AObjectManager"></param>
        /// <param name="AName"></param>
        public TCommonAxis(TCommonRootWorkpiece AWorkpiece, TObjectManager<TCommonRootObject> AObjectManager, string AName) : base(AWorkpiece, AObjectManager, AName)
        {
        }

        /// <summary>
        /// Initializes a fully featured axis object with a given zero position, determined with a given axis matrix <br></br>
        /// This constructor is often used by any "Axis"-type task in order to represent e.g. an axis of rotation, a form element's axis,
        /// a form element's directrix, or any similar types of objects.
        /// </summary>
        /// <param name="AWorkpiece"></param>
        /// <param name="AObjectManager"></param>
        /// <param name="AName"></param>
        /// <param name="AZeroPosition"></param>
        /// <param name="AAxisMatrix"></param>
        public TCommonAxis(TCommonRootWorkpiece AWorkpiece, TObjectManager<TCommonRootObject> AObjectManager, string AName, TVector3D AZeroPosition, TMatrix3x3 AAxisMatrix) : this(AWorkpiece,AObjectManager,AName)
        {
                // Only this constructor creates the transformation, with a new ID from the
                // workpiece ID manager. After the placeholder constructor, Transformation stays
                // unset.
                AxisTransformationInfo = new TTransformationInfo(AZeroPosition, AAxisMatrix, AWorkpiece.IDManager.GenerateID(GenerateNumberID.TransformationID));
        }
            
        /// <summary>
        /// Is overrriden later
        /// </summary>
        /// <param name="AEvaluationStage"></param>
        /// <returns></returns>
        protected override WorkpieceResult DoBasicEvaluation(EvaluationStage AEvaluationStage)
        {
            // The axis needs no point evaluation of its own.
            return WorkpieceResult.NoError;
        }

        /// <summary>
        /// The transformation info tells the axis transformation that the object belongs to the
        /// coordinate definitions 
        /// </summary>
        public ITransformation Transformation => AxisTransformationInfo;

        /// <summary>
        /// Backing value for Transformation.
        /// </summary>
        protected TTransformationInfo AxisTransformationInfo { get; set; }
    }
}
