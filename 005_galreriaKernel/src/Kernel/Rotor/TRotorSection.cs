using System;
using Zenlelio.DortaRa.InvoluteNX.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Rotor
{
    /// <summary>
    /// Rotorflankendatenspeicher
    /// </summary>
    public class TRotorFitResult
    {
        /// <summary>
        /// Regressionsparameter: Offset von Nenndaten
        /// </summary>
        public double Offset;

        /// <summary>
        /// Regressionsparameter: Verschiebung von Nenndaten
        /// </summary>
        public double DMx;

        /// <summary>
        /// Regressionsparameter: Ellipsenradius
        /// </summary>
        public double DR;

        /// <summary>
        /// Regressionsparameter: Innenzahndickenabweichung
        /// </summary>
        public double DTooth;

        /// <summary>
        /// Regressionsparameter: Ellipsenmittelpunkt
        /// </summary>
        public TVector3D FitCenter;

        /// <summary>
        /// Regressionsparameter: Ellipsenrotation
        /// </summary>
        public TMatrix3x3 FitRotation;

        /// <summary>
        /// Regressionsparameter: Status
        /// </summary>
        public RotorEvaluationMask Status;

        /// <summary>
        /// Regressionsparameter: Sigma
        /// </summary>
        public double Sigma;

        /// <summary>
        /// Regressionsparameter: Messpunkte
        /// </summary>
        public int ValidPoints;

        #region constructors

        /// <summary>
        /// Rotorfitparameter mit Vorgaben für (verwendete) Regressionsparameter offset & 
        /// </summary>
        public TRotorFitResult()
        {
            // A NaN Offset means no axis distance was given. DoBasicEvaluation then takes
            // Nominals.Offset. Sigma keeps the default of 0.
            Offset = Double.NaN;
            DMx = 0.0;
            DR = 0.0;
            DTooth = 0.0;
            FitCenter = TVector3D.Zero;
            FitRotation = TMatrix3x3.Identity;
            Status = RotorEvaluationMask.False;
            ValidPoints = 0;
        }

        /// <summary>
        /// Rotorfitparameter mit Vorgaben für die vorauszusetzenden Regressionsparameter offset & thicknessdeviation
        /// </summary>
        /// <param name="offset">vorgegebener Achsabstand</param>
        /// <param name="thicknessdeviation">vorgegebene Zahndickenabweichung</param>
        public TRotorFitResult(double offset, double thicknessdeviation = 0)
        {
            Offset = offset;
            DMx = 0.0;
            DR = 0.0;
            DTooth = thicknessdeviation;
            FitCenter = TVector3D.Zero;
            FitRotation = TMatrix3x3.Identity;
            // The Offset flag marks the axis distance as preset.
            Status = RotorEvaluationMask.Offset;
            ValidPoints = 0;
        }

        /// <summary>
        /// Kopierkonstruktor
        /// </summary>
        public TRotorFitResult(TRotorFitResult Other)
        {
            Offset = Other.Offset;
            DMx = Other.DMx;
            DR = Other.DR;
            DTooth = Other.DTooth;
            FitCenter = Other.FitCenter;
            FitRotation = Other.FitRotation;
            Status = Other.Status;
            Sigma = Other.Sigma;
            ValidPoints = Other.ValidPoints;
        }
        #endregion
    }

    /// <summary>
    /// Abstrakte Klasse, die die verschiedenen Rotorflankenklassen zusammenführt:
    /// Profil (TRotorProfile)
    /// Flanke (TRotorSurface)
    /// Flankenlinien (TRotorSpline)
    /// Steigung (TRotorLead)
    /// </summary>
    public abstract class TRotorSection : TRotorPointResultObject, IOutlinePointResultsNX
    {
        /// <summary>
        /// Zusätzliche Regressionsparameter
        /// </summary>
        public TRotorFitResult Fit_params { get; protected set; }

        /// <summary>
        ///  Anzahl guter Messpunkte
        /// </summary>
        public int ValidPoints
        {
            get;
            protected set;
        }

        #region construction and destruction
        /// <summary>
        /// Konstruktor
        /// </summary>
        /// <param name="AWorkpiece"></param>
        /// <param name="AObjectManager"></param>
        /// <param name="ARotorNominals"></param>
        /// <param name="AName"></param>
        protected TRotorSection(TCommonRootWorkpiece AWorkpiece, TObjectManager<TCommonRootObject> AObjectManager, TRotorNominals ARotorNominals, string AName)
            :
            base(AWorkpiece, AObjectManager, ARotorNominals, AName)
        {
        }

        /// <summary>
        /// Copy-Konstruktor
        /// </summary>
        /// <param name="ASourceObject"></param>
        protected TRotorSection(TRotorSection ASourceObject)
            : base(ASourceObject)
        {
        }
        #endregion

        #region Abarten von 'Do' Methoden

        /// <summary>
        /// Initialisierung der Regressionsparameter
        /// </summary>
        /// <returns></returns>
        protected override WorkpieceResult DoInitEvaluation()
        {
            WorkpieceResult RC;
            // The base initialisation must succeed before the evaluation info is determined. The
            // first failure is returned unchanged.
            if ((RC = base.DoInitEvaluation()).IsNotOK())
                return RC;

            if ((RC = DoInit_DetermineEvaluationInfo(String.Empty)).IsNotOK())

                return RC;

            return 0; //WorkpieceResult.NoError;
        }

        /// <summary>
        /// Holt die Messpunkte ACol aus der Rotorflanke
        /// </summary>
        /// <param name="AIndex">Messpunktnummer</param>
        /// <param name="AF">Fussabstand an der Messstelle</param>
        /// <param name="AT">T-Wert an der Messstelle</param>
        /// <param name="AV">V-Wert an der Messstelle</param>
        /// <param name="ATooth">Zahn an der der Messsstelle</param>
        /// <param name="AStatus">Statuswert des Punktes</param>
        /// <returns></returns>
        CommonResult IOutlinePointResultsNX.GetResults(int AIndex, out double AF, out double AT, out double AV,
          out int ATooth, out StatusMask AStatus)
        {
            // Out-of-range indices or missing points return NaN values, tooth -1 and Invalid
            // status together with InvalidIndex.
            if (_Points != null && AIndex >= 0 && AIndex < _Points.Length)
            {
                AF = _Points[AIndex].F;
                AT = _Points[AIndex].T;
                AV = _Points[AIndex].V;
                // ToothIndex is zero-based internally, while callers receive a one-based tooth
                // number.
                ATooth = _Points[AIndex].ToothIndex + 1; // bei null beginnen...
                AStatus = _Points[AIndex].Status;
                return 0; //CommonResult.crOK;
            }

            AF = Double.NaN;
            AT = Double.NaN;
            AV = Double.NaN;
            ATooth = -1;
            AStatus = StatusMask.Invalid;
            return CommonResult.InvalidIndex;
        }
        #endregion
    }
}
