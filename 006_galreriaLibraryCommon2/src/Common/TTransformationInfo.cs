/*
 * Rigid transformation into a local frame given by a center and a rotation matrix, with the
 * matching inverse and a way to write the frame to XML. The constructor fixes center and rotation
 * and derives validity from them. Transform, InversTransform and Write all read those two fields.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    #region Using Directives

    using MSXML2;
    using System;

    #endregion

    public class TTransformationInfo : ITransformation
    {
        #region private fields

        protected TVector3D _Center;
        protected TMatrix3x3 _Rotation;

        #endregion

        #region ITransformation Members
        /// <include file='TTransformationInfo.cs.doc' path='Doc/MemberGroup[@Name="ITransformation"]/Member[@Name="ID"]/*' />
        public int ID
        {
            get;
        }
        /// <include file='TTransformationInfo.cs.doc' path='Doc/MemberGroup[@Name="ITransformation"]/Member[@Name="IsValid"]/*' />
        public bool IsValid
        {
            get;
            protected set;
        }

        #endregion

        #region public methods
        /// <include file='TTransformationInfo.cs.doc' path='Doc/MemberGroup[@Name="ITransformation"]/Member[@Name="Transform"]/*' />
        public TVector3D Transform(TVector3D AOrginal)
        {
            // Shifts to the center, then rotates. For example, center (1,0,0) with the identity
            // rotation maps (3,2,0) to (2,2,0).
            return (_Rotation.Dot(AOrginal - _Center));
        }

        /// <include file='TTransformationInfo.cs.doc' path='Doc/MemberGroup[@Name="ITransformation"]/Member[@Name="InversTransform"]/*' />
        public TVector3D InversTransform(TVector3D ATransformed)
        {
            // Uses the transpose as the inverse rotation, which holds for an orthonormal matrix.
            // In the example above, (2,2,0) maps back to (3,2,0).
            return (TMatrix3x3.Transpose(_Rotation).Dot(ATransformed) + _Center);
        }

        #endregion

        #region IDrawableProxy Members
        /// <summary>
        /// Schreibt die Transformations-Information in das übergebene XML-Dokument
        /// </summary>
        /// <param name="ARootNode">Rootnode</param>
        /// <returns>neuer XML-Knoten, bei Veränderungen muss zwingend der Knoten an gleicher Stelle(parent, prev, next) wider angehängt werden</returns>
        public IXMLDOMNode Write(IXMLDOMElement ARootNode)
        {
            // Any earlier transformation child is replaced, not added to.
            ARootNode?.DeleteNode("transformation");
            var trans = ARootNode?.AddElement("transformation");
            // A zero center is not written, and only its x and y are stored.
            if (!_Center.IsZero)
            {
                var cnt = trans.AddElement("center");
                cnt.SetAttributeValue("x", _Center[0], false);
                cnt.SetAttributeValue("y", _Center[1], false);
            }

            // The axis element is always written, but it stays empty when the rotation has no
            // angles.
            var axsis = trans?.AddElement("axis");
            var rotationAngles = _Rotation?.RotationAngles() ?? TVector3D.Zero;
            if (!rotationAngles.IsZero)
            {
                // Third row of the rotation, i.e. the global direction that Transform maps onto
                // the local z axis.
                axsis.SetAttributeValue("vx", _Rotation[2, 0], false);
                axsis.SetAttributeValue("vy", _Rotation[2, 1], false);
                axsis.SetAttributeValue("vz", _Rotation[2, 2], false);

                axsis = axsis.AddElement("angles");
                // Only the first two rotation angles are written, converted from radians to
                // degrees.
                axsis.SetAttributeValue("phi_x", CommonMath.RadToDeg(rotationAngles[0]), false);
                axsis.SetAttributeValue("psi_y", CommonMath.RadToDeg(rotationAngles[1]), false);
            }

            return trans;
        }
        #endregion

        #region construction

        /// <include file='TTransformationInfo.cs.doc' path='Doc/MemberGroup[@Name="TTransformationInfo"]/Constructor[@Name="TTransformationInfo"]/*' />
        public TTransformationInfo(TVector3D ACenter, TMatrix3x3 ARotation, int AID)
        {
            this.ID = AID;
            _Center = ACenter;
            _Rotation = ARotation;
            // A null rotation is rejected at construction, so Transform and InversTransform use it
            // without checks.
            if (_Rotation == null)
            {
                throw new Exception("ungültiger Aufruf mit null {2C413B5E-B733-4C03-B2A7-990E1F1AA413}");
            }
            // Any NaN in the center or the rotation marks the transformation as invalid without
            // throwing.
            this.IsValid = (!_Center.IsNaN && !_Rotation.IsNaN);
        }

        #endregion

    }
}
