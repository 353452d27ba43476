/*
 * Keeps an ordered list of sections for a transformation object and pools their points into one
 * indexable collection. The constructor creates the section list and a point pool over it, and
 * AddSection appends sections built by DoGenerateSection. Evaluation setup reads a sort-and-filter
 * option. Copying points runs the base copy first, then each section's copy in list order. Probe
 * diameters are written to the results node as a list without duplicates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;
using static Zenlelio.DortaRa.InvoluteNX.Common.DOMDocumentExtension;
using MSXML2;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel
{
    public abstract partial class TCommonRootSectionsObject<PointResultType>
    : TCommonRootTransformationObject,
      ICommonSections<PointResultType>,
      ISections
      where PointResultType : TPointResult
    {
        #region fields and constructors

        public List<ICommonSection<PointResultType>> Sections { get { return _Sections; } }

        protected TCommonRootSectionsObject(TCommonRootWorkpiece AWorkpiece, TObjectManager<TCommonRootObject> AObjectManager, string AName)
            : base(AWorkpiece, AObjectManager, AName)
        {
            _Sections = new List<ICommonSection<PointResultType>>(32);
            // The pool gets the same list instance that AddSection later appends to, not a copy of
            // it.
            Points = new TPointsPooling<PointResultType>(_Sections);
            PhiBase = Double.NaN;

            PointTransformationStatus = PointTransformationSteps.None;
            FixedWorkingPoints = false;
        }

        #endregion

        #region coordinate_system_object_matrix

        protected override WorkpieceResult DoInit_ReadEvaluationInfo()
        {
            WorkpieceResult LRec;
            // A non-OK base result is returned unchanged, and the options node is then not read.
            if ((LRec = base.DoInit_ReadEvaluationInfo()).IsNotOK())
                return LRec;

            var LOptions = EvaluationNode.GetNode("options");
            Option_UseFilteredPoints = LOptions.GetOption("sort_and_filter", false);

            return WorkpieceResult.NoError;
        }

        protected void DoStorePoints()
        {
        }

        protected void DoDetermineProbeDiameter()
        {
            while (ResultsNode.DeleteNode("probe_diameters")) {};

            var LProbeDiametersList = new List<string>();
            var Length = Points.Length;
            for (int i = 0; i < Length; ++i)
            {
                // Doubles the radius and formats it with the invariant culture, so a radius of 1.5
                // gives "3". Duplicates are compared as strings, and values keep the order in
                // which they first appear.
                var LProbeDiameter = (((TMeasuringPoint)Points[i]).TasterRadius*2).ToString(CultureInfo.InvariantCulture);
                if (!LProbeDiametersList.Contains(LProbeDiameter))
                {
                    LProbeDiametersList.Add(LProbeDiameter);
                }
            }

            // This node is added even when there are no points, which leaves it empty.
            var LProbeDiametersNode = ResultsNode.AddElement("probe_diameters");

            foreach (var LProbeDiameter in LProbeDiametersList)
            {
                LProbeDiametersNode.AddElement("probe_diameter").SetValue(LProbeDiameter);
            }
        }

        protected override WorkpieceResult DoCopyPoints(ITransformation ATransformation)
        {
            WorkpieceResult LRec;
            if ((LRec = base.DoCopyPoints(ATransformation)).IsNotOK())
                return LRec;

            // Runs only after the base copy succeeded.
            foreach (var LSection in _Sections)
            {
                LSection.CopyPoints(ATransformation);
            }

            return WorkpieceResult.NoError;
        }

        #endregion

        #region kernel

        public int Length
        {
            get { return _Sections.Count; }
        }

        public ISection AddSection(TCommonRootPointResultsObject<PointResultType> AObject)
        {
            // Both failure paths log an error and return null without changing Sections.
            if (AObject == null)
            {
                Workpiece.Logger?.Error("can not add a object 'null' to section_composite_flank {C85E0D20-0C7B-47DF-B84B-01A590DB1440}");
                return null;
            }

            var LSection = DoGenerateSection(AObject);
            if (LSection == null)
            {
                Workpiece.Logger?.Error("can not add object with id '" + AObject.ID.ToString() + "' to section_composite_flank {503901A4-F616-42B3-9A8F-440B0C2DA9EA}");
                return null;
            };

            Sections.Add(LSection);
            return LSection;
        }

        #endregion

        #region ISections implementation

        /// <summary>
        /// An index outside 0 to Length-1 throws ArgumentOutOfRangeException from List.
        /// </summary>
        public ISection this[int AIndex] { get { return _Sections[AIndex]; } }

        #endregion

    }
}
