/*
 * Declares the element, evaluation and filter mode enums, a point-result interface, and a matcher
 * that tests whether an object's results node fits a wanted object type and set of keys. Each
 * TObjectMatcherFeature captures a value from a source node when it is constructed. Later it
 * compares that value with one extracted the same way from a candidate node. TObjectMatcher first
 * requires the node name to equal its object type, then requires every key to match.
 */
using MSXML2;
using System;
using System.Collections.Generic;
using Zenlelio.DortaRa.InvoluteNX.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel
{
    public enum ElementMode
    {
        /// <summary>
        /// Starting at 1 makes the following members 2 through 7, so no member has the value 0.
        /// </summary>
        Profile = 1,
        Lead,
        Spline,
        AxialProfile,
        TransverseProfile,
        Mesh,
        Unknown,
    };

    public enum EvalMode
    {
        FitFlank,
        FitProfile,
        FitLead,
        Deviations,
        Deviations2FixValues,
        UnknownRange,
        VDIRuleLead,
        VDIRuleProfileSlope,
        /// <summary>
        /// The implicit values run from FitFlank = 0 to VDIRuleProfileSlope = 7, so the explicit 9
        /// here and 8 for PTB2004RuleLead do not collide with them.
        /// </summary>
        VDIRuleProfileCrowning = 9,
        PTB2004RuleLead = 8,
    };

    public enum FilterMode
    {
        fmFilterContactPath = 1, // Profil/Schrägungsrichtung
        fmFilterProjectedProfile = 2, // Profilschnitt
        fmFilterProjectedLead = 3, // Schrägungsschnitt
        fmFilterProjectedShape = 4, // Profil/Schrägungsebene
        fmFilterProjectedAxialProfile = 5, // Axialschnitt
        fmFilterRollingLength = 6, // Wälzlänge
        fmFilterHeight = 7, // Zahnhöhe (nur KIMoD)
    };

    public interface IInvolutePointResult : IMeasuringPoint, IPointStatus
    {
        //IMeasuringPoint
        double Alpha { get; set; }
        double Zeta { get; set; }
        TVector3D NominalXYZ { get; set; }
        TVector3D NominalUVW { get; set; }
        //IPointStatus
        double FN { get; set; }
        double F { get; set; }
        double CurveLengthPos { get; set; }
    }
}

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.ActualActualComparison
{
    public interface IObjectMatcherFeature
    {
        bool IsMatching(IXMLDOMNode AResultsNode);
        void CreateEntry(IXMLDOMNode ANode);
    }

    public class TObjectMatcherFeature<T> : IObjectMatcherFeature
    {
        public T Value;
        public Func<IXMLDOMNode, T> _GetValue;
        public Func<T, T, bool> _CompareValue;
        public Action<IXMLDOMNode> _CreateEntry;

        public TObjectMatcherFeature(IXMLDOMNode ASource, Func<IXMLDOMNode, T> AGetValue, Func<T, T, bool> ACompareValue, Action<IXMLDOMNode> ACreateEntry)
        {
            this._GetValue = AGetValue;
            this._CompareValue = ACompareValue;
            this._CreateEntry = ACreateEntry;
            // The reference value is taken once, here; later changes to ASource do not affect
            // matching.
            this.Value = this._GetValue(ASource);
        }

        public void CreateEntry(IXMLDOMNode ANode)
        {
            // Without a supplied action this does nothing.
            _CreateEntry?.Invoke(ANode);
        }
        public bool IsMatching(IXMLDOMNode AResultsNode)
        {
            // The stored value is passed first and the candidate's value second, which matters
            // when the comparer is not symmetric.
            return _CompareValue(Value, _GetValue(AResultsNode));
        }
    }

    public class TObjectMatcher
    {
        protected string _ObjectType;

        public string ObjectType => _ObjectType;

        public List<IObjectMatcherFeature> MatchingKeys;

        public TObjectMatcher(string AObjectType)
        {
            _ObjectType = AObjectType;
            MatchingKeys = new List<IObjectMatcherFeature>();
        }

        internal bool IsMatching(IObjectNX AObjectNX)
        {
            // Node name and object type are compared with ordinary case-sensitive string equality.
            if (_ObjectType != AObjectNX.ResultsNode.GetNodeName())
            {
                return false;
            }

            // Stops at the first key that fails; with no keys, a matching node name is enough.
            foreach (var item in MatchingKeys)
            {
                if (!item.IsMatching(AObjectNX.ResultsNode))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
