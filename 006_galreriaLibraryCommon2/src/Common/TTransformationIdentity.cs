/*
 * Identity transformation that keeps its ID, is always valid and returns every vector unchanged in
 * both directions. It fits wherever an ITransformation is required but no change of coordinates
 * should happen.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    #region Using Directives


    #endregion

    public class TTransformationIdentity : ITransformation
    {
        #region ITransformation Members

        /// <include file='TTransformationInfo.cs.doc' path='Doc/MemberGroup[@Name="ITransformation"]/Member[@Name="ID"]/*' />
        public int ID
        {
            get;
        }

        public bool IsValid
        {
            get { return true; }
        }

        public TVector3D InversTransform(TVector3D AOrginal)
        {
            return AOrginal;
        }

        public TVector3D Transform(TVector3D AOrginal)
        {
            return AOrginal;
        }
        #endregion

        #region construction
        /// <include file='TTransformationInfo.cs.doc' path='Doc/MemberGroup[@Name="TTransformationInfo"]/Constructor[@Name="TTransformationInfo"]/*' />
        public TTransformationIdentity(int AID)
        {
            this.ID = AID;
        }
        #endregion

    }
}
